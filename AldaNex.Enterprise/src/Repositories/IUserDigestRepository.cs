/*
 * Contract for a store of DigestUserAccount records addressed by external id, with upsert, lookup,
 * removal, clearing, counting and key listing.
 */
using System.Collections.Generic;
using AldaNex.Enterprise.Models;

namespace AldaNex.Enterprise.Repositories
{
    public interface IUserDigestRepository
    {
        void Upsert(DigestUserAccount user);

        DigestUserAccount Get(string externalId);

        bool Remove(string externalId);

        void Clear();

        int Count();

        ICollection<string> GetKeys();
    }
}
