using System;

namespace AldaNex.Enterprise.Hosting
{
    public static class RetryExponential
    {
        /// <summary>
        /// The wait before retry number retryCount (from 0): min + delta * (2^retryCount - 1),
        /// never more than max.
        /// </summary>
        public static TimeSpan Next(int retryCount, TimeSpan minBackoff, TimeSpan maxBackoff, TimeSpan deltaBackoff)
        {
            var growth = Math.Pow(2, Math.Min(retryCount, 30)) - 1;
            var milliseconds = minBackoff.TotalMilliseconds + deltaBackoff.TotalMilliseconds * growth;
            return TimeSpan.FromMilliseconds(Math.Min(milliseconds, maxBackoff.TotalMilliseconds));
        }
    }
}
