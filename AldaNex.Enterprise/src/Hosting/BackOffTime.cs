/*
 * Hands out retry waits in milliseconds. Each read of CurrentTime asks RetryExponential.Next for a
 * wait based on the shared retry count and the minimum, maximum and delta spans, then advances the
 * count. Callers should therefore read it once per wait and call ResetTime after a success.
 */
using System;

namespace AldaNex.Enterprise.Hosting
{
    public class BackoffTime
    {
        #region ctor and vars

        private int _retryCount;
        private TimeSpan _loopTime;
        private TimeSpan _minBackoff;
        private TimeSpan _maxBackoff;
        private TimeSpan _deltaBackoff;

        /// <summary>
        /// Defaults are a 20 s minimum, a 2 s delta, a 30 s maximum and a 1 s loop pause; the other
        /// constructors chain here and then overwrite them.
        /// </summary>
        public BackoffTime()
        {
            _retryCount = 0;
            _loopTime = TimeSpan.FromSeconds(1);
            _minBackoff = TimeSpan.FromSeconds(20);
            _deltaBackoff = TimeSpan.FromSeconds(2);
            _maxBackoff = TimeSpan.FromSeconds(30);
        }
        public BackoffTime(TimeSpan maxRetryBackoff) : this()
        {
            _maxBackoff = maxRetryBackoff;
        }

        public BackoffTime(TimeSpan minRetryBackoff, TimeSpan maxRetryBackoff, TimeSpan deltaRetryBackoff)
            : this(maxRetryBackoff)
        {
            _minBackoff = minRetryBackoff;
            _deltaBackoff = deltaRetryBackoff;
        }

        #endregion

        #region public methods

        public int CurrentTime
        {
            get
            {
                var backoff = RetryExponential.Next(_retryCount, _minBackoff, _maxBackoff, _deltaBackoff);
                var backoffMs = (int)backoff.TotalMilliseconds;
                // The count stops advancing once a wait reaches the maximum.
                if (backoffMs < _maxBackoff.TotalMilliseconds)
                    ++_retryCount;
                return backoffMs;
            }
        }

        public int LoopTime
        {
            get { return (int)_loopTime.TotalMilliseconds; }
        }

        public void ResetTime()
        {
            _retryCount = 0;
        }

        #endregion
    }
}
