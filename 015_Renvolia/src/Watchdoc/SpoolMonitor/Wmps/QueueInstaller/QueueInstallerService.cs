/*
 * Builds the data behind two print-queue forms: one for editing an existing queue and one for
 * copying a queue's settings into a new model configuration, along with the option lists both
 * forms offer (pools, groups, WES instances and types, tags, geo sites). A request for a queue on
 * another server, or one whose queue belongs to another server, is handed to the matching
 * OnOtherServer method. Local requests read the queue, its driver-store properties, the Windows
 * printer and the shared WatchdocContext configuration. The constructor builds all helper objects
 * over that one context. The queue update command starts the monitored update and returns its
 * operation id.
 */
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.SpoolMonitor.WES;
using NodaTime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor.Wmps.Windows;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps.QueueInstaller
{
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Watchdoc.Abstractions.PrintApi.V10;
	using Renvolia.Watchdoc.Printing;
	using Renvolia.Watchdoc.Printing.TelemetryModel;
	using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;

	public partial class QueueInstallerService
	{
		/// <summary>
		/// Injected clock, or SystemClock.Instance when the constructor receives null.
		/// </summary>
		public readonly NodaTime.IClock Clock;

		/// <summary>
		/// watchdoc is checked for null before anything else, so every helper built below shares a
		/// non-null context.
		/// </summary>
		public QueueInstallerService(WatchdocContext watchdoc, NodaTime.IClock clock = null)
		{
			Contract.NotNull(watchdoc, nameof(watchdoc));

			this.Watchdoc = watchdoc;
			this.WinApi = new Win32Api();
			this.Clock = clock ?? SystemClock.Instance;
			RandomNameGenerator = new RandomNameGenerator();
			// Init runs here so the generator is ready before any caller reads the
			// RandomNameGenerator property.
			RandomNameGenerator.Init();
			this.DeclareQueueInWatchdocService = new DeclareQueueInWatchdocService(Watchdoc);
			this.MaintenanceService = new MaintenanceService(Watchdoc);
		}

		public WatchdocContext Watchdoc { get; set; }
		public IWin32Api WinApi { get; }
		public RandomNameGenerator RandomNameGenerator { get; set; }
		public DeclareQueueInWatchdocService DeclareQueueInWatchdocService { get; }
		public MaintenanceService MaintenanceService { get; }
		public NameCounter Counter { get; }

		private const int MAX_WAIT_CONFIG_FROM_DAT = 60000;

		/// <summary>
		/// Read from the server configuration on every access; false when the key is absent.
		/// </summary>
		public bool IsDriverStoreSecure => this.Watchdoc.ConfigServer.GetBoolean("driver-store/secure", false);

		public const string PRINT_PROCESSOR_DEFAULT = "Winprint";

		/// <summary>
		/// All values come from ConfigGeneral under pnp-config/default-queue-config. Only protocol
		/// (CustomSpooler), lpr-name ("lpr"), is-auto-group and can-group-auto (false) and
		/// wes-needs-config (false) have explicit fallbacks.
		/// </summary>
		public QueuePnpConfig GetDefaultPnpConfig()
		{
			// The blacklist is a single space-separated string, so "lab guest" becomes ["lab",
			// "guest"] and a missing key becomes an empty array. Split(' ') keeps empty entries,
			// so "a  b" gives ["a", "", "b"].
			var blackListTags = this.Watchdoc.ConfigGeneral.GetString("pnp-config/default-queue-config/subnet-blacklist-tags");
			var subnetTagsBlackList = blackListTags == null ? Array.Empty<string>() : blackListTags.Split(' ');

			return new QueuePnpConfig
			{
				Protocol = this.Watchdoc.ConfigGeneral.GetEnum<SendSpoolProtocol>("pnp-config/default-queue-config/protocol", SendSpoolProtocol.CustomSpooler),
				LprName = this.Watchdoc.ConfigGeneral.GetString("pnp-config/default-queue-config/lpr-name", "lpr"),
				IsColor = this.Watchdoc.ConfigGeneral.GetBoolean("pnp-config/default-queue-config/is-color"),
				IsDuplex = this.Watchdoc.ConfigGeneral.GetBoolean("pnp-config/default-queue-config/is-duplex"),
				DataType = this.Watchdoc.ConfigGeneral.GetString("pnp-config/default-queue-config/data-type"),
				ClientSideRendering = this.Watchdoc.ConfigGeneral.GetBoolean("pnp-config/default-queue-config/csr"),
				GroupRule = this.Watchdoc.ConfigGeneral.GetString("pnp-config/default-queue-config/group-rule"),
				IsAutoGroup = this.Watchdoc.ConfigGeneral.GetBoolean("pnp-config/default-queue-config/is-auto-group", false),
				CanAutoGroup = this.Watchdoc.ConfigGeneral.GetBoolean("pnp-config/default-queue-config/can-group-auto", false),
				CommentRule = this.Watchdoc.ConfigGeneral.GetString("pnp-config/default-queue-config/comment-rule"),
				WesNeedsConfig = this.Watchdoc.ConfigGeneral.GetBoolean("pnp-config/default-queue-config/wes-needs-config", false),
				SubnetTagsBlackList = subnetTagsBlackList
			};
		}

		/// <summary>
		/// Any exception thrown while building the model is caught at the end and returned as a
		/// view model whose only content is Errors holding the exception message.
		/// </summary>
		public async Task<ManualTriggerAutoInstallPopupViewModel> GetUpdatePrinterViewModel(string id, string serverId, CancellationToken ct)
		{
			string driverName, driverVersion;
			try
			{
				// A null or empty serverId, or the local id, means the queue is looked up on this
				// server.
				if (!string.IsNullOrEmpty(serverId) && serverId != this.Watchdoc.ServerId)
				{
					return await GetUpdatePrinterViewModelOnOtherServer(id, serverId, ct);
				}

				var queue = this.Watchdoc.GetQueue(id, false);
				if (queue == null)
					return new ManualTriggerAutoInstallPopupViewModel() { Errors = new List<string> { $"Queue (id:'{id}';server:'{serverId}' not found on server '{this.Watchdoc.ServerId}'." } };
				// A queue can be visible locally but owned by another server; in that case the
				// request goes to the owner named by the queue itself.
				if (queue.ServerId != this.Watchdoc.ServerId)
					return await GetUpdatePrinterViewModelOnOtherServer(id, queue.ServerId, ct);

				var models = this.Watchdoc.DriverStore.GetModels(queue.Brand);
				var modelsForConfig = new List<PrinterModelViewModel>();

				string config;
				string configType;

				if (Sioux.IsInfo) Sioux.Info($"Trying to get DriverStore Properties for queue '{id}'");
				// forceRefresh: true asks for fresh driver-store details rather than cached ones. On
				// failure, driver and config both stay unknown.
				bool gotDriverStoreProperties = queue.TryGetDriverStoreProperties(out Win32PlatformProperties properties, out DeviceResources details, forceRefresh: true);
				if (gotDriverStoreProperties)
				{
					if (Sioux.IsInfo) Sioux.Info($"Successfully retrieved DriverStore Properties for queue '{id}'");
					// ConfigMode selects which config resource id, if any, is used to narrow the
					// candidate models below.
					if (properties.ConfigMode == "config_dat")
					{
						config = details.ConfigDat.Id;
						configType = "config_dat";
					}
					else if (properties.ConfigMode == "config_xml")
					{
						config = details.ConfigXml.Id;
						configType = "config_xml";
					}
					else
					{
						config = null;
						configType = "none";
					}

					// Only a 64-bit driver package yields a driver name. Otherwise driverName
					// stays null, the model filtering below is skipped, and the whole brand list
					// is searched instead.
					if (properties.DriverPackage == "driver_64")
					{
						driverName = details?.Driver64?.DriverName;
						driverVersion = details?.Driver64?.DriverVersion;
					}
					else
					{
						driverName = null;
						driverVersion = null;
					}
				}
				else
				{
					if (Sioux.IsWarning) Sioux.Warning($"Failed to get DriverStore Properties for queue '{id}'");
					driverName = null;
					driverVersion = null;
					config = null;
					configType = "none";
				}

				// A model is a candidate when its DriverName equals the queue's driver. When a
				// config is known, the model must also offer a config with the same CompleteId and
				// Type.
				if (driverName != null)
				{
					foreach (var printerModel in models)
					{
						if (printerModel.DriverName == driverName)
						{
							if (configType == "none")
								modelsForConfig.Add(printerModel);
							else
							{
								var modelConfigs = this.Watchdoc.DriverStore.GetConfigs(queue.Brand, printerModel.ModelName);
								if (modelConfigs.Any(c => c.CompleteId == config && c.Type == configType))
								{
									modelsForConfig.Add(printerModel);
								}
							}
						}
					}
				}


				string model = null;
				if (modelsForConfig.Any())
				{
					// The loop runs backwards and stops at the first case-insensitive name match,
					// so the last matching entry in the list wins. With candidates [A, B] and
					// queue.Model "b", B is chosen; with no match the first candidate, A, is used.
					for (var k = modelsForConfig.Count - 1; k >= 0; k--)
					{
						if (modelsForConfig[k].ModelName.ToLower() == queue.Model?.ToLower())
						{
							model = modelsForConfig[k].ModelName;
							break;
						}
					}
					if (model == null)
						model = modelsForConfig[0].ModelName;
				}
				else
				{
					for (var k = models.Count - 1; k >= 0; k--)
					{
						if (models[k].ModelName.ToLower() == queue.Model?.ToLower())
						{
							model = models[k].ModelName;
							break;
						}
					}
					// If the brand has no models at all, the queue's own Model text is kept.
					if (model == null)
						model = models.Count > 0 ? models[0].ModelName : queue.Model;
				}


				// A null serverId makes GetQueuesConfigs build the option lists from this server.
				var queuesConfigs = await GetQueuesConfigs(null, ct);

				var brands = this.Watchdoc.DriverStore.GetBrands();
				if (!brands.Contains(queue.Brand))
				{
					if (Sioux.IsWarning) Sioux.Warning($"Queue '{queue.Id}' has brand '{queue.Brand}' but DriverStore available brands are only '{string.Join(", ", brands)}'");
					brands.Add(queue.Brand);
				}
				var configs = this.Watchdoc.DriverStore.GetConfigs(queue.Brand, model);
				string pool;
				// Only virtual and physical queues carry a job ticket pool. Any other queue gets
				// null, which becomes "global" in PoolId.
				if (queue.ServerId != this.Watchdoc.ServerId)
					pool = null;
				else
					pool = queue.IsVirtualQueue ? (queue as VirtualQueue)?.JobTicketPool : (queue.IsPhysicalQueue ? (queue as PhysicalQueue)?.JobTicketPool : null);

				// Sharing is taken from the first printer's device; no printer or device means not
				// shared.
				var device = queue.Printers?.FirstOrDefault()?.Device;
				IPrinterInfo windowsPrinterInfo;
				// Failing to read the Windows printer is not fatal. Comment and WindowsLocation
				// are then left null.
				try
				{
					windowsPrinterInfo = WinApi.GetPrinter(queue.Name);
				}
				catch (Exception x)
				{
					
					if (Sioux.IsWarning)	
						Sioux.Warning($"An unexpected error occured while trying to get printer '{queue.Name}'. Error was: '{x.Message}'");
					
					windowsPrinterInfo = null;
				}

				var defaultPnpConfig = GetDefaultPnpConfig();

				// The queue's configured protocol is used only when cstm-splr-usage is exactly
				// "FORCED"; otherwise CustomSpooler is reported.
				var isPnpOverwriteEnabled = queue.ConfigNode.GetString("queue-config/spool-sending/cstm-splr-usage") == "FORCED";
				var protocol = isPnpOverwriteEnabled ? queue.ConfigNode.GetEnum<SendSpoolProtocol>("queue-config/spool-sending/default-protocol", SendSpoolProtocol.CustomSpooler) : SendSpoolProtocol.CustomSpooler;
				var lprName = queue.ConfigNode.GetString("queue-config/spool-sending/lpr/queue-name", defaultPnpConfig.LprName);
				// isEmf is tri-state: null gives DataType null, true gives "emf", false gives
				// "raw".
				var isEmf = queue.ConfigNode.GetBoolean("queue-config/win32/emf-enabled");
				var isCsr = queue.ConfigNode.GetBoolean("queue-config/win32/csr-enabled");
				var published = queue.ConfigNode.GetBoolean("queue-config/win32/is-published", false);

				// Tags starting with an underscore are left out of the editable tag list. Seed is
				// a random number from 0 to 399.
				ManualTriggerAutoInstallPopupViewModel res = new ManualTriggerAutoInstallPopupViewModel()
				{
					Id = queue.Id,
					WesId = queue.IsNetPodEnabled ? queue.GetWesProfile()?.Id : null,
					Brand = queue.Brand,
					PrinterName = queue.Name,
					Config = config,
					Protocol = protocol,
					LprName = lprName,
					IsColor = queue.CanPrintColorDocuments,
					IsDuplex = queue.IsDuplexCapable,
					DataType = !isEmf.HasValue ? null : isEmf.Value ? "emf" : "raw",
					ClientSideRendering = isCsr,
					Comment = windowsPrinterInfo?.Comment,
					AvailableBrands = this.Watchdoc.DriverStore.GetBrands(),
					AvailableConfigs = configs,
					AvailableModels = models,
					AvailableWesInstanceTypes = queuesConfigs.WesInstanceTypes,
					AvailableGroups = queuesConfigs.Groups,
					AvailablePools = queuesConfigs.Pools,
					AvailableServers = null,
					AvailableWeses = queuesConfigs.Weses,
					DefaultPnpConfig = null,
					Errors = null,
					Fqdn = queue.IpAddress,
					GeoSites = GetGeoSites(),
					GroupId = queue.GroupId,
					IsShared = device?.IsShared ?? false,
					IsPublished = published,
					WindowsLocation = windowsPrinterInfo?.Location,
					IsVirtual = queue.IsVirtualQueue,
					Location = queue.GeoSiteId,
					LocationFullPath = GetLocations(queue.GeoSiteId),
					Model = model,
					PoolId = string.IsNullOrEmpty(pool) ? "global" : pool,
					Seed = new Random().Next(0, 400),
					ServerId = queue.ServerId,
					SuggestedTags = queuesConfigs.SuggestedTags,
					Tags = queue.Tags.Where(t => !t.StartsWith("_", StringComparison.OrdinalIgnoreCase)).ToList(),
				};

				return res;

			}
			catch (Exception x)
			{
				return new ManualTriggerAutoInstallPopupViewModel { Errors = new List<string> { $"{x.Message}" } };
			}
		}

		/// <summary>
		/// Server routing matches GetUpdatePrinterViewModel. This method has no try/catch, so
		/// lookup or config failures reach the caller as exceptions.
		/// </summary>
		public async Task<CreateModelVM> GetModelCopyFromQueue(string id, string serverId, CancellationToken ct)
		{
			if (!string.IsNullOrEmpty(serverId) && serverId != this.Watchdoc.ServerId)
			{
				return await GetModelCopyFromQueueOnOtherServer(id, serverId, ct);
			}

			var queue = this.Watchdoc.GetQueue(id, false);
			if (queue == null)
				return new CreateModelVM() { Errors = new List<string> { $"Queue (id:'{id}';server:'{serverId}' not found on server '{this.Watchdoc.ServerId}'." } };
			if (queue.ServerId != this.Watchdoc.ServerId)
				return await GetModelCopyFromQueueOnOtherServer(id, queue.ServerId, ct);

			string driverName, driverVersion;
			if (Sioux.IsInfo) Sioux.Info($"Trying to get DriverStore Properties for queue '{id}'");
			// A 64-bit driver package is the only case that fills DriverName and DriverVersion in
			// the copied model.
			if (queue.TryGetDriverStoreProperties(out Win32PlatformProperties properties, out DeviceResources details, forceRefresh: true))
			{
				if (Sioux.IsInfo) Sioux.Info($"Successfully retrieved DriverStore Properties for queue '{id}'");
				if (properties.DriverPackage == "driver_64")
				{
					driverName = details?.Driver64?.DriverName;
					driverVersion = details?.Driver64?.DriverVersion;
				}
				else
				{
					driverName = null;
					driverVersion = null;
				}
			}
			else
			{
				if (Sioux.IsWarning) Sioux.Warning($"Failed to get DriverStore Properties for queue '{id}'");
				driverName = null;
				driverVersion = null;
			}

			// A WES profile is read only when NetPod is enabled; otherwise InstanceType and WesId
			// stay null.
			var wesProfile = queue.IsNetPodEnabled ? queue.GetWesProfile() : null;

			// Id is null and Configs is empty, so the result describes a new model rather than an
			// existing one. Its ModelName comes from the SNMP-reported model.
			var model = new ModelConfig()
			{
				Brand = queue.Brand,
				Configs = new List<ConfigFileConfig>(),
				Description = $"Configuration for model {queue.SnmpModel}. Copy of queue configuration '{id}'",
				DriverName = driverName,
				DriverVersion = driverVersion,
				Group = queue.GroupId,
				Id = null,
				IsShared = queue.Printers?.FirstOrDefault()?.Device?.IsShared ?? false,
				IsPublished = queue.ConfigNode.GetBoolean("queue-config/win32/is-published", false),
				ModelCopyQueueId = queue.Id,
				ModelCopyQueueName = queue.Name,
				ModelName = queue.SnmpModel,
				Name = $"{queue.Model} - {queue.Name}",
				Pool = queue.IsVirtualQueue ? (queue as VirtualQueue)?.JobTicketPool : (queue.IsPhysicalQueue ? (queue as PhysicalQueue)?.JobTicketPool : null),
				Tags = queue.Tags.Where(t => !t.StartsWith("_", StringComparison.OrdinalIgnoreCase)).ToList(),
				InstanceType = wesProfile?.Type,
				WesId = wesProfile?.Id
			};
			// An empty or missing pool is stored as "global", matching PoolId in the update form.
			if (string.IsNullOrEmpty(model.Pool))
				model.Pool = "global";

			var queuesConfigs = await GetQueuesConfigs(serverId, ct);

			var vm = new CreateModelVM()
			{
				Model = model,
				QueuesConfigs = queuesConfigs
			};
			return vm;
		}

		public async Task<QueuesConfigs> GetQueuesConfigs(string serverId, CancellationToken ct)
		{
			// In mailbox mode a remote serverId is not forwarded, and the local lists are returned
			// instead.
			if (!this.Watchdoc.MailBoxService.IsModeMailbox && !string.IsNullOrEmpty(serverId) && serverId != this.Watchdoc.ServerId)
			{
				return await GetQueuesConfigsOnOtherServer(serverId, ct);
			}

			var queuesConfigs = new QueuesConfigs();

			queuesConfigs.DefaultQueuePnpConfig = GetDefaultPnpConfig();

			var pools = this.Watchdoc.JobPools.Values.Select(p => new Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.Item()
			{
				Id = p.Id,
				Name = p.Name,
				Description = p.Description
			}).ToArray();

			// The "global" pool is moved to the front and the others keep their order, so [a,
			// global, b] becomes [global, a, b]. Without a "global" pool the order is unchanged.
			var global = pools.FirstOrDefault(p => p.Id == "global");

			if (global != null)
			{
				var orderedPools = new List<Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.Item>() { global };
				foreach (var pool in pools)
				{
					if (pool.Id != "global")
					{
						orderedPools.Add(pool);
					}
				}
				queuesConfigs.Pools = orderedPools;
			}
			else
			{
				queuesConfigs.Pools = pools.ToList();
			}

			queuesConfigs.Groups = this.Watchdoc.PrinterGroups.Values.Select(p => new Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.Item()
			{
				Id = p.Id,
				Name = p.Name,
				Description = p.Description
			}).ToList();

			queuesConfigs.WesInstanceTypes = this.Watchdoc.WesDeploymentService.GetRelevantInstanceTypesVm();

			// Only WES instances of the relevant instance types are listed, sorted by name.
			queuesConfigs.Weses = this.Watchdoc.WmpsQueueService
				.GetWeses(WesDeploymentService.RelevantInstanceTypes)
				.OrderBy(w => w.Name)
				.ToList();

			// Tags from every printer queue are lowercased and deduplicated, and null or empty
			// tags are skipped. "Lab" and "lab" therefore give one "lab", and the result is sorted
			// with the default string comparer.
			var tags = new List<string>();
			foreach (var queue in this.Watchdoc.EnumPrinterQueues(false))
			{
				foreach (var tag in queue.Tags)
				{
					if (!string.IsNullOrEmpty(tag) && !tags.Contains(tag.ToLower()))
					{
						tags.Add(tag.ToLower());
					}
				}
			}
			queuesConfigs.SuggestedTags = tags.OrderBy(t => t).ToList();

			return queuesConfigs;
		}

		/// <summary>
		/// Each geo site is copied into a GeoSiteModel and the list is sorted by PathKey. The
		/// device and server counts are read twice, once with true and once with false.
		/// </summary>
		public List<GeoSiteModel> GetGeoSites()
		{
			var geoSites = Watchdoc.GeoSitesManager.EnumGeoSites();
			return geoSites.Select(gs => new GeoSiteModel
			{
				Id = gs.Id,
				Type = gs.Type,
				ParentId = gs.ParentId,
				Name = gs.Name,
				Label = gs.Label,
				LabelLocal = gs.LabelLocal,
				CountryCode = gs.CountryCode,
				Devices = gs.GetDeviceCount(true),
				DevicesNode = gs.GetDeviceCount(false),
				Servers = gs.GetServerCount(true),
				ServersNode = gs.GetServerCount(false),
				LocalLabel = gs.LabelLocal,
				Path = gs.PathKey,
				Depth = gs.Depth,
				Subnets = gs.Subnets,
				Tags = gs.TagsRaw,
				UserSelectable = gs.IsUserSelectable,
				Description = gs.Description,
				AllowDevices = gs.AllowDevices
			}).OrderBy(gs => gs.Path).ToList();
		}

		/// <summary>
		/// The update is started through FireAndForgetMonitorUpdateQueue. The caller gets back the
		/// OperationId already carried in createQueueParams, which can be used to follow the
		/// operation.
		/// </summary>
		public Guid UpdateQueueMasterCommand(CreateQueueParams createQueueParams, string id, string originServerId, int mode, string user)
		{
			FireAndForgetMonitorUpdateQueue(createQueueParams, id, originServerId, mode, user);
			return createQueueParams.OperationId;
		}
	}
}
