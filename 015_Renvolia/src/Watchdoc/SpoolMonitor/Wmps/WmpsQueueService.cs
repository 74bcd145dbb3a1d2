/*
 * Manages printer queues end to end. Imported queue lists are sorted into create, update and
 * invalid sets. PowerShell scripts are started on this server to create, respawn, update or delete
 * a queue, or the command is forwarded over REST to the server that owns the queue. Each script
 * output record becomes a numbered PowerShellFeedback that is posted to the master, or handled
 * locally when IsServerValidTarget says this server is master or single. Queue and operation rows
 * are read and written through SQLProxy and a repository that is built on first use. Master-only
 * entry points check IsServerValidTarget first and throw on a non-master member server.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.Common;
	using System.Linq;
	using System.Management.Automation;
	using System.Net;
	using System.Security.Authentication;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Xml;
	using Renvolia.Configuration;
	using Renvolia.Data;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.GeoSites;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Instances;
	using Renvolia.Watchdoc.Printing;
	using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
	using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.Dto;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Watchdoc.Servers;
	using Renvolia.Watchdoc.SpoolMonitor.Wmps.ScriptModels;
	using Renvolia.Watchdoc.Statistics.Entities.V54;
	using Renvolia.Watchdoc.Telemetry.Models;
	using Renvolia.Web;
	using Renvolia.Web.Client;

	public class WmpsQueueService
	{
		#region Fields

		/// <summary>
		/// Backing field for Repository. It stays null until Repository is first read, and is then
		/// reused for the lifetime of the service.
		/// </summary>
		private Watchdoc54SqlRepository? m_repository;

		/// <summary>
		/// These prefixes become the feedback source names once the OnQueue* handlers append
		/// "_INFO", "_ERROR" or "_PROGRESS", giving for example "CREATE_QUEUE_INFO".
		/// </summary>
		private const string CREATE_QUEUE = "CREATE_QUEUE";
		private const string RESPAWN_QUEUE = "RESPAWN_QUEUE";
		private const string DELETE_QUEUE = "DELETE_QUEUE";
		private const string UPDATE_QUEUE = "UPDATE_QUEUE";

		#endregion

		#region Constructors and destructors

		public WmpsQueueService(WatchdocContext watchdoc)
		{
			// Fails fast on a null context, because every property and method below dereferences
			// Watchdoc.
			Contract.NotNull(watchdoc, nameof(watchdoc));
			this.Watchdoc = watchdoc;
			// The orchestrator gets the same context, so both objects see the same server,
			// configuration and services.
			this.MotherTaskOrchestrator = new MotherTaskOrchestrator(watchdoc);
		}

		#endregion

		#region Properties

		/// <summary>
		/// Settable, and SQLProxy reads through it on every access. Repository, however, keeps the
		/// proxy it captured the first time it was read.
		/// </summary>
		public WatchdocContext Watchdoc { get; set; }

		public MotherTaskOrchestrator MotherTaskOrchestrator { get; }

		/// <summary>
		/// Every query in this class goes through this proxy, which is taken from the statistics
		/// component of the current context.
		/// </summary>
		public SqlProxy SQLProxy => this.Watchdoc.Statistics.SQLProxy;

		/// <summary>
		/// Built lazily from the SQLProxy in place at first access. Later changes to Watchdoc do
		/// not rebuild it.
		/// </summary>
		public Watchdoc54SqlRepository Repository => this.m_repository ?? (this.m_repository = new Watchdoc54SqlRepository(this.SQLProxy));

		#endregion

		#region Methods

		public Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.CreateOrUpdateQueueResult CreateOrUpdateQueuesMasterCommand(ImportQueuesValidity queues, string user, CancellationToken ct)
		{
			// Only a single server or the domain master may accept this command. A non-master
			// member is rejected before any task is queued.
			if (!this.IsServerValidTarget().Valid)
			{
				if (Sioux.IsError) Sioux.Error("This server is not a valid target to receive a create queue command. The server must be single or master.");
				throw new InvalidOperationException("This server is not a valid target to receive a create queue command. The server must be single or master.");
			}

			// Hands the whole validity result to the orchestrator as one mother task. It runs
			// under its own token source that cancels after eight hours; the caller's ct is not
			// passed on.
			var motherTaskId = this.MotherTaskOrchestrator.AddMotherTask(queues, user, new CancellationTokenSource(TimeSpan.FromHours(8)));

			// The counts describe the input at submission time and not finished work: Created
			// always equals ToCreate and Updated equals ToUpdate. For example, 3 rows to create
			// and 2 to update return 3, 3, 2, 2.
			return new CreateOrUpdateQueueResult
			{
				MotherOperationId = motherTaskId,
				ToCreate = queues.ToCreate.Count,
				Created = queues.ToCreate.Count,
				ToUpdate = queues.ToUpdate.Count,
				Updated = queues.ToUpdate.Count
			};
		}

		/// <summary>
		/// Builds a light list of configured instances, one entry per matching instance element for
		/// each requested type, in input order. An empty sequence gives an empty list. A type that
		/// appears twice adds its instances twice.
		/// </summary>
		public List<WesLight> GetWeses(IEnumerable<InstanceType> instanceTypes)
		{
			var weses = new List<WesLight>();

			foreach (var instanceType in instanceTypes)
			{
				// The enum value is formatted into an XPath attribute filter over the instance
				// configuration nodes. A type with no configured instance adds nothing.
				var instances = this.Watchdoc.ConfigInstances.SelectNodes($"instance[@type='{instanceType}']");

				foreach (XmlElement instance in instances)
				{
					var instanceId = instance.GetAttribute("id");
					// The name comes from the instance-name child text and is null when that
					// element is missing. The id comes from the id attribute.
					var instanceName = instance.SelectSingleNode("instance-name")?.InnerText;

					weses.Add(new WesLight
					{
						Id = instanceId,
						Name = instanceName,
						Description = null,
						WesInstanceType = Enum.GetName(typeof(InstanceType), instanceType)
					});
				}
			}

			return weses;
		}

		/// <summary>
		/// Returns at once, before the script finishes; the caller tracks progress through
		/// operationId. One feedback counter per call is shared by the three output handlers, so
		/// all records of this run draw from one index sequence.
		/// </summary>
		public Guid CreateQueueOnThisServer(Guid operationId, string userName, Guid wmpsQueueId, PrinterModel printer, CancellationToken ct)
		{
			var feedbackCounter = new PowerShellFeedbackCounter();

			var scriptModel = this.GetCreateQueueScriptModel(operationId, userName, printer);

			// The handlers get CancellationToken.None so feedback keeps flowing even after ct is
			// cancelled. Only the script call itself observes ct.
			this.Watchdoc.WmpsScriptExecutorService
				.CreateQueueAsync(
					scriptModel,
					(o, e) => this.OnCreateQueueInformationDataAdded(operationId, wmpsQueueId, o, e, feedbackCounter, CancellationToken.None),
					(o, e) => this.OnCreateQueueProgressDataAdded(operationId, wmpsQueueId, o, e, feedbackCounter, CancellationToken.None),
					(o, e) => this.OnCreateQueueErrorDataAdded(operationId, wmpsQueueId, o, e, feedbackCounter, CancellationToken.None),
					ct)
				.ContinueWith(task =>
				{
					if (task.Status == System.Threading.Tasks.TaskStatus.RanToCompletion)
					{
						// The completion log is written only on the domain master, both for
						// success and for failure.
						if (this.Watchdoc.Server.IsDomainMaster)
						{
							this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"Create queue PowerShell execution task finished with status {task.Status}.", "CREATE_QUEUE_INFO", Const.MESSAGE_TYPE_SUCCES, ct);
						}
					}
					else if (task.Status == System.Threading.Tasks.TaskStatus.Faulted || task.Status == System.Threading.Tasks.TaskStatus.Canceled)
					{
						if (this.Watchdoc.Server.IsDomainMaster)
						{
							this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"Create queue PowerShell execution task finished with status {task.Status}.", "CREATE_QUEUE_INFO", Const.MESSAGE_TYPE_FAILURE, ct);
						}
					}
				});

			return operationId;
		}

		/// <summary>
		/// Wraps every field of the import row as valid with a null reason. Callers then set one
		/// field to invalid and copy its reason into Error. Fqdn is filled from Address.
		/// </summary>
		public ExportQueueEntityValidity GetExportQueueEntityValidity(ExportQueueEntity queue)
		{
			return new ExportQueueEntityValidity()
			{
				Name = new ExportQueuePropertyValidity<string>() { IsValid = true, Reason = null, Value = queue.Name },
				Fqdn = new ExportQueuePropertyValidity<string>() { IsValid = true, Reason = null, Value = queue.Address },
				ServerId = new ExportQueuePropertyValidity<string>() { IsValid = true, Reason = null, Value = queue.ServerId },
				DisableTransfert = new ExportQueuePropertyValidity<bool>() { IsValid = true, Reason = null, Value = queue.DisableTransfert },
				ModelName = new ExportQueuePropertyValidity<string>() { IsValid = true, Reason = null, Value = queue.ModelName },
				DriverName = new ExportQueuePropertyValidity<string>() { IsValid = true, Reason = null, Value = queue.DriverName },
				DriverVersion = new ExportQueuePropertyValidity<string>() { IsValid = true, Reason = null, Value = queue.DriverVersion },
				Location = new ExportQueuePropertyValidity<string>() { IsValid = true, Reason = null, Value = queue.Location },
				CustomLocation = new ExportQueuePropertyValidity<string>() { IsValid = true, Reason = null, Value = queue.CustomLocation },
				ConfigDat = new ExportQueuePropertyValidity<string>() { IsValid = true, Reason = null, Value = queue.ConfigDat },
				Wes = new ExportQueuePropertyValidity<string>() { IsValid = true, Reason = null, Value = queue.Wes },
				DisableWesPush = new ExportQueuePropertyValidity<bool>() { IsValid = true, Reason = null, Value = queue.DisableWesPush },
				Group = new ExportQueuePropertyValidity<string>() { IsValid = true, Reason = null, Value = queue.Group },
				Pool = new ExportQueuePropertyValidity<string>() { IsValid = true, Reason = null, Value = queue.Pool },
				IsShared = new ExportQueuePropertyValidity<bool>() { IsValid = true, Reason = null, Value = queue.IsShared },
				IsPublished = new ExportQueuePropertyValidity<bool>() { IsValid = true, Reason = null, Value = queue.IsPublished },
				Tags = new ExportQueuePropertyValidity<string>() { IsValid = true, Reason = null, Value = queue.Tags },
			};
		}

		/// <summary>
		/// Runs in two passes. The first drops repeated (Name, ServerId) pairs as duplicates and
		/// validates the rest one by one. The second passes each result into exactly one of the
		/// three output lists. Duplicates reach Invalids during the first pass, so they come before
		/// rows that failed validation. ct is not consulted.
		/// </summary>
		public async Task<ImportQueuesValidity> GetImportValidity(List<ExportQueueEntity> queues, CancellationToken ct)
		{
			var result = new ImportQueuesValidity
			{
				ToCreate = new List<CreateQueueRequestImport>(),
				ToUpdate = new List<(CreateQueueRequestImport, CreateQueueRequestImport?)>(),
				Invalids = new List<ExportQueueEntityValidity>()
			};

			// The current queues are listed once and reused for every row, so queues created by
			// other callers during this call are not seen.
			var existingQueues = this.Watchdoc.EnumPrinterQueues(true);
			var existingQueueNames = existingQueues.Select(q => q.Name.ToLower()).Distinct();
			// Name membership ignores case. For example, an existing "Hall-A" matches an imported
			// "hall-a".
			var existingQueueNamesSet = new HashSet<string>(existingQueueNames, StringComparer.OrdinalIgnoreCase);
			// Pairs seen so far in the input. Tuple equality compares strings exactly, so "Q1" and
			// "q1" on the same server are not duplicates here. Two rows with a null ServerId and
			// the same name are duplicates.
			var existingEntries = new List<(string Name, string ServerId)>();
			var validQueues = new List<(CreateQueueRequestImport? ToCreate, (CreateQueueRequestImport? ToCreate, CreateQueueRequestImport? ToUpdate) ToUpdate, ExportQueueEntityValidity? Invalids)>();

			foreach (var queue in queues)
			{
				// The first occurrence of a pair is kept and every later one is rejected, so input
				// order decides which row survives.
				if (existingEntries.Contains((queue.Name, queue.ServerId)))
				{
					var queueValidity = this.GetExportQueueEntityValidity(queue);
					queueValidity.Name.IsValid = false;
					queueValidity.Name.Reason = ParseQueueError.ContainsDuplicateInsideInput;
					queueValidity.Error = ParseQueueError.ContainsDuplicateInsideInput;
					result.Invalids.Add(queueValidity);
					continue;
				}

				existingEntries.Add((queue.Name, queue.ServerId));
				var queueImport = this.GetCreateQueueRequestImport(queue, existingQueueNamesSet, existingQueues);
				validQueues.Add(queueImport);
			}

			// GetCreateQueueRequestImport fills exactly one slot per row, or fills both halves of
			// ToUpdate together. Invalids is checked first, then ToCreate, then ToUpdate.
			foreach (var queueTuple in validQueues)
			{
				if (queueTuple.Invalids is not null)
				{
					result.Invalids.Add(queueTuple.Invalids);
				}
				else if (queueTuple.ToCreate is not null)
				{
					result.ToCreate.Add(queueTuple.ToCreate);
				}
				else if (queueTuple.ToUpdate.ToCreate is not null)
				{
					// The ToUpdate pair is taken whole: its ToUpdate half is set in every path
					// that sets its ToCreate half.
					result.ToUpdate.Add(queueTuple.ToUpdate!);
				}
			}

			return result;
		}

		/// <summary>
		/// Validation stops at the first failure in this order: group, pool, location present, site
		/// exists, site allows devices, WES. If every check passes, the import model is built and
		/// the row is sent to ToCreate or ToUpdate by name. It throws when a name known to exist
		/// cannot be found in the queue list.
		/// </summary>
		private (CreateQueueRequestImport? ToCreate, (CreateQueueRequestImport? ToCreate, CreateQueueRequestImport? ToUpdate) ToUpdate, ExportQueueEntityValidity? Invalids) GetCreateQueueRequestImport(ExportQueueEntity queue, HashSet<string> existingQueueNames, List<IPrinterQueue> existingQueues)
		{
			// Starts with every slot null. Each return below fills exactly one slot, or both
			// halves of ToUpdate.
			var validTuple = ((CreateQueueRequestImport? ToCreate, (CreateQueueRequestImport? ToCreate, CreateQueueRequestImport? ToUpdate) ToUpdate, ExportQueueEntityValidity? Invalids))(null, (null, null), null);

			// Despite its name, exists is true when the name is NOT among the current queues,
			// which sends the row to ToCreate. An imported "Hall-A" against an existing "hall-a"
			// gives false and takes the update path.
			var exists = !existingQueueNames.Contains(queue.Name.ToLower());
			var groups = this.Watchdoc.PrinterGroups;

			string? group;
			if (queue.Group is null)
			{
				group = null;
			}
			else
			{
				// Group can either be the name or the id
				var linqGroup = groups.Where(kvp => string.Equals(kvp.Key, queue.Group, StringComparison.OrdinalIgnoreCase));
				if (linqGroup.Any())
				{
					group = linqGroup.First().Value.Id;
				}
				else
				{
					linqGroup = groups.Where(kvp => string.Equals(kvp.Value.Id, queue.Group, StringComparison.OrdinalIgnoreCase));
					if (linqGroup.Any())
					{
						group = linqGroup.First().Value.Id;
					}
					else
					{
						linqGroup = groups.Where(kvp => string.Equals(kvp.Value.Name, queue.Group, StringComparison.OrdinalIgnoreCase));
						if (linqGroup.Any())
						{
							group = linqGroup.First().Value.Id;
						}
						else
						{
							group = null;
						}
					}
				}
			}

			// A missing group is allowed. A group that was given but resolves to nothing rejects
			// the row with GroupInexistant.
			if (queue.Group is not null && group is null)
			{
				validTuple.Invalids = this.GetExportQueueEntityValidity(queue);
				validTuple.Invalids.Group.IsValid = false;
				validTuple.Invalids.Group.Reason = ParseQueueError.GroupInexistant;
				validTuple.Invalids.Error = ParseQueueError.GroupInexistant;
				return validTuple;
			}

			var pools = this.Watchdoc.JobPools;

			string? pool;
			if (queue.Pool is null)
			{
				pool = null;
			}
			else
			{
				// Pool can either be the name or the id
				var linqPool = pools.Where(kvp => string.Equals(kvp.Key, queue.Pool, StringComparison.OrdinalIgnoreCase));
				if (linqPool.Any())
				{
					var kvp = linqPool.First();
					pool = kvp.Value.Id;
				}
				else
				{
					linqPool = pools.Where(kvp => string.Equals(kvp.Value.Id, queue.Pool, StringComparison.OrdinalIgnoreCase));
					if (linqPool.Any())
					{
						var kvp = linqPool.First();
						pool = kvp.Value.Id;
					}
					else
					{
						linqPool = pools.Where(kvp => string.Equals(kvp.Value.Name, queue.Pool, StringComparison.OrdinalIgnoreCase));
						if (linqPool.Any())
						{
							var kvp = linqPool.First();
							pool = kvp.Value.Id;
						}
						else
						{
							pool = null;
						}
					}
				}
			}

			// A pool that was given but not found rejects the row with PoolInexistant. A null pool
			// passes.
			if (queue.Pool is not null && pool is null)
			{
				validTuple.Invalids = this.GetExportQueueEntityValidity(queue);
				validTuple.Invalids.Pool.IsValid = false;
				validTuple.Invalids.Pool.Reason = ParseQueueError.PoolInexistant;
				validTuple.Invalids.Error = ParseQueueError.PoolInexistant;
				return validTuple;
			}

			// Location is mandatory. The next two checks also require the site to exist and to
			// accept devices, and each failure has its own reason.
			if (queue.Location is null)
			{
				validTuple.Invalids = this.GetExportQueueEntityValidity(queue);
				validTuple.Invalids.Location.IsValid = false;
				validTuple.Invalids.Location.Reason = ParseQueueError.DoesNotReferenceSite;
				validTuple.Invalids.Error = ParseQueueError.DoesNotReferenceSite;
				return validTuple;
			}

			var geoSite = this.Watchdoc.GeoSitesManager.GetGeoSite(queue.Location, false);

			if (geoSite == null)
			{
				validTuple.Invalids = this.GetExportQueueEntityValidity(queue);
				validTuple.Invalids.Location.IsValid = false;
				validTuple.Invalids.Location.Reason = ParseQueueError.SiteDoesNotExists;
				validTuple.Invalids.Error = ParseQueueError.SiteDoesNotExists;
				return validTuple;
			}

			if (!geoSite.AllowDevices)
			{
				validTuple.Invalids = this.GetExportQueueEntityValidity(queue);
				validTuple.Invalids.Location.IsValid = false;
				validTuple.Invalids.Location.Reason = ParseQueueError.SiteDoesNotAllowDevices;
				validTuple.Invalids.Error = ParseQueueError.SiteDoesNotAllowDevices;
				return validTuple;
			}

			string? wes;
			if (queue.Wes is not null)
			{
				// When given, the WES value must resolve to an instance. Its Id replaces the input
				// text in the import model.
				var wesInstance = this.Watchdoc.Instances.GetWesInstance(queue.Wes);

				if (wesInstance is null)
				{
					validTuple.Invalids = this.GetExportQueueEntityValidity(queue);
					validTuple.Invalids.Wes.IsValid = false;
					validTuple.Invalids.Wes.Reason = ParseQueueError.WesDoesNotExists;
					validTuple.Invalids.Error = ParseQueueError.WesDoesNotExists;
					return validTuple;
				}
				else
				{
					wes = wesInstance.Id;
				}
			}
			else
			{
				wes = null;
			}

			// Protocol, LPR name, colour, duplex, data type and client-side rendering are not in
			// the export row, so they come from the default PnP configuration. Protocol falls back
			// to Raw when that default is null.
			var defaultPnpConfig = this.Watchdoc.QueueInstallerService.GetDefaultPnpConfig();
			// A row without an address is marked virtual. ConfigDat falls back to "own_config".
			// Tags are split on single spaces, so "a  b" yields an empty tag between them. Seed is
			// a random value from 0 to 499 only when ServerId is null.
			var importModel = new CreateQueueRequestImport
			{
				Id = null,
				Ip = queue.Address,
				ConfigFile = queue.ConfigDat ?? "own_config",
				Group = group,
				IsNameWithNumberSuffix = false,
				IsShared = queue.IsShared,
				IsPublished = queue.IsPublished,
				IsVirtual = queue.Address is null,
				Location = queue.Location,
				WindowsLocation = queue.CustomLocation,
				Model = queue.ModelName,
				Pool = pool,
				PrinterName = queue.Name,
				PrintTestPageMode = PrintTestPageMode.Default,
				Protocol = defaultPnpConfig.Protocol ?? SendSpoolProtocol.Raw,
				LprName = defaultPnpConfig.LprName,
				IsColor = defaultPnpConfig.IsColor,
				IsDuplex = defaultPnpConfig.IsDuplex,
				DataType = defaultPnpConfig.DataType,
				ClientSideRendering = defaultPnpConfig.ClientSideRendering,
				Comment = null,
				Vendor = null,
				ModelName = null,
				SerialNumber = null,
				MacAddress = null,
				ServerId = queue.ServerId,
				Tags = queue.Tags?.Split(' ') ?? Array.Empty<string>(),
				WesId = wes,
				DisableWesPush = queue.DisableWesPush,
				Seed = queue.ServerId is null ? new Random().Next(0, 500) : null,
				DriverName = queue.DriverName,
				DriverVersion = queue.DriverVersion,
			};

			// A new name always goes to creation; no further lookup is needed.
			if (exists)
			{
				validTuple.ToCreate = importModel;
				return validTuple;
			}

			// Deferred query matched by lower-cased name. It is enumerated again by Any, by the
			// loop and by First below.
			var exportedQueue = existingQueues
				.Where(q => q.Name.ToLower() == queue.Name.ToLower());

			// Where never returns null, so only the empty case can throw here. That happens when
			// the name set matched but the list comparison does not.
			if (exportedQueue is null || !exportedQueue.Any())
			{
				throw new InvalidOperationException("Impossible to retrieve queue '" + queue.Name + "'");
			}

			if (queue.DisableTransfert)
			{
				// if DisableTransfert is true, then the queue instance can not exists on another server,
				// we have to find the one with server id equals to the queue id (normaly there is only one and we are on it)
				foreach (var item in exportedQueue)
				{
					if (item.ServerId == queue.ServerId)
					{
						validTuple.ToUpdate.ToCreate = importModel;
						// The update half carries only the existing queue's Id and ServerId, which
						// identify the queue to change. The full desired state stays in ToCreate.
						validTuple.ToUpdate.ToUpdate = new CreateQueueRequestImport { Id = item.Id, ServerId = item.ServerId };
						// An import row without a server inherits the existing queue's server. Its
						// Seed, drawn while ServerId was still null, stays set.
						if (validTuple.ToUpdate.ToCreate.ServerId is null)
						{
							validTuple.ToUpdate.ToCreate.ServerId = validTuple.ToUpdate.ToUpdate.ServerId;
						}

						return validTuple;
					}
				}

				// if not found then the queue was not present on our server & exists in another server
				validTuple.ToCreate = importModel;
				return validTuple;
			}

			// Without DisableTransfert, the first queue with that name is the update target
			// whatever server it is on. A different ServerId in the import row then describes a
			// move.
			var existingQueue = exportedQueue.First();

			validTuple.ToUpdate.ToCreate = importModel;
			validTuple.ToUpdate.ToUpdate = new CreateQueueRequestImport { Id = existingQueue.Id, ServerId = existingQueue.ServerId };
			if (validTuple.ToUpdate.ToCreate.ServerId is null)
			{
				validTuple.ToUpdate.ToCreate.ServerId = validTuple.ToUpdate.ToUpdate.ServerId;
			}

			return validTuple;
		}

		/// <summary>
		/// Same flow as CreateQueueOnThisServer and the same script model, but it runs the respawn
		/// script. Its completion entry is written on any server, reuses the "Create queue" wording
		/// and the CREATE_QUEUE_INFO code, and is not awaited.
		/// </summary>
		public Guid RespawnQueueOnThisServer(Guid operationId, string userName, Guid wmpsQueueId, PrinterModel printer, CancellationToken ct)
		{
			var feedbackCounter = new PowerShellFeedbackCounter();

			var scriptModel = this.GetCreateQueueScriptModel(operationId, userName, printer);

			this.Watchdoc.WmpsScriptExecutorService
				.RespawnQueueAsync(
					scriptModel,
					(o, e) => this.OnRespawnQueueInformationDataAdded(operationId, wmpsQueueId, o, e, feedbackCounter, CancellationToken.None),
					(o, e) => this.OnRespawnQueueProgressDataAdded(operationId, wmpsQueueId, o, e, feedbackCounter, CancellationToken.None),
					(o, e) => this.OnRespawnQueueErrorDataAdded(operationId, wmpsQueueId, o, e, feedbackCounter, CancellationToken.None),
					ct)
				.ContinueWith(task =>
				{
					// RanToCompletion is logged as success. Faulted and Canceled are logged as
					// failure, and any other status writes nothing.
					if (task.Status == System.Threading.Tasks.TaskStatus.RanToCompletion)
					{
						this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"Create queue PowerShell execution task finished with status {task.Status}.", "CREATE_QUEUE_INFO", Const.MESSAGE_TYPE_SUCCES, ct);
					}
					else if (task.Status == System.Threading.Tasks.TaskStatus.Faulted || task.Status == System.Threading.Tasks.TaskStatus.Canceled)
					{
						this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"Create queue PowerShell execution task finished with status {task.Status}.", "CREATE_QUEUE_INFO", Const.MESSAGE_TYPE_FAILURE, ct);
					}
				});

			return operationId;
		}

		/// <summary>
		/// Loads queues joined to their model, skipping ignored Watchdoc queue ids. It then loads
		/// their operations and sorts each queue into one of six lists using the first operation
		/// row the reader returns for it. Queues with no operation land in canceled unchanged.
		/// </summary>
		public async Task<(List<WmpsOperatedQueueInfos> finished, List<WmpsOperatedQueueInfos> canceled, List<WmpsOperatedQueueInfos> out_of_scope, List<WmpsOperatedQueueInfos> suspended, List<WmpsOperatedQueueInfos> with_other_operation, List<WmpsOperatedQueueInfos> needs_operation)> GetWmpsQueues(List<string> ignoredWdQueueIds, CancellationToken ct)
		{
			// The tuple of six lists is the return value. The parallel tuple of Guid lists below
			// collects ids first, so the classification and the result building stay separate.
			var wmpsQueues = (finished: new List<WmpsOperatedQueueInfos>(), canceled: new List<WmpsOperatedQueueInfos>(), out_of_scope: new List<WmpsOperatedQueueInfos>(), suspended: new List<WmpsOperatedQueueInfos>(), with_other_operation: new List<WmpsOperatedQueueInfos>(), needs_operation: new List<WmpsOperatedQueueInfos>());
			var wmpsQueueIds = ( finished : new List<Guid>(), canceled : new List<Guid>(), out_of_scope : new List<Guid>(), suspended : new List<Guid>(), with_other_operation : new List<Guid>(), needs_operation : new List<Guid>() );
			// Keyed by WMPS queue id. Each entry pairs the row read from the queue table with the
			// operations attached to it later.
			var queuesDictionary = new Dictionary<Guid, (WmpsOperatedQueueInfos queueInfos, List<WmpsOperation54Entity> operations)>();

			// The reader indexes below follow this column order: 7 is the status (default 2), 9
			// the queue id, 10 the FQDN, which becomes IpAddress, and 11 the Watchdoc queue id.
			var selectQuery = this.SQLProxy.CreateSelectQuery("queSERVERFQDN, queCOMMENT, queLOCATION, queNAME, mdlVENDORID, queISDUPLEX, queISCOLOR, queSTATUSID, mdlLABEL, queID, queFQDN, queWDQUEUEID", this.Repository.WmpsQueues.TableName);
			// An inner join, so queues without a matching model row are not returned at all.
			selectQuery.AddInnerJoin(this.Repository.WmpsQueueModels, "queMODELID", "mdlID");

			using (DbDataReader reader = await this.SQLProxy.ExecuteReaderAsync(selectQuery, CommandBehavior.CloseConnection, ct))
			{
				while (reader.HasRows && await reader.ReadAsync(ct))
				{
					var wdQueueId = SqlHelper.GetFieldString(reader, 11);

					// Exact, case-sensitive list lookup. Rows with a null Watchdoc queue id are
					// never skipped.
					if (wdQueueId != null && ignoredWdQueueIds.Contains(wdQueueId))
					{
						continue;
					}

					var wmpsQueueId = (SqlHelper.GetFieldGuid(reader, 9));
					// Every queue starts as pending with empty operation fields. They stay that
					// way for queues that end up with no operation.
					var operatedQueue = new WmpsOperatedQueueInfos
					{
						WmpsQueueId = wmpsQueueId.ToString(),
						WdQueueId = wdQueueId,
						WmpsOperatedQueueStatus = WmpsOperatedQueueStatus.PrinterOperationStatusIsPending,
						QueueStatusId = SqlHelper.GetFieldInt(reader, 7, 2),
						ServerFqdn = SqlHelper.GetFieldString(reader, 0, string.Empty),
						Name = SqlHelper.GetFieldString(reader, 3, string.Empty),
						ModelName = SqlHelper.GetFieldString(reader, 8, string.Empty),
						Comment = SqlHelper.GetFieldString(reader, 1, string.Empty),
						Location = SqlHelper.GetFieldString(reader, 2, string.Empty),
						IsDuplex = SqlHelper.GetFieldBool(reader, 5, true),
						IsColor = SqlHelper.GetFieldBool(reader, 6, true),
						VendorId = SqlHelper.GetFieldString(reader, 4, string.Empty),
						IpAddress = SqlHelper.GetFieldString(reader, 10, string.Empty),

						OperationId = default,
						OperationStepId = default,
						OperationStatusId = default,
						OperationBeginDate = default,
						OperationEndDate = default,
						OperationUser = default,
					};
					// Add throws if the same queue id comes back twice from the query.
					queuesDictionary.Add(wmpsQueueId, (operatedQueue, new List<WmpsOperation54Entity>()));
				}
			}

			// With no queues, all six lists are returned empty and no operation query is built.
			// This also avoids an IN clause with no values.
			if (queuesDictionary.Count == 0)
			{
				return wmpsQueues;
			}

			var opeSelectQuery = this.Repository.WmpsOperations.GetSelectAllQuery();
			opeSelectQuery.AddWhereIN("opePNPQUEUEID", queuesDictionary.Keys);

			using (DbDataReader reader = await this.SQLProxy.ExecuteReaderAsync(opeSelectQuery, CommandBehavior.CloseConnection, ct))
			{
				while (reader.HasRows && await reader.ReadAsync(ct))
				{
					var operation = WmpsOperation54Table.FromReader(reader);

					// The IN filter on queue ids means an operation with a null queue id breaks an
					// expectation, so the whole call fails.
					if (!operation.WmpsQueueId.HasValue)
					{
						throw new System.Exception("Unexpected: The request to get operation with queueId in {given list} return an operation with queueId null.");
					}

					// Operations are attached to the dictionary entry of their queue. Ids outside
					// the dictionary would throw KeyNotFoundException.
					queuesDictionary[operation.WmpsQueueId.Value].operations.Add(operation);
				}
			}

			// Checked in order. For example, an incomplete operation that began 90 minutes ago
			// goes to out_of_scope, and one that began 10 minutes ago goes to finished. For
			// completed operations the checks are, in turn: status 7, then IpAddress "localhost",
			// then a default EndDate, then an empty Watchdoc id. A completed operation that passes
			// all of these and ended 125 seconds ago exceeds 121 seconds and is canceled.
			foreach (var queueId in queuesDictionary.Keys)
			{
				// No operation row at all counts as canceled. The final loop passes null for
				// these, so the row read from the queue table is returned unchanged.
				if (queuesDictionary[queueId].operations.Count == 0)
				{
					wmpsQueueIds.canceled.Add(queueId);
					continue;
				}

				if (queuesDictionary[queueId].operations.Count > 1)
				{
					// Only the first row the reader returned is kept, so that row alone drives the
					// classification below.
					queuesDictionary[queueId].operations.RemoveRange(1, queuesDictionary[queueId].operations.Count - 1);
				}

				if (queuesDictionary[queueId].operations[0].StepId != (int)OperationStep.Completed)
				{
					// Uses local DateTime.Now, so the stored begin and end dates are compared as
					// local times.
					var now = DateTime.Now;
					if (now.Subtract(queuesDictionary[queueId].operations[0].BeginDate) > TimeSpan.FromHours(1))
					{
						wmpsQueueIds.out_of_scope.Add(queueId);
					}
					else
					{
						wmpsQueueIds.finished.Add(queueId);
					}
				}
				else if (queuesDictionary[queueId].queueInfos.QueueStatusId == 7)
				{
					wmpsQueueIds.suspended.Add(queueId);
				}
				else if (queuesDictionary[queueId].queueInfos.IpAddress == "localhost")
				{
					wmpsQueueIds.with_other_operation.Add(queueId);
				}
				else if (queuesDictionary[queueId].operations[0].EndDate == default)
				{
					wmpsQueueIds.canceled.Add(queueId);
				}
				else if (string.IsNullOrEmpty(queuesDictionary[queueId].queueInfos.WdQueueId))
				{
					wmpsQueueIds.needs_operation.Add(queueId);
				}
				else
				{
					var now = DateTime.Now;
					// A completed operation with a Watchdoc id counts as finished only within 121
					// seconds of its end date.
					if (now.Subtract(queuesDictionary[queueId].operations[0].EndDate) > TimeSpan.FromSeconds(121))
					{
						wmpsQueueIds.canceled.Add(queueId);
					}
					else
					{
						wmpsQueueIds.finished.Add(queueId);
					}
				}
			}

			// Each id list maps to one status: finished to HasEnded, with_other_operation to
			// IsSeveralGood, needs_operation to HasCrashed, out_of_scope to MoreThanOneHour,
			// suspended to QueueSuspended, canceled to QueueDeleted.
			foreach (var id in wmpsQueueIds.finished)
			{
				wmpsQueues.finished.Add(this.CreateWmpsOperatedQueueInfos(queuesDictionary[id].queueInfos, queuesDictionary[id].operations[0], WmpsOperatedQueueStatus.PrinterOperationStatusHasEnded));
			}

			foreach (var id in wmpsQueueIds.with_other_operation)
			{
				wmpsQueues.with_other_operation.Add(this.CreateWmpsOperatedQueueInfos(queuesDictionary[id].queueInfos, queuesDictionary[id].operations[0], WmpsOperatedQueueStatus.PrinterOperationStatusIsSeveralGood));
			}

			foreach (var id in wmpsQueueIds.needs_operation)
			{
				wmpsQueues.needs_operation.Add(this.CreateWmpsOperatedQueueInfos(queuesDictionary[id].queueInfos, queuesDictionary[id].operations[0], WmpsOperatedQueueStatus.PrinterOperationStatusHasCrashed));
			}

			foreach (var id in wmpsQueueIds.out_of_scope)
			{
				wmpsQueues.out_of_scope.Add(this.CreateWmpsOperatedQueueInfos(queuesDictionary[id].queueInfos, queuesDictionary[id].operations[0], WmpsOperatedQueueStatus.PrinterOperationMoreThanOneHour));
			}

			foreach (var id in wmpsQueueIds.suspended)
			{
				wmpsQueues.suspended.Add(this.CreateWmpsOperatedQueueInfos(queuesDictionary[id].queueInfos, queuesDictionary[id].operations[0], WmpsOperatedQueueStatus.PrinterOperationQueueSuspended));
			}

			foreach (var id in wmpsQueueIds.canceled)
			{
				// Canceled is the only category that can contain queues without operations, hence
				// FirstOrDefault instead of an index.
				wmpsQueues.canceled.Add(this.CreateWmpsOperatedQueueInfos(queuesDictionary[id].queueInfos, queuesDictionary[id].operations.FirstOrDefault(), WmpsOperatedQueueStatus.PrinterOperationQueueDeleted));
			}

			return wmpsQueues;
		}

		/// <summary>
		/// Starts the update script without waiting for it. For the first half of a transfer,
		/// progress records also go to OnTransfertProgressDataAdded, which starts the second half
		/// on the target server once this half reports success.
		/// </summary>
		public Guid UpdateQueueOnThisServer(Guid operationId, string userName, Guid wmpsQueueId, PrinterModel printer, PrinterModel originalPrinter, bool isTransfertFirstPart, CancellationToken ct)
		{
			var feedbackCounter = new PowerShellFeedbackCounter();

			var scriptModel = this.GetUpdateQueueScriptModel(operationId, userName, printer, originalPrinter, isTransfertFirstPart);

			this.Watchdoc.WmpsScriptExecutorService
				.UpdateQueueAsync(
					scriptModel,
					(o, e) => this.OnUpdateQueueInformationDataAdded(operationId, wmpsQueueId, o, e, feedbackCounter, CancellationToken.None),
					(o, e) =>
					{
						// For a transfer, the hook runs before the normal progress feedback for
						// the same record, so the second half may start before that record's
						// feedback is sent.
						if (isTransfertFirstPart)
						{
							this.OnTransfertProgressDataAdded(operationId, wmpsQueueId, o, e, feedbackCounter, userName, wmpsQueueId, printer, originalPrinter, CancellationToken.None);
						}

						this.OnUpdateQueueProgressDataAdded(operationId, wmpsQueueId, o, e, feedbackCounter, CancellationToken.None);
					},
					(o, e) => this.OnUpdateQueueErrorDataAdded(operationId, wmpsQueueId, o, e, feedbackCounter, CancellationToken.None),
					ct)
				.ContinueWith(task =>
				{
					// Unlike create and delete, the final status of every outcome is sent as a
					// numbered feedback record rather than written straight to the operation log.
					var message = $"Update queue PowerShell execution task finished with status {task.Status}.";

					int index;
					try
					{
						// Exit sits in finally, so the counter is released even if GetIndex
						// throws. The same bracket appears in every handler that shares this
						// counter.
						feedbackCounter.Enter();
						index = feedbackCounter.GetIndex();
					}
					finally
					{
						feedbackCounter.Exit();
					}

					var psFeedback = new PowerShellFeedback(index, operationId, wmpsQueueId, message, "UPDATE_QUEUE_INFO", this.Watchdoc.ServerName, 4, FeedbackType.CreateQueueInformation);

					// SendToMaster returns false on the master or a single server, and then the
					// feedback is handled locally.
					if (!this.SendToMaster(psFeedback, ct))
					{
						this.Watchdoc.WmpsPsFeedbackHandlerService.ReceivePSFeedback(psFeedback, ct);
					}
				});

			return operationId;
		}

		/// <summary>
		/// Forwards an update to the server that owns the queue by POSTing the original and new
		/// printer as JSON. On a non-success status or an exception, the failure is logged and the
		/// operation is marked Completed with failure status instead of throwing.
		/// </summary>
		private async Task<Guid> UpdateQueueOnOtherServer(string serverTarget, Guid operationId, string userName, Guid wmpsId, PrinterModel model, PrinterModel originalPrinter, bool isTransfertFirstPart, CancellationToken ct)
		{
			// Only the master or a single server writes to the operation log. Other servers record
			// the redirect in the local log sink only.
			if (this.IsServerValidTarget().Valid)
			{
				await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "[REDIRECT] Redirecting update queue (name: " + model.Name + ") command to targetted server: " + serverTarget, "UpdateQueueOnOtherServer", (int)MessageType.Information, ct);
			}
			else
			{
				if (Sioux.IsInfo) Sioux.Info("[REDIRECT] Redirecting update queue (name: " + model.Name + ") command to targetted server: " + serverTarget);
			}

			try
			{
				using (var client = this.CreateWebClient(serverTarget))
				{
					// isTransfertFirstPart travels in the URL, so the target knows whether to
					// start the second half itself.
					var url = GenerateUpdatePrinterOnTargetServerUrl(operationId, wmpsId, userName, isTransfertFirstPart);
					if (Sioux.IsInfo) Sioux.Info("Sending request to update queue on server target '" + serverTarget + "' url: '" + url + "' Verb: 'POST'");
					var updatePrinterResult = await client.PostJsonAsync(url, new { originalPrinter, model }, ct);
					if (updatePrinterResult.Response.IsSuccessStatusCode)
					{
						if (Sioux.IsInfo) Sioux.Debug("server: '" + serverTarget + "' successfully called to update printer on this server.");
					}
					else
					{
						if (Sioux.IsWarning) Sioux.Warning($"An error occurred while contacting server: '{serverTarget}' in order to update queue (name: {model.Name}), status code is: '{updatePrinterResult.Response.StatusCode}' error is: '{updatePrinterResult.Response.ReasonPhrase}'");
						await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"An error occurred while contacting server: '{serverTarget}' in order to update queue (name: {model.Name}), status code is: '{updatePrinterResult.Response.StatusCode}' error is: '{updatePrinterResult.Response.ReasonPhrase}'", "CreateQueueOnOtherServer", (int)MessageType.Failure, ct);
						await this.Watchdoc.WmpsOperationService.UpdateOperationAsync(operationId, (int)OperationStep.Completed, Const.STATUS_OP_FAILURE, ct);
					}
				}
			}
			catch (Exception ex)
			{
				if (Sioux.IsWarning) Sioux.Warning("An error occurred while contacting server: '" + serverTarget + "' in order to create a new queue (name: " + model.Name + "), error is: '" + ex.Message + "'", ex);
				// Connection errors are logged the same way as HTTP errors, so a caller that
				// discards this task still leaves a failed operation behind.
				await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "An error occurred while contacting server: '" + serverTarget + "' in order to update queue (name: " + model.Name + "), error is: '" + ex.Message + "'", "CreateQueueOnOtherServer", (int)MessageType.Failure, ct);
				await this.Watchdoc.WmpsOperationService.UpdateOperationAsync(operationId, (int)OperationStep.Completed, Const.STATUS_OP_FAILURE, ct);
			}

			return operationId;
		}

		/// <summary>
		/// Works in this order: check for master, mark the row as being deleted, stamp this server
		/// as master, create the operation row, then run the script here or on the owning server.
		/// The row update throws unless exactly one row changes, so an unknown printer id fails
		/// before any operation exists.
		/// </summary>
		public async Task<Guid> DeleteQueueMasterCommand(PrinterModel printer, string user, CancellationToken ct)
		{
			// The operation id is created here, so the same id links the row update, the operation
			// and the script feedback.
			var operationId = Guid.NewGuid();

			if (!this.IsServerValidTarget().Valid)
			{
				if (Sioux.IsError) Sioux.Error("This server is not a valid target to receive a delete queue master command. The server must be single or master.");
				throw new InvalidOperationException("This server is not a valid target to receive a delete queue master command. The server must be single or master.");
			}

			await this.UpdateQueueForDelete(printer, operationId, ct);

			// The delete script model reads MasterFqdn, so the alias must be set before the script
			// model is built on either server.
			printer.MasterFqdn = this.Watchdoc.ServerAliasDns;

			// printer.Id must parse as a Guid here. A bad id throws after the row has already been
			// marked for deletion.
			await this.Watchdoc.WmpsOperationService.CreateOperationAsync(operationId, Const.OP_DEL_UNIT, ct, user, new Guid(printer.Id), default, printer.ServerFqdn, printer.ServerId, "Master server received Delete queue (wmpsId: '" + printer.Id + "', wdId: '" + printer.WatchdocQueueId + "', name: " + printer.Name + ", Server: " + printer.ServerName + ") command.");

			// Plain string comparison of server ids decides between a redirect and a local run.
			if (printer.ServerId != this.Watchdoc.ServerId)
			{
				if (Sioux.IsInfo)
				{
					Sioux.Info($"[REDIRECT] Received order to run queue deletion script on server '{printer.ServerId}' for operation '{operationId}' WMPS queue id: '{printer.Id}' WD Queue id: '{printer.WatchdocQueueId}'");
				}

				return await this.DeleteQueueOnOtherServer(printer.ServerRestApiURL, operationId, user, printer, ct);
			}

			if (Sioux.IsInfo)
			{
				Sioux.Info($"[NO REDIRECT] Received order to run queue deletion script on this server for operation {operationId} WMPS queue id: '{printer.Id}' WD Queue id: '{printer.WatchdocQueueId}'");
			}
			await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "[NO REDIRECT] The server targeted for queue (name: " + printer.Name + ") deletion is the master (or single) (name: " + this.Watchdoc.Server.Name + "). No redirect needed.", "CreateQueueMasterCommand", (int)MessageType.Information, ct);
			// The local script is started without waiting. The caller gets the operation id at
			// once and follows progress through feedback.
			_ = this.DeleteQueueOnThisServer(operationId, user, new Guid(printer.Id), printer, ct);
			return operationId;
		}

		/// <summary>
		/// Same shape as CreateQueueOnThisServer. The completion entry is written on any server and
		/// uses the CREATE_QUEUE_INFO code even for deletes.
		/// </summary>
		public Guid DeleteQueueOnThisServer(Guid operationId, string userName, Guid wmpsQueueId, PrinterModel printer, CancellationToken ct)
		{
			var feedbackCounter = new PowerShellFeedbackCounter();

			var scriptModel = this.GetDeleteQueueScriptModel(operationId, userName, printer);

			this.Watchdoc.WmpsScriptExecutorService
				.DeleteQueueAsync(
					scriptModel,
					(o, e) => this.OnDeleteQueueInformationDataAdded(operationId, wmpsQueueId, o, e, feedbackCounter, CancellationToken.None),
					(o, e) => this.OnDeleteQueueProgressDataAdded(operationId, wmpsQueueId, o, e, feedbackCounter, CancellationToken.None),
					(o, e) => this.OnDeleteQueueErrorDataAdded(operationId, wmpsQueueId, o, e, feedbackCounter, CancellationToken.None),
					ct)
				.ContinueWith(task =>
				{
					// RanToCompletion is logged as success. Faulted and Canceled are logged as
					// failure, and any other status writes nothing.
					if (task.Status == System.Threading.Tasks.TaskStatus.RanToCompletion)
					{
						this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"Delete queue PowerShell execution task finished with status {task.Status}.", "CREATE_QUEUE_INFO", Const.MESSAGE_TYPE_SUCCES, ct);
					}
					else if (task.Status == System.Threading.Tasks.TaskStatus.Faulted || task.Status == System.Threading.Tasks.TaskStatus.Canceled)
					{
						this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"Delete queue PowerShell execution task finished with status {task.Status}.", "CREATE_QUEUE_INFO", Const.MESSAGE_TYPE_FAILURE, ct);
					}
				});

			return operationId;
		}

		/// <summary>
		/// Only the master or a single server may forward deletes; anything else throws before
		/// contacting the target. The body is the whole printer model, which carries MasterFqdn.
		/// </summary>
		private async Task<Guid> DeleteQueueOnOtherServer(string serverTarget, Guid operationId, string userName, PrinterModel printer, CancellationToken ct)
		{
			if (!this.IsServerValidTarget().Valid)
			{
				if (Sioux.IsError) Sioux.Error("This server is not a valid target to receive a create queue command. The server must be single or master.");
				throw new InvalidOperationException("This server is not a valid target to receive a create queue command. The server must be single or master.");
			}

			await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "[REDIRECT] Redirecting create queue (name: " + printer.Name + ") command to targetted server: " + serverTarget, "CreateQueueOnOtherServer", (int)MessageType.Information, ct);
			try
			{
				using (var client = this.CreateWebClient(serverTarget))
				{
					// The queue id goes in the URL as the raw string from the model, not as a
					// parsed Guid.
					var url = GenerateDeletePrinterOnTargetServerUrl(operationId, printer.Id, userName);
					if (Sioux.IsInfo) Sioux.Info("Sending request to delete queue on server target '" + serverTarget + "' url: '" + url + "' Verb: 'POST'");
					var deletePrinterResult = await client.PostJsonAsync(url, printer, ct);
					if (deletePrinterResult.Response.IsSuccessStatusCode)
					{
						if (Sioux.IsInfo) Sioux.Debug("server: '" + serverTarget + "' successfully called to delete printer on this server.");
					}
					else
					{
						if (Sioux.IsWarning) Sioux.Warning($"An error occurred while contacting server: '{serverTarget}' in order to delete queue (name: {printer.Name}), status code is: '{deletePrinterResult.Response.StatusCode}' error is: '{deletePrinterResult.Response.ReasonPhrase}'");
						await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"An error occurred while contacting server: '{serverTarget}' in order to delete a queue (name: {printer.Name}), status code is: '{deletePrinterResult.Response.StatusCode}' error is: '{deletePrinterResult.Response.ReasonPhrase}'", "CreateQueueOnOtherServer", (int)MessageType.Failure, ct);
						await this.Watchdoc.WmpsOperationService.UpdateOperationAsync(operationId, (int)OperationStep.Completed, Const.STATUS_OP_FAILURE, ct);
					}
				}
			}
			catch (Exception ex)
			{
				if (Sioux.IsWarning) Sioux.Warning("An error occurred while contacting server: '" + serverTarget + "' in order to delete queue (name: " + printer.Name + "), error is: '" + ex.Message + "'", ex);
				await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "An error occurred while contacting server: '" + serverTarget + "' in order to create a new queue (name: " + printer.Name + "), error is: '" + ex.Message + "'", "CreateQueueOnOtherServer", (int)MessageType.Failure, ct);
				// Failures end the operation as Completed with failure status, so the operation
				// does not stay open.
				await this.Watchdoc.WmpsOperationService.UpdateOperationAsync(operationId, (int)OperationStep.Completed, Const.STATUS_OP_FAILURE, ct);
			}

			return operationId;
		}

		/// <summary>
		/// Inserts a new queue row with status 1 and a freshly generated id, and returns that id.
		/// Any affected row count other than one is logged and thrown.
		/// </summary>
		private async Task<Guid> InsertQueueAsync(PrinterModel model, Guid operationId, CancellationToken ct)
		{
			var queueEntity = GetQueueEntity(model, operationId, 1);
			var insertQuery = this.Repository.WmpsQueues.GetInsertQuery(this.SQLProxy, queueEntity);
			var nbRowsAffected = await this.SQLProxy.ExecuteNonQueryAsync(insertQuery, ct);
			if (nbRowsAffected != 1)
			{
				var message = $"Unexpected number of rows affectf by Insert Queue query. Expected: 1, but was {nbRowsAffected}";
				if (Sioux.IsError) Sioux.Error(message);
				throw new Exception(message);
			}

			return queueEntity.QueueId;
		}

		/// <summary>
		/// Filters by WMPS id when given, otherwise by Watchdoc id. With neither, the query has no
		/// filter and the first row returned is used. Inner joins to model and driver mean a queue
		/// lacking either is reported as not found.
		/// </summary>
		internal async Task<PrinterDetailsViewModel> GetPrinterDetails(string wmpsQueueId, string wdQueueId, CancellationToken ct)
		{
			var selectQuery = this.SQLProxy.CreateSelectQuery("queID, queMODELID, queDRIVERID, queWDQUEUEID, queWESID, queSERVERID, queSERVERFQDN, queNAME, queFQDN, queLOCATION, queCOMMENT, quePRINTINGMODE, queQUALITY, queISCOLOR, queISDUPLEX, queSECURITYMODE, queCREATIONDATE, queMODIFICATIONDATE, queDELETIONDATE, queSYNCHRONISATIONDATE, mdlLABEL, drvLABEL, queSTATUSID", this.Repository.WmpsQueues);
			selectQuery.AddInnerJoin(this.Repository.WmpsQueueModels, "queMODELID", "mdlID");
			selectQuery.AddInnerJoin(this.Repository.WmpsDrivers, "queDRIVERID", "drvID");

			// The WMPS id wins over the Watchdoc id when both are supplied.
			if (!string.IsNullOrWhiteSpace(wmpsQueueId))
			{
				selectQuery.AddWhereEQ("queID", wmpsQueueId);
			}
			else if (!string.IsNullOrWhiteSpace(wdQueueId))
			{
				selectQuery.AddWhereEQ("queWDQUEUEID", wdQueueId);
			}

			using (var reader = await this.SQLProxy.ExecuteReaderAsync(selectQuery, CommandBehavior.CloseConnection, ct))
			{
				if (reader.HasRows && await reader.ReadAsync(ct))
				{
					// Column 4 is queWESID. It fills WatchdocAuthentication, and CardEnabled is
					// true whenever it is non-empty.
					var cardAuth = SqlHelper.GetFieldString(reader, 4, null);

					return new PrinterDetailsViewModel
					{
						Printer = new PrinterModel
						{
							Id = SqlHelper.GetFieldGuid(reader, 0).ToString(),
							WatchdocQueueId = SqlHelper.GetFieldString(reader, 3),
							IsStoredInWmpsTable = true,
							Fqdn = SqlHelper.GetFieldString(reader, 8),
							ServerId = SqlHelper.GetFieldString(reader, 5),
							ServerName = SqlHelper.GetFieldString(reader, 6),
							MasterFqdn = null,
							ServerRestApiURL = null,
							ServerFqdn = SqlHelper.GetFieldString(reader, 6),
							ModelId = SqlHelper.GetFieldInt(reader, 1, -1),
							Location = SqlHelper.GetFieldString(reader, 9),
							DriverId = SqlHelper.GetFieldInt(reader, 2, -1),
							DriverName = SqlHelper.GetFieldString(reader, 21),
							DriverInfPathV3 = null,
							DriverInfPathV4 = null,
							Comment = SqlHelper.GetFieldString(reader, 10),
							PrintMode = SqlHelper.GetFieldString(reader, 11, "RAW"),
							PrintQuality = SqlHelper.GetFieldString(reader, 12),
							ColorType = SqlHelper.GetFieldBool(reader, 13, true) ? "COLOR" : "MONO",
							DuplexMode = SqlHelper.GetFieldBool(reader, 14, true) ? "DUPLEX" : "SIMPLEX",
							WatchdocAuthentication = cardAuth,
							WatchdocAccountingEnabled = !string.IsNullOrEmpty(SqlHelper.GetFieldString(reader, 3)),
							CardEnabled = !string.IsNullOrEmpty(cardAuth),
							Name = SqlHelper.GetFieldString(reader, 7),
							QueueName = null,
							SecurityType = (PrintSecurityMode)SqlHelper.GetFieldInt(reader, 15, (int)PrintSecurityMode.OPEN),
						},

						Ip = null,
						ModelLabel = SqlHelper.GetFieldString(reader, 20),
						DriverLabel = SqlHelper.GetFieldString(reader, 21),
						CreationDate = SqlHelper.GetFieldDateNullable(reader, 16),
						ModificationDate = SqlHelper.GetFieldDateNullable(reader, 17),
						DeletionDate = SqlHelper.GetFieldDateNullable(reader, 18),
						SynchronisationDate = SqlHelper.GetFieldDateNullable(reader, 19),
						StatusId = SqlHelper.GetFieldInt(reader, 22, 3),
					};
				}
			}

			// Not found returns a placeholder instead of null: Name "Not found",
			// IsStoredInWmpsTable false and StatusId left at its default. Callers test
			// IsStoredInWmpsTable to tell the cases apart.
			return new PrinterDetailsViewModel
			{
				Printer = new PrinterModel
				{
					Id = null,
					WatchdocQueueId = null,
					IsStoredInWmpsTable = false,
					Fqdn = null,
					ServerId = null,
					ServerName = null,
					MasterFqdn = null,
					ServerRestApiURL = null,
					ServerFqdn = null,
					ModelId = 0,
					Location = null,
					DriverId = 0,
					DriverName = null,
					DriverInfPathV3 = null,
					DriverInfPathV4 = null,
					Comment = null,
					PrintMode = null,
					PrintQuality = null,
					ColorType = null,
					DuplexMode = null,
					WatchdocAuthentication = null,
					WatchdocAccountingEnabled = false,
					CardEnabled = false,
					Name = "Not found",
					QueueName = null,
					SecurityType = 0,
				},

				Ip = null,
				ModelLabel = null,
				DriverLabel = null,
				CreationDate = null,
				ModificationDate = null,
				DeletionDate = null,
				SynchronisationDate = null
			};
		}

		/// <summary>
		/// Same row mapping as GetPrinterDetails without the model and driver joins, so queues with
		/// no driver are still found. DriverName stays null.
		/// </summary>
		internal async Task<PrinterModel> GetPrinterModel(string wmpsQueueId, string wdQueueId, CancellationToken ct)
		{
			var selectQuery = this.SQLProxy.CreateSelectQuery("queID, queMODELID, queDRIVERID, queWDQUEUEID, queWESID, queSERVERID, queSERVERFQDN, queNAME, queFQDN, queLOCATION, queCOMMENT, quePRINTINGMODE, queQUALITY, queISCOLOR, queISDUPLEX, queSECURITYMODE", this.Repository.WmpsQueues);
			if (!string.IsNullOrWhiteSpace(wmpsQueueId))
			{
				selectQuery.AddWhereEQ("queID", wmpsQueueId);
			}
			else if (!string.IsNullOrWhiteSpace(wdQueueId))
			{
				selectQuery.AddWhereEQ("queWDQUEUEID", wdQueueId);
			}

			using (var reader = await this.SQLProxy.ExecuteReaderAsync(selectQuery, CommandBehavior.CloseConnection, ct))
			{
				if (reader.HasRows && await reader.ReadAsync(ct))
				{
					var cardAuth = SqlHelper.GetFieldString(reader, 4);
					return new PrinterModel
					{
						Id = SqlHelper.GetFieldGuid(reader, 0).ToString(),
						WatchdocQueueId = SqlHelper.GetFieldString(reader, 3),
						IsStoredInWmpsTable = true,
						Fqdn = SqlHelper.GetFieldString(reader, 8),
						ServerId = SqlHelper.GetFieldString(reader, 5),
						ServerName = SqlHelper.GetFieldString(reader, 6),
						MasterFqdn = null,
						ServerRestApiURL = null,
						ServerFqdn = SqlHelper.GetFieldString(reader, 6),
						ModelId = SqlHelper.GetFieldInt(reader, 1, -1),
						Location = SqlHelper.GetFieldString(reader, 9),
						DriverId = SqlHelper.GetFieldInt(reader, 2, -1),
						DriverName = null,
						DriverInfPathV3 = null,
						DriverInfPathV4 = null,
						Comment = SqlHelper.GetFieldString(reader, 10),
						PrintMode = SqlHelper.GetFieldString(reader, 11, "RAW"),
						PrintQuality = SqlHelper.GetFieldString(reader, 12),
						ColorType = SqlHelper.GetFieldBool(reader, 13, true) ? "COLOR" : "MONO",
						DuplexMode = SqlHelper.GetFieldBool(reader, 14, true) ? "DUPLEX" : "SIMPLEX",
						WatchdocAuthentication = cardAuth,
						WatchdocAccountingEnabled = !string.IsNullOrEmpty(SqlHelper.GetFieldString(reader, 3)),
						CardEnabled = !string.IsNullOrEmpty(cardAuth),
						Name = SqlHelper.GetFieldString(reader, 7),
						QueueName = null,
						SecurityType = (PrintSecurityMode)SqlHelper.GetFieldInt(reader, 15, (int)PrintSecurityMode.OPEN),
					};
				}
			}

			// The not-found placeholder matches the one in GetPrinterDetails, including Name "Not
			// found" and IsStoredInWmpsTable false.
			return new PrinterModel
			{
				Id = null,
				WatchdocQueueId = null,
				IsStoredInWmpsTable = false,
				Fqdn = null,
				ServerId = null,
				ServerName = null,
				MasterFqdn = null,
				ServerRestApiURL = null,
				ServerFqdn = null,
				ModelId = 0,
				Location = null,
				DriverId = 0,
				DriverName = null,
				DriverInfPathV3 = null,
				DriverInfPathV4 = null,
				Comment = null,
				PrintMode = null,
				PrintQuality = null,
				ColorType = null,
				DuplexMode = null,
				WatchdocAuthentication = null,
				WatchdocAccountingEnabled = false,
				CardEnabled = false,
				Name = "Not found",
				QueueName = null,
				SecurityType = 0,
			};
		}

		/// <summary>
		/// Partial update: each non-null argument adds one SET clause, so null means "leave
		/// unchanged" and no column can be cleared to NULL this way. Errors are only logged, never
		/// thrown.
		/// </summary>
		public async Task UpdateQueueAsync(string queueId, string wdQueueId, string statusId, string location, string comment, bool? isDuplex, bool? isColor, string printingMode, string fqdn, int? modelId, int? driverId, string wesId, string serverId, string serverFqdn, CancellationToken ct)
		{
			var updateQuery = this.SQLProxy.CreateUpdateQuery(this.Repository.WmpsQueues.TableName);

			if (wdQueueId != null)
			{
				updateQuery.AddSetValue("queWDQUEUEID", wdQueueId);
			}

			if (statusId != null)
			{
				updateQuery.AddSetValue("queSTATUSID", statusId);
			}

			if (location != null)
			{
				updateQuery.AddSetValue("queLOCATION", location);
			}

			if (comment != null)
			{
				updateQuery.AddSetValue("queCOMMENT", comment);
			}

			if (isDuplex != null)
			{
				updateQuery.AddSetValue("queISDUPLEX", isDuplex.Value);
			}

			if (isColor != null)
			{
				updateQuery.AddSetValue("queISCOLOR", isColor.Value);
			}

			if (printingMode != null)
			{
				updateQuery.AddSetValue("quePRINTINGMODE", printingMode);
			}

			if (fqdn != null)
			{
				updateQuery.AddSetValue("queFQDN", fqdn);
			}

			if (modelId != null)
			{
				updateQuery.AddSetValue("queMODELID", modelId.Value);
			}

			if (driverId != null)
			{
				updateQuery.AddSetValue("queDRIVERID", driverId.Value);
			}

			if (serverId != null)
			{
				updateQuery.AddSetValue("queSERVERID", serverId);
			}

			if (serverFqdn != null)
			{
				updateQuery.AddSetValue("queSERVERFQDN", serverFqdn);
			}

			if (wesId != null)
			{
				updateQuery.AddSetValue("queWESID", wesId);
			}

			updateQuery.AddWhereEQ("queID", queueId);

			// Stays 0 if the query throws, so a failed query logs both the exception and the
			// row-count error.
			int nbRowsAffected = 0;
			try
			{
				nbRowsAffected = await this.SQLProxy.ExecuteNonQueryAsync(updateQuery, ct);
			}
			catch (Exception ex)
			{
				if (Sioux.IsError) Sioux.Error("An error occured while trying to update queue. Error was: '" + ex.Message + "'");
			}

			if (nbRowsAffected != 1 && Sioux.IsError)
			{
				Sioux.Error($"Unexpected number of rows affected by Update Queue query. Expected: 1, but was {nbRowsAffected}");
			}
		}

		/// <summary>
		/// Marks the row for deletion with the operation id, the local time and status 6, which the
		/// log below calls 'Being Deleted'. Any row count other than one is logged and thrown.
		/// </summary>
		private async Task UpdateQueueForDelete(PrinterModel printer, Guid operationId, CancellationToken ct)
		{
			var updateQuery = this.SQLProxy.CreateUpdateQuery(this.Repository.WmpsQueues.TableName);

			updateQuery.AddSetValue("queDELETIONOPE", operationId);
			updateQuery.AddSetValue("queDELETIONDATE", DateTime.Now);
			updateQuery.AddSetValue("queSTATUSID", 6);

			updateQuery.AddWhereEQ("queID", printer.Id);

			var nbRowsAffected = await this.SQLProxy.ExecuteNonQueryAsync(updateQuery, ct);
			if (nbRowsAffected != 1)
			{
				var message = $"Unexpected number of rows affected by Update Queue query. Expected: 1, but was {nbRowsAffected}";
				if (Sioux.IsError)
				{
					Sioux.Error(message);
				}

				throw new Exception(message);
			}

			if (Sioux.IsInfo)
			{
				Sioux.Info("Updated printer " + printer.Name + " to status 'Being Deleted'");
			}
		}

		/// <summary>
		/// Sets status 12 and records the respawn as a new creation operation with the local time.
		/// Any row count other than one is thrown.
		/// </summary>
		private async Task UpdateQueueForRespawn(PrinterModel printer, Guid operationId, CancellationToken ct)
		{
			var updateQuery = this.GetUpdateQueueQuery(printer, 12);

			updateQuery.AddSetValue("queCREATIONOPE", operationId);
			updateQuery.AddSetValue("queCREATIONDATE", DateTime.Now);

			var nbRowsAffected = await this.SQLProxy.ExecuteNonQueryAsync(updateQuery, ct);
			if (nbRowsAffected != 1)
			{
				var message = $"Unexpected number of rows affected by Update Queue query. Expected: 1, but was {nbRowsAffected}";
				if (Sioux.IsError)
				{
					Sioux.Error(message);
				}

				throw new Exception(message);
			}
		}

		/// <summary>
		/// A transfer writes status 9 into the move columns. A plain update writes status 4 into
		/// the modification columns.
		/// </summary>
		private async Task UpdateQueueForUpdate(PrinterModel printer, Guid operationId, bool isTransfert, CancellationToken ct)
		{
			var updateQuery = this.GetUpdateQueueQuery(printer, isTransfert ? 9 : 4);

			updateQuery.AddSetValue(isTransfert ? "queMOVEOPE" : "queMODIFICATIONOPE", operationId);
			updateQuery.AddSetValue(isTransfert ? "queMOVEDATE" : "queMODIFICATIONDATE", DateTime.Now);

			var nbRowsAffected = await this.SQLProxy.ExecuteNonQueryAsync(updateQuery, ct);
			if (nbRowsAffected != 1)
			{
				var message = $"Unexpected number of rows affected by Update Queue query. Expected: 1, but was {nbRowsAffected}";
				if (Sioux.IsError)
				{
					Sioux.Error(message);
				}

				throw new Exception(message);
			}
		}

		/// <summary>
		/// Shared base for the update helpers: sets the status and filters on the queue id. Callers
		/// add their own SET values before running it.
		/// </summary>
		private SqlUpdateQuery GetUpdateQueueQuery(PrinterModel printer, int printerStatus)
		{
			var query = this.SQLProxy.CreateUpdateQuery(this.Repository.WmpsQueues);
			query.AddSetValue("queSTATUSID", printerStatus);

			query.AddWhereEQ("queID", printer.Id);
			return query;
		}

		/// <summary>
		/// Runs the two statements in order, because operations that still reference the queue
		/// would block the delete. Returns true only when exactly one queue row was removed.
		/// </summary>
		public async Task<bool> DeleteQueueFromDb(string wmpsQueueId, CancellationToken ct)
		{
			// This is necessary because a constraint references the QueueId in WmpsOperation
			var setupSpoolDriverOpesToNullQuery = this.SQLProxy.CreateUpdateQuery(this.Repository.WmpsOperations);
			setupSpoolDriverOpesToNullQuery.AddSetNULL("opePNPQUEUEID");
			setupSpoolDriverOpesToNullQuery.AddWhereEQ("opePNPQUEUEID", wmpsQueueId);

			var nbRows = await this.SQLProxy.ExecuteNonQueryAsync(setupSpoolDriverOpesToNullQuery, ct);
			if (Sioux.IsInfo) Sioux.Info($"'{nbRows}' operation(s) referenced queue of pnp id '{wmpsQueueId}', and were updated. Those operations are no longer linked to an existing queue.");

			var deleteQuery = this.SQLProxy.CreateDeleteQuery(this.Repository.WmpsQueues);
			deleteQuery.AddWhereEQ("queID", wmpsQueueId);

			var nbRowsDeleted = await this.SQLProxy.ExecuteNonQueryAsync(deleteQuery, ct);
			return nbRowsDeleted == 1;
		}

		/// <summary>
		/// The network check fills dnsValidity through ref. Only if it passes is the database
		/// checked for another queue with the same FQDN. A failed network check returns whatever
		/// that check wrote.
		/// </summary>
		public async Task<FqdnValidityModel> IsPrintersFqdnValid(string fqdn, CancellationToken ct)
		{
			var dnsValidity = new FqdnValidityModel();

			if (this.Watchdoc.WmpsNetworkService.IsDnsValidAndPingable(fqdn, ref dnsValidity))
			{
				var isAvailable = await this.IsPrintersFqdnAvailable(fqdn, ct);
				if (isAvailable)
				{
					dnsValidity.Validity = Validity.Ok;
					dnsValidity.Code = ErrorCode.NoError;
				}
				else
				{
					dnsValidity.Validity = Validity.KoOnCurrentOperation;
					dnsValidity.Code = ErrorCode.DuplicatedPrinterOperationFqdn;
				}
			}

			return dnsValidity;
		}

		/// <summary>
		/// True when no queue row has this name on this server. Case handling follows the database
		/// comparison. The reader closes its connection when disposed.
		/// </summary>
		public async Task<bool> IsQueueNameValid(string name, string serverId, CancellationToken ct)
		{
			var selectQuery = this.SQLProxy.CreateSelectQuery("queNAME", this.Repository.WmpsQueues.TableName);
			selectQuery = selectQuery.AddWhereEQ("queNAME", name);
			selectQuery = selectQuery.AddWhereEQ("queSERVERID", serverId);
			using var queryResult = await this.SQLProxy.ExecuteReaderAsync(selectQuery, CommandBehavior.CloseConnection, ct);
			return !queryResult.HasRows;
		}

		/// <summary>
		/// Network check only, with no database lookup. ct is not used.
		/// </summary>
		public FqdnValidityModel IsServerFqdnValid(string fqdn, CancellationToken ct)
		{
			var dnsValidity = new FqdnValidityModel();
			if (this.Watchdoc.WmpsNetworkService.IsDnsValidAndPingable(fqdn, ref dnsValidity))
			{
				dnsValidity.Validity = Validity.Ok;
				dnsValidity.Code = ErrorCode.NoError;
			}
			return dnsValidity;
		}

		private async Task<bool> IsPrintersFqdnAvailable(string fqdn, CancellationToken ct)
		{
			var selectQuery = this.SQLProxy.CreateSelectQuery("queFQDN", this.Repository.WmpsQueues.TableName);
			selectQuery = selectQuery.AddWhereEQ("queFQDN", fqdn);
			using var queryResult = await this.SQLProxy.ExecuteReaderAsync(selectQuery, CommandBehavior.CloseConnection, ct);
			return !queryResult.HasRows;
		}

		/// <summary>
		/// Returns true when this server is a non-master member and the feedback was therefore
		/// meant for the master, even if the POST failed; errors are only logged. On a master or
		/// single server it returns false, and the caller then handles the feedback locally.
		/// </summary>
		public bool SendToMaster(PowerShellFeedback psFeedback, CancellationToken ct)
		{
			var serverTarget = this.IsServerValidTarget();
			if (!serverTarget.Valid)
			{
				try
				{
					using (var client = this.CreateWebClient(serverTarget.Uri))
					{
						var url = GenerateSendPowershellFeedbackUrl(psFeedback.OperationId);
						if (Sioux.IsInfo) Sioux.Info("Sending powershell feedback to master: Uri: '" + serverTarget.Uri + "' Service: '" + url + "' Verb:'POST'");
						// Synchronous POST, so the script output handler waits for the master's
						// reply before returning.
						var feedbackResult = client.PostJson(url, psFeedback, token: ct);
						if (feedbackResult.Response.IsSuccessStatusCode)
						{
							if (Sioux.IsInfo) Sioux.Info("server: '" + serverTarget.Uri + "' successfully called to send powershell feedback.");
						}
						else
						{
							if (Sioux.IsWarning) Sioux.Warning($"An error occurred while contacting server: '{serverTarget.Uri}' in order to send powershell feedback, status code is: '{feedbackResult.Response.StatusCode}' error is: '{feedbackResult.Response.ReasonPhrase}'");
						}
					}
				}
				catch (Exception ex)
				{
					if (Sioux.IsWarning) Sioux.Warning("An error occurred while contacting server: '" + serverTarget.Uri + "' in order to send powershell feedback, error is: '" + ex.Message + "'", ex);
				}
			}
			else
			{
				if (Sioux.IsInfo) Sioux.Info("Powershell feedback will be handled on this server because we are master or single.");
			}

			return !serverTarget.Valid;
		}

		/// <summary>
		/// This and the following wrappers only bind the caller-name prefix before delegating, so
		/// create, respawn, update and delete feedback differ only in their source names.
		/// </summary>
		public void OnCreateQueueInformationDataAdded(Guid operationId, Guid wmpsQueueId, object sender, DataAddedEventArgs e, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
		{
			this.OnQueueInformationDataAdded(CREATE_QUEUE, operationId, wmpsQueueId, sender, e, feedbackCounter, ct);
		}

		public void OnCreateQueueErrorDataAdded(Guid operationId, Guid wmpsQueueId, object sender, DataAddedEventArgs e, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
		{
			this.OnQueueErrorDataAdded(CREATE_QUEUE, operationId, wmpsQueueId, sender, e, feedbackCounter, ct);
		}

		public void OnCreateQueueProgressDataAdded(Guid operationId, Guid wmpsQueueId, object sender, DataAddedEventArgs e, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
		{
			this.OnQueueProgressDataAdded(CREATE_QUEUE, operationId, wmpsQueueId, sender, e, feedbackCounter, ct);
		}

		public void OnRespawnQueueInformationDataAdded(Guid operationId, Guid wmpsQueueId, object sender, DataAddedEventArgs e, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
		{
			this.OnQueueInformationDataAdded(RESPAWN_QUEUE, operationId, wmpsQueueId, sender, e, feedbackCounter, ct);
		}

		public void OnRespawnQueueErrorDataAdded(Guid operationId, Guid wmpsQueueId, object sender, DataAddedEventArgs e, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
		{
			this.OnQueueErrorDataAdded(RESPAWN_QUEUE, operationId, wmpsQueueId, sender, e, feedbackCounter, ct);
		}

		public void OnRespawnQueueProgressDataAdded(Guid operationId, Guid wmpsQueueId, object sender, DataAddedEventArgs e, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
		{
			this.OnQueueProgressDataAdded(RESPAWN_QUEUE, operationId, wmpsQueueId, sender, e, feedbackCounter, ct);
		}

		public void OnUpdateQueueInformationDataAdded(Guid operationId, Guid wmpsQueueId, object sender, DataAddedEventArgs e, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
		{
			this.OnQueueInformationDataAdded(UPDATE_QUEUE, operationId, wmpsQueueId, sender, e, feedbackCounter, ct);
		}

		public void OnUpdateQueueErrorDataAdded(Guid operationId, Guid wmpsQueueId, object sender, DataAddedEventArgs e, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
		{
			this.OnQueueErrorDataAdded(UPDATE_QUEUE, operationId, wmpsQueueId, sender, e, feedbackCounter, ct);
		}

		public void OnUpdateQueueProgressDataAdded(Guid operationId, Guid wmpsQueueId, object sender, DataAddedEventArgs e, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
		{
			this.OnQueueProgressDataAdded(UPDATE_QUEUE, operationId, wmpsQueueId, sender, e, feedbackCounter, ct);
		}

		/// <summary>
		/// Acts only on a progress record at exactly 100%. Its StatusDescription must be "SUCCESS",
		/// or the second half is not started. Each such record starts the second half again, with
		/// isTransfertFirstPart false so the target runs a plain update.
		/// </summary>
		public void OnTransfertProgressDataAdded(Guid operationId, Guid wmpsQueueId, object sender, DataAddedEventArgs e, PowerShellFeedbackCounter feedbackCounter, string userName, Guid guid, PrinterModel printer, PrinterModel originalPrinter, CancellationToken ct)
		{
			var progressRecord = ((PSDataCollection<ProgressRecord>)sender)[e.Index];
			if (progressRecord.PercentComplete != 100) { return; }
			if (progressRecord.StatusDescription != "SUCCESS")
			{
				if (Sioux.IsWarning) Sioux.Warning($"Transfert interupted. An error occured during the first half of the transfert (Work on the original server). Work on the targetted server is cancelled.");
				return;
			}

			// Here printer describes the destination, so a ServerId other than this server's means
			// the second half runs remotely.
			if (printer.ServerId != this.Watchdoc.ServerId)
			{
				if (Sioux.IsInfo)
				{
					Sioux.Info($"[REDIRECT] Received order to run queue update script on server '{printer.ServerId}' for operation '{operationId}' for the transfert of queue: name: '{printer.Name}', id pnp: '{printer.Id}'");
				}
				_ = this.UpdateQueueOnOtherServer(printer.ServerRestApiURL, operationId, userName, new Guid(printer.Id), printer, originalPrinter, false, ct);
				return;
			}

			if (Sioux.IsWarning)
			{
				Sioux.Warning("Unexpected transfert for queue '" + printer.Name + "'. It seems like it is transfered from " + this.Watchdoc.Server.Name + " to " + this.Watchdoc.Server.Name + "... (?)");
			}

			if (Sioux.IsInfo)
			{
				Sioux.Info($"[NO REDIRECT] Received order to run queue update script on this server for operation '{operationId}' PnP queue id: {printer.Id}");
			}
			// Same server on both sides: the second half still runs, locally, after the warning.
			_ = this.UpdateQueueOnThisServer(operationId, userName, new Guid(printer.Id), printer, originalPrinter, false, ct);
		}

		public void OnDeleteQueueInformationDataAdded(Guid operationId, Guid wmpsQueueId, object sender, DataAddedEventArgs e, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
		{
			this.OnQueueInformationDataAdded(DELETE_QUEUE, operationId, wmpsQueueId, sender, e, feedbackCounter, ct);
		}

		public void OnDeleteQueueErrorDataAdded(Guid operationId, Guid wmpsQueueId, object sender, DataAddedEventArgs e, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
		{
			this.OnQueueErrorDataAdded(DELETE_QUEUE, operationId, wmpsQueueId, sender, e, feedbackCounter, ct);
		}

		public void OnDeleteQueueProgressDataAdded(Guid operationId, Guid wmpsQueueId, object sender, DataAddedEventArgs e, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
		{
			this.OnQueueProgressDataAdded(DELETE_QUEUE, operationId, wmpsQueueId, sender, e, feedbackCounter, ct);
		}

		/// <summary>
		/// sender is the PowerShell information stream. The record at e.Index is turned into a
		/// level-4 information feedback numbered from the shared counter.
		/// </summary>
		public void OnQueueInformationDataAdded(string callerName, Guid operationId, Guid wmpsQueueId, object sender, DataAddedEventArgs e, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
		{
			var informationRecord = ((PSDataCollection<InformationRecord>)sender)[e.Index];

			var message = informationRecord.MessageData.ToString();

			int index;
			try
			{
				feedbackCounter.Enter();
				index = feedbackCounter.GetIndex();
			}
			finally
			{
				feedbackCounter.Exit();
			}
			var psFeedback = new PowerShellFeedback(index, operationId, wmpsQueueId, message, callerName + "_INFO", this.Watchdoc.ServerName, 4, FeedbackType.CreateQueueInformation);

			if (!this.SendToMaster(psFeedback, ct))
			{
				this.Watchdoc.WmpsPsFeedbackHandlerService.ReceivePSFeedback(psFeedback, ct);
			}
		}

		/// <summary>
		/// Uses the constructor without wmpsQueueId. The message is the error's exception message,
		/// or null, sent at level 5 as a CreateQueueError.
		/// </summary>
		public void OnQueueErrorDataAdded(string callerName, Guid operationId, Guid wmpsQueueId, object sender, DataAddedEventArgs e, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
		{
			var errorRecord = ((PSDataCollection<ErrorRecord>)sender)[e.Index];

			int index;
			try
			{
				feedbackCounter.Enter();
				index = feedbackCounter.GetIndex();
			}
			finally
			{
				feedbackCounter.Exit();
			}
			var psFeedback = new PowerShellFeedback(index, operationId, errorRecord.Exception?.Message, callerName + "_ERROR", this.Watchdoc.ServerName, 5, FeedbackType.CreateQueueError);

			if (!this.SendToMaster(psFeedback, ct))
			{
				this.Watchdoc.WmpsPsFeedbackHandlerService.ReceivePSFeedback(psFeedback, ct);
			}
		}

		/// <summary>
		/// Only records with a CurrentOperation produce feedback, so skipped records do not use up
		/// an index. A sample message: "CREATE_QUEUE progress: Current operation: 'x' Activity: 'y'
		/// Progress: '50 %', Status: z".
		/// </summary>
		public void OnQueueProgressDataAdded(string callerName, Guid operationId, Guid wmpsQueueId, object sender, DataAddedEventArgs e, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
		{
			var progressRecord = ((PSDataCollection<ProgressRecord>)sender)[e.Index];
			if (!string.IsNullOrEmpty(progressRecord.CurrentOperation))
			{
				var message = $"{callerName} progress: Current operation: '{progressRecord.CurrentOperation}' Activity: '{progressRecord.Activity}' Progress: '{progressRecord.PercentComplete} %', Status: {progressRecord.StatusDescription}";

				int index;
				try
				{
					feedbackCounter.Enter();
					index = feedbackCounter.GetIndex();
				}
				finally
				{
					feedbackCounter.Exit();
				}
				// PercentComplete is sent both in the text and as a separate value in the
				// feedback.
				var psFeedback = new PowerShellFeedback(index, operationId, wmpsQueueId, message, callerName + "_PROGRESS", this.Watchdoc.ServerName, 4, progressRecord.PercentComplete, FeedbackType.CreateQueueProgress);

				if (!this.SendToMaster(psFeedback, ct))
				{
					this.Watchdoc.WmpsPsFeedbackHandlerService.ReceivePSFeedback(psFeedback, ct);
				}
			}
		}

		/// <summary>
		/// Registers a fresh admin token under the "$MAINTENANCE" tool identity on every call, and
		/// puts its key into ConnectId so the script can call back. On any exception ConnectId
		/// becomes KEY_INVALID. The warning fires only when ConnectId ends up null or empty.
		/// </summary>
		private T ConnectUser<T>(T scriptModel, string userName) where T : ScriptModelBase
		{
			try
			{
				var token = this.Watchdoc.Authentication.CreateFakeToken("$MAINTENANCE", "tool");
				token.IsAdmin = true;
				token.Instance = "$admin";
				this.Watchdoc.Authentication.RegisterToken(token);
				scriptModel.ConnectId = token.Key;
			}
			catch
			{
				scriptModel.ConnectId = Renvolia.Authentication.Token.KEY_INVALID;
			}

			if (string.IsNullOrEmpty(scriptModel.ConnectId))
			{
				if (Sioux.IsWarning) Sioux.Warning("An error occured while trying to connect tool in order to execute powershells.");
			}

			return scriptModel;
		}

		/// <summary>
		/// Create and respawn both build their script from this model.
		/// </summary>
		private CreateQueueScriptModel GetCreateQueueScriptModel(Guid operationId, string userName, PrinterModel model)
		{
			var scriptModel = new CreateQueueScriptModel(operationId, model);
			return this.ConnectUser(scriptModel, userName);
		}

		private UpdateQueueScriptModel GetUpdateQueueScriptModel(Guid operationId, string userName, PrinterModel model, PrinterModel original, bool isTransfertFirstPart)
		{
			var scriptModel = new UpdateQueueScriptModel(operationId, model, original, isTransfertFirstPart);
			return this.ConnectUser(scriptModel, userName);
		}

		private DeleteQueueScriptModel GetDeleteQueueScriptModel(Guid operationId, string userName, PrinterModel model)
		{
			// LibFolderPath is left null. Server carries the server id, not a name.
			var scriptModel = new DeleteQueueScriptModel
			{
				OperationId = operationId.ToString(),
				LibFolderPath = null,
				MasterFqdn = model.MasterFqdn,
				PrinterName = model.Name,
				Fqdn = model.Fqdn,
				Server = model.ServerId,
				WatchdocQueueId = model.WatchdocQueueId,
			};
			return this.ConnectUser(scriptModel, userName);
		}

		/// <summary>
		/// WesId is taken from WatchdocAuthentication, mirroring the read side where queWESID fills
		/// that property. Only the exact strings "COLOR" and "DUPLEX" set the flags.
		/// </summary>
		private static WmpsQueue54Entity GetQueueEntity(PrinterModel model, Guid operationId, int statusId)
		{
			var queueEntity = new WmpsQueue54Entity
			{
				QueueId = Guid.NewGuid(),
				ModelId = model.ModelId,
				DriverId = model.DriverId,
				WesId = model.WatchdocAuthentication,
				StatusId = statusId,
				Name = model.Name,
				ServerFqdn = model.ServerFqdn,
				ServerId = model.ServerId,
				Fqdn = model.Fqdn,
				Location = model.Location,
				Comment = model.Comment,
				QueueName = model.QueueName,
				PrintingMode = model.PrintMode,
				Quality = model.PrintQuality,
				IsColor = model.ColorType == "COLOR",
				IsDuplex = model.DuplexMode == "DUPLEX",
				SecurityMode = (int)model.SecurityType,
				CreationDate = DateTime.Now,
				CreationOperation = operationId,
			};
			return queueEntity;
		}

		/// <summary>
		/// With no operation, the input object is returned as is, status included. Otherwise a copy
		/// is built with the new status and operation fields, and IpAddress cleared to null.
		/// </summary>
		public WmpsOperatedQueueInfos CreateWmpsOperatedQueueInfos(WmpsOperatedQueueInfos queue, WmpsOperation54Entity operation, WmpsOperatedQueueStatus status)
		{
			if (operation == default)
			{
				return queue;
			}

			var wmpsQueue = new WmpsOperatedQueueInfos
			{
				WmpsOperatedQueueStatus = status,
				ServerFqdn = queue.ServerFqdn,
				IpAddress = null,
				Comment = queue.Comment,
				Location = queue.Location,
				Name = queue.Name,
				ModelName = queue.ModelName,
				OperationStepId = operation.StepId,
				OperationStatusId = operation.StatusId,
				OperationBeginDate = operation.BeginDate,
				OperationEndDate = operation.EndDate,
				OperationUser = operation.User,
				VendorId = queue.VendorId,
				OperationId = operation.OperationId,
				IsDuplex = queue.IsDuplex,
				IsColor = queue.IsColor,
				QueueStatusId = queue.QueueStatusId,
				WmpsQueueId = queue.WmpsQueueId,
				WdQueueId = queue.WdQueueId,
			};

			return wmpsQueue;
		}

		/// <summary>
		/// All three URL builders share the /api/1.0/pnp base and differ only in action name and in
		/// the values passed to UrlUtility.
		/// </summary>
		public static string GenerateUpdatePrinterOnTargetServerUrl(Guid operationId, Guid wmpsQueueId, string userName, bool isTransfertFirstPart)
		{
			return UrlUtility.GenerateUrl("/api/1.0/pnp", "updateprinter-on-this-server", new { operationId, wmpsQueueId, userName, isTransfertFirstPart });
		}

		public static string GenerateDeletePrinterOnTargetServerUrl(Guid operationId, string wmpsQueueId, string userName)
		{
			return UrlUtility.GenerateUrl("/api/1.0/pnp", "deleteprinter-on-this-server", new { operationId, wmpsQueueId, userName });
		}

		public static string GenerateSendPowershellFeedbackUrl(Guid operationId)
		{
			return UrlUtility.GenerateUrl("/api/1.0/pnp", "operation-feedback", new { operationId });
		}

		/// <summary>
		/// Each timeout is the configured value (default 5) plus the matching argument when that
		/// argument is positive. The default arguments of 300 give 305 seconds, and 0 leaves the
		/// configured value alone. The caller owns and disposes the client.
		/// </summary>
		internal DspWebClient CreateWebClient(string uri, int ctimeout = 300, int utimeout = 300, int rtimeout = 300)
		{
			var connectionTimeout = Config.GetInt("rest/connection-timeout", 5);
			if (ctimeout > 0)
			{
				connectionTimeout = ctimeout + connectionTimeout;
			}

			var uploadTimeout = Config.GetInt("rest/upload-timeout", 5);
			if (utimeout > 0)
			{
				uploadTimeout = utimeout + uploadTimeout;
			}

			var requestTimeout = Config.GetInt("rest/request-timeout", 5);
			if (rtimeout > 0)
			{
				requestTimeout = rtimeout + requestTimeout;
			}

			var keepAlive = Config.GetBoolean("rest/keep-alive", true);

			DspWebClient client;
			try
			{
				client = new DspWebClient(uri)
				{
					ConnectionTimeout = TimeSpan.FromSeconds(connectionTimeout),
					UploadTimeout = TimeSpan.FromSeconds(uploadTimeout),
					RequestTimeout = TimeSpan.FromSeconds(requestTimeout),
					UserAgent = "WmpsQueueService/" + KTL.GetAssemblyVersion(typeof(WmpsQueueService)),
					KeepAlive = keepAlive,
					// tool authentication
					AuthenticationHandler = (query, ct) => query.Request.Authorization = "Plain ID=\"SUPERVISION_ADMIN\" PWD=\"<SUPERVISION_ADMIN_PASSWORD>\"",
					// we use TLS1.2
					SecureProtocols = SslProtocols.Tls12
				};
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				if (Sioux.IsError) Sioux.Error("An error occurred while trying to create the DspWebClient for host Uri '" + uri + "'", ex);

				throw;
			}

			return client;
		}

		/// <summary>
		/// Returns (true, null) for a server that is not a MemberServer and for the domain master.
		/// Otherwise it returns false and the first master's base address, which SendToMaster uses
		/// as its target.
		/// </summary>
		private (bool Valid, string? Uri) IsServerValidTarget()
		{
			if (this.Watchdoc.Server is not MemberServer memberServer)
			{
				return (true, null);
			}

			if (memberServer.IsDomainMaster)
			{
				return (true, null);
			}

			var replyToUri = memberServer.DomainController.Masters[0].Uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.SafeUnescaped);
			return (false, replyToUri.Replace("dummy", "https"));
		}

		#endregion

		/// <summary>
		/// One static log sink shared by all instances of the service.
		/// </summary>
		private static readonly SiouxSink Sioux = new("PnP", "WmpsQueueService");
	}
}
