/*
 * Tracks the health of one named directory: reachability, event-listening state, OU count, sync
 * status, AD event status, and a capped list of error messages with repeats counted rather than
 * duplicated. ReportError updates the sync counters and passes the message to SafeInsert, which
 * counts repeats per message. SuccessfulSync clears the failure state and the error list. The
 * message map and the counter reset in SetADEventCycle run under one static lock shared by every
 * instance.
 */
using AldaNex.Enterprise.Models.Health;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace AldaNex.Enterprise.Models
{
    [Serializable]
    public class DirectoryHealth
    {
        /// <summary>
        /// Private, so instances come through the name constructor; it creates every nested status
        /// object so none start out null.
        /// </summary>
        private DirectoryHealth()
        {
            _errs = new Dictionary<string, UniqueError>();
            SyncStatus = new SyncStatus();
            ADEventStatus = new ADEventStatus();
            DirectoryQueryResult = new Models.Health.DirectoryQueryResult();
        }

        public DirectoryHealth(string name)
            : this()
        {
            this.name = name;
        }

        public string name { get; set; }

        public int OUCount { get; set; }

        public string listeningToEvents { get; set; }

        public bool canReachDC { get; set; }

        public SyncStatus SyncStatus { get; set; }

        public ADEventStatus ADEventStatus { get; set; }

        [XmlIgnore]
        public DirectoryQueryResult DirectoryQueryResult { get; set; }
        
        public void IncrementADEventStatusCounter()
        {
            // Stops at int.MaxValue instead of wrapping to a negative number.
            if (ADEventStatus.changeRate < int.MaxValue)
            {
                ADEventStatus.changeRate++;
            }
        }

        public void SetADEventCycle()
        {
            lock (_syncMe)
            {
                ADEventStatus.SetADEventCycle();
                SyncStatus.totalErrorCount = 0;
            }
        }

        public void ReportError(string msg, bool isSync = false)
        {
            try
            {
                if (isSync)
                {
                    // DateTime.MinValue marks that there has been no failure since the last
                    // success, so only the first failure of a run is timestamped.
                    if (SyncStatus.firstFailure == DateTime.MinValue)
                    {
                        SyncStatus.firstFailure = DateTime.Now;
                    }
                    SyncStatus.failureCount++;
                    SyncStatus.sucsess = false;
                }
                SyncStatus.totalErrorCount++;
                SafeInsert(msg, isSync);
            }
            catch { /*do nothing to maintain health report functionality*/ }
        }

        private void SafeInsert(string msg, bool isSync)
        {
            lock (_syncMe)
            {
                // A repeated message only raises its count, and at int.MaxValue the count stays
                // unchanged; it keeps the category from its first report.
                if (_errs.ContainsKey(msg))
                {
                    UniqueError error = _errs[msg];
                    if (error.count < int.MaxValue)
                    {
                        error.count++;
                        return;
                    }
                }
                else
                {
                    // Each new message is counted, but it is stored only while the map holds fewer
                    // than HealthReport.SyncUserHealthErrorMaxCountForEachCategory entries, so
                    // UniqueErrorCount can exceed ErrorMessages.Count.
                    _uniqueErrorCount++;
                    if (_errs.Count < HealthReport.SyncUserHealthErrorMaxCountForEachCategory)
                    {
                        _errs.Add(msg, new UniqueError()
                        {
                            message = msg,
                            category = isSync ? "sync" : "subscribe",
                            count = 1
                        });
                    }
                }
            }
        }

        public void SuccessfulSync()
        {
            _uniqueErrorCount = 0;
            SyncStatus.failureCount = 0;
            SyncStatus.totalErrorCount = 0;
            SyncStatus.lastSucsess = DateTime.Now;
            SyncStatus.firstFailure = DateTime.MinValue;
            SyncStatus.sucsess = true;
            _errs.Clear();
        }
       
        private Dictionary<string, UniqueError> _errs;
        private int _uniqueErrorCount = 0;
        public int UniqueErrorCount { get { return _uniqueErrorCount; } }
        public List<UniqueError> ErrorMessages
        {
            get
            {
                lock (_syncMe)
                {
                    // Returns a copy, so callers can iterate without holding the lock.
                    return _errs.Values.ToList();
                }
            }
        }
        private static object _syncMe = new Object();
    }
}
