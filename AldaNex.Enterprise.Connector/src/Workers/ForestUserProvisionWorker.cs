/*
 * Polls the AldaNex API for user ids waiting to be provisioned, then fetches each id's request.
 * Each request goes to the DirectoryUserProvisionWorker of the forest directory whose
 * distinguished name matches the request's DN. The forest controller is both the set of
 * directories searched and the object that may reload configuration when an API call fails, and
 * such a reload ends the current pass. When a fetched request is null, cannot be routed, or
 * routing throws, an error response is submitted to the API for that user id. Polling repeats
 * until the API returns no ids or a poll fails.
 */
using AldaNex.Enterprise.Connector;
using AldaNex.Enterprise.Connector.Contracts;
using AldaNex.Enterprise.Connector.Workers;
using AldaNex.Enterprise.Contracts;
using AldaNex.Enterprise.DirectoryServices;
using AldaNex.Enterprise.Extensions;
using AldaNex.Enterprise.Hosting;
using AldaNex.Enterprise.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace AldaNex.Enterprise.Connector.Workers
{
    /// <summary>
    /// Provisions user accounts VIA communication with AldaNex API.
    /// </summary>
    public class ForestUserProvisionWorker : AbstractSignalWorker
    {
        private readonly IConnectorProvisioningQueueService _provisioningQueueSvc;

        public ForestConnectorController Forest { get; set; }

        public ForestUserProvisionWorker(ForestConnectorController forest, IConnectorProvisioningQueueService provisioningQueueSvc, EventWaitHandle loopSignal, TimeSpan loopTimeout)
            : base("ForestUserProvision", loopSignal, loopTimeout, WorkerType.ForestUserProvision)
        {
            this.Forest = forest;
            _provisioningQueueSvc = provisioningQueueSvc;
        }

        /// <summary>
        /// Try to poll AldaNex API for queued userIds to process.
        /// </summary>
        /// <param name="userIds"></param>
        /// <returns></returns>
        private bool TryPollApi(out IList<string> userIds)
        {
            Logger.Info("Polling AldaNex API for getting userIds to be provisioned... [Forest]");
            // Cleared first, so a failed poll always leaves userIds null, which the while loop
            // below treats as no more work.
            userIds = null;
            try
            {
                userIds = _provisioningQueueSvc.Poll();
                return true;
            }
            catch (Exception e)
            {
                // A reload by the forest controller only suppresses the log message; in both cases
                // the poll is reported as failed.
                if (!this.Forest.ReloadConfigIfBadRequestException(e))
                {
                    Logger.InfoFormat("Unable to poll AldaNex API for queued provisioning messages.  Worker will try again on next notification or {0} minutes...", LoopSignalTimeout.TotalMinutes);
                }
            }

            return false;
        }


        /// <summary>
        /// Logs errMsg and sends an error response built from request. A failure to submit is
        /// logged and swallowed so the caller's loop keeps going. correlationId starts empty and
        /// keeps that value unless SubmitResponse sets it.
        /// </summary>
        private void SubmitErrorResponse(string errMsg, UserAccountProvisionRequest request, out string correlationId)
        {
            correlationId = string.Empty;

            try
            {
                Logger.ErrorFormat(errMsg);
                _provisioningQueueSvc.SubmitResponse(out correlationId, new[] { UserAccountProvisionResponse.ErrorResponseFromRequest(request, errMsg) });
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        protected override void OnLoopAction(EventWaitHandle stopHandle)
        {
            IList<string> userIds = null;
            // A failed first poll ends this pass without processing anything.
            bool connected = TryPollApi(out userIds);
            if(!connected)
            {
                return;
            }
            // Polling for requests.
            // Returns a list of user ids of users to provision.
            while ((userIds != null) && (userIds.Count > 0))
            {
                // Each id is handled inside its own try, so a failure for one user produces an
                // error response for that user and the loop moves on to the next id.
                foreach (var userId in userIds)
                {
                    string correlationId = string.Empty;
                    try
                    {
                        // Checked before every id, so a stop request is honoured between users and
                        // never in the middle of one.
                        if (stopHandle.NonBlockIsSet())
                        {
                            Logger.DebugFormat("{0} aborting due to stop request.", this.Name);
                            return;
                        }

                        // Get the provisioning request from connector API

                        // Make sure that the first call to the API is outside the upload process - this will ensure that
                        // the Forest will be reloaded in case of configuration changes.
                        UserAccountProvisionRequest request = null;
                        string responseCorrelationId = null;
                        try
                        {
                            request = _provisioningQueueSvc.GetRequest(userId, out responseCorrelationId);
                        }
                        catch (Exception ex)
                        {
                            // A reload ends the whole pass and abandons the remaining ids of this
                            // batch. Otherwise only this user is skipped, and no error response is
                            // sent for it.
                            if (this.Forest.ReloadConfigIfBadRequestException(ex))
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
                            var distinguishedName = string.Empty;

                            // The create section's DN wins when both sections are present. With
                            // neither section, the DN stays empty and the error branch below is
                            // taken.
                            var createAccount = request.CreateAccount;
                            var updateAccount = request.UpdateAccount;

                            if (createAccount != null)
                            {
                                distinguishedName = createAccount.DistinguishedName;

                            }
                            else if (updateAccount != null)
                            {
                                distinguishedName = updateAccount.DistinguishedName;
                            }

                            if (!string.IsNullOrEmpty(distinguishedName))
                            {
                                // The forest is enumerated in order, and the first directory whose
                                // DistinguishedName DCMatch accepts against the request DN
                                // receives the request.
                                var directory = this.Forest.FirstOrDefault(f => distinguishedName.DCMatch(f.DistinguishedName));

                                if (directory != null)
                                {
                                    // A matching directory without a UserProvision worker still
                                    // answers the request, with an error naming that directory.
                                    if (directory.HasWorker(WorkerType.UserProvision))
                                    {
                                        // Provisioning runs synchronously on this thread through
                                        // WorkOneEntry, which submits its own response. A
                                        // non-empty BypassCreateError makes it answer with an
                                        // error response instead of provisioning, and it returns
                                        // without a response if Provision throws.
                                        var worker = directory.GetWorker<DirectoryUserProvisionWorker>(WorkerType.UserProvision);
                                        worker.WorkOneEntry(request);
                                    }
                                    else
                                    {
                                        SubmitErrorResponse(string.Format("No Provision worker loaded for [{0}]", directory.DistinguishedName), request, out correlationId);
                                    }
                                }
                                else
                                {
                                    SubmitErrorResponse(string.Format("No DirectoryService loaded to handle domain :[{0}] ", distinguishedName), request, out correlationId);
                                }
                            }
                            else
                            {
                                // ToDebugString puts the request's contents into the error text.
                                SubmitErrorResponse(string.Format("Unable to extract DN from request id [{0}] request [{1}]", userId, request.ToDebugString()), request, out correlationId);
                            }

                        }
                        else
                        {
                            // A null request still gets an answer: a minimal request carrying only
                            // the user id is built so that an error response can be formed from
                            // it.
                            SubmitErrorResponse(string.Format("Unable to get a user for Provisioniing by id [{0}]", userId), new UserAccountProvisionRequest { UserID = userId }, out  correlationId);
                        }

                    }
                    catch (Exception ex)
                    {
                        // Any other exception for this user, including one from routing or from
                        // WorkOneEntry, becomes an error response carrying the full exception
                        // text.
                        SubmitErrorResponse(string.Format("Unable to provision user id [{0}] due to [{1}]", userId, ex.ToString()), new UserAccountProvisionRequest { UserID = userId }, out correlationId);
                    }
                }

                // Try to poll again...
                // If the service we call doesn't respond we will go back to sleep for LoopTimeout
                if (TryPollApi(out userIds))
                {
                    // A successful poll restarts the while loop with the new ids. A failed poll
                    // leaves userIds null, which ends the loop.
                    continue;
                }
            }
        }
    }
}
