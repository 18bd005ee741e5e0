/*
 * Connection health for the Mux or SuperMux link, adding timestamps and connection state to the
 * inherited error and warning lists. Timestamps stay out of XML and default to DateTime.MinValue,
 * which the text report reads as never happened.
 */
namespace AldaNex.Enterprise.Models
{
    using System;
    using System.Xml.Serialization;

    [Serializable]
    public class SuperMuxHealth : HealthBase
    {
        [XmlIgnore]
        public DateTime LastMessageReceivedAt
        {
            get; 
            set;
        }

        [XmlIgnore]
        public DateTime LastMessageSentAt
        {
            get; 
            set;
        }

        [XmlIgnore]
        public DateTime LastConnectedAt
        {
            get; 
            set;
        }

        [XmlIgnore]
        public DateTime LastDisconnectedAt
        {
            get; 
            set;
        }

        [XmlElement(ElementName = "isConnected")]
        public bool IsConnected
        {
            get; 
            set;
        }

        [XmlElement(ElementName = "connectionType")]
        public int ConnectionType
        {
            get; 
            set;
        }

        /// <summary>
        /// Delegates to the base reset; timestamps, IsConnected and ConnectionType are left as they
        /// are.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
        }
    }
}
