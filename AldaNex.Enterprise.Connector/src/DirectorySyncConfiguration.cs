/*
 * Describes which directory user attributes and containers the user sync reads and how it batches
 * updates, with defaults set in the constructor and some values loaded from application settings.
 * Attribute names come in three sets: static and deleted-object names shared by all instances, and
 * per-instance custom names. GetAllAttributeNames merges these sets into one case-insensitive set.
 * Equals and GetHashCode let a configuration comparison detect a changed sync section.
 * IsValidParentOU uses the target, exclude and mapped containers to decide whether a distinguished
 * name is in scope.
 */
using AldaNex.Enterprise.Contracts;
using AldaNex.Enterprise.DirectoryServices;
using System;
using System.Collections.Generic;
using System.Linq;
using AldaNex.Enterprise.Extensions;

namespace AldaNex.Enterprise.Connector
{
    /// <summary>
    /// Implements IEqualityComparer for its own type, and the object overrides forward to the
    /// comparer methods with this as one operand.
    /// </summary>
    public class DirectorySyncConfiguration : IEqualityComparer<DirectorySyncConfiguration>
    {
        /// <summary>
        /// Shared by every instance and built with the default case-sensitive comparer, unlike the
        /// per-instance sets created in the constructor.
        /// </summary>
        private static readonly HashSet<string> _staticUserAttributeNames = new HashSet<string>()
			{
				"objectClass",
				"objectGUID",
				"objectSid",
				"distinguishedName",
                "userAccountControl",
				"msDS-User-Account-Control-Computed",
				"mail",
				"givenName",
				"sn",
				"memberOf",
				"sAMAccountName",
				"userPrincipalName",
				"lockoutTime",
				"pwdLastSet",
				"manager",
                "title",
                "department",
                "company",
                "primaryGroupID",
                "sAMAccountType",
                "groupType"
			};

		/// <summary>
		/// Returns the shared static set itself, so adding to it through one instance changes it
		/// for all instances.
		/// </summary>
		public HashSet<string> StaticUserAttributeNames
		{
			get { return _staticUserAttributeNames; }
		}

        private static readonly HashSet<string> _deletedUserAttributeNames = new HashSet<string>()
			{
				"objectClass",
				"objectGUID",
				"distinguishedName",
				"sAMAccountName",
                "isDeleted",
                "lastKnownParent"
			};

        public HashSet<string> DeletedUserAttributeNames
        {
            get { return _deletedUserAttributeNames; }
        }

        /// <summary>
        /// Created case-insensitive in the constructor, so "Mail" and "mail" count as one custom
        /// name.
        /// </summary>
        public HashSet<string> CustomUserAttributeNames { get; set; }

        public HashSet<string> TargetUserContainers { get; set; }

        public HashSet<string> ExcludeUserContainers { get; set; }

        /// <summary>
        /// Maps container names to true (include) or false (exclude); IsValidParentOU consults it
        /// only when ExcludeUserContainers is non-empty.
        /// </summary>
        public Dictionary<string, bool> UserContainers { get; set; }

        public HashSet<string> TargetSecurityGroupsFilter { get; set; }

        public bool ResolveNestedGroups { get; set; }

        public bool ResolveDeletedUsers { get; set; }

        public bool PublishUserContainers { get; set; }

        public bool syncDisabledUsers { get; set; }

        public int updateUserThroughput { get; set; }

        /// <summary>
        /// Always four more than updateUserThroughput; the default throughput of 4 gives 8.
        /// </summary>
        public int MaxConnectionLimit
        {
            get { return updateUserThroughput + 4; }
        }

        public int UpdateUserBatchSize { get; set; }

        public TimeSpan UpdateUserBatchTimeout { get; set; }

        public bool HasAccessToDeletedObjectsContainer { get; set; }

        /// <summary>
        /// Get-only, so these two limits can be set only in the constructor, where they are 10 and
        /// 20.
        /// </summary>
        public int SyncUserHealthErrorMaxUserCount { get; }

        public int SyncUserHealthErrorMaxCountForEachCategory { get; }

        public UserAccountNameFormat AuthAttribute { get; set; }

        public List<string> RequiredFields { get; set; }

        public List<string> UserCorrelationFields { get; set; }

        /// <summary>
        /// gets if this directory is in advanced mode, i.e., able to configure required fields and user correlation fields
        /// </summary>
        public bool IsAdvancedDirectoryMode
        {
            // False with the constructor defaults, since both lists start null; assigning either
            // list, even an empty one, switches the mode on.
            get { return RequiredFields != null || UserCorrelationFields != null; }
        }

        public bool IncludePrimaryGroup { get; set; }

        /// <summary>
        /// Loaded from application settings in the constructor and fixed afterwards by the private
        /// setters.
        /// </summary>
        public bool DisablePopulateManagers { get; private set; }
        public bool QueueSyncUsers { get; private set; }

        public DirectorySyncConfiguration()
		{
			CustomUserAttributeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			TargetUserContainers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			ExcludeUserContainers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			UserContainers = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
			TargetSecurityGroupsFilter = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

			ResolveNestedGroups = Properties.Settings.Default.ResolveNestedGroupsEnabled;
			PublishUserContainers = Properties.Settings.Default.PublishUserContainers;

            syncDisabledUsers = true;
            updateUserThroughput = 4;
            UpdateUserBatchSize = 1;
            SyncUserHealthErrorMaxUserCount = 10;
            SyncUserHealthErrorMaxCountForEachCategory = 20;
            UpdateUserBatchTimeout = TimeSpan.FromSeconds(90);
            RequiredFields = null;
            UserCorrelationFields = null;
            DisablePopulateManagers = Properties.Settings.Default.DisablePopulateManagers;
            QueueSyncUsers = Properties.Settings.Default.QueueSyncUsers;

            try
            {
                // Copies each configured group name into the case-insensitive filter; a failure
                // partway keeps the names added before it.
                if (Properties.Settings.Default.SecurityGroupsFilter != null)
                {
                    foreach (string temp in Properties.Settings.Default.SecurityGroupsFilter)
                    {
                        TargetSecurityGroupsFilter.Add(temp);
                    }
                }
                // do not fail the object creation if some exception got raised while loading settings
            }
            catch { }

		}

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            // The as cast turns an argument of another type into null, which the comparer Equals
            // treats as unequal.
            return this.Equals(this, obj as DirectorySyncConfiguration);
        }

        public override int GetHashCode()
        {
            return this.GetHashCode(this);
        }

        /// <summary>
        /// gets all attribute names being used, from static attribute names, to custom ones, and deletion-related attributes when requested
        /// </summary>
        /// <returns>all attribute names</returns>
        public HashSet<string> GetAllAttributeNames(bool includeDeleted = false)
        {
            // With custom names {"employeeID", "MAIL"}, the result holds the 21 static names plus
            // employeeID, because "MAIL" merges with "mail". includeDeleted adds only isDeleted
            // and lastKnownParent, since the other four deleted names are already static.
            var attributes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            _staticUserAttributeNames.Each(a => attributes.Add(a));
            if (this.CustomUserAttributeNames != null)
            {
                this.CustomUserAttributeNames.Each(a => attributes.Add(a));
            }
            // now add deletion-related
            if (includeDeleted)
            {
                _deletedUserAttributeNames.Each(a => attributes.Add(a));
            }
            return attributes;
        }

        public bool Equals(DirectorySyncConfiguration x, DirectorySyncConfiguration y)
        {
            // The reference test also makes two nulls equal; after the next two checks, both
            // operands are non-null.
            if (x == y)
            {
                return true;
            }
            if (x == null && y != null)
            {
                return false;
            }
            if (x != null && y == null)
            {
                return false;
            }

            // The first differing property returns false. ExcludeUserContainers, UserContainers,
            // TargetSecurityGroupsFilter, QueueSyncUsers, RequiredFields, UserCorrelationFields
            // and HasAccessToDeletedObjectsContainer are not compared, so changing only those
            // keeps instances equal.
            if (!x.StaticUserAttributeNames.SetEquals(y.StaticUserAttributeNames))
            {
                return false;
            }
            if (!x.DeletedUserAttributeNames.SetEquals(y.DeletedUserAttributeNames))
            {
                return false;
            }
            // SetEquals uses x's comparer, so with the constructor's case-insensitive sets
            // {"Mail"} equals {"mail"}.
            if (!x.CustomUserAttributeNames.SetEquals(y.CustomUserAttributeNames))
            {
                return false;
            }
            if (!x.TargetUserContainers.SetEquals(y.TargetUserContainers))
            {
                return false;
            }
            if (x.ResolveNestedGroups != y.ResolveNestedGroups)
            {
                return false;
            }
            if (x.ResolveDeletedUsers != y.ResolveDeletedUsers)
            {
                return false;
            }
            if (x.PublishUserContainers != y.PublishUserContainers)
            {
                return false;
            }

            if (x.syncDisabledUsers != y.syncDisabledUsers)
            {
                return false;
            }
            if (x.updateUserThroughput != y.updateUserThroughput)
            {
                return false;
            }
            if (x.IncludePrimaryGroup != y.IncludePrimaryGroup)
            {
                return false;
            }
            if (x.DisablePopulateManagers != y.DisablePopulateManagers)
            {
                return false;
            }
            if (x.UpdateUserBatchTimeout != y.UpdateUserBatchTimeout)
            {
                return false;
            }
            if (x.UpdateUserBatchSize != y.UpdateUserBatchSize)
            {
                return false;
            }
            if (x.AuthAttribute != y.AuthAttribute)
            {
                return false;
            }

            return true;
        }

        public int GetHashCode(DirectorySyncConfiguration obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }

            // Starts from zero, since the hash of 0 is 0, and folds in only some of the properties
            // Equals compares.
            int hash = 0;
            hash = hash.GetHashCode();

            // The static sets are shared and hashed by reference; the per-instance sets are hashed
            // by their contents, so equal configurations with separate sets hash alike.
            hash = HashCode.CombineHashCode(hash, obj.StaticUserAttributeNames);
            hash = HashCode.CombineHashCode(hash, obj.DeletedUserAttributeNames);
            // Each name is hashed case-insensitively and the hashes combined regardless of order,
            // matching the case-insensitive SetEquals.
            hash = HashCode.CombineHashCode(hash, HashCode.GetHashCodeForOrderNoMatterCollection(obj.CustomUserAttributeNames.Select(StringComparer.OrdinalIgnoreCase.GetHashCode)));
            hash = HashCode.CombineHashCode(hash, HashCode.GetHashCodeForOrderNoMatterCollection(obj.TargetUserContainers.Select(StringComparer.OrdinalIgnoreCase.GetHashCode)));
            hash = HashCode.CombineHashCode(hash, obj.ResolveNestedGroups);
            hash = HashCode.CombineHashCode(hash, obj.ResolveDeletedUsers);
            hash = HashCode.CombineHashCode(hash, obj.PublishUserContainers);

            return hash;
        }

        /// <summary>
        /// To check whether the user container or its parent containers are included.
        /// </summary>
        /// <remarks>
        /// If a parent container is in the map, return its mapped value. Otherwise, move on to the next parent container.
        /// </remarks>
        public bool IsValidParentOU(string distinguishedName)
        {
            // With no exclusions, a suffix test decides: "CN=Ann,OU=Sales,DC=corp" matches target
            // "OU=Sales,DC=corp" ignoring case, and an empty target set gives false.
            if (this.ExcludeUserContainers.Count == 0)
            {
                return this.TargetUserContainers.Any(ou => distinguishedName.EndsWith(ou, StringComparison.OrdinalIgnoreCase));
            }

            // Using the wild card if exclude list exists.
            DN temp = new DN(distinguishedName);
            // With exclusions, the loop steps up one Parent at a time and returns the mapped value
            // of the first ancestor found in UserContainers. For example, if OU=Sales maps to true
            // and OU=Temp,OU=Sales maps to false, an entry under OU=Temp gives false.
            while (temp != null && temp.RDNs.Count > 0)
            {
                string tempParent = temp.Parent;

                // An empty parent means the top was passed without a mapped container, so the
                // entry is out of scope.
                if (string.IsNullOrEmpty(tempParent))
                {
                    return false;
                }

                if (this.UserContainers.ContainsKey(tempParent))
                {
                    return this.UserContainers[tempParent];
                }

                temp = temp.Parent;
            }

            // Reached when no components remain and no ancestor was mapped.
            return false;
        }
    }
}
