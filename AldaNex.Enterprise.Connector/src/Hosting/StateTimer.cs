using System;

namespace AldaNex.Enterprise.Hosting
{
    /// <summary>
    /// Throttle: CanToggle answers true at most once per interval. A new timer can toggle at once.
    /// </summary>
    public class StateTimer
    {
        private readonly object _sync = new object();
        private readonly double _intervalMilliseconds;
        private DateTime _lastToggle;

        public StateTimer(double milliseconds)
        {
            _intervalMilliseconds = milliseconds;
            _lastToggle = DateTime.MinValue;
        }

        /// <summary>
        /// True when the interval has passed since the last toggle or Reset; a true answer counts as
        /// a toggle and starts the interval again.
        /// </summary>
        public bool CanToggle()
        {
            lock (_sync)
            {
                var now = DateTime.UtcNow;
                if ((now - _lastToggle).TotalMilliseconds < _intervalMilliseconds)
                {
                    return false;
                }

                _lastToggle = now;
                return true;
            }
        }

        /// <summary>
        /// Starts the interval again from now.
        /// </summary>
        public void Reset()
        {
            lock (_sync)
            {
                _lastToggle = DateTime.UtcNow;
            }
        }
    }
}
