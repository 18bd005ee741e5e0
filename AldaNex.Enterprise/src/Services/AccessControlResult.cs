/*
 * Holds an ordered, serializable list of type/value string pairs that Add appends to one at a
 * time.
 */
using System;
using System.Collections.Generic;

namespace AldaNex.Enterprise.Services
{
    [Serializable]
    public class AccessControlResult
    {
        public AccessControlResult()
        {
            this.Items = new List<Item>();
        }

        public List<Item> Items { get; set; }

        /// <summary>
        /// Duplicate keys are kept as separate items; nothing is merged or replaced.
        /// </summary>
        public void Add(string key, string va)
        {
            this.Items.Add(new Item{ Type = key, Value = va});
        }

        [Serializable]
        public class Item
        {
            public string Type { get; set; }
            public string Value { get; set; }
        }
    }
}
