/*
 * Runs scheduled maintenance on a print server: purging old jobs, deleting stale remote queues,
 * deleting queues that are disabled, blacklisted or mismatched, and creating queues for local
 * devices that have none yet. The synchronous ExecuteMaintenance creates an admin token and runs
 * each enabled task in a fixed order, returning one MaintenanceTaskResult per task that ran. The
 * asynchronous overload drives a cluster sequence. A first pass runs with queue creation in
 * simulate mode to collect the group ids the devices would need, and a slave then posts those
 * groups to its master. A second pass with only queue creation enabled builds the queues, and
 * ExecuteSync copies master settings last. The task switches of the passed MaintenanceModel are
 * changed between passes and restored afterwards, so that model is state shared across the whole
 * run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Renvolia.Authentication;
using Renvolia.Diagnostics;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Tools;
using Renvolia.Web.Client;
using Renvolia.Watchdoc.DSP.Rest;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor.WES;
using Renvolia.Watchdoc.Telemetry;
using Renvolia.Watchdoc.Telemetry.Models;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
	#region PnP

	/// <summary>
	/// Keeps no instance state besides the context. Each synchronous maintenance or sync call
	/// creates and registers its own admin token, so calls depend on each other only through the
	/// MaintenanceModel they are given.
	/// </summary>
	public class MaintenanceService
	{
		/// <summary>
		/// Static log sink shared by every instance. Most calls test the matching level flag first,
		/// so message strings are only built when that level is on.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("PnP", "MaintenanceService");

		public MaintenanceService(WatchdocContext context)
		{
			this.Watchdoc = context;
		}

		/// <summary>
		/// All tasks reach queues, spoolers, server identity and the Crystal admin API through this
		/// context.
		/// </summary>
		public WatchdocContext Watchdoc { get; }

		#region Watchdoc API Methods

		private Token CreateAdminToken()
		{
			// A new token is made on every call. It is marked admin and bound to the admin
			// instance before it is registered, so the registered entry already carries those
			// values.
			Token t = this.Watchdoc.Authentication.CreateFakeToken("$MAINTENANCE", "root", null, null, null, null);
			t.IsAdmin = true;
			t.Instance = "$admin";
			// On enregistre le token ainsi que l'identité de l'utilisateur dans le gestionnaire des tokens.
			this.Watchdoc.Authentication.RegisterToken(t);

			return t;
		}

		/// <summary>
		/// Expects config.Delay in seconds, since ExecuteMaintenance converts hours before calling.
		/// It writes the one-hour floor back into config. Example: a Delay of 1800 is raised to
		/// 3600, while a caller's 2 hours arrives as 7200 and is kept.
		/// </summary>
		private MaintenanceTaskResult ExecutePurgeJobs(Token token, PurgeJobsConfigTask config)
		{
			// The delay should last at least 1h
			if (config.Delay < 3600)
			{
				config.Delay = 3600;
			}

			var result = new MaintenanceTaskResult()
			{
				Title = "ExecutePurgeJobs",
				Messages = new List<string>(),
			};


			// One list collects the jobs of every enabled queue, because ListJobs is given the
			// same list each time. Deletion starts only once all queues have been listed.
			List<Job> jobs = new List<Job>();
			int numberOfJobDeleted = 0;
			// Get all job queues (NOT shadow queues or duplicated jobs, other type of queues do not hold jobs)
			var jobQueues = this.Watchdoc.EnumPrinterQueues<JobQueue>(true);
			foreach (var jobQueue in jobQueues)
			{
				// Ignore disabled queues
				if (!jobQueue.IsEnabled)
				{
					continue;
				}

				// Get the job list filtered
				jobQueue.ListJobs(token, jobs, true, null, null);
			}

			// With DeleteAllJobs, any job older than the delay is removed whether it is blocked or
			// not. Otherwise only unblocked jobs older than the delay are removed and blocked ones
			// stay.
			foreach (var job in jobs)
			{
				// Check if all jobs should be deleted
				if (config.DeleteAllJobs)
				{
					// Delete blocked job || unblock job
					bool jobRemoved = RemoveJobs(token, job, config.Delay);
					if (jobRemoved)
					{
						numberOfJobDeleted++;
					}

					continue;
				}

				// Check if IS unblock
				if (job.IsUnblocked)
				{
					bool jobRemoved = RemoveJobs(token, job, config.Delay);
					if (jobRemoved)
					{
						numberOfJobDeleted++;
					}
				}

				// Do not delete blocked job !!
			}

			// Both outcomes report success. A job whose deletion threw is only logged by
			// RemoveJobs and is simply not counted.
			if (numberOfJobDeleted == 0)
			{
				if (Sioux.IsInfo)
				{
					Sioux.Info("Maintenance task found no job to deleted");
				}

				result.IsSuccess = true;
				result.ResultMessage = "No job to delete";
			}
			else
			{
				if (Sioux.IsInfo)
				{
					Sioux.Info(string.Format("Maintenance task has purged {0:N0} job(s)", numberOfJobDeleted));
				}

				result.IsSuccess = true;
				result.ResultMessage = numberOfJobDeleted + " Job(s) deleted";
			}

			return result;
		}

		/// <summary>
		/// Age is the local time minus job.Date, truncated to whole seconds, and the job is deleted
		/// only once that age reaches the delay. Example: with a delay of 3600, a job 90 minutes
		/// old gives 5400, so it is deleted; at 59 minutes (3540) it is kept. Returns true only
		/// when the admin delete call did not throw.
		/// </summary>
		private bool RemoveJobs(Token token, Job job, int delay)
		{
			// Calc the diff date
			int seconds;
			var now = DateTime.Now;
			TimeSpan dif = now.Subtract(job.Date);
			seconds = (int) dif.TotalSeconds;

			if (seconds >= delay)
			{
				try
				{
					this.Watchdoc.Crystal.Jobs.AdminQueuesDeleteJob(token, job.JobId, job.QueueId);

					return true;
				}
				catch (Exception e)
				{
					if (Sioux.IsError)
					{
						Sioux.Error("Cannot remove Job[" + job.JobId + "]", e);
					}

					return false;
				}
			}

			return false;
		}

		/// <summary>
		/// Each queue is tested against a chain of rules and deleted by the first that matches:
		/// disabled, blacklisted driver, blacklisted name, port mismatch, then driver mismatch.
		/// When DeleteDisabledQueues is off, disabled queues go through the same blacklist and
		/// mismatch tests as enabled ones.
		/// </summary>
		private MaintenanceTaskResult ExecuteDeleteQueues(Token token, DeleteQueuesConfigTask config, List<string> driversBlacklist, List<string> namesBlacklist)
		{
			var result = new MaintenanceTaskResult()
			{
				Title = "ExecuteDeleteQueues",
				Messages = new List<string>(),
			};

			var queues = this.Watchdoc.EnumPrinterQueues<JobQueue>(false);

			result.Messages.Add($"ExecuteDeleteQueues, will check {queues.Count} queues");

			int deletedCount = 0;

			foreach (var q in queues)
			{
				if (config.DeleteDisabledQueues && !q.IsEnabled)
				{
					// A positive delay counts hours since DisabledDate. With a delay of 48, a
					// queue disabled 50 hours ago is deleted and one disabled 40 hours ago is
					// kept; a delay of zero or less deletes at once.
					if (config.DeleteDisabledQueuesDelay > 0)
					{
						if (DateTime.Now > q.DisabledDate.AddHours(config.DeleteDisabledQueuesDelay))
						{
							string err = $"The specified delay ({config.DeleteDisabledQueuesDelay}) for disabled queues has expired on queue {q.Name}, deleting this queue.";

							if (Sioux.IsInfo)
							{
								Sioux.Info(err);
							}

							result.Messages.Add(err);

							this.Watchdoc.Crystal.Queues.Delete(token, q.Id, false, false);
							deletedCount++;
						}
					}
					else
					{
						string err = "The queue " + q.Name + " is disabled, deleting this queue now.";

						if (Sioux.IsInfo)
						{
							Sioux.Info(err);
						}

						result.Messages.Add(err);

						this.Watchdoc.Crystal.Queues.Delete(token, q.Id, false, false);
						deletedCount++;
					}
				}
				else
				{
					// The devices come from the queue's Shared and Shadow parts. When either part
					// is absent its device stays null, and the tests that need it are skipped.
					IHALDevice shadowPrinter = null, sharedPrinter = null;
					if (q is JobQueue shared)
					{
						sharedPrinter = shared.Shared?.Device;
						shadowPrinter = shared.Shadow?.Device;
					}

					// Blacklists match by case-insensitive substring, not by equality: an entry
					// "pcl" matches a driver named "Generic PCL 6". A null driver makes the
					// comparison null, which is not >= 0, so it never matches.
					if (sharedPrinter != null)
					{
						// BLACKLIST Test !
						if (driversBlacklist != null && driversBlacklist.Any(name => sharedPrinter.Driver?.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0))
						{
							string err = "The driver '" + sharedPrinter.Driver + "' of the queue " + sharedPrinter.Name + " is blacklisted !";

							if (Sioux.IsInfo)
							{
								Sioux.Info(err);
							}

							result.Messages.Add(err);

							// The last argument takes the config's history flag for this rule. The
							// name rule uses its own flag, and both mismatch rules pass false.
							this.Watchdoc.Crystal.Queues.Delete(token, q.Id, false, config.DeleteBlackListedDriverHistory);
							deletedCount++;
							// continue stops a queue from being tested further once one rule has
							// deleted it.
							continue;
						}

						if (namesBlacklist != null && namesBlacklist.Any(name => sharedPrinter.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0))
						{
							string err = "The name '" + sharedPrinter.Name + "' of the queue is blacklisted !";

							if (Sioux.IsInfo)
							{
								Sioux.Info(err);
							}

							result.Messages.Add(err);

							this.Watchdoc.Crystal.Queues.Delete(token, q.Id, false, config.DeleteBlackListedPrinterHistory);
							deletedCount++;
							continue;
						}
					}

					// Mismatch checks need both devices. Port is compared before driver, each
					// check has its own switch, and the comparison ignores case, so "LPT1:" and
					// "lpt1:" count as equal.
					if (shadowPrinter != null && sharedPrinter != null)
					{
						// PORT and DRIVER Missmatch ?
						if (config.DeletePortMissmatch && !string.Equals(shadowPrinter.Port, sharedPrinter.Port, StringComparison.OrdinalIgnoreCase))
						{
							string err = "The shared '" + sharedPrinter.Name + "' and shadow '" + shadowPrinter.Name + "' devices do not have the same PORT (shared is '" + sharedPrinter.Port + "', shadow is '" + shadowPrinter.Port + "')";

							if (Sioux.IsInfo)
							{
								Sioux.Info(err);
							}

							result.Messages.Add(err);

							this.Watchdoc.Crystal.Queues.Delete(token, q.Id, false, false);
							deletedCount++;
							continue;
						}

						if (config.DeleteDriverMissmatch && !string.Equals(shadowPrinter.Driver, sharedPrinter.Driver, StringComparison.OrdinalIgnoreCase))
						{
							string err = "The shared '" + sharedPrinter.Name + "' and shadow '" + shadowPrinter.Name + "' devices do not have the same DRIVER (shared is '" + sharedPrinter.Driver + "', shadow is '" + shadowPrinter.Driver + "')";

							if (Sioux.IsInfo)
							{
								Sioux.Info(err);
							}

							result.Messages.Add(err);

							this.Watchdoc.Crystal.Queues.Delete(token, q.Id, false, false);
							deletedCount++;
						}
					}
				}
			}

			// Success is reported either way; only ResultMessage shows whether any queue was
			// removed.
			if (deletedCount == 0)
			{
				string err = "DeleteQueues did not remove any printers";

				if (Sioux.IsInfo)
				{
					Sioux.Info(err);
				}

				result.IsSuccess = true;
				result.ResultMessage = err;
			}
			else
			{
				string err = string.Format("DeleteQueues removed {0} printers", deletedCount);

				if (Sioux.IsInfo)
				{
					Sioux.Info(err);
				}

				result.IsSuccess = true;
				result.ResultMessage = err;
			}

			return result;
		}

		/// <summary>
		/// Lists the devices of every spooler and filters out those that cannot or should not get a
		/// queue. For each remaining device with no existing queue, it resolves a group, clones
		/// that group from "default" if missing, and, unless Simulate is set, builds the queue from
		/// the server's XML template. ResultData carries the formatted group ids mapped to display
		/// names, including on the early failure return, so callers can forward them to a master.
		/// </summary>
		private MaintenanceTaskResult CreateQueue(Token token, CreateQueuesConfigTask config, List<string> driversBlacklist, List<string> namesBlacklist, CreateGroupsTask createGroup)
		{
			XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());
			ns.AddNamespace("awd", NAMESPACE);

			var result = new MaintenanceTaskResult()
			{
				Title = "CreateQueue",
				Messages = new List<string>(),
			};

			int createdCount = 0;

			// Filled only when CreateGroupsTask.Format is set. It is keyed by the sanitized group
			// id, so devices resolving to the same id leave one entry, holding the name written
			// last.
			var groupsToCreate = new Dictionary<string, string>();
			string defaultGroup = "default";

			List<IHALDevice> printers = new List<IHALDevice>();
			// Devices are gathered before any filtering. A failure on any spooler therefore ends
			// the whole task with IsSuccess false and no device processed.
			try
			{
				foreach (var spooler in this.Watchdoc.Spoolers.Values)
				{
					printers.AddRange(spooler.EnumDevices());
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				string err = "Failed to get the printing devices list: [" + e.GetType().Name + "] " + e.Message;
				result.ResultMessage = err;
				result.IsSuccess = false;

				Sioux.Warning("Failed to get the printing devices list", e);
				result.ResultData = groupsToCreate;
				return result;
			}

			result.Messages.Add($"CreateQueue, will check {printers.Count:N0} devices");

			// FAIRE ICI LA VERIF DES IMPRIMANTES QUI SONT AJOUTABLE AU SERVEUR (E.G. PAS DANS LA BLACKLIST, ETC...)
			foreach (IHALDevice printer in printers)
			{
				{
					// Filters run in order and the first that applies decides. A null device, a
					// name ending in " Shadow", or an empty id, name or port is skipped silently.
					// Remote devices, blacklisted drivers or names, and rejected port types are
					// skipped with a message.
					if (printer == null)
					{
						// PRINTER IS NULL ! 
						continue;
					}
					else if (printer.Name.EndsWith(" Shadow", StringComparison.OrdinalIgnoreCase))
					{
						// Shadow printers are ignored
						continue;
					}
					else if (string.IsNullOrEmpty(printer.Id))
					{
						// PRINTER's ID IS NULL ! 
						continue;
					}
					else if (string.IsNullOrEmpty(printer.Name))
					{
						// PRINTER's NAME IS NULL !
						continue;
					}
					else if (string.IsNullOrEmpty(printer.Port))
					{
						// PRINTER's PORT IS NULL ! 
						continue;
					}
					else if (printer.IsRemote)
					{
						string err = "[" + printer.Name + "] not added: This printer is a remote printer";
						Sioux.Info(err);
						result.Messages.Add(err);
					}
					else if (driversBlacklist != null && driversBlacklist.Any(driver => (printer.Driver ?? string.Empty).IndexOf(driver, StringComparison.OrdinalIgnoreCase) >= 0))
					{
						string err = "[" + printer.Name + "] not added: The driver: " + printer.Driver + " is BLACKLISTED !";
						Sioux.Info(err);
						result.Messages.Add(err);
					}
					else if (namesBlacklist != null && namesBlacklist.Any(name => printer.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0))
					{
						string err = "[" + printer.Name + "] not added: This name is BLACKLISTED !";
						Sioux.Info(err);
						result.Messages.Add(err);
					}
					else
					{
						// SERIAL, LPT and FILE port types are rejected here. Every other port type
						// still has to pass a port-name test and a brand test before a queue can
						// be created.
						switch (printer.PortType)
						{
							case DevicePortType.SERIAL:
							case DevicePortType.LPT:
							case DevicePortType.FILE:
								// The port is not valid: we wont add it !!!
								string invalidPortMessage = string.Format("[{0}] not added: The port type: '{1}' is not standard", printer.Name, printer.PortType);

								Sioux.Info(invalidPortMessage);
								result.Messages.Add(invalidPortMessage);
								break;
							default:
								// Always filter the Microsoft Ports
								if (printer.Port.StartsWith("Microsoft ", StringComparison.OrdinalIgnoreCase) || printer.Port.StartsWith("TS", StringComparison.OrdinalIgnoreCase))
								{
									// Port names with either of the two filtered prefixes get the
									// same message as a rejected port type.
									string filteredMessage = string.Format("[{0}] not added: The port type: '{1}' is not standard", printer.Name, printer.PortType);

									Sioux.Info(filteredMessage);
									result.Messages.Add(filteredMessage);
								}
								else if (printer.Brand.Equals("Microsoft", StringComparison.OrdinalIgnoreCase))
								{
									// This printer is probably a XPS Printer (included "Microsoft XPS Printer", Fax, PDF printers ...
									string filteredMessage = "[" + printer.Name + "] not added: Microsoft devices are filtered";
									Sioux.Info(filteredMessage);
									result.Messages.Add(filteredMessage);
								}
								else
								{
									// Else make the printer !
									Renvolia.Watchdoc.Queues.JobQueue jobQueue = this.Watchdoc.GetQueueByDeviceName(printer.Name);
									// A queue already bound to this device name means nothing is
									// done for the device: no message is added and groupsToCreate
									// is not touched.
									if (jobQueue == null)
									{
										// Does not exists in this Watchdoc server !
										try
										{
											// Without a format, every device lands in the
											// "default" group. Example: format
											// "split($location,'-',0)" with location "B2-East"
											// formats to "B2"; with empty prefixes and suffixes
											// the id sanitizes to "b2" and the name stays "B2".
											string groupId = defaultGroup;
											string groupName = defaultGroup;

											if (!string.IsNullOrEmpty(createGroup.Format))
											{
												string formatedId = ParseFormatCommand(createGroup.Format, printer);
												groupId = SanitizeGrouId(createGroup.GroupIdPrefix + formatedId + createGroup.GroupIdSuffix);
												groupName = createGroup.GroupNamePrefix + formatedId + createGroup.GroupNameSuffix;
												groupsToCreate[groupId] = groupName;
											}

											// The group lookup and the clone run before the
											// Simulate test. A simulated pass therefore still
											// clones missing groups from "default" on this server.
											Renvolia.Watchdoc.Queues.PrinterQueueGroup group = this.Watchdoc.GetGroup(groupId, false);
											if (group == null)
											{
												// Create the missing group
												this.Watchdoc.Crystal.Queues.CloneGroup(token, "default", groupId, groupName, null, false);

												string err = "Creating group " + groupId;
												Sioux.Info(err);
												result.Messages.Add(err);
											}


											// In simulate mode the rest is skipped: no template is
											// fetched, no queue is created and createdCount stays
											// zero. The group bookkeeping above has already run by
											// this point.
											if (!config.Simulate)
											{
												// GetCreateInfo returns a crystal document for this
												// device and group. Only its config/queue element is
												// edited and later sent to Create, under the id
												// attribute the template assigned.
												string xml = this.Watchdoc.Crystal.Queues.GetCreateInfo(token, printer.Name, groupId);
												var doc = new XmlDocument();
												doc.LoadXml(xml);
												XmlNode queueNode = doc.SelectSingleNode("/awd:crystal/awd:config/queue", ns);

												// A missing node or id throws into the per-device
												// catch below, which records the failure and moves
												// on to the next device.
												if (queueNode == null)
												{
													throw new InvalidOperationException("Missing 'queue' node from XML template");
												}

												string queueId = queueNode.GetAttribute("id", null);
												if (string.IsNullOrEmpty(queueId))
												{
													throw new InvalidOperationException("Missing 'queue/@id' attribut from XML template");
												}

												string err = "Creating queue '" + printer.Name + "' in group " + groupId;
												Sioux.Info(err);
												result.Messages.Add(err);

												// Each flag is written under the queue node's
												// analysis element only when its option is on.
												if (config.ObfuscateHistoryTitles)
												{
													KTL.CreateNodeIfMissing(queueNode, "analysis/obfuscate-title", "true");
												}

												if (config.ObfuscateSpoolTitles)
												{
													KTL.CreateNodeIfMissing(queueNode, "analysis/encrypt-spool-title", "true");
												}

												// WES Injection
												if (config.CreateWes)
												{
													// WES needs a type mapped from the brand and a way
													// to reach the device. That is either a device-ip
													// tag in the template or, without one, a FILE port
													// type with a non-empty port.
													string wesType = WesHelper.GetMatchingWesTypeForBrand(printer.Brand);
													string deviceIP = queueNode.GetTag("device-ip", null);
													bool wesCreationIsPossible = !string.IsNullOrEmpty(wesType);

													// If the device-ip is not specified in the XML, check DevicePortType is FileParallel -> HOSTNAME OR IP
													if (string.IsNullOrEmpty(deviceIP))
													{
														if (printer.PortType != DevicePortType.FILE)
														{
															// If the devicePortType is not File_LPR, we cannot work with it for WES
															wesCreationIsPossible = false;
														}
														else
														{
															// If the Port is Empty, we can't work with it for WES
															if (string.IsNullOrEmpty(printer.Port))
															{
																wesCreationIsPossible = false;
															}
														}
													}

													if (wesCreationIsPossible)
													{
														// Candidates are the configured instances whose type
														// attribute equals the WES type exactly. The profile
														// is attached only when exactly one exists. With
														// zero or several, a message is added and the queue
														// is still created without WES.
														XmlNode instancesNode = Renvolia.Configuration.Config.SelectSingleNode("instances");
														List<XmlNode> instances = new List<XmlNode>();
														foreach (XmlNode instanceNode in instancesNode)
														{
															string instanceType = instanceNode.GetAttribute("type", string.Empty);
															if (string.IsNullOrEmpty(instanceType) || instanceType != wesType)
															{
																continue;
															}

															instances.Add(instanceNode);
														}

														if (instances.Count == 0)
														{
															string wesMessage = "Cannot attach a WES to the printer: " + printer.Name + " because there is no instance of type " + wesType + " for this brand available !";

															Sioux.Info(wesMessage);
															result.Messages.Add(wesMessage);
														}
														else if (instances.Count > 1)
														{
															string wesMessage = "Cannot attach a WES to the printer: " + printer.Name + " because there is multiple instance of type " + wesType + " for this brand available !";

															Sioux.Info(wesMessage);
															result.Messages.Add(wesMessage);
														}
														else
														{
															XmlNode instanceNode = instances[0];
															string instanceId = instanceNode.GetAttribute("id", null);
															if (!string.IsNullOrEmpty(instanceId))
															{
																/* add netpod node into queue doc
																 * 
																 * <awd:crystal>
																 * <awd:config>
																 * <awd:queue>
																 *	 <awd:netpod>
																 *		<awd:wes>
																 *		 <awd:use-ssl>true</awd:use-ssl>
																 *		</awd:wes>
																 *		<awd:box-enabled>true</awd:box-enabled>
																 *		<awd:box-id>$AUTOSERIAL$</awd:box-id>
																 *		<awd:netpod-profile>{GUID_OF_WES_PROFILE}</awd:netpod-profile>
																 *	 </awd:netpod>
																 *	</awd:queue>
																 * </awd:config>
																 * </awd:crystal>
																 */


																KTL.CreateNodeIfMissing(queueNode, "netpod/wes/use-ssl", "true");
																KTL.CreateNodeIfMissing(queueNode, "netpod/box-enabled", "true");

																if (WesHelper.WesRequiresNetpodBoxId(wesType))
																{
																	KTL.CreateNodeIfMissing(queueNode, "netpod/box-id", "$AUTOSERIAL$");
																}

																// The netpod profile is set to the single matching
																// instance's id. box-id gets the literal placeholder
																// only for WES types that require it.
																KTL.CreateNodeIfMissing(queueNode, "netpod/netpod-profile", instanceId);
															}
															else
															{
																string wesMessage = "Cannot attach a WES to the printer: " + printer.Name + " because the instance is invalid";

																Sioux.Info(wesMessage);
																result.Messages.Add(wesMessage);
															}
														}
													}
													else
													{
														// Both notes can be logged for the same device. The
														// WSD note is a warning and appears only when WES
														// could not be attached.
														if (string.IsNullOrEmpty(wesType))
														{
															string wesMessage = "There is no WES available for the device brand: '" + printer.Brand + "'";

															Sioux.Info(wesMessage);
															result.Messages.Add(wesMessage);
														}

														if (printer.PortType == DevicePortType.WSD)
														{
															string wesMessage = "Cannot attach a WES profile: Usage of WSD ports (Web Services for Devices) can cause problems on production serveres! We recommend that you replace them by standard TCP/IP ports.";
															Sioux.Warning(wesMessage);
															result.Messages.Add(wesMessage);
														}
													}
												}

												// Only the edited queue element is sent, not the
												// whole template document.
												xml = queueNode.OuterXml;
												this.Watchdoc.Crystal.Queues.Create(token, queueId, xml);

												string msg = "[" + printer.Name + "] has been created";
												Sioux.Info(msg);
												result.Messages.Add(msg);

												createdCount++;
											}
										}
										catch (Exception e) when (!e.IsFatalError())
										{
											// A per-device error keeps the loop going. The
											// exception message is added twice: once inside the
											// summary and once on its own.
											string err = "Failed to create the queue: [" + printer.Name + "] : " + e.Message;
											Sioux.Error(err);
											result.Messages.Add(err);
											result.Messages.Add(e.Message);
										}
									}
								}

								break;
						}
					}
				}
			}

			// Success is reported whether or not any queue was created; skipped and failed devices
			// show up only in Messages.
			if (createdCount == 0)
			{
				result.IsSuccess = true;

				string msg = "No printer added";
				result.ResultMessage = msg;
				Sioux.Info(msg);
			}
			else
			{
				result.IsSuccess = true;

				string msg = string.Format("{0} printers added", createdCount);
				result.ResultMessage = msg;
				Sioux.Info(msg);
			}

			// ResultData is set on every return path, so HandleDspMaintenanceResponse can read it
			// from this task's result.
			result.ResultData = groupsToCreate;

			return result;
		}

		#endregion

		#region WMPS API Methods

		/// <summary>
		/// Both CreateNamespaceManager and CreateQueue's local manager bind the "awd" prefix to
		/// this value, so XPath expressions in this class can use awd: names.
		/// </summary>
		private const string NAMESPACE = "http://www.vendor.example/XML/Watchdoc/1.1";

		/// <summary>
		/// Created once and shared by every instance.
		/// </summary>
		public static XmlNamespaceManager NS = CreateNamespaceManager();

		/// <summary>
		/// Runs from the NS static field initializer. NAMESPACE is a constant, so it is already
		/// available at that point.
		/// </summary>
		private static XmlNamespaceManager CreateNamespaceManager()
		{
			XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());
			ns.AddNamespace("awd", NAMESPACE);
			return ns;
		}

		/// <summary>
		/// XPath pour récupérer toute balise avec un attribut "type" valant "password".
		/// </summary>
		public const string ALL_TYPE_PASSWORD_XPATH = ".//*[@type=\"password\"]";

		/// <summary>
		/// Parses a crystal document and returns the filter elements whose id starts with "$ROLE_",
		/// ignoring case. Filters without an id get an empty default and are left out. NS is
		/// rebuilt first if it is null, because that public static field can be replaced from
		/// outside.
		/// </summary>
		private static IList<XmlNode> SecurityParser(string xml)
		{
			if (NS == null)
			{
				XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());
				ns.AddNamespace("awd", NAMESPACE);
				NS = ns;
			}

			var doc = new XmlDocument();
			doc.LoadXml(xml);

			// Only the root element is namespace-qualified in this path; config, filters and
			// filter are matched without a namespace.
			var nodes = doc.SelectNodes("/awd:crystal/config/filters/filter", NS);
			if (nodes == null)
			{
				if (Sioux.IsError)
				{
					Sioux.Error("The nodes under /awd:crystal/config/filters/filter are null");
				}

				throw new ArgumentException("Cannot get the filters from the config node", "xml");
			}

			return nodes.Cast<XmlNode>().Where(filter => filter.GetAttribute("id", string.Empty).StartsWith("$ROLE_", StringComparison.OrdinalIgnoreCase)).ToList();
		}

		#region ExecutePurgeRemoteQueues

		/// <summary>
		/// Deletes DSP remote queues whose LastSeenDelay exceeds purgeMinDelay months, counting a
		/// month as 30 days. With purgeMinDelay 6 the threshold is 180 days: a queue last seen 200
		/// days ago is removed, and one seen 150 days ago stays.
		/// </summary>
		private static MaintenanceTaskResult ExecutePurgeRemoteQueues(WatchdocContext context, int purgeMinDelay, bool deleteExternalQueues, int deleteExternalQueuesDelay)
		{
			MaintenanceTaskResult result = new()
			{
				Title = "PurgeRemoteQueues",
				Messages = new(),
			};

			if (Sioux.IsInfo)
			{
				Sioux.Info($"ExecutePurgeRemoteQueues called with a delay of {purgeMinDelay} day(s)");
			}

			var remoteQueues = context.EnumPrinterQueues<PrinterQueue>(false).Where(x => x.Type == QueueType.DspRemote).ToList();
			int i = 0;

			try
			{
				foreach (var printerQueue in remoteQueues)
				{
					// The cast relies on the DspRemote filter applied when the list was built.
					var remoteQueue = (RemoteQueue) printerQueue;
					var span = remoteQueue.LastSeenDelay;
					if (span > TimeSpan.FromDays(purgeMinDelay * 30))
					{
						// Delete the remote queue
						lock (printerQueue)
						{
							// Under the queue lock the queue is disabled if needed, removed from
							// the context, deleted, and a config save is scheduled. SaveLater only
							// marks the save; the write happens in the finally block.
							if (printerQueue.IsEnabled)
							{
								printerQueue.Disable(QueueDisabledReason.Other);
							}

							context.RemovePrinterQueue(printerQueue);
							printerQueue.Delete(true, false);
							Renvolia.Configuration.Config.SaveLater();
						}

						i++;

						string err = $"The remote queue {printerQueue.Id} has been externalized because the lastSeen > {purgeMinDelay} month(s)";
						result.Messages.Add(err);
						if (Sioux.IsInfo)
						{
							Sioux.Info(err);
						}
					}
				}
			}
			finally
			{
				// SaveIfPending runs in finally, so saves scheduled for queues already deleted are
				// written even if a later deletion throws. The exception still propagates after
				// that.
				Renvolia.Configuration.Config.SaveIfPending();
				string msg = $"ExecutePurgeRemoteQueues ended: {i} queues have been externalized.";
				result.IsSuccess = true;
				result.ResultMessage = msg;
				if (Sioux.IsInfo)
				{
					Sioux.Info(msg);
				}
			}

			return result;
		}

		#endregion

		#region ExecuteMaintenance()

		/// <summary>
		/// Runs the enabled tasks in a fixed order: purge jobs, purge remote queues, delete queues,
		/// create queues. It returns one result per task that ran, so the list can be empty. The
		/// token is created before the null check, so a null model still registers a token before
		/// the throw.
		/// </summary>
		public List<MaintenanceTaskResult> ExecuteMaintenance(MaintenanceModel maintenanceConfig)
		{
			if (Sioux.IsInfo)
			{
				Sioux.Info("Maintenance API called");
			}

			// On ouvre une session administrateur avec le login du WMPS
			Token token = CreateAdminToken();

			if (maintenanceConfig == null)
			{
				// This should never never never happen !!!!
				throw new InvalidOperationException("Could not execute maintenance locally because no maintenanceConfig were provided.");
			}

			List<MaintenanceTaskResult> maintenanceTaskResults = new List<MaintenanceTaskResult>(3);

			if (maintenanceConfig.PurgeJobsTask.IsEnabled)
			{
				// Converts the configured hours to seconds and writes the value back into the
				// model. For example, 24 becomes 86400, and 0 stays 0 until ExecutePurgeJobs
				// raises it to 3600.
				maintenanceConfig.PurgeJobsTask.Delay = maintenanceConfig.PurgeJobsTask.Delay * 3600;
				maintenanceTaskResults.Add(ExecutePurgeJobs(token, maintenanceConfig.PurgeJobsTask));
			}

			if (maintenanceConfig.PurgeQueuesTask.IsEnabled)
			{
				// This task works on the context directly and does not use the admin token.
				MaintenanceTaskResult taskResult = ExecutePurgeRemoteQueues(this.Watchdoc, maintenanceConfig.PurgeQueuesTask.Delay, maintenanceConfig.PurgeQueuesTask.DeleteQueue, maintenanceConfig.PurgeQueuesTask.DeleteQueueDelay);
				maintenanceTaskResults.Add(taskResult);
			}

			if (maintenanceConfig.DeleteQueuesTask.IsEnabled)
			{
				maintenanceTaskResults.Add(ExecuteDeleteQueues(token, maintenanceConfig.DeleteQueuesTask, maintenanceConfig.DriversBlacklist, maintenanceConfig.NamesBlacklist));
			}

			if (maintenanceConfig.CreateQueuesTask.IsEnabled)
			{
				var taskResult = CreateQueue(token, maintenanceConfig.CreateQueuesTask, maintenanceConfig.DriversBlacklist, maintenanceConfig.NamesBlacklist, maintenanceConfig.CreateGroupsTask);
				// On a slave the list is returned right here, before the closing log line.
				// HandleDspMaintenanceResponse then reads the groups from ResultData.
				Dictionary<string, string> groupsToCreate = taskResult.ResultData;
				maintenanceTaskResults.Add(taskResult);

				// We only need to answer for SLAVE Server, if this server is  MASTER, then it already done whats needs to be done
				if (this.Watchdoc.Server.Type == WatchdocServerType.Slave)
				{
					if (Sioux.IsDebug)
					{
						Sioux.Debug("Sending back the groups to create " + string.Join("|", groupsToCreate));
					}

					return maintenanceTaskResults;
				}
			}

			if (Sioux.IsInfo)
			{
				Sioux.Info("Maintenance API ended");
			}

			return maintenanceTaskResults;
		}

		#endregion
		
		#region Cluster Maintenance API

		/// <summary>
		/// Logs every task result and its messages at info level. It returns the ResultData of the
		/// first result with a non-empty one, or null when none has one or the list is null. Only
		/// CreateQueue sets ResultData in this class.
		/// </summary>
		private static Dictionary<string, string> HandleDspMaintenanceResponse(List<MaintenanceTaskResult> maintenanceTaskResults)
		{
			if (Sioux.IsDebug)
			{
				Sioux.Debug("Maintenance on this server ended.");
			}

			if (maintenanceTaskResults != null)
			{
				if (Sioux.IsInfo)
				{
					Sioux.Info("Maintenance Operation Details:");
					foreach (MaintenanceTaskResult maintenanceTaskResult in maintenanceTaskResults)
					{
						Sioux.Info("Maintenance Task: " + maintenanceTaskResult.Title + ". ended: " + (maintenanceTaskResult.IsSuccess ? "Success" : "Error") + ". Result message is: " + maintenanceTaskResult.ResultMessage + ". Operation detail:");
						foreach (string maintenanceTaskMessage in maintenanceTaskResult.Messages)
						{
							Sioux.Info(maintenanceTaskMessage);
						}
					}
				}

				// Check if any task result has returned a groups to create collections
				var needGroups = maintenanceTaskResults.FirstOrDefault(task => task.ResultData != null && task.ResultData.Count > 0);
				if (needGroups?.ResultData != null && needGroups.ResultData.Count > 0)
				{
					if (Sioux.IsInfo)
					{
						Sioux.Info(string.Format("This server has created {0} groups: {1}", needGroups.ResultData.Count, string.Join("|", needGroups.ResultData.Select(x => x.Key))));
					}

					return needGroups.ResultData;
				}

				if (Sioux.IsInfo)
				{
					Sioux.Info("This server did not create any group.");
				}
			}
			else if (Sioux.IsWarning)
			{
				Sioux.Warning("MaintenanceTaskResults after executing maintenance is null.");
			}

			return null;
		}

		/// <summary>
		/// Runs a full local pass and extracts the group dictionary from it. Every enabled task,
		/// including real purges and deletions, executes here; when the caller has set Simulate,
		/// only queue creation itself is held back.
		/// </summary>
		private Dictionary<string, string>? GetGroupsToCreate(MaintenanceModel maintenanceConfig)
		{
			List<MaintenanceTaskResult> maintenanceTaskResults = ExecuteMaintenance(maintenanceConfig);

			// handle response made by execute maintenance MasterSlave-side
			// here return group to create
			return HandleDspMaintenanceResponse(maintenanceTaskResults);
		}

		/// <summary>
		/// The path is fixed and relative. It is posted through the client built for the master
		/// target in the asynchronous ExecuteMaintenance.
		/// </summary>
		private string GenerateCreateGroupsUri()
		{
			// hardcoded and always v1.0.
			// this is not a WMPS API Call !! We're calling directly the Remote Agent Model
			return "/api/1.0/telemetry/server/creategroups";
		}

		/// <summary>
		/// Drives the cluster sequence: a simulated pass to learn the groups, a POST of those
		/// groups to the master, a real queue-creation pass, then ExecuteSync. shouldSkip stays
		/// true if the first part returns early, so on the master path neither the creation pass
		/// nor the sync step runs.
		/// </summary>
		public async Task ExecuteMaintenance(SynchronizeMasterWithSlavesConfig syncConfig, MaintenanceModel maintenanceConfig, CancellationToken ct)
		{
			bool shouldSkip = true;
			try
			{
				//
				// CreateQueues & CreateGroups Task Handling from slave to master
				//

				//
				// FIRST: Create the group if needed
				//

				maintenanceConfig.CreateQueuesTask.Simulate = true;
				// Simulate is forced on just before this call, so this pass resolves groups and
				// runs the other enabled tasks without creating queues.
				Dictionary<string, string>? groupsToCreate = GetGroupsToCreate(maintenanceConfig);

				//
				// SECOND: Create groups on master if needed
				//
				if (maintenanceConfig.CreateGroupsTask.IsEnabled && groupsToCreate != null && groupsToCreate.Count > 0)
				{
					(bool success, var validTarget) = this.Watchdoc.QueueInstallerService.IsServerValidTarget();
					// A true success is treated as this server being the master itself. The method
					// then returns at once, skipping the real creation pass and the sync step.
					if (success)
					{
						if (Sioux.IsWarning)
						{
							Sioux.Warning("This server is master, and was trying to execute CreateGroupTask as a slave.");
						}

						// This is probably a MASTER server, we've already done what we needed
						return;
					}

					if (Sioux.IsInfo)
					{
						Sioux.Info("Sending the new groups to master: uri: '" + validTarget + "' -   (" + string.Join("|", groupsToCreate.Select(x => x.Key)) + ")");
					}

					// The client is built for the target returned by IsServerValidTarget. The
					// payload is the CreateGroupsTask settings plus the new group ids and names,
					// serialized as UTF-8 JSON.
					using (var httpClient = this.Watchdoc.QueueInstallerService.CreateWebClient(validTarget, 300, 300, 300))
					{
						string uri = GenerateCreateGroupsUri();

						var createGroupsConfig = new CreateGroupsAndRoleConfig
						{
							CreateGroupsTask = maintenanceConfig.CreateGroupsTask,
							NewGroupsToCreate = groupsToCreate
						};

						var result = await httpClient.PostAsync(uri, Encoding.UTF8.GetBytes(CrystalJson.Serialize(createGroupsConfig)).AsSlice(), ct);

						// A response body is read as the master's list of task results and logged
						// like local results. With no body, only the status code and reason are
						// logged and the run continues.
						if (result.Response.HasBody)
						{
							var messageResult = CrystalJson.Deserialize<List<MaintenanceTaskResult>>(result.Response.Body.ToStringUtf8());
							if (Sioux.IsInfo)
							{
								Sioux.Info("Maintenance Operation Details:");
							}

							foreach (MaintenanceTaskResult maintenanceTaskResult in messageResult)
							{
								if (Sioux.IsInfo)
								{
									Sioux.Info("Maintenance Task: " + maintenanceTaskResult.Title + ". ended: " + (maintenanceTaskResult.IsSuccess ? "Success" : "Error") + ". Result message is: " + maintenanceTaskResult.ResultMessage + ". Operation detail:");
								}

								foreach (string maintenanceTaskMessage in maintenanceTaskResult.Messages)
								{
									Sioux.Info(maintenanceTaskMessage);
								}
							}
						}
						else
						{
							if (Sioux.IsWarning)
							{
								Sioux.Warning(string.Format(
									"An error occurred while contacting master ({0} - {1}) in order to execute the CreateGroupsTask, status code is: '{2}' error is: '{3}'",
									validTarget, uri, result.Response.StatusCode, result.Response.ReasonPhrase));
							}
						}
					}
				}
				else
				{
					if (Sioux.IsInfo)
					{
						if (!maintenanceConfig.CreateGroupsTask.IsEnabled)
						{
							Sioux.Info("CreateGroupsTask is disabled.");
						}
						else if ((groupsToCreate?.Count ?? 0) == 0)
						{
							Sioux.Info("No new group to create.");
						}
					}
				}

				// Reached only when nothing threw and the master path did not return, whether or
				// not groups were sent.
				shouldSkip = false; // This server has already created its group
			}
			catch (Exception e)
			{
				if (Sioux.IsError)
				{
					Sioux.Error("An unexpected exception occured while executing maintenance on this server.", e);
				}

				// Rethrown after logging, so a failure in the simulated pass or the master call
				// stops the run before the creation and sync steps.
				throw;
			}

			if (!shouldSkip)
			{
				// The five task switches are saved here so the finally block can restore them
				// after the creation-only pass below.
				bool doMaintenance = maintenanceConfig.PurgeJobsTask.IsEnabled;
				bool doPurgeQueuesTask = maintenanceConfig.PurgeQueuesTask.IsEnabled;
				bool doDeleteQueueTask = maintenanceConfig.DeleteQueuesTask.IsEnabled;
				bool doCreateGroupTask = maintenanceConfig.CreateGroupsTask.IsEnabled;
				bool doCreateQueueTask = maintenanceConfig.CreateQueuesTask.IsEnabled;

				//
				// THIRD And Last: Synchronize slave master
				//
				try
				{
					// This server is not master, and its groups are created on master.
					// Execute local queue/map/route creation now
					if (Sioux.IsInfo)
					{
						Sioux.Info("Will now create the queues on this server ended.");
					}

					// Every task but queue creation is switched off, so the second pass does not
					// purge or delete again. Turning Simulate off makes CreateQueue build the
					// queues this time.
					maintenanceConfig.PurgeJobsTask.IsEnabled = false;
					maintenanceConfig.PurgeQueuesTask.IsEnabled = false;
					maintenanceConfig.DeleteQueuesTask.IsEnabled = false;
					maintenanceConfig.CreateGroupsTask.IsEnabled = false;

					maintenanceConfig.CreateQueuesTask.Simulate = false;

					List<MaintenanceTaskResult> maintenanceTaskResults = ExecuteMaintenance(maintenanceConfig);

					// The returned groups are not used here; this call serves only to log the
					// second pass.
					HandleDspMaintenanceResponse(maintenanceTaskResults);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					if (Sioux.IsError)
					{
						Sioux.Error("An error occured while executing the maintenance task on this server", e);
					}

					// Rethrown after logging; the finally block still restores the task switches
					// first.
					throw;
				}
				finally
				{
					// The switches go back to their saved values, but Simulate is set to true
					// rather than restored, so the model always leaves in simulate mode.
					maintenanceConfig.PurgeJobsTask.IsEnabled = doMaintenance;
					maintenanceConfig.PurgeQueuesTask.IsEnabled = doPurgeQueuesTask;
					maintenanceConfig.DeleteQueuesTask.IsEnabled = doDeleteQueueTask;
					maintenanceConfig.CreateGroupsTask.IsEnabled = doCreateGroupTask;
					maintenanceConfig.CreateQueuesTask.IsEnabled = doCreateQueueTask;
					maintenanceConfig.CreateQueuesTask.Simulate = true;
				}
			}

			//
			// FORTH: config sync task handling
			//
			try
			{
				// Sync runs only on a slave with SyncTask enabled. ExecuteSync checks the slave
				// role again and throws otherwise.
				if (maintenanceConfig.SyncTask.IsEnabled && this.Watchdoc.Server.Type == WatchdocServerType.Slave)
				{
					if (Sioux.IsInfo)
					{
						Sioux.Info("ExecuteSync called for this server");
					}

					ExecuteSync(syncConfig);
				}
				else
				{
					if (Sioux.IsDebug)
					{
						Sioux.Debug(
							"Won't sync with master because: "
							+ ((!maintenanceConfig.SyncTask.IsEnabled) ? "SyncTask is disabled" : "")
							+ " "
							+ ((this.Watchdoc.Server.Type != WatchdocServerType.Slave) ? "This server is not a slave" : "")
						);
					}
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.IsError)
				{
					Sioux.Error("An error occured while executing the maintenance task on this server", e);
				}

				throw;
			}
		}

		/// <summary>
		/// Copies master settings onto this slave: the notification configuration and, separately,
		/// instance definitions and optionally the default instance, each under its own SyncConfig
		/// switch. Notification failures are logged as warnings and skipped, and a failing instance
		/// is logged while the loop continues. An instances document that fails to parse is not
		/// caught and propagates.
		/// </summary>
		public void ExecuteSync(SynchronizeMasterWithSlavesConfig syncConfig)
		{
			if (Sioux.IsInfo)
			{
				Sioux.Info("SynchronizeWithMasterInfos() API called");
			}

			if (this.Watchdoc.Server.Type != WatchdocServerType.Slave)
			{
				throw new InvalidOperationException("This server is not a slave ! Cannot execute SynchronizeWithMasterInfos()");
			}

			// On ouvre une session administrateur avec le login du WMPS
			Token token = CreateAdminToken();

			// Checked after the token is registered, so a null config still leaves a registered
			// token behind.
			if (syncConfig == null)
			{
				throw new InvalidOperationException("Cannot execute SynchronizeWithMasterInfos() the syncConfig is empty !");
			}

			// Sync notifications
			if (syncConfig.SyncConfig.SyncNotifications)
			{
				if (Sioux.IsInfo)
				{
					Sioux.Info("Synchronising notifications with master infos...");
				}

				try
				{
					string msgNotificationsConfiguration = syncConfig.NotificationsConfiguration;
					var doc = new XmlDocument();
					doc.LoadXml(msgNotificationsConfiguration);

					// Password-typed elements anywhere in the document lose their etag attribute
					// before the config is applied. The XPath has no prefixes, so it needs no
					// namespace manager.
					XmlNodeList passwordNodes = doc.SelectNodes(ALL_TYPE_PASSWORD_XPATH);
					if (passwordNodes != null && passwordNodes.Count > 0)
					{
						foreach (XmlNode passwordNode in passwordNodes)
						{
							if (passwordNode.Attributes?["etag"] != null)
							{
								passwordNode.Attributes.RemoveNamedItem("etag");
							}
						}
					}

					// Only the config element is pushed. A document without /awd:crystal/config is
					// accepted without error and changes nothing.
					XmlNode? specificConfigNode = doc.SelectSingleNode("/awd:crystal/config", NS);
					if (specificConfigNode != null)
					{
						this.Watchdoc.Crystal.AdminServiceSetConfig(token, specificConfigNode.OuterXml);
					}

					if (Sioux.IsInfo)
					{
						Sioux.Info("Notifications configuration ended");
					}
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning("Error while updating notification configuration: " + e.Message);
					}
				}
			}

			// Sync Instances
			bool syncDefaultInstance = syncConfig.SyncConfig.SyncDefaultInstance;
			if (syncConfig.SyncConfig.SyncInstances)
			{
				if (Sioux.IsInfo)
				{
					Sioux.Info("Synchronising instances with master infos...");
				}

				string msgInstancesConfiguration = syncConfig.InstancesConfiguration;
				var doc = new XmlDocument();
				doc.LoadXml(msgInstancesConfiguration);

				// Instances without an id attribute are skipped; each other one is sent whole as
				// its OuterXml.
				XmlNodeList nodes = doc.SelectNodes("/awd:crystal/config/instances/instance", NS);
				if (nodes != null)
				{
					foreach (XmlNode node in nodes)
					{
						string id = node.GetAttribute("id", null);

						if (!string.IsNullOrEmpty(id))
						{
							try
							{
								this.Watchdoc.Crystal.AdminInstanceUpdateInfo(token, id, node.OuterXml);
							}
							catch (Exception e) when (!e.IsFatalError())
							{
								if (Sioux.IsError)
								{
									Sioux.Error("Error while updating the instance [" + id + "]: [" + e.GetType().Name + "] " + e.Message);
								}
							}
						}
					}

					// The default instance is synchronised only inside the instances branch, so
					// SyncDefaultInstance has no effect when SyncInstances is off.
					if (syncDefaultInstance)
					{
						if (Sioux.IsInfo)
						{
							Sioux.Info("Synchronising default instance with master infos...");
						}

						// This path has no leading slash, so it is resolved from the document
						// node. The element's text is taken as the instance id.
						XmlNode node = doc.SelectSingleNode("awd:crystal/config/instances/default-instance", NS);
						if (node != null)
						{
							try
							{
								this.Watchdoc.Crystal.AdminInstanceSetDefault(token, node.InnerText);
							}
							catch (Exception e) when (!e.IsFatalError())
							{
								if (Sioux.IsError)
								{
									Sioux.Error("Error while setting the default instance [" + node.InnerText + "]: [" + e.GetType().Name + "] " + e.Message);
								}
							}
						}
					}
				}
			}

			if (Sioux.IsInfo)
			{
				Sioux.Info("SynchronizeWithMasterInfos() API ended.");
			}
		}

		#endregion

		#region Specific tools used for MaintenanceAPI

		// Find a ( following by a , or a ) text between cannot have ( or the ) caracter
		private readonly static Regex GetInternalFunction
			= new Regex("[^(,]+\\([^()]+\\)", RegexOptions.Compiled);

		// Find anything that is not a letter
		private readonly static Regex RemoveNumber
			= new Regex("[^a-zA-Z]", RegexOptions.Compiled);

		/// <summary>
		/// Turns a group format into text in three steps: ParseArgs replaces $ variables,
		/// ResolveCommand evaluates calls innermost first, and EscapeString restores parentheses
		/// that came from device data. Example: "uppercase(keep($name,3))" with name "prn-floor2"
		/// becomes "uppercase(keep(prn-floor2,3))". The regex first matches the inner
		/// "keep(prn-floor2,3)", giving "prn", and then "uppercase(prn)" gives "PRN".
		/// </summary>
		private string ParseFormatCommand(string format, IHALDevice device)
		{
			if (string.IsNullOrEmpty(format))
			{
				return format;
			}

			// parse arguments
			string result = ParseArgs(format, device);

			// parse commands
			int firstParenthesis = format.IndexOf(';');

			// If there is no ";" separator in the main format command line, we can analyse for function beetween ( )
			// if function is present in the format, we need to evaluate the result !
			// If there is a ";" separator, there is no need to analyse, it's just raw text (literal delimited by ; )
			if (firstParenthesis < 0)
			{
				// The loop stops when no "(" is left, or when the regex finds nothing, in which
				// case the text is returned without the final unescape. It also stops when
				// ResolveCommand returns its input unchanged, as an unknown name such as "foo(x)"
				// does. A null from a failed command makes Replace remove that call text.
				while (result.Contains("("))
				{
					Match m = GetInternalFunction.Match(result);
					string subFormat = m.Value;
					if (!string.IsNullOrEmpty(subFormat))
					{
						// This is a parameter !
						string value = ResolveCommand(subFormat);
						if (value == subFormat)
						{
							break;
						}

						result = result.Replace(subFormat, value);
					}
					else
					{
						return result;
					}
				}
			}

			// Escape command
			result = EscapeString(result, false);

			return result;
		}

		/// <summary>
		/// Substitutes $name, $location, $srvname and $mastersrvname, passing each value through
		/// EscapeString with protect on so its parentheses are not read as calls. An empty value
		/// escapes to null, so Replace removes the variable: "bat-$location" with no location
		/// becomes "bat-".
		/// </summary>
		private string ParseArgs(string commandLine, IHALDevice device)
		{
			var server = this.Watchdoc.Server;

			// $name
			string result = commandLine;
			if (result.Contains("$name"))
			{
				result = result.Replace("$name", EscapeString(device.Name, true));
			}

			// $location
			if (result.Contains("$location"))
			{
				result = result.Replace("$location", EscapeString(device.Location, true));
			}

			// $srvname
			if (result.Contains("$srvname"))
			{
				result = result.Replace("$srvname", EscapeString(server.Name, true));
			}

			// $mastersrvname
			if (result.Contains("$mastersrvname"))
			{
				// Uses the Id from the master/slave info, or this server's name when that info is
				// null.
				var infos = TelemetrySender.GenerateMasterSlaveInfos(server);
				string masterName = infos != null ? infos.Id : server.Name;
				result = result.Replace("$mastersrvname", EscapeString(masterName, true));
			}

			return result;
		}

		/// <summary>
		/// With protect on, "(" and ")" become typographic quotes so the call regex skips them;
		/// with protect off, those quotes are turned back. For example, a name "PRN (2F)" reads
		/// "PRN “2F”" during evaluation and ends as "PRN (2F)". Null or empty input returns null,
		/// not an empty string.
		/// </summary>
		private string EscapeString(string result, bool protect)
		{
			if (string.IsNullOrEmpty(result))
			{
				return null;
			}

			if (protect)
			{
				// Replace the ( or ) bt the appropriate caracter
				if (result.IndexOf('(') >= 0)
				{
					result = result.Replace('(', '“');
				}

				if (result.IndexOf(')') >= 0)
				{
					result = result.Replace(')', '”');
				}
			}
			else
			{
				// Replace the ( or ) bt the appropriate caracter
				if (result.IndexOf('“') >= 0)
				{
					result = result.Replace('“', '(');
				}

				if (result.IndexOf('”') >= 0)
				{
					result = result.Replace('”', ')');
				}
			}

			return result;
		}

		/// <summary>
		/// Evaluates one "name(args)" call. The text between the first "(" and the last character
		/// is split on commas, so an argument cannot contain a comma. Unknown names return the
		/// input unchanged. Any exception, such as a missing argument, is logged and gives null.
		/// </summary>
		private string ResolveCommand(string format)
		{
			string cmd = format;
			string result = format;

			try
			{
				// Extract command name
				string[] args = null;
				int firstParenthesis = cmd.IndexOf('(');
				// If "(" is absent or at index 0, args stays null and every known command then
				// throws the corrupted-format error.
				if (firstParenthesis > 0)
				{
					args = cmd.Substring(firstParenthesis + 1, cmd.Length - firstParenthesis - 2).Split(new char[] {','});
					cmd = cmd.Substring(0, firstParenthesis);
				}

				// Extract arguments
				switch (cmd.Trim().ToLowerInvariant())
				{
					case "keep":
					{
						// keep(text,n): an n larger than the text returns it whole, 0 returns
						// empty, a negative n keeps the last |n| characters and a positive n the
						// first n. "keep(ABCDEF,4)" gives "ABCD" and "keep(ABCDEF,-2)" gives "EF".
						// A missing n leaves 0.
						int chars = 0;

						if (args != null)
						{
							result = args[0];
							if (args.Length > 1)
							{
								chars = args[1].Trim().ToInt32(0);
							}
						}
						else
						{
							throw new ArgumentException("The format string is corrupted !");
						}

						if (chars > result.Length)
						{
							return result;
						}

						if (chars == 0)
						{
							return string.Empty;
						}

						if (chars < 0)
						{
							return result.Substring(result.Length + chars); // chars est negative, donc ici on soustrait (donc on rajoute)
						}

						return result.Substring(0, chars);
					} //Fin keep

					case "cut":
					{
						// cut(text,start,end): a positive start drops that many leading
						// characters, then a positive end keeps the first end of what is left, so
						// "cut(ABCDEF,2,3)" gives "CDE". A negative start drops |start| trailing
						// characters and end then keeps the last end, so "cut(ABCDEF,-2,3)" gives
						// "BCD". Values too large give empty or leave the text whole instead of
						// throwing.
						int start = 0, end = 0;
						if (args != null)
						{
							result = args[0];
							if (args.Length > 1)
							{
								start = args[1].Trim().ToInt32(0);
							}

							if (args.Length > 2)
							{
								end = args[2].Trim().ToInt32(0);
							}
						}
						else
						{
							throw new ArgumentException("The format string is corrupted !");
						}

						if (start < 0)
						{
							// idem.E.g C# start est en réalité la longueur restante
							result = -start >= result.Length ? string.Empty : result.Substring(0, result.Length + start); // start est négative (donc on soustrait ici)

							if (end > 0)
							{
								result = end >= result.Length ? result : result.Substring(result.Length - end); // idem.
							}
						}
						else
						{
							// E.G C#
							//		StartIndex: est un indice du string
							//		Length: Chiffre de caractère qui doit rester

							// C# Spec: ArgumentOutOfRangeException // startIndex is not a position within this instance.-or-startIndex plus length indicate a position not within this instance. 
							if (start > 0)
							{
								result = start >= result.Length ? string.Empty : result.Substring(start);
							}

							// C# Spec : ArgumentOutOfRangeException // length is less than zero. -or-startIndex plus length indicate a position not within this instance. 
							if (end > 0)
							{
								result = end >= result.Length ? result : result.Substring(0, end);
							}
						}

						break;
					}

					case "split":
					{
						// split(text,'c',i): quotes are trimmed from the second argument and its
						// first character becomes the separator. An index past the end returns the
						// last piece and a negative one the first, so "split(a-b-c,'-',1)" gives
						// "b" and index 5 gives "c". A missing index leaves 0.
						int splitIndex = 0;
						if (args != null)
						{
							result = args[0];
							char splitBy = args[1].TrimStart().Trim(new char[] {'\''})[0];

							if (args.Length > 2)
							{
								splitIndex = args[2].Trim().ToInt32(0);
							}

							string[] resSplit = result.Split(new char[] {splitBy});

							if (splitIndex >= resSplit.Length)
							{
								return resSplit[resSplit.Length - 1];
							}

							if (splitIndex < 0)
							{
								return resSplit[0];
							}

							return resSplit[splitIndex];
						}
						else
						{
							throw new ArgumentException("The format string is corrupted !");
						}
					}

					// uppercase, lowercase and delnumber use only the first argument, and concat
					// joins the first two. delnumber drops every character outside A–Z and a–z, so
					// "Floor-2B" becomes "FloorB".
					case "uppercase":
						if (args == null)
						{
							throw new ArgumentException("The format string is corrupted !");
						}

						return args[0].ToUpperInvariant();
					case "lowercase":
						if (args == null)
						{
							throw new ArgumentException("The format string is corrupted !");
						}

						return args[0].ToLowerInvariant();

					case "concat":
						if (args == null)
						{
							throw new ArgumentException("The format string is corrupted !");
						}

						return args[0] + args[1];
					case "delnumber":
						if (args == null)
						{
							throw new ArgumentException("The format string is corrupted !");
						}

						return RemoveNumber.Replace(args[0], "");
				}

				// Reached by cut, which breaks out with its trimmed text, and by unknown command
				// names, which leave result equal to the input.
				return result;
			}
			catch (Exception e)
			{
				if (Sioux.IsError)
				{
					Sioux.Error("An error occured while trying to parse the command '" + format + "'", e);
				}

				return null;
			}
		}

		/// <summary>
		/// Lower-cases the id, strips accents and whitespace, shortens a fixed list of words and
		/// keeps only a–z, digits, "_" and "-". It prefixes "g" when the id would start with a
		/// digit. "groupe" is replaced before "group", so no stray "e" remains. Example: "1er
		/// Etage" becomes "1eretage", then "1eretg", then "g1eretg"; "site_B2" becomes "_b2".
		/// </summary>
		private string SanitizeGrouId(string groupId)
		{
			if (string.IsNullOrEmpty(groupId))
			{
				return null;
			}

			// Remove accents and spaces
			string sanitizedName = KTL.RemoveAccents(groupId).ToLowerInvariant().Replace(" ", "").Replace("\t", "");

			// Replace usual unecessary text
			sanitizedName = sanitizedName.Replace("groupe", "");
			sanitizedName = sanitizedName.Replace("group", "");
			sanitizedName = sanitizedName.Replace("equipe", "eq");
			sanitizedName = sanitizedName.Replace("batiment", "bat");
			sanitizedName = sanitizedName.Replace("site", "");
			sanitizedName = sanitizedName.Replace("imprimante", "prn");
			sanitizedName = sanitizedName.Replace("copieur", "mfp");
			sanitizedName = sanitizedName.Replace("etage", "etg");

			// remove things that are not in the valid caracters
			sanitizedName = KTL.FilterChars(sanitizedName, "0123456789abcdefghijklmnopqrstuvwxyz_-");

			//attribut name cannot be a digit. If it's a digit, add g from group. 

			if (string.IsNullOrEmpty(sanitizedName))
			{
				// The fallback is built after the word replacements and the character filter, so
				// it goes through neither of them.
				sanitizedName = "group_" + DateTime.Now.ToDateTimeString();
			}

			if ("0123456789".IndexOf(sanitizedName[0]) >= 0)
			{
				sanitizedName = "g" + sanitizedName;
			}

			return sanitizedName;
		}

		#endregion

		#endregion        
	}

	#endregion
}
