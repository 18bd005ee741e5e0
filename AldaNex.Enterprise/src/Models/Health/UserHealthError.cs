/*
 * Extends HealthError with the users behind an error. AddDetails raises ErrorCount on every report
 * and UniqueUserCount for each distinguished name not already stored, but keeps details for at
 * most HealthReport.SyncUserHealthErrorMaxUserCount users, which bounds the report's size. Users
 * builds a new list from the stored entries on each read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AldaNex.Enterprise.Models.Health
{
    [Serializable]
    public class UserHealthError : HealthError
    {
        #region <Props>

        private int _uniqueUserCount;
        public int UniqueUserCount { get { return this._uniqueUserCount; } }

        private Dictionary<string, HealthUserAccount> _userMap;
        public List<HealthUserAccount> Users { get { return this._userMap.Values.ToList(); } }

        #endregion </Props>

        public UserHealthError(string errorName)
            : base(errorName)
        {
            this._userMap = new Dictionary<string, HealthUserAccount>();
        }

        /// <summary>
        /// With a cap of 2, reporting A, A, B gives ErrorCount 3, UniqueUserCount 2 and two stored
        /// users; a null name throws from the dictionary lookup.
        /// </summary>
        public void AddDetails(string distinguishedName, string externalId = null, List<string> missingAttrs = null)
        {
            if (!this._userMap.ContainsKey(distinguishedName))
            {
                if (this._userMap.Count < HealthReport.SyncUserHealthErrorMaxUserCount)
                {
                    // maintain errorized users: until max user count
                    this._userMap.Add(distinguishedName, new HealthUserAccount(distinguishedName, externalId, missingAttrs));
                }
                // counter unique user errors
                this._uniqueUserCount++;
            }
            // counter for all reported user errors
            this.ErrorCount++;
        }
    }
}
