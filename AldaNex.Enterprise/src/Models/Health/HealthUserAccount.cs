/*
 * Serializable record of a user named in a health error: its distinguished name, external id and
 * the attributes it lacks. Constructors chain down to the parameterless one, so MissingAttributes
 * is never null after construction.
 */
using System;
using System.Collections.Generic;

namespace AldaNex.Enterprise.Models.Health
{
    [Serializable]
    public class HealthUserAccount
    {
        public string DistinguishedName { get; set; }
        public string ExternalId { get; set; }
        public List<string> MissingAttributes { get; set; }

        public HealthUserAccount()
        {
            MissingAttributes = new List<string>();
        }
        public HealthUserAccount(string distinguishedName)
            : this()
        {
            this.DistinguishedName = distinguishedName;
        }
        public HealthUserAccount(string distinguishedName, string externalId, List<string> missingAttrs)
            : this(distinguishedName)
        {
            this.ExternalId = externalId;
            // Items are copied into this object's own list, so later changes to the caller's list
            // do not show here.
            if (missingAttrs != null && missingAttrs.Count > 0)
                this.MissingAttributes.AddRange(missingAttrs);
        }
    }
}
