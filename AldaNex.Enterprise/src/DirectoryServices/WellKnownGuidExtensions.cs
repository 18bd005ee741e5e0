/*
 * Maps a WellKnownGuid to a Guid parsed from a 32-digit hex constant: Deleted gets
 * DeletedObjectsContainer, and every other value gets UsersContainer.
 */
using System;

namespace AldaNex.Enterprise.DirectoryServices
{
	public static class WellKnownGuidExtensions
	{
		private const string DeletedObjectsContainer = "18E2EA80684F11D2B9AA00C04F79F805";
		private const string UsersContainer = "A9D1CA15768811D1ADED00C04FD8D5CD";
		public static Guid ToGuid(this WellKnownGuid wkguid)
		{
			if (wkguid == WellKnownGuid.Deleted)
				return new Guid(DeletedObjectsContainer);

			return new Guid(UsersContainer);
		}
	}
}
