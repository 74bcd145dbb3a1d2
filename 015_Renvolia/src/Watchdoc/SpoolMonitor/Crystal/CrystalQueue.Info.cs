/*
 * Builds the XML responses that an administration client reads about print queues. These cover the
 * list of queues in error, the full detail of one queue, its pricing view and its security view.
 * Each public entry point checks the session with CheckSecurityIsAdmin and gets back a token. It
 * then opens a response on the shared s_builder, appends sections in a fixed order and returns
 * CloseResponse. The two DSP overloads let a caller render a device session with or without a live
 * handler. Configuration XML is password-censored unless the token's account is
 * SystemAuthority.ToolAccount. Out-of-memory errors are logged as fatal and rethrown as they are,
 * while every other failure is wrapped by CrystalAWD.ReportError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Globalization.Wml;
using Renvolia.Payment.Pmv;
using Renvolia.Printing.Ipp.Server;
using Renvolia.Serialization.Xml;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;
using Renvolia.Watchdoc.GeoSites;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Ipp;
using Renvolia.Watchdoc.Logging;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Statistics;
using Renvolia.WES;

// ReSharper disable InconsistentNaming
namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{
	public partial class CrystalQueue
	{

		#region Monitoring

		/// <summary>
		/// Lists every queue the context reports as being in error, under an awd:queues root. The
		/// root carries the view name and the overall queue, job, job-queue and remote-queue
		/// counts. Per-queue configuration, devices, monitors and contacts are added only for
		/// enabled queues when the product-family check passed.
		/// </summary>
		public string MonitoringListErrors(string session_id, string view)
		{
			try
			{
				// The starting tick count is kept so the whole listing can be timed at the end.
				long start = HiPerfTimer.Ticks;
				Token token = this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.All);
				// Computed once before the loop and reused for every queue, so the product-family
				// check is not repeated per queue.
				bool isQueueErrorAuthorized = this.Crystal.CheckProductFamily(CrystalProducts.All);

				if (Sioux.IsVerbose) Sioux.Verbose(string.Format("CrystalQueue.ListErrors({0}) by {1}", view, token));

				var wml = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false);

				// commence la réponse
				StringBuilder sb = s_builder.OpenResponse(null);

				//Resource Ip Info
				OutputPrintSystemInfo(sb, this.Context.PrintSystem);

				// détails des exceptions
				var queues = this.Context.GetPrinterQueuesWithErrors();

				// The root element takes its totals from the context and not from the error list,
				// so "total" counts all queues and not just the ones listed below it.
				s_builder.Write(sb, "<awd:queues", 0).WriteAttribute(sb, "view", view).WriteAttribute(sb, "total", this.Context.PrinterQueuesCount).WriteAttribute(sb, "jobs", this.Context.JobCount).WriteAttribute(sb, "fir", this.Context.JobQueueCount).WriteAttribute(sb, "fil", this.Context.RemoteQueueCount).WriteLine(sb, ">", 1);
				foreach (var queue in queues)
				{
					// A disabled queue still gets its basic state element, but none of the
					// detailed children inside the if block.
					bool isQueueAuthorized = queue.IsEnabled && isQueueErrorAuthorized;
					//get detailled queue state
					OutputQueueInfo(sb, queue, false, false, null, wml, CrystalQueueDetails.All);
					if (isQueueAuthorized)
					{
						s_builder.Write(sb, "<awd:config>", 1);
						// Only the tool account sees the raw node; any other account gets the node
						// with its descendant passwords censored.
						sb.Append((token.Account == SystemAuthority.ToolAccount ? queue.ConfigNode.Node : this.Context.SecureConfig.GetDescendantsPasswordCensoredNode(queue.ConfigNode.Node)).OuterXml);
						s_builder.WriteLine(sb, "</awd:config>", 1);
						// The type tests are an if/else chain, so a queue gets at most one of the
						// job, netmon or remote branches, tested in that order.
						if (queue is JobQueue jobQueue)
						{
							// The shadow device is written with the third argument set to true,
							// which is the only difference from the shared device call.
							if (jobQueue.Shared != null) OutputDeviceInfo(sb, jobQueue.Shared.Device, false, true, wml);
							if (jobQueue.Shadow != null) OutputDeviceInfo(sb, jobQueue.Shadow.Device, true, true, wml);

							// Virtual job queues skip monitor and device-session output.
							if (!jobQueue.IsVirtualQueue && isQueueErrorAuthorized)
							{
								//get Monitor info
								OutputMonitorsInfo(sb, queue, wml);

								//get NetPod DeviceSessionInfo
								if (jobQueue.TryGetDeviceSessionHandler(out var deviceHandler, false))
								{
									// A failure while reading the device session is logged as a
									// warning, so one broken session does not abort the whole
									// listing; fatal errors still propagate.
									try
									{
										OutputDspDeviceSessionInfo(sb, deviceHandler);
									}
									catch (Exception ex) when (!ExceptionExtensions.IsFatalError(ex))
									{
										Sioux.Warning("Failed to get NetPOD info for " + queue.Id + " : [" + ex.GetType().Name + "] " + ex.Message);
									}
								}
							}
						}
						else if (queue is NetMonQueue netMonQueue)
						{
							if (isQueueErrorAuthorized)
							{
								//get Monitor info
								OutputMonitorsInfo(sb, netMonQueue, wml);
							}
						}
						else if (queue is RemoteQueue remoteQueue)
						{
							// Errors while enumerating remote devices are swallowed, so a queue
							// may simply show fewer devices. Fatal errors are excluded by the
							// filter.
							try
							{
								foreach (var device in remoteQueue.Devices)
								{
									OutputDeviceInfo(sb, device, false, true, wml);
								}
							}
							catch (Exception ex) when (!ExceptionExtensions.IsFatalError(ex))
							{ /* n/a */ }
						}

						//contact
						OutputContactInfos(sb, queue.ContactInfos);
					}

					// Closes the queue element left open by OutputQueueInfo with these arguments.
					// Every child for this queue must be appended before this line.
					s_builder.WriteLine(sb, "</awd:queue>", 2);
				}

				s_builder.WriteLine(sb, "</awd:queues>", 1);

				// Reuses start to hold the elapsed tick count, which is what GetDuration and
				// FormatDurationMs receive.
				start = HiPerfTimer.Ticks - start;

				// Warns only when the listing took more than three seconds; a 2.9 s run logs
				// nothing.
				if ((HiPerfTimer.GetDuration(start)).TotalSeconds > 3d)
				{
					Sioux.Warning("CrystalQueue.ListErrors(" + view + ") took " + HiPerfTimer.FormatDurationMs(start, 1));
				}

				return s_builder.CloseResponse(sb);
			}
			catch (OutOfMemoryException ex)
			{
				Sioux.Fatal("Ran out of memory for CrystalQueue.ListErrors(" + session_id + ", " + view + ")", ex);
				throw;
			}
			catch (Exception ex)
			{
				// ReportError builds the exception that is thrown, and its label combines the
				// method name with the view.
				throw CrystalAWD.ReportError("CrystalQueue.ListErrors," + view, ex);
			}
		}

		#endregion

		#region Get Info

		/// <summary>
		/// Full detail of a queue, including live status; same as calling the three-argument
		/// overload with true.
		/// </summary>
		public string GetInfo(string sessionId, string id)
		{
			return GetInfo(sessionId, id, true);
		}

		/// <summary>
		/// The configuration view: it skips monitors, the DSP pod session, the notification status
		/// and today's volumetry, which are gated by withCurrentStatus.
		/// </summary>
		public string GetConfigInfo(string sessionId, string id)
		{
			return GetInfo(sessionId, id, false);
		}

		/// <summary>
		/// Resolves the queue and checks that the admin may see it. It then writes session and role
		/// info and the open queue element with its devices, closes that element, and appends
		/// configuration, type-specific sections and shared server-wide lists. A missing queue
		/// raises ArgumentException, which the general catch then wraps through ReportError.
		/// </summary>
		public string GetInfo(string sessionId, string id, bool withCurrentStatus)
		{
			try
			{
				var token = this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (Sioux.IsInfo) Sioux.Info(string.Format("CrystalQueue.GetInfo({0}) by {1}", id, token));

				// The false argument makes GetQueue return null for an unknown id instead of
				// failing, hence the explicit check below.
				var queue = this.Context.GetQueue(id, false);
				if (queue is null)
					throw new ArgumentException("The printing queue '" + id + "' does not exist on this server", nameof(id));

				// Runs before anything is written, so a queue the admin may not see produces no
				// partial response.
				this.Crystal.EnsureQueueIsVisibleByAdmin(queue, token);
				var wml = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false);

				// commence la réponse
				StringBuilder sb = s_builder.OpenResponse(null);

				// infos de la session
				this.Crystal.OutputSessionInfo(sb, token);
				this.Crystal.OutputRolesInfo(sb, token);

				// Opens the queue element; the device and custom-output details below are nested
				// inside it until the closing tag is written.
				OutputQueueInfo(sb, queue, false, false, null, wml, CrystalQueueDetails.All);

				if (queue is PhysicalQueue physicalQueue)
				{
					if (physicalQueue.Shared != null) OutputDeviceInfo(sb, physicalQueue.Shared.Device, false, true, wml);
					if (physicalQueue.Shadow != null) OutputDeviceInfo(sb, physicalQueue.Shadow.Device, true, true, wml);

					if (physicalQueue.CustomOutput != null)
					{
						// The true flag is passed with the custom output's spooling queue; what it
						// selects is decided by OutputCustomOutputInfos.
						OutputCustomOutputInfos(sb, physicalQueue.CustomOutput.SpoolingQueue, true);
					}

				}
				else if (queue is VirtualQueue virtualQueue)
				{
					if (virtualQueue.Shared != null)
						OutputDeviceInfo(sb, virtualQueue.Shared.Device, false, true, wml);
				}

				// Closes the queue element opened by OutputQueueInfo; everything after this line
				// is a sibling section of the response.
				s_builder.WriteLine(sb, "</awd:queue>", 1);

				// [JobQueue uniquement] support pour la conversion des PDF
				if (queue is UniversalQueue)
				{
					this.OutputDriversInfos(sb);
				}

				// print the <awd:config> node
				s_builder.Write(sb, "<awd:config>", 1);
				// Same censoring rule as the group and WES configs below: raw XML only for the
				// tool account.
				sb.Append((token.Account == SystemAuthority.ToolAccount ? queue.ConfigNode.Node : this.Context.SecureConfig.GetDescendantsPasswordCensoredNode(queue.ConfigNode.Node)).OuterXml);
				s_builder.WriteLine(sb, "</awd:config>", 1);

				// group config (optional)
				if (queue.Group != null)
				{
					s_builder.WriteLine(sb, "<awd:group-config>", 1);
					sb.Append((token.Account == SystemAuthority.ToolAccount ? queue.Group.ConfigNode.Node : this.Context.SecureConfig.GetDescendantsPasswordCensoredNode(queue.Group.ConfigNode.Node)).OuterXml);
					s_builder.WriteLine(sb, "</awd:group-config>", 1);
				}

				if (queue is JobQueue jobQueue)
				{
					// <awd:expiration> (JobQueue uniquement)
					s_builder.Write(sb, "<awd:expiration", 1).WriteAttribute(sb, "timeout", (long)jobQueue.DefaultJobExpirationDelay.TotalSeconds).WriteAttribute(sb, "action", jobQueue.DefaultJobExpirationAction.ToString().ToUpperInvariant()).WriteLine(sb, "/>", 0);

					//<awd:ipp> 
					if (this.Context.Modules.IppServerEnabled)
					{
						// When the IPP module is enabled but no server manager exists, a single
						// awd:ipp element with enabled=false is written instead of an empty list.
						var ippServerManager = this.Context.IppServer;
						if (ippServerManager == null)
						{ //si etatHttpPrinting disable => ippServerMangaer = null
							s_builder.Write(sb, "<awd:ipp", 1).WriteAttribute(sb, "enabled", false).WriteLine(sb, "/>", 0);
						}
						else
						{
							s_builder.Write(sb, "<awd:ipp", 1).WriteAttribute(sb, "enabled", true).WriteLine(sb, ">", 0);
							//liste des modes d'authentification supportés par le serveur
							foreach (IppAuthenticationMode authenticationMode in ippServerManager.GetAuthenticationModes())
							{
								//liste des endpoints (liste des VDD + port de service + port de statut)
								foreach (KeyValuePair<string, IIppServerEndpoint> endpoint in ippServerManager.GetEndpoints())
								{

									// The printer URI is built for this queue's id with the
									// current mode; its OriginalString is what goes into the uri
									// attribute.
									var uri = ippServerManager.GetPrinterUri(endpoint.Value, jobQueue.Id, authenticationMode, null);

									s_builder.Write(sb, "<awd:ipp-uri", 2);
									s_builder.WriteAttribute(sb, "endpoint", endpoint.Key);
									s_builder.WriteAttribute(sb, "mode", authenticationMode.ToString());
									s_builder.WriteAttribute(sb, "name", endpoint.Value.Name);
									s_builder.WriteAttribute(sb, "scheme", endpoint.Value.Scheme);
									s_builder.WriteAttribute(sb, "security", endpoint.Value.Security);
									s_builder.WriteAttribute(sb, "host", endpoint.Value.HostNameOrAddress);
									s_builder.WriteAttribute(sb, "port", endpoint.Value.Port);
									s_builder.WriteAttribute(sb, "uri", uri.OriginalString);
									s_builder.CloseTag(sb);
								}
							}
							s_builder.WriteLine(sb, "</awd:ipp>", 1);
						}
					}
				}

				//<awd:spd> et <awd:power>
				if (queue is PhysicalQueue physicalQueue2)
				{
					// Speed and power sections are written only for physical queues that have an
					// output.
					if (physicalQueue2.Output != null) //<awd:speed-usage> et <awd:power-*>
					{
						OutputSpeedInfo(sb, physicalQueue2);
						OutputPowerUsageInfo(sb, physicalQueue2);
					}
				}

				// <awd:contact>
				OutputContactInfos(sb, queue.ContactInfos);

				// <awd:backup> (PhysicalQueue uniquement)
				s_builder.Write(sb, "<awd:backup", 1);
				// The awd:backup element is always written. Backup details appear only for a
				// physical queue with backup enabled, and any other queue gets enabled=false.
				if (queue is PhysicalQueue physicalQueue3 && physicalQueue3.IsBackupEnabled)
				{
					s_builder.WriteAttribute(sb, "enabled", true);
					if (physicalQueue3.BackupUseGroup)
					{
						s_builder.WriteAttribute(sb, "use-group", true);
					}

					// With temporary backup enabled, fastreprint is written even when false and
					// the timeout is given in truncated whole seconds.
					if (physicalQueue3.IsBackupTempoEnabled)
					{
						s_builder.WriteAttribute(sb, "temporary", true);
						s_builder.WriteAttribute(sb, "fastreprint", physicalQueue3.IsBackupFastReprintEnabled);
						s_builder.WriteAttribute(sb, "timeout", (long)physicalQueue3.BackupTimeout.TotalSeconds);
					}

					// Sticky backup adds its own audit flag and a separate timeout-sticky value,
					// also in whole seconds.
					if (physicalQueue3.IsBackupStickyEnabled)
					{
						s_builder.WriteAttribute(sb, "sticky", true);
						s_builder.WriteAttribute(sb, "audit", physicalQueue3.IsBackupAuditEnabled);
						s_builder.WriteAttribute(sb, "timeout-sticky", (long)physicalQueue3.BackupStickyTimeout.TotalSeconds);
					}
				}
				else
				{
					s_builder.WriteAttribute(sb, "enabled", false);
				}

				s_builder.WriteLine(sb, "/>", 0);

				// get jobticket pool info
				if (queue is JobQueue jobQueue2)
				{
					// The pool is looked up by the queue's JobTicketPool name; a null result means
					// the pool section is omitted.
					JobPool jobPool = this.Context.GetJobPool(jobQueue2.JobTicketPool, false);
					if (jobPool != null)
						OutputJobPoolInfo(sb, jobPool, wml);
				}

				// sources et destinations pour les queues redirigées
				if (queue is JobQueue jobQueue3)
				{
					// Local and group-out queues are not searched for redirection inputs, but they
					// still get the targets list below.
					if (jobQueue3.Type != QueueType.LocalQueue && jobQueue3.Type != QueueType.GroupOutQueue)
					{
						// Either tuple element may be null, and each null one leaves out its whole
						// section, including its wrapper tags.
						var (redirections, remote) = jobQueue3.ComputeRedirectionInputs();

						if (redirections != null)
						{
							s_builder.WriteLine(sb, "<awd:sources>", 3);
							// Source queues are written with OutputQueueInfo's second argument set
							// to true, unlike the main queue element, which is closed explicitly.
							foreach (JobQueue source in redirections)
							{
								OutputQueueInfo(sb, source, true, false, null, wml, CrystalQueueDetails.All);
							}
							s_builder.WriteLine(sb, "</awd:sources>", 3);
						}

						if (remote != null)
						{
							s_builder.WriteLine(sb, "<awd:remote-sources>", 3);
							foreach (string server in remote)
							{
								s_builder.WriteTextNode(sb, "awd:remote-source", server, 4);
							}
							s_builder.WriteLine(sb, "</awd:remote-sources>", 3);
						}
					}

					// Unlike the sources, the targets wrapper is written for every job queue, even
					// when the list is empty.
					List<JobQueue> targets = jobQueue3.GetAllRedirectionTargets(false);
					s_builder.WriteLine(sb, "<awd:targets>", 3);
					foreach (JobQueue target in targets)
					{
						OutputQueueInfo(sb, target, true, false, null, wml, CrystalQueueDetails.All);
					}
					s_builder.WriteLine(sb, "</awd:targets>", 3);

					// geosite candidates (if geosite is enabled)
					if (this.Context.GeoSitesManager.IsReady)
					{
						// Only an address that parses as an IP gets geosite candidates; a host
						// name or empty string silently skips the section.
						string address = jobQueue3.GetCurrentIPAddress();
						if (System.Net.IPAddress.TryParse(address, out var ip)
						    && this.Context.GeoSitesManager.TryGetMatchesForIp(ip, out var begin, out var end, out var matches))
						{
							s_builder.Write(sb, "<awd:geosite-candidates", 3);
							s_builder.WriteAttribute(sb, "ip-address", address);
							// The ?. operator passes null instead of throwing when the matching
							// range has no begin or end bound.
							s_builder.WriteAttribute(sb, "begin", begin?.ToString());
							s_builder.WriteAttribute(sb, "end", end?.ToString());
							s_builder.WriteLine(sb, ">", 0);
							foreach (var geosite in matches)
							{
								s_builder.WriteTextNode(sb, "awd:candidate", geosite.Id, 4);
							}

							s_builder.WriteLine(sb, "</awd:geosite-candidates>", 3);
						}
					}
				}

				// Live-state sections come here, between the redirection data and the shared
				// server-wide lists.
				if (withCurrentStatus)
				{
					// moniteurs
					OutputMonitorsInfo(sb, queue, wml);

					// session DSP <awd:pod>
					if (queue.SupportsDeviceSessionHandler && queue.IsNetPodEnabled)
					{
						try
						{
							// With a live handler its session is written. Otherwise the overload
							// taking the queue and its WES profile writes a NotLoaded placeholder.
							if (queue.TryGetDeviceSessionHandler(out var sessionHandler, false))
							{
								OutputDspDeviceSessionInfo(sb, sessionHandler);
							}
							else
							{
								OutputDspDeviceSessionInfo(sb, queue, queue.GetWesProfile()); //Pas de connection enregistrée sur le AWD
							}
						}
						catch (Exception ex) when (!ex.IsFatalError())
						{
							Sioux.Warning("Failed to get NetPOD info for " + queue.Id + ": [" + ex.GetType().Name + "] " + ex.Message);
						}
					}

					// file d'attente actuelle
					this.Context.Notifications.OutputStatus(s_builder, sb, false);
				}
				// listes du groupement
				OutputQueueGroupsInfo(sb, true, token, wml, null);

				// jobticketpool with contents
				OutputJobPoolsInfo(sb, wml);

				// license config
				this.Crystal.OutputServerInfo(sb, false);
				this.Crystal.OutputLicenseInfo(sb, false);

				// annuaires
				this.Crystal.Directories.OutputListDirectoriesInfo(sb, false);

				// behaviors (on utilise ListPricings pour CrystalAWD, mais c'est la meme chose que ListBehaviors dans cette Ips)
				this.Crystal.OutputListPricingsInfo(sb, false, false, wml);

				// codes PMV
				this.Crystal.OutputPmvCodesInfo(sb, false, wml);

				// listes des instances
				this.Crystal.OutputListInstancesInfo(sb, true, wml);


				//<awd:netpod-config> (ou <awd:wes-config>)
				if (queue.IsNetPodEnabled)
				{
					var podProfile = queue.NetPodProfileId;
					if (!string.IsNullOrEmpty(podProfile))
					{
						// The false argument lets a profile id with no matching instance return
						// null, which skips the section.
						var instance = this.Context.Instances.GetInstance(podProfile, false);
						if (instance != null)
						{
							if (instance.Type == InstanceType.NetPod)
							{
								s_builder.WriteLine(sb, "<awd:netpod-config>", 1);
								s_builder.WriteLine(sb, instance.ConfigNode.OuterXml, 2);
								s_builder.WriteLine(sb, "</awd:netpod-config>", 1);
							}
							else
							{
								s_builder.WriteLine(sb, "<awd:wes-config>", 1);
								s_builder.WriteLine(sb, (token.Account == SystemAuthority.ToolAccount ? instance.ConfigNode.Node : this.Context.SecureConfig.GetDescendantsPasswordCensoredNode(instance.ConfigNode.Node)).OuterXml, 2);
								s_builder.WriteLine(sb, "</awd:wes-config>", 1);
							}
						}
					}
				}

				// volumétrie générale de la queue
				if (withCurrentStatus && this.Context.Statistics.IsReady)
				{
					// Statistics are cached for two minutes, so repeated status requests within
					// that time reuse the result.
					var q = new SearchFiltersQuery
					{
						Queue = id,
						CachingLifeTime = TimeSpan.FromMinutes(2)
					};
					// The range starts at today's local midnight and is open-ended through
					// DateTime.MaxValue, so only today's activity is counted.
					q.WhereDateInRange(DateTime.Now.Date, DateTime.MaxValue);
					try
					{
						// Volumetry and availability are written as ready-made XML strings at
						// indentation level 1.
						s_builder.WriteLine(sb, this.Context.Statistics.VolumetryGetByQueuesAsXML(q, false), 1);
						s_builder.WriteLine(sb, this.Context.Statistics.AvailabilityGetByQueuesAsXML(q, true, PrecisionLevel.Store), 1);
					}
					catch (Exception ex)
					{
						// Fatal errors are rethrown to the outer handlers. Any other statistics
						// failure only costs the volumetry section.
						if (ex.IsFatalError()) throw;
						Sioux.Warning("Failed to compute queue " + id + " volumetry: [" + ex.GetType().Name + "] " + ex.Message);
					}
				}

				// <awd:costs> et <awd:currencies>
				this.Crystal.OutputCostInfo(sb, token.Instance);

				// geosite path
				this.Crystal.GeoSites.OutputGeositePathInfo(sb, queue.GeoSiteId, wml, CrystalGeoSite.CrystalGeoSiteDetails.All);

				//<awd:resource-ip> infos (n'importe qui peut voir son adresse)
				OutputPrintSystemInfo(sb, this.Context.PrintSystem);

				// <awd:box-id>, un identifiant fixe par machine (format 4-4-4-4-4-4-4-4 ?)
				OutputBoxIds(sb);

				// Finalize response
				return s_builder.CloseResponse(sb);
			}
			catch (OutOfMemoryException ex)
			{
				Sioux.Fatal("Ran out of memory for CrystalQueue.GetInfo(" + sessionId + ", " + id + ")", ex);
				throw;
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError("CrystalQueue.GetInfo," + id, ex);
			}
		}

		/// <summary>
		/// Writes one self-closing awd:pod element from a live device-session handler and writes
		/// nothing when the handler is null. The user-agent, last-action, error and user attributes
		/// are added only when they hold values.
		/// </summary>
		public void OutputDspDeviceSessionInfo(StringBuilder sb, WesDeviceSessionHandler sessionHandler)
		{
			if (sessionHandler == null) return;

			// The builder is checked only after the null-handler early return, so a null handler
			// with a null builder returns quietly instead of failing.
			Contract.NotNull(sb, nameof(sb));
			s_builder.Write(sb, "<awd:pod", 3);
			s_builder.WriteAttribute(sb, "id", sessionHandler.NetPodId);
			s_builder.WriteAttribute(sb, "type", sessionHandler.Type.ToString());
			s_builder.WriteAttribute(sb, "ip", sessionHandler.IpAddress);
			s_builder.WriteAttribute(sb, "state", sessionHandler.State.ToString());
			// The license attribute holds the result of the handler's own validity check, computed
			// at output time.
			s_builder.WriteAttribute(sb, "license", sessionHandler.CheckLicenseValidity());

			var wesInstance = sessionHandler.WesInstance;
			if (wesInstance != null)
			{
				s_builder.WriteAttribute(sb, "profile", wesInstance.Id);
			}

			string userAgent = sessionHandler.UserAgent;
			if (!String.IsNullOrEmpty(userAgent))
			{
				s_builder.WriteAttribute(sb, "user-agent", userAgent);
			}

			var last = sessionHandler.LastAction;
			// DateTime.MinValue marks a session that has never acted, and in that case the last
			// attribute is left out.
			if (last != DateTime.MinValue)
			{
				s_builder.WriteAttribute(sb, "last", last);
			}

			var error = sessionHandler.LastErrorMessage;
			if (error != null)
			{
				s_builder.WriteAttribute(sb, "error", error);
			}

			// The user token is read only while a user is connected, and its domain, name and full
			// name are written alongside the handler's user id.
			if (sessionHandler.IsUserConnected)
			{
				var token = sessionHandler.UserToken;
				s_builder.WriteAttribute(sb, "userid", sessionHandler.UserId);
				s_builder.WriteAttribute(sb, "domain", token.Domain);
				s_builder.WriteAttribute(sb, "name", token.Name);
				s_builder.WriteAttribute(sb, "fullname", token.FullName);
			}

			s_builder.WriteLine(sb, "/>", 0);

		}

		/// <summary>
		/// Renders a pod element for a queue from its WES profile when no live session should be
		/// shown. It writes nothing if the queue or instance is null, or if a handler exists and
		/// the queue is enabled.
		/// </summary>
		public void OutputDspDeviceSessionInfo(StringBuilder sb, PrinterQueue queue, WesInstance instance)
		{
			if (queue == null || instance == null)
				return;

			// The early return needs both a handler and an enabled queue. When the lookup fails or
			// the queue is disabled, execution continues to the checks below.
			if (queue.TryGetDeviceSessionHandler(out var handler, false) && queue.IsEnabled)
			{
				return;
			}
			// A handler obtained for a disabled queue is still rendered in full by the handler
			// overload instead of as a placeholder.
			if (handler != null)
			{
				OutputDspDeviceSessionInfo(sb, handler);
				return;
			}

			Contract.NotNull(sb, nameof(sb));
			s_builder.Write(sb, "<awd:pod", 3);
			// Falls back to the queue id when no NetPod box id is set, so the pod element always
			// has a non-null id.
			s_builder.WriteAttribute(sb, "id", queue.NetPodBoxId ?? queue.Id);
			s_builder.WriteAttribute(sb, "type", instance.Type.ToString());
			s_builder.WriteAttribute(sb, "ip", queue.IpAddress);
			// The placeholder always reports the NotLoaded state and an empty license value, since
			// no session exists to query.
			s_builder.WriteAttribute(sb, "state", WesDeviceSessionState.NotLoaded.ToString());
			s_builder.WriteAttribute(sb, "profile", instance.Id);
			s_builder.WriteAttribute(sb, "license", "");

			s_builder.WriteLine(sb, "/>", 0);

		}

		/// <summary>
		/// Builds the pricing view of a queue. It contains session, server and license info, the
		/// queue with its raw or censored configuration, filters with expressions, pricings, PMV
		/// account codes and volumetry by queue and by pages for the period computed below.
		/// </summary>
		public string GetPricingInfo(string sessionId, string id)
		{
			try
			{
				var token = this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);

				if (Sioux.IsVerbose) Sioux.Verbose(string.Format("CrystalQueue.GetPricingInfo({0}) by {1}", id, token));

				var queue = this.Context.GetQueue(id, false);
				if (queue is null)
					throw new ArgumentException("The printing queue '" + id + "' does not exist on this server", nameof(id));

				this.Crystal.EnsureQueueIsVisibleByAdmin(queue, token);

				// get last month period
				DateTime from, to;
				// The period is computed relative to now. The boolean tells the helper whether
				// weeks start on Monday, taken from the context setting.
				Renvolia.Tools.KTL.DatePeriod2FromTo("month", DateTime.Now, this.Context.WeekStartDay == DayOfWeek.Monday, out from, out to);

				var wml = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false);

				// commence la réponse
				StringBuilder sb = s_builder.OpenResponse(null);

				// infos sur la session
				this.Crystal.OutputSessionInfo(sb, token);
				this.Crystal.OutputRolesInfo(sb, token);
				this.Crystal.OutputServerInfo(sb, false);
				this.Crystal.OutputLicenseInfo(sb, false);

				// infos de base de la queue
				OutputQueueInfo(sb, queue, true, false, null, wml, CrystalQueueDetails.All);

				// print the <awd:config> node
				s_builder.WriteLine(sb, "<awd:config>", 1);
				// The configuration is reselected from Config by the queue's XPath instead of
				// using queue.ConfigNode as GetInfo does; censoring follows the same tool-account
				// rule.
				var node = Config.SelectSingleNode(queue.XPath);
				node = token.Account == SystemAuthority.ToolAccount ? node : this.Context.SecureConfig.GetDescendantsPasswordCensoredNode(node);
				sb.Append(node.OuterXml);
				s_builder.WriteLine(sb, "</awd:config>", 1);

				// group config (optional)
				if (queue.Group != null)
				{
					s_builder.WriteLine(sb, "<awd:group-config>", 1);
					sb.Append((token.Account == SystemAuthority.ToolAccount ? Config.SelectSingleNode(queue.Group.XPath) : this.Context.SecureConfig.GetDescendantsPasswordCensoredNode(Config.SelectSingleNode(queue.Group.XPath))).OuterXml);
					s_builder.WriteLine(sb, "</awd:group-config>", 1);
				}

				// server config (optional)
				if (queue.Server != null)
				{
					s_builder.WriteLine(sb, "<awd:server-config>", 1);
					sb.Append(queue.Server.Settings.ConfigNode.OuterXml);
					s_builder.WriteLine(sb, "</awd:server-config>", 1);
				}

				// listes du groupement
				OutputQueueGroupsInfo(sb, true, token, wml, null);

				// listes du jobticketpool
				OutputJobPoolsInfo(sb, wml);

				// liste des filtres (avec expressions)
				this.Crystal.Filters.OutputListFiltersInfo(sb, true, true, true, false, true, wml);

				// liste des tarifs (avec listes de valeurs incluses)
				this.Crystal.OutputListPricingsInfo(sb, true, false, wml);

				// liste des comptes du PMV (avec listes de valeurs incluses)
				if (this.Context.Bank.IsReady)
				{
					List<PmvCode> pmvcodes = this.Context.Quotas.EnumPmvCodes();
					s_builder.WriteLine(sb, "<awd:account-codes>", 3);
					foreach (PmvCode pmvCode in pmvcodes)
					{
						this.Crystal.OutputPmvCodeInfo(sb, pmvCode, false, wml);
					}
					s_builder.WriteLine(sb, "</awd:account-codes>", 3);
				}

				// volumétrie générale de la queue
				if (this.Context.Statistics.IsReady)
				{
					var q = new SearchFiltersQuery { Queue = id };
					// A period that ended more than a day ago is cached for four hours. A recent
					// or still-running one is cached for 15 minutes (900 s), so a period ending
					// two days ago gets four hours.
					q.CachingLifeTime = to < DateTime.Now.Subtract(TimeSpan.FromDays(1)) ? TimeSpan.FromHours(4) : TimeSpan.FromSeconds(15 * 60);
					q.WhereDateInRange(from, to);

					try
					{
						s_builder.WriteLine(sb, this.Context.Statistics.VolumetryGetByQueuesAsXML(q, false), 1);
						s_builder.WriteLine(sb, this.Context.Statistics.VolumetryGetByPagesAsXML(q), 1);
					}
					catch (Exception ex)
					{
						// As in GetInfo, a non-fatal statistics failure removes only the volumetry
						// output and is logged with the queue id.
						if (ex.IsFatalError()) throw;
						Sioux.Warning("Failed to compute queue " + id + " volumetry: [" + ex.GetType().Name + "] " + ex.Message);
					}
				}

				// <awd:costs> et eventuellement <awd:currencies>
				this.Crystal.OutputCostInfo(sb, token.Instance);

				//<awd:resource-ip> infos (n'importe qui peut voir son adresse)
				OutputPrintSystemInfo(sb, this.Context.PrintSystem);

				// Finalize response
				return s_builder.CloseResponse(sb);
			}
			catch (OutOfMemoryException ex)
			{
				Sioux.Fatal("Ran out of memory for CrystalQueue.GetPricingInfo(" + sessionId + ", " + id + ")", ex);
				throw;
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError("CrystalQueue.GetPricingInfo," + id, ex);
			}
		}

		/// <summary>
		/// Builds the security view of a queue. It carries the queue and its configurations, the id
		/// and name of each queue, filters, the queue's usage ACL chain, profile templates,
		/// profiles and directories, so the client can edit permissions and show names instead of
		/// ids.
		/// </summary>
		public string GetSecurityInfo(string sessionId, string id)
		{
			try
			{
				Token token = this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);

				if (Sioux.IsVerbose) Sioux.Verbose(string.Format("CrystalQueue.GetSecurityInfo({0}) by {1}", id, token));

				PrinterQueue queue = this.Context.GetQueue(id, false);
				if (queue is null)
					throw new ArgumentException("The printing queue '" + id + "' does not exist on this server", nameof(id));

				this.Crystal.EnsureQueueIsVisibleByAdmin(queue, token);

				var wml = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false);

				// commence la réponse
				StringBuilder sb = s_builder.OpenResponse(null);

				// infos sur la session
				this.Crystal.OutputSessionInfo(sb, token);
				this.Crystal.OutputRolesInfo(sb, token);
				this.Crystal.OutputServerInfo(sb, false);
				this.Crystal.OutputLicenseInfo(sb, false);

				// infos de base de la queue
				OutputQueueInfo(sb, queue, true, false, null, wml, CrystalQueueDetails.All);

				// print the <awd:config> node
				s_builder.Write(sb, "<awd:config>", 1);
				var node = Config.SelectSingleNode(queue.XPath);
				node = token.Account == SystemAuthority.ToolAccount ? node : this.Context.SecureConfig.GetDescendantsPasswordCensoredNode(node);
				sb.Append(node.OuterXml);
				s_builder.WriteLine(sb, "</awd:config>", 1);

				// group config (optional)
				if (queue.Group != null)
				{
					s_builder.Write(sb, "<awd:group-config>", 1);
					sb.Append((token.Account == SystemAuthority.ToolAccount ? Config.SelectSingleNode(queue.Group.XPath) : this.Context.SecureConfig.GetDescendantsPasswordCensoredNode(Config.SelectSingleNode(queue.Group.XPath))).OuterXml);
					s_builder.WriteLine(sb, "</awd:group-config>", 1);
				}

				// server config (optional)
				if (queue.Server != null)
				{
					s_builder.Write(sb, "<awd:server-config>", 1);
					sb.Append(queue.Server.Settings.ConfigNode.OuterXml);
					s_builder.WriteLine(sb, "</awd:server-config>", 1);
				}


				// listes du groupement
				OutputQueueGroupsInfo(sb, true, token, wml, null);

				// listes du jobticketpool
				OutputJobPoolsInfo(sb, wml);

				// infos nécessaires pour la gestion des règles de securité dans les missions
				OutputQueuesInfo(sb, false, token, wml, CrystalQueueDetails.IdNameOnly);
				this.Crystal.Filters.OutputListFiltersInfo(sb, true, true, true, true, true, wml);

				// les noeud de permissions
				s_builder.Write(sb, "<awd:acl-nodes", 1);
				// The template attribute is written only when web-admin security is in use, while
				// the ACL chain below is always written.
				if (this.Context.Profiles.UseWebAdminSecurity)
				{
					s_builder.WriteAttribute(sb, "template", "PT_QUEUE_USAGE");
				}

				s_builder.WriteLine(sb, ">", 0);
				// Walks the queue's ACL chain for the PT_QUEUE_USAGE template, writing one node
				// per entry in the order the chain returns them.
				foreach (ProfileAclNode aclNode in queue.GetAclChain("PT_QUEUE_USAGE", null))
				{
					this.Crystal.Profiles.OutputAclNodeInfo(sb, aclNode);
				}
				s_builder.WriteLine(sb, "</awd:acl-nodes>", 1);

				// les templates (à cause des nultiples attribut security-settings de queue, groupement, server)
				this.Crystal.Profiles.OutputListProfileTemplates(sb);

				// les profiles (pour pouvoir afficher des nom plutot que des id)
				this.Crystal.Profiles.OutputListProfiles(sb, null, true);

				// annuaires
				this.Crystal.Directories.OutputListDirectoriesInfo(sb, false);

				//get system printer ip with port
				OutputPrintSystemInfo(sb, this.Context.PrintSystem);

				// Finalize response
				return s_builder.CloseResponse(sb);
			}
			catch (OutOfMemoryException ex)
			{
				// As in the other entry points, the session and queue ids go into the fatal log
				// before the memory error is rethrown unchanged.
				Sioux.Fatal("Ran out of memory for CrystalQueue.GetSecurityInfo(" + sessionId + ", " + id + ")", ex);
				throw;
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError("CrystalQueue.GetSecurityInfo," + id, ex);
			}
		}

		#endregion
	}
}
