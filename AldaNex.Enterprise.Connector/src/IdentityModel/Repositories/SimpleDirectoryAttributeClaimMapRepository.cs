/*
 * Adapts a delegate to IDirectoryAttributeClaimMapRepository, so each relying party's
 * attribute-to-claim map can be supplied as a function.
 */
using System;
using System.Collections.Generic;
using AldaNex.Enterprise.IdentityModel.Models;

namespace AldaNex.Enterprise.IdentityModel.Repositories
{
    /// <summary>
    /// Picks the attribute to claim map for a relying party with the given function.
    /// </summary>
    public class SimpleDirectoryAttributeClaimMapRepository : IDirectoryAttributeClaimMapRepository
    {
        private readonly Func<RelyingParty, IDictionary<string, string>> _selector;

        public SimpleDirectoryAttributeClaimMapRepository(Func<RelyingParty, IDictionary<string, string>> selector)
        {
            if (selector == null)
                throw new ArgumentNullException("selector");

            _selector = selector;
        }

        /// <summary>
        /// The function runs on every call and nothing is cached; its result is returned as is.
        /// </summary>
        public IDictionary<string, string> GetClaimMap(RelyingParty relyingParty)
        {
            return _selector(relyingParty);
        }
    }
}
