/*
 * Maps one LDAP search result for a directory group onto a plain object holding its DN, GUID, SID,
 * account name and the set of groups it belongs to. Parse builds an instance from a
 * SearchResultEntry, and AttributeNames lists the attribute names the class maps. Copy gives an
 * instance whose membership set is separate from the original's. Clean drops the SID and the
 * membership set.
 */
namespace AldaNex.Enterprise.Models
{
    using System;
    using System.Collections.Generic;
    using System.DirectoryServices.Protocols;
    using System.Security.Principal;
    using AldaNex.Enterprise.DirectoryServices;
    using AldaNex.Enterprise.Extensions;
    
    public class Group
    {
        private static readonly string[] _attributeNames = new string[] { "distinguishedName", "objectGUID", "objectSid", "sAMAccountName", "memberOf" };
        public static string[] AttributeNames
        {
            // Returns the same static array instance on every call.
            get { return _attributeNames; }
        }

        public string DistinguishedName { get; set; }
        public Guid ObjectGuid { get; set; }
        public SecurityIdentifier ObjectSid { get; set; }
        public string SamAccountName { get; set; }
        public HashSet<string> MemberOf { get; set; }

        public Group() { }

        public override string ToString()
        {
            return string.Format("Group - DN: [{0}] | SamAccountName: [{1}] | ObjectGuid: [{2}] | ObjectSid: [{3}] | MemberOf: [{4} Groups]",
                this.DistinguishedName, this.SamAccountName, this.ObjectGuid, this.ObjectSid, this.MemberOf != null ? this.MemberOf.Count : 0);
        }

        public static Group Parse(SearchResultEntry searchResult)
        {
            if (searchResult == null) throw new ArgumentNullException("searchResult");

            Group group = new Group();
            group.DistinguishedName = searchResult.DistinguishedName;
            var objGuid = searchResult.GetObjectGuid();
            // A missing GUID leaves ObjectGuid at its default, Guid.Empty.
            if (objGuid != null) group.ObjectGuid = objGuid.Value;
            group.ObjectSid = searchResult.GetObjectSid();
            group.SamAccountName = searchResult.GetAttributeOrDefault("sAMAccountName").ToFirstOrDefaultString();
            // The set compares case-insensitively, so two memberOf values that differ only in
            // letter case are stored once.
            group.MemberOf = searchResult.GetAttributeOrDefault("memberOf").ToStringArray().ToHashSet(StringComparer.OrdinalIgnoreCase) ;

            return group;
        }

        public void Clean()
        {
            if (this.ObjectSid is object) this.ObjectSid = null;
            if (this.MemberOf != null)
            {
                // Clearing before dropping the reference also empties the set for any other holder
                // of that same instance. Sets made by Copy are separate and stay intact.
                this.MemberOf.Clear();
                this.MemberOf = null;
            }
        }

        /// <summary>
        /// Copy gets a new MemberOf set that uses the same comparer as the original's set.
        /// The SID object is shared with the original.
        /// </summary>
        public Group Copy()
        {
            Group group = new Group();
            group.DistinguishedName = this.DistinguishedName;
            group.ObjectGuid = this.ObjectGuid;
            group.ObjectSid = this.ObjectSid;
            group.SamAccountName = this.SamAccountName;
            if (this.MemberOf != null)
            {
                group.MemberOf = new HashSet<string>(this.MemberOf.Comparer);
                foreach (var group2 in this.MemberOf) group.MemberOf.Add(group2);
            }

            return group;
        }
    }
}
