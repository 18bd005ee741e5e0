/*
 * Serializable record of a directory poll's outcome, with its success and failure times and
 * counts; the poll duration and total error count are XmlIgnore and stay out of XML output.
 */
using System;
using System.Xml.Serialization;

namespace AldaNex.Enterprise.Models.Health
{
    [Serializable]
    public class SyncStatus
    {
        public SyncStatus()
        {
        }

        public long potentialUserCount { get; set; }

        public bool sucsess { get; set; }

        public DateTime lastSucsess { get; set; }

        public DateTime firstFailure { get; set; }

        public int failureCount { get; set; }

        [XmlIgnore]
        public TimeSpan timeTakenToPoll { get; set; }

        [XmlIgnore]
        public int totalErrorCount { get; set; }
    }
}
