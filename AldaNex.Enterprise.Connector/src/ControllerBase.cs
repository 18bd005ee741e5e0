/*
 * Keeps per-profile worker lists and a command handler list, and drives their lifecycle through
 * CRUDAction values. Derived classes build the objects through CreateWorkers and
 * CreateCommandHandlers, while the base class starts, stops and tears them down. SwitchProfile
 * links the two halves: it signals the stop event, destroys the current profile's workers, records
 * the new profile, and then rebuilds workers only when the target is Production.
 */
using System.Collections.Generic;
using AldaNex.Enterprise.Hosting;
using AldaNex.Enterprise.Models;
using AldaNex.Enterprise.Connector.Workers;
using System.Threading;
using AldaNex.Enterprise.Connector.Handlers;
using System.DirectoryServices.Protocols;
using AldaNex.Enterprise.DirectoryServices;

namespace AldaNex.Enterprise.Connector
{
    public abstract class ControllerBase
    {
        /// <summary>
        /// Keyed by profile. Workers indexes it with _activeProfile, so the active profile needs an
        /// entry before any Start, Stop or Destroy, or the indexer throws KeyNotFoundException.
        /// </summary>
        protected IDictionary<ConnectorProfile, IList<IWorker>> _profileWorkers;

        protected ConnectorProfile _activeProfile;

        protected Configuration _Config;

        public List<ICommandHandler> _activeCommandHandlers;



        /// <summary>
        /// Created unsignaled in the constructor; SwitchProfile is the only shown code that sets or
        /// resets it.
        /// </summary>
        protected readonly ManualResetEvent _stopEvent;

        public Configuration Config
        {
            get { return _Config; }
            set { _Config = value; }
        }

        public ConnectorProfile ActiveProfile
        {
            get { return _activeProfile; }
        }

        public ControllerBase()
        {

            _stopEvent = new ManualResetEvent(false);
        }

        /// <summary>
        /// Create delegates to the derived class; every other action walks the active profile's
        /// list by index. Any action other than Start, Stop or Destroy passes through the loop
        /// without effect.
        /// </summary>
        public void Workers(CRUDAction action)
        {
            if (action == CRUDAction.Create)
            {
                CreateWorkers();
            }
            else
            {
                for (int i = 0; i < _profileWorkers[_activeProfile].Count; i++)
                {
                    switch (action)
                    {
                        case CRUDAction.Start:
                            _profileWorkers[_activeProfile][i].Start();
                            break;
                        case CRUDAction.Stop:
                            // Each worker gets the full ControllerStopTimeout converted to
                            // milliseconds, so stopping n workers can take up to n times that
                            // timeout. Config must be set before Stop or Destroy.
                            _profileWorkers[_activeProfile][i].Stop((int)Config.Connector.ControllerStopTimeout.TotalMilliseconds);
                            break;
                        case CRUDAction.Destroy:
                            _profileWorkers[_activeProfile][i].Stop((int)Config.Connector.ControllerStopTimeout.TotalMilliseconds);
                            _profileWorkers[_activeProfile][i].Dispose();
                            // Each slot is nulled after Dispose and the list is cleared after the
                            // loop, so a later Start on this profile finds no workers until Create
                            // runs again.
                            _profileWorkers[_activeProfile][i] = null;
                            break;
                    }
                }
                if (action == CRUDAction.Destroy)
                {
                    _profileWorkers[_activeProfile].Clear();
                }
            }
        }

        /// <summary>
        /// Returns the shared list for every action, including Create. Destroy needs
        /// _activeCommandHandlers to be non-null, and it leaves the same list object empty rather
        /// than replacing it.
        /// </summary>
        public List<ICommandHandler> CommandHandlers (CRUDAction action)
        {
            if (action == CRUDAction.Create)
            {
                CreateCommandHandlers();
            }
            else if (action == CRUDAction.Destroy)
            {

                for (int i = 0; i < _activeCommandHandlers.Count; i++)
                {
                    _activeCommandHandlers[i] = null;
                }

                _activeCommandHandlers.Clear();
                
            }
            return _activeCommandHandlers;
        }

        protected abstract void CreateWorkers();
        protected abstract void CreateCommandHandlers();
        public virtual void SwitchProfile(AldaNex.Enterprise.Models.ConnectorProfile profile)
        {
            // The forest's active profile, Defined, is Production for a domain.
            if (profile == ConnectorProfile.Defined) profile = ConnectorProfile.Production;
            // Switching to the profile already active is a no-op. For example, with Production
            // active, a request for Defined is mapped to Production, matches, and nothing is
            // stopped or rebuilt.
            if (profile != _activeProfile)
            {
                _stopEvent.Set(); //First signal this app is exiting so once we stop everything we won't exit prematurely

                // This must run before _activeProfile changes, because Workers(Destroy) tears down
                // whatever profile is active at the time of the call.
                Workers(CRUDAction.Destroy);

                _activeProfile = profile;

                // Only the Production profile recreates workers and clears the stop event. Any
                // other profile leaves no workers and keeps the stop event set.
                if (profile == ConnectorProfile.Production)
                {
                    _stopEvent.Reset();

                    Workers(CRUDAction.Create);
                }
            }
        }

    }
}
