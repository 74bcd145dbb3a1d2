/*
 * Serializes printer queues, devices, custom outputs, drivers, monitors, speeds, power use, the
 * print system and job pools into XML fragments appended to a caller-supplied StringBuilder, all
 * through one shared static CrystalXmlWriter. Each method writes its element at a fixed indent
 * level, given by the last argument of Write/WriteLine, so callers can stack these fragments
 * inside a larger document. OutputQueuesInfo drives OutputQueueInfo once per visible queue and can
 * nest each queue's redirection targets inside it. When OutputQueueInfo is called with
 * closed=false, the queue element is left open and the caller must write "</awd:queue>". Strings
 * that start with "$WML/" are resolved through a language pack, and most failures to read queue or
 * spooler data are logged and swallowed.
 */
using System;
using Renvolia.Watchdoc.GeoSites;
using System.Collections.Generic;
using System.Text;
using Renvolia.Authentication;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Globalization.Wml;
using Renvolia.SpoolEditing;
using Renvolia.SpoolEditing.EditionCapabilities;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Printing;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
using Renvolia.Watchdoc.Telemetry.Models;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.HAL;
using Renvolia.Spooling.CoreTypes;
using Renvolia.Configuration;
using Renvolia.Spooling;

namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{

	public partial class CrystalQueue
	{
		/// <summary>
		/// Logging sink used by the catch blocks below; they report failures here instead of
		/// rethrowing, so one failing queue or monitor does not abort the whole response.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WEB", "CrystalQueue");

		/// <summary>
		/// One writer shared by every method here; it is also handed to the HAL monitors so they
		/// can append their own elements in the same format.
		/// </summary>
		private static readonly CrystalXmlWriter s_builder = CrystalAWD.Builder;

		/// <summary>
		/// Writes one &lt;awd:queue&gt; element for any queue kind. closed=true closes the element
		/// itself. closed=false leaves the start tag open, adds a &lt;status&gt; child when
		/// extended is set, and leaves "&lt;/awd:queue&gt;" to the caller. instance is used only to
		/// look up instance-level redirect settings. A null wmlPack falls back to the default
		/// culture's pack.
		/// </summary>
		internal void OutputQueueInfo(StringBuilder sb, IPrinterQueue queue, bool closed, bool extended, string instance, WmlLanguagePack wmlPack, CrystalQueueDetails details = CrystalQueueDetails.All)
		{
			if (wmlPack == null)
			{
				// throwOnNotFound is false, so a missing pack for the default culture does not
				// throw at this point.
				wmlPack = WmlMessages.CurrentApplication.GetLanguagePack(WmlMessages.DefaultCultureCode, throwOnNotFound: false);
			}

			// Opens the start tag without its closing ">", so that the attribute writes below land
			// inside it.
			s_builder.Write(sb, "<awd:queue", 2);

			// IdNameOnly returns early, ignoring extended. It self-closes only when closed is set.
			if (details == CrystalQueueDetails.IdNameOnly)
			{
				// Only id and translated name are written; details other than IdNameOnly take the
				// full path below.
				s_builder
					.WriteAttribute(sb, "id", queue.Id)
					.WriteAttribute(sb, "name", TranslateQueueName(queue.Name, wmlPack))
					.WriteLine(sb, closed ? "/>" : ">", 0);
				return;
			}

			// Stays at its default value when the queue is disabled. Later it is compared against
			// Offline to decide whether ink and paper levels are read.
			HALDeviceStatus halStatus = default(HALDeviceStatus);
			// Either cast may give null. Job-queue attributes (blocked, shared, shadow, transfer)
			// need jobQueue, and finishing and item metadata need physicalQueue.
			PrinterQueue physicalQueue = queue as PrinterQueue;
			JobQueue jobQueue = queue as JobQueue;

			// All attribute writes sit in one try block. If an exception is thrown, the remaining
			// attributes are skipped, but the tag is still finished after the catch, so the output
			// stays well formed with fewer attributes.
			try
			{
				bool enabled = queue.IsEnabled;
				string description = queue.Description;

				// The five-character "$WML/" prefix marks a message key, and Substring(5) strips
				// it: "$WML/abc" looks up "abc". This check is case-sensitive, while the shared
				// and shadow name checks below ignore case.
				if (description.StartsWith("$WML/", StringComparison.Ordinal))
				{
					description = wmlPack.GetMessage(description.Substring(5));
				}

				// Status is read only for enabled queues; disabled ones report the literal
				// "Disabled" in the status attribute.
				if (enabled)
				{
					halStatus = queue.Status;
				}

				s_builder.WriteAttribute(sb, "id", queue.Id);
				s_builder.WriteAttribute(sb, "name", TranslateQueueName(queue.Name, wmlPack));
				s_builder.WriteAttribute(sb, "group", queue.GroupId);
				var serverId = queue.ServerId;
				s_builder.WriteAttribute(sb, "server", serverId);
				// Queues hosted on this server report "local"; others report their server id.
				s_builder.WriteAttribute(sb, "site", serverId == Context.ServerId ? "local" : serverId);
				s_builder.WriteAttribute(sb, "type", queue.Type.ToString());
				s_builder.WriteAttributeIfTrue(sb, "virtual", queue.IsVirtualQueue);
				s_builder.WriteAttribute(sb, "enabled", enabled);
				// The reason and the date are emitted only together with locked=true.
				if (queue.IsLocked)
				{
					s_builder.WriteAttribute(sb, "locked", true);
					s_builder.WriteAttribute(sb, "disabled-reason", queue.DisabledReason.ToString());
					s_builder.WriteAttribute(sb, "disabled-date", queue.DisabledDate);
				}
				s_builder.WriteAttribute(sb, "status", enabled ? halStatus.ToString() : "Disabled");
				// At most one of error and warning is written, and error takes precedence.
				if (queue.IsError)
				{
					s_builder.WriteAttribute(sb, "error", true);
				}
				else if (queue.IsWarning)
				{
					s_builder.WriteAttribute(sb, "warning", true);
				}
				s_builder.WriteAttribute(sb, "paused", queue.IsPaused);
				s_builder.WriteAttribute(sb, "description", description);
				s_builder.WriteAttributeOptional(sb, "geosite", queue.GeoSiteId);
				s_builder.WriteAttribute(sb, "location", queue.Location);

				// Only job queues carry a geosite object; its Label is used, with Name as the
				// fallback when Label is null.
				var geoSite = jobQueue?.GeoSite;
				if (geoSite != null)
				{
					s_builder.WriteAttributeOptional(sb, "geosite-label", geoSite.Label ?? geoSite.Name);
				}
				s_builder.WriteAttribute(sb, "model", queue.Model);
				s_builder.WriteAttribute(sb, "driver", queue.Driver);
				s_builder.WriteAttributeOptional(sb, "ip-address", queue.IpAddress);
				s_builder.WriteAttributeOptional(sb, "mac-address", queue.MacAddress);
				s_builder.WriteAttributeOptional(sb, "serial", queue.SerialNumber);
				s_builder.WriteAttribute(sb, "brand", queue.Brand);
				s_builder.WriteAttribute(sb, "identicode", queue.Identicode);

				s_builder.WriteAttributeIfTrue(sb, "vip", queue.IsVip);
				s_builder.WriteAttributeIfTrue(sb, "color", queue.IsColorCapable);
				s_builder.WriteAttributeIfTrue(sb, "duplex", queue.IsDuplexCapable);
				s_builder.WriteAttributeIfTrue(sb, "large", queue.IsLargeCapable);
				s_builder.WriteAttribute(sb, "kind", queue.Kind);
				s_builder.WriteAttributeOptional(sb, "tags", queue.TagsRaw);
				s_builder.WriteAttributeOptional(sb, "tags-delta", queue.TagsDeltaRaw);

				s_builder.WriteAttributeOptional(sb, "install-date", queue.InstallDate);

				s_builder.WriteAttribute(sb, "statusmsg", queue.GetStatusMessage(wmlPack));
				s_builder.WriteAttributeOptional(sb, "errormsg", queue.GetExtendedErrorMessage(wmlPack));

				s_builder.WriteAttributeIfTrue(sb, "tonerlow", queue.IsTonerLow);
				s_builder.WriteAttributeIfTrue(sb, "tonerout", queue.IsTonerOut);
				s_builder.WriteAttributeIfTrue(sb, "paperlow", queue.IsPaperLow);
				s_builder.WriteAttributeIfTrue(sb, "paperout", queue.IsPaperOut);
				s_builder.WriteAttributeIfTrue(sb, "paperjam", queue.IsPaperJam);

				if (jobQueue != null)
				{
					var jobShared = jobQueue.Shared;
					var jobSharedCustom = jobQueue.CustomOutput;
					// Sums the jobs held on the shared printer and on the custom output, counting
					// a missing one as 0. For example, 3 shared jobs and no custom output give
					// blocked=3.
					s_builder.WriteAttribute(sb, "blocked", (jobShared?.JobCount ?? 0) + (jobSharedCustom?.JobCount ?? 0));
					if (jobShared != null)
					{
						string name = jobShared.Name;
						if (name.StartsWith("$WML/", StringComparison.OrdinalIgnoreCase))
						{
							name = wmlPack.GetMessage(name.Substring(5));
						}
						s_builder.WriteAttribute(sb, "shared", name);
						// ShareName may be null when there is no device or share. The
						// IsNullOrEmpty guard keeps StartsWith from running on a null string.
						name = jobShared.Device?.ShareName;
						if (!string.IsNullOrEmpty(name) && name.StartsWith("$WML/", StringComparison.OrdinalIgnoreCase))
						{
							name = wmlPack.GetMessage(name.Substring(5));
						}
						s_builder.WriteAttribute(sb, "share-name", name);
					}

					// The shadow printer holds the unblocked jobs. Without one, unblocked=0 is
					// still written, so job queues always carry the attribute.
					JobPrinter jobShadow = jobQueue.Shadow;
					if (jobShadow != null)
					{
						s_builder.WriteAttribute(sb, "unblocked", jobShadow.JobCount);
						string name = jobShadow.Name;
						if (name.StartsWith("$WML/", StringComparison.OrdinalIgnoreCase))
						{
							name = wmlPack.GetMessage(name.Substring(5));
						}
						s_builder.WriteAttribute(sb, "shadow", name);
					}
					else
					{
						s_builder.WriteAttribute(sb, "unblocked", 0);
					}
					s_builder.WriteAttribute(sb, "pagesblocked", jobQueue.PagesBlocked);
					s_builder.WriteAttribute(sb, "spl-format", queue.SpoolFormat);
				}

				s_builder.WriteAttribute(sb, "pagestoprint", queue.PagesToPrint);
				// Rounds the delay up to whole seconds: 1.2 s becomes 2, and exactly 3 s stays 3.
				s_builder.WriteAttribute(sb, "delay", (long)Math.Ceiling(queue.Delay.TotalSeconds));

				if (jobQueue != null && jobQueue.CanTransfert)
				{
					s_builder.WriteAttribute(sb, "cantransfert", true);

					// A transfer forced on the queue itself wins; the instance configuration is
					// consulted only when the queue does not force one.
					if (jobQueue.IsTransfertForced)
					{
						s_builder.WriteAttribute(sb, "forcetransfert", true);
						var primaryTarget = jobQueue.TransfertPrimaryTarget;
						if (primaryTarget != null)
						{
							s_builder.WriteAttribute(sb, "primary-target", primaryTarget.Id);
						}
					}
					else if (instance != null)
					{
						InstanceBase instanceObj = Context.Instances.GetInstance(instance, required: false);
						if (instanceObj != null)
						{
							bool forceRedirect = instanceObj.ConfigNode.GetBoolean("print/force-redirect", false);
							string redirectionTarget = instanceObj.ConfigNode.GetString("print/default-queue-redirect", null);

							// An instance redirect is not forced when no target is configured or
							// when the target is this same queue, which would point the queue at
							// itself.
							if (string.IsNullOrEmpty(redirectionTarget) || redirectionTarget == queue.Id)
							{
								forceRedirect = false;
							}

							if (forceRedirect)
							{
								s_builder.WriteAttribute(sb, "forcetransfert", true);
								// The target queue may not exist. forcetransfert is still written,
								// but primary-target is then omitted.
								PrinterQueue targetQueue = Context.GetQueue(redirectionTarget, required: false);
								if (targetQueue != null)
								{
									s_builder.WriteAttribute(sb, "primary-target", targetQueue.Id);
								}
							}
						}
					}
				}
				else
				{
					s_builder.WriteAttribute(sb, "cantransfert", false);
				}

				if (physicalQueue != null)
				{
					if (physicalQueue.FinishingEditor != null)
					{
						var finishingCapabilities = physicalQueue.FinishingEditor.Capabilities;


						// Without an entry for the default mode (SpoolTransfo), fresh default capabilities are
						// used, which yields the "default" profile.
						if (!finishingCapabilities.Capabilities.TryGetValue(AlterFinishingMode.SpoolTransfo, out var editioncap))
						{
							// Without an entry for that mode, fresh default capabilities are used,
							// whose type name then yields the "default" profile.
							editioncap = new SpoolEditionCapabilities();
						}

						// The profile is the type-name prefix before "SpoolEditionCapabilities":
						// "FooSpoolEditionCapabilities" gives "Foo". IndexOf must be greater than
						// 0, so a class named exactly SpoolEditionCapabilities (index 0) keeps
						// "default".
						var typeName = editioncap.GetType().Name;
						string spoolEditProfile = "default";
						if (typeName.IndexOf("SpoolEditionCapabilities", StringComparison.Ordinal) > 0)
						{
							spoolEditProfile = typeName.Substring(0, typeName.Length - "SpoolEditionCapabilities".Length);
						}
						s_builder.WriteAttribute(sb, "spool-edit-profile", spoolEditProfile);
					}

					s_builder.WriteAttribute(sb, "item-guid", physicalQueue.ItemGUID);
					s_builder.WriteAttribute(sb, "item-version", physicalQueue.ItemVersion);
					s_builder.WriteAttributeOptional(sb, "item-modified", physicalQueue.ItemLastModified);
					s_builder.WriteAttributeOptional(sb, "item-modified-utc", physicalQueue.ItemLastModifiedUtc);
					s_builder.WriteAttributeOptional(sb, "item-etag", physicalQueue.ItemEtag);
					s_builder.WriteAttributeOptional(sb, "item-owner", physicalQueue.ItemOwner);

				}
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				// Failures classed as likely bugs are logged as errors with the full exception.
				// Other failures become a one-line warning with the exception type and message.
				if (ex.IsLikelyBug())
				{
					Sioux.Error("CrystalQueue.OutputQueueInfo(" + queue.Id + ") internal error", ex);
				}
				else
				{
					Sioux.Warning("CrystalQueue.OutputQueueInfo(" + queue.Id + ") internal error: [" + ex.GetType().Name + "] " + ex.Message);
				}
			}

			// A closed element is finished with CloseTag. Otherwise only ">" is written and the
			// caller owns the matching "</awd:queue>".
			if (closed)
			{
				s_builder.CloseTag(sb);
			}
			else
			{
				s_builder.WriteLine(sb, ">", 0);

				if (extended)
				{
					// Extended status needs a physical queue whose monitor reports it is a status
					// monitor; for any other queue, no <status> child is written.
					IHALMonitor halMonitor = physicalQueue?.StatusMonitor;
					if (halMonitor != null && halMonitor.IsStatusMonitor)
					{
						s_builder.Write(sb, "<status", 3);
						if (physicalQueue != null)
						{
							s_builder.WriteAttribute(sb, "ip", physicalQueue.GetCurrentIPAddress());
						}
						s_builder.WriteLine(sb, ">", 0);

						try
						{
							// Ink levels are skipped when the device is Offline. Each section has
							// its own try block, so a failure in one still lets the others run and
							// "</status>" be written.
							if (halMonitor.IsInkLevelMonitor && halStatus != HALDeviceStatus.Offline)
							{
								halMonitor.OutputCartridgeLevels(s_builder, sb);
							}
						}
						catch (Exception ex)
						{
							Sioux.Warning("Failed to get ink levels for " + queue.Id, ex);
						}

						try
						{
							// Same Offline check as for ink levels; a disabled queue keeps the
							// default halStatus and is not excluded by this comparison.
							if (halMonitor.IsPaperLevelMonitor && halStatus != HALDeviceStatus.Offline)
							{
								halMonitor.OutputTrayLevels(s_builder, sb);
							}
						}
						catch (Exception ex) when (!ex.IsFatalError())
						{
							Sioux.Warning("Failed to get paper levels for " + queue.Id, ex);
						}

						try
						{
							// Status counters are written whenever the monitor supports health
							// monitoring; the Offline check does not apply here.
							if (halMonitor.IsHealthMonitor)
							{
								halMonitor.OutputStatusCounters(s_builder, sb);
							}
						}
						catch (Exception ex) when (!ex.IsFatalError())
						{
							Sioux.Warning("Failed to get status counters for " + queue.Id, ex);
						}
						s_builder.WriteLine(sb, "</status>", 3);
					}
				}
			}
		}

		/// <summary>
		/// Wraps every queue visible to the token's admin in &lt;awd:queues&gt; and echoes the
		/// chosen details level as an attribute. With targets set, each queue is left open, its
		/// redirection targets are nested inside &lt;awd:targets&gt;, and the queue is then closed
		/// explicitly. The nested targets use the default details level, whatever details was
		/// passed in.
		/// </summary>
		internal void OutputQueuesInfo(StringBuilder sb, bool targets, Token token, WmlLanguagePack wmlPack, CrystalQueueDetails details = CrystalQueueDetails.All)
		{
			// A token is required because visibility is filtered per admin.
			Contract.NotNull(token, nameof(token));

			s_builder.Write(sb, "<awd:queues", 1);
			if (targets)
			{
				s_builder.WriteAttribute(sb, "targets", true);
			}
			s_builder.WriteAttribute(sb, "details", details.ToString());
			s_builder.WriteLine(sb, ">", 0);

			foreach (IPrinterQueue queue in Crystal.EnumQueuesVisibleByAdmin<IPrinterQueue>(token))
			{
				if (targets)
				{
					// A null instance means no instance-level redirect settings are applied to the
					// listing.
					OutputQueueInfo(sb, queue, false, false, null, wmlPack, details);
					var jobQueue = queue as JobQueue;
					if (jobQueue != null)
					{
						List<JobQueue> allTargets = jobQueue.GetAllRedirectionTargets(false);
						// <awd:targets> is written only when the queue has at least one target;
						// otherwise the queue element closes straight away.
						if (allTargets.Count > 0)
						{
							s_builder.WriteLine(sb, "<awd:targets>", 3);
							foreach (var target in allTargets)
							{
								OutputQueueInfo(sb, target, true, false, null, wmlPack);
							}
							s_builder.WriteLine(sb, "</awd:targets>", 3);
						}
					}
					// Closes the element that OutputQueueInfo left open with closed=false.
					s_builder.WriteLine(sb, "</awd:queue>", 2);
				}
				else
				{
					OutputQueueInfo(sb, queue, true, false, null, wmlPack, details);
				}
			}
			s_builder.WriteLine(sb, "</awd:queues>", 1);
		}

        /// <summary>
        /// Lists the NetPod box id of each job queue that has one, as &lt;boxid queue="..."&gt;
        /// nodes. Empty ids and the literal "$AUTOSERIAL$" value are skipped.
        /// </summary>
        internal void OutputBoxIds(StringBuilder sb)
        {
			s_builder.WriteLine(sb, "<awd:boxids>", 1);
			foreach (var queue in Context.EnumPrinterQueues<JobQueue>(false))
			{
				if (!string.IsNullOrEmpty(queue.NetPodBoxId) && queue.NetPodBoxId != "$AUTOSERIAL$")
				{
					s_builder.WriteTextAttributeNode(sb, "boxid", "queue", queue.Id, queue.NetPodBoxId, 2);
				}
			}
            s_builder.WriteLine(sb, "</awd:boxids>", 1);
		}

		/// <summary>
		/// Writes a self-closing &lt;awd:device&gt; element. A null device yields an error element
		/// with "NULL Device". Without extended, only the id and the optional shadow flag are
		/// written.
		/// </summary>
		internal void OutputDeviceInfo(StringBuilder sb, IHALDevice device, bool isShadow, bool extended, WmlLanguagePack wmlPack)
		{
			s_builder.Write(sb, "<awd:device", 2);
			if (device == null)
			{
				s_builder.WriteAttribute(sb, "error", true);
				if (isShadow)
				{
					s_builder.WriteAttribute(sb, "shadow", true);
				}
				s_builder.WriteAttribute(sb, "errormsg", "NULL Device");
				s_builder.WriteLine(sb, "/>", 0);
				return;
			}

			s_builder.WriteAttribute(sb, "id", device.Id);
			if (isShadow)
			{
				s_builder.WriteAttribute(sb, "shadow", true);
			}
			if (extended)
			{
				string name = device.Name;
				if (name.StartsWith("$WML/", StringComparison.OrdinalIgnoreCase))
				{
					// There is no fallback pack here, unlike in OutputQueueInfo, so callers asking
					// for extended output must pass a pack when a device name may carry a "$WML/"
					// key.
					name = wmlPack.GetMessage(name.Substring(5));
				}

				s_builder.WriteAttribute(sb, "name", name);
				if (device.IsMissing)
				{
					s_builder.WriteAttribute(sb, "missing", true);
				}
				s_builder.WriteAttribute(sb, "spl", device.PrintingSystem);
				s_builder.WriteAttribute(sb, "driver", device.Driver);

				var driverVersionObject = device.DriverVersion;
				if (driverVersionObject != null)
				{
					s_builder.WriteAttribute(sb, "version", driverVersionObject.ToString());
				}

				DateTime driverDateObject = device.DriverDate;
				// DateTime.MinValue is taken to mean no driver date, and the attribute is then
				// omitted.
				if (driverDateObject != DateTime.MinValue)
				{
					s_builder.WriteAttribute(sb, "driver-date", driverDateObject);
				}

				s_builder.WriteAttribute(sb, "brand", device.Brand);
				s_builder.WriteAttribute(sb, "port", device.Port);

				// Port details are looked up only when a port name is set; ipp-uri is added only
				// when the port info has one.
				if (!string.IsNullOrEmpty(device.Port))
				{
					PortInfo portInfo = device.GetPortInfos();
					if (portInfo != null)
					{
						s_builder.WriteAttribute(sb, "ipaddress", portInfo.PrinterIP);
						if (portInfo.IppUri != null)
						{
							s_builder.WriteAttribute(sb, "ipp-uri", portInfo.IppUri);
						}
					}
				}

				s_builder.WriteAttribute(sb, "porttype", device.PortType.ToString());

				s_builder.WriteAttribute(sb, "description", device.Description);
				s_builder.WriteAttribute(sb, "location", device.Location);

				var hardwareId = device.PnpHardwareId;
				if (!string.IsNullOrEmpty(hardwareId))
				{
					s_builder.WriteAttribute(sb, "hardware-id", hardwareId);
				}

				var monitor = device.DriverMonitor;
				if (!string.IsNullOrEmpty(monitor))
				{
					s_builder.WriteAttribute(sb, "monitor", monitor);
				}

				var url = device.DriverOemUrl;
				if (!string.IsNullOrEmpty(url))
				{
					s_builder.WriteAttribute(sb, "oem-url", url);
				}

				s_builder.WriteAttribute(sb, "processor", device.PrintProcessor);
				s_builder.WriteAttribute(sb, "emf", device.IsEMF);
				s_builder.WriteAttribute(sb, "csr", device.IsCSR);
				s_builder.WriteAttribute(sb, "status", device.CurrentStatus.ToString());
				s_builder.WriteAttribute(sb, "statusmsg", device.GetStatusMessage(wmlPack));
				s_builder.WriteAttribute(sb, "jobs", device.Jobs);

				if (device.IsShared)
				{
					s_builder.WriteAttribute(sb, "share", device.ShareName);
				}

				s_builder.WriteAttribute(sb, "color", device.IsColorCapable);
				s_builder.WriteAttribute(sb, "duplex", device.IsDuplexCapable);
				s_builder.WriteAttribute(sb, "large", device.IsLargeCapable);

				string separatorFile = device.SeparatorFile;
				if (!string.IsNullOrEmpty(separatorFile))
				{
					s_builder.WriteAttribute(sb, "separator", separatorFile);
				}
			}
			s_builder.WriteLine(sb, "/>", 0);
		}

		/// <summary>
		/// Writes a custom output as an &lt;awd:device custom="true"&gt; element. Unlike
		/// OutputDeviceInfo, it has children: one element per configured send protocol, with
		/// default marking the config's default protocol, then "&lt;/awd:device&gt;". A null queue
		/// gives a self-closed error element.
		/// </summary>
		internal void OutputCustomOutputInfos(StringBuilder sb, RenvoliaSpoolingQueue queue, bool extended)
		{
			s_builder.Write(sb, "<awd:device", 2);
			s_builder.WriteAttribute(sb, "custom", true);

			if (queue == null)
			{
				s_builder.WriteAttribute(sb, "error", true);
				s_builder.WriteAttribute(sb, "errormsg", "NULL Device");
				s_builder.WriteLine(sb, "/>", 0);
				return;
			}

			// The protocol children below are written even without extended, so the element always
			// has a body.
			s_builder.WriteAttribute(sb, "id", queue.QueueId);

			if (extended)
			{
				s_builder.WriteAttribute(sb, "name", queue.Config.Name);

				s_builder.WriteAttribute(sb, "spl", "watchdoc");
				s_builder.WriteAttribute(sb, "brand", "renvolia");
				s_builder.WriteAttribute(sb, "address", queue.Config.PrinterAddress);
				s_builder.WriteAttribute(sb, "description", queue.Config.Description);
				s_builder.WriteAttribute(sb, "location", queue.Config.Location);

				s_builder.WriteAttribute(sb, "status", queue.Status.ToString());
				s_builder.WriteAttribute(sb, "errormsg", queue.ErrorMessage);

				s_builder.WriteAttribute(sb, "jobs", queue.Count);

			}
			s_builder.WriteLine(sb, ">", 0);

			SpoolingQueueConfig generic = queue.Config;

			var lprConfig = queue.Config.GetConfigForProtocol<LprConfig>(SendSpoolProtocol.Lpr);
			if (lprConfig != null)
			{
				// When no LPR port is configured, 515 (the standard LPD port) is reported.
				s_builder
					.Write(sb, "<lpr", 0)
					.WriteAttribute(sb, "name", lprConfig.QueueName)
					.WriteAttribute(sb, "port", lprConfig.Port ?? 515)
					.WriteAttribute(sb, "default", generic.DefaultProtocol == SendSpoolProtocol.Lpr)
					.WriteLine(sb, "/>", 0);
			}

			var rawConfig = queue.Config.GetConfigForProtocol<RawConfig>(SendSpoolProtocol.Raw);
			if (rawConfig != null)
			{
				// When no raw port is configured, 9100 (the usual raw printing port) is reported.
				s_builder
					.Write(sb, "<raw", 0)
					.WriteAttribute(sb, "port", rawConfig.Port ?? 9100)
					.WriteAttribute(sb, "buffer-size", rawConfig.BufferSize)
					.WriteAttribute(sb, "buffer-tempo-ms", rawConfig.BufferTempoMs)
					.WriteAttribute(sb, "default", generic.DefaultProtocol == SendSpoolProtocol.Raw)
					.WriteLine(sb, "/>", 0);
			}

			var ippConfig = queue.Config.GetConfigForProtocol<IppConfig>(SendSpoolProtocol.Ipp);
			if (ippConfig != null)
			{
				s_builder
					.Write(sb, "<ipp", 0)
					.WriteAttribute(sb, "printer-uri", ippConfig.PrinterUri)
					.WriteAttribute(sb, "default", generic.DefaultProtocol == SendSpoolProtocol.Ipp)
					.WriteLine(sb, "/>", 0);
			}

			// IPPS is read with the same IppConfig type as IPP but under its own protocol key, so
			// both can appear.
			var ippsConfig = queue.Config.GetConfigForProtocol<IppConfig>(SendSpoolProtocol.Ipps);
			if (ippsConfig != null)
			{
				s_builder
					.Write(sb, "<ipps", 0)
					.WriteAttribute(sb, "printer-uri", ippsConfig.PrinterUri)
					.WriteAttribute(sb, "default", generic.DefaultProtocol == SendSpoolProtocol.Ipps)
					.WriteLine(sb, "/>", 0);
			}

			s_builder.WriteLine(sb, "</awd:device>", 0);
		}

		/// <summary>
		/// Writes two sibling lists from the driver store: installed drivers as
		/// &lt;awd:drivers&gt;, then models as &lt;awd:templates&gt;.
		/// </summary>
		internal void OutputDriversInfos(StringBuilder sb)
		{
			s_builder.WriteLine(sb, "<awd:drivers>", 1);

			var driversRaw = Context.DriverStore.GetDrivers();

			foreach (var d in driversRaw)
			{
				s_builder.Write(sb, "<awd:driver", 2);
				s_builder.WriteAttribute(sb, "id", d.Id);
				s_builder.WriteAttribute(sb, "name", d.DriverName);
				s_builder.WriteAttribute(sb, "version", d.DriverVersion);
				s_builder.WriteLine(sb, "/>", 0);
			}
			s_builder.WriteLine(sb, "</awd:drivers>", 1);

			var modelsRaw = Context.DriverStore.GetModels(null);

			s_builder.WriteLine(sb, "<awd:templates>", 1);

			foreach (var model in modelsRaw)
			{
				s_builder.Write(sb, "<awd:template", 2);
				s_builder.WriteAttribute(sb, "name", model.Name);
				s_builder.WriteAttribute(sb, "driver-name", model.DriverName);
				s_builder.WriteAttribute(sb, "driver-version", model.DriverVersion);
				s_builder.WriteAttribute(sb, "model-name", model.ModelName);
				s_builder.WriteLine(sb, "/>", 0);
			}
			s_builder.WriteLine(sb, "</awd:templates>", 1);
		}

		/// <summary>
		/// Writes nothing when there is no queue or no monitor. Otherwise the monitor writes its
		/// own content inside &lt;awd:monitors&gt;.
		/// </summary>
		internal void OutputMonitorsInfo(StringBuilder sb, PrinterQueue queue, WmlLanguagePack wmlPack)
		{
			if (queue == null)
			{
				return;
			}

			var halMonitor = queue.StatusMonitor;
			if (halMonitor == null)
			{
				return;
			}

			s_builder.WriteLine(sb, "<awd:monitors>", 3);
			halMonitor.OutputStatus(s_builder, sb, wmlPack);
			s_builder.WriteLine(sb, "</awd:monitors>", 3);
		}

		/// <summary>
		/// Only physical queues get an &lt;awd:speeds&gt; element; the source attribute records
		/// which of the three rules below supplied the numbers.
		/// </summary>
		internal void OutputSpeedInfo(StringBuilder sb, PrinterQueue queue)
		{
			var physicalQueue = queue as PhysicalQueue;
			if (physicalQueue == null)
			{
				return;
			}

			s_builder.Write(sb, "<awd:speeds", 1);

			// PPM sources, in order:
			// 1) the speeds in the queue's config
			// 2) the PPM reported by the driver (if < 500 ppm)
			// 3) a guess based on whether the device is an MFP

			int? ppm;
			int? ppmColor;
			// A configured mono speed wins. The color speed then also comes from the config, even
			// if the config has none.
			if (physicalQueue.PpmSimplexA4Mono is > 0)
			{
				s_builder.WriteAttribute(sb, "source", "CONFIG");
				ppm = physicalQueue.PpmSimplexA4Mono;
				ppmColor = physicalQueue.PpmSimplexA4Color;
			}
			else if (physicalQueue.Output.PPM is > 0 and < 500)
			{
				// Driver values over 499 ppm are not accepted. The driver reports one figure,
				// which is used for both mono and color.
				s_builder.WriteAttribute(sb, "source", "DRIVER");
				ppmColor = ppm = physicalQueue.Output.PPM;
			}
			else
			{
                s_builder.WriteAttribute(sb, "source", "GUESS");
                // Guessed speeds are 30 mono and 20 color for an MFP, or 10 and 8 for any other
                // device.
                ppm = physicalQueue.IsMfp ? 30 : 10;
				ppmColor = physicalQueue.IsMfp ? 20 : 8;
			}

			s_builder.WriteAttribute(sb, "ppm-mono", ppm);
			// ppm-color is written only for color-capable devices, whatever the source.
			if (physicalQueue.IsColorCapable)
			{
				s_builder.WriteAttribute(sb, "ppm-color", ppmColor);
			}

			s_builder.WriteLine(sb, "/>", 0);
		}

		/// <summary>
		/// Power data comes only from physical or NetMon queues. The element is written only when
		/// the computed state has a power class; otherwise nothing is appended.
		/// </summary>
		internal void OutputPowerUsageInfo(StringBuilder sb, PrinterQueue queue)
		{
			PowerState power;

			if (queue is PhysicalQueue mpq)
			{
				power = mpq.ComputePowerState();
			}
			else if (queue is NetMonQueue nmq)
			{
				power = nmq.ComputePowerState();
			}
			else
			{
				return;
			}

			if (power.Class != null)
			{
				s_builder.Write(sb, "<awd:power", 1)
						.WriteAttribute(sb, "instant", power.Current)
						.WriteAttribute(sb, "sleeping", power.Sleeping)
						.WriteAttribute(sb, "idle", power.Idle)
						.WriteAttribute(sb, "processing", power.Processing)
						.WriteAttribute(sb, "typical", power.Typical)
						.WriteAttribute(sb, "class", power.Class)
						.WriteLine(sb, "/>", 0);
			}
		}
		/// <summary>
		/// GetMetrics runs before any output, so if it throws, the catch logs a warning and nothing
		/// is appended. online is true only when both the spool metrics and the global spooler flag
		/// say so.
		/// </summary>
		internal void OutputPrintSystemInfo(StringBuilder sb, IHALSpool spool)
		{
			if (spool == null)
			{
				return;
			}

			try
			{
				bool online = spool.GetMetrics(out var deviceCount, out var jobCount, out var diskFree, out var diskTotal, out var spoolPath, out var lastError);

				s_builder
					.Write(sb, "<awd:printsystem", 1)
					.WriteAttribute(sb, "id", spool.Id)
					.WriteAttribute(sb, "version", spool.Version)
					.WriteAttribute(sb, "online", online && Context.StatusFlags.SpoolerIsOnline)
					.WriteAttribute(sb, "share", spool.SpoolerDNS)
					.WriteAttribute(sb, "devices", deviceCount)
					.WriteAttribute(sb, "jobs", jobCount)
					.WriteAttribute(sb, "spool-path", spoolPath)
					.WriteAttribute(sb, "disk-free", diskFree)
					.WriteAttribute(sb, "disk-total", diskTotal)
					.WriteAttributeOptional(sb, "last-error", lastError)
					.WriteLine(sb, "/>", 0);
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				Sioux.Warning("Failed to output Print System infos", ex);
			}
		}

		/// <summary>
		/// Wraps one &lt;awd:job-pool&gt; element per pool in &lt;awd:job-pools&gt;.
		/// </summary>
		internal void OutputJobPoolsInfo(StringBuilder sb, WmlLanguagePack wmlPack)
		{
			var pools = Context.EnumJobPools();
			s_builder.WriteLine(sb, "<awd:job-pools>", 1);
			foreach (var pool in pools)
			{
				OutputJobPoolInfo(sb, pool, wmlPack);
			}
			s_builder.WriteLine(sb, "</awd:job-pools>", 1);
		}

		/// <summary>
		/// Name and description go through the language pack's Translate, so wmlPack must not be
		/// null here. Item metadata mirrors what OutputQueueInfo writes for physical queues.
		/// </summary>
		internal void OutputJobPoolInfo(StringBuilder sb, JobPool pool, WmlLanguagePack wmlPack)
		{
			s_builder.Write(sb, "<awd:job-pool", 2)
					.WriteAttribute(sb, "id", pool.Id)
					.WriteAttribute(sb, "name", wmlPack.Translate(pool.Name))
					.WriteAttribute(sb, "description", wmlPack.Translate(pool.Description))
					.WriteAttribute(sb, "tags", pool.Tags.Text);

			s_builder.WriteAttribute(sb, "item-guid", pool.ItemGUID);
			s_builder.WriteAttribute(sb, "item-version", pool.ItemVersion);
			s_builder.WriteAttributeOptional(sb, "item-modified", pool.ItemLastModified);
			s_builder.WriteAttributeOptional(sb, "item-modified-utc", pool.ItemLastModifiedUtc);
			s_builder.WriteAttributeOptional(sb, "item-etag", pool.ItemEtag);
			s_builder.WriteAttributeOptional(sb, "item-owner", pool.ItemOwner);

			// global=true is written only for pools whose scope is not local; local pools omit the
			// attribute.
			if (!pool.ItemScopeIsLocal)
			{
				s_builder.WriteAttribute(sb, "global", true);
			}

			s_builder.WriteAttribute(sb, "remote-queue-mode", pool.RemoteQueueMode)
					.WriteAttribute(sb, "isused", pool.IsUsed())
					.WriteAttribute(sb, "members", pool.GetMembers().Count)
					.WriteLine(sb, "/>", 0);
		}

	}
}
