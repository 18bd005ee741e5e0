/*
 * Declares the user operations the connector relies on: reading digests from an id onward,
 * deleting users outright or as candidates, upserting a synced user and sending a JSON batch under
 * a correlation id. A static extension adds a helper that deletes a synced user as a candidate by
 * pulling its external id and account DN out of the object.
 */
namespace AldaNex.Enterprise.Connector.Contracts {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using Services;
    using Models;
    using Newtonsoft.Json.Linq;

    public interface IConnectorUserService {
        ICollection<DigestUserAccount> GetCurrentDigests(int fromId, out int lastId);

        bool DeleteUser(string externalId, string reason);

        bool DeleteUserAsCandidate(string externalId, string userDN, string directoryBaseDN, string reason);

        void UpsertUser(SyncUserAccount user);

        BatchRecord[] SendBatch(JArray users, string correlationId);
    }

    public static class IConnectorUserServiceExtensions
    {
        /// <summary>
        /// Checks every input it reads before delegating, so DeleteUserAsCandidate only ever gets a
        /// non-empty DN. A null service or user throws ArgumentNullException; a null Account or an
        /// empty DN throws ArgumentOutOfRangeException. ExternalId, directoryBaseDN and reason pass
        /// through unchecked.
        /// </summary>
        public static bool DeleteCandidate(this IConnectorUserService userService, SyncUserAccount user, string directoryBaseDN, string reason)
        {
            if (userService == null)
            {
                throw new ArgumentNullException("userService");
            }
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            if (user.Account == null)
            {
                throw new ArgumentOutOfRangeException("user", "User must not have a null Account property");
            }
            if (string.IsNullOrEmpty(user.Account.DistinguishedName))
            {
                throw new ArgumentOutOfRangeException("user", "User must not have a null or empty Account DistinguishedName property");
            }
            return userService.DeleteUserAsCandidate(user.ExternalId, user.Account.DistinguishedName, directoryBaseDN, reason);
        }
    }
}
