/*
 * Pushes queued user-account changes to the AldaNex API and keeps the local user repository cache
 * in step with what the API accepted. Single entries go through the bool-returning
 * ProcessQueueEntry, which validates the entry, dispatches on its Operation to one of the
 * TryProcess methods, and puts a retry copy back on the queue with a delayed ProcessAfter when
 * that method hands one back. Lists go through the void overload, which filters items in
 * PreProcessQueueItems, sends them in one call through ProcessBatch, and reconciles each returned
 * BatchRecord in PostProcessQueueItems. Both paths share the queue, the health report and the
 * throughput counter. The batch path also uses the processingUsers table, under its own lock, so
 * that one Identifier is never in two batches at once. SetUserService and SetConfiguration swap
 * the service and configuration that later calls read.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using log4net;
using Newtonsoft.Json.Linq;
using AldaNex.Enterprise.Connector.Extensions;
using AldaNex.Enterprise.Connector.Properties;
using AldaNex.Enterprise.Connector.Services;
using AldaNex.Enterprise.Repositories;
using AldaNex.Enterprise.Connector.Contracts;
using AldaNex.Enterprise.Contracts;
using AldaNex.Enterprise.Services;
using System.Text;
using AldaNex.Enterprise.Models;

namespace AldaNex.Enterprise.Connector.Workers.Processors
{
	public class SyncQueueEntryProcessor : ISyncQueueEntryProcessor
	{
		/// <summary>
		/// The batch paths reuse this delay too: a failed batch is delayed from the current time,
		/// while a postponed item adds it to its existing ProcessAfter.
		/// </summary>
		public const int TOO_SOON_PROCESSED_QUEUE_ITEM_DELAY_IN_SECOND = 5; // This value will be used to calculate a new "ProcessAfter" property for a given queue item if we are unable to process it quickly enough.
		/// <summary>
		/// Static, so every instance of this processor reports into the same SyncUserHealth object
		/// taken from HealthReport.Instance.
		/// </summary>
		private static readonly SyncUserHealth _syncUserHealth = HealthReport.Instance.SyncUserHealth;
		private readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(SyncQueueEntryProcessor));
		private readonly ISyncUserAccountQueue _userQueue;
		private readonly IConnectorEventService _eventService;
		private readonly ForestConnectorController _forest;
		private Configuration _config;
		private IConnectorUserService _userService;
		/// <summary>
		/// Checkout table keyed by queue entry Identifier, whose key is present with value true
		/// while that entry sits in a batch being processed. Every access takes a lock on this
		/// table so that concurrent batch calls see a consistent view. PreProcessQueueItems adds
		/// keys, and the batch overload of ProcessQueueEntry removes them in its finally block, or
		/// PreProcessQueueItems removes them itself when it fails.
		/// </summary>
		readonly Hashtable processingUsers = new Hashtable();
		/// <summary>
		/// Running count of handled entries, changed only through Interlocked so concurrent calls
		/// do not lose updates; the single-entry path adds one per call and the batch path adds the
		/// whole input count.
		/// </summary>
		private int numberOfProcessedEntries;

		/// <summary>
		/// userService, eventService and userQueue are rejected with ArgumentNullException when
		/// null; forest and config are stored as given.
		/// </summary>
		public SyncQueueEntryProcessor(ForestConnectorController forest, Configuration config, IConnectorUserService userService, IConnectorEventService eventService, ISyncUserAccountQueue userQueue)
		{
			if (userService == null)
			{
				throw new ArgumentNullException("userService");
			}

			if (eventService == null)
			{
				throw new ArgumentNullException("eventService");
			}

			if (userQueue == null)
			{
				throw new ArgumentNullException("userQueue");
			}

			_forest = forest;
			_userService = userService;
			_eventService = eventService;
			_userQueue = userQueue;
			_config = config;
		}

		/// <summary>
		/// Creates the user in the API and records its digest locally. Returns true on success, and
		/// also when the service raises StaleDataException, so that case is treated as finished.
		/// Returns false with retryEntry set to the same entry on TimeSpanTooShortException or a
		/// retryable WebApiException. Every other failure returns false with retryEntry null, which
		/// ProcessQueueEntry treats as final.
		/// </summary>
		protected virtual bool TryProcessCreateEntry(SyncQueueEntry<string, SyncUserAccount> queueEntry, out SyncQueueEntry<string, SyncUserAccount> retryEntry)
		{
			retryEntry = null;
			var userAccount = queueEntry.Entry;

			try
			{
				// The digest is computed before the API call, so the DigestUserAccount stored
				// below matches the data that was sent.
				userAccount.Digest = userAccount.CreateDigest(_config.UserSync);

				var sw = Stopwatch.StartNew();
				_userService.UpsertUser(userAccount);
				_logger.InfoFormat("### API User Created in {0} => {1}", sw.Elapsed, userAccount);
				// The cache is written only after UpsertUser returns, so a failed call leaves the
				// repository unchanged.
				queueEntry.Entry.UserRepositor.Upsert(new DigestUserAccount(userAccount));
				return true;
			}
			catch (ConnectorUserService.TimeSpanTooShortException)
			{
				// Handed back for a delayed retry without any log entry or health report.
				retryEntry = queueEntry;
				return false;
			}
			catch (ConnectorUserService.StaleDataException staleDataExcepetion)
			{
				// Stale data is logged at debug level only and counted as done, so it is neither
				// retried nor reported.
				_logger.Debug(staleDataExcepetion + " --> " + userAccount);
				return true;
			}
			catch (WebApiException wapiEx1)
			{
				// When the forest controller reloads configuration for this bad request, the entry
				// ends with false and no retry entry, and nothing is logged or reported here.
				if (_forest.ReloadConfigIfBadRequestException(wapiEx1))
				{
					return false;
				}

				var statusCodes = ConnectorUserService.GetStatusCodesForLogging(wapiEx1);
				// ShouldRetry splits API failures: retryable ones set retryEntry and report a
				// warning, while the rest report an error and leave retryEntry null.
				if (ConnectorUserService.ShouldRetry(wapiEx1))
				{
					_logger.Warn(string.Format("Unable to create {0} in AldaNex API due to an API error, will try again later - {1}.\r\n{2}", userAccount, statusCodes, wapiEx1));
					retryEntry = queueEntry;
					_syncUserHealth.ReportWarning(string.Format("Unable to create entry in AldaNex API due to an API error, will try again later - {0}.", statusCodes), userAccount);
				}
				else
				{
					_logger.Error(string.Format("Unable to create {0} in AldaNex API due to a non-recoverable API error - {1}.\r\n{2}", userAccount, statusCodes, wapiEx1));
					_syncUserHealth.ReportError("Unable to create entry in AldaNex API due to a non-recoverable API error.", userAccount);
				}
			}
			catch (ArgumentNullException anEx1)
			{
				_logger.Error(string.Format("Unable to create {0} in AldaNex API due to an unexpected null argument error.\r\n{1}", userAccount, anEx1));
				_syncUserHealth.ReportError(anEx1.Message, userAccount);
			}
			catch (Exception eEx1)
			{
				_logger.Error(string.Format("Unable to create {0} in AldaNex API due to a non-recoverable and unexpected error.\r\n{1}", userAccount, eEx1));
				_syncUserHealth.ReportError("Unable to create entry in AldaNex API due to a non-recoverable and unexpected error.", userAccount);
			}

			return false;
		}

		/// <summary>
		/// Updates a user that is already in the local repository cache. An entry whose ExternalId
		/// is not cached is reported as an error and returns false with no retry entry, so it is
		/// dropped. When DoesUserNeedToSync finds nothing to send, the method returns true without
		/// calling the API. Exception handling and return values follow TryProcessCreateEntry, but
		/// the digest is not recomputed here.
		/// </summary>
		protected virtual bool TryProcessUpdateEntry(SyncQueueEntry<string, SyncUserAccount> queueEntry, out SyncQueueEntry<string, SyncUserAccount> retryEntry)
		{
			retryEntry = null;
			var userAccount = queueEntry.Entry;

			// This repository lookup runs outside the try, so an exception from it reaches the
			// catch in ProcessQueueEntry.
			if (queueEntry.Entry.UserRepositor.Get(userAccount.ExternalId) != null)
			{
				try
				{
					// Checked again here with the Update operation, after ProcessQueueEntry has
					// already run its own check.
					if (!userAccount.DoesUserNeedToSync(SyncQueueOperation.Update, queueEntry.Entry.UserRepositor, _config.UserSync))
					{
						return true;
					}

					var sw = Stopwatch.StartNew();
					_userService.UpsertUser(userAccount);
					_logger.InfoFormat("### API User Updated in {0} => {1}", sw.Elapsed, userAccount);
					queueEntry.Entry.UserRepositor.Upsert(new DigestUserAccount(userAccount));
					return true;
				}
				catch (ConnectorUserService.TimeSpanTooShortException)
				{
					retryEntry = queueEntry;
					return false;
				}
				catch (ConnectorUserService.StaleDataException staleDataExcepetion)
				{
					_logger.Debug(staleDataExcepetion + " --> " + userAccount);
					return true;
				}
				catch (WebApiException wapiEx1)
				{
					if (_forest.ReloadConfigIfBadRequestException(wapiEx1))
					{
						return false;
					}

					var statusCodes = ConnectorUserService.GetStatusCodesForLogging(wapiEx1);
					if (ConnectorUserService.ShouldRetry(wapiEx1))
					{
						_logger.Warn(string.Format("Unable to update {0} in AldaNex API due to an API error, will try again later - {1}.\r\n{2}", userAccount, statusCodes, wapiEx1));
						retryEntry = queueEntry;
						_syncUserHealth.ReportWarning(string.Format("Unable to update entry in AldaNex API due to an API error, will try again later - {0}.", statusCodes), userAccount);
					}
					else
					{
						_logger.Error(string.Format("Unable to update {0} in AldaNex API due to a non-recoverable API error - {1}.\r\n{2}", userAccount, statusCodes, wapiEx1));
						_syncUserHealth.ReportError("Unable to update entry in AldaNex API due to a non-recoverable API error.", userAccount);
					}
				}
				catch (ArgumentNullException anEx1)
				{
					_logger.Error(string.Format("Unable to update {0} in AldaNex API due to an unexpected null argument error.\r\n{1}", userAccount, anEx1));
					_syncUserHealth.ReportError(anEx1.Message, userAccount);
				}
				catch (Exception eEx1)
				{
					_logger.Error(string.Format("Unable to update {0} in AldaNex API due to a non-recoverable and unexpected error.\r\n{1}", userAccount, eEx1));
					_syncUserHealth.ReportError("Unable to update entry in AldaNex API due to a non-recoverable and unexpected error.", userAccount);
				}
			}
			else
			{
				_logger.Warn(string.Format("Unable to update {0} because the user does not exist in local AldaNex User Repository Cache (Possible Cache Coherency Issue)", userAccount));
				_syncUserHealth.ReportError("Unable to update entry because the user does not exist in local AldaNex User Repository Cache (Possible Cache Coherency Issue).", userAccount);
			}

			return false;
		}

		/// <summary>
		/// Handles one entry and returns whether the caller may treat it as done. The result is
		/// false only when a retry copy was put back on the queue; an entry rejected by validation,
		/// or failing without a retry entry, still returns true and is not seen again. Validation
		/// checks run in order, and the first one that fails is logged and reported: null Entry,
		/// null Account, empty ExternalId, then Retries at or above Settings.Default.MaxRetryCount.
		/// </summary>
		public bool ProcessQueueEntry(SyncQueueEntry<string, SyncUserAccount> queueEntry)
		{
			var sw = Stopwatch.StartNew();
			_logger.DebugFormat("## Processing => {0}", queueEntry.ToString());
			var completed = true;
			var userProcessed = false;

			SyncQueueEntry<string, SyncUserAccount> retryEntry = null;

			if (queueEntry.Entry == null)
			{
				_logger.WarnFormat("Unable to process {0} because the user is null", queueEntry);
				_syncUserHealth.ReportWarning("Unable to process because the user is null");
			}
			else if (queueEntry.Operation != SyncQueueOperation.Delete && queueEntry.Operation != SyncQueueOperation.InvalidDnDelete && queueEntry.Operation != SyncQueueOperation.MissingDelete && queueEntry.Entry.Account == null)
			{
				// The null-Account check exempts only Delete, InvalidDnDelete and MissingDelete.
				// InvalidOuDelete therefore needs an Account here, while an InvalidDnDelete
				// without one gets through and is stopped in TryProcessOutOfScopeDeleteEntry.
				_logger.WarnFormat("Unable to process {0} because the user account is null", queueEntry);
				_syncUserHealth.ReportWarning("Unable to process because the user account is null", queueEntry.Entry);
			}
			else if (string.IsNullOrEmpty(queueEntry.Entry.ExternalId))
			{
				_logger.WarnFormat("Unable to process {0} because the user must have a valid external id", queueEntry);
				_syncUserHealth.ReportWarning("Unable to process entry because the user must have a valid external id", queueEntry.Entry);
			}

			else if (queueEntry.Retries >= Settings.Default.MaxRetryCount)
			{
				// Example with MaxRetryCount 3: an entry that has already been re-enqueued three
				// times arrives with Retries 3 and is dropped here without reaching the API.
				_logger.ErrorFormat("Unable to process {0} because the queue item has exceeded the max retry count", queueEntry);
				_syncUserHealth.ReportError("Unable to process entry because the queue item has exceeded the max retry count", queueEntry.Entry);
			}
			else
			{
				var managerDoesNotExist = false;

				// This overload also reports, through managerDoesNotExist, why no sync is needed;
				// in both of those cases the entry counts as processed and is not retried.
				if (queueEntry.Entry.DoesUserNeedToSync(queueEntry.Operation, queueEntry.Entry.UserRepositor, _config.UserSync, out managerDoesNotExist))
				{
					try
					{
						switch (queueEntry.Operation)
						{
							case SyncQueueOperation.Create:
								userProcessed = TryProcessCreateEntry(queueEntry, out retryEntry);
								break;
							case SyncQueueOperation.Update:
								userProcessed = TryProcessUpdateEntry(queueEntry, out retryEntry);
								break;
							case SyncQueueOperation.Upsert:
								userProcessed = TryProcessUpsertEntry(queueEntry, out retryEntry);
								break;
							case SyncQueueOperation.Delete:
								userProcessed = TryProcessDeleteEntry(queueEntry, out retryEntry);
								break;
							case SyncQueueOperation.InvalidOuDelete:
							case SyncQueueOperation.InvalidDnDelete:
								userProcessed = TryProcessOutOfScopeDeleteEntry(queueEntry, out retryEntry);
								break;
							case SyncQueueOperation.MissingDelete:
								userProcessed = TryProcessMissingDeleteEntry(queueEntry, out retryEntry);
								break;
							// An unlisted operation leaves userProcessed false and retryEntry
							// null, so it counts as a failure and is not retried.
							default:
								break;
						}
					}
					catch (Exception exception)
					{
						// Catches what escapes the TryProcess methods' own handlers, such as the
						// repository lookup in the Update and Upsert paths; in that case
						// retryEntry is still null, so the entry is dropped.
						userProcessed = false;
						_logger.Error(string.Format("An unknown exception occurred while processing user {0}.\r\n{1}", queueEntry, exception));
						_syncUserHealth.ReportError("An unknown exception occurred while processing user. Error: " + exception.Message, queueEntry.Entry);
					}
				}
				else
				{
					if (managerDoesNotExist)
					{
						_logger.DebugFormat("Skipping user sync due to missing manager [{0}]", queueEntry);
						_syncUserHealth.ReportWarning("Skipping user sync due to missing manager.", queueEntry.Entry);
					}
					else
					{
						_logger.DebugFormat("Skipping user sync due to no change [{0}]", queueEntry);
					}

					userProcessed = true; // This will prevent the queue item from being retried
				}

				if (!userProcessed && retryEntry != null)
				{
					// Before re-enqueueing, the queue is scanned for an entry with the same
					// ExternalId. If one exists the retry copy is discarded and completed stays
					// true, leaving only the queued entry for that user.
					var duplicateEntry = _userQueue.FirstOrDefault(w => w.Entry.ExternalId == retryEntry.Entry.ExternalId);

					if (duplicateEntry == null)
					{
						// Example: a failure at time T with Retries 1 sets ProcessAfter to T plus
						// 5 seconds and Retries to 2.
						retryEntry.ProcessAfter = DateTime.Now.AddSeconds(TOO_SOON_PROCESSED_QUEUE_ITEM_DELAY_IN_SECOND);
						retryEntry.Retries++;
						_userQueue.Enqueue(retryEntry);
						completed = false; // This will make the task ignore the 'userProcessed' flag and keep the item off-queue
					}
				}
			}

			sw.Stop();
			// Counted as success or failure from userProcessed alone, so entries skipped as
			// unchanged count as successes and validation rejects count as failures.
			_syncUserHealth.IncrementSyncCounters(userProcessed);

			_logger.DebugFormat("## Processed in {0} => {1}", sw.ElapsedMilliseconds, queueEntry.ToString());

			// Interlocked.Increment returns the new count, and the +1 moves the log point: with
			// updateUserThroughput 100 the message appears when the count reaches 99, 199 and so
			// on. A throughput of zero would make the modulo throw DivideByZeroException.
			if ((Interlocked.Increment(ref numberOfProcessedEntries) + 1) % _config.UserSync.updateUserThroughput == 0)
			{
				_logger.InfoFormat("Processed [{0}] user entries -->  {1} remaining in the queue", _config.UserSync.updateUserThroughput, _userQueue.Count());
			}

			return completed;
		}

		/// <summary>
		/// Updates the user when it is cached and DoesUserNeedToSync says so, and returns true with
		/// no API call when nothing changed. Uncached users are handed to TryProcessCreateEntry,
		/// whose result and retryEntry are returned unchanged. Exception handling matches the
		/// update path, except for retryable API errors.
		/// </summary>
		protected virtual bool TryProcessUpsertEntry(SyncQueueEntry<string, SyncUserAccount> queueEntry, out SyncQueueEntry<string, SyncUserAccount> retryEntry)
		{
			retryEntry = null;
			var userAccount = queueEntry.Entry;

			// Presence in the cache alone decides between the update branch and creating the user.
			if (queueEntry.Entry.UserRepositor.Get(userAccount.ExternalId) != null)
			{
				if (userAccount.DoesUserNeedToSync(SyncQueueOperation.Upsert, queueEntry.Entry.UserRepositor, _config.UserSync))
				{
					try
					{
						var sw = Stopwatch.StartNew();
						_userService.UpsertUser(userAccount);
						_logger.InfoFormat("### API User Upserted in {0} => {1}", sw.Elapsed, userAccount);
						queueEntry.Entry.UserRepositor.Upsert(new DigestUserAccount(userAccount));
						return true;
					}
					catch (ConnectorUserService.TimeSpanTooShortException)
					{
						retryEntry = queueEntry;
						return false;
					}
					catch (ConnectorUserService.StaleDataException staleDataExcepetion)
					{
						_logger.Debug(staleDataExcepetion + " --> " + userAccount);
						return true;
					}
					catch (WebApiException wapiEx1)
					{
						if (_forest.ReloadConfigIfBadRequestException(wapiEx1))
						{
							return false;
						}

						var statusCodes = ConnectorUserService.GetStatusCodesForLogging(wapiEx1);
						if (ConnectorUserService.ShouldRetry(wapiEx1))
						{
							_logger.Warn(string.Format("Unable to upsert {0} in AldaNex API due to an API error, will try again later - {1}.\r\n{2}", userAccount, statusCodes, wapiEx1));
							// The retry is a new entry with Operation Update rather than the
							// original entry. This initializer sets only Entry and Operation, so
							// the original's Retries, ProcessAfter and Context are not copied.
							retryEntry = new SyncQueueEntry<string, SyncUserAccount>
									   {
										   Entry = userAccount,
										   Operation = SyncQueueOperation.Update
									   };
							_syncUserHealth.ReportWarning(string.Format("Unable to upsert entry in AldaNex API due to an API error, will try again later - {0}.", statusCodes), userAccount);
						}
						else
						{
							_logger.Error(string.Format("Unable to upsert {0} in AldaNex API due to a non-recoverable API error - {1}.\r\n{2}", userAccount, statusCodes, wapiEx1));
							_syncUserHealth.ReportError("Unable to upsert entry in AldaNex API due to a non-recoverable API error.", userAccount);
						}
					}
					catch (ArgumentNullException anEx1)
					{
						_logger.Error(string.Format("Unable to upsert {0} in AldaNex API due to an unexpected null argument error.\r\n{1}", userAccount, anEx1));
						_syncUserHealth.ReportError(anEx1.Message, userAccount);
					}
					catch (Exception eEx1)
					{
						_logger.Error(string.Format("Unable to upsert {0} in AldaNex API due to a non-recoverable and unexpected error.\r\n{1}", userAccount, eEx1));
						_syncUserHealth.ReportError("Unable to upsert entry in AldaNex API due to a non-recoverable and unexpected error.", userAccount);
					}
				}
				else
				{
					// Successfully processed as nothing needs to be done (no need to retry this item)
					return true;
				}
			}
			else
			{
				return TryProcessCreateEntry(queueEntry, out retryEntry);
			}

			return false;
		}

		/// <summary>
		/// Deletes the user in the API by ExternalId, passing the account's Reason as text, and
		/// removes it from the repository cache only after the call returns. Only WebApiException
		/// gets retry handling; any other exception is reported as an error and returns false with
		/// no retry entry.
		/// </summary>
		protected virtual bool TryProcessDeleteEntry(SyncQueueEntry<string, SyncUserAccount> queueEntry, out SyncQueueEntry<string, SyncUserAccount> retryEntry)
		{
			retryEntry = null;
			var userAccount = queueEntry.Entry;

			try
			{
				var sw = Stopwatch.StartNew();
				_userService.DeleteUser(userAccount.ExternalId, userAccount.Reason.ToString());
				_logger.InfoFormat("### API User Deleted in {0} => {1}", sw.Elapsed, userAccount);
				queueEntry.Entry.UserRepositor.Remove(userAccount.ExternalId);
				return true;
			}
			catch (WebApiException wapiEx1)
			{
				if (_forest.ReloadConfigIfBadRequestException(wapiEx1))
				{
					return false;
				}

				var statusCodes = ConnectorUserService.GetStatusCodesForLogging(wapiEx1);
				if (ConnectorUserService.ShouldRetry(wapiEx1))
				{
					_logger.Warn(string.Format("Unable to delete User {0} in AldaNex API due to an API error, will try again later - {1}.\r\n{2}", userAccount, statusCodes, wapiEx1));
					retryEntry = queueEntry;
					_syncUserHealth.ReportWarning(string.Format("Unable to delete entry in AldaNex API due to an API error, will try again later - {0}.", statusCodes), userAccount);
				}
				else
				{
					_logger.Error(string.Format("Unable to delete User {0} in AldaNex API due to a non-recoverable API error - {1}.\r\n{2}", userAccount, statusCodes, wapiEx1));
					_syncUserHealth.ReportError("Unable to delete entry in AldaNex API due to a non-recoverable API error.", userAccount);
				}
			}
			catch (Exception eEx1)
			{
				_logger.Error(string.Format("Unable to delete User {0} in AldaNex API due to a non-recoverable and unexpected error.\r\n{1}", userAccount, eEx1));
				_syncUserHealth.ReportError("Unable to delete entry in AldaNex API due to a non-recoverable and unexpected error.", userAccount);
			}

			return false;
		}

		/// <summary>
		/// Submits a user that has left the synced scope as a delete candidate instead of deleting
		/// it outright. The account must carry a DistinguishedName, or the entry is reported and
		/// dropped with false. When DeleteCandidate returns false the cached entry is removed; when
		/// it returns true the cache is kept. In both cases the method returns true if no exception
		/// was raised.
		/// </summary>
		protected virtual bool TryProcessOutOfScopeDeleteEntry(SyncQueueEntry<string, SyncUserAccount> queueEntry, out SyncQueueEntry<string, SyncUserAccount> retryEntry)
		{
			retryEntry = null;
			var userAccount = queueEntry.Entry;

			if (userAccount.Account == null || string.IsNullOrEmpty(userAccount.Account.DistinguishedName))
			{
				_logger.WarnFormat("Unable to process {0} because the user must have a valid distinguishedName", queueEntry);
				_syncUserHealth.ReportWarning("Unable to process entry because the user must have a valid distinguishedName", userAccount);
			}
			else
			{
				try
				{
					var sw = Stopwatch.StartNew();

					if (_userService.DeleteCandidate(userAccount, queueEntry.Context, userAccount.Reason.ToString()) == false)
					{
						queueEntry.Entry.UserRepositor.Remove(userAccount.ExternalId);
					}

					_logger.InfoFormat("### API User Delete Candidate (OutOfScope) completed in {0} => {1}", sw.Elapsed, userAccount);
					return true;
				}
				catch (WebApiException wapiEx1)
				{
					if (_forest.ReloadConfigIfBadRequestException(wapiEx1))
					{
						return false;
					}

					var statusCodes = ConnectorUserService.GetStatusCodesForLogging(wapiEx1);
					if (ConnectorUserService.ShouldRetry(wapiEx1))
					{
						_logger.Warn(string.Format("Unable to submit out-of-scope {0} as delete candidate to AldaNex API due to an API error, will try again later - {1}.\r\n{2}", userAccount, statusCodes, wapiEx1));
						retryEntry = queueEntry;
						_syncUserHealth.ReportWarning(string.Format("Unable to submit out-of-scope as delete candidate to AldaNex API due to an API error, will try again later - {0}.", statusCodes), userAccount);
					}
					else
					{
						_logger.Error(string.Format("Unable to submit out-of-scope {0} as delete candidate to AldaNex API due to a non-recoverable API error - {1}.\r\n{2}", userAccount, statusCodes, wapiEx1));
						_syncUserHealth.ReportError("Unable to submit out-of-scope user as delete candidate to AldaNex API due to a non-recoverable API error.", userAccount);
					}
				}
				catch (Exception eEx1)
				{
					_logger.Error(string.Format("Unable to submit out-of-scope {0} as delete candidate to AldaNex API due to a non-recoverable and unexpected error.\r\n{1}", userAccount, eEx1));
					_syncUserHealth.ReportError("Unable to submit out-of-scope user as delete candidate to AldaNex API due to a non-recoverable and unexpected error.", userAccount);
				}
			}

			return false;
		}

		/// <summary>
		/// Handles a previously synced user that the directory no longer returns. It logs a warning
		/// on every call, then deletes the user through DeleteUser and drops it from the cache on
		/// success, with the same error handling as TryProcessDeleteEntry. Unlike the other
		/// TryProcess methods it is public and not virtual.
		/// </summary>
		public bool TryProcessMissingDeleteEntry(SyncQueueEntry<string, SyncUserAccount> queueEntry, out SyncQueueEntry<string, SyncUserAccount> retryEntry)
		{
			retryEntry = null;
			var userAccount = queueEntry.Entry;

			try
			{
				_logger.WarnFormat("User account with objectGUID [{0}] was previously synced with AldaNex but was not found in the Active Directory as either a valid or deleted user.  This may occur if the service account configured for the Active Directory Connector no longer has permission to access the user or the connector was offline for a an extended period of time and the Active Directory tombstone lifetime has exceeded (Garbage Collection).", userAccount.ExternalId);

				var sw = Stopwatch.StartNew();
				_userService.DeleteUser(userAccount.ExternalId, userAccount.Reason.ToString());
				_logger.InfoFormat("### API User Deleted (Missing) in {0} => {1}", sw.Elapsed, userAccount);
				queueEntry.Entry.UserRepositor.Remove(userAccount.ExternalId);
				return true;
			}
			catch (WebApiException wapiEx1)
			{
				if (_forest.ReloadConfigIfBadRequestException(wapiEx1))
				{
					return false;
				}

				var statusCodes = ConnectorUserService.GetStatusCodesForLogging(wapiEx1);
				if (ConnectorUserService.ShouldRetry(wapiEx1))
				{
					_logger.Warn(string.Format("Unable to delete missing/orphaned User {0} to AldaNex API due to an API error, will try again later - {1}.\r\n{2}", userAccount, statusCodes, wapiEx1));
					retryEntry = queueEntry;
					_syncUserHealth.ReportWarning(string.Format("Unable to submit missing/orphaned as delete candidate to AldaNex API due to an API error, will try again later - {0}.", statusCodes), userAccount);
				}
				else
				{
					_logger.Error(string.Format("Unable to delete missing/orphaned User {0} to AldaNex API due to an API error - {1}.\r\n{2}", userAccount, statusCodes, wapiEx1));
					_syncUserHealth.ReportError("Unable to submit missing/orphaned user as delete candidate to AldaNex API due to an API error.", userAccount);
				}
			}
			catch (Exception eEx1)
			{
				_logger.Error(string.Format("Unable to delete missing/orphaned User {0} to AldaNex API due to a non-recoverable and unexpected error.\r\n{1}", userAccount, eEx1));
				_syncUserHealth.ReportError("Unable to submit missing/orphaned user as delete candidate to AldaNex API due to a non-recoverable and unexpected error.", userAccount);
			}

			return false;
		}

		/// <summary>
		/// Replaces the service used by later calls; unlike the constructor argument, it is not
		/// checked for null.
		/// </summary>
		public void SetUserService(IConnectorUserService newUserService)
		{
			_userService = newUserService;
		}

		/// <summary>
		/// Later calls read their UserSync and Connector settings from this configuration; it is
		/// not checked for null.
		/// </summary>
		public void SetConfiguration(Configuration configuration)
		{
			_config = configuration;
		}

		/// <summary>
		/// Processes a list of entries as one API batch. A new GUID serves as the correlation id in
		/// every log line and is passed to SendBatch. Items are filtered and checked out by
		/// PreProcessQueueItems, sent only if any remain, and reconciled by PostProcessQueueItems,
		/// and the finally block releases every checkout whatever happened.
		/// </summary>
		public void ProcessQueueEntry(List<SyncQueueEntry<string, SyncUserAccount>> queueItems)
		{
			List<SyncQueueEntry<string, SyncUserAccount>> preProcessedQueueItems = null;
			string correlationId;
			Guid guid = Guid.NewGuid();
			correlationId = guid.ToString();

			_logger.InfoFormat("{0} => Batch processing initiated", correlationId);

			try
			{
				preProcessedQueueItems = PreProcessQueueItems(queueItems, correlationId);

				if (preProcessedQueueItems.Any())
				{					
					var batchResponse = ProcessBatch(preProcessedQueueItems, correlationId);
					PostProcessQueueItems(preProcessedQueueItems, batchResponse, correlationId);
				}

				// Reached only when nothing threw. The counter grows by the full input count,
				// including items filtered out before sending.
				Interlocked.Add(ref numberOfProcessedEntries, queueItems.Count);
				_logger.InfoFormat("{2} => Processed [{0}] user entries -->  {1} remaining in the queue", queueItems.Count, _userQueue.Count(), correlationId);
				return;
			}
			catch (WebApiException wapiEx1)
			{
				// As in the single-entry path, a configuration reload ends the call without
				// re-enqueueing, and the finally block still releases the checkouts.
				if (_forest.ReloadConfigIfBadRequestException(wapiEx1))
				{
					return;
				}

				var statusCodes = ConnectorUserService.GetStatusCodesForLogging(wapiEx1);
				if (ConnectorUserService.ShouldRetry(wapiEx1))
				{
					var reason = string.Format("Unable to submit batch to AldaNex API due to an API error [{0}], will try again later.", statusCodes);
					_logger.Warn(string.Format("{0} => {1}\r\n{2}", correlationId, reason, wapiEx1));
					_syncUserHealth.ReportWarning(reason);

					// preProcessedQueueItems is null when PreProcessQueueItems itself threw, and
					// that method has then released its own checkouts, so nothing is re-enqueued.
					// Otherwise every checked-out item goes back with a 5 second delay and one
					// more retry, with no MaxRetryCount or duplicate check here. Items already
					// written to the cache by PostProcessQueueItems are resent as well.
					if (preProcessedQueueItems != null)
					{
						foreach (var preProcessedQueueItem in preProcessedQueueItems)
						{
							preProcessedQueueItem.ProcessAfter = DateTime.Now.AddSeconds(TOO_SOON_PROCESSED_QUEUE_ITEM_DELAY_IN_SECOND);
							preProcessedQueueItem.Retries++;
							_userQueue.Enqueue(preProcessedQueueItem);
						}
					}
				}
				else
				{
					// A non-retryable API failure drops the whole batch after a single error
					// report.
					var reason = string.Format("Unable to submit batch to AldaNex API due to an API error [{0}].", statusCodes);
					_logger.Error(string.Format("{0} => {1}\r\n{2}", correlationId, reason, wapiEx1));
					_syncUserHealth.ReportError(reason);
				}
			}
			catch (Exception eEx1)
			{
				// Any other exception also drops the batch, including one raised by
				// PostProcessQueueItems after some cache updates were made.
				var reason = "Unable to submit batch to AldaNex API due to a non-recoverable and unexpected error.";
				_logger.Error(string.Format("{0} => {1}\r\n{2}", correlationId, reason, eEx1));
				_syncUserHealth.ReportError(reason);
			}
			finally
			{
				// Releasing by Identifier lets later batches check these users out again. Items
				// postponed in PreProcessQueueItems were never added to this list, so the checkout
				// held by the other batch is left alone.
				if (preProcessedQueueItems != null && preProcessedQueueItems.Any())
				{
					lock (processingUsers)
					{
						foreach (var queueItem in preProcessedQueueItems)
						{
							if (processingUsers.ContainsKey(queueItem.Identifier)) { processingUsers.Remove(queueItem.Identifier); }
						}
					}
				}
			}
		}

		/// <summary>
		/// Applies each BatchRecord to the local cache, matching queue items to records by
		/// ExternalId. Successful creates and updates store a new DigestUserAccount, successful
		/// deletes remove the cache entry, and failures are logged and reported per user.
		/// numberProcessed counts only successes and is reported against the full list size, which
		/// includes items that had no matching record.
		/// </summary>
		private void PostProcessQueueItems(List<SyncQueueEntry<string, SyncUserAccount>> queueItems, BatchRecord[] batchResponse, string correlationId)
		{
			var numberProcessed = 0;

			foreach (var queueItem in queueItems)
			{
				// SingleOrDefault throws InvalidOperationException if the response holds two
				// records with this ExternalId, which ends the whole reconciliation in the
				// caller's catch.
				var batchItemResult = batchResponse.SingleOrDefault(response => response.ExternalId == queueItem.Entry.ExternalId);

				if (batchItemResult == null)
				{
					_logger.ErrorFormat("{1} => There is no matching external id for user: {0}", queueItem.Entry, correlationId);
					_syncUserHealth.ReportError("There is no matching external id for user.", queueItem.Entry);
					// An item without a record is reported and skipped, leaving its cache entry
					// unchanged.
					continue;
				}

				switch (queueItem.Operation)
				{					
					case SyncQueueOperation.Create:
						if (batchItemResult.Result == BatchRecordResult.Ok)
						{
							queueItem.Entry.UserRepositor.Upsert(new DigestUserAccount(queueItem.Entry));
							_logger.DebugFormat("User created: {0}", queueItem.Entry);
							numberProcessed++;
						}
						else
						{
							_logger.ErrorFormat("{3} => User failed to create: {0} with result: {1}-{2}", queueItem.Entry, batchItemResult.Result, batchItemResult.ErrorMessage, correlationId);
							_syncUserHealth.ReportError(string.Format("User failed to create with result: {0}-{1}", batchItemResult.Result, batchItemResult.ErrorMessage), queueItem.Entry);
						}
						break;
						
					case SyncQueueOperation.Delete:
						if (batchItemResult.Result == BatchRecordResult.Ok)
						{
							queueItem.Entry.UserRepositor.Remove(queueItem.Entry.ExternalId);
							_logger.DebugFormat("{1} => User deleted: {0}", queueItem.Entry, correlationId);
							
							numberProcessed++;
						}
						else
						{
							_logger.ErrorFormat("{3} => User failed to delete: {0} with result: {1}-{2}", queueItem.Entry, batchItemResult.Result, batchItemResult.ErrorMessage, correlationId);
							_syncUserHealth.ReportError(string.Format("User failed to delete with result: {0}-{1}", batchItemResult.Result, batchItemResult.ErrorMessage), queueItem.Entry);
						}

						break;
					case SyncQueueOperation.InvalidDnDelete:
					case SyncQueueOperation.InvalidOuDelete:
					case SyncQueueOperation.MissingDelete:
						// For these removal kinds Gone is handled the same as Ok; any other result
						// is neither logged nor reported.
						if (batchItemResult.Result == BatchRecordResult.Gone || batchItemResult.Result == BatchRecordResult.Ok)
						{
							queueItem.Entry.UserRepositor.Remove(queueItem.Entry.ExternalId);
							_logger.DebugFormat("{1} => User deleted: {0}", queueItem.Entry, correlationId);
							numberProcessed++;
						}
						break;
					case SyncQueueOperation.Update:
						//We want to do the same thing to update as we do upsert.
						//fall through is intentional
					case SyncQueueOperation.Upsert:
						if (batchItemResult.Result == BatchRecordResult.Ok)
						{
							queueItem.Entry.UserRepositor.Upsert(new DigestUserAccount(queueItem.Entry));
							_logger.InfoFormat("{1} => User updated => {0}", queueItem.Entry, correlationId);
							numberProcessed++;
						}
						else
						{
							_logger.ErrorFormat("{3} => User failed to update: {0} with result: {1}-{2}", queueItem.Entry, batchItemResult.Result, batchItemResult.ErrorMessage, correlationId);
							_syncUserHealth.ReportError(string.Format("User failed to update with result: {0}-{1}", batchItemResult.Result, batchItemResult.ErrorMessage), queueItem.Entry);
						}
						break;
				}
			}
			// Example: 10 items with 7 successes, 2 failed results and 1 missing record report 7
			// against 10.
			_syncUserHealth.IncrementSyncCounters(numberProcessed, queueItems.Count);
		}

		/// <summary>
		/// Turns each item into JSON with ToJson, using its operation, its context and the UserSync
		/// and Connector settings. It logs the item list under the correlation id and sends the
		/// array in one SendBatch call. The returned records are later matched to items by
		/// ExternalId, not by position.
		/// </summary>
		private BatchRecord[] ProcessBatch(List<SyncQueueEntry<string, SyncUserAccount>> queueItems, string correlationId)
		{
			var batchItems = new JArray();
			var itemsToProcess = new StringBuilder();

			foreach (var item in queueItems)
			{
				itemsToProcess.AppendFormat("\t{0}\r\n", item);
				batchItems.Add(item.Entry.ToJson(item.Operation, item.Context, _config.UserSync, _config.Connector));
			}

			_logger.DebugFormat("{0} => [{1}] items in user batch => \r\n{2}End", correlationId, queueItems.Count, itemsToProcess.ToString());

			return _userService.SendBatch(batchItems, correlationId);
		}

		/// <summary>
		/// Chooses which items go into the batch and checks each one out in processingUsers. Create
		/// and Upsert items get a fresh digest first. Update items are kept only if cached and in
		/// need of sync, and Upsert items are kept if uncached, or cached and in need of sync. All
		/// three removal kinds need a DistinguishedName, MissingDelete included, unlike the
		/// single-entry path. Items left out are neither returned nor re-enqueued.
		/// </summary>
		private List<SyncQueueEntry<string, SyncUserAccount>> PreProcessQueueItems(List<SyncQueueEntry<string, SyncUserAccount>> queueItems, string correlationId)
		{
			var batchQueueItems = new List<SyncQueueEntry<string, SyncUserAccount>>();
			
			try
			{
			foreach (var queueItem in queueItems)
			{
				var shouldProcess = false;

				switch (queueItem.Operation)
				{
					case SyncQueueOperation.Create:
						queueItem.Entry.Digest = queueItem.Entry.CreateDigest(_config.UserSync);
						shouldProcess = true;
						break;
					case SyncQueueOperation.Delete:
						shouldProcess = true;
						break;
					case SyncQueueOperation.InvalidDnDelete:
					case SyncQueueOperation.InvalidOuDelete:
					case SyncQueueOperation.MissingDelete:
						// A removal item without an account or distinguished name is reported as a
						// warning and dropped from the batch.
						if (queueItem.Entry.Account == null || string.IsNullOrEmpty(queueItem.Entry.Account.DistinguishedName))
						{
							_logger.WarnFormat("{1} => User account with objectGUID [{0}] was previously synced with AldaNex but was not found in the directory service as either a valid or deleted user.  This may occur if the service account configured for the Active Directory Connector no longer has permission to access the user or the connector was offline for a an extended period of time and the Active Directory tombstone lifetime has exceeded (Garbage Collection).  Corrective administrative action is required.", queueItem.Entry.ExternalId, correlationId);
							_syncUserHealth.ReportWarning("User account was previously synced with AldaNex but was not found in the directory service as either a valid or deleted user.", queueItem.Entry);
						}
						else
						{
							shouldProcess = true;
						}
						break;
					case SyncQueueOperation.Update:
						if (queueItem.Entry.UserRepositor.Get(queueItem.Entry.ExternalId) != null)
						{
							if (queueItem.Entry.DoesUserNeedToSync(SyncQueueOperation.Update, queueItem.Entry.UserRepositor, _config.UserSync) == true)
							{
								shouldProcess = true;
							}
						}
						else
						{
							// An Update for a user absent from the cache is reported as a warning
							// here, whereas the single-entry path reports it as an error.
							_logger.WarnFormat("{1} => Unable to update {0} because the user does not exist in local AldaNex User Repository Cache (Possible Cache Coherency Issue)", queueItem.Entry, correlationId);
							_syncUserHealth.ReportWarning("Unable to update entry because the user does not exist in local AldaNex User Repository Cache (Possible Cache Coherency Issue).", queueItem.Entry);
						}
						break;
					case SyncQueueOperation.Upsert:
						queueItem.Entry.Digest = queueItem.Entry.CreateDigest(_config.UserSync);

						if (queueItem.Entry.UserRepositor.Get(queueItem.Entry.ExternalId) != null)
						{
							// A cached Upsert user is checked with the Update operation, the same
							// test the Update case uses.
							if (queueItem.Entry.DoesUserNeedToSync(SyncQueueOperation.Update, queueItem.Entry.UserRepositor, _config.UserSync) == true)
							{
								shouldProcess = true;
							}
						}
						else
						{
							shouldProcess = true;
						}
						break;
				}

				if (shouldProcess)
				{
					lock (processingUsers)
					{
						// Hashtable returns null for a missing key, so null means no other batch
						// holds this Identifier.
						if (processingUsers[queueItem.Identifier] == null)
						{
							processingUsers[queueItem.Identifier] = true;
							batchQueueItems.Add(queueItem);
						}
						else
						{
							//Since the user is already checked out we enqueue and move on. We dont want to be waiting here.
							//Also, since we have checked the user out initially, we should be resposible for freeing him up
							_logger.DebugFormat("{1} => The sync of user: {0} is postponed due to it is now being processed.", queueItem, correlationId);

							// A user held by another batch is postponed instead of waited on. Its
							// ProcessAfter moves 5 seconds past its previous value rather than
							// past now, Retries is unchanged, and it is left out of this batch.
							queueItem.ProcessAfter = queueItem.ProcessAfter.AddSeconds(TOO_SOON_PROCESSED_QUEUE_ITEM_DELAY_IN_SECOND);
							_userQueue.Enqueue(queueItem);
						}
					}
				}
			}
			}
			catch
			{
				// Checkouts made so far are released before rethrowing, because the caller never
				// receives this list and its finally block cannot free them.
				lock (processingUsers)
				{
					foreach (var checkedOutItem in batchQueueItems)
					{
						processingUsers.Remove(checkedOutItem.Identifier);
					}
				}
				throw;
			}
			return batchQueueItems;
		}

	}
	
}
