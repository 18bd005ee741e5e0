using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;

namespace AldaNex.Enterprise.DirectoryServices
{
	/// <summary>
	/// Collection of DirectorySearchResultEntries with a DirSyncState
	/// </summary>
	public class DirSyncResult
	{
		/// <summary>
		/// Never null: a null input becomes an empty list.
		/// </summary>
		public ICollection<SearchResultEntry> Results { get; private set; }
		public DirSyncState SyncState { get; private set; }

		public DirSyncResult(ICollection<SearchResultEntry> results, DirSyncState state)
		{
			Results = results ?? new List<SearchResultEntry>();
			// A null state becomes a state with a null cookie, so callers can always read
			// SyncState.Cookie.
			SyncState = state ?? new DirSyncState(null);
		}
	}

	/// <summary>
	/// Cookie stored from last synchronization.
	/// </summary>
	public class DirSyncState
	{
		public byte[] Cookie { get; private set; }
		public DirSyncState(byte[] cookie)
		{
			// A null cookie stands for no earlier synchronization.
			Cookie = cookie;
		}
	}
}
