/*
 * Describes a physical print queue on top of JobQueueBuilder: device identity, spool-sending
 * protocols, redirection lists, monitors, optional spooler-dump and spool-transformation sections,
 * and an optional netpod profile. Fluent With* and Using* methods fill these sections and create
 * nested builders on first use. Validate adds type, share and shadow checks after the base checks.
 * AppendXmlCore writes the sections in a fixed order and hands each nested section to its own
 * AppendXml. Several methods pass the queue Id into the spool-sending config, so Id should be set
 * before they run.
 */
using System;
using System.Collections.Generic;

namespace Renvolia.Watchdoc.Configuration
{
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Xml;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Printing;

	public class PhysicalQueueBuilder : JobQueueBuilder
	{

		public string SerialNumber { get; set; }

		public string MacAddress { get; set; }

		/// <summary>
		/// Created up front so UsingIPP, UsingLPR and UsingRaw can call into it directly; its
		/// Config stays null until one of them or WithAddress runs.
		/// </summary>
		public SpoolSendingSectionBuilder SpoolSending { get; set; } = new SpoolSendingSectionBuilder();

		public QueueRenvoliaSpoolerSectionBuilder RenvoliaSpooler { get; set; }

		public QueueSpoolTransformationSectionBuilder SpoolTransformation { get; set; }

		/// <summary>
		/// Both lists start empty and only grow through the With* methods. AppendXmlCore writes the
		/// sources and fallbacks wrappers only when the lists hold entries.
		/// </summary>
		public List<string> RedirectionSources { get; set; } = new List<string>();

		public List<string> RedirectionFallbacks { get; set; } = new List<string>();

		public MonitorsSectionBuilder Monitors { get; set; } = new MonitorsSectionBuilder();

		public DeviceInfosSectionBuilder DeviceInfos { get; set; } = new DeviceInfosSectionBuilder();

		/// <summary>
		/// Tri-state: null means leave the current Win32 setting as it is, and is rendered as
		/// "keep".
		/// </summary>
		public bool? AllowEmf { get; set; }

		public bool? AllowCsr { get; set; }

		public FakeNetpodSectionBuilder NetPod { get; set; }

		/// <summary>
		/// Base errors come first. Each error has the form "Field:reason", and only UseGroup, Virtual
		/// and PassThrough types pass.
		/// </summary>
		public override IEnumerable<string> Validate()
		{
			foreach (var err in base.Validate())
			{
				yield return err;
			}

			// Any type other than UseGroup, Virtual or PassThrough adds "Type:invalid". Errors are
			// yielded lazily, so the checks run only as the caller enumerates them.
			if (this.Type != QueueType.UseGroup && this.Type != QueueType.Virtual && this.Type != QueueType.PassThrough)
			{
				yield return "Type:invalid";
			}

			if (String.IsNullOrEmpty(this.Shared))
			{
				yield return "Shared:missing";
			}

			if (String.IsNullOrEmpty(this.Shadow))
			{
				yield return "Shadow:missing";
			}
		}

		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.WriteField("prn-shared", this.Shared);
			// A null Shadow writes an empty prn-shadow element with autocreate="true" instead of a
			// name. An empty string still goes through WriteField.
			if (this.Shadow != null)
			{
				builder.WriteField("prn-shadow", this.Shadow);
			}
			else
			{
				builder.WriteLine("<prn-shadow autocreate=\"true\"/>");
			}

			builder.WriteField("job-ticket-pool", this.JobTicketPool);


			this.DeviceInfos?.AppendXml(builder);

			this.Monitors?.AppendXml(builder);

			builder.BeginElement("queue-config");
			// Maps the nullable flag to text: null gives "keep", true gives "true" and false gives
			// "false". For example, AllowEmf = false with AllowCsr unset yields emf-enabled false
			// and csr-enabled keep.
			var emf = this.AllowEmf.HasValue ? (this.AllowEmf.Value ? "true" : "false") : "keep";
			var csr = this.AllowCsr.HasValue ? (this.AllowCsr.Value ? "true" : "false") : "keep";
			// Written as a raw line inside queue-config, ahead of the spool-sending block.
			builder.WriteLine($"<win32><emf-enabled>{emf}</emf-enabled><csr-enabled>{csr}</csr-enabled></win32>");
			this.SpoolSending.AppendXml(builder);
			builder.EndElement("queue-config");

			this.NetPod?.AppendXml(builder);

			builder.BeginElement("redirect");
			// Both redirect modes are always written as false; only the lists below vary.
			builder.WriteField("force-redirect", false);
			builder.WriteField("failure-redirect", false);
			if (this.RedirectionSources.Count > 0)
			{
				builder.BeginElement("sources");
				foreach (var source in this.RedirectionSources)
				{
					builder.WriteField("source", source);
				}
				builder.EndElement("sources");
			}
			if (this.RedirectionFallbacks.Count > 0)
			{
				builder.BeginElement("fallbacks");
				foreach (var fallback in this.RedirectionFallbacks)
				{
					builder.WriteField("fallback", fallback);
				}
				builder.EndElement("fallbacks");
			}

			builder.EndElement("redirect");


			builder.BeginElement("assets");
			builder.WriteField("brand", this.Vendor);
			builder.WriteField("driver", this.Driver);
			builder.WriteField("color", this.ColorCapable);
			builder.WriteField("duplex", this.DuplexCapable);
			builder.WriteField("large", this.LargeCapable);
			builder.WriteField("kind", this.Kind);
			builder.WriteFieldMaybe("serial", this.SerialNumber);
			builder.WriteFieldMaybe("mac-address", this.MacAddress);
			builder.WriteFieldMaybe("model", this.Model);
			builder.EndElement("assets");

			this.RenvoliaSpooler?.AppendXml(builder);

			this.SpoolTransformation?.AppendXml(builder);
		}

		/// <summary>
		/// Updates two sections from one address. The existing device infos are kept and passed
		/// through WithIp with the new address and community. The MAC address changes only when one
		/// is given. The spool-sending config keeps its current protocol and just gets the new
		/// printer address; when none exists yet, it becomes a raw config built from the current
		/// Id.
		/// </summary>
		public PhysicalQueueBuilder WithAddress(string ipAddress, string community = null, string? macAddress = null)
		{
			// update device infos
			var deviceInfos = this.DeviceInfos ?? new DeviceInfosSectionBuilder();
			deviceInfos = deviceInfos.WithIp(ipAddress, community, null);
			if (macAddress != null)
			{
				this.MacAddress = macAddress;
			}
			this.DeviceInfos = deviceInfos;

			// update spool sending
			var spoolSending = this.SpoolSending ?? new SpoolSendingSectionBuilder();
			if (spoolSending.Config != null)
			{
				spoolSending.Config.PrinterAddress = ipAddress;
			}
			else
			{
				spoolSending.Config = SpoolingQueueConfig.Raw(this.Id, ipAddress);
			}

			this.SpoolSending = spoolSending;

			return this;
		}

		public PhysicalQueueBuilder WithSerial(string serial)
		{
			this.SerialNumber = serial;
			return this;
		}

		/// <summary>
		/// Reuses an existing netpod section. Screen resolution and traces path are always
		/// assigned, so omitting them clears earlier values.
		/// </summary>
		public PhysicalQueueBuilder WithWesProfile(string instance, string? boxId = null, string? screenResolution = null, string? tracesPath = null)
		{
			var fakeNetpod = this.NetPod ?? new FakeNetpodSectionBuilder();
			this.NetPod = fakeNetpod.WithWesProfile(instance, boxId);
			this.NetPod.ScreenResolution = screenResolution;
			this.NetPod.WesTracesPath = tracesPath;
			return this;
		}

		public PhysicalQueueBuilder ConfigureNetPod(Action<FakeNetpodSectionBuilder> configure)
		{
			var netpod = this.NetPod ?? new FakeNetpodSectionBuilder();
			configure(netpod);
			this.NetPod = netpod;
			return this;
		}

		public PhysicalQueueBuilder WithNetPod(FakeNetpodSectionBuilder netpod)
		{
			this.NetPod = netpod;
			return this;
		}

		/// <summary>
		/// Creates the spooler section on first use and overwrites all three settings on every
		/// call.
		/// </summary>
		public PhysicalQueueBuilder UsingRenvoliaSpooler(bool dumpEnabled, int level, string duration)
		{
			if (this.RenvoliaSpooler == null)
			{
				this.RenvoliaSpooler = new QueueRenvoliaSpoolerSectionBuilder();
			}

			this.RenvoliaSpooler.DumpEnabled = dumpEnabled;
			this.RenvoliaSpooler.Level = level;
			this.RenvoliaSpooler.Duration = duration;
			return this;
		}

		/// <summary>
		/// Appends to the existing list, keeping earlier entries and any duplicates.
		/// </summary>
		public PhysicalQueueBuilder WithRedirectionSources(params string[] sources)
		{
			this.RedirectionSources.AddRange(sources);
			return this;
		}

		public PhysicalQueueBuilder WithRedirectionFallbacks(params string[] fallbacks)
		{
			this.RedirectionFallbacks.AddRange(fallbacks);
			return this;
		}

		/// <summary>
		/// Delegates to SpoolSending with the current Id. With useSsl left null, the entry is
		/// stored as plain IPP.
		/// </summary>
		public PhysicalQueueBuilder UsingIPP(string printerUri, int? port = null, bool? useSsl = null)
		{
			// use the "ipp" or "ipps" protocol
			// ipps => printer-uri: ipps://hostname[:port]/printerid
			// ipp  => printer-uri: ipp://hostname[:port]/printerid
			this.SpoolSending.UseIPP(this.Id, printerUri, port, useSsl);
			return this;
		}

		public PhysicalQueueBuilder UsingLPR(string queueName, string printerAddress, int? port = null)
		{
			this.SpoolSending.UseLPR(this.Id, queueName, printerAddress, port);
			return this;
		}

		public PhysicalQueueBuilder UsingRaw(string printerAddress, int? port = null)
		{
			this.SpoolSending.UseRaw(this.Id, printerAddress, port);
			return this;
		}

		/// <summary>
		/// Replaces any previous transformation section; every sub-option takes the same value as
		/// the master flag.
		/// </summary>
		public PhysicalQueueBuilder WithSpoolTransformation(bool enabled = true)
		{
			this.SpoolTransformation = new QueueSpoolTransformationSectionBuilder()
			{
				SpoolTransformationEnabled = enabled,
				EnableChangeCopies = enabled,
				EnableToDuplex = enabled,
				EnableToSimplex = enabled,
				EnableToMono = enabled,
			};
			return this;
		}

		public PhysicalQueueBuilder WithGeoSite(string geosite)
		{
			this.GeoSite = geosite;
			return this;
		}

	}

	/// <summary>
	/// Holds the spool-sending protocol configuration of one queue and renders it as a
	/// spool-sending element with one block per protocol.
	/// </summary>
	public sealed class SpoolSendingSectionBuilder : IConfigurationBuilder
	{

		public const string TypeName = "spool-sending";

		public SpoolingQueueConfig Config;

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey()
		{
			return TypeName;
		}

		public void AppendXml(CrystalXmlBuilder builder)
		{
			// When nothing was configured, a raw config with no printer address, built for the id
			// "test", is rendered instead.
			var config = this.Config ?? SpoolingQueueConfig.Raw("test", null);

			builder.BeginElement(TypeName);
			builder.WriteField("default-protocol", config.DefaultProtocol.ToString());
			builder.WriteField("printer-address", config.PrinterAddress);
			{
				// Each protocol block is always written. Its enabled field is true only when the
				// config holds an entry for that protocol, and ipp and ipps are looked up under
				// separate keys.
				var ipp = config.GetConfigForProtocol<IppConfig>(SendSpoolProtocol.Ipp);
				builder.BeginElement("ipp");
				builder.WriteField("enabled", ipp != null);
				builder.WriteField("printer-uri", ipp?.PrinterUri);
				builder.EndElement("ipp");
			}
			{
				var ipp = config.GetConfigForProtocol<IppConfig>(SendSpoolProtocol.Ipps);
				builder.BeginElement("ipps");
				builder.WriteField("enabled", ipp != null);
				builder.WriteField("printer-uri", ipp?.PrinterUri);
				builder.EndElement("ipps");
			}
			{
				var raw = config.GetConfigForProtocol<RawConfig>(SendSpoolProtocol.Raw);
				builder.BeginElement("raw");
				builder.WriteField("enabled", raw != null);
				builder.WriteFieldMaybe("port", raw?.Port);
				builder.EndElement("raw");
			}
			{
				var lpr = config.GetConfigForProtocol<LprConfig>(SendSpoolProtocol.Lpr);
				builder.BeginElement("lpr");
				builder.WriteField("enabled", lpr != null);
				builder.WriteFieldMaybe("port", lpr?.Port);
				builder.WriteFieldMaybe("queue-name", lpr?.QueueName);
				builder.EndElement("lpr");
			}
			builder.EndElement(TypeName);
		}

		public SpoolSendingSectionBuilder UseIPP(string queueId, string printerUri, int? port = null, bool? useSsl = null)
		{
			if (this.Config == null)
			{
				// The first call builds the whole config from IPP alone. Later calls add an IPP or
				// IPPS entry to the existing config through Add, unlike UseRaw, which assigns by
				// key.
				this.Config = SpoolingQueueConfig.IPP(queueId, null, printerUri, useSsl ?? false);
			}
			else
			{
				this.Config.SpecificConfigs.Add(
					useSsl ?? false ? SendSpoolProtocol.Ipps : SendSpoolProtocol.Ipp, 
					new IppConfig() { PrinterUri = printerUri, IsSecure = useSsl ?? false });
			}

			return this;
		}

		public SpoolSendingSectionBuilder UseLPR(string id, string queueName, string printerAddress, int? port = null)
		{
			if (this.Config == null)
			{
				this.Config = SpoolingQueueConfig.LPR(id, printerAddress, queueName);
				// The LPR factory takes no port, so when a port is given, its LPR entry is
				// replaced by one carrying both the queue name and the port.
				if (port.HasValue)
				{
					this.Config.SpecificConfigs[SendSpoolProtocol.Lpr] = new LprConfig() { QueueName = queueName, Port = port };
				}
			}
			else
			{
				this.Config.SpecificConfigs.Add(SendSpoolProtocol.Lpr, new LprConfig() { QueueName = queueName, Port = port });
			}
			return this;
		}

		public SpoolSendingSectionBuilder UseRaw(string id, string printerAddress, int? port = null)
		{
			if (this.Config == null)
			{
				this.Config = SpoolingQueueConfig.Raw(id, printerAddress);
				if (port.HasValue)
				{
					this.Config.SpecificConfigs[SendSpoolProtocol.Raw] = new RawConfig() { Port = port };
				}
			}
			else
			{
				// Assigning by key means a repeated call replaces the raw entry, port included; a
				// null port leaves the stored entry without a port.
				this.Config.SpecificConfigs[SendSpoolProtocol.Raw] = new RawConfig() { Port = port };
			}
			return this;
		}
	}

	/// <summary>
	/// Holds the dump-spool settings of the queue's spooler and writes them under a
	/// renvolia-spooler element.
	/// </summary>
	public sealed class QueueRenvoliaSpoolerSectionBuilder : IConfigurationBuilder
	{

		public const string TypeName = "queue-renvolia-spooler";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey()
		{
			return TypeName;
		}

		public bool DumpEnabled { get; set; }

		public int Level { get; set; }

		/// <summary>Duration in the form 00:00[:00[.000]]</summary>
		public string Duration { get; set; }

		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement("renvolia-spooler");
			// The enabled flag goes out as an attribute of dump-spool, while level and duration
			// are written as child fields whether or not dumping is enabled.
			builder.OpenElement("dump-spool");
			builder.WriteAttribute("enabled", this.DumpEnabled);
			builder.EndAttributes();
			builder.WriteField("level", this.Level);
			builder.WriteField("duration", this.Duration);
			builder.EndElement("dump-spool");
			builder.EndElement("renvolia-spooler");
		}

	}

	public sealed class QueueSpoolTransformationSectionBuilder : IConfigurationBuilder
	{

		public const string TypeName = "queue-spool-transformation";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey()
		{
			return TypeName;
		}

		public bool SpoolTransformationEnabled { get; set; }

		public bool EnableToMono { get; set; }

		public bool EnableChangeCopies { get; set; }

		public bool EnableToDuplex { get; set; }

		public bool EnableToSimplex { get; set; }

		/// <summary>
		/// Each sub-option is ANDed with the master flag, so SpoolTransformationEnabled false with
		/// EnableToMono true writes enable-to-mono as false.
		/// </summary>
		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement("spool-transformation");
			builder.WriteField("enabled", this.SpoolTransformationEnabled);
			builder.WriteField("enable-to-mono", this.SpoolTransformationEnabled && this.EnableToMono);
			builder.WriteField("enable-change-copies", this.SpoolTransformationEnabled && this.EnableChangeCopies);
			builder.WriteField("enable-to-duplex", this.SpoolTransformationEnabled && this.EnableToDuplex);
			builder.WriteField("enable-to-simplex", this.SpoolTransformationEnabled && this.EnableToSimplex);
			builder.EndElement("spool-transformation");
		}
	}
}
