/*
 * Extends HealthBase with per-user error and warning tracking. Each message maps to one
 * UserHealthError, which collects the distinguished name, external id and missing attributes of
 * every user reported under it. Overloads that take a SyncUserAccount or DirectoryUserAccount pull
 * those values from the account and forward them to the string-based overloads. Those overloads
 * hold the map's lock while looking up or creating the entry. Each map holds at most
 * HealthReport.SyncUserHealthErrorMaxCountForEachCategory distinct messages, and every reporting
 * method swallows its exceptions so reporting does not interrupt the caller.
 */
using System;
using System.Collections.Generic;
using log4net;
using AldaNex.Enterprise.Models.Health;
using System.Linq;

namespace AldaNex.Enterprise.Models
{
    [Serializable]
    public class UserHealthBase :HealthBase
    {
        /// <summary>
        /// NOTE: Mapping on message to error list to avoid duplicate messages being sent to cloud
        /// </summary>
        private Dictionary<string, UserHealthError> _userErrorMappings;

        /// <summary>
        /// NOTE: Mapping on message to warning list to avoid duplicate messages being sent to cloud
        /// </summary>
        private Dictionary<string, UserHealthError> _userWarningMappings;

        /// <summary>
        /// Both maps are created here because every reporting path and both list properties lock on
        /// them.
        /// </summary>
        public UserHealthBase() : base()
        {
            _userErrorMappings = new Dictionary<string, UserHealthError>();
            _userWarningMappings = new Dictionary<string, UserHealthError>();
        }

        private int _uniqueUserErrorCount = 0;
        /// <summary>
        /// Overrides the base count, so callers see the number of distinct per-user error messages,
        /// including ones dropped by the cap, not the base class's count of plain errors.
        /// </summary>
        public override int UniqueErrorCount 
        {
            get { return _uniqueUserErrorCount; }
        }
        /// <summary>
        /// Returns a copy taken under the map's lock.
        /// </summary>
        public virtual List<UserHealthError> UserErrors
        {
            get { lock (_userErrorMappings) { return _userErrorMappings.Values.ToList(); } }
        }

        private int _uniqueUserWarningCount = 0;
        /// <summary>
        /// Works the same way as UniqueErrorCount, for per-user warnings.
        /// </summary>
        public override int UniqueWarningCount
        {
            get { return _uniqueUserWarningCount; }
        }
        public virtual List<UserHealthError> UserWarnings
        {
            get { lock (_userWarningMappings) { return _userWarningMappings.Values.ToList(); } }
        }

        /// <summary>
        /// A null user throws inside the try and the exception is swallowed, so nothing is
        /// recorded.
        /// </summary>
        public virtual void ReportError(string message, SyncUserAccount user, List<string> missingAttrs = null)
        {
            try
            {
                ReportError(message, user.DistinguishedName, user.ExternalId, missingAttrs);
            }
            catch
            {
                //DO NOTHING TO MAINTAIN DATA FLOW
            }
        }

        /// <summary>
        /// Directory accounts supply their object GUID as the external id.
        /// </summary>
        public virtual void ReportError(string message, DirectoryUserAccount user, List<string> missingAttrs = null)
        {
            try
            {
                ReportError(message, user.DistinguishedName, user.ObjectGuid, missingAttrs);
            }
            catch
            {
                //DO NOTHING TO MAINTAIN DATA FLOW
            }
        }

        public virtual void ReportError(string message, string distinguishedName, string externalId = null, List<string> missingAttrs = null)
        {
            try
            {
                // When there is no distinguished name, the message is passed to the base class's
                // plain error map.
                if (string.IsNullOrEmpty(distinguishedName))
                {
                    base.ReportError(message);
                }
                lock (_userErrorMappings)
                {
                    UserHealthError error = null;
                    // A repeated message adds this user's details to the existing entry.
                    if (_userErrorMappings.ContainsKey(message))
                    {
                        error = _userErrorMappings[message];
                    }
                    else
                    {
                        // A new message is always counted, but once the cap is reached no entry is
                        // created and error stays null, so this user's details are dropped.
                        _uniqueUserErrorCount++;
                        if (_userErrorMappings.Count < HealthReport.SyncUserHealthErrorMaxCountForEachCategory)
                        {
                            error = new UserHealthError(message);
                            _userErrorMappings.Add(message, error);
                        }
                    }
                    if (error != null)
                    {
                        error.AddDetails(distinguishedName, externalId, missingAttrs);
                    }
                }
            }
            catch
            {
                //DO NOTHING TO MAINTAIN DATA FLOW
            }
        }

        public virtual void ReportWarning(string message, SyncUserAccount user, List<string> missingAttrs = null)
        {
            try
            {
                ReportWarning(message, user.DistinguishedName, user.ExternalId, missingAttrs);
            }
            catch
            {
                //DO NOTHING TO MAINTAIN DATA FLOW
            }
        }

        public virtual void ReportWarning(string message, DirectoryUserAccount user, List<string> missingAttrs = null)
        {
            try
            {
                ReportWarning(message, user.DistinguishedName, user.ObjectGuid, missingAttrs);
            }
            catch
            {
                //DO NOTHING TO MAINTAIN DATA FLOW
            }
        }

        /// <summary>
        /// Mirrors the error overload, using the warning map and warning counter.
        /// </summary>
        public virtual void ReportWarning(string message, string distinguishedName, string externalId = null, List<string> missingAttrs = null)
        {
            try
            {
                if (string.IsNullOrEmpty(distinguishedName))
                {
                    base.ReportWarning(message);
                }
                lock (_userWarningMappings)
                {
                    UserHealthError warning = null;
                    if (_userWarningMappings.ContainsKey(message))
                    {
                        warning = _userWarningMappings[message];
                    }
                    else
                    {
                        _uniqueUserWarningCount++;
                        if (_userWarningMappings.Count < HealthReport.SyncUserHealthErrorMaxCountForEachCategory)
                        {
                            warning = new UserHealthError(message);
                            _userWarningMappings.Add(message, warning);
                        }
                    }
                    if (warning != null)
                    {
                        warning.AddDetails(distinguishedName, externalId, missingAttrs);
                    }
                }
            }
            catch
            {
                //DO NOTHING TO MAINTAIN DATA FLOW
            }
        }

        public override void Reset()
        {
            // Clears the base maps first, then clears each per-user map and its counter under that
            // map's lock.
            base.Reset();

            lock (_userErrorMappings)
            {
                _uniqueUserErrorCount = 0;
                _userErrorMappings.Clear();
            }

            lock (_userWarningMappings)
            {
                _uniqueUserWarningCount = 0;
                _userWarningMappings.Clear();
            }
        }

    }
}
