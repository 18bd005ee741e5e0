using System;

namespace AldaNex.Enterprise.Hosting
{
    /// <summary>
    /// A unit of background work that a controller creates, starts, stops and disposes.
    /// </summary>
    public interface IWorker : IDisposable
    {
        string Name { get; }

        bool CanPauseAndResume { get; }

        WorkerState Status { get; }

        WorkerType Workertype { get; }

        /// <summary>
        /// When the worker last began a pass of its work.
        /// </summary>
        DateTime LastTimeExeucted { get; set; }

        void Initialize();

        void Start();

        /// <summary>
        /// Asks the worker to stop and waits up to millisecondsTimeout for it to finish.
        /// </summary>
        void Stop(int millisecondsTimeout);

        /// <summary>
        /// Asks the worker to pause and waits up to millisecondsTimeout for it to settle.
        /// </summary>
        void Pause(int millisecondsTimeout);

        void Resume();
    }
}
