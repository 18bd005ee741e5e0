/*
 * Counts directory change events per cycle in a rolling list, with the newest cycle at index 0.
 * changeRate reads and writes that slot and stamps the local time, while SetADEventCycle opens a
 * new slot and keeps at most 96. ADEventsTime serializes the list as comma-separated text, but its
 * setter discards input, so deserializing does not restore the counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace AldaNex.Enterprise.Models.Health
{
    [Serializable]
    public class ADEventStatus
    {
        /// <summary>
        /// Starts with one zero slot, so index 0 and Average always have data.
        /// </summary>
        private List<int> ADEventCounters = new List<int>(new int[1]);

        public ADEventStatus()
        {
        } // for serialization

        [XmlIgnore]
        public DateTime LastTimeEventNotificationReceived { get; set; }

        [XmlIgnore]
        public int changeRate
        {
            get { return ADEventCounters[0]; }
            set
            {
                LastTimeEventNotificationReceived = DateTime.Now;
                ADEventCounters[0] = value;
            }
        }

        /// <summary>
        /// Mean over all retained slots; for 3, 0 and 6 it is 3.
        /// </summary>
        public double chnageRateAvg => ADEventCounters.Average();

        public int subscribeErrorCountRate { get; set; }

        public bool subscribed { get; set; }

        public string ADEventsTime
        {
            get
            {
                try
                {
                    return string.Join(",", ADEventCounters);
                }
                catch (Exception e)
                {
                    return e.ToString();
                }
            }
            set { }
        }

        public void SetADEventCycle()
        {
            subscribeErrorCountRate = 0;
            ADEventCounters.Insert(0, 0);

            if (ADEventCounters.Count > 96)
            {
                ADEventCounters.RemoveAt(ADEventCounters.Count - 1);
            }
        }
    }
}
