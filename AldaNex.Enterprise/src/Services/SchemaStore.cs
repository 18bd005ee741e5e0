/*
 * Keeps a process-wide, lock-guarded map from GUID strings to names, seeded with two entries;
 * HasKey looks names up and Add registers new ones.
 */
using System.Collections.Generic;

namespace AldaNex.Enterprise.Services
{
    public static class SchemaStore
    {
        static Dictionary<string, string> _namesByGuid;
        static object _sync;


        static SchemaStore()
        {
            _namesByGuid = new Dictionary<string, string>();
            _sync = new object();

            _namesByGuid["ab721a53-1e2f-11d0-9819-00aa0040529b"] = "Change password";
            _namesByGuid["00299570-246d-11d0-a768-00aa006e0529"] = "Reset password";
        }

        public static string HasKey(string key)
        {
            var result = "";
            lock (_sync)
            {
                // TryGetValue overwrites the empty-string default, so an unknown key yields null
                // rather than "".
                _namesByGuid.TryGetValue(key, out result);
            }

            return result;
        }

        public static void Add(string key, string val)
        {
            lock (_sync)
            {
                try
                {
                    // The first value for a key wins, and later Adds for that key are ignored;
                    // exceptions, such as one from a null key, are swallowed.
                    if (!_namesByGuid.ContainsKey(key))
                    {
                        _namesByGuid[key] = val;
                    }
                } catch
                {

                }
            }
            
        }
    }
}
