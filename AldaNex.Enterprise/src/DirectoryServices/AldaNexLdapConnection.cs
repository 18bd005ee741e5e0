using System;
using System.DirectoryServices.Protocols;
using System.Net;

namespace AldaNex.Enterprise.DirectoryServices
{
	/// <summary>
	/// LDAP connection that tracks its own state (new, bound, error), an optional domain controller
	/// and whether it currently carries a change subscription.
	/// </summary>
	public class AldanexLdapConnection : LdapConnection
	{
		/// <summary>
		/// Fixed per instance so log lines from the same connection can be matched up.
		/// </summary>
		private readonly string _id = Guid.NewGuid().ToString();
		public string ID
		{
			get { return this._id; }
		}

		public DomainServerDTO DomainServer { get; set; }
		public LdapConnectionState ldapConnectionState { get; private set; }
		public bool IsUsedForSubscription { get; private set; }

		public AldanexLdapConnection(string server) : base(server) { }
		public AldanexLdapConnection(LdapDirectoryIdentifier identifier) : base(identifier) { }
		public AldanexLdapConnection(LdapDirectoryIdentifier identifier, NetworkCredential credential) : base(identifier, credential) { }
		public AldanexLdapConnection(LdapDirectoryIdentifier identifier, NetworkCredential credential, AuthType authType) : base(identifier, credential, authType) { }

		public enum LdapConnectionState
		{ 
			NEW, BOUND, ERROR
		}
		/// <summary>
		/// Wrapper for base binding operation to update Ldap Connection State.
		/// </summary>
		public void Bind()
		{
			// State moves to BOUND only after the base bind returns; if the bind throws, the state
			// stays as it was.
			base.Bind();
			this.ldapConnectionState = LdapConnectionState.BOUND;
		}

		/// <summary>
		/// Used when an exception is evoked from the server at some point, to set the connection state.
		/// </summary>
		public void SetError()
		{
			this.ldapConnectionState = LdapConnectionState.ERROR;
		}

		/// <summary>
		/// Debug ToString method.
		/// </summary>
		public override string ToString()
		{
			// A null domain server prints as "Global/Auto" rather than failing.
			return "AldaNexLdapConnection [" + (this.DomainServer == null ? "Global/Auto" : this.DomainServer.ToString()) + "] State: [" + Enum.GetName(typeof(LdapConnectionState), this.ldapConnectionState) + "] ID: [" + this.ID + "]";
		}

		public override bool Equals(object obj)
		{
			var other = obj as AldanexLdapConnection;
			// Equality compares domain servers only, so two connections to the same server IP are
			// equal; two connections without a domain server are equal to each other.
			if (other != null)
				return object.Equals(other.DomainServer, this.DomainServer);
			
			return false;
		}

		protected override void Dispose(bool disposing)
		{
			// A disposed connection reports ERROR, so callers that check state treat it as
			// unusable.
			this.ldapConnectionState = LdapConnectionState.ERROR;
			base.Dispose(disposing);
		}

		/// <summary>
		/// Starts an asynchronous request and marks the connection as used for a subscription; the
		/// returned result is what Unsubscribe needs to stop it.
		/// </summary>
		public IAsyncResult Subscribe(DirectoryRequest directoryRequest, TimeSpan timeSpan, PartialResultProcessing partialResultProcessing, AsyncCallback asyncCallback, object subscription)
		{
			var result = //asynchronous method.
				this.BeginSendRequest
				(
					directoryRequest,
					timeSpan,
					partialResultProcessing,
					asyncCallback,
					subscription
				);
			// Set after BeginSendRequest, so a request that fails to start leaves the flag
			// unchanged.
			this.IsUsedForSubscription = true;
			return result;
		}

		public void Unsubscribe(IAsyncResult result)
		{
			// Cleared before Abort, so the flag is already false even if Abort throws.
			this.IsUsedForSubscription = false;
			Abort(result);
		}
	}
}
