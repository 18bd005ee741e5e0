/*
 * Holds aggregate directory figures: potential user count, poll time, and real-time event count
 * and average. Reset zeroes those four figures but keeps the last event notification time.
 */
using System;

namespace AldaNex.Enterprise.Models
{
    [Serializable]
    public class DirectoryHealthRollup
    {
        public long PotentialUserCount { get; set; }
        public double TimeTakenToPoll { get; set; }
        public int RealTimeEventsCount { get; set; }
        public double RealTimeAvgEventsCount { get; set; }

        public DateTime LastTimeEventNotificationReceived { get; set; }

        public void Reset()
        {
            PotentialUserCount = 0;
            TimeTakenToPoll = 0;
            RealTimeEventsCount = 0;
            RealTimeAvgEventsCount = 0;
        }
    }
}
