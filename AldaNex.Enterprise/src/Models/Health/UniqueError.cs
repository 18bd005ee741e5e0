/*
 * Message with a count for XML output; category is XmlIgnore and is left out.
 */
using System;
using System.Xml.Serialization;

namespace AldaNex.Enterprise.Models.Health
{
    [Serializable]
    public class UniqueError
    {
        [XmlIgnore]
        public string category { get; set; }

        public int count { get; set; }

        public string message { get; set; }
    }
}
