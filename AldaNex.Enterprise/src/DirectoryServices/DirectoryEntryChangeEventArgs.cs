/*
 * Event payloads keyed by a subscription Guid. One carries a changed SearchResultEntry; the other
 * carries an Exception plus a SendEvent flag. Both constructors throw ArgumentNullException on a
 * null entry or error, and the setters are private, so those properties are never null.
 */
using System;
using System.DirectoryServices.Protocols;

namespace AldaNex.Enterprise.DirectoryServices
{
	public class DirectoryEntryChangeEventArgs : EventArgs
	{
		public DirectoryEntryChangeEventArgs(Guid id, SearchResultEntry entry)
		{
			if (entry == null)
				throw new ArgumentNullException("entry");

			this.SubscriptionId = id;
			this.Entry = entry;
		}

		public Guid SubscriptionId { get; private set; }
		public SearchResultEntry Entry { get; private set; }
	}

	public class DirectoryChangeNotificationErrorEventArgs : EventArgs
	{
		public DirectoryChangeNotificationErrorEventArgs(Guid id, Exception error, bool SendEvent)
		{
			if (error == null)
				throw new ArgumentNullException("error");

			this.SubscriptionId = id;
			this.Error = error;
			this.SendEvent = SendEvent;
		}

		public Guid SubscriptionId { get; private set; }
		public Exception Error { get; private set; }
		public bool SendEvent { get; private set; }
	}
}
