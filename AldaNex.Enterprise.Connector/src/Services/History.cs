/*
 * Throttles and orders repeated updates for each ObjectGuid. ShouldProcess keeps the last accepted
 * account time for each id and answers yes, too soon or stale. SetProcessing keeps a separate set
 * of ids currently being sent, so a second claim on an id that is already held fails. The two maps
 * have separate locks, so a caller checks ShouldProcess first and then claims with SetProcessing.
 * Old timestamps are pruned from inside ShouldProcess.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
namespace AldaNex.Enterprise.Connector.Services
{
    public class History
    {
        public enum ShouldProcessResult
        {
            Yes = 1,
            No_TooSoon = 2,
            No_Stale = 3
        }
        private readonly ILog _logger;
        /// <summary>
        /// Both limits are in seconds; the constructor replaces these defaults.
        /// </summary>
        private int MIN_TIME = 5;
        private int MAX_AGE = 60;
        private object _SyncMe = new object();
        /// <summary>
        /// Time of the last prune; Clean sweeps at most once per MAX_AGE seconds counted from here.
        /// </summary>
        private DateTime _LastClean = DateTime.Now;
        private Dictionary<string, DateTime> _items = new Dictionary<string, DateTime>();

        private Dictionary<string, Boolean> _processingItems = new Dictionary<string, bool>();
        private object _lockProcessingItems = new object();

        public History(int minTime, int maxAge, ILog logger)
        {
            this.MIN_TIME = minTime;
            this.MAX_AGE = maxAge;
            this._logger = logger;
        }
        /// <summary>
        /// Claiming (true) adds the id and returns true, or returns false if the id is already
        /// held. Releasing (false) removes the id if present and returns true in every case.
        /// </summary>
        public bool SetProcessing(string ObjectGuid, Boolean isProcessing)
        {
            lock (_lockProcessingItems)
            {
                var changed = false;
                if (isProcessing)
                {
                    if (!_processingItems.ContainsKey(ObjectGuid))
                    {
                        _processingItems.Add(ObjectGuid, isProcessing);
                        changed = true;
                    }
                }
                else
                {
                    if (_processingItems.ContainsKey(ObjectGuid))
                    {
                        _processingItems.Remove(ObjectGuid);
                    }
                    changed = true;
                }
                return changed;
            }
        }
        public ShouldProcessResult ShouldProcess(string ObjectGuid, DateTime currentUpdatingTime)
        {
            lock (this._SyncMe)
            {
                var lastUpdateTime = DateTime.MinValue;
                if (_items.TryGetValue(ObjectGuid, out lastUpdateTime))
                {
                    var now = DateTime.Now;

                    // An update older than the stored one is rejected as stale and leaves the
                    // stored time unchanged.
                    if (currentUpdatingTime < lastUpdateTime)
                    {
                        return Print($"ShouldProcess: --- stale data for [{ObjectGuid}], thisone [{currentUpdatingTime}] lastone [{lastUpdateTime}]", ShouldProcessResult.No_Stale);
                    }
                    // Elapsed time is measured from the stored account time to now. With MIN_TIME
                    // 5 and a stored time T, a call at T plus 7 seconds is accepted and stores the
                    // new time, while one at T plus 3 seconds is too soon.
                    if (now.Subtract(lastUpdateTime).TotalSeconds > MIN_TIME)
                    {
                        _items[ObjectGuid] = currentUpdatingTime;
                        Clean();
                        return Print(ObjectGuid + "ShouldProcess: --- more than " + MIN_TIME + "  seconds", ShouldProcessResult.Yes);
                    }

                    return Print(ObjectGuid + "ShouldProcess: --- LESS than  " + MIN_TIME + "  seconds", ShouldProcessResult.No_TooSoon);
                }
                else
                {
                    // An id seen for the first time is always accepted and its time stored.
                    _items.Add(ObjectGuid, currentUpdatingTime);
                    _logger.Debug("Added: " + this._items[ObjectGuid].ToLongTimeString());
                    Clean();
                    return Print(ObjectGuid + "--- NEW object", ShouldProcessResult.Yes);
                }
            }
        }

        private void Clean()
        {
            if (_items.Count > 0)
            {
                if (DateTime.Now.Subtract(_LastClean).TotalSeconds > MAX_AGE)
                {
                    _logger.DebugFormat("Cleanning - {0}", this._items.Count);

                    // Removes each entry whose stored time is more than MAX_AGE seconds before
                    // now; with MAX_AGE 60, an entry stored 61 seconds ago is dropped and one
                    // stored 59 seconds ago stays.
                    _items.Where(w => DateTime.Now.Subtract(w.Value).TotalSeconds > MAX_AGE).Select(s => s.Key).ToList().ForEach(f => this._items.Remove(f));

                    _LastClean = DateTime.Now;
                    _logger.DebugFormat("Cleaned - {0}", this._items.Count);
                }
            }
        }
        /// <summary>
        /// Logs the decision at info level and returns it unchanged, so each return in
        /// ShouldProcess both logs and answers.
        /// </summary>
        private ShouldProcessResult Print(string message, ShouldProcessResult r)
        {
            _logger.InfoFormat("{2}{0}->[{1}]{2}", message, r, Environment.NewLine);
            return r;
        }

    }
}
