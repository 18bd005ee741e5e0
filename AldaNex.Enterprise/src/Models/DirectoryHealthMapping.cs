/*
 * Maps directory names to DirectoryHealth objects, creating one on first lookup.
 */
using System.Collections.Generic;
using System.Linq;

namespace AldaNex.Enterprise.Models
{
    public class DirectoryHealthMapping
    {
        public DirectoryHealthMapping()
        {
            _directoryHealthMapping = new Dictionary<string, DirectoryHealth>();
        }
        /// <summary>
        /// Reading an unknown name adds a new DirectoryHealth for it, so the indexer does not
        /// return null; a null name throws from the dictionary.
        /// </summary>
        public DirectoryHealth this[string name]
        {
            get
            {
                DirectoryHealth dirHealth = null;
                if (_directoryHealthMapping.ContainsKey(name))
                {
                    dirHealth = _directoryHealthMapping[name];
                }
                else
                {
                    dirHealth = new DirectoryHealth(name);
                    _directoryHealthMapping.Add(name, dirHealth);
                }
                return dirHealth;
            }
        }

        public List<DirectoryHealth> Values
        {
            // Returns a snapshot list of the current entries.
            get { return _directoryHealthMapping.Values.ToList<DirectoryHealth>(); }
        }

        private Dictionary<string, DirectoryHealth> _directoryHealthMapping;
    }
}
