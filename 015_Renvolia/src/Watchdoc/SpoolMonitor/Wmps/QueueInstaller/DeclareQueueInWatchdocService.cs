/*
 * Declares, modifies and deletes print queues on a Watchdoc server, and can also push a Wes to the
 * printing device. CreateQueue logs in to Crystal with the maintenance password, fetches an XML
 * queue template, fills in nodes from its arguments and creates the queue. It then pings the
 * monitoring address with growing delays before asking the Wes deployment service to install.
 * LightModifyQueue edits an existing queue's config node for each flagged field, uninstalls any
 * previous Wes before installing the new one, then saves the configuration and reboots the queue.
 * DeleteQueue disables, removes and deletes a queue under a lock, then clears its proxy entry. The
 * create and modify methods return the queue id with log lines, where progress entries are JSON
 * prefixed with "Progress:".
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Threading;
using System.Xml;
using System.Linq;
using Renvolia.Diagnostics;
using Renvolia.Tools;
using Renvolia.Configuration;
using Renvolia.Printing;
using Renvolia.Serialization.Json;
using Renvolia.Threading.Tasks;
using Renvolia.Watchdoc;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Printing;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Ticketing;
using Renvolia.Watchdoc.SpoolMonitor.Crystal;
using Renvolia.Monitoring;
using System.Net.NetworkInformation;
using Renvolia.Watchdoc.Tags;
using Renvolia.Networking.Snmp;
using Renvolia.Watchdoc.SpoolMonitor.WES;
using Renvolia.WES;
using System.Threading.Tasks;
using System.Diagnostics;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps.QueueInstaller
{
	/// <summary>
	/// Works against the single WatchdocContext given at construction. Each public operation runs
	/// independently and keeps no state between calls beyond that context and the namespace
	/// manager.
	/// </summary>
	public class DeclareQueueInWatchdocService
	{
		#region private constants

		/// <summary>
		/// Bound to the "awd" prefix in the constructor. The XPath queries in CreateQueue use that
		/// prefix to reach the template's crystal, config, device and job-pool elements.
		/// </summary>
		private const string NAMESPACE = "http://www.renvolia.com/XML/Watchdoc/1.1";

		#endregion

		#region private members

		/// <summary>
		/// Static log sink shared by all instances. Each call on it is guarded by an IsWarning,
		/// IsInfo or IsAudit check, so a message is only formatted when that level is active.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("PnP", "DeclareQueueInWatchdocService");

		#endregion

		#region constructors 

		/// <summary>
		/// Creates a new instance of the DeclareQueueInWatchdocService.
		/// </summary>
		/// <param name="watchdoc"></param>
		public DeclareQueueInWatchdocService(WatchdocContext watchdoc)
		{
			Watchdoc = watchdoc;
			// Without this manager, SelectSingleNode and SelectNodes with "awd:"-prefixed paths
			// could not resolve the prefix and would throw.
			var ns = new XmlNamespaceManager(new NameTable());
			ns.AddNamespace("awd", NAMESPACE);
			NS = ns;
		}

		#endregion

		#region public properties 

		/// <summary>
		/// Used by every XPath selection in CreateQueue, both on the queue template and on the
		/// cluster configuration document.
		/// </summary>
		public XmlNamespaceManager NS { get; }
		public WatchdocContext Watchdoc { get; }

		#endregion

		/// <summary>
		/// The flags in lightQueueModification choose which fields change, and
		/// lightQueueModificationValues supplies their new values. isVirtual limits the fields that
		/// apply. monitoring is the address pinged before a Wes push. Returns (null, logs) when the
		/// queue is missing; otherwise returns forcedId with every step's log line.
		/// </summary>
		public async Task<(string queueId, List<string> logs)> LightModifyQueue(string forcedId, LightQueueModification lightQueueModification, LightQueueModificationValues lightQueueModificationValues, bool isVirtual, string lprName, string monitoring, InstanceType? wesInstanceType, bool wesNeedsConfig, bool disableWesPush)
		{
			// The summary is built before any edit is made, and it is reported in the final
			// ApplyConfig progress entry.
			var log = lightQueueModification.ToLog(lightQueueModificationValues);
			var logs = new List<string>();

			// Each progress record is serialized to JSON behind a "Progress:" prefix. A reader of
			// the list can then tell progress entries apart from plain log lines.
			void Progress(ProgressDetailsKvp progressDetails) => logs.Add($"Progress:{JsonObject.FromObject(progressDetails).ToJson()}");

			// This entry is added before the queue lookup. When the queue is missing, the returned
			// log therefore holds this entry followed by the not-found line.
			Progress(new ProgressDetailsKvp { Key = "DeclareQueueInWatchdoc", Advancement = ItemProgress.Success, Value = forcedId, Reason = Watchdoc.ServerId });

			// A null result ends the method at once, and nothing is edited, saved or rebooted.
			var modifiedQueue = Watchdoc.GetQueue(forcedId, false);
			if (modifiedQueue == null)
			{
				logs.Add("Could not modify queue (ID:'" + forcedId + "') because it was not found on server '" + Watchdoc.ServerId + "'");
				return (null, logs);
			}
			// All later edits change this config node in memory only. They are persisted by the
			// Config.Save call near the end.
			var nodeQueue = modifiedQueue.ConfigNode;

			if (lightQueueModification.Group)
			{
				// An unknown group only adds a warning line, and the other flagged modifications
				// still run.
				var group = Watchdoc.GetGroup(lightQueueModificationValues.Group, false);
				if (group == null)
				{
					logs.Add("WARNING: Could not find group '" + lightQueueModificationValues.Group + "'. Group modification aborted.");
				}
				else
				{
					// The group's Id is stored, not the name that was passed in and used for the
					// lookup.
					nodeQueue.SetString("queue-group", group.Id);
					logs.Add("Modified group to " + lightQueueModificationValues.Group + ": queue-group = '" + group.Id + "'");
				}
			}

			if (lightQueueModification.Tags)
			{
				// The existing tags node is removed first, so a null or empty tag array leaves the
				// queue with no tags. A non-empty array is combined into one tag string before
				// being written.
				nodeQueue.RemoveNode("tags");
				if (lightQueueModificationValues.Tags != null && lightQueueModificationValues.Tags.Length > 0)
				{
					var tags = TagEvaluator.CombineTags(lightQueueModificationValues.Tags);
					nodeQueue.SetString("tags/tag", tags);
					logs.Add("tags/tag = '" + tags + "'");
				}
				else
				{
					logs.Add("Removed tags/tag");
				}
			}

			if (lightQueueModification.Location)
			{
				// Only the geosite-id in the queue configuration changes. The location shown by
				// the Windows spooler is left as it was.
				logs.Add("WARNING: Location modification. Will modify location in queue config but not windows spooler location.");
				nodeQueue.SetString("geosite-id", lightQueueModificationValues.Location);
				logs.Add("geosite-id = '" + lightQueueModificationValues.Location + "'");
			}

			if (lightQueueModification.Protocole)
			{
				// With Group selected, only the usage node is set to USEGROUP, and the
				// per-protocol enabled nodes keep their current values.
				if (lightQueueModificationValues.Protocole == SendSpoolProtocol.Group)
				{
					KTL.CreateNodeIfMissing(nodeQueue.Node, "queue-config/spool-sending/cstm-splr-usage", "USEGROUP");
					logs.Add("queue-config/spool-sending/cstm-splr-usage = 'USEGROUP'");
				}
				else
				{
					KTL.CreateNodeIfMissing(nodeQueue.Node, "queue-config/spool-sending/cstm-splr-usage", "FORCED");
					logs.Add("queue-config/spool-sending/cstm-splr-usage = 'FORCED'");
					// The enum name is uppercased for storage; for example, Lpr is written as
					// "LPR".
					var protocol = lightQueueModificationValues.Protocole.ToString().ToUpper();
					KTL.CreateNodeIfMissing(nodeQueue.Node, "queue-config/spool-sending/default-protocol", protocol);
					logs.Add("queue-config/spool-sending/default-protocol = '" + protocol + "'");

					// Each handled case first sets the other protocols' enabled nodes to "False",
					// then sets the chosen one to "True". This leaves a single protocol enabled
					// among raw, lpr, ipp and ipps.
					switch (lightQueueModificationValues.Protocole)
					{
						case SendSpoolProtocol.Raw:
							logs.Add("queue-config/spool-sending/raw/enabled = 'true'");
							KTL.CreateNodeIfMissing(nodeQueue.Node, "queue-config/spool-sending/ipps/enabled", false.ToString());
							KTL.CreateNodeIfMissing(nodeQueue.Node, "queue-config/spool-sending/lpr/enabled", false.ToString());
							KTL.CreateNodeIfMissing(nodeQueue.Node, "queue-config/spool-sending/ipp/enabled", false.ToString());
							KTL.CreateNodeIfMissing(nodeQueue.Node, "queue-config/spool-sending/raw/enabled", true.ToString());
							break;
						case SendSpoolProtocol.Lpr:
							logs.Add("queue-config/spool-sending/lpr/enabled = 'true'");
							// The queue name here comes from the lprName parameter, not from the
							// LprName value in the modification values.
							logs.Add("queue-config/spool-sending/lpr/queue-name = '" + lprName + "'");
							KTL.CreateNodeIfMissing(nodeQueue.Node, "queue-config/spool-sending/raw/enabled", false.ToString());
							KTL.CreateNodeIfMissing(nodeQueue.Node, "queue-config/spool-sending/ipps/enabled", false.ToString());
							KTL.CreateNodeIfMissing(nodeQueue.Node, "queue-config/spool-sending/ipp/enabled", false.ToString());
							KTL.CreateNodeIfMissing(nodeQueue.Node, "queue-config/spool-sending/lpr/enabled", true.ToString());
							KTL.CreateNodeIfMissing(nodeQueue.Node, "queue-config/spool-sending/lpr/queue-name", lprName);
							break;
						case SendSpoolProtocol.Ipps:
							logs.Add("queue-config/spool-sending/ipps/enabled = 'true'");
							KTL.CreateNodeIfMissing(nodeQueue.Node, "queue-config/spool-sending/ipp/enabled", false.ToString());
							KTL.CreateNodeIfMissing(nodeQueue.Node, "queue-config/spool-sending/raw/enabled", false.ToString());
							KTL.CreateNodeIfMissing(nodeQueue.Node, "queue-config/spool-sending/lpr/enabled", false.ToString());
							KTL.CreateNodeIfMissing(nodeQueue.Node, "queue-config/spool-sending/ipps/enabled", true.ToString());
							break;
						default:
							logs.Add($"WARNING: Unsupported Spool Procotol: '{lightQueueModificationValues.Protocole}'");
							logs.Add("WARNING: queue-config/spool-sending unchanged.");
							break;
					}
				}
			}

			// A standalone LPR name change is applied only when the protocol is not being changed.
			// When it is, the Lpr case above writes the lprName parameter instead.
			if (!lightQueueModification.Protocole && lightQueueModification.LprName)
			{
				logs.Add("queue-config/spool-sending/lpr/queue-name = '" + lightQueueModificationValues.LprName + "'");
				KTL.CreateNodeIfMissing(nodeQueue.Node, "queue-config/spool-sending/lpr/queue-name", lightQueueModificationValues.LprName);
			}

			// Physical queues accept pool, data type and client-side rendering changes. Virtual
			// queues, in the else branch, accept only the pool.
			if (!isVirtual)
			{
				if (lightQueueModification.Pool)
				{
					logs.Add("redirect/sources/source = '#" + lightQueueModificationValues.Pool + "'");
					// The redirect source takes the pool name behind a "#" and job-ticket-pool
					// takes the bare name; for example, pool "local" gives "#local" and "local".
					var sourceNode = nodeQueue.GetOrCreateNode("redirect/sources/source");
					sourceNode.InnerText = "#" + lightQueueModificationValues.Pool;
					logs.Add("job-ticket-pool = '" + lightQueueModificationValues.Pool + "'");
					KTL.CreateNodeIfMissing(nodeQueue.Node, "job-ticket-pool", lightQueueModificationValues.Pool);
				}

				if (lightQueueModification.DataType)
				{
					// A null DataType removes the emf flag entirely. "emf" in any letter case
					// writes "true", and any other string writes "false".
					if (lightQueueModificationValues.DataType == null)
					{
						logs.Add("Remove node 'queue-config/win32/emf-enabled' if found");
						KTL.RemoveNodeIfFound(nodeQueue.Node, "queue-config/win32/emf-enabled");
					}
					else if (string.Equals(lightQueueModificationValues.DataType, "emf", StringComparison.OrdinalIgnoreCase))
					{
						logs.Add("queue-config/win32/emf-enabled = 'true'");
						KTL.CreateNodeIfMissing(nodeQueue.Node, "queue-config/win32/emf-enabled", "true");
					}
					else
					{
						logs.Add("queue-config/win32/emf-enabled = 'false'");
						KTL.CreateNodeIfMissing(nodeQueue.Node, "queue-config/win32/emf-enabled", "false");
					}
				}

				if (lightQueueModification.ClientSideRendering)
				{
					// A null value writes "keep", and true or false is written in lowercase, such
					// as "true".
					var v = lightQueueModificationValues.ClientSideRendering.HasValue ? lightQueueModificationValues.ClientSideRendering.Value.ToString().ToLower() : "keep";
					logs.Add("queue-config/win32/csr-enabled = '" + v + "'");
					KTL.CreateNodeIfMissing(nodeQueue.Node, "queue-config/win32/csr-enabled", v);
				}
			}
			else
			{
				// Virtual queues get no redirect source, so only job-ticket-pool is set.
				if (lightQueueModification.Pool)
				{
					logs.Add("job-ticket-pool = '" + lightQueueModificationValues.Pool + "'");
					KTL.CreateNodeIfMissing(nodeQueue.Node, "job-ticket-pool", lightQueueModificationValues.Pool);
				}
			}
			// When the WesId flag is off, netpod and Wes settings are left alone, and a success
			// entry records that Wes was not modified.
			if (!lightQueueModification.WesId)
			{
				Progress(new ProgressDetailsKvp { Key = "InstallWes", Advancement = ItemProgress.Success, Value = "-", Reason = "Wes was not modified" });
			}
			else
			{
				// A null id means no Wes profile is attached. There is nothing to uninstall, so
				// the install step runs directly.
				var previousWesId = modifiedQueue.GetWesProfile()?.Id;
				bool isSuccess = false;

				if (previousWesId == null)
				{
					logs.Add($"No Wes were previously installed.");
					isSuccess = true;
				}
				else
				{
					// Uninstall runs with a one-minute cancellation token. Any exception is caught
					// below, marks the step failed and prevents the new Wes from being installed.
					try
					{
						//First uninstall if already installed
						WesActionReport uninstallReport = await Watchdoc.WesDeploymentService.UninstallWesAsync(0, forcedId, false, new CancellationTokenSource(TimeSpan.FromMinutes(1)).Token);
						// On success, every sub-report is written to the log tree before
						// installing continues.
						if (uninstallReport.IsSuccess)
						{
							if (uninstallReport.Reports != null && uninstallReport.Reports.Count > 0)
							{
								foreach (var sreport in uninstallReport.Reports)
								{
									RecursiveLog(sreport, 1);
								}
							}
							isSuccess = true;
						}
						else
						{
							string message;
							// The failure message uses the last failing sub-report when there is
							// one. Otherwise it uses the report's own Error and ErrorMessage, and
							// falls back to generic text when neither is set.
							if (uninstallReport.Reports != null && uninstallReport.Reports.Any(r => !r.IsSuccess))
							{
								var lastNotSuccessReport = uninstallReport.Reports.Last(r => !r.IsSuccess);
								message = $"Failed to uninstall wes '{previousWesId}' for queue '{forcedId}'. Last subreport: {(lastNotSuccessReport.Error != null ? $"Error: '{lastNotSuccessReport.Error}'. " : "")} {(lastNotSuccessReport.Message != null ? $"Message: '{lastNotSuccessReport.Message}'" : "")}";
							}
							else if (uninstallReport.Error != null || uninstallReport.ErrorMessage != null)
							{
								message = $"Failed to uninstall wes '{previousWesId}' for queue '{forcedId}'. Report in error: {((uninstallReport.Error != null) ? $"Error: '{uninstallReport.Error}'" : "")} {((uninstallReport.ErrorMessage != null) ? $"Message: '{uninstallReport.ErrorMessage}'" : "")}";
							}
							else
							{
								message = $"Failed to uninstall wes '{previousWesId}' for queue '{forcedId}'. No subreports in error found.";

							}
							// Sub-reports are logged on failure as well, so the full uninstall
							// tree is available for diagnosis.
							if (uninstallReport.Reports != null && uninstallReport.Reports.Count > 0)
							{
								foreach (var sreport in uninstallReport.Reports)
								{
									RecursiveLog(sreport, 1);
								}
							}
							isSuccess = false;
							Progress(new ProgressDetailsKvp { Key = "InstallWes", Advancement = ItemProgress.Failed, Value = previousWesId, Reason = message });
						}
					}
					catch (Exception e)
					{
						Progress(new ProgressDetailsKvp { Key = "InstallWes", Advancement = ItemProgress.Failed, Value = previousWesId, Reason = $"An unexpected exception occured while uninstalling previously installed Wes. Error was: '{e.Message}'" });
						isSuccess = false;
					}
				}

				//Then install new wes if one set
				if (isSuccess)
				{
					// This is reached only when the previous Wes was absent or uninstalled without
					// error. A null WesId makes the whole change a removal, reported as success.
					if (lightQueueModificationValues.WesId == null)
					{
						Progress(new ProgressDetailsKvp { Key = "InstallWes", Advancement = ItemProgress.Success, Value = lightQueueModificationValues.WesId, Reason = "Successfully uninstalled previously installed Wes." });
					}
					else
					{
						// box-enabled is set with SetString, while the other netpod nodes below
						// are written through KTL.CreateNodeIfMissing.
						nodeQueue.SetString("netpod/box-enabled", "true");
						KTL.CreateNodeIfMissing(nodeQueue.Node, "netpod/netpod-profile", lightQueueModificationValues.WesId);
						// Without an instance type, the box-id decision cannot be made. The
						// problem is logged, and the remaining Wes configuration still proceeds.
						if (!wesInstanceType.HasValue)
						{
							if (Sioux.IsWarning)
							{
								Sioux.Warning($"Invalid params for 'ModifyQueueLight'. WesId='{lightQueueModificationValues.WesId}' but no instanceType found.");
							}
							logs.Add($"Invalid params for 'CreateQueue'. WesId='{lightQueueModificationValues.WesId}' but no instanceType found. Node netpod/box-id will not be created.");
						}
						else if (WesHelper.WesRequiresNetpodBoxId(wesInstanceType.Value))
						{
							// WesHelper decides from the instance type whether the queue needs a
							// box-id node.
							KTL.CreateNodeIfMissing(nodeQueue.Node, "netpod/box-id", "$AUTOSERIAL$");
							logs.Add($"InstanceType: '{wesInstanceType}' => Add node netpod/box-id=$AUTOSERIAL$");
						}
						else
						{
							logs.Add($"InstanceType: '{wesInstanceType}' => Do not create node netpod/box-id");
						}
						
						// The SSL node is written on every install path. needs-config is added
						// only when the caller asks for it.
						KTL.CreateNodeIfMissing(nodeQueue.Node, "netpod/wes/use-ssl", "true");
						if (wesNeedsConfig)
						{
							KTL.CreateNodeIfMissing(nodeQueue.Node, "netpod/wes/needs-config", "true");
						}

						// Enables the spool transformation options and sets the dump-spool level
						// to "0" on the queue being given a Wes.
						KTL.CreateNodeIfMissing(nodeQueue.Node, "spool-transformation/enable-to-mono", "true");
						KTL.CreateNodeIfMissing(nodeQueue.Node, "spool-transformation/enable-change-copies", "true");
						KTL.CreateNodeIfMissing(nodeQueue.Node, "spool-transformation/enable-to-duplex", "true");
						KTL.CreateNodeIfMissing(nodeQueue.Node, "spool-transformation/enable-to-simplex", "true");
						KTL.CreateNodeIfMissing(nodeQueue.Node, "spool-transformation/dump-spool/level", "0");

						// With push disabled, the configuration is still written and saved, but no
						// ping or install is attempted.
						if (disableWesPush)
						{
							Progress(new ProgressDetailsKvp { Key = "InstallWes", Advancement = ItemProgress.Success, Value = lightQueueModificationValues.WesId, Reason = $"The configuration has been successfully updated on printer queue but Wes Push is disabled." });
						}
						else try
						{
							//assuming monitoring reference is an IPV4 address or a hostname
							{
								// Pings once at once, then waits 3 s, 6 s, 12 s and so on,
								// doubling while the elapsed time stays under 20 s. With fast
								// replies, pings run at about 0, 3, 9 and 21 seconds, so there are
								// four tries before the loop stops.
								var sw = new Stopwatch();
								sw.Start();
								var pingSuccess = PingHost(monitoring);
								int triesCount = 1;
								int delay = 3000;
								while (!pingSuccess && sw.ElapsedMilliseconds < 20 * 1000)
								{
									await Task.Delay(delay);
									pingSuccess = PingHost(monitoring);
									triesCount++;
									delay *= 2;
								}
								sw.Stop();

								if (pingSuccess)
								{
									// A single success reports the address as reachable; otherwise
									// the message gives the try count and the seconds part of the
									// elapsed time.
									var str = triesCount > 1 ? $"Able to reach the remote address '{monitoring}' after {triesCount} tries, awaited {sw.Elapsed.Seconds} seconds" : $"Remote address '{monitoring}' is reachable";
									logs.Add($"{str}. Pushing Wes...");
									// The install targets the modified queue by its id and is
									// cancelled after one minute.
									var report = await Watchdoc.WesDeploymentService.InstallWesAsync(0, forcedId, false, new CancellationTokenSource(TimeSpan.FromMinutes(1)).Token);
									if (report.IsSuccess)
									{
										Progress(new ProgressDetailsKvp { Key = "InstallWes", Advancement = ItemProgress.Success, Value = lightQueueModificationValues.WesId });
									}
									else
									{
										var reason = "Failed to push Wes on remote device. The wes '" + lightQueueModificationValues.WesId + "' is declared in watchdoc configuration but was not pushed on the device.";
										string r;
										// The reason is chosen in the same order as for uninstall:
										// last failing sub-report, then the report's own error
										// fields, then a fixed text.
										if (report.Reports != null && report.Reports.Any(rep => !rep.IsSuccess))
										{
											var failedReport = report.Reports.Last(rep => !rep.IsSuccess);
											r = $"Last subreport: {(failedReport.Error != null ? $"Error: '{failedReport.Error}' " : "")}  '{(failedReport.Message != null ? $"Message:'{failedReport.Message}'" : "")}'";
										}
										else if (report.Error != null || report.ErrorMessage != null)
										{
											r = $"Wes Install Report in error: {((report.Error != null) ? $"Error: '{report.Error}'" : "")} {((report.ErrorMessage != null) ? $"Message: '{report.ErrorMessage}'" : "")}";
										}
										else
										{
											r = $"No error from WesInstaller repport found.";

										}

										Progress(new ProgressDetailsKvp { Key = "InstallWes", Advancement = ItemProgress.Failed, Value = lightQueueModificationValues.WesId, Reason = reason + " " + r });
									}
									// Sub-reports are logged whether the install succeeded or
									// failed.
									if (report.Reports != null && report.Reports.Count > 0)
									{
										foreach (var sreport in report.Reports)
										{
											RecursiveLog(sreport, 1);
										}
									}
								}
								else
								{
									// An unreachable device leaves the Wes declared in the queue
									// configuration but not pushed, and this is reported as a
									// failed step.
									Progress(new ProgressDetailsKvp()
									{
										Key = "InstallWes",
										Advancement = ItemProgress.Failed,
										Value = lightQueueModificationValues.WesId,
										Reason =
											$"Remote address '{monitoring}' is unreachable (Tried to ping the device {triesCount} times, and awaited {sw.Elapsed.Seconds} seconds in total) The wes '{lightQueueModificationValues.WesId}' is declared in watchdoc configuration but was not pushed on the device."
									});
								}

								sw = null;
							}
						}
						catch (Exception e)
						{
							// Any exception from pinging or installing becomes a failed progress
							// entry. The config edits above are still saved below.
							Progress(new ProgressDetailsKvp { Key = "InstallWes", Advancement = ItemProgress.Failed, Value = lightQueueModificationValues.WesId, Reason = $"An unexpected exception occured while installing Wes. Error was: '{e.Message}'" });
						}
					}
				}
			}

			// Runs on every path that found the queue, including failed Wes steps, so all node
			// edits are persisted before the queue is rebooted.
			Config.Save();
			modifiedQueue.Reboot();
			// The final entry carries the summary text built at the start of the method.
			Progress(new ProgressDetailsKvp { Advancement = ItemProgress.Success, Key = "ApplyConfig", Reason = null, Value = log });

			// Writes one log line per report, indented by depth. Top-level reports use depth 1,
			// and children go one level deeper; for example, a grandchild gets three "<><><>"
			// markers. The line is labelled SUCCESS only when IsSuccess is true and IsWarning is
			// false, and is labelled WARNING otherwise, failures included.
			void RecursiveLog(WesTaskReport wesTaskReport, int depth)
			{
				var indentation = string.Empty;
				for (int i = 0; i < depth; i++)
				{
					indentation += "<><><>";
				}
				depth++;
				logs.Add($"{indentation} [{wesTaskReport.TaskName}] {(wesTaskReport.IsSuccess && !wesTaskReport.IsWarning ? "[SUCCESS]" : "[WARNING]")} [ {(wesTaskReport.Message != null ? $"Message: '{wesTaskReport.Message}'. " : "")} {(wesTaskReport.Error != null ? $"Error: '{wesTaskReport.Error}'" : "")} ]");

				if (wesTaskReport.Subreports != null)
				{
					foreach (var subreport in wesTaskReport.Subreports)
					{
						RecursiveLog(subreport, depth);
					}
				}
			}

			return (forcedId, logs);
		}

		/// <summary>
		/// Ping a remote address. 
		/// </summary>
		/// <remarks>Does not throw exception if the remote host is not reached</remarks>
		/// <param name="nameOrAddress">a valid ip address or hostname</param>
		/// <returns></returns>
		private static bool PingHost(string nameOrAddress)
		{
			// Sends a single ping with the default timeout. A PingException yields false, while
			// other exceptions pass to the caller's catch blocks.
			bool pingable = false;
			Ping pinger = null;

			try
			{
				pinger = new Ping();
				PingReply reply = pinger.Send(nameOrAddress);
				// Any reply status other than Success, such as a timeout, counts as unreachable.
				pingable = reply.Status == IPStatus.Success;
			}
			catch (PingException)
			{
				// Discard PingExceptions and return false;
			}
			finally
			{
				// The Ping object is disposed in finally, whether Send succeeded or threw.
				if (pinger != null)
				{
					pinger.Dispose();
				}
			}

			return pingable;
		}

		/// <summary>
		/// Deletes a given queue.
		/// </summary>
		/// <param name="queueId">the id of the queue to delete</param>
		/// <param name="user">the id of the user trying to delete the queue</param>
		public void DeleteQueue(string queueId, string user)
		{
			// Deletes without converting the queue to external, and asks for its statistics to be
			// cleared.
			CrystalDelete(user, queueId, false, true);
		}

		/// <summary>
		/// Removes a queue declaration in the watchdoc server
		/// </summary>
		/// <param name="user">The user id performing the operation</param>
		/// <param name="id">The queue id to remove</param>
		/// <param name="convertToExternal"></param>
		/// <param name="clearStats"></param>
		private void CrystalDelete(string user, string id, bool convertToExternal, bool clearStats)
		{
			// Records who asked for the deletion and with which options before any change is made.
			if (Sioux.IsAudit)
			{
				Sioux.Audit($"QueueDelete({id},{convertToExternal},{clearStats}) by {user}");
			}

			try
			{
				// A missing queue throws an ArgumentException, which the outer catch rewraps
				// through CrystalAWD.ReportError.
				var queue = Watchdoc.GetQueue(id, false);
				if (queue == null)
				{
					throw new ArgumentException("Queue '" + id + "' not found. Already deleted?", nameof(id));
				}
				// Locking the queue instance serializes this sequence with any other code that
				// locks the same queue object.
				lock (queue)
				{
					// A running queue is disabled first and a save is scheduled. The removal, the
					// delete and the SaveIfPending flush then happen in that order inside the
					// lock.
					if (queue.IsEnabled)
					{
						queue.Disable(QueueDisabledReason.Disconnected);
						Config.SaveLater();
					}

					Watchdoc.RemovePrinterQueue(queue);

					queue.Delete(convertToExternal, clearStats);

					Config.SaveIfPending();
				}
				// After the lock is released, the change is audited with the queue's name and the
				// server is told that the "queues" configuration changed.
				Watchdoc.AuditConfigChanged($"Queue {id} ('{queue.Name}') has been deleted");
				Watchdoc.Server.ConfigHasChanged("queues");

				// The proxy queue cleanup runs only when the cluster manager provides a proxy
				// queue manager.
				var pqManager = Watchdoc.ClusterManager.ProxyQueueManager;
				if (pqManager != null)
				{
					try
					{
						// Blocks for at most 15 seconds while the proxy queue manager deletes the
						// entry, and the token source is disposed afterwards.
						using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15.0)))
							TaskHelpers.AwaitCompletion(pqManager.DeleteQueue(id, cts.Token));
					}
					catch (Exception ex) when (!ex.IsFatalError())
					{
						// Only non-fatal errors are caught here. They are logged and not rethrown,
						// so the local deletion stands even if this cleanup fails.
						Sioux.Fatal($"Failed to clear the entry corresponding to queue '{id}' from the central repository! The cleanup will be retried at regular interval, and will also be performed on the next startup.", ex);
					}
				}
			}
			catch (Exception ex)
			{
				// Every exception from the steps above, including the not-found case, is rethrown
				// as the exception built by ReportError with the operation context.
				throw CrystalAWD.ReportError($"CrystalQueue.Delete,{id},{convertToExternal},{clearStats}", ex);
			}
		}

		/// <summary>
		/// A null monitoring address makes a virtual queue, and a non-null one makes a physical
		/// queue. Login, template and creation failures throw. Wes step failures are returned as
		/// progress entries, and the method returns the final queue id with its logs.
		/// </summary>
		public async Task<(string queueId, List<string> logs)> CreateQueue(
			string forcedId,
			string printerName,
			SendSpoolProtocol? protocol,
			string lprName,
			string dataType,
			bool? clientSideRendering,
			string queueGroup,
			string pool,
			bool isPublished,
			bool obfuscate,
			string[] tags,
			string monitoring,
			InstanceType? instanceType,
			string wesid,
			bool disableWesPush,
			bool wesNeedsConfig,
			string printerLocation = null,
			string modelName = null,
			string vendor = null,
			string macAddress = null,
			string serialNb = null)
		{
			// Same progress format as in LightModifyQueue: JSON behind a "Progress:" prefix.
			var logs = new List<string>();
			void Progress(ProgressDetailsKvp progressDetails) => logs.Add($"Progress:{JsonObject.FromObject(progressDetails).ToJson()}");

			// The maintenance directory supplies the secure configuration from which the encrypted
			// maintenance password is read.
			var user = Watchdoc.Authentication.GetDirectory("$MAINTENANCE", false);
			// on ne l'affiche pas justement, pour pas exposer le systeme
			var maintenancePassword = Config.GetEncryptedString(user.Manager.SecureConfig, "general/maintenance-password");
			// The first login uses a fixed local address as the client address. On any exception,
			// one retry is made with the machine name, and a second failure propagates to the
			// caller.
			string token;
			try
			{
				// et tu testes la cnx
				token = Watchdoc.Crystal.Login
				(
					"$admin",
					"PNP",
					"root",
					"$MAINTENANCE",
					maintenancePassword,
					null,
					null,
					null,
					"127.0.0.1",
					Oem.Watchdoc.Name + "Tool/5.4",
					null
				);
			}
			catch (Exception e)
			{
				// The first error's message is kept in the logs before the retry.
				logs.Add("Failed to connect to Watchdoc Crystal using 'general/maintenance-password'. Error was: '" + e.Message + "' Retrying...");
				token = Watchdoc.Crystal.Login
				(
					"$admin",
					"PNP",
					"root",
					"$MAINTENANCE",
					maintenancePassword,
					null,
					null,
					null,
					Environment.MachineName,
					Oem.Watchdoc.Name + "Tool/5.4",
					null
				);
				logs.Add("Successfully connected to Watchdoc Crystal on second try.");

			}

			// on recupère le template depuis Watchdoc
			var xml = Watchdoc.Crystal.AdminQueuesGetCreateInfo(token, printerName, queueGroup);

			// The default pool name is "local". Only the Wes branch can change it: to "global"
			// when clustering is enabled, or to a brand-matched job-pool id.
			var targetQueueGroup = "local";
			var config = new XmlDocument();
			config.LoadXml(xml);
			// The crystal and config elements are in the "awd" namespace, but the queue element is
			// matched without a prefix.
			var queueNode = config.SelectSingleNode("awd:crystal/awd:config/queue", NS);
			var deviceNode = config.SelectSingleNode("awd:crystal/awd:device", NS);

			// Only the queue node is required; the device node is used just to read the brand.
			if (queueNode == null)
			{
				throw new InvalidOperationException("Missing 'queue' node from XML template");
			}

			// The template's own id is used unless forcedId is given, in which case the attribute
			// is overwritten to match.
			var queueId = KTL.GetAttribute(queueNode, "id", null);
			if (forcedId != null)
			{
				KTL.SetAttribute(queueNode, "id", forcedId);
				queueId = forcedId;
			}

			// An empty id throws before anything is created on the server.
			if (String.IsNullOrEmpty(queueId))
			{
				throw new InvalidOperationException("Missing 'queue/@id' attribut from XML template");
			}

			if (obfuscate)
			{
				KTL.CreateNodeIfMissing(queueNode, "analysis/obfuscate-title", "true");
			}

			// The brand is compared against job-pool descriptions when choosing the pool for a Wes
			// queue.
			var brand = KTL.GetAttribute(deviceNode, "brand", null);

			// The netpod and spool-transformation nodes are added only when a Wes id is given.
			if (!String.IsNullOrEmpty(wesid))
			{
				KTL.CreateNodeIfMissing(queueNode, "netpod/box-enabled", "true");
				KTL.CreateNodeIfMissing(queueNode, "netpod/netpod-profile", wesid);
				if (!instanceType.HasValue)
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning($"Invalid params for 'CreateQueue'. WesId='{wesid}' but no instanceType found.");
					}
					logs.Add($"Invalid params for 'CreateQueue'. WesId='{wesid}' but no instanceType found. Node netpod/box-id will not be created.");
				}
				else if (WesHelper.WesRequiresNetpodBoxId(instanceType.Value))
				{
					KTL.CreateNodeIfMissing(queueNode, "netpod/box-id", "$AUTOSERIAL$");
					logs.Add($"InstanceType: '{instanceType}' => Add node netpod/box-id=$AUTOSERIAL$");
				}
				else
				{
					logs.Add($"InstanceType: '{instanceType}' => Do not create node netpod/box-id");
				}
				KTL.CreateNodeIfMissing(queueNode, "netpod/wes/use-ssl", "true");
				if (wesNeedsConfig)
				{
					KTL.CreateNodeIfMissing(queueNode, "netpod/wes/needs-config", "true");
				}

				// Unlike the modify path, creation also turns on spool-transformation/enabled.
				KTL.CreateNodeIfMissing(queueNode, "spool-transformation/enabled", "true");
				KTL.CreateNodeIfMissing(queueNode, "spool-transformation/enable-to-mono", "true");
				KTL.CreateNodeIfMissing(queueNode, "spool-transformation/enable-change-copies", "true");
				KTL.CreateNodeIfMissing(queueNode, "spool-transformation/enable-to-duplex", "true");
				KTL.CreateNodeIfMissing(queueNode, "spool-transformation/enable-to-simplex", "true");
				KTL.CreateNodeIfMissing(queueNode, "spool-transformation/dump-spool/level", "0");

				//Interserver distribution poir serverside rendering enable
				var xmlConfig = Watchdoc.Crystal.AdminServiceGetConfig(token, "cluster");

				// The cluster section of the service configuration decides whether the default
				// pool becomes "global".
				var cluster = new XmlDocument();
				cluster.LoadXml(xmlConfig);

				// The cluster node is matched with "config" and "cluster" unprefixed under the
				// prefixed crystal element.
				var clusterNode = cluster.SelectSingleNode("awd:crystal/config/cluster", NS);
				if (clusterNode == null)
				{
					throw new InvalidOperationException("Missing 'queue' node from XML template");
				}
				var clusterUsed = KTL.GetTagBool(clusterNode, "enabled");
				if (clusterUsed)
				{
					targetQueueGroup = "global";
				}

				// id != actual GroupId
				// This allows us to be independant from latin characters.
				// Not the correct way to do this but "it works"
				var nodes = config.SelectNodes("/awd:crystal/awd:job-pools/awd:job-pool", NS);

				// Each job pool whose description contains the brand, ignoring case, replaces the
				// target, so the last match wins. For example, brand "Acme" matches a description
				// "acme devices" and selects that pool's id.
				foreach (XmlElement node in nodes)
				{
					if (brand != null && KTL.GetAttribute(node, "description", "ERRORXML").ToLower().Contains(brand.ToLower()))
					{
						targetQueueGroup = KTL.GetAttribute(node, "id", "ERRORXML");
					}
				}
				// if there is something specific for this driver / supplier we add this instead.
				if (Sioux.IsInfo)
				{
					Sioux.Info($"- INFO [{printerName}] Setuping InterServer...");
				}
			}
			// An explicit pool always overrides targetQueueGroup. For example, with a null pool
			// and clustering enabled, the source becomes "#global".
			if (monitoring != null)
			{
				logs.Add("Physical queue: Affecting pool '#" + (pool ?? targetQueueGroup) + "' as a redirect source");
				// Virtual queues do not have redirection source.
				var sourceNode = KTL.CreateNodeIfMissing(queueNode, "redirect/sources/source");
				sourceNode.InnerText = "#" + (pool ?? targetQueueGroup);
				KTL.CreateNodeIfMissing(queueNode, "job-ticket-pool", pool ?? targetQueueGroup);
				// A null dataType leaves the emf node absent, so the template's value is kept.
				if (dataType != null)
				{
					KTL.CreateNodeIfMissing(queueNode, "queue-config/win32/emf-enabled", String.Equals(dataType, "emf", StringComparison.OrdinalIgnoreCase) ? "true" : "false");
				}

				// Writes "true" or "false" for a given value, and "keep" when clientSideRendering
				// is null.
				KTL.CreateNodeIfMissing(queueNode, "queue-config/win32/csr-enabled", clientSideRendering.HasValue ? clientSideRendering.Value ? "true" : "false" : "keep");
			}
			else
			{
				// Virtual queues get job-ticket-pool only, with no redirect source. EMF is forced
				// off, CSR on, and the queue type is set to the uppercased DirectToSpooler name.
				logs.Add("Virtual queue: Setting <job-ticket-pool> to '" + (pool ?? targetQueueGroup) + "' and disabling EMF, activating CSR.");
				KTL.CreateNodeIfMissing(queueNode, "job-ticket-pool", pool ?? targetQueueGroup);

				KTL.CreateNodeIfMissing(queueNode, "queue-config/win32/emf-enabled", "false");
				KTL.CreateNodeIfMissing(queueNode, "queue-config/win32/csr-enabled", "true");
				KTL.CreateNodeIfMissing(queueNode, "queue-type", QueueType.DirectToSpooler.ToString().ToUpperInvariant());
			}

			// Publishing is only switched on here, never written as "false".
			if (isPublished)
			{
				KTL.CreateNodeIfMissing(queueNode, "queue-config/win32/is-published", "true");
			}

			// A null protocol or Group leaves spool-sending as the template defines it. Otherwise
			// usage is forced and the uppercased protocol name is written.
			if (protocol.HasValue && protocol != SendSpoolProtocol.Group)
			{
				KTL.CreateNodeIfMissing(queueNode, "queue-config/spool-sending/cstm-splr-usage", "FORCED");

				KTL.CreateNodeIfMissing(queueNode, "queue-config/spool-sending/default-protocol", protocol.ToString().ToUpper());
				if (protocol.HasValue)
				{
					// Each handled case disables the other protocols and enables the chosen one.
					// Lpr also writes lprName as the LPR queue name.
					switch (protocol.Value)
					{
						case SendSpoolProtocol.Lpr:
							KTL.CreateNodeIfMissing(queueNode, "queue-config/spool-sending/raw/enabled", false.ToString());
							KTL.CreateNodeIfMissing(queueNode, "queue-config/spool-sending/ipps/enabled", false.ToString());
							KTL.CreateNodeIfMissing(queueNode, "queue-config/spool-sending/ipp/enabled", false.ToString());
							KTL.CreateNodeIfMissing(queueNode, "queue-config/spool-sending/lpr/enabled", true.ToString());
							KTL.CreateNodeIfMissing(queueNode, "queue-config/spool-sending/lpr/queue-name", lprName);
							break;
						case SendSpoolProtocol.Ipps:
							KTL.CreateNodeIfMissing(queueNode, "queue-config/spool-sending/ipp/enabled", false.ToString());
							KTL.CreateNodeIfMissing(queueNode, "queue-config/spool-sending/raw/enabled", false.ToString());
							KTL.CreateNodeIfMissing(queueNode, "queue-config/spool-sending/lpr/enabled", false.ToString());
							KTL.CreateNodeIfMissing(queueNode, "queue-config/spool-sending/ipps/enabled", true.ToString());
							break;
						case SendSpoolProtocol.Raw:
							KTL.CreateNodeIfMissing(queueNode, "queue-config/spool-sending/ipps/enabled", false.ToString());
							KTL.CreateNodeIfMissing(queueNode, "queue-config/spool-sending/lpr/enabled", false.ToString());
							KTL.CreateNodeIfMissing(queueNode, "queue-config/spool-sending/ipp/enabled", false.ToString());
							KTL.CreateNodeIfMissing(queueNode, "queue-config/spool-sending/raw/enabled", true.ToString());
							break;
					}
				}
			}

			// Each optional descriptive field below is written only when it is non-null and
			// non-empty.
			if (!string.IsNullOrEmpty(printerLocation))
			{
				KTL.CreateNodeIfMissing(queueNode, "geosite-id", printerLocation);
			}

			if (tags != null && tags.Length > 0)
			{
				KTL.CreateNodeIfMissing(queueNode, "tags/tag", TagEvaluator.CombineTags(tags));
			}

			if (!string.IsNullOrEmpty(macAddress))
			{
				KTL.CreateNodeIfMissing(queueNode, "assets/mac-address", macAddress);
			}

			if (!string.IsNullOrEmpty(modelName))
			{
				KTL.CreateNodeIfMissing(queueNode, "assets/model", modelName);
			}

			if (!string.IsNullOrEmpty(serialNb))
			{
				KTL.CreateNodeIfMissing(queueNode, "assets/serial", serialNb);
			}

			if (!string.IsNullOrEmpty(vendor))
			{
				KTL.CreateNodeIfMissing(queueNode, "assets/vendor", vendor);
			}

			// Only the queue element is sent. The device, job-pool and other template sections are
			// dropped.
			xml = queueNode.OuterXml;
			// tu crée la queue
			if (Sioux.IsInfo)
			{
				Sioux.Info($"- INFO [{printerName}] being created ...");
			}
			// A failure here throws before any progress entry is added for the declaration.
			Watchdoc.Crystal.AdminQueuesCreate(token, queueId, xml);
			Progress(new ProgressDetailsKvp { Key = "DeclareQueueInWatchdoc", Advancement = ItemProgress.Success, Value = queueId, Reason = Watchdoc.ServerId });


			//Wes install
			try
			{
				// A Wes id with push disabled is reported as success, because the configuration
				// was written with the queue.
				if (!string.IsNullOrEmpty(wesid) & disableWesPush)
				{
					Progress(new ProgressDetailsKvp { Key = "InstallWes", Advancement = ItemProgress.Success, Value = wesid, Reason = $"The configuration has been successfully updated on printer queue but Wes Push is disabled." });
				}
				else
				{
					if (!string.IsNullOrEmpty(wesid))
					{
						logs.Add($"Installing Wes '{wesid}'...");
						// A virtual queue has no monitoring address to ping, so a Wes cannot be
						// pushed to it and the step is reported as failed.
						if (monitoring != null)
						{
							// Same retry schedule as in LightModifyQueue: immediate ping, then 3
							// s, 6 s and 12 s waits while under 20 s elapsed.
							var sw = new Stopwatch();
							sw.Start();
							var pingSuccess = PingHost(monitoring);
							int triesCount = 1;
							int delay = 3000;
							while (!pingSuccess && sw.ElapsedMilliseconds < 20 * 1000)
							{
								await Task.Delay(delay);
								pingSuccess = PingHost(monitoring);
								triesCount++;
								delay *= 2;
							}

							sw.Stop();
							if (pingSuccess)
							{
								var str = triesCount > 1 ? $"Able to reach the remote address '{monitoring}' after {triesCount} tries, awaited {sw.Elapsed.Seconds} seconds" : $"Remote address '{monitoring}' is reachable";
								logs.Add($"{str}. Pushing Wes...");
								// The install targets the newly created queue id, with a
								// one-minute cancellation.
								var report = await Watchdoc.WesDeploymentService.InstallWesAsync(0, queueId, false, new CancellationTokenSource(TimeSpan.FromMinutes(1)).Token);
								if (report.IsSuccess)
								{
									
									Progress(new ProgressDetailsKvp { Key = "InstallWes", Advancement = ItemProgress.Success, Value = wesid });

								}
								else
								{
									var reason = "Failed to push Wes on remote device. The wes '" + wesid + "' is declared in watchdoc configuration but was not pushed on the device.";
									string r;
									if (report.Reports != null && report.Reports.Any(rep => !rep.IsSuccess))
									{
										var failedReport = report.Reports.Last(rep => !rep.IsSuccess);
										r = $"Last subreport: {(failedReport.Error != null ? $"Error: '{failedReport.Error}' " : "")}  '{(failedReport.Message != null ? $"Message:'{failedReport.Message}'" : "")}'";
									}
									else if (report.Error != null || report.ErrorMessage != null)
									{
										r = $"Wes Install Report in error: {((report.Error != null) ? $"Error: '{report.Error}'" : "")} {((report.ErrorMessage != null) ? $"Message: '{report.ErrorMessage}'" : "")}";
									}
									else
									{
										r = $"No error from WesInstaller repport found.";

									}
									Progress(new ProgressDetailsKvp { Key = "InstallWes", Advancement = ItemProgress.Failed, Value = wesid, Reason = reason + " " + r});
								}

								// Sub-reports are logged after the progress entry, whatever the
								// install result.
								if (report.Reports != null && report.Reports.Count > 0)
								{
									foreach (var sreport in report.Reports)
									{
										await RecursiveLog(sreport, 1);
									}
								}
							}
							else
							{
								Progress(new ProgressDetailsKvp()
								{
									Key = "InstallWes",
									Advancement = ItemProgress.Failed,
									Value = wesid,
									Reason = $"Remote address '{monitoring}' is unreachable (Tried to ping the device {triesCount} times, and awaited {sw.Elapsed.Seconds} seconds in total) The wes '{wesid}' is declared in watchdoc configuration but was not pushed on the device."
								});
							}
						}
						else
						{
							Progress(new ProgressDetailsKvp { Key = "InstallWes", Advancement = ItemProgress.Failed, Value = wesid, Reason = "Impossible to push wes. Device remote address is unknown." });
						}
					}
					else
					{
						// Without a Wes id, the step is reported as success with a null value.
						Progress(new ProgressDetailsKvp { Key = "InstallWes", Advancement = ItemProgress.Success, Value = null });
					}
				}
			}
			catch (Exception e)
			{
				// Unlike the modify path, the stack trace is included in the reason.
				Progress(new ProgressDetailsKvp { Key = "InstallWes", Advancement = ItemProgress.Failed, Value = wesid, Reason = $"An unexpected exception occured while trying to install Wes. Error was: '{e.Message}'. {e.StackTrace}" });
			}


			if (Sioux.IsInfo)
			{
				Sioux.Info($"{printerName.ToUpperInvariant()} added");
			}

			// Same indentation and labels as the synchronous version in LightModifyQueue. Its only
			// awaits are its own recursive calls, so each call completes before its task is
			// returned.
			async Task RecursiveLog(WesTaskReport wesTaskReport, int depth)
			{
				var indentation = string.Empty;
				for (int i = 0; i < depth; i++)
				{
					indentation += "<><><>";
				}
				depth++;
				logs.Add($"{indentation} [{wesTaskReport.TaskName}] {(wesTaskReport.IsSuccess && !wesTaskReport.IsWarning ? "[SUCCESS]" : "[WARNING]")} [ {(wesTaskReport.Message != null ? $"Message: '{wesTaskReport.Message}'. " : "")} {(wesTaskReport.Error != null ? $"Error: '{wesTaskReport.Error}'" : "")} ]");

				if (wesTaskReport.Subreports != null)
				{
					foreach (var subreport in wesTaskReport.Subreports)
					{
						await RecursiveLog(subreport, depth);
					}
				}
			}

			// Returns the forced id when one was given, otherwise the id taken from the template.
			return (queueId, logs);
		}

		/// <summary>
		/// Returns true only for the five lowercase brand strings listed. The comparison is
		/// case-sensitive, so "Canon" returns false.
		/// </summary>
		private bool WesMustUseAutoSerial(string brand)
		{
			switch (brand)
			{
				case "canon":
				case "lexmark":
				case "samsung":
				case "kyocera":
				case "ricoh":
					return true;

				default:
					return false;
			}
		}
	}

}
