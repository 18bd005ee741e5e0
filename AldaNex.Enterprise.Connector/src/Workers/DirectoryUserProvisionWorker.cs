using AldaNex.Enterprise.Connector.Contracts;
using AldaNex.Enterprise.Contracts;
using AldaNex.Enterprise.DirectoryServices;
using AldaNex.Enterprise.Extensions;
using AldaNex.Enterprise.Hosting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace AldaNex.Enterprise.Connector.Workers
{
    /// <summary>
    /// Provisions user accounts VIA communication with AldaNex API.
    /// </summary>
    public class DirectoryUserProvisionWorker : AbstractSignalWorker
    {
        /// <summary>
        /// The forest is optional. Without it, a bad-request error never triggers a configuration
        /// reload.
        /// </summary>
        private readonly ForestConnectorController _forest;
        private readonly IConnectorProvisioningQueueService _provisioningQueueSvc;
        private readonly IUserAccountProvisioningService _userProvisioningSvc;

        public DirectoryUserProvisionWorker(IConnectorProvisioningQueueService provisioningQueueSvc, IUserAccountProvisioningService userProvisioningSvc,
            EventWaitHandle loopSignal, TimeSpan loopTimeout, ForestConnectorController forest = null)
            : base("DirectoryUserProvision", loopSignal, loopTimeout, WorkerType.UserProvision)
        {
            _provisioningQueueSvc = provisioningQueueSvc;
            _userProvisioningSvc = userProvisioningSvc;
            _forest = forest;
        }

        /// <summary>
        /// Try to poll AldaNex API for queued userIds to process.
        /// </summary>
        /// <param name="userIds"></param>
        /// <returns></returns>
        private bool TryPollApi(out IList<string> userIds)
        {
            Logger.Info("Polling AldaNex API for getting userIds to be provisioned... [Forest]");
            userIds = null;
            try
            {
                userIds = _provisioningQueueSvc.Poll();
                return true;
            }
            catch (Exception e)
            {
                if (!ReloadConfigurationIfBadRequest(e))
                {
                    Logger.InfoFormat("Unable to poll AldaNex API for queued provisioning messages.  Worker will try again on next notification or {0} minutes...", LoopSignalTimeout.TotalMinutes);
                }
            }

            return false;
        }

        /// <summary>
        /// Provisions users straight from the queue: it fetches each request, provisions it and
        /// sends the response, and polls again until the queue is empty or a poll fails.
        /// </summary>
        protected override void OnLoopAction(EventWaitHandle stopHandle)
        {
            Logger.Info("# User Provisioning [Start]");

            IList<string> userIds = null;
            bool connected = TryPollApi(out userIds);
            if(!connected)
            {
                return;
            }

            // Polling for requests.
            // Returns a list of user ids of users to provision.
            while ((userIds != null) && (userIds.Count > 0))
            {
                Logger.InfoFormat("Processing [{0}] provisioning userIds...", userIds == null ? 0 : userIds.Count);
                foreach (var userId in userIds)
                {
                    // The stop signal is checked before each user. Users not yet processed stay
                    // queued.
                    if (stopHandle.NonBlockIsSet())
                    {
                        Logger.DebugFormat("{0} aborting due to stop request.", Name);
                        return;
                    }

                    Logger.DebugFormat("Retrieving provisioning request for user [{0}]...", userId);
                    // Get the provisioning request from connector API.

                    // Make sure that the first call to the API is outside the upload process - this will ensure that
                    // the Forest will be reloaded in case of configuration changes.
                    UserAccountProvisionRequest request = null;
                    string responseCorrelationId = null;
                    try
                    {
                        request = _provisioningQueueSvc.GetRequest(userId, out responseCorrelationId);
                    }
                    catch (Exception e)
                    {
                        if (ReloadConfigurationIfBadRequest(e))
                        {
                            // If exception caused the service to reload, we should abort the current loop
                            return;
                        }
                        else
                        {
                            Logger.InfoFormat("{2} => Unable to retrieve provisioning request for user [{0}] from AldaNex API.  The request will be processed again on next notification or {1} minutes.", userId, LoopSignalTimeout.TotalMinutes, responseCorrelationId);
                            continue;
                        }
                    }

                    if (request != null)
                    {
                        UserAccountProvisionResponse response = null;
                        try
                        {
                            response = _userProvisioningSvc.Provision(request);
                        }
                        catch
                        {
                            continue;
                        }

                        // The response is null if the request was not processed by the service
                        // This may occur if the service was shutdown in mid-operation
                        // The provisioning request will timeout after 5 minutes if the service is not restarted
                        if (response != null)
                        {
                            string correlationId = string.Empty;
                            // Try to send provision response messages
                            try
                            {
                                _provisioningQueueSvc.SubmitResponse(out correlationId, new[] { response });
                            }
                            catch (Exception e)
                            {
                                Logger.Error(string.Format("CorelationId : {0} - Unable to send provisioning response [{1}] to AldaNex API.  The provisioning request will be processed again on next notification or {2} minutes.", correlationId, response, LoopSignalTimeout.TotalMinutes), e);
                            }
                        }
                    }
                }

                // Try to poll again...
                // If the service we call doesn't respond we will go back to sleep for LoopTimeout.
                if (TryPollApi(out userIds))
                {
                    continue;
                }
            } // Queue fetch loop
            Logger.InfoFormat("No more messages to process, waiting for next notification or {0} minutes...",
                              LoopSignalTimeout.TotalMinutes);

            Logger.Info("# User Provisioning [Complete]");
        }

        /// <summary>
        /// Provisions a single request passed in by the forest worker, without polling the queue. A
        /// null request does nothing.
        /// </summary>
        public void WorkOneEntry(UserAccountProvisionRequest request)
        {
            UserAccountProvisionResponse response = null;

            if (request != null)
            {
                try
                {
                    // When BypassCreateError is set, provisioning is skipped and an error response
                    // with an empty message is sent instead.
                    if (!string.IsNullOrEmpty(request.BypassCreateError))
                    {
                        response = UserAccountProvisionResponse.ErrorResponseFromRequest(request,"");

                    }
                    else
                    {
                        response = _userProvisioningSvc.Provision(request);
                    }
                }
                catch
                {
                    return;
                }

                // The response is null if the request was not processed by the service
                // This may occur if the service was shutdown in mid-operation
                // The provisioning request will timeout after 5 minutes if the service is not restarted
                if (response != null)
                {
                    string correlationId = string.Empty;
                    // Try to send provision response messages
                    try
                    {
                        _provisioningQueueSvc.SubmitResponse(out correlationId, new[] { response });
                    }
                    catch (Exception e)
                    {
                        Logger.Error(string.Format("{0} => Unable to send provisioning response [{1}] to AldaNex API.  The provisioning request will be processed again on next notification or {2} minutes.", correlationId, response, LoopSignalTimeout.TotalMinutes), e);
                    }
                }
            }
            
        }

        private bool ReloadConfigurationIfBadRequest(Exception ex)
        {
            return this._forest != null && this._forest.ReloadConfigIfBadRequestException(ex);
        }

       
    }
}
