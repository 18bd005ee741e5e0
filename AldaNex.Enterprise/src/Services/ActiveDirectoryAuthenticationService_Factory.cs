/*
 * Always hands out the native-logon authentication service, passing the local-forest flag through;
 * that service itself falls back to directory-entry binding.
 */
using AldaNex.Enterprise.Contracts;
using AldaNex.Enterprise.DirectoryServices;

namespace AldaNex.Enterprise.Services
{
    public static class ActiveDirectoryAuthenticationService_Factory
    {
        public static IAuthenticationService Instance
        (
            DirectoryService directory,
            string domainNetBiosName,
            bool IsLocalForest
        )
        {
            return new ActiveDirectoryAuthenticationService_NativeLogon(directory, domainNetBiosName,IsLocalForest);
        }
    }

}
