/*
 * Holds the settings that decide which connector workers run and how they time out, mostly read
 * from application settings at construction. The constructor derives queue worker concurrency from
 * the processor count when the setting is zero. It also builds a WorkerTimeouts object holding the
 * listener, queue, provisioning, polling and reconnect intervals. The class acts as its own
 * equality comparer over the provisioning, notification, profile and concurrency values, so
 * instances can be compared by content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AldaNex.Enterprise.Models;
using AldaNex.Enterprise.Connector.Properties;
using System.Security.Permissions;

namespace AldaNex.Enterprise.Connector
{
    public class WorkerConfiguration : IEqualityComparer<WorkerConfiguration>
    {
        /// <summary>
        /// Starts false; callers set it after construction.
        /// </summary>
        public bool IsUserSyncEnabled { get; set; }

        public bool IsProvisioningEnabled { get; set; }

        /// <summary>
        /// Its private setter means it keeps the setting value read by the constructor.
        /// </summary>
        public bool IsDirectoryNotificationEnabled { get; private set; }

        public ConnectorProfile Profile { get; set; }

        /// <summary>
        /// Built once in the constructor, so later changes to settings do not reach an existing
        /// instance.
        /// </summary>
        public WorkerTimeouts Timeouts { get; private set; }

        public int MaxConcurrentQueueWorkers { get; set; }

        public WorkerConfiguration()
        {
            IsUserSyncEnabled = false;
            IsProvisioningEnabled = false;
            IsDirectoryNotificationEnabled = Settings.Default.IsDirectoryNotificationEnabled;
            Profile = ConnectorProfile.Legacy;
            Timeouts = new WorkerTimeouts();
            // A setting of 0 means derive it from the processor count. Fewer than 4 processors
            // give 1, 8 give 8 and 32 are capped at 20. Any nonzero setting is used unchanged.
            if (Settings.Default.MaxConcurrentQueueWorkers == 0)
            {
                MaxConcurrentQueueWorkers = Environment.ProcessorCount < 4 ? 1 : Math.Min(Environment.ProcessorCount, 20);
            }
            else
            {
                MaxConcurrentQueueWorkers = Settings.Default.MaxConcurrentQueueWorkers;
            }

        }

        #region Equality Members

        public override bool Equals(object obj)
        {
            if (obj == null) { return false; }
            // An object of another type becomes null through the as cast, and the comparer returns
            // false for it.
            return Equals(this, obj as WorkerConfiguration);
        }
        public override int GetHashCode()
        {
            return GetHashCode(this);
        }
        public bool Equals(WorkerConfiguration x, WorkerConfiguration y)
        {
            // Reference equality also covers two nulls. After the two null checks, both x and y
            // are non-null.
            if (x == y) return true;
            if (x == null && y != null) return false;
            if (x != null && y == null) return false;

            if (x.IsProvisioningEnabled != y.IsProvisioningEnabled) return false;
            if (x.IsDirectoryNotificationEnabled != y.IsDirectoryNotificationEnabled) return false;
            if (x.Profile != y.Profile) return false;
            if (x.MaxConcurrentQueueWorkers != y.MaxConcurrentQueueWorkers) return false;

            return true;
        }

        /// <summary>
        /// Hashes the same four values Equals compares, so equal instances get equal hash codes.
        /// Unlike Equals, this throws on null.
        /// </summary>
        public int GetHashCode(WorkerConfiguration obj)
        {
            if (obj == null) throw new ArgumentNullException("obj");
            return 0.GetHashCode()
                 .CombineHashCode(obj.IsProvisioningEnabled)
                 .CombineHashCode(obj.IsDirectoryNotificationEnabled)
                 .CombineHashCode(obj.Profile)
                 .CombineHashCode(obj.MaxConcurrentQueueWorkers);
        }

        #endregion Equality Members

        #region Nested Types

        /// <summary>
        /// Every interval is copied from settings in the constructor and has a private setter, so
        /// an instance keeps the values read when it was created.
        /// </summary>
        public class WorkerTimeouts
        {
            public TimeSpan ListenerReadTimeout { get; private set; }

            public TimeSpan ListenerWriteTimeout { get; private set; }

            public TimeSpan ListenerPingTimeout { get; private set; }

            public TimeSpan ListenerPongTimeout { get; private set; }

            public TimeSpan ListenerReadPollWaitTimeout { get; private set; }

            public TimeSpan ListenerWritePollWaitTimeout { get; private set; }

            public TimeSpan ListenerMinRetryBackoff { get; private set; }

            public TimeSpan ListenerMaxRetryBackoff { get; private set; }

            public TimeSpan ListenerDeltaRetryBackoff { get; private set; }

            public TimeSpan QueueMonitorWorkerWaitTimeout { get; private set; }

            public TimeSpan QueueMonitorWorkerApiRetryTimeout { get; private set; }

            public TimeSpan ProvisionWorkerWaitTimeout { get; private set; }

            public TimeSpan MinUserPollWorkerWaitTimeout { get; private set; }

            public TimeSpan MaxUserPollWorkerWaitTimeout { get; private set; }

            public TimeSpan WorkerDirectoryConnectRetryTimeout { get; private set; }

            public WorkerTimeouts()
            {
                ListenerReadTimeout = Settings.Default.ListenerReadTimeout;
                ListenerWriteTimeout = Settings.Default.ListenerWriteTimeout;
                ListenerReadPollWaitTimeout = Settings.Default.ListenerReadPollWaitTimeout;
                ListenerWritePollWaitTimeout = Settings.Default.ListenerWritePollWaitTimeout;
                ListenerPingTimeout = Settings.Default.ListenerPingTimeout;
                ListenerPongTimeout = Settings.Default.ListenerPongTimeout;
                ListenerMinRetryBackoff = Settings.Default.ListenerMinRetryBackoff;
                ListenerMaxRetryBackoff = Settings.Default.ListenerMaxRetryBackoff;
                ListenerDeltaRetryBackoff = Settings.Default.ListenerDeltaRetryBackoff;
                QueueMonitorWorkerWaitTimeout = Settings.Default.QueueMonitorWorkerWaitTimeout;
                QueueMonitorWorkerApiRetryTimeout = Settings.Default.QueueMonitorWorkerApiRetryTimeout;
                ProvisionWorkerWaitTimeout = Settings.Default.ProvisionWorkerWaitTimeout;
                // The user poll bounds are read from the settings named
                // MinSyncPollWorkerWaitTimeout and MaxSyncPollWorkerWaitTimeout.
                MinUserPollWorkerWaitTimeout = Settings.Default.MinSyncPollWorkerWaitTimeout;
                MaxUserPollWorkerWaitTimeout = Settings.Default.MaxSyncPollWorkerWaitTimeout;
                WorkerDirectoryConnectRetryTimeout = Settings.Default.WorkerDirectoryConnectRetryTimeout;
            }

        }

        #endregion Nested Types
    }
}
