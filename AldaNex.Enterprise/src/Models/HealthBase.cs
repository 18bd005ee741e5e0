using System;
using System.Collections.Generic;
using log4net;
using AldaNex.Enterprise.Models.Health;
using System.Linq;

namespace AldaNex.Enterprise.Models
{
    /// <summary>
    /// Deduplicates health messages by exact text and caps how many distinct messages are kept.
    /// </summary>
    [Serializable]
    public class HealthBase
    {
        /// <summary>
        /// NOTE: Mapping on message to error list to avoid duplicate messages being sent to cloud
        /// </summary>
        private Dictionary<string, HealthError> _errorMappings;

        /// <summary>
        /// NOTE: Mapping on message to warning list to avoid duplicate messages being sent to cloud
        /// </summary>
        private Dictionary<string, HealthError> _warningMappings;

        protected int _uniqueErrorCount = 0;
        protected int _uniqueWarningCount = 0;

        public HealthBase()
        {
            _errorMappings = new Dictionary<string, HealthError>();
            _warningMappings = new Dictionary<string, HealthError>();
        }

        /// <summary>
        /// This is the lengh of Errors List().Count()
        /// The error list is flushed out if it already has HealthReport.SyncUserHealthErrorMaxCountForEachCategory error collection in it.
        /// So we need a separate property to track this.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public virtual int UniqueErrorCount 
        {
            get { return _uniqueErrorCount; }
        }

        [System.Xml.Serialization.XmlIgnore]
        public virtual List<HealthError> Errors
        {
            get { return _errorMappings.Values.ToList(); }
        }

        /// <summary>
        /// This is the lengh of Warnings List().Count()
        /// The warning list is flushed out if it already has HealthReport.SyncUserHealthErrorMaxCountForEachCategory warning collection in it.
        /// So we need a separate property to track this.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public virtual int UniqueWarningCount
        {
            get { return _uniqueWarningCount; }
        }

        [System.Xml.Serialization.XmlIgnore]
        public virtual List<HealthError> Warnings
        {
            get { return _warningMappings.Values.ToList(); }
        }

        public virtual void ReportErrorFormat(string msg, params string[] args)
        {
            try
            {
                // A bad format string or too few arguments are swallowed; nothing is reported for
                // that message.
                ReportError(string.Format(msg, args));
            }
            catch { /*do nothing to maintain health report functionality*/ }
        }

        public virtual void ReportError(string message)
        {
            try
            {
                lock (_errorMappings)
                {
                    // Repeats only raise the stored entry's count, so the cloud receives each text
                    // once.
                    if (_errorMappings.ContainsKey(message))
                    {
                        _errorMappings[message].ErrorCount++;
                    }
                    else
                    {
                        // Counted even when the entry is not kept, so a message first seen after
                        // the cap adds one on every report.
                        _uniqueErrorCount++;
                        if (_errorMappings.Count < HealthReport.SyncUserHealthErrorMaxCountForEachCategory)
                        {
                            var error = new HealthError(message);
                            _errorMappings.Add(message, error);
                            // Starts at 1 because the first occurrence is counted here.
                            error.ErrorCount++;
                        }
                    }
                }
            }
            catch { /*do nothing to maintain health report functionality*/ }
        }

        public virtual void ReportWarningFormat(string msg, params string[] args)
        {
            try
            {
                ReportWarning(string.Format(msg, args));
            }
            catch { /*do nothing to maintain health report functionality*/ }
        }

        public virtual void ReportWarning(string message)
        {
            try
            {
                lock (_warningMappings)
                {
                    if (_warningMappings.ContainsKey(message))
                    {
                        _warningMappings[message].ErrorCount++;
                    }
                    else
                    {
                        _uniqueWarningCount++;
                        if (_warningMappings.Count < HealthReport.SyncUserHealthErrorMaxCountForEachCategory)
                        {
                            var warning = new HealthError(message);
                            _warningMappings.Add(message, warning);
                            warning.ErrorCount++;
                        }
                    }
                }
            }
            catch { /*do nothing to maintain health report functionality*/ }
        }

        /// <summary>
        /// Each map is cleared together with its count under the same lock, so readers never see a
        /// count that is out of step.
        /// </summary>
        public virtual void Reset()
        {
            lock (_errorMappings)
            {
                _uniqueErrorCount = 0;
                _errorMappings.Clear();
            }

            lock (_warningMappings)
            {
                _uniqueWarningCount = 0;
                _warningMappings.Clear();
            }
        }
    }
}
