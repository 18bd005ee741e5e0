/*
 * Carries a user's external id, digest value, digest algorithm and distinguished name as a plain
 * data holder. The default constructor sets the algorithm to SHA1. The copy constructor takes all
 * four values from a SyncUserAccount and rejects a null source with ArgumentNullException.
 */
using AldaNex.Enterprise.Utils;
using System;

namespace AldaNex.Enterprise.Models
{
    public class DigestUserAccount
    {
        public string ExternalId
        {
            get;
            set;
        }

        public string Digest
        {
            get;
            set;
        }

        public AldaNexDigestBuilder.DigestAlgorithm Algorithm
        {
            get;
            set;
        }

        public string DistinguishedName
        {
            get;
            set;
        }

        public DigestUserAccount()
        {
            Algorithm = AldaNexDigestBuilder.DigestAlgorithm.SHA1;
        }

        public DigestUserAccount(SyncUserAccount account)
        {
            if (account == null)
            {
                throw new ArgumentNullException("account");
            }
            Algorithm = account.Algorithm;
            ExternalId = account.ExternalId;
            Digest = account.Digest;
            DistinguishedName = account.DistinguishedName;
        }

        public override string ToString()
        {
            // Formats the three text fields for logs; the algorithm is left out of the text.
            return string.Format("SyncUserAccount (ExternalId: [{0}] | Digest: [{1}]) => DistinguishedName: [{2}]", ExternalId, Digest, DistinguishedName);
        }
    }
}
