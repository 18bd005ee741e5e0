/*
 * Carries cloud-side settings for XML serialization under lower camel-case element names;
 * UpdateUserBatchTimeout and UseStatusMethod2 are marked XmlIgnore and left out of the XML.
 */
using System;
using System.Xml.Serialization;

namespace AldaNex.Enterprise.Models.Health
{
    public class CloudConfigInfo
    {
        [XmlElement(ElementName = "directoryId")]
        public string DirectoryId { get; set; }

        [XmlElement(ElementName = "updateUserBatchSize")]
        public int UpdateUserBatchSize { get; set; }

        [XmlIgnore]
        public TimeSpan UpdateUserBatchTimeout { get; set; }

        [XmlElement(ElementName = "updateUserThroughput")]
        public int UpdateUserThroughput { get; set; }

        [XmlIgnore]
        public bool UseStatusMethod2 { get; set; }
    }
}
