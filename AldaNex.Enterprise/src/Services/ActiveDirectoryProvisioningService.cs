/*
 * Provisions Active Directory user accounts over LDAP from upsert requests. Provision hands each
 * request to Upsert, which finds an existing entry by object GUID or distinguished name and
 * updates it, or else creates a new entry. An update moves the entry when its DN changes, sends
 * only the attribute values that differ from the current entry, and then reconciles group
 * memberships. A create builds any missing parent OUs, adds the entry, sets its groups, and
 * deletes the entry again if the group step fails. Static attribute sets, shared by every
 * instance, decide which attributes are read, which are never written and which are never cleared.
 * Failures are turned into provision exceptions and, in the end, into a failed response instead of
 * being thrown.
 */
namespace AldaNex.Enterprise.Services
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.DirectoryServices.Protocols;
    using System.Linq;
    using DirectoryServices;
    using Models;
    using Utils;
    using Extensions;
    using Contracts;
    using log4net;

    /// <summary>
    /// Holds the primary directory for user entries and an optional map of other directories, which
    /// is used only to place cross-directory group operations.
    /// </summary>
    public class ActiveDirectoryProvisioningService : IProvisioningService
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ActiveDirectoryProvisioningService));

        /// <summary>
        /// Every user create, move, update and read-back goes through this directory, and it is the
        /// default target for group operations; the constructor rejects null.
        /// </summary>
        private readonly DirectoryService _directory;

        // Map of baseDN => DirectoryService with that base DN
        // Used for determining which DS to use for some group operations in reverse writeback.
        private readonly ConcurrentDictionary<string, DirectoryService> _directoryServiceMap;

        // Used to prevent creation when user is expected to exist.
        public bool DisableUpsertCreateForMissingObjectGuid { get; set; }

        /// <summary>
        /// These are always requested when reading an existing user, in addition to the attributes
        /// named by the request; memberOf is among them so that Update can compare group
        /// memberships.
        /// </summary>
        private static readonly string[] _defaultAttributeNames = new string[]
        {
            ActiveDirectoryNames.DistinguishedName,
            ActiveDirectoryNames.ObjectGUID,
            ActiveDirectoryNames.ObjectSID,
            ActiveDirectoryNames.DisplayName,
            ActiveDirectoryNames.Name,
            "msDS-User-Account-Control-Computed",
            ActiveDirectoryNames.Email,
            ActiveDirectoryNames.GivenName,
            ActiveDirectoryNames.MiddleName,
            ActiveDirectoryNames.Surname,
            ActiveDirectoryNames.MemberOf,
            ActiveDirectoryNames.SamAccountName
        };

        // Attributes that must not be modified —even if they are alterned in the request object.
        private static readonly HashSet<string> _readonlyAttributeNames = new HashSet<string>()
        {
            ActiveDirectoryNames.DistinguishedName,
            ActiveDirectoryNames.ObjectGUID,
            ActiveDirectoryNames.ObjectSID,
            ActiveDirectoryNames.ObjectClass,
            ActiveDirectoryNames.ObjectCategory,
            ActiveDirectoryNames.SamAccountType,
            ActiveDirectoryNames.Name,
            "msDS-User-Account-Control-Computed"
        };

        // Attributes that must not be modified or cleared —even if they are alterned in the request object.
        private static readonly HashSet<string> _backLinkAttributeNames = new HashSet<string>()
        {
            ActiveDirectoryNames.MemberOf
        };

        // Attributes that can't be selected in a search.
        private static readonly HashSet<string> _writeOnlyAttributeNames = new HashSet<string>()
        {
            ActiveDirectoryNames.Password
        };

        /// <summary>
        /// The read-only set is static, so names added here affect every instance of the service.
        /// Null, empty and whitespace names are ignored. Added names are skipped both when update
        /// modifications are computed and when a new entry is built.
        /// </summary>
        public void AddReadOnlyAttributes(params string[] readOnlyAttrs)
        {
            foreach (string attr in readOnlyAttrs)  // dupes are removed automatically
            {
                if (!string.IsNullOrWhiteSpace(attr))
                    _readonlyAttributeNames.Add(attr);
            }
        }

        /// <summary>
        /// With no map, writeback group additions always go to the primary directory, and removals
        /// can only be placed in a directory whose domain matches the primary one.
        /// </summary>
        public ActiveDirectoryProvisioningService(DirectoryService directory) : this(directory, null)
        {
        }

        public ActiveDirectoryProvisioningService(DirectoryService directory, ConcurrentDictionary<string, DirectoryService> directoryServiceMap)
        {
            if (directory == null) throw new ArgumentNullException("directory");

            _directory = directory;

            // May be null; the group writeback paths check for null before looking up another
            // directory.
            _directoryServiceMap = directoryServiceMap;
        }

        /// <summary>
        /// Builds the attribute list used to read the existing entry: the defaults plus each
        /// attribute the update request names, minus write-only ones such as the password, which
        /// cannot be selected. The HashSet keeps a name only once when it appears in both.
        /// </summary>
        private string[] GetSearchAttributes(DirectoryUserAccount account)
        {
            var attrs = new HashSet<string>(_defaultAttributeNames);

            foreach (var attr in account.Attributes.Keys)
                if (!_writeOnlyAttributeNames.Contains(attr))
                    attrs.Add(attr);

            return attrs.ToArray();
        }

        /// <summary>
        /// Returns true or false only when the account carries a GUID and the entry has exactly one
        /// objectGUID value; in every other case it returns null, meaning the comparison could not
        /// be made.
        /// </summary>
        private bool? IsSameObject(DirectoryUserAccount account, SearchResultEntry userEntry)
        {
            bool? result = null;
            var accountGuid = account.ObjectGuid.ToGuid();
            if(accountGuid.HasValue && userEntry.Attributes.Contains(ActiveDirectoryNames.ObjectGUID))
            {
                var userEntryGuids = userEntry.Attributes[ActiveDirectoryNames.ObjectGUID].ToGuidArray();
                if (userEntryGuids != null && userEntryGuids.Length == 1)
                {
                    return accountGuid == userEntryGuids[0];
                }
            }
            return result;
        }

        /// <summary>
        /// Computes the smallest set of changes that makes the entry match the request: Delete for
        /// cleared attributes, Replace for changed or new ones, and nothing for attributes whose
        /// values already match.
        /// </summary>
        private IList<DirectoryAttributeModification> GetModificationList(DirectoryUserAccount account, SearchResultEntry userEntry)
        {
            var result = new List<DirectoryAttributeModification>();

            // A null value here means the request asks for the attribute to be cleared.
            var src = account.ToDirectoryAttributes();
            // Only attributes read by GetSearchAttributes can appear here, so an attribute that
            // was not searched for looks absent on the entry.
            var target = userEntry.Attributes.Values.OfType<DirectoryAttribute>().ToDictionary(a => a.Name);

            // Read-only and back-link attributes are never written, even when the request carries
            // them.
            foreach (var attr in src.Keys.Where(k => !_readonlyAttributeNames.Contains(k) && !_backLinkAttributeNames.Contains(k)))
            {
                var source = src[attr];

                if (source == null)
                {
                    // A Delete is sent only when the entry currently has the attribute, so nothing
                    // is sent for an attribute that is already absent.
                    if (target.ContainsKey(attr))
                        result.Add(DirectoryAttributeBuilder.CreateModification(attr, DirectoryAttributeOperation.Delete));
                    continue;
                }

                if (target.ContainsKey(attr))
                {
                    var targetAttr = target[attr];
                    var sourceValues = source.GetValues(typeof(string)) as string[];
                    var targetValues = targetAttr.GetValues(typeof(string)) as string[];

                    // If the entry has PasswordDoesNotExpire set and the requested
                    // userAccountControl lacks it, the flag is added back to the requested first
                    // value. An update therefore never clears this flag, although a request can
                    // still set it.
                    if (string.Equals(attr, ActiveDirectoryNames.UserAccountControl, StringComparison.OrdinalIgnoreCase) && targetValues.Length > 0 && sourceValues.Length > 0)
                    {
                        var targetValue = (UserAccountControlFlags)Convert.ToInt32(targetValues[0]);
                        var sourceValue = (UserAccountControlFlags)Convert.ToInt32(sourceValues[0]);

                        if ((sourceValue & UserAccountControlFlags.PasswordDoesNotExpire) != UserAccountControlFlags.PasswordDoesNotExpire
                            && (targetValue & UserAccountControlFlags.PasswordDoesNotExpire) == UserAccountControlFlags.PasswordDoesNotExpire)
                        {
                            sourceValue = sourceValue | UserAccountControlFlags.PasswordDoesNotExpire;
                            sourceValues[0] = Convert.ToInt32(sourceValue).ToString();
                        }
                    }
                    // Values are compared as sorted ordinal sequences, so a request of ['b','a']
                    // against ['a','b'] gives no change, while any difference in content or case
                    // gives a Replace with all requested values.
                    if (!sourceValues.OrderBy(x => x).SequenceEqual(targetValues.OrderBy(x => x), StringComparer.Ordinal))
                    {
                        // An empty requested value list clears the attribute rather than replacing
                        // it with nothing.
                        if (sourceValues.ToArray().Length < 1)
                        {
                            result.Add(DirectoryAttributeBuilder.CreateModification(attr, DirectoryAttributeOperation.Delete));
                        }
                        else
                        {
                            result.Add(DirectoryAttributeBuilder.CreateModification(attr, DirectoryAttributeOperation.Replace,sourceValues));
                        }
                    }                    
                }
                else
                {
                    // The attribute is absent on the entry, so a Replace with the requested values
                    // adds it. Empty requests, and modifications that end up with no values, are
                    // skipped.
                    if (source.Count > 0)
                    {
                        var modification = source.ToModification(DirectoryAttributeOperation.Replace);

                        if (modification.Count > 0)
                            result.Add(modification);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Adds the user to and removes the user from groups so that the memberships match the request
        /// </summary>
        protected virtual void SetGroupMemberships(DirectoryUserAccount account, string userDN, HashSet<string> userMemberOfSet, DirectoryGroupsWriteBack groupsWriteBackDetails)
        {
            // Both paths make their directory changes directly, and any exception from adding or
            // removing a group stops the remaining changes.
            if (account == null) throw new ArgumentNullException("account");
            if (string.IsNullOrEmpty(userDN)) throw new ArgumentNullException("userDN");

            var groupsToAdd = new List<string>();
            var groupsToRemove = new List<string>();

            // Without writeback details, the request's memberOf list decides membership. For
            // example, a request of {A,B} against current {B,C} adds A and removes C. An empty or
            // null request removes every current group, and with no current groups every requested
            // group is added. DNs are compared ordinally.
            if (groupsWriteBackDetails == null)
            {                
                if (account.MemberOf != null && account.MemberOf.Count > 0)
                {
                    if (userMemberOfSet != null && userMemberOfSet.Count > 0)
                    {
                        groupsToAdd.AddRange(account.MemberOf.Except(userMemberOfSet, StringComparer.Ordinal));
                        groupsToRemove.AddRange(userMemberOfSet.Except(account.MemberOf, StringComparer.Ordinal));
                    }
                    else
                    {
                        groupsToAdd.AddRange(account.MemberOf);
                    }
                }
                else if (userMemberOfSet != null && userMemberOfSet.Count > 0)
                {
                    groupsToRemove.AddRange(userMemberOfSet);
                }

                // Blank DNs are skipped; each group is added in the primary directory and is
                // created there if it is missing.
                foreach (var groupDN in groupsToAdd.Where(gDN => !gDN.IsNullOrWhiteSpace()))
                {
                    AddUserToGroup(_directory, account, userDN, groupDN, null);
                }

                // Removals run only after all additions have finished.
                foreach (var groupDN in groupsToRemove)
                {
                    RemoveUserFromGroup(_directory, account, userDN, groupDN);
                }
            }
            else
            {
                // With writeback details, the request's memberOf list is ignored and the writeback
                // groups decide membership. ToDictionary throws ArgumentException if two groups
                // share a DN, and this happens before any change is made.
                var groupsWritebackDNMap = groupsWriteBackDetails.Groups.ToDictionary(k => k.DistinguishedName, group => group);


                // Both helpers apply their changes themselves; the lists they return are only the
                // DNs they selected.
                groupsToAdd = GroupsToBeAddedToUserForGWB(account, userDN, userMemberOfSet, groupsWritebackDNMap);

                groupsToRemove = GroupsToBeRemovedFromUserForGWB(account, userDN, userMemberOfSet, groupsWritebackDNMap, groupsWriteBackDetails);
            }
        }

        /// <summary>
        /// Adds the user to each writeback group that is not already among its memberships (ordinal
        /// comparison). Groups that are not Security type, or whose scope is neither Global nor
        /// Universal, are logged as errors and skipped.
        /// </summary>
        private List<string> GroupsToBeAddedToUserForGWB(DirectoryUserAccount account, string userDN, HashSet<string> userMemberOfSet, Dictionary<string, ProvisionGroup> groupsWritebackDNMap)
        {
            var groupsToAdd = new List<string>();
            if (userMemberOfSet != null && userMemberOfSet.Count > 0)
            {
                groupsToAdd.AddRange(groupsWritebackDNMap.Keys.Except(userMemberOfSet, StringComparer.Ordinal));
            }
            else
            {
                groupsToAdd.AddRange(groupsWritebackDNMap.Keys);
            }

            foreach (var groupDN in groupsToAdd.Where(gDN => !gDN.IsNullOrWhiteSpace()))
            {
                if (!groupsWritebackDNMap.ContainsKey(groupDN))
                {
                    _logger.ErrorFormat("Group details not provided to create group: [{0}]", groupDN);
                    continue;
                }

                var provisionGroup = groupsWritebackDNMap[groupDN];
                if (provisionGroup.Type != ProvisionGroupType.Security)
                {
                    _logger.ErrorFormat("While creating a group, the group type suported is only [{0}] for the group: [{1}]", ProvisionGroupType.Security, groupDN);
                    continue;
                }
                if (provisionGroup.Scope != ProvisionGroupScope.Global && provisionGroup.Scope != ProvisionGroupScope.Universal)
                {
                    _logger.ErrorFormat("While creating a group, the group scope suported are only [{0} and {1}] for the group: [{2}]", ProvisionGroupScope.Global, ProvisionGroupScope.Universal, groupDN);
                    continue;
                }

                // For non-cross-directory group, use this directory. Otherwise, do a search for a directory
                // that owns the group. This requires testing for every additional group, but the number of
                // directory services enumerated should be small.
                DirectoryService directory = null;
                // A group goes to the primary directory when its DC components match that
                // directory's base DN, or whenever no map was given. Otherwise the first other
                // directory whose base DN key matches the group's DC components is used.
                if (_directoryServiceMap == null || BaseDnEx.DCMatch(groupDN, _directory.BaseDN))
                {
                    directory = _directory;
                }
                else
                {
                    directory = _directoryServiceMap.FirstOrDefault(svc => svc.Value != _directory && BaseDnEx.DCMatch(groupDN, svc.Key)).Value;
                }

                // When no directory matches, the group is skipped without a log entry.
                if (directory != null)
                {
                    // A group placed in another directory must be Universal; a Global group there
                    // is logged and skipped.
                    if (directory != _directory && provisionGroup.Scope != ProvisionGroupScope.Universal)
                    {
                        _logger.ErrorFormat("A user can only be added to [Universal] cross domain group. UserDN [{0}], GroupDN [{1}]", userDN, groupDN);
                        continue;
                    }
                    AddUserToGroup(directory, account, userDN, groupDN, provisionGroup);
                }
            }

            return groupsToAdd;
        }

        /// <summary>
        /// Removes the user from current groups that are not writeback groups and that sit directly
        /// in one of the writeback base OUs. Nothing is removed when there are no current groups or
        /// no base OUs.
        /// </summary>
        private List<string> GroupsToBeRemovedFromUserForGWB(DirectoryUserAccount account, string userDN, HashSet<string> userMemberOfDNSet, Dictionary<string, ProvisionGroup> groupsWritebackDNMap, DirectoryGroupsWriteBack groupsWriteBackDetails)
        {
            var groupsToRemove = new List<string>();

            if (userMemberOfDNSet != null && userMemberOfDNSet.Count > 0 && groupsWriteBackDetails.BaseOUs != null && groupsWriteBackDetails.BaseOUs.Count > 0)
            {
                // Candidates are the current groups missing from the writeback set, compared
                // ignoring case.
                var existingGroupsDN = userMemberOfDNSet.Except(groupsWritebackDNMap.Keys, StringComparer.OrdinalIgnoreCase);

                foreach (var groupDN in existingGroupsDN)
                {
                    // Only the group's direct parent is compared with the base OUs, ignoring case.
                    // With base OU 'OU=G,DC=x', 'CN=a,OU=G,DC=x' is removed, while
                    // 'CN=b,OU=Sub,OU=G,DC=x' and groups outside that OU are kept.
                    DN groupDnDetails = new DN(groupDN);
                    String groupOUDN = (string)groupDnDetails.Parent;
                    var matchOU = groupsWriteBackDetails.BaseOUs.Any(baseOU => groupOUDN.Equals(baseOU, StringComparison.OrdinalIgnoreCase));
                    if (!matchOU)
                        continue;

                    groupsToRemove.Add(groupDN);
                }

                foreach (var groupDN in groupsToRemove)
                {
                    // Each removal goes to the directory chosen by GetDirectoryService for that
                    // group DN.
                    RemoveUserFromGroup(GetDirectoryService(groupDN), account, userDN, groupDN);
                }
            }

            return groupsToRemove;
        }

        /// <summary>
        /// Checks that the group exists, creating it and any missing parent OUs when it does not,
        /// then adds userDN to the group's member attribute.
        /// </summary>
        private static void AddUserToGroup(DirectoryService directory, DirectoryUserAccount account, string userDN, string groupDN, ProvisionGroup provisionGroup)
        {
            var queryExpression = new QueryExpression(ExpressionOperator.And);
            queryExpression.Add(QueryComparison.GetClass(ObjectClassNames.Group));
            queryExpression.Add(new QueryComparison
            {
                AttributeName = ActiveDirectoryNames.DistinguishedName,
                AttributeValue = groupDN,
                Operator = QueryComparisonOperator.Equals,
            });

            // The search base comes from BaseDnEx.Substring_DC on the group DN, uses subtree
            // scope, and fetches only the DN because only the group's existence is checked.
            var queryResult = directory.SearchForOne(BaseDnEx.Substring_DC(groupDN), queryExpression, SearchScope.Subtree, new string[] { ActiveDirectoryNames.DistinguishedName });
            if (queryResult == null)
            {
                try
                {
                    // With no writeback details, the group is created with only its object class.
                    // With details, it is created from their CN and scope, and only when their
                    // Create flag is set.
                    if (provisionGroup == null)
                    {
                        CreateOuTree(directory, groupDN);
                        CreateGroup(directory, groupDN);
                    }
                    else if (provisionGroup.Create)
                    {
                        CreateOuTree(directory, groupDN);
                        CreateGroup(directory, provisionGroup);
                    }
                    else
                    {
                        _logger.WarnFormat("User can't be added to the group as it doesn't exist and [Create] settings for GroupsWriteBack is set as [false] for UserDN:[{0}] and GroupDN:[{1}]", userDN, groupDN);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // A creation failure is logged and ends the call without adding the user and
                    // without throwing, so the caller moves on to the next group.
                    _logger.Error(string.Format("Unable to create group: [{0}]\r\n{1}", groupDN, ex));
                    return;
                }
            }

            var modification = DirectoryAttributeBuilder.CreateModification(ActiveDirectoryNames.Member, DirectoryAttributeOperation.Add, userDN);

            if (string.IsNullOrEmpty(groupDN))
            {
                return;
            }
            try
            {
                directory.UpdateEntry(groupDN, modification);
            }
            catch (DirectoryOperationException ex)
            {
                // A missing group becomes GroupNotFoundException, naming the directory's default
                // naming context; any other failure becomes UserAccountGroupModifyException with
                // the Win32 error text.
                if (ex.Response.ResultCode == ResultCode.NoSuchObject)
                {
                    throw new GroupNotFoundException(account, string.Format(SR.UnableToAddUserToMissingGroupError, userDN, groupDN, directory.GetNamingContextDN(NamingContext.Default)), ex);
                }

                throw new UserAccountGroupModifyException(account, string.Format(SR.UnableToAddUserToGroupError, userDN, groupDN, ex.Message, ex.ToWin32ErrorMessage()), ex);
            }
        }

        /// <summary>
        /// Deletes only the user's value from the group's member attribute, leaving the group and
        /// its other members in place. Errors are mapped the same way as in AddUserToGroup.
        /// </summary>
        private static void RemoveUserFromGroup(DirectoryService directory, DirectoryUserAccount account, string userDN, string groupDN)
        {
            var modification = DirectoryAttributeBuilder.CreateModification(ActiveDirectoryNames.Member, DirectoryAttributeOperation.Delete, userDN);

            if (string.IsNullOrEmpty(groupDN))
            {
                return;
            }

            try
            {
                directory.UpdateEntry(groupDN, modification);
            }
            catch (DirectoryOperationException ex)
            {
                if (ex.Response.ResultCode == ResultCode.NoSuchObject)
                {
                    throw new GroupNotFoundException(account, string.Format(SR.UnableToRemoveUserFromMissingGroupError, userDN, groupDN, directory.GetNamingContextDN(NamingContext.Default)), ex);
                }

                throw new UserAccountGroupModifyException(account, string.Format(SR.UnableToRemoveUserFromGroupError, userDN, groupDN, ex.Message, ex.ToWin32ErrorMessage()), ex);
            }
        }

        /// <summary>
        /// Returns the primary directory when its base DN is empty or its DC components match the
        /// DN. Otherwise it returns the first other directory in the map whose key matches, and
        /// null when neither applies.
        /// </summary>
        private DirectoryService GetDirectoryService(string dn)
        {
            if (string.IsNullOrEmpty(_directory.BaseDN) || BaseDnEx.DCMatch(dn, _directory.BaseDN))
            {
                return _directory;
            }

            if (_directoryServiceMap != null)
            {
                var svc = _directoryServiceMap.FirstOrDefault(entry => entry.Value != _directory && BaseDnEx.DCMatch(dn, entry.Key));
                // FirstOrDefault returns a default pair when nothing matches, which this
                // comparison detects.
                if (!svc.Equals(default(KeyValuePair<string, DirectoryService>)))
                {
                    return svc.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Creates each missing OU along the DN, parent first. It returns true when every missing
        /// OU was created, and also when all of them already exist or the DN has no OU components.
        /// </summary>
        public static bool CreateOuTree(DirectoryService directory, string DistinguishedName)
        {
            // Creation failures are logged and reported as false instead of being thrown.
            Func<string, bool> createou = (dn) =>
            {
                try
                {
                    directory.CreateEntry(dn, new DirectoryAttribute(ActiveDirectoryNames.ObjectClass, "organizationalUnit"));
                    return true;
                }
                catch (Exception ex)
                {
                    _logger.Error(string.Format("Unable to create OU: [{0}]\r\n{1}", dn, ex));
                    return false;
                }
            };
            // The query is lazy, so each existence check runs after the previous OU has been
            // created, and All stops at the first false, leaving deeper OUs uncreated. The
            // parent-first order matters because a child OU can only be created under an existing
            // parent.
            return ExtractAllOus(DistinguishedName).Where(ou => !directory.Exists(ou)).Select(ou => createou(ou)).All(a => a == true);
        }

        /// <summary>
        /// Requires both OU and CN, then creates the group at its DistinguishedName and passes its
        /// scope on, so a groupType attribute is written for any scope except Unknown.
        /// </summary>
        public static void CreateGroup(DirectoryService directory, ProvisionGroup group)
        {
            if (group != null)
            {
                if (string.IsNullOrEmpty(group.OU) || string.IsNullOrEmpty(group.CN))
                {
                    throw new ArgumentNullException("Group OU or CN missing");
                }
            }
            CreateGroup(directory, group.DistinguishedName, group.CN, group.Scope);
        }

        /// <summary>
        /// The entry gets the group object class and, only when the scope is not Unknown, a
        /// groupType attribute; otherwise groupType is left to the directory.
        /// </summary>
        public static void CreateGroup(DirectoryService directory, string dn, string cn = null, ProvisionGroupScope groupScope = ProvisionGroupScope.Unknown, ProvisionGroupType groupType = ProvisionGroupType.Unknown)
        {
            if (string.IsNullOrEmpty(dn))
            {
                throw new ArgumentNullException("Group DistinguishedName");
            }

            var attributes = new System.Collections.Generic.List<System.DirectoryServices.Protocols.DirectoryAttribute>
            {
                DirectoryAttributeBuilder.CreateClass(ObjectClassNames.Group),
            };

            if (groupScope != ProvisionGroupScope.Unknown)
            {
                attributes.Add(GetGroupTypeAttribute(directory, groupScope));
            }

            directory.CreateEntry(dn, attributes.ToArray());
        }

        /// <summary>
        /// Searches for groups under the OU with the given scope and parses each result with
        /// Group.Parse; attributeNames defaults to Group.AttributeNames. Any failure is logged and
        /// returns null, so callers must tell null (an error) apart from an empty list (no groups).
        /// </summary>
        public static IList<Group> GetAllGroups(DirectoryService directory, string ouDistinguishedName, SearchScope searchScope = SearchScope.Subtree, ICollection<string> attributeNames = null)
        {
            if (attributeNames == null)
                attributeNames = Group.AttributeNames;

            try
            {
                string ldapFilter = "(objectCategory=Group)";

                var results = directory.Search(ouDistinguishedName, ldapFilter, searchScope, attributeNames).Select(result => Group.Parse(result));
                return results.ToList();
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("An error occured while searching groups in directory for OU DistinguishedName: [{0}]", ouDistinguishedName), ex);
            }
            return null;
        }

        private static DirectoryAttribute GetGroupTypeAttribute(DirectoryService directory, ProvisionGroupScope groupScope)
        {
            // Global maps to AccountGroup, Universal to UniversalGroup, and any other scope falls
            // back to ResourceGroup. SecurityEnabled is always added, so every group created here
            // is a security group, and the value is written as a decimal integer through the "d"
            // format.
            var groupTypeFlags = GroupTypes.ResourceGroup;

            switch (groupScope)
            {
                case ProvisionGroupScope.Global:
                    groupTypeFlags = GroupTypes.AccountGroup;
                    break;
                case ProvisionGroupScope.Universal:
                    groupTypeFlags = GroupTypes.UniversalGroup;
                    break;
            }

            groupTypeFlags = groupTypeFlags | GroupTypes.SecurityEnabled;
            return new DirectoryAttribute(ActiveDirectoryNames.GroupType, groupTypeFlags.ToString("d"));
        }

        // "OU=CiOU,OU=OL1,OU=Parent,DC=Company,DC=institution,DC=net" will return {"OU=Parent,DC=Company,DC=institution,DC=net","OU=OL1,OU=Parent,DC=Company,DC=institution,DC=net",...}
        private static List<string> ExtractAllOus(string path)
        {
            // Scans the DN once. Each case-insensitive 'ou=' opens a new result seeded with 'OU',
            // and each character from that '=' onward is appended to every open result, so each
            // result is the suffix that starts at one OU. For 'CN=u,OU=A,OU=B,DC=x', the '=' at
            // index 7 opens 'OU=A,OU=B,DC=x' and the one at index 12 opens 'OU=B,DC=x'; reversing
            // then puts the parent first.
            var results = new List<string>();

            // Starting at 2 keeps path[i - 2] in range; a DN shorter than three characters yields
            // an empty list.
            for (int i = 2; i < path.Length; i++)
            {
                if (path[i] == '=')
                {
                    if (char.ToUpperInvariant(path[i - 1]).Equals(char.ToUpperInvariant('U')))
                    {
                        if (char.ToUpperInvariant(path[i - 2]).Equals(char.ToUpperInvariant('O')))
                        {
                            results.Add("OU");
                        }
                    }
                }

                for (int j = 0; j < results.Count; j++)
                {
                    results[j] = results[j] + path[i];
                }
            }

            results.Reverse();
            return results;
        }

        /// <summary>
        /// Validates the create request, builds the user entry under its OU tree, sets group
        /// memberships, and reads the new account back to get its GUID and status.
        /// </summary>
        private UserAccountProvisionResponse Create(UserAccountProvisionRequest request)
        {
            if (request == null)
                throw new ArgumentNullException("request");

            if (request.CreateAccount == null)
                throw new InvalidRequestException<UserAccountProvisionRequest>(SR.ProvisionRequestMissingCreateAttributes, request);

            var account = request.CreateAccount;

            if (string.IsNullOrEmpty(account.DistinguishedName))
                throw new MandatoryAttributeMissingException(account, SR.CreateUserErrorMissingDN);

            if (string.IsNullOrEmpty(account.SamAccountName))
                throw new MandatoryAttributeMissingException(account, string.Format(SR.CreateUserErrorMissingSamAccountName, account.DistinguishedName));

            // An account requested as enabled must carry a password; a disabled or unspecified
            // status needs none.
            if (account.IsDisabled.HasValue)
            {
                if (!account.IsDisabled.Value && string.IsNullOrEmpty(account.Password))
                {
                    throw new UserAccountStatusException(account, string.Format(SR.UnableToCreateWithStatusWhenNoPasswordError, account.DistinguishedName, UserAccountStatus.Enabled));
                }
            }

            // We need a special case to pass through "manager" as is (or not, if null or empty)
            if (account.Attributes.ContainsKey(ActiveDirectoryNames.Manager))
            {
                // Only the first manager value is checked, and it must name an existing entry in
                // the primary directory; a blank value skips the check.
                var manager = account.Attributes[ActiveDirectoryNames.Manager].FirstOrDefault();

                if (!string.IsNullOrEmpty(manager))
                {
                    try
                    {
                        if (!_directory.Exists(manager))
                            throw new ManagerNotFoundException(account, string.Format(SR.LinkTargetMissingError, ActiveDirectoryNames.Manager, manager, account.DistinguishedName));
                    }
                    catch (DirectoryOperationException ex)
                    {
                        throw ProvisionExceptionFilter.ToDefaultProvisionException(ex, ProvisionOperation.Create, account);
                    }
                }
            }

            var attributes = account.ToDirectoryAttributes();

            // A PasswordLastSet attribute is accepted only together with a non-empty password;
            // otherwise the error reports the PasswordExpired status.
            if (attributes.ContainsKey(ActiveDirectoryNames.PasswordLastSet))
            {
                if (!attributes.ContainsKey(ActiveDirectoryNames.Password) || attributes[ActiveDirectoryNames.Password].Count == 0)
                    throw new UserAccountStatusException(account, string.Format(SR.UnableToCreateWithStatusWhenNoPasswordError, account.DistinguishedName, UserAccountStatus.PasswordExpired));
            }

            // Read-only, back-link and empty attributes are dropped, so memberOf never goes into
            // the new entry and groups are set afterwards.
            var directoryAttributes = attributes.Where(kvp => !_readonlyAttributeNames.Contains(kvp.Key) && !_backLinkAttributeNames.Contains(kvp.Key) && kvp.Value.Count > 0).Select(kvp => kvp.Value).ToList();
            directoryAttributes.Add(DirectoryAttributeBuilder.CreateClass(ObjectClassNames.User));

            try
            {
                // The user DN is passed so that each OU above the user exists. A false result
                // throws InvalidOperationException, which is not a DirectoryOperationException, so
                // it skips the mapping below.
                if (CreateOuTree(_directory, account.DistinguishedName))
                {
                    _directory.CreateEntry(account.DistinguishedName, directoryAttributes.ToArray());
                }
                else
                {
                    throw new InvalidOperationException(string.Format("Unable to create parent OUs for user: [{0}]", account.DistinguishedName));
                }
            }
            catch (DirectoryOperationException ex)
            {
                // Name collisions become UserAccountNotUniqueException, and constraint or syntax
                // errors become AttributeValueNotValidException listing the attributes sent; other
                // codes use the default provision mapping.
                switch (ex.Response.ResultCode)
                {
                    case ResultCode.EntryAlreadyExists:
                        throw new UserAccountNotUniqueException(account, string.Format(SR.CreateUserErrorNameNotUnique, account.DistinguishedName, account.SamAccountName, account.UserPrincipalName, _directory.GetNamingContextDN(NamingContext.Default), ex.ToWin32ErrorMessage()), ex);
                    case ResultCode.ConstraintViolation:
                    case ResultCode.InvalidAttributeSyntax:
                        throw new AttributeValueNotValidException(account, string.Format(SR.CreateUserErrorAttributeValueInvalid, account.DistinguishedName, directoryAttributes.ToDebugString(), ex.ToWin32ErrorMessage()), ex);
                }

                throw ProvisionExceptionFilter.ToDefaultProvisionException(ex, ProvisionOperation.Create, account);
            }

            try
            {
                // A new entry has no memberships, so the current set is null and every requested
                // group is added.
                SetGroupMemberships(account, account.DistinguishedName, null, request.DirectoryGroupsWriteBack);
            }
            catch (Exception createEx)
            {
                // If group setup fails, the new entry is deleted. Provision exceptions are then
                // rethrown unchanged and others are wrapped; if the delete also fails,
                // UserAccountRollbackException reports the original error.
                if (_directory.TryDeleteEntry(account.DistinguishedName, true))
                {
                    if (createEx is ProvisionException)
                        throw;

                    throw new UserAccountGroupModifyException(account, string.Format(SR.UnhandledErrorSetGroups, account.MemberOf.ToDelimitedString(";"), account.DistinguishedName, createEx.Message), createEx);
                }

                throw new UserAccountRollbackException(account, string.Format(SR.UnableToRollbackError, account.DistinguishedName, createEx.Message, createEx is DirectoryOperationException ? ((DirectoryOperationException)createEx).ToWin32ErrorMessage() : string.Empty), createEx);
            }

            DirectoryUserPrincipal userPrincipal = null;

            try
            {
                // The entry is read back to return its object GUID as AccountID and its current
                // status; a lookup failure becomes UserAccountNotFoundException.
                userPrincipal = _directory.GetUserPrincipal(UserAccountIdentifierType.DistinguishedName, account.DistinguishedName);
            }
            catch (DirectoryOperationException ex)
            {
                throw new UserAccountNotFoundException(account, string.Format(SR.UnableToFindCreatedUserError, account.DistinguishedName, ex.Message, ex.ToWin32ErrorMessage()));
            }

            return new UserAccountProvisionResponse
            {
                Result = ProvisionOperationResult.Success,
                AccountID = userPrincipal.ObjectGuid.ToString(),
                AccountStatus = userPrincipal.ToAccountStatus(),
                UserID = request.UserID
            };
        }

        private UserAccountProvisionResponse Update(UserAccountProvisionRequest request, SearchResultEntry userEntry)
        {
            // The entry is moved first when the requested DN differs ignoring case, so that later
            // updates and group changes address the new DN.
            if (!string.IsNullOrEmpty(request.UpdateAccount.DistinguishedName) && !request.UpdateAccount.DistinguishedName.Equals(userEntry.DistinguishedName, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    _directory.MoveEntry(userEntry.DistinguishedName, request.UpdateAccount.DistinguishedName);
                }
                catch (DirectoryOperationException ex)
                {
                    throw ex.ToUserAccountPathModifyException(request.UpdateAccount, userEntry.DistinguishedName, request.UpdateAccount.DistinguishedName);
                }
            }

            // After a move the requested DN names the entry; otherwise the DN found by the search
            // is used.
            var entryDistinguishedName = !string.IsNullOrEmpty(request.UpdateAccount.DistinguishedName) ? request.UpdateAccount.DistinguishedName : userEntry.DistinguishedName;

            // Only attributes that differ from the values Upsert read are sent, all in one update;
            // nothing is sent when everything matches.
            var modifications = GetModificationList(request.UpdateAccount, userEntry);

            if (modifications.Count > 0)
            {
                try
                {
                    _directory.UpdateEntry(entryDistinguishedName, modifications.ToArray());
                }
                catch (DirectoryOperationException ex)
                {
                    throw ProvisionExceptionFilter.ToDefaultProvisionException(ex, ProvisionOperation.Update, request.UpdateAccount, entryDistinguishedName, request.CorrelationId);
                }
            }

            // Groups are reconciled only when the request supplies writeback details or a memberOf
            // list, so a request with neither leaves memberships untouched.
            if (request.DirectoryGroupsWriteBack != null || request.UpdateAccount.MemberOf != null)
            {
                HashSet<string> userMemberOfSet = null;

                if (userEntry.Attributes.Contains(ActiveDirectoryNames.MemberOf) && userEntry.Attributes[ActiveDirectoryNames.MemberOf].Count > 0)
                {
                    // Current memberships are collected ignoring case. With no memberOf values the
                    // set stays null, which SetGroupMemberships treats as having no current
                    // groups.
                    userMemberOfSet = userEntry.Attributes[ActiveDirectoryNames.MemberOf].GetValues(typeof(string)).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
                }

                SetGroupMemberships(request.UpdateAccount, entryDistinguishedName, userMemberOfSet, request.DirectoryGroupsWriteBack);
            }

            // Retrieve latest status
            var userPrincipal = _directory.GetUserPrincipal(UserAccountIdentifierType.DistinguishedName, entryDistinguishedName);

            // The returned status is read after all changes have been applied, not taken from the
            // request.
            return new UserAccountProvisionResponse
            {
                Result = ProvisionOperationResult.Success,
                AccountID = userPrincipal.ObjectGuid.ToString(),
                AccountStatus = userPrincipal.ToAccountStatus(),
                UserID = request.UserID
            };
        }

        /// <summary>
        /// Looks up an existing entry, by object GUID when AccountID parses to a non-empty GUID and
        /// otherwise by the update DN, and updates it when found; in all other cases it falls
        /// through to creation. The lookup runs only when UpdateAccount has at least one attribute.
        /// </summary>
        private UserAccountProvisionResponse Upsert(UserAccountProvisionRequest request)
        {
            SearchResultEntry userEntry = null;

            var objectGuid = request.AccountID.ToGuid();

            if (request.UpdateAccount != null && request.UpdateAccount.Attributes.Count > 0)
            {
                var searchAttributes = GetSearchAttributes(request.UpdateAccount);

                if (objectGuid.HasValue && objectGuid.Value != Guid.Empty)
                {
                    try
                    {
                        userEntry = this._directory.GetAttributes(objectGuid.Value, searchAttributes);
                    }
                    catch (DirectoryOperationException ex)
                    {
                        // A GUID with no matching entry leads to creation unless
                        // DisableUpsertCreateForMissingObjectGuid is set, in which case
                        // UserAccountNotFoundException is thrown. Any other directory error is
                        // mapped and thrown.
                        if(ex.Response.ResultCode == ResultCode.NoSuchObject)
                        {
                            if(DisableUpsertCreateForMissingObjectGuid)
                            {
                                throw new UserAccountNotFoundException(request.UpdateAccount, string.Format(SR.ObjectGuidDoesNotExist, objectGuid.Value.ToString(), this._directory.GetNamingContextDN(NamingContext.Default)), ex);
                            }
                        }
                        else
                        {
                            throw ex.ToDefaultProvisionException(ProvisionOperation.Update, request.UpdateAccount, objectGuid.Value.ToDN());
                        }
                    }
                    
                    // A null entry returned without an exception also leads to creation.
                    if (userEntry != null)
                    {
                        return Update(request, userEntry);
                    }
                }
                else if (!string.IsNullOrEmpty(request.UpdateAccount.DistinguishedName))
                {
                    // The DN is used only when no usable GUID was given, and the entry must both
                    // exist and be readable with the search attributes.
                    if (this._directory.Exists(request.UpdateAccount.DistinguishedName) && this._directory.TryGetAttributes(request.UpdateAccount.DistinguishedName, searchAttributes, out userEntry))
                    {
                        return Update(request, userEntry);
                    }
                }
            }

            // Creation needs a create account with attributes and a DN. For example, a GUID lookup
            // that finds nothing, in a request without CreateAccount, ends here with
            // InvalidRequestException.
            if (request.CreateAccount == null || request.CreateAccount.Attributes.Count == 0)
                throw new InvalidRequestException<UserAccountProvisionRequest>(SR.ProvisionRequestMissingCreateAttributes, request);

            if (string.IsNullOrEmpty(request.CreateAccount.DistinguishedName))
                throw new InvalidRequestException<UserAccountProvisionRequest>(SR.ProvisionRequestMissingUpsertIdentifier, request);

            return Create(request);
        }

        /// <summary>
        /// Processes provision request. If the requests fails, the instance of UserAccountProvisionResponse will have the property Result set to Failed, and the other error properties will contain information about the exception that has occurred.
        /// </summary>
        /// <param name="request">An Instance of the class UserAccountProvisionRequest</param>
        /// <returns>An Instance of the class UserAccountProvisionResponse</returns>
        public UserAccountProvisionResponse Provision(UserAccountProvisionRequest request)
        {
            // Only a null request throws. Every later failure is logged and returned as a Fail
            // response that carries the exception and UserID.
            if (request == null)
                throw new ArgumentNullException("request");

            _logger.Info(request.ToDebugString());

            UserAccountProvisionResponse response = null;

            try
            {
                // Upsert is the only supported operation; any other value throws
                // NotSupportedException, which the outer catch turns into a failed response.
                switch (request.Operation)
                {
                    case ProvisionOperation.Upsert:
                        {
                            try
                            {
                                response = Upsert(request);
                            }
                            catch (DirectoryOperationException ex)
                            {
                                // Directory errors that leave Upsert unmapped are converted using
                                // the create account as context.
                                throw ProvisionExceptionFilter.ToDefaultProvisionException(ex, ProvisionOperation.Upsert, request.CreateAccount);
                            }
                        }
                        break;
                    default:
                        throw new NotSupportedException();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Unable to process provision request {0} due to error '{1}'\r\n{2}", request, ex.Message, ex));

                response = new UserAccountProvisionResponse { Result = ProvisionOperationResult.Fail, Error = ex, UserID = request.UserID };
            }

            if (response != null)
                _logger.Info(response.ToString());

            return response;
        }
    }
}
