/*
 * Discovers Active Directory forests and domains and reads directory metadata. One path starts at
 * GetDirectoryForestV2, which hands the current forest to the nested LocateAllDomains crawler. The
 * crawler follows domain and trust relationships across forests on thread-pool work items and
 * claims each forest and domain name once. It reads each domain into a DirectoryTree and raises it
 * through onDomainFound, which adds it to DirectoryForest and forwards it to the caller's handler.
 * The other path, built on an injected DirectoryService, answers LDAP queries for domain
 * crossRefs, domain controllers, organizational units and the Users container, and failures are
 * gathered by name and reported through callbacks and the static OnDomainConnectError event rather
 * than thrown.
 */
#region Usings

using DirectoryServiceProtocols = System.DirectoryServices.Protocols;
using log4net;
using AldaNex.Enterprise.Contracts;
using AldaNex.Enterprise.DirectoryServices;
using AldaNex.Enterprise.Extensions;
using AldaNex.Enterprise.Models;
using AldaNex.Enterprise.Utils;

using System;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Text;
using System.Threading;
using System.Diagnostics;
using DirectoryServer = AldaNex.Enterprise.Models.DirectoryServer;

#endregion

namespace AldaNex.Enterprise.Services {
	public partial class ActiveDirectoryDiscoveryService:IDirectoryDiscoveryService {
		#region Events

		/// <summary>
		/// Static, so handlers are shared by every instance; raised from GetClassSchema2 with the
		/// failing property's name as sender and null args.
		/// </summary>
		public static event EventHandler OnAttributeAccessException;

		/// <summary>
		/// Carries attribute counts for the scanned user class; a count stays 0 when its matching
		/// Null flag is true.
		/// </summary>
		public class SchemaScannedEventArgs: EventArgs {
			public int MandatoryCount {get;set;}
			public int OptionalCount { get; set; }
			public bool MandatoryNull { get; set; }
			public bool OptionalNull { get; set; }
		}


		/// <summary>
		/// Static; raised once per completed user-class scan in GetClassSchema2.
		/// </summary>
		public static event EventHandler<SchemaScannedEventArgs> OnUserSchemaScanned;

		public class ConnectToDomainErrordEventArgs : EventArgs {			
			public string DomainName { get; set; }
			public string Error { get; set; }
		}
		

		/// <summary>
		/// Static and raised with a null sender from the crawler's catch blocks; handlers get the
		/// failing domain or forest name and a message tagged with the step that failed.
		/// </summary>
		public static event EventHandler<ConnectToDomainErrordEventArgs> OnDomainConnectError;


		/// <summary>
		/// Args for one discovered domain; onDomainFound fills IsDomainInLocalForest before
		/// forwarding this same instance to the caller.
		/// </summary>
		[Serializable]
		public class DomainDiscovertyEventArgs: EventArgs {
			public DirectoryTree DirectoryTree { get; set; }

			public DomainDiscovertyEventArgs(DirectoryTree directoryTree) {
				DirectoryTree = directoryTree;
			}

			public DomainDiscovertyEventArgs() {			
			}

			public string filenmae { get; set; }
			public bool IsDomainInLocalForest { get; set; }			
		}

		#endregion

		/// <summary>
		/// Replaced by a fresh instance on each GetDirectoryForestV2 call, after the earlier one is
		/// disposed; onDomainFound appends trees to its Trees list.
		/// </summary>
		public DirectoryForest DirectoryForest { get; set; }

		/// <summary>
		/// Caller-facing event; fired from a thread-pool item queued by onDomainFound, not on the
		/// crawler's thread.
		/// </summary>
		public event EventHandler OnDomainFound;

		/// <summary>
		/// Crawler that walks forests, domains and trusts. Its Forest and Domain objects stay in
		/// the claim dictionaries until MemRelease disposes them. It calls its notifier delegates
		/// without null checks, so Notify_UnableToConnect, Notify_Log and Notify_getclasses must be
		/// set before work starts.
		/// </summary>
		private class LocateAllDomains {

			/// <summary>
			/// Private copy of the caller's domain controller list, or null when none was given;
			/// passed to every DirectoryService the crawler opens.
			/// </summary>
			private readonly String[] _dcWhiteList;
			private readonly bool _isFindAllDomainControllersEnabled;
			private readonly bool _useServerDnsName;
			
			public List<DirectorySchemaClass> UserSchemas { get; set; }
			public event EventHandler OnDomainFound;
			public Action<String> Notify_UnableToConnect { get; set; }
			public Action<String> Notify_Log { get; set; }
			/// <summary>
			/// Given a forest and a logger, returns that forest's user class schema;
			/// WorkTheForest_Domains adds the result to UserSchemas.
			/// </summary>
			public Func<Forest, Action<String>, DirectorySchemaClass> Notify_getclasses { get; set; }

			/// <summary>
			/// Decides per name how far to go: a result above 0 allows schema reading and domain
			/// claiming, 0 allows forest traversal only (ShouldAddDomain needs above 0), and below
			/// 0 skips the name.
			/// </summary>
			public Func<String, int> ShouldExploreDomain { get; set; }

			/// <summary>
			/// Rebuilt on each read from claimed domains whose names are not in Failedones, so a
			/// domain claimed and later failed in DomainToDirectoryTree is left out.
			/// </summary>
			public List<Domain> SucsessfullDomains {
				get {
					return _claimedDomains.Where(x => !Failedones.Contains(x.Value.Name)).Select(x => x.Value).ToList();
				}
			}
			/// <summary>
			/// Separate locks so forest claims and domain claims don't block each other.
			/// </summary>
			private Object _SyncOnMe_Forest= new Object();
			private Object _SyncOnMe_Domain= new Object();
			private List<String> _visited = new List<String>();
			/// <summary>
			/// Names that failed at any step; AddFailed and IsFailed lock the list itself, and it
			/// is checked before a domain or forest is worked.
			/// </summary>
			public List<String> Failedones = new List<String>();
			/// <summary>
			/// Keyed by name; an entry means that forest is claimed and must not be worked again.
			/// </summary>
			private Dictionary<String, Forest> _claimedForests = new Dictionary<String, Forest>();
			private Dictionary<String, Domain> _claimedDomains = new Dictionary<String, Domain>();
			/// <summary>
			/// Calls Forest.GetCurrentForest on every read, so each access returns a new Forest
			/// object.
			/// </summary>
			public Forest Current { get {return Forest.GetCurrentForest(); }}

			#region ctor

			/// <summary>
			/// Copies the white list so later changes to the caller's array don't reach connections
			/// opened during a crawl.
			/// </summary>
			public LocateAllDomains(EventHandler onDomainFound, Func<String, int> shouldExploreDomain, String[] dcdWhiteList
					,bool isFindAllDomainControllersEnabled,bool useServerDnsName) {
				OnDomainFound += onDomainFound;
				UserSchemas = new List<DirectorySchemaClass>();
				ShouldExploreDomain = shouldExploreDomain;
				if(dcdWhiteList != null) {
					_dcWhiteList = new String[dcdWhiteList.Length];
					System.Array.Copy(dcdWhiteList, _dcWhiteList, dcdWhiteList.Length);
				}else {
					_dcWhiteList = null;
				}
				_isFindAllDomainControllersEnabled = isFindAllDomainControllersEnabled;
				_useServerDnsName = useServerDnsName;
			}
			#endregion

			/// <summary>
			/// Disposes every claimed Domain and Forest and empties both dictionaries, swallowing
			/// each error so one failed dispose doesn't stop the rest.
			/// </summary>
			internal void MemRelease() {
				if(_claimedDomains != null) {
					try {
						foreach(var o in _claimedDomains) {
							try { o.Value.Dispose(); } catch { }
						}
					} catch { }
					try { _claimedDomains.Clear(); } catch { }
				}
				if(_claimedForests != null) {
					try {
						foreach(var o in _claimedForests) {
							try { o.Value.Dispose(); } catch { }
						}
					}catch { }
					try { _claimedForests.Clear(); } catch { }
				}
			}
            /// <summary>
            /// Resets the crawler for a new run: releases handles, cleans the collected schemas and
            /// forgets failed and claimed names.
            /// </summary>
            internal void Clear() {
				MemRelease();
				
				_claimedDomains.Clear();				
				foreach(var us in UserSchemas) {
					us.Clean();
				}
				UserSchemas.Clear();
				Failedones.Clear();
				_claimedForests.Clear();
				_visited.Clear();
            }

			#region basic work

			/// <summary>
			/// Only the first caller for a forest name gets past ShouldAddForest; it then queues
			/// domain and trust traversal as two work items and blocks until both signal. Recursion
			/// through trusts re-enters here for other forests.
			/// </summary>
			public void WorkTheForest(Forest forest) {
					if(ShouldAddForest(forest.Name, forest)) {					
					   
					try {
						var wait = new List<ManualResetEvent> {
							new ManualResetEvent(false),
							new ManualResetEvent(false)
						};
							var x = ThreadPool.QueueUserWorkItem((object state) => {
								WorkTheForest_Domains(state as Forest);
								wait[0].Set();
							}, forest);

							var y = ThreadPool.QueueUserWorkItem((object state) => {
								WorkTheForest_Relations(state as Forest);
								wait[1].Set();
							}, forest);

							WaitHandle[] waitHandles = wait.ToArray();
							// Wait for both work items to signal  
							WaitHandle.WaitAll(waitHandles);					    
					}catch(Exception e) {
						// Reached when queueing or waiting fails; marking the forest failed makes
						// later checks skip it.
						AddFailed(forest.Name);
						Notify_UnableToConnect($"WorkTheForest: [{forest.Name}] - {e.ToString()}");
						if(OnDomainConnectError != null)
							OnDomainConnectError(null, new ConnectToDomainErrordEventArgs { DomainName = forest.Name, Error = "WorkTheForest: " + e.Message });
					}
				}									
			}

			/// <summary>
			/// Reads the forest's trusts once into a list, then works each target forest not yet
			/// claimed; a target whose ShouldExploreDomain result is negative is only marked
			/// failed.
			/// </summary>
			private void WorkTheForest_Relations(Forest forest) {
				List<TrustRelationshipInformation> trustRelations = null;
					try {
					    trustRelations = ConsoleSpinner.Wrap(() => {
					    return FromTrustRelationshipInformation(forest.GetAllTrustRelationships());
					    }, "Reading domains relationships for forest:"+forest.Name);

					new ThreadPoolEx().Work(trustRelations,
						(TrustRelationshipInformation state) => {


						    _logger.Debug(string.Format(Environment.NewLine + "\t" + "WorkTheForest_Relations----Rel Source: [{0}]" + Environment.NewLine + "\t" + "Rel Target: [{1}]" + Environment.NewLine + "\t" + "Rel Type: [{2}]" + Environment.NewLine + "\t" + "Rel Direction: [{3}]", state.SourceName, state.TargetName, state.TrustType, state.TrustDirection));

							// Targets already recorded in _claimedForests were claimed earlier. Skipping them
							// here avoids connecting to the same forest again, and ShouldAddForest
							// still guards against two threads racing past this check.
							if (!_claimedForests.ContainsKey(state.TargetName)) {
								Forest ff = null;
								try {
									if(ShouldExploreDomain(state.TargetName) >= 0) {
										ff = ConsoleSpinner.Wrap(() => Forest.GetForest(new DirectoryContext(DirectoryContextType.Forest, state.TargetName)), "\tGoing to examine :" + state.TargetName);
										// Recurses; the claim in ShouldAddForest stops loops
										// between forests that trust each other.
										WorkTheForest(ff);
									}else {
										AddFailed(state.TargetName);
									}
								}catch(Exception ee) {
									// The reported name prefers the resolved forest's name and
									// falls back to the trust target when the lookup itself
									// failed.
									var evtArgs = new ConnectToDomainErrordEventArgs { Error = "WorkTheForest_Relations: " + ee.Message };
									if(ff != null) {
										AddFailed(ff.Name); evtArgs.DomainName = ff.Name;
									}else {
										AddFailed(state.TargetName); evtArgs.DomainName = state.TargetName;
									}
									
									Notify_UnableToConnect($"WorkTheForest_Relations-GeForest [{state.TargetName}] - {ee.Message}");
									if(OnDomainConnectError != null)
										OnDomainConnectError(null, evtArgs);
								}finally {
									//force release
									if(ff != null) ff.Dispose();
								}
							}
						}, OnException: null);
				}catch (Exception e) {
					// Marks the whole forest failed when reading its trust list fails.
					if(Failedones != null && forest!= null) {
						AddFailed(forest.Name);
						Notify_UnableToConnect($"WorkTheForest_Relations [{forest.Name}] - {e.Message}");
						if(OnDomainConnectError != null)
							OnDomainConnectError(null, new ConnectToDomainErrordEventArgs { DomainName = forest.Name, Error = "WorkTheForest_Relations_EX:" + e.Message });
					}
				}finally {
					if(trustRelations != null) {
						trustRelations.Clear();
						trustRelations = null;
					}
				}
			}

			/// <summary>
			/// Skips forests already failed. With a result above 0 it first reads the user class
			/// schema; with 0 or more it enumerates the forest's domains and passes each to
			/// WorkTheDomain, which applies its own stricter check.
			/// </summary>
			private void WorkTheForest_Domains(Forest forest) {
				try {
					if(!IsFailed(forest.Name)) {
						var srvScan = ShouldExploreDomain(forest.Name);
						if (srvScan > 0) {							
							ConsoleSpinner.Wrap(()=> {
								// Appends this forest's user schema; GetDirectoryForestV2 later
								// copies UserSchemas into DirectoryForest.
								UserSchemas.Add(Notify_getclasses(forest, Notify_Log));
								return false;
								}, $"Discovering user class schema for forest server {forest.Name}...    [Start]");
						}

						if (srvScan >= 0) {

							var domains = ConsoleSpinner.Wrap(() => forest.Domains, "Reading domains for " + forest.Name);
							new ThreadPoolEx().Work(domains.GetEnumerator(),
						 (Domain state) => {
							 WorkTheDomain(state);
						 });


						}
					} else {
						Notify_Log($"{Environment.NewLine}WorkTheForest_Domains failed ones contain [{ forest.Name }]{Environment.NewLine}");
					}
				}catch(Exception e) {
					AddFailed(forest.Name);
					Notify_UnableToConnect($"WorkTheForest_Domains [{forest.Name}] - {e.Message}");
					if(OnDomainConnectError != null)
						OnDomainConnectError(null, new ConnectToDomainErrordEventArgs { DomainName = forest.Name, Error = "WorkTheForest_Domains_EX:" + e.Message });
				}
			}

			/// <summary>
			/// Claims the domain, reads it into a DirectoryTree, then follows its forest and
			/// external trusts: each target domain's forest is worked and the target domain itself
			/// is worked recursively. Claims and failure marks stop revisits.
			/// </summary>
			public void WorkTheDomain(Domain domain) {
					if(ShouldAddDomain(domain.Name, domain) && !IsFailed(domain.Name)) {
					
					   try {
						DomainToDirectoryTree(domain);						
							var all = ConsoleSpinner.Wrap(() => domain.GetAllTrustRelationships(), "Examing " + domain.Name + "'s Relationships");
							
							if(all != null && all.Count > 0) {
								
								foreach (TrustRelationshipInformation rel in all) {
									_logger.Debug(string.Format(Environment.NewLine + "\t" + "WorkTheDomain---Rel Source: [{0}]" + Environment.NewLine + "\t" + "Rel Target: [{1}]" + Environment.NewLine	 + "\t" + "Rel Type: [{2}]" + Environment.NewLine + "\t" + "Rel Direction: [{3}]", rel.SourceName, rel.TargetName, rel.TrustType, rel.TrustDirection));

									// Only forest and external trusts are followed and other types
									// are logged as skipped; domains inside a forest are reached
									// instead through forest.Domains in WorkTheForest_Domains.
									if (rel.TrustType == TrustType.Forest || rel.TrustType == TrustType.External) {
										if (rel.TrustType != TrustType.ParentChild) {
											Domain d = null;
											try {
												d = ConsoleSpinner.Wrap(()=> Domain.GetDomain(new DirectoryContext(DirectoryContextType.Domain, rel.TargetName)), "Attempting to fetch"+rel.TargetName);
												if (d != null) {
													// The target's forest is worked first, then the
													// domain; when that forest is already claimed,
													// WorkTheForest returns at once.
													using (Forest ff = ConsoleSpinner.Wrap(()=>d.Forest, "Attempting to fetch forst for: " + rel.TargetName)) {
														WorkTheForest(ff);
														WorkTheDomain(d);
													}
												} else {
													if(OnDomainConnectError != null)
														OnDomainConnectError(null, new ConnectToDomainErrordEventArgs { DomainName = rel.TargetName, Error = "Attempt to fetch failed" });
													Notify_UnableToConnect($"Attempt to fetch [{rel.TargetName}] failed. it's null");
												}
											}catch(Exception e) {
												// When the target domain resolved but later work
												// failed, it is marked failed; when the lookup
												// itself failed, nothing is marked and the error is
												// reported against the domain that holds the trust.
												if(d != null) {
													AddFailed(d.Name);
													if(OnDomainConnectError != null)
														OnDomainConnectError(null, new ConnectToDomainErrordEventArgs { DomainName = d.Name, Error = "WorkTheDomain A: " + e.Message });
													Notify_UnableToConnect($"WorkTheDomain A - [{d.Name}] - {e.Message}");
												} else {
													Notify_UnableToConnect($"WorkTheDomain-dmnull domain:[{domain.Name}] - source:[{rel.SourceName}] -- target:[{rel.TargetName}] --  trust:[{rel.TrustType}]  --  direction:[{rel.TrustDirection}]  --> {e.Message}");
													if(OnDomainConnectError != null)
														OnDomainConnectError(null, new ConnectToDomainErrordEventArgs { DomainName = domain.Name, Error = $"WorkTheDomain-dmnull domain:[{domain.Name}] - source:[{rel.SourceName}] -- target:[{rel.TargetName}] --  trust:[{rel.TrustType}]  --  direction:[{rel.TrustDirection}]  --> {e.Message}" });
												}
											}finally {
												//force release
												if(d != null) d.Dispose();
											}
										}
									} else {
										Notify_Log($"{Environment.NewLine}relationship skipped [{rel.SourceName}]->[{rel.TargetName}]{Environment.NewLine}");
									}
								}
							}							
						} catch (Exception t) {
							// Any failure in reading or trust walking marks this domain failed,
							// which also drops it from SucsessfullDomains.
							AddFailed(domain.Name);
							Notify_UnableToConnect($"WorkTheDomain B - [{domain.Name}] - {t.Message} - {t}");
							if(OnDomainConnectError != null)
								OnDomainConnectError(null, new ConnectToDomainErrordEventArgs { DomainName = domain.Name, Error = "WorkTheDomain EX2: " + t.Message });
						}
					}else {
						Notify_Log($"{Environment.NewLine}WorkTheDomain shouldadd FALSE [{domain.Name}]-->[{IsFailed(domain.Name)}]{Environment.NewLine}");
					}
			}
			#endregion

			/// <summary>
			/// Claim under lock: true only for the first caller with a given name whose
			/// ShouldExploreDomain result is above 0, and the Domain is kept for later disposal.
			/// </summary>
			private bool ShouldAddDomain(String location, Domain d) {
				bool ret1 = ShouldExploreDomain(location) > 0;
				if(!ret1) return false;
				lock(_SyncOnMe_Domain) {
					if(_claimedDomains.ContainsKey(location)) {
						return false;
					}else {
						try {
							_claimedDomains.Add(location,d);
							return true;
						}catch {
							return false;
						}
					}
				}
			}

			/// <summary>
			/// Same claim as ShouldAddDomain but for forests, and a result of 0 is accepted.
			/// </summary>
			private bool ShouldAddForest(String location, Forest f) {
				bool ret1 = ShouldExploreDomain(location) >= 0;
				if(!ret1) return false;
				lock(_SyncOnMe_Forest) {
					if(_claimedForests.ContainsKey(location)) {
						return false;
					} else {
						try {
							_claimedForests.Add(location, f);
							return true;
						}catch {
							return false;
						}
					}
				}
			}

			#region private helpers

			/// <summary>
			/// Copies the trust collection into a List so it can be passed to ThreadPoolEx.Work and
			/// cleared afterwards.
			/// </summary>
			private List<TrustRelationshipInformation> FromTrustRelationshipInformation(TrustRelationshipInformationCollection col) {
				var li = new List<TrustRelationshipInformation>();
				foreach(TrustRelationshipInformation t in col) {
					li.Add(t);
				}
				return li;
			}

			private void AddFailed(String name) {
				lock(Failedones) {
					Failedones.Add(name);
				}
			}

			private bool IsFailed(String name) {
				lock(Failedones) {
					return Failedones.Contains(name);
				}
			}

			/// <summary>
			/// Opens a validated DirectoryService connection to check the domain is reachable, then
			/// reads its directory entry into a DirectoryTree and raises OnDomainFound with it.
			/// errCodes records which reads finished so a failure can name the step.
			/// </summary>
			private void DomainToDirectoryTree(Domain domain) {
				DirectoryTree tree = new DirectoryTree();
				// One flag byte per entry in _Steps; a byte set to 1 marks that step as done.
				var errCodes = new byte[4];
				try {
					using(var dir = ConsoleSpinner.Wrap(() => {
						try {
							var dirSvi = new DirectoryService(
								settings: new LdapConnectionConfiguration() {
									DnsDomainName = domain.Name,
									NTDomainName = null,
									Credential = System.Net.CredentialCache.DefaultNetworkCredentials,
									ReferralChasing = DirectoryServiceProtocols.ReferralChasingOptions.Subordinate,
									LocatorFlags = DirectoryServiceProtocols.LocatorFlags.None,
									DomainControllerWhiteList = _dcWhiteList,
									ConnectionTimeout = TimeSpan.FromSeconds(30),
									IsFindAllDomainControllersEnabled = _isFindAllDomainControllersEnabled,
									UseServerDnsName = _useServerDnsName,
									DomainControllerIp = null
								});
							//force early error with wait
							dirSvi.ValidateConnection();
							return dirSvi;
						} catch (Exception e) {
							_logger.Error(e.Message, e);
							throw;
						}
					}, "Atempting to connect to:" + domain.Name+"\t[Start]")) {
					// The default naming context lookup is a further check on the connection; its
					// result isn't kept, and the connection is disposed before the entry reads
					// below.
					dir.GetNamingContextDN(AldaNex.Enterprise.DirectoryServices.NamingContext.Default);
					}

					Notify_Log("Investigate:" + domain.Name+"\t[Start]");
					tree.DnsDomainName = domain.Name;

					using(var domainEntry = domain.GetDirectoryEntry()) {
						errCodes[0] = 0x01;
						try {
							using(var rootDomainEntry = domain.Forest.RootDomain.GetDirectoryEntry()) {
								// Root status comes from comparing the distinguishedName of the
								// forest root domain's entry with this domain's; any error here
								// leaves it false and discovery goes on.
								tree.IsForestRootDomain = rootDomainEntry.Properties["distinguishedName"][0].ToString().Equals(domainEntry.Properties["distinguishedName"][0].ToString());
								errCodes[1] = 0x01;
							}
						}catch(Exception e) {
							_logger.Error("Error Getting RootDomain - Unable to determine if Forest Root Domain", e);
							tree.IsForestRootDomain = false;
						}

						tree.DistinguishedName = domainEntry.Properties["distinguishedName"][0].ToString();
						errCodes[2] = 0x01;
						tree.NTDomainName = domainEntry.Properties["name"][0].ToString();
						errCodes[3] = 0x01;						
					}
					Notify_Log("Investigate:" + domain.Name + "\t[Complete]");
					// Invoked without a null check; the outer constructor always attaches its
					// private onDomainFound here.
					OnDomainFound(null, new DomainDiscovertyEventArgs(tree));
					tree = null;
				} catch {
					AddFailed(domain.Name);
					// The first unset flag picks the message from _Steps; for example errCodes
					// {1,1,0,0} gives index 2, "get distinguished name". With no unset flag
					// IndexOf returns -1 and the last step's text is used.
					var failedStep = Array.IndexOf(errCodes, (byte)0x00);
					Notify_UnableToConnect($"Unable to {_Steps[failedStep >= 0 ? failedStep : _Steps.Length - 1]} for {domain.Name}");
				} finally {

				}
			}
			#endregion

			private static readonly ILog _logger = LogManager.GetLogger(typeof(LocateAllDomains));
		}

		/// <summary>
		/// Messages indexed by the errCodes bytes in DomainToDirectoryTree; both arrays must keep
		/// the same length and order.
		/// </summary>
		private static string[] _Steps = new[] { "set name", "determine root domain", "get distinguished name", "get NTDomainName" };

		/// <summary>
		/// Crawler constructor: the caller's handler goes on the public OnDomainFound event, while
		/// the crawler gets the private onDomainFound, which collects trees and forwards them. Null
		/// notifiers become no-op delegates so the crawler can call them freely. Errors are logged,
		/// not thrown, which can leave the instance partly built. _directory stays unset here, so
		/// the LDAP query methods need the other constructor.
		/// </summary>
		public ActiveDirectoryDiscoveryService(string[] dcWhiteList, bool isFindAllDomainControllersEnabled, bool useServerDnsName, EventHandler onDomainFound
							,Func<String,int> ShouldExploreDomain
							, Action<String> UnableToConnect = null
							, Action<String> notifyLog = null) {
			try {
				OnDomainFound += onDomainFound;							
				_locator = new LocateAllDomains(this.onDomainFound,ShouldExploreDomain, dcWhiteList, isFindAllDomainControllersEnabled, useServerDnsName);												
				_locator.Notify_UnableToConnect = UnableToConnect ?? (s => { });
				_locator.Notify_getclasses = GetClassSchema2;
				_locator.Notify_Log = notifyLog ?? (s => { });
				DirectoryForest = new DirectoryForest {
					Trees = new List<DirectoryTree>(),					
				};
				
			}catch(Exception e) {
				_logger.Error(e);
			}
		}

		/// <summary>
		/// Releases crawler state and the collected trees and schemas, ignoring per-tree clean
		/// errors, then forces a garbage collection.
		/// </summary>
		public void clean() {
			if(_locator != null)
				_locator.Clear();
			_localForestDomains.Clear();
			if(DirectoryForest != null) {
				if(DirectoryForest.Trees != null) {
					foreach(var dirTree in DirectoryForest.Trees) {
					    try {
							dirTree.Clean();
						}catch {}
					}
				DirectoryForest.Trees.Clear();
				}
				if(DirectoryForest.DirectorySchemaClass !=null) {
					foreach(var dsc in DirectoryForest.DirectorySchemaClass) {
						dsc.Clean();
					}
					DirectoryForest.DirectorySchemaClass.Clear();
				}
			}
				GC.Collect();
				

		}

		/// <summary>
		/// Runs one full crawl from the current forest and returns the collected DirectoryForest.
		/// Errors in the crawl are swallowed, so a partial or empty result comes back instead of an
		/// exception, and claimed directory objects are released at the end either way.
		/// </summary>
		public DirectoryForest GetDirectoryForestV2() {
			try {
				// Fresh list each run; onDomainFound adds one handle per discovered domain.
				_onDomainFoundResetEventCollection = new List<WaitHandle>();
				if(DirectoryForest != null) DirectoryForest.Dispose();

			DirectoryForest = new DirectoryForest {
				Trees = new List<DirectoryTree>()				
			};
				_locator.Clear();				
			var st1 = System.Diagnostics.Stopwatch.StartNew();
			// Records the local forest's domain names before the crawl so onDomainFound can flag
			// trees that belong to it.
			foreach(Domain d in _locator.Current.Domains) {
				_localForestDomains.Add(d.Name);
			}
				_locator.WorkTheForest(_locator.Current);
				if(_onDomainFoundResetEventCollection.Count > 0) {
					WaitHandle[] pending;
					lock(_onDomainFoundSync) {
						pending = _onDomainFoundResetEventCollection.ToArray();
					}
					var waitTimer = Stopwatch.StartNew();
					// All handler dispatches share one 30-second budget: if the first takes 20
					// seconds the next gets up to 10, and waiting stops at the first handle that
					// doesn't signal in time.
					foreach(var h in pending) {
						var left = TimeSpan.FromSeconds(30) - waitTimer.Elapsed;
						if(!h.WaitOne(left > TimeSpan.Zero ? left : TimeSpan.Zero)) break;
					}
				}
				
				st1.Stop();

				// Copies the schemas in before MemRelease; MemRelease disposes only the claimed
				// Forest and Domain objects, not UserSchemas.
				DirectoryForest.DirectorySchemaClass.AddRange(_locator.UserSchemas);
				try {
					var sucsessfullDomains = _locator.SucsessfullDomains;
					PrintDebugInfo(_locator.Notify_Log, _locator,st1, sucsessfullDomains);
				}catch(Exception) { }
			}catch{

			}
				// Disposes claimed Domain and Forest objects; the returned DirectoryForest keeps
				// only the DirectoryTree data read from them.
				_locator.MemRelease();
			return DirectoryForest;			
		}

		/// <summary>
		/// Builds one report of failed names, successful domains and elapsed time and passes it to
		/// lg in a single call.
		/// </summary>
		private static void PrintDebugInfo(Action<String> lg, LocateAllDomains locator, Stopwatch stopWatch, List<Domain> goodones) {
			var sb = new StringBuilder();

			sb.AppendLine("-----------------------------------------");
			sb.AppendLine("----------------Failed-------------------");
			foreach(var v in locator.Failedones) {
				sb.AppendLine("\t" + v);
			}
			sb.AppendLine("-----------------------------------------");
				sb.AppendLine("----------------Sucsess------------------");
				foreach(var ff in goodones) {
					sb.AppendLine("\t" + ff.Name);
				}
			sb.AppendLine("-----------------------------------------");
			sb.AppendLine("");
			sb.AppendLine("Forest discovery Type I phase I completed in:" + stopWatch.Elapsed.ToStringX());
			sb.AppendLine("-----------------------------------------");
			sb.AppendLine("-----------------------------------------");
			lg(sb.ToString());
		}

		
		/// <summary>
		/// Reads the forest schema's "user" class into a DirectorySchemaClass: parent class names
		/// plus mandatory and optional attributes, with each property also logged and registered in
		/// SchemaStore. A failure outside the guarded steps returns an empty DirectorySchemaClass.
		/// </summary>
		public DirectorySchemaClass GetClassSchema2(Forest forest, Action<String> lg) {
			// Turns an exception from a property getter into text prefixed with ATT_ERR, so one
			// unreadable field doesn't lose the rest of the description.
			Func<Func<String>, String> withtry = (Func<String> pp) => {
				try {
					return pp();
				}catch (Exception e) {
					return ATT_ERR + e.Message;
				}
			};

			// Builds a tab-separated description of one schema property; the LinkId field shows
			// only whether a link id is present (True or False), not its value.
			Func<Object, String> examinAdProp = (Object p) => {
				if(p == null) return "ActiveDirectorySchemaProperty is null";

				if(p is ActiveDirectorySchemaProperty) {
					var schemaProperty = p as ActiveDirectorySchemaProperty;
					var v = new StringBuilder();
					v.Append("\t" + "Name: " + withtry(() => schemaProperty.Name.ToString()));
					v.Append("\t" + "IsDefunct: " + withtry(() => schemaProperty.IsDefunct.ToString()));
					v.Append("\t" + "LinkId: " + withtry(() => schemaProperty.LinkId.HasValue.ToString()));
					v.Append("\t" + "IsSingleValued: " + withtry(() => schemaProperty.IsSingleValued.ToString()));
					v.Append("\t" + "Syntax: " + withtry(() => schemaProperty.Syntax.ToString()));
					var description = v.ToString();
					// The ATT_ERR prefix in the text is how a getter failure is detected and
					// reported through OnAttributeAccessException.
					if(description.Contains(ATT_ERR) && OnAttributeAccessException != null) {
						OnAttributeAccessException((withtry(() => schemaProperty.Name.ToString())),null);
					}
					return description;
				}
				return p.ToString() + " is not a ActiveDirectorySchemaProperty";
			};

			try {
				var searchclass = "user";
				
				lg(String.Format("Reading schema for [{0}]", forest.Name));
				using(ActiveDirectorySchema schema = forest.Schema) {
					lg(String.Format("finding classes for [{0}] in [{1}]", searchclass, forest.Name));
					
					using(var adClass = schema.FindClass(searchclass)) {
						
						lg(String.Format("Building SchemaClass for [{0}] START", forest.Name));
						var scMod = new DirectorySchemaClass();
						scMod.Name = adClass.Name;
						lg(String.Format("getting PossibleParentClassses for [{0}]->[{1}] START", forest.Name, adClass));
							// Keeps only entries that are ActiveDirectorySchemaClass and stores
							// their names.
							scMod.PossibleParentClassses = adClass.PossibleSuperiors
							.OfType<ActiveDirectorySchemaClass>().ToList().Select(c => c.Name).ToList();
						try {		
							var x = "";
							foreach(var parentClass in scMod.PossibleParentClassses) {
								x += parentClass + ",";
							}
							lg(String.Format("Found PossibleParentClassses for [{0}]->[{1}]->[{2}] ", forest.Name, adClass, x));
						}catch (Exception e) {
							lg(e.ToString());
						}
								GetUnNull(()=>adClass.MandatoryProperties);
						ExamineClassSchemaProperties("Mandatory", adClass.MandatoryProperties, forest, lg, examinAdProp, adClass, scMod);
						ExamineClassSchemaProperties("Optional", adClass.OptionalProperties, forest, lg, examinAdProp, adClass, scMod);

						// A conversion failure is logged and leaves the attribute list null, which
						// the event args below report through MandatoryNull and OptionalNull.
						try { scMod.MandatoryAttributes = adClass.MandatoryProperties.ToModel(); } catch(Exception e) { lg("ManEx:" + e.ToString()); }
						try { scMod.OptionalAttributes = adClass.OptionalProperties.ToModel();  } catch(Exception e) { lg("OptEx:" + e.ToString()); }
						lg(String.Format("Building SchemaClass for [{0}] (Mnull={1}, ONull={2}) END", forest.Name, scMod.MandatoryAttributes == null, scMod.OptionalAttributes == null));
						if(OnUserSchemaScanned != null) {
							if(scMod != null) {
								var sgEvtArg = new SchemaScannedEventArgs {
									MandatoryNull = scMod.MandatoryAttributes == null,
									OptionalNull = scMod.OptionalAttributes == null
								};
								if(!sgEvtArg.MandatoryNull) {
									sgEvtArg.MandatoryCount = scMod.MandatoryAttributes.Count;
								}
								if(!sgEvtArg.OptionalNull) {
									sgEvtArg.OptionalCount = scMod.OptionalAttributes.Count;
								}
								OnUserSchemaScanned(null, sgEvtArg);
							}else {
								OnUserSchemaScanned(null, new SchemaScannedEventArgs { MandatoryNull = true, OptionalNull = true });
							}
						}
						return scMod;	
					}
				}
			}catch(Exception e) {
				lg(e.ToString());
				return new DirectorySchemaClass();
			}finally {
				withtry = null;
				examinAdProp = null;
			}
		}

		/// <summary>
		/// Logs each property of one collection and registers its schema GUID string against its
		/// name in SchemaStore; a failing property is logged and the loop moves on, and a null
		/// collection is logged and skipped.
		/// </summary>
		private static void ExamineClassSchemaProperties(String prefix, ActiveDirectorySchemaPropertyCollection props
			                                       ,Forest forest, Action<String> lg

												   ,Func<Object, String> examinAdProp
												   , ActiveDirectorySchemaClass adClass
												   , DirectorySchemaClass schemaClass) {
			try {
				lg(String.Format("{2}Attributes for [{0}]=>[{1}]", forest.Name, adClass, prefix));

				if(props == null) {
					lg(prefix + " is null!!");
					return;
				} else {
					foreach(var m in props) {
						try {
							SchemaStore.Add((m as ActiveDirectorySchemaProperty).SchemaGuid.ToString(), (m as ActiveDirectorySchemaProperty).Name);
							lg(string.Format("{0} {4}Property - [ [{1}]=>[{2}] [{3}] ]", Environment.NewLine, forest.Name, adClass, examinAdProp(m), prefix));
						}catch(Exception ae) {
							lg(prefix + "Prop:" + ae.ToString());
						}

					}
				}
			}catch(Exception ex) {
				lg(prefix + "Exception:" + ex.ToString());
			}

		}
		
		/// <summary>
		/// Runs the getter, logging any exception through lg when given, and returns defaultVal
		/// when the result is null. With DefaultTOnNull set a null result is returned as is, since
		/// default(T) of a reference type is null.
		/// </summary>
		public static T GetUnNull<T>(Func<T> getDelegate, bool DefaultTOnNull = false, T defaultVal = null, Action<String> lg = null) where T : class {
			T ret = null;
			try {
				ret = getDelegate();
			}catch(Exception ex) {
				if(lg != null) {
					lg(ex.ToString());
				}
			}			
			if(DefaultTOnNull) {
				return ret ?? default(T);
			}
			return (ret == null ) ? defaultVal : ret;			
		}

		#region templates

		/// <summary>
		/// Matches crossRef objects whose systemFlags equal the naming-context and domain flags
		/// combined, written as a decimal string; GetDirectoryForest uses it to list domains.
		/// </summary>
		private static readonly QueryExpression _domainQueryExpression = new QueryExpression(ExpressionOperator.And) {
			QueryComparison.GetEquals("objectCategory", "crossRef"),
			QueryComparison.GetEquals("systemFlags", ((int)(CrossRefSystemFlags.NamingContext | CrossRefSystemFlags.Domain)).ToString("d"))
		};

		/// <summary>
		/// Attributes read from each crossRef in GetDirectoryForest.
		/// </summary>
		private static readonly HashSet<string> _domainQueryAttributes = new HashSet<string> {
			"dnsRoot","nETBIOSName","nCName"
		};

		#endregion

		protected static readonly ILog _logger = LogManager.GetLogger(typeof(ActiveDirectoryDiscoveryService));

		#region Map DirectoryTree from DirectoryService

		/// <summary>
		/// Created only by GetDirectoryForestV2 and guarded by _onDomainFoundSync; holds one handle
		/// per forwarded domain event.
		/// </summary>
		private List<WaitHandle> _onDomainFoundResetEventCollection;
		private readonly Object _onDomainFoundSync = new Object();
		private const String ATT_ERR = "AttrbuteException: ";
		/// <summary>
		/// Set only by the DirectoryService constructor; every LDAP query method below reads it.
		/// </summary>
		private readonly DirectoryService _directory;

		/// <summary>
		/// Handler the crawler raises per domain. Under the lock it adds the tree, marks whether
		/// its DNS name is in the local forest and registers a reset event; it then queues the
		/// caller's OnDomainFound on the thread pool and signals the event when that finishes,
		/// which is what GetDirectoryForestV2 waits on.
		/// </summary>
		private void onDomainFound(object sender, EventArgs e) {
			try {
				if(e is DomainDiscovertyEventArgs) {
					var onDomainFoundManualReset = new ManualResetEvent(false);
					lock(_onDomainFoundSync) {
						DirectoryForest.Trees.Add((e as DomainDiscovertyEventArgs).DirectoryTree);
						(e as DomainDiscovertyEventArgs).IsDomainInLocalForest = _localForestDomains.Contains((e as DomainDiscovertyEventArgs).DirectoryTree.DnsDomainName);
						_onDomainFoundResetEventCollection.Add(onDomainFoundManualReset);
					}

					var x = ThreadPool.QueueUserWorkItem((object s) => {
						try {
							if(OnDomainFound != null && s != null) {
								OnDomainFound(null, s as EventArgs);
							} else if(s != null) {
								_logger.InfoFormat("ondomain found fired after handlers were disposed" + (s as EventArgs).ToString());
							}else {
								_logger.InfoFormat("ondomain found fired after handlers were disposed event args is null");
							}
						} catch(Exception exOn) {
							_logger.Error(exOn);
						} finally {
							s = null;
							// Set in finally so a throwing handler still releases the wait in
							// GetDirectoryForestV2.
							onDomainFoundManualReset.Set();
						}
					}, e);
				}
			} catch(Exception ex) {
				_logger.Error(ex);
			} finally {
				e = null;
			}
		}

		/// <summary>
		/// Filled by GetDirectoryForestV2 from the current forest's domains and emptied by clean.
		/// </summary>
		private List<String> _localForestDomains = new List<String>();
		private LocateAllDomains _locator;

		#endregion


		/// <summary>
		/// Create a new service for querying the schema from the Active Directory Schema.
		/// </summary>
		public ActiveDirectoryDiscoveryService(DirectoryService directory) {
			
			_directory = directory;			
		}

		/// <summary>
		/// Throws when the directory cannot resolve the well-known Users container.
		/// </summary>
		private string GetUserContainerDN() {
			string ret;
			if(_directory.TryGetWellKnownDN(WellKnownGuid.UsersContainer, out ret)) {
				return ret;
			}
			throw new InvalidOperationException("Unable to resolve the Well-Known GUID for the Users Container");
		}

		/// <summary>
		/// Returns the Users container as (GUID, DN), or null when it cannot be resolved.
		/// </summary>
		private KeyValuePair<string, string>? GetUserContainerDNGUID() {
			string dn;
			string guid;
			if(_directory.TryGetWellKnownDN(WellKnownGuid.UsersContainer, out dn, out guid)) {
				return new KeyValuePair<string, string>(guid, dn);
			}
			
			return null;
		}
		
		/// <summary>
		/// Finds the domain controllers hosting a naming context by searching nTDSDSA objects in
		/// the configuration partition whose msDS-HasDomainNCs matches the DN. Each server's DNS
		/// host name is read from the parent of its NTDS settings object, one extra lookup per
		/// server.
		/// </summary>
		private IList<DirectoryServer> GetDirectoryServers(string namingContextDN) {
			if(string.IsNullOrEmpty(namingContextDN)) {
				throw new ArgumentNullException("namingContextDN");
			}

			var serversQuery = new QueryExpression(ExpressionOperator.And) {
				QueryComparison.GetEquals("objectCategory", "nTDSDSA"),
				QueryComparison.GetEquals("msDS-HasDomainNCs", namingContextDN)
			};
			
			var serversResults = _directory.SearchNamingContext(DirectoryServices.NamingContext.Configuration, serversQuery, new [] { "msDS-HasDomainNCs", "options" });
			
			var servers = new List<DirectoryServer>();
			
			foreach(var serverResult in serversResults) {
				var server = new DirectoryServer();
				
				var options = 0;
				// An options value of exactly 1 marks a global catalog and other numbers give
				// false; an unparsable value leaves the default.
				if(Int32.TryParse(serverResult.GetAttributeOrDefault("options").ToFirstOrDefaultString(), out options)) {
					server.IsGlobalCatalog = options == 1;
				}

				/*
				 * Obtained from Active Directory Cookbook CHM
				 * 			"dNSHostName"	string
				 * 				The DNS name of the server.
				 */
				var ntds = new DN(serverResult.DistinguishedName);
				var node = _directory.GetAttributes(ntds.Parent, new [] { "dNSHostName" });
				server.DnsDomainName = node.GetAttributeOrDefault("dNSHostName").ToFirstOrDefaultString();
				
				servers.Add(server);
			}

			return servers;
		}
		/// <summary>
		/// Reads a schema class from the forest of the computer's own domain, unlike
		/// GetClassSchema2, which takes the forest as an argument; errors reach the caller.
		/// </summary>
		public DirectorySchemaClass GetClassSchema(string className) {						
			using(var d = Domain.GetComputerDomain()) {
				using(var f = d.Forest) {
					using(var s = f.Schema) {
						using(var c = s.FindClass(className)) {
							return new DirectorySchemaClass {
								Name = c.Name,
								PossibleParentClassses = c.PossibleSuperiors.OfType<ActiveDirectorySchemaClass>().ToList().Select(d1=>d1.Name).ToList(),
								MandatoryAttributes = c.MandatoryProperties.ToModel(),
								OptionalAttributes = c.OptionalProperties.ToModel()
							};
						}
					}
				}
			}
		}

		/// <summary>
		/// Lazy sequence of (GUID, DN) batches: first the default naming context with an empty key,
		/// then the Users container when it resolves, then one batch per page of organizational
		/// units. Entries without an objectGUID are dropped, and only the first GUID of each entry
		/// is used.
		/// </summary>
		public IEnumerable<ICollection<KeyValuePair<string, string>>> GetUserContainerPaths() {
			var defaultNamingContextDn = _directory.GetNamingContextDN(DirectoryServices.NamingContext.Default);
			
			var pageResults = _directory.LazyPageSearch(defaultNamingContextDn, 
				ldapFilter: QueryComparison.GetCategory("organizationalUnit"), 

				scope: System.DirectoryServices.Protocols.SearchScope.Subtree,
				attributes: new [] { "distinguishedName", "objectGUID", "objectSid" },
				sizeLimit: 1000000);

			yield return new List<KeyValuePair<string, string>> {
				new KeyValuePair<string, string>("", defaultNamingContextDn)
			};
			
			var kvp = GetUserContainerDNGUID();

			if(kvp.HasValue) {
				yield return new List<KeyValuePair<string, string>> {
				   kvp.Value
				};
			}

			foreach(var pr in pageResults) {
				
					// Debug logging of each entry is wrapped so a logging failure never stops
					// paging.
					try {
						if(_logger.IsDebugEnabled) {
							pr.Each(entry => {
								var x = "[";
								try { x += entry.GetAttributeOrDefault("objectGUID").ToGuidArray().First().ToString(); } catch(Exception e1) { _logger.Debug("Error getting Object Guid Array"); _logger.Debug(e1); x += "Error"; }
								x += "] => [";
								try {
									x += entry.DistinguishedName;
								}catch(Exception e1) {
									_logger.Debug("Error getting DN");
									_logger.Debug(e1);
									x += "Error";
								}
								x += "]";
								_logger.Debug("OU Discovery Page Entry: " + x);
							});
						}
					}catch(Exception ex) {
						if(_logger.IsDebugEnabled) {
							_logger.Debug("Error during logging of OU's Pages");
							_logger.Debug(ex);
						}
					}

					yield return pr.Where(r => r.GetAttributeOrDefault("objectGUID").ToGuidArray().Any())
						.Select(r => new KeyValuePair<string, string>(r.GetAttributeOrDefault("objectGUID").ToGuidArray().First().ToString(), r.DistinguishedName)).ToList();
				
			}
		}

		/// <summary>
		/// Builds a DirectoryForest from the configuration partition: one DirectoryTree per domain
		/// crossRef, its domain controllers stamped with the tree's DNS name. The tree whose DN
		/// matches the root naming context, compared ignoring case, supplies the forest's DNS name
		/// and DN; when none matches, those fields stay unset.
		/// </summary>
		public DirectoryForest GetDirectoryForest() {
			var forestRootDN = _directory.GetNamingContextDN(AldaNex.Enterprise.DirectoryServices.NamingContext.Root);
			
			var forest = new DirectoryForest{
				Trees = new List<DirectoryTree>()
			};
			
			var trees = _directory.SearchNamingContext(DirectoryServices.NamingContext.Configuration, _domainQueryExpression, _domainQueryAttributes);
			
			foreach(var tree in trees) {
				var directoryTree = new DirectoryTree();
				
				/*
				 * Obtained from Active Directory Cookbook CHM
				 * "DistinguishedName"	object
				 * 		The LDAP string representation of the distinguishedName attribute value. Type 
				 * 		used by the System.DirectoryServices namespace is string.
				 * "nCName"	object
				 * 		Distinguished name of the root object of the partition (domain) with which the 
				 * 		cross-reference object is associated. Type used by the System.DirectoryServices 
				 * 		namespace is string.
				 */
				directoryTree.DistinguishedName = tree.GetAttributeOrDefault("nCName").ToStringArray().FirstOrDefault();
				
				/*
				 * Obtained from Active Directory Cookbook CHM
				 * "DnsRoot"	object
				 * 		The DNS name of the DNS root of the domain (this tree). Type used by the System.
				 * 		DirectoryServices namespace is string.
				 */
				directoryTree.DnsDomainName = tree.GetAttributeOrDefault("dnsRoot").ToStringArray().FirstOrDefault();
				
				/*
				 * Obtained from Active Directory Cookbook CHM
				 * "name"	string
				 * 		If the crossRef represents a domain (that is, if systemFlags has the F
				 * 		LAG_CR_NTDS_DOMAIN bit set), this is the NetBIOS name of the domain.
				 */
				directoryTree.NTDomainName = tree.GetAttributeOrDefault("nETBIOSName").ToStringArray().FirstOrDefault();
				
				directoryTree.Servers = GetDirectoryServers(directoryTree.DistinguishedName);
				directoryTree.Servers.Each(dc => dc.TreeDnsDomainName = directoryTree.DnsDomainName);
								
				forest.Trees.Add(directoryTree);
			}
			
			// Root
			var forestRootTree = forest.Trees.Where(t => t.DistinguishedName.Equals(forestRootDN, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
			if(forestRootTree != null) {
				forest.DnsDomainName = forestRootTree.DnsDomainName;			
				forest.DistinguishedName = forestRootTree.DistinguishedName;
				forest.Trees.Each(t => t.ForestDnsDomainName = forestRootTree.DnsDomainName);
			}
			
			return forest;
		}
	}

}
