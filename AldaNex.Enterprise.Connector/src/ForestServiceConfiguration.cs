/*
 * Holds which directory domains the forest service should process, plus a few sync options, all
 * seeded from Settings.Default. The constructor starts with empty lists and copies in the
 * configured include and exclude domains, ignoring any failure while reading them. It falls back
 * to defaults for the sync flag and the multiplier. FinalCall classifies a domain against the two
 * lists, matching case-insensitively through IncludeContains, ExcludeContains and AnyContains.
 * Equality and hashing look only at the two domain lists, each reduced by
 * HashCode.GetHashCodeForOrderNoMatterCollection.
 */
using System.Collections.Generic;
using AldaNex.Enterprise.Connector.Hosts;
using AldaNex.Enterprise.Connector.Properties;
using System;
using System.Linq;

namespace AldaNex.Enterprise.Connector
{
    public class ForestServiceConfiguration : IEqualityComparer<ForestServiceConfiguration>
    {
        /// <summary>
        /// set default setting
        /// </summary>
        public ForestServiceConfiguration()
        {
            IncludeDomains = new List<string>();
            ExcludeDomains = new List<string>();
            LogProviders = new List<ILogProvider>();
            LocalLoadEnabled = false;


            // Each setting is read in its own try block, so a failure in one does not stop the
            // others. A failure partway through a loop keeps the domains already added.
            try
            {
                if (Settings.Default.IncludeDomains != null)
                {
                    foreach (string ss in Settings.Default.IncludeDomains)
                    {
                        IncludeDomains.Add(ss);
                    }
                }
            }
            catch
            {

            }
            try
            {
                if (Settings.Default.ExcludeDomains != null)
                {
                    foreach (string ss in Settings.Default.ExcludeDomains)
                    {
                        ExcludeDomains.Add(ss);
                    }
                }
            }
            catch
            {

            }
            // If reading either setting throws, the flag falls back to false and
            // RepoSizeMultiplierFilter falls back to 2.
            try
            {
                ForceSyncRegardlessOfQUeue = Settings.Default.ForceFullSyncRegardlessOfQueue;
            }
            catch
            {
                ForceSyncRegardlessOfQUeue = false;
            }
            try
            {
                RepoSizeMultiplierFilter = Settings.Default.RepoSizeMultiplierFilter;
            }
            catch
            {
                RepoSizeMultiplierFilter = 2;
            }
        }
        /// <summary>
        /// domain Whitelist
        /// </summary>
        public List<string> IncludeDomains { set; get; }
        /// <summary>
        /// domain blcklist
        /// </summary>
        public List<string> ExcludeDomains { set; get; }
        public List<ILogProvider> LogProviders { set; get; }
        /// <summary>
        /// Local load
        /// </summary>
        public bool LocalLoadEnabled { set; get; }

        /// <summary>
        /// Computed from the current list counts on every read, so adding domains later changes the
        /// mode.
        /// </summary>
        public bool IncludeOnly
        {
            get
            {
                return ExcludeDomains.Count == 0 && IncludeDomains.Count > 0;
            }
        }
        public bool ExcludeOnly
        {
            get
            {
                return ExcludeDomains.Count > 0 && IncludeDomains.Count == 0;

            }
        }
        /// <summary>
        /// if only have whitelist: in Whitelist return 1
        /// 
        /// else return -1
        /// 
        /// if only have blacklist: not in blacklist return 1
        /// 
        /// else return -1
        /// 
        /// is totaly empty return 1 
        /// 
        /// both have subject
        /// 
        /// if in blacklist and not in whitelist return -1
        /// 
        /// if in blacklist and in whitelist return 0
        /// 
        /// if not in blacklist and not in whitelist return -1
        /// 
        /// else return 1
        /// </summary>
        /// <param name="domain"></param>
        /// <returns></returns>
        public int FinalCall(string domain)
        {
            // Both modes are read before the empty check; when both lists are empty, neither mode
            // is true and the method returns 1 straight away.
            var exclonly = ExcludeOnly;
            var inclonly = IncludeOnly;
            if (ExcludeDomains.Count == 0 && IncludeDomains.Count == 0)
            {
                return 1;
            }
            if (inclonly)
            {
                if (!IncludeContains(domain))
                {
                    return -1;
                }
                else
                {
                    return 1;
                }
            }
            if (exclonly)
            {
                if (!ExcludeContains(domain))
                {
                    return 1;
                }
                else
                {
                    return -1;
                }
            }
            //both have
            if (ExcludeContains(domain) && IncludeContains(domain))
            {
                return 0;
            }
            // With both lists set, for example include ["a.local"] and exclude ["b.local"],
            // "a.local" gives 1, while "b.local" and "c.local" give -1; a domain in both lists has
            // already returned 0 above.
            if (ExcludeContains(domain) || !IncludeContains(domain))
            {
                return -1;
            }
            return 1;

        }
        public bool IncludeContains(string domain)
        {
            return AnyContains(domain, IncludeDomains);
        }
        public bool ExcludeContains(string domain)
        {
            return AnyContains(domain, ExcludeDomains);
        }
        /// <summary>
        /// Matches whole names ignoring case, so "Corp.Local" matches "corp.local" but not
        /// "sub.corp.local". A null list entry throws inside Equals and the catch turns it into a
        /// non-match; a null domain never matches.
        /// </summary>
        private bool AnyContains(string domain, List<string> source)
        {
            return source.Any(a =>
            {
                try
                {
                    return a.Equals(domain, StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    return false;
                }
            });
        }
        #region IEquality Members

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            // An obj of another type becomes null through the as cast and compares unequal.
            return Equals(this, obj as ForestServiceConfiguration);
        }
        /// <summary>
        /// Compares only IncludeDomains and ExcludeDomains, each reduced to one hash value, and
        /// treats lists whose hashes agree as equal. LogProviders, LocalLoadEnabled,
        /// ForceSyncRegardlessOfQUeue and RepoSizeMultiplierFilter are ignored.
        /// </summary>
        public bool Equals(ForestServiceConfiguration x, ForestServiceConfiguration y)
        {
            if (ReferenceEquals(x, y))
            {
                return true; // this should be very fast, if it is we are done = true!
            }

            if (x == null && y != null)
            {
                return false;
            }

            if (x != null && y == null)
            {
                return false;
            }




            //for includeDomains
            var contentXHash = HashCode.GetHashCodeForOrderNoMatterCollection(x.IncludeDomains);
            var contentYHash = HashCode.GetHashCodeForOrderNoMatterCollection(y.IncludeDomains);

            if (contentXHash.CompareTo(contentYHash) != 0)
            {
                // two collections are not equal.
                return false;
            }
            //for excludeDomains
            contentXHash = HashCode.GetHashCodeForOrderNoMatterCollection(x.ExcludeDomains);
            contentYHash = HashCode.GetHashCodeForOrderNoMatterCollection(y.ExcludeDomains);

            if (contentXHash.CompareTo(contentYHash) != 0)
            {
                // two collections are not equal.
                return false;
            }

            return true;

        }

        /// <summary>
        /// Combines the same two list hashes that Equals checks, so configurations that Equals
        /// accepts get the same value; a null argument throws ArgumentNullException.
        /// </summary>
        public int GetHashCode(ForestServiceConfiguration obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }
            var hash = HashCode.CombineHashCode(HashCode.GetHashCodeForOrderNoMatterCollection(obj.IncludeDomains)
            , HashCode.GetHashCodeForOrderNoMatterCollection(obj.ExcludeDomains)
                );
            return hash;
        }

        public bool ForceSyncRegardlessOfQUeue { get; set; }

        public int RepoSizeMultiplierFilter { get; set; }

        #endregion
    }
}
