/*
 * Builds the XML answers of the admin and remote-agent entry points of the queue service, writing
 * every fragment through the shared s_builder into one StringBuilder that OpenResponse starts and
 * CloseResponse turns into the returned string. DevicesList and DeviceShare first pass the admin
 * check on the session, and any exception they raise is rethrown as what CrystalAWD.ReportError
 * returns. The remote-station methods map a station name to a queue id with
 * GetQueueIdFromRemoteStation, then create, update or look up that RemoteQueue. The queue-group
 * and contact helpers only append elements to a builder that a caller has already opened.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Renvolia.Authentication;
using Renvolia.Collections;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Globalization.Wml;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.NetPod;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Tags;
using Renvolia.WES;

namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{

	public partial class CrystalQueue
	{

		#region Devices, Laser Matrix...

		/// <summary>
		/// Return a list of devices known by the server (Printers, Drivers, NetPods ...)
		/// </summary>
		public string DevicesList(string sessionId, string mode, string filterSmart, string filterName, string filterLocation, string filterDescription, string filterBrand, string filterDriver, string filterIP, int start, int count)
		{
			// Every exception in this method, including a failed admin check, is wrapped by
			// CrystalAWD.ReportError together with the filter and paging arguments.
			try
			{
				// The returned token supplies the culture for the language pack, the account for
				// password censoring, and the caller name for the debug log.
				var token = this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);

				if (Sioux.IsDebug) Sioux.Debug($"CrystalQueue.DevicesList({mode},{filterSmart},{filterName},{filterLocation},{filterDescription},{filterBrand},{filterDriver},{filterIP},{start},{count}) by {token}");
				// start2 is the first of five tick marks. Their differences are written as an XML
				// comment near the end and feed the slowness warning.
				var start2 = HiPerfTimer.Ticks;

				// A null or empty mode falls back to "printers". Lowercasing lets "ALL" or
				// "NetPod" match the literals below.
				mode = string.IsNullOrEmpty(mode) ? "printers" : mode.ToLowerInvariant();

				// Only in "all" or "drivers" mode are unopened devices opened before output, so
				// that their details can be read.
				bool fetchMetrics =mode == "all" || mode == "drivers";
				// The netpod modes add the netpod config, WES session info, connected pods and WES
				// instances. They also drop netpod-enabled queues that have no device session
				// handler.
				bool includeNetpod =mode == "all" || mode=="netpod" || mode=="wes";

				var pack = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false);

				var xo = s_builder.OpenResponse(null);
				{
					this.Crystal.OutputSessionInfo(xo, token);
					this.Crystal.OutputRolesInfo(xo, token);
					this.Crystal.OutputServerInfo(xo, true);
					this.Crystal.OutputLicenseInfo(xo, true);

					// end marks the end of the session, role, server and license headers.
					var end = HiPerfTimer.Ticks;

					IHALDevice[] devices;
					// A failed enumeration does not abort the response. It logs a warning, writes
					// an awd:error node, and leaves devices null, which selects the empty branch
					// below.
					try
					{
						devices = Context.PrintSystem.EnumDevices();
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						Sioux.Warning("Failed to get the printing devices list", e);
						s_builder.WriteTextNode(xo, "awd:error", e.Message, indent: 2);
						devices = null;
					}
					var end2 = HiPerfTimer.Ticks;
					var brands = new DistinctCounterDictionary<string>(16);
					var drivers = new DistinctCounterDictionary<string>(32);

					// The devices tag is left open so that attributes can still be appended. It is
					// closed by the ">" written in either branch below.
					s_builder.Write(xo, "<awd:devices", 1);
					s_builder.WriteAttribute(xo, "start", start);
					if (!string.IsNullOrEmpty(filterSmart)) s_builder.WriteAttribute(xo, "search", filterSmart);
					if (!string.IsNullOrEmpty(filterName)) s_builder.WriteAttribute(xo, "device", filterName);
					if (!string.IsNullOrEmpty(filterBrand)) s_builder.WriteAttribute(xo, "brand", filterBrand);
					if (!string.IsNullOrEmpty(filterDriver)) s_builder.WriteAttribute(xo, "driver", filterDriver);
					if (devices == null)
					{ //err!
						// On failure, total and count are both zero and a second error node is
						// written inside the element.
						s_builder.WriteAttribute(xo, "total", 0);
						s_builder.WriteAttribute(xo, "count", 0);
						s_builder.WriteLine(xo, ">", 0);
						s_builder.WriteLine(xo, "<awd:error>NULL</awd:error>", 0);
					}
					else
					{
						// total is the raw array length, so it includes null entries and Shadow
						// devices, and it is taken before any filtering.
						s_builder.WriteAttribute(xo, "total", devices.Length);

						// extract match stats
						foreach (var device in devices)
						{
							// Null devices and names ending in " Shadow" (case-sensitive) are left
							// out of the brand and driver counts. The counts cover the whole
							// server, not the filtered page.
							if (device == null) continue;
							if (device.Name.EndsWith(" Shadow", StringComparison.Ordinal)) continue;
							brands.Increment(device.Brand);
							drivers.Increment(device.Driver);
						}

						// The filter loop runs only when paging or at least one filter is set.
						// Otherwise the array is output as enumerated, including Shadow devices
						// and nulls, which the output loop skips.
						if (start > 0 || count > 0 || !string.IsNullOrEmpty(filterSmart) || !string.IsNullOrEmpty(filterName) || !string.IsNullOrEmpty(filterBrand) || !string.IsNullOrEmpty(filterDriver) || !string.IsNullOrEmpty(filterLocation) || !string.IsNullOrEmpty(filterDescription) || !string.IsNullOrEmpty(filterIP))
						{
							// apply filter
							bool filterSmart1 = !string.IsNullOrEmpty(filterSmart);
							bool filterName1 = !string.IsNullOrEmpty(filterName);
							bool filterBrand1 = !string.IsNullOrEmpty(filterBrand);
							bool filterDriver1 = !string.IsNullOrEmpty(filterDriver);
							bool filterLocation1 = !string.IsNullOrEmpty(filterLocation);
							bool filterDescription1 = !string.IsNullOrEmpty(filterDescription);
							bool filterIP1 = !string.IsNullOrEmpty(filterIP);

							// A positive count is only an initial capacity. With count 0 the whole
							// array length is reserved.
							var list = new List<IHALDevice>(count > 0 ? count : devices.Length);
							int n = 0;
							foreach (var device in devices)
							{
								if (device == null) continue;
								if (device.Name.EndsWith(" Shadow", StringComparison.Ordinal)) continue;

								// The smart filter keeps a device if its name, driver, location or
								// description matches the wildcard. Brand, below, uses an exact
								// case-insensitive comparison instead of a wildcard.
								if (filterSmart1 && !(device.Name.WildcardMatch(filterSmart, ignoreCase:true) || device.Driver.WildcardMatch(filterSmart, ignoreCase:true) || device.Location.WildcardMatch(filterSmart, true) || device.Description.WildcardMatch(filterSmart, true))) continue;
								if (filterName1 && !device.Name.WildcardMatch(filterName, ignoreCase:true)) continue;
								if (filterBrand1 && !string.Equals(device.Brand, filterBrand, StringComparison.OrdinalIgnoreCase)) continue;
								if (filterDriver1 && !device.Driver.WildcardMatch(filterDriver, ignoreCase:true)) continue;
								if (filterLocation1 && !device.Location.WildcardMatch(filterLocation, ignoreCase:true)) continue;
								if (filterDescription1 && !device.Description.WildcardMatch(filterDescription, ignoreCase:true)) continue;
								// When GetPortInfos returns null, the null-conditional access
								// passes a null IP to WildcardMatch.
								if (filterIP1 && !(device.GetPortInfos()?.PrinterIP).WildcardMatch(filterIP, ignoreCase:true)) continue;

								// n counts matching devices only. For example, start=10 and
								// count=5 skip matches 0 to 9, keep matches 10 to 14, then break.
								// A count of 0 means no limit.
								if (n++ < start) continue;
								list.Add(device);
								if (count > 0 && list.Count >= count) break;
							}
							// From here, devices holds only the selected page, so the count
							// attribute is the page size while total stays the raw length.
							devices = list.ToArray();
						}
						s_builder.WriteAttribute(xo, "count", devices.Length);
						s_builder.WriteLine(xo, ">", 0);

						// extract info
						foreach (var device in devices)
						{
							if (device == null) continue;
							// Shadow devices reach this loop only on the unfiltered path. This
							// test ignores case.
							bool shadow = device.Name.EndsWith(" Shadow", StringComparison.OrdinalIgnoreCase);

							// If Open throws a non-fatal exception, the device is skipped
							// silently. It is still included in the count attribute already
							// written.
							if (fetchMetrics && !device.IsOpened)
							{
								try
								{
									device.Open();
								}
								catch (Exception e)
								{ // the device cannot be opened ???
									if (e.IsFatalError()) throw;
									continue;
								}
							}
							OutputDeviceInfo(xo, device, isShadow: shadow, true, pack);
						}
					}

					s_builder.WriteLine(xo, "</awd:devices>", 1);
					// end3 closes the device-dump phase. The queues, pods, driver and vendor
					// summaries and trailing infos fall in the "Final" phase.
					var end3 = HiPerfTimer.Ticks;

					//---

					s_builder.WriteLine(xo, "<awd:queues>", 1);
					// Thanks to short-circuiting, TryGetDeviceSessionHandler runs only for
					// netpod-enabled queues in a netpod mode. In every other case wesh stays null
					// and the queue is listed.
					foreach (var queue in Context.EnumPrinterQueues<JobQueue>(false))
					{
						bool netpodEnabled = queue.IsNetPodEnabled;
						WesDeviceSessionHandler wesh = null;
						if (!includeNetpod || !netpodEnabled || queue.TryGetDeviceSessionHandler(out wesh, false))
						{
							// OutputQueueInfo leaves the awd:queue element open so that shared and
							// shadow device details and netpod data can be nested inside. It is
							// closed by the </awd:queue> at the end of this block.
							this.OutputQueueInfo(xo, queue, false, false, null, pack);
							var shared = queue.Shared;
							if (shared?.Device != null) OutputDeviceInfo(xo, shared.Device, isShadow: false, false, pack);
							var shadow = queue.Shadow;
							if (shadow?.Device != null) OutputDeviceInfo(xo, shadow.Device, isShadow: true, false, pack);
							if (includeNetpod)
							{
								if (netpodEnabled)
								{
									var node = queue.ConfigNode.SelectSingleNode("netpod");
									// Password values in the netpod config are censored for every
									// account except the tool account.
									if (token.Account != SystemAuthority.ToolAccount) node = Context.SecureConfig.GetDescendantsPasswordCensoredNode(node);
									s_builder.WriteLine(xo, node.OuterXml, indent: 3);
								}
								if (wesh != null)
								{
									OutputDspDeviceSessionInfo(xo, wesh);
								}
							}

							s_builder.WriteLine(xo, "</awd:queue>", 2);
						}
					}
					// NetMonQueue entries are listed in every mode and carry no nested device or
					// netpod data.
					foreach (var queue in Context.EnumPrinterQueues<NetMonQueue>(false))
					{
						this.OutputQueueInfo(xo, queue, false, false, null, pack);
						s_builder.WriteLine(xo, "</awd:queue>", 2);
					}
					s_builder.WriteLine(xo, "</awd:queues>", 1);

					//--

					if (includeNetpod && Context.PodServer != null && this.Crystal.CheckProductFamily(CrystalProducts.All))
					{
						var pods = Context.PodServer.GetConnectedClients();
						// A null client list omits the whole awd:netpods element rather than
						// writing an empty one.
						if (pods != null)
						{
							s_builder.Write(xo, "<awd:netpods", 1);
							s_builder.WriteAttribute(xo, "count", pods.Count);
							s_builder.WriteAttribute(xo, "server-port", Context.PodServer.Port);
							s_builder.WriteLine(xo, ">", 0);
							foreach (var pod in pods)
							{
								if (pod == null) continue;
								s_builder.Write(xo, "<awd:netpod", 2);
								s_builder.WriteAttribute(xo, "status", pod.State.ToString());
								if (pod.NetPodId != null) s_builder.WriteAttribute(xo, "id", pod.NetPodId);
								if (pod.QueueId != null) s_builder.WriteAttribute(xo, "queue", pod.QueueId);
								if (pod.UserAgent != null) s_builder.WriteAttribute(xo, "version", pod.UserAgent);
								s_builder.WriteAttribute(xo, "ip", pod.IpAddress);
								if (pod.IsProxied) s_builder.WriteAttribute(xo, "proxied", true);
								s_builder.WriteAttribute(xo, "last-action", pod.LastAction);
								// The error attribute appears only for a code other than Success.
								if (pod.LastError != NetPodErrorCode.Success) s_builder.WriteAttribute(xo, "error", pod.LastError.ToString());
								// User attributes are written only for pods that carry a token.
								if (pod.Token != null)
								{
									s_builder.WriteAttribute(xo, "user-account", pod.UserId);
									s_builder.WriteAttribute(xo, "user-name", pod.Token.FullName);
								}
								s_builder.WriteLine(xo, "/>", 0);
							}
							s_builder.WriteLine(xo, "</awd:netpods>", 1);
						}
					}

					s_builder.WriteLine(xo, "<awd:drivers>", 1);
					// The drivers and vendors summaries come from the counters filled before
					// filtering, so they ignore paging and filters.
					foreach (var driver in drivers.Keys)
					{
						s_builder.Write(xo, "<awd:driver", 2).WriteAttribute(xo, "name", driver).WriteAttribute(xo, "count", drivers[driver]).WriteLine(xo, "/>", 0);
					}
					s_builder.WriteLine(xo, "</awd:drivers>", 1);

					s_builder.WriteLine(xo, "<awd:vendors>", 1);
					foreach (var vendor in brands.Keys)
					{
						s_builder.Write(xo, "<awd:vendor", 2).WriteAttribute(xo, "id", vendor).WriteAttribute(xo, "count", brands[vendor]).WriteLine(xo, "/>", 0);
					}
					s_builder.WriteLine(xo, "</awd:vendors>", 1);

					this.Crystal.OutputServerInfo(xo, true);
					this.OutputQueueGroupsInfo(xo, false, token: token, wmlPack: pack);
					this.OutputJobPoolsInfo(xo, pack);
					this.OutputPrintSystemInfo(xo, this.Context.PrintSystem);

					if (includeNetpod)
					{ // WES instances
						this.Crystal.OutputListInstancesInfo(xo, true, pack);
					}

					// The four phases reported are Init (checks and headers), EnumPrinters,
					// DumpDevices and Final.
					var end4 = HiPerfTimer.Ticks;
					//report
					s_builder.WriteLine(xo, "<!-- Init:" + HiPerfTimer.FormatDurationMs(end - start2, 3) + "; EnumPrinters:" + HiPerfTimer.FormatDurationMs(end2 - end, 3) + "; DumpDevices:" + HiPerfTimer.FormatDurationMs(end3 - end2, 3) + "; Final:" + HiPerfTimer.FormatDurationMs(end4 - end3, 3) + " -->", 1);

					// warning in case of slowdown !
					start2 = end4 - start2;
					// start2 now holds the total elapsed ticks. A warning is logged only when the
					// whole call takes more than 5 seconds.
					if (HiPerfTimer.GetDuration(start2).TotalSeconds > 5)
					{
						Sioux.Warning($"CrystalQueue.DevicesList({filterName},{filterBrand},{filterDriver},{start},{count}) took {HiPerfTimer.FormatDurationSec(start2, 1)}");
					}

				}
				// CloseResponse finishes the document opened by OpenResponse and returns it as the
				// response string.
				return s_builder.CloseResponse(xo);
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError($"CrystalQueue.DevicesList,{filterSmart},{filterName},{filterLocation},{filterDescription},{filterBrand},{filterDriver},{filterIP},{start},{count}", e);
			}
		}

		/// <summary>
		/// Register the specified device as shared
		/// </summary>
		public void DeviceShare(string sessionId, string printer, string sharename)
		{
			try
			{
				// The debug trace is written before the admin check, so it also logs calls that
				// are then rejected.
				if (Sioux.IsDebug) Sioux.Debug("CrystalQueue.DeviceShare(" + printer + "," + sharename + ")");
				this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				var device = this.Context.GetDeviceById(printer);
				// An unknown or invalid device raises ArgumentException, which the catch below
				// wraps like any other error.
				if (device == null || !device.IsValid) throw new ArgumentException("Device '" + printer + "' does not exist", "printer");
				// An empty share name is passed on as null.
				if (sharename != null && sharename.Length == 0) sharename = null;
				this.Context.PrintSystem.ShareDevice(device, sharename);
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalQueue.DeviceShare," + printer + "," + sharename, e);
			}
		}


		#endregion

		/// <summary>
		/// Compute the identifier of the remote queue corresponding to a given station name.
		/// </summary>
		private string GetQueueIdFromRemoteStation(string station)
		{
			// For example, server id "S" and station "lab-1" give "S.REMOTE.LAB-1". Station names
			// that differ only in case therefore map to the same queue. A null station throws in
			// ToUpperInvariant.
			return this.Context.ServerId + ".REMOTE." + station.ToUpperInvariant();
		}

		/// <summary>
		/// First function called by a remote station during startup (identification and retrieval of configuration)
		/// </summary>
		public string RemoteHandshakeStation(string station, string profile)
		{
			// Both arguments must be non-empty before any queue lookup or creation happens.
			Contract.NotNullOrEmpty(station, nameof(station));
			Contract.NotNullOrEmpty(profile, nameof(profile));

			var queueId = this.GetQueueIdFromRemoteStation(station);
			// sessionId is never set in this method, so CreateRemote always receives null for it.
			string sessionId = null;

			// Only the profile length is logged, not its content.
			if (Sioux.IsDebug) Sioux.Debug($"RemoteHandshakeStation({station},{profile.Length}) for {queueId}");
			PrinterQueue q = this.Context.GetQueue(queueId, false);
			if (q == null)
			{ // new station ?
				// A new station is refused with SecurityException once the license allows no
				// further remote queue. The licensed remote count is quoted in both the warning
				// and the exception.
				if (!this.Context.CanEnableAnotherRemoteQueue)
				{
					var license= this.Context.License.RemoteCount;
					Sioux.Warning($"Remote agent '{station}' registration has been denied: You have reached the max limit of {license} FIL(s) authorized by the server license.");
					throw new System.Security.SecurityException($"Failed to add the new remote queue. You have reached the max limit of {license} FIL(s) authorized by the server license.");
				}
				try
				{ // create
					q = this.CreateRemote(queueId, sessionId, station, profile, null, null);
				}
				catch (Exception e)
				{
					// An InvalidOperationException logs only its message, and other exceptions are
					// logged in full. Either way the bare throw keeps the original stack.
					if (e is InvalidOperationException)
						Sioux.Error("Could not create remote queue '" + queueId + "' for station '" + station + "': " + e.Message);
					else
						Sioux.Error("Error while creating remote queue '" + queueId + "' for station '" + station + "'", e);
					throw;
				}
			}
			else
			{ // update
				// An existing queue id must belong to a RemoteQueue, whose stored profile is then
				// replaced. Any other queue type raises InvalidOperationException.
				var remote = q as RemoteQueue;
				if (remote != null) remote.UpdateProfile(profile);
				else throw new InvalidOperationException($"The queue '{queueId}' is of type {q.Type} and cannot be used as a RemoteQueue !");
			}

			// réponse
			var xo = s_builder.OpenResponse(null);
			{
				var profileVersion = q.ConfigNode.GetString("profile/system/version", string.Empty);
				if (string.IsNullOrEmpty(profileVersion)) profileVersion = q.ConfigNode.GetString("profile/agent/version", string.Empty);
				if (!Version.TryParse(profileVersion, out var remoteVersion)) remoteVersion = new Version("5.1.0.0");

				// Mise à jour
				string update = this.Context.ConfigRoot.GetString("agents/firmware-version", null);
				// The raw profileVersion string is compared, not the parsed one. A profile with no
				// version therefore gets the update node whenever a firmware version is
				// configured.
				if (!string.IsNullOrEmpty(update) && profileVersion != update)
				{
					s_builder.WriteTextNode(xo, "update", update, indent: 1);
				}

				//DSP server config

				var server = this.Context.Server;

				// The server block gives the agent site, admin contact, DNS names, tags and web
				// URL.
				s_builder.Write(xo, "<server", 1);
				s_builder.WriteAttribute(xo, "id", server.Id);
				s_builder.WriteAttribute(xo, "item-guid", server.Guid);
				s_builder.WriteLine(xo, ">", 0);

				s_builder.WriteTextNode(xo, "site-name", server.Name, indent: 2);
				s_builder.WriteTextNode(xo, "site-description", server.Description, indent: 2);
				s_builder.WriteTextNode(xo, "site-location", server.Location, indent: 2);
				var geosite = server.GeoSite;
				if (!string.IsNullOrEmpty(geosite)) s_builder.WriteTextNode(xo, "geosite-id", geosite, indent: 2);

				s_builder.WriteTextNode(xo, "admin-name", server.AdminName, indent: 2);
				s_builder.WriteTextNode(xo, "admin-mail", server.AdminMail, indent: 2);
				s_builder.WriteTextNode(xo, "admin-phone", server.AdminPhone, indent: 2);

				s_builder.WriteTextNode(xo, "server-dns", this.Context.ServerDns, indent: 2);
				s_builder.WriteTextNode(xo, "server-dns-alias", this.Context.ServerAliasDns, indent: 2);

				s_builder.WriteTextNode(xo, "server-tags", TagEvaluator.CombineTags(this.Context.ServerTags, false), indent: 0);
				s_builder.WriteTextNode(xo, "web-url", this.Context.Notifications.ComputeUrlWebPath(this.Context.Notifications.UrlWebClient, null, null), indent: 2);

				s_builder.WriteLine(xo, "</server>", 1);

				//get profile !
				xo.Append(q.ConfigNode.OuterXml);

				// Blacklist et Whitelist FIL
				if (remoteVersion > new System.Version(4, 0, 0, 3))
				{
					var xml = ListManager.GetXml("black");
					if (!string.IsNullOrEmpty(xml)) xo.Append(xml);

					xml = ListManager.GetXml("color");
					if (!string.IsNullOrEmpty(xml)) xo.Append(xml);
				}
				if (remoteVersion >= new System.Version(4, 2, 0, 423))
				{
					var xml = ListManager.GetXml("remote-blacklist");
					if (!string.IsNullOrEmpty(xml)) xo.Append(xml);

					xml = ListManager.GetXml("remote-whitelist");
					if (!string.IsNullOrEmpty(xml)) xo.Append(xml);

					xml = ListManager.GetXml("remote-virtuallist");
					if (!string.IsNullOrEmpty(xml)) xo.Append(xml);
				}

			}
			// The response holds the optional update node, the server block, the queue's full
			// config node and the version-gated lists.
			return s_builder.CloseResponse(xo);
		}

		/// <summary>
		/// Update the status of an existing remote queue
		/// </summary>
		public string RemoteUpateStationStatus(string station, string status)
		{
			// Unlike RemoteUpdateDeviceStatus, this method checks the station with a contract. The
			// status value itself is passed on unchecked.
			Contract.NotNullOrEmpty(station, nameof(station));

			var queueId = this.GetQueueIdFromRemoteStation(station);
			var q = this.Context.GetQueue(queueId, false);
			// Stations must have completed RemoteHandshakeStation first, since only that creates
			// the queue.
			if (q == null) throw new ArgumentException("Unknown station '" + station + "' or not yet registered!", nameof(station));

			var remote = q as RemoteQueue;
			if (remote != null) remote.UpdateAgentStatus(status);
			else throw new ArgumentException("Invalid queue type for station '" + station + "' !", nameof(station));

			// Success is reported as a fixed literal, with no response builder involved.
			return "<success/>";
		}

		public string RemoteUpdateDeviceStatus(string station, string status)
		{
			// There is no contract check here, so a null station fails inside
			// GetQueueIdFromRemoteStation.
			var queueId = this.GetQueueIdFromRemoteStation(station);
			var q = this.Context.GetQueue(queueId, false);
			if (q == null) throw new ArgumentException("Unknown station '" + station + "' or not yet registered!", nameof(station));

			// A queue that exists but is not a RemoteQueue raises ArgumentException, as in
			// RemoteUpateStationStatus.
			if (q as RemoteQueue != null)
			{
				var remote = q as RemoteQueue;
				remote.UpdateDeviceStatus(status);
			}
			else
			{
				throw new ArgumentException("Invalid queue type for station '" + station + "' !", nameof(station));
			}

			return "<success/>";
		}


		#region QueueGroups...

		internal void OutputQueueGroupInfo(StringBuilder sb, PrinterQueueGroup group, bool detailed, WmlLanguagePack wmlPack)
		{

			// A null pack falls back to the default culture's pack, which is then used to
			// translate the group name and description.
			if (wmlPack == null) wmlPack = WmlMessages.CurrentApplication.GetLanguagePack(WmlMessages.DefaultCultureCode, false);
			// Each group is written as a single self-closing awd:queue-group element with all data
			// in attributes.
			s_builder.Write(sb, "<awd:queue-group", 2);

			s_builder.WriteAttribute(sb, "id", group.Id);
			s_builder.WriteAttribute(sb, "name", wmlPack.Translate(group.Name));
			s_builder.WriteAttribute(sb, "description", wmlPack.Translate(group.Description));
			s_builder.WriteAttribute(sb, "type", group.Type.ToString());
			if (group.IsTemplateModel) s_builder.WriteAttribute(sb, "is-model", true);
			if (group.IsTemplateClone) s_builder.WriteAttribute(sb, "is-clone", true);
			string tmp = group.ParentGroupId;
			if (!string.IsNullOrEmpty(tmp)) s_builder.WriteAttribute(sb, "parent", tmp);

			s_builder.WriteAttribute(sb, "item-guid", group.ItemGUID);
			s_builder.WriteAttribute(sb, "item-version", group.ItemVersion);
			s_builder.WriteAttributeOptional(sb, "item-modified", group.ItemLastModified);
			s_builder.WriteAttributeOptional(sb, "item-modified-utc", group.ItemLastModifiedUtc);
			s_builder.WriteAttributeOptional(sb, "item-etag", group.ItemEtag);
			s_builder.WriteAttributeOptional(sb, "item-owner", group.ItemOwner);
			// The global attribute is written only for groups whose item scope is not local.
			if (!group.ItemScopeIsLocal) s_builder.WriteAttribute(sb, "global", true);

			// Detailed output adds contact data and queue settings. Vendor, color, duplex and
			// large default to "auto" when their config entries are missing.
			if (detailed)
			{
				s_builder.WriteAttribute(sb, "admin-name", group.ContactName);
				s_builder.WriteAttribute(sb, "admin-mail", group.ContactMail);
				s_builder.WriteAttribute(sb, "admin-phone", group.ContactPhone);
				s_builder.WriteAttribute(sb, "admin-message", group.ContactMessage);
				s_builder.WriteAttribute(sb, "vendor", group.ConfigNode.GetString("queue-vendor", "auto"));
				s_builder.WriteAttribute(sb, "color", group.ConfigNode.GetString("queue-color", "auto"));
				s_builder.WriteAttribute(sb, "duplex", group.ConfigNode.GetString("queue-duplex", "auto"));
				s_builder.WriteAttribute(sb, "large", group.ConfigNode.GetString("queue-large", "auto"));
				s_builder.WriteAttribute(sb, "geosite-id", group.GeoSite);
				// members-count is looked up in the context's queue-by-group index rather than
				// computed from the group itself.
				s_builder.WriteAttribute(sb, "members-count", this.Context.IndexQueuesByGroup.LookupCount(group.Id));
				s_builder.WriteAttribute(sb, "spl-transfo-enabled", group.ConfigNode.GetBoolean("spool-transformation/enabled", true));
				s_builder.WriteAttribute(sb, "cstm-splr-forced", group.ConfigNode.GetBoolean("spool-sending/cstm-splr-forced", false));
				s_builder.WriteAttribute(sb, "cstm-splr-slowed", group.ConfigNode.GetBoolean("spool-sending/slow-device", false));
				// wesphone-disabled is written as true for every group.
				s_builder.WriteAttribute(sb, "wesphone-disabled", true);
				tmp = group.AllTags;
				if (!string.IsNullOrEmpty(tmp)) s_builder.WriteAttribute(sb, "tags", tmp);
			}

			s_builder.WriteLine(sb, "/>", 0);
		}

		/// <summary>
		/// When no groups are given, the groups visible to the admin token are listed. An empty
		/// sequence still writes the wrapper element.
		/// </summary>
		internal void OutputQueueGroupsInfo(StringBuilder sb, bool detailed, Token token, WmlLanguagePack wmlPack, IEnumerable<PrinterQueueGroup> groups = null)
		{
			if (groups == null) groups = this.Crystal.EnumQueueGroupsVisibleByAdmin(token);

			s_builder.WriteLine(sb, "<awd:queue-groups>", 1);
			foreach (var group in groups)
				this.OutputQueueGroupInfo(sb, group, detailed, wmlPack);
			s_builder.WriteLine(sb, "</awd:queue-groups>", 1);
		}

		#endregion

		/// <summary>
		/// A null infos writes nothing, not even an empty awd:admin element.
		/// </summary>
		internal void OutputContactInfos(System.Text.StringBuilder sb, IContactInfos infos)
		{
			if (infos == null) return;
			s_builder.Write(sb, "<awd:admin", 1);
			s_builder.WriteAttribute(sb, "name", infos.AdminName);
			s_builder.WriteAttribute(sb, "mail", infos.AdminEmail);
			s_builder.WriteAttribute(sb, "phone", infos.AdminPhone);
			s_builder.WriteAttribute(sb, "message", infos.Message);
			s_builder.WriteAttribute(sb, "supply", infos.SuppliesEmail);
			s_builder.WriteAttribute(sb, "support", infos.SupportEmail);
			s_builder.WriteAttribute(sb, "quota", infos.QuotaEmail);
			s_builder.WriteAttribute(sb, "manager", infos.ManagerEmail);
			s_builder.WriteLine(sb, "/>", 0);
		}

		private static string TranslateQueueName(string name, WmlLanguagePack wmlPack)
		{
			// "$WML/" is five characters, so "$WML/abc" is looked up as message "abc". Other
			// names, including null, are returned unchanged. wmlPack must not be null when the
			// prefix is present.
			if (name != null && name.StartsWith("$WML/", StringComparison.Ordinal)) return wmlPack.GetMessage(name.Substring(5));
			return name;
		}

	}

}
