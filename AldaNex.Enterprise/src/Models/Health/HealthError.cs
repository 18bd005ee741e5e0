/*
 * Named health error with an occurrence count; the constructor sets only the message, so
 * ErrorCount starts at zero.
 */
using System;

namespace AldaNex.Enterprise.Models.Health
{
    [Serializable]
    public class HealthError
    {
        #region <Props>

        public string ErrorMessage { get; set; }
        public int ErrorCount { get; set; }

        public HealthError(string errorName)
        {
            this.ErrorMessage = errorName;
        }

        #endregion </Props>
    }
}
