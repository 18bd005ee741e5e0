using System;
using System.Collections.Generic;
using System.Linq;
using AldaNex.Enterprise.Models;

namespace AldaNex.Enterprise.Repositories
{
    public interface IGroupRepository
    {
        bool Populated { get; set; }

        void Reset(List<Group> groups);

        void Upsert(Group group);

        bool Delete(Guid objectGuid);

        bool TryGetGroupById(string primaryGroupId, out Group group);

        ICollection<Group> ResolveNestedGroups(HashSet<string> memberOfDns);

        int Count();
    }

    /// <summary>
    /// The security groups of one domain, keyed by DN. Lookups hand out copies, because callers
    /// clean the groups they get.
    /// </summary>
    public class SafeGroupRepository : IGroupRepository
    {
        private readonly Dictionary<string, Group> _groups;
        private readonly object _lock;

        public SafeGroupRepository()
            : this(new Dictionary<string, Group>(StringComparer.OrdinalIgnoreCase), new object())
        {
        }

        protected SafeGroupRepository(Dictionary<string, Group> groups, object sync)
        {
            _groups = groups;
            _lock = sync;
        }

        public bool Populated { get; set; }

        public virtual void Reset(List<Group> groups)
        {
            lock (_lock)
            {
                _groups.Clear();
                groups.ForEach(g => _groups[g.DistinguishedName] = g);
            }
        }

        public void Upsert(Group group)
        {
            lock (_lock)
            {
                _groups[group.DistinguishedName] = group;
            }
        }

        public bool Delete(Guid objectGuid)
        {
            lock (_lock)
            {
                var group = _groups.Values.FirstOrDefault(g => g.ObjectGuid == objectGuid);
                return group != null && _groups.Remove(group.DistinguishedName);
            }
        }

        /// <summary>Finds the group whose SID ends with the relative id that primaryGroupID holds.</summary>
        public bool TryGetGroupById(string primaryGroupId, out Group group)
        {
            lock (_lock)
            {
                group = _groups.Values.FirstOrDefault(g => g.ObjectSid is object && g.ObjectSid.Value.EndsWith("-" + primaryGroupId, StringComparison.Ordinal));
                group = group == null ? null : group.Copy();
                return group != null;
            }
        }

        /// <summary>The known groups among memberOfDns and, transitively, the groups they are members of.</summary>
        public ICollection<Group> ResolveNestedGroups(HashSet<string> memberOfDns)
        {
            var resolved = new Dictionary<string, Group>(StringComparer.OrdinalIgnoreCase);
            if (memberOfDns == null)
                return resolved.Values;

            lock (_lock)
            {
                var pending = new Stack<string>(memberOfDns);
                while (pending.Count > 0)
                {
                    var dn = pending.Pop();
                    Group group;
                    if (resolved.ContainsKey(dn) || !_groups.TryGetValue(dn, out group))
                        continue;
                    resolved[dn] = group.Copy();
                    if (group.MemberOf != null)
                        group.MemberOf.ToList().ForEach(pending.Push);
                }
            }
            return resolved.Values.ToList();
        }

        public int Count()
        {
            lock (_lock)
            {
                return _groups.Count;
            }
        }
    }

    /// <summary>
    /// One store shared by every domain of the process, so universal group memberships resolve
    /// across domains. A reset from one domain replaces that domain's groups by DN and keeps the
    /// others'.
    /// </summary>
    public class UniversalGroupRepository : SafeGroupRepository
    {
        private static readonly Dictionary<string, Group> _sharedGroups = new Dictionary<string, Group>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _sharedLock = new object();

        public UniversalGroupRepository()
            : base(_sharedGroups, _sharedLock)
        {
        }

        public override void Reset(List<Group> groups)
        {
            groups.ForEach(Upsert);
        }
    }
}
