/*
 * Pushes a queue's device telemetry into the shared data logger, copies device asset details into
 * the queue configuration, and stores cached IPP model and capability data in that configuration.
 * UpdateMonitoringData drives the first two steps. It reads GetStatusCounters and feeds each
 * figure through the Set/Add helpers, keyed by queue Id and a fixed name. It then compares
 * GetMetaData against stored "assets/..." nodes, writing, logging and saving only what changed.
 * SetCacheIppDeviceCapabilities writes the IPP data under a per-key version stamp and bumps the
 * item version and etag. The remaining members build log and display strings.
 */
namespace Renvolia.Watchdoc.Queues
{
	using System;
	using System.Collections.Generic;
	using System.Runtime.CompilerServices;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Collections;
	using Renvolia.Configuration;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;
	using Renvolia.Serialization.Xml;
	using Renvolia.Spooling;
	using Renvolia.Spooling.IPP;
	using Renvolia.FinishingEdition.IppAttributes;
	using Renvolia.SpoolEditing.IppAttributes;
	using Renvolia.SpoolEditing.IppAttributes.Models;
	using Renvolia.Watchdoc.GeoSites;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Logging;
	using Renvolia.Watchdoc.NetMon;
	using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
	using Renvolia.Watchdoc.Servers;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Globalization.Wml;

	public abstract partial class PrinterQueue : IPrinterQueue, IReplicableItem
	{

		#region Cache

		/// <summary>Contains the cached fields for the queue</summary>
		protected sealed class CacheContainer
		{

			public long? ItemVersion;

			public DateTime? ItemLastModified;

			public DateTime? ItemLastModifiedUtc;

			public string ItemEtag;

			/// <summary>Cached type of the queue</summary>
			public QueueType? OriginalQueueType;

			/// <summary>Cached name of the queue</summary>
			public string Name;

			public string GroupId;

			/// <summary>Cached description of the queue</summary>
			public string Description;

			/// <summary>Cached location of the queue</summary>
			public string Location;

			/// <summary>Cached debug string for the queue</summary>
			public string DebugString;

			/// <summary>Humanized display of the queue's GeoSite</summary>
			public string Geosite;

			/// <summary>Cached list of tags for the queue</summary>
			public (HashSet<string> All, string[] Delta) Tags;

			/// <summary>Cached list of tags for the queue, as a string</summary>
			public string AllTags;

			/// <summary>Cache list of tags for the queue with inherited tags, as a string with a '+' prefix.</summary>
			public string DeltaTags;

			/// <summary>Identifiant unique de l'outil pour ce poste de travail</summary>
			public long? Identicode;

			/// <summary>IP Address of the queue</summary>
			public string Ip;

			/// <summary>Cached MAC address of the queue</summary>
			public string MacAddress;

			/// <summary>Cached Serial Number of the queue</summary>
			public string SerialNumber;

			/// <summary>Unit installation date</summary>
			public DateTime? InstallDate;

			/// <summary>Contact infos for the queue</summary>
			public QueueContactInfos ContactInfos;

			public string QueueVendorDetection;

			/// <summary>Indicates if the queue is color or not</summary>
			public string QueueColor;

			/// <summary>Indicates if the queue supports duplex or not</summary>
			public string QueueDuplex;

			/// <summary>Indicates if the queue is a large format printer or not</summary>
			public string QueueLarge;

			/// <summary>Cache the queue's hardware model</summary>
			public string QueueModel;

			/// <summary>Indicates if the queue is a V.I.P printer</summary>
			public bool? IsVip;
		}

		public static class CacheKeys
		{
			public static readonly string IppModelCacheKey = "IppModel";
		}
		#endregion

		#region Protected attributes
		/// <summary>
		/// Static log sink shared by every queue instance; the IsInfo checks below avoid building
		/// long message strings when info logging is off.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("SPL", typeof(PrinterQueue).Name);

		#endregion


		/// <summary>Update the cached Monitoring data, after serversychronization</summary>
		public void UpdateMonitoringData()
		{
			// Without monitored devices the method returns before both the telemetry pass and the
			// asset metadata pass.
			if (!HasMonitoredDevices) return;

			// A null result skips only the telemetry block; the metadata pass below still runs.
			var o = GetStatusCounters();
			if (o != null)
			{
				// SNMP availability is stored as a level of 1 or 0 so it fits the numeric
				// monitored-value model.
				SetSupplyLevel("SNMP", o.HasSnmp ? 1 : 0);
				// Uptime and ping time use SetDurationLevel, which replaces the stored value,
				// unlike the STATUS* durations further down, which are accumulated.
				SetDurationLevel("UPTIME", o.Uptime);
				SetDurationLevel("PINGTIME", o.PingTime);
				SetSupplyLevel("JOBSQUEUED", o.JobsQueued);
				SetSupplyLevel("PAGESQUEUED", o.PagesQueued);
				SetSupplyLevel("PACKETLOSS", o.PacketLoss);
				SetCounterLevel("NETWORKINBOUND", o.NetworkInbound);
				SetCounterLevel("NETWORKOUTBOUND", o.NetworkOutbound);
				SetSupplyLevel("STORAGEFREE", o.StorageFree);

				SetCounterLevel("SHEETSTOTAL", o.CounterTotal);
				SetCounterLevel("SHEETSBLACK", o.CounterMono);
				SetCounterLevel("SHEETSCOLOR", o.CounterColor);

				SetCounterLevel("SHEETSDUPLEX", o.CounterDuplexSheets);
				SetCounterLevel("SHEETSA4", o.CounterA4);
				SetCounterLevel("SHEETSA3", o.CounterA3);

				SetCounterLevel("SHEETSPRINT", o.CounterPrint);
				SetCounterLevel("SHEETSCOPY", o.CounterCopy);
				SetCounterLevel("SHEETSSCAN", o.CounterScan);
				SetCounterLevel("SHEETSFAX", o.CounterFax);

				SetCounterLevel("SHEETSBLACKPRINT", o.CounterPrintMono);
				SetCounterLevel("SHEETSCOLORPRINT", o.CounterPrintColor);
				SetCounterLevel("SHEETSBLACKCOPY", o.CounterCopyMono);
				SetCounterLevel("SHEETSCOLORCOPY", o.CounterCopyColor);
				// The session counter is registered as a ResettableCounter rather than a plain
				// Counter, the only difference from SetCounterLevel.
				SetSessionCounterLevel("SHEETSSESSION", o.CounterSession);

				// Missing large-format counters become -1; a first -1 registers the value as
				// invalid, and later -1 values are ignored, so the last good reading stays.
				SetCounterLevel("SHEETSLARGEIMPRESSIONBLACK", o.cntSHEETSLARGEIMPRESSIONBLACK ?? -1);
				SetCounterLevel("SHEETSLARGEIMPRESSIONCOLOR", o.cntSHEETSLARGEIMPRESSIONCOLOR ?? -1);

				// Time spent in each status is added to the stored total through Inc instead of
				// overwriting it.
				AddDurationLevel("STATUSUNREACHABLE", o.StatusUnreachable);
				AddDurationLevel("STATUSERROR", o.StatusError);
				AddDurationLevel("STATUSOFFLINE", o.StatusOffline);
				AddDurationLevel("STATUSPAUSED", o.StatusPaused);
				AddDurationLevel("STATUSPOWERSAVE", o.StatusPowerSave);
				AddDurationLevel("STATUSREADY", o.StatusReady);
				AddDurationLevel("STATUSWARMINGUP", o.StatusWarmingUp);
				AddDurationLevel("STATUSPROCESSING", o.StatusProcessing);

				// The numeric suffixes form a fixed index-to-supply mapping (0–3 toner, 4–7 drums,
				// 8–11 other consumables); reordering these lines would send readings into
				// different stored series.
				SetSupplyLevel("INKLEVEL.0", o.SupplyTonerBlack);
				SetSupplyLevel("INKLEVEL.1", o.SupplyTonerCyan);
				SetSupplyLevel("INKLEVEL.2", o.SupplyTonerMagenta);
				SetSupplyLevel("INKLEVEL.3", o.SupplyTonerYellow);

				SetSupplyLevel("INKLEVEL.4", o.SupplyDrumBlack);
				SetSupplyLevel("INKLEVEL.5", o.SupplyDrumCyan);
				SetSupplyLevel("INKLEVEL.6", o.SupplyDrumMagenta);
				SetSupplyLevel("INKLEVEL.7", o.SupplyDrumYellow);

				SetSupplyLevel("INKLEVEL.8", o.SupplyFuser);
				SetSupplyLevel("INKLEVEL.9", o.SupplyTransfer);
				SetSupplyLevel("INKLEVEL.10", o.SupplyWaste);
				SetSupplyLevel("INKLEVEL.11", o.SupplyStaples);

				// Trays, bins and coverage follow the same fixed suffix scheme as INKLEVEL, each
				// with its own index range starting at 0.
				SetSupplyLevel("TRAYLEVEL.0", o.InputTray1);
				SetSupplyLevel("TRAYLEVEL.1", o.InputTray2);
				SetSupplyLevel("TRAYLEVEL.2", o.InputTray3);
				SetSupplyLevel("TRAYLEVEL.3", o.InputTray4);
				SetSupplyLevel("TRAYLEVEL.4", o.InputManual);
				SetSupplyLevel("TRAYLEVEL.5", o.InputOther);

				SetSupplyLevel("BINLEVEL.0", o.OutputBin1);
				SetSupplyLevel("BINLEVEL.1", o.OutputBin2);
				SetSupplyLevel("BINLEVEL.2", o.OutputOther);

				SetSupplyLevel("COVERAGE.0", o.CoverageAvg);
				SetSupplyLevel("COVERAGE.1", o.CoverageBlack);
				SetSupplyLevel("COVERAGE.2", o.CoverageCyan);
				SetSupplyLevel("COVERAGE.3", o.CoverageMagenta);
				SetSupplyLevel("COVERAGE.4", o.CoverageYellow);
			}

			//=========================================================

			var mininfo = this.GetMetaData();
			// A null metadata result leaves all stored asset values untouched.
			if (mininfo != null)
			{
				// hasItemDataChanged is set only by real asset changes and triggers
				// NotifyAssetsHaveChanged; hasAssetsDataChanged is also set by the NetPOD box-id
				// update, which alone causes only a cache reset and save.
				bool hasAssetsDataChanged = false;
				bool hasItemDataChanged = false;

				//SERIAL NUMBER
				string old_serial = m_config.GetString("assets/serial");
				// An empty serial from the device never clears the stored one; each field below
				// follows the same rule.
				if (!string.IsNullOrEmpty(mininfo.SerialNumber))
				{
					if (mininfo.SerialNumber != old_serial)
					{
						// A first-time value is logged at verbose level, while a replacement of an
						// existing value is logged at info level with both old and new values.
						if (string.IsNullOrEmpty(old_serial))
							Sioux.Verbose("The serial number of queue " + this.Id + " ('" + this.Name + "') at " + this.IpAddress + " is '" + mininfo.SerialNumber + "'");
						else
							Sioux.Info("The serial number of queue " + this.Id + " ('" + this.Name + "') at " + this.IpAddress + " has changed from '" + old_serial + "' to '" + mininfo.SerialNumber + "' !");
						m_config.SetString("assets/serial", mininfo.SerialNumber);
						hasAssetsDataChanged = true;
						hasItemDataChanged = true;
					}

					// This runs whenever the serial is non-empty and NetPodBoxId equals the marker
					// string, whether or not the serial changed in this pass.
					if (NetPodBoxId == "$AUTOSERIAL$")
					{
						if (Sioux.IsInfo)
							Sioux.Info("Updating NetPOD device ID from Serial Number '" + mininfo.SerialNumber + "' for Queue " + this.Id + " ('" + this.Name + "')");
						m_config.SetString("netpod/box-id", mininfo.SerialNumber);
						hasAssetsDataChanged = true;
					}
				}

				//FIRMWARE VERSION
				string old_firmware = m_config.GetString("assets/firmware");
				if (!string.IsNullOrEmpty(mininfo.Firmware) && mininfo.Firmware != old_firmware)
				{
					if (string.IsNullOrEmpty(old_firmware))
						Sioux.Verbose("The firmware version of queue " + this.Id + " ('" + this.Name + "') at " + this.IpAddress + " is '" + mininfo.Firmware + "'");
					else
						Sioux.Info("The firmware version of queue " + this.Id + " ('" + this.Name + "') at " + this.IpAddress + " has changed from '" + old_firmware + "' to '" + mininfo.Firmware + "' !");
					m_config.SetString("assets/firmware", mininfo.Firmware);
					hasAssetsDataChanged = true;
					hasItemDataChanged = true;
				}

				//MAC ADDRESS
				string old_mac = m_config.GetString("assets/mac-address");
				if (!string.IsNullOrEmpty(mininfo.MacAddress) && mininfo.MacAddress != old_mac)
				{
					if (string.IsNullOrEmpty(old_mac))
						Sioux.Verbose("The MAC address of queue " + this.Id + " ('" + this.Name + "') at " + this.IpAddress + " is '" + mininfo.MacAddress + "'");
					else
						Sioux.Info("The MAC address of queue " + this.Id + " ('" + this.Name + "') at " + this.IpAddress + " has changed from '" + old_mac + "' to '" + mininfo.MacAddress + "' !");
					m_config.SetString("assets/mac-address", mininfo.MacAddress);
					hasAssetsDataChanged = true;
					hasItemDataChanged = true;
				}

				//SNMP MODEL
				string old_model = m_config.GetString("assets/model");
				if (!string.IsNullOrEmpty(mininfo.Model) && mininfo.Model != old_model)
				{
					if (string.IsNullOrEmpty(old_model))
						Sioux.Verbose("The SNMP model of queue " + this.Id + " ('" + this.Name + "') at " + this.IpAddress + " is '" + mininfo.Model + "'");
					else
						Sioux.Info("The SNMP model of queue " + this.Id + " ('" + this.Name + "') at " + this.IpAddress + " has changed from '" + old_model + "' to '" + mininfo.Model + "' !");
					m_config.SetString("assets/model", mininfo.Model);
					// Besides the config node, the model is also written directly into the cached
					// QueueModel field.
					m_cache.QueueModel = mininfo.Model;
					hasAssetsDataChanged = true;
					hasItemDataChanged = true;
				}

				//PRINTER HOST NAME
				string old_printerName = m_config.GetString("assets/printer-name");
				if (!string.IsNullOrEmpty(mininfo.PrinterName) && mininfo.PrinterName != old_printerName)
				{
					if (string.IsNullOrEmpty(old_printerName))
						Sioux.Verbose("The Printer Host Name of queue " + this.Id + " ('" + this.Name + "') at " + this.IpAddress + " is '" + mininfo.PrinterName + "'");
					else
						Sioux.Info("The Printer Host Name of queue " + this.Id + " ('" + this.Name + "') at " + this.IpAddress + " has changed from '" + old_printerName + "' to '" + mininfo.PrinterName + "' !");
					m_config.SetString("assets/printer-name", mininfo.PrinterName);
					hasAssetsDataChanged = true;
					hasItemDataChanged = true;
				}

				//something has change. we must save config.
				if (hasAssetsDataChanged || hasItemDataChanged)
				{
					//clear cache
					ResetInternalCache(false);
					// The internal cache is reset before notification so that readers triggered by
					// the notification see the new config values.
					if (hasItemDataChanged)
					{
						NotifyAssetsHaveChanged();
					}

					// Saving is deferred through SaveLater rather than written immediately.
					Config.SaveLater();
				}
			}
		}

		/// <summary>Add or update the current value of a supply level ot the queue</summary>
		protected void SetSupplyLevel(string name, long value)
		{
			// The data logger lookup is keyed by queue Id and name. On first sight the value is
			// registered with a validity flag of value >= 0. Afterwards negative values are
			// dropped. For example, -1 registers the value as invalid, a later 42 is stored, and a
			// later -1 leaves 42.
			var val = this.Context.DataLogger.GetValue(this.Id, name);
			if (val == null)
			{ //new monitored value
				val = new MonitoredValue(this.Id, name, MonitoredType.Level, value, value >= 0);
				this.Context.DataLogger.RegisterValue(val);
			}
			else
			{ //existing one
				if (value >= 0)
					val.Set(value);
			}
		}

		/// <summary>Add or update the current value of a counter monitored by the queue</summary>
		public void SetCounterLevel(string name, long value)
		{
			// Same pattern as SetSupplyLevel, but the value is registered as a Counter type.
			var val = this.Context.DataLogger.GetValue(this.Id, name);
			if (val == null)
			{ //new monitored value
				val = new MonitoredValue(this.Id, name, MonitoredType.Counter, value, value >= 0);
				this.Context.DataLogger.RegisterValue(val);
			}
			else
			{ //existing one
				if (value >= 0)
					val.Set(value);
			}
		}

		/// <summary>Add or update the current value of a session counter monitored on the queue</summary>
		public void SetSessionCounterLevel(string name, long value)
		{
			// Same first-sight and negative-value rules as the other setters, registered as a
			// ResettableCounter.
			var val = this.Context.DataLogger.GetValue(this.Id, name);
			if (val == null)
			{ //new monitored value
				val = new MonitoredValue(this.Id, name, MonitoredType.ResettableCounter, value, value >= 0);
				this.Context.DataLogger.RegisterValue(val);
			}
			else
			{ //existing one
				if (value >= 0)
					val.Set(value);
			}
		}

		/// <summary>Add or update the current value of a status duration monitored on the queue</summary>
		protected void SetDurationLevel(string name, TimeSpan value)
		{
			var val = this.Context.DataLogger.GetValue(this.Id, name);
			if (val == null)
			{ //new monitored value
				// TimeSpan.MinValue marks an unknown duration: it registers as -1 ticks with the
				// validity flag false; for existing entries its negative Ticks fail the check
				// below, so it is ignored.
				val = new MonitoredValue(this.Id, name, MonitoredType.Duration, value == TimeSpan.MinValue ? -1 : value.Ticks, value != TimeSpan.MinValue);
				this.Context.DataLogger.RegisterValue(val);
			}
			else
			{ //existing one
				if (value.Ticks >= 0)
					val.Set(value);
			}
		}

		/// <summary>Add or update the current value of a status duration monitored on the queue</summary>
		protected void AddDurationLevel(string name, TimeSpan value)
		{
			var val = this.Context.DataLogger.GetValue(this.Id, name);
			if (val == null)
			{ //new monitored value
				// Registration matches SetDurationLevel; only the update differs.
				val = new MonitoredValue(this.Id, name, MonitoredType.Duration, value == TimeSpan.MinValue ? -1 : value.Ticks, value != TimeSpan.MinValue);
				this.Context.DataLogger.RegisterValue(val);
			}
			else
			{ //existing one
				// Inc adds the duration to the stored total, so repeated syncs accumulate time per
				// status.
				if (value.Ticks >= 0)
					val.Inc(value);
			}
		}

		/// <summary>Return the string that identify this queue instance in the logs.</summary>
		public override string ToString()
		{
			// m_cache is read once into a local so the null check and the assignment act on the
			// same container; the string is built on first use and reused afterwards.
			var cache = m_cache;
			return cache.DebugString ?? (cache.DebugString = ComputeCachedString());
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private string ComputeCachedString()
		{
			// For example, queue 12 named Lobby, enabled and not paused, gives
			// Queue[12]"Lobby"(mode=<type>,enabled), with ",locked:<reason>" appended when a
			// disabled reason is set.
			return string.Concat("Queue[",
				Id,
				"]\"",
				Name,
				"\"(mode=",
				m_type.ToString(),
				IsEnabled ? ",enabled" : "",
				IsPaused ? ",paused" : "",
				DisabledReason != QueueDisabledReason.Unspecified ? ",locked:" + DisabledReason : "",
				")");
		}

		/// <summary>Updates the cached capabilities of the underlying device</summary>
		public void SetCacheIppDeviceCapabilities(string itemKey, string cacheVersion, JsonObject model, IppAttributeCapabilities capabilities)
		{
			// Both keys must be non-empty. An identical stored version string makes the call a
			// no-op, so nothing is rewritten or re-saved.
			Contract.NotNullOrEmpty(itemKey, nameof(itemKey));
			Contract.NotNullOrEmpty(cacheVersion, nameof(cacheVersion));
			var nodePath = $"cache-versions/{itemKey}";
			var currentCacheVersion = m_config.GetString(nodePath);
			if (currentCacheVersion == cacheVersion)
			{
				return;
			}

			if (Sioux.IsInfo)
				Sioux.Info("Updating cached IPP device capabilities for queue " + Id + " ('" + Name + "') from " + currentCacheVersion + " to " + cacheVersion + ".");

			// The model and capabilities are written before the version stamp, so the stamp is
			// recorded only after the data under it has been updated.
			SetIppModel(model);
			SetIppDeviceCapabilities(capabilities);

			m_config.SetString(nodePath, cacheVersion);
			//Update at printer level
			m_config.SetLong("@item-version", ItemVersion + 1);
			m_config.SetDate("@item-modified", DateTime.Now);
			m_config.SetDate("@item-modified-utc", DateTime.UtcNow);
			m_config.SetString("@item-etag", Guid.NewGuid().ToString());
			Config.SaveLater();
			// After the deferred save, the server is told that the "queues" configuration changed.
			Context.Server.ConfigHasChanged("queues", true);
		}

		private void SerializeList(List<string> values, string path, string valueNodeName = "Value")
		{
			//Flush old data
			m_config.RemoveNode(path);
			var queueNode = m_config.GetOrCreateConfigNode(path);
			if (values != null)
			{
				foreach (var value in values)
				{
					var newValue = queueNode.CreateNode(valueNodeName);
					newValue.InnerText = value;
					queueNode.AppendChild(newValue);
				}
			}
		}

		private void SerializeSupportedWithDefault(SupportedWithDefault<string> supportedWithDefault, string path)
		{
			var queueNode = m_config.GetOrCreateConfigNode(path);
			// The value tag is stored by its enum name; Enum.GetName yields null for a value that
			// is not a defined member.
			queueNode.SetString("type", Enum.GetName(typeof(IppValueTags), supportedWithDefault.Type));
			queueNode.SetString("default", supportedWithDefault.Default);
			SerializeList(supportedWithDefault.Supported, path + "/supported");
		}

		private void SerializeSupportedWithDefault(SupportedWithDefault<string>? supportedWithDefault, string path)
		{
			//Flush old data
			m_config.RemoveNode(path);
			if (supportedWithDefault.HasValue)
			{
				SerializeSupportedWithDefault(supportedWithDefault.Value, path);
			}
		}

		private void SerializeRangeWithDefault(RangeWithDefault? rangeWithDefault, string path)
		{
			//Flush old data
			if (!rangeWithDefault.HasValue)
			{
				m_config.RemoveNode(path);
			}

			if (rangeWithDefault.HasValue)
			{
				SerializeRangeWithDefault(rangeWithDefault.Value, path);
			}
		}

		private void SerializeRangeWithDefault(RangeWithDefault rangeWithDefault, string path)
		{
			var queueNode = m_config.GetOrCreateConfigNode(path);
			queueNode.SetInt("default", rangeWithDefault.Default);
			queueNode.SetInt("min", rangeWithDefault.Min);
			queueNode.SetInt("max", rangeWithDefault.Max);
		}

		private void SetIppModel(JsonObject model)
		{
			// A null model makes every extracted value null. The two lists then become empty
			// nodes, while the supported and range paths are removed.
			var mediaSourceSupported = model?.Get<List<string>>(nameof(IppModel.MediaSourceSupported));
			var docTyepsSupported = model?.Get<List<string>>(nameof(IppModel.DocTypesSupported));

			var sidesSupported = model?.Get<SupportedWithDefault<string>>(nameof(IppModel.SidesSupported));
			var colorSupported = model?.Get<SupportedWithDefault<string>>(nameof(IppModel.ColorSuppored));

			var copiesSupported = model?.Get<RangeWithDefault>(nameof(IppModel.CopiesSupported));
			var mediaSupported = model?.Get<SupportedWithDefault<string>>(nameof(IppModel.MediaSupported));

			SerializeList(mediaSourceSupported, "ipp-model/MediaSourceSupported");
			SerializeList(docTyepsSupported, "ipp-model/DocTypesSupported");

			//Sides
			SerializeSupportedWithDefault(sidesSupported, "ipp-model/SidesSupported");
			//Color
			SerializeSupportedWithDefault(colorSupported, "ipp-model/ColorSuppored");
			//Media
			SerializeSupportedWithDefault(mediaSupported, "ipp-model/MediaSupported");
			//Copies
			SerializeRangeWithDefault(copiesSupported, "ipp-model/CopiesSupported");
		}

		private void SetIppDeviceCapabilities(IppAttributeCapabilities capabilities)
		{
			// Each capability is stored as a boolean under its lower-cased key; keys not returned
			// by GetCapabilities keep whatever value is already stored.
			foreach (var kvPair in capabilities.GetCapabilities())
			{
				m_config.SetBoolean($"ipp-capabilities/{kvPair.Key.ToLowerInvariant()}", kvPair.Value);
			}
		}

		/// <summary>Returns the cache version of a cachable object</summary>
		public string GetCacheVersion(string itemKey)
		{
			// A null or empty key returns null without touching the config; otherwise the result
			// is whatever is stored under cache-versions/{itemKey}.
			if (String.IsNullOrEmpty(itemKey) ) return null;
			var nodePath = $"cache-versions/{itemKey}";
			return m_config.GetString(nodePath);
		}

		internal static string GetGeoSitePath(GeoSite site)
		{
			// A site without a parent is shown by its label, falling back to its name.
			if (site.ParentSite == null) return site.Label ?? site.Name;

			var sb = new List<string>();
			// Walks PathToRoot from the last index down, adding each hop's label or name and
			// stopping after the first Site, POD or system hop. For example, with three hops where
			// index 1 is a Site, it adds hop 2 and then hop 1; reversed, this gives "hop1 / hop2".
			for (int p = site.PathToRoot.Length - 1; p >= 0; --p)
			{
				var hop = site.PathToRoot[p];
				if (hop.Type == GeoSiteType.Site || hop.Type == GeoSiteType.POD || hop.IsSystem)
				{
					sb.Add(hop.Label ?? hop.Name);
					break;
				}
				else
				{
					sb.Add(hop.Label ?? hop.Name);
				}
			}
			sb.Reverse();

			return string.Join(" / ", sb);
		}

		internal static string TranslateWmlMessage(WmlLanguagePack pack, string value)
		{
			// Values starting with "$WML/" (ordinal match) are looked up in the language pack with
			// the five-character prefix removed; null and all other strings pass through
			// unchanged.
			if (value != null && value.StartsWith("$WML/", StringComparison.Ordinal))
				return pack.GetMessage(value.Substring(5));
			else
				return value;
		}

	}
}
