/*
 * Exposes the HTTP endpoints under ~/1.0/pnp and ~/2.0/pnp for queue installation, driver store
 * management, update distribution, network scanning and operation tracking. Most handlers read
 * query parameters or a JSON body, hand them to a service on the injected context, and wrap the
 * result as JSON or binary. Many handlers first call IsServerValidTarget, and a member server that
 * is not the domain master answers them with a redirect to the first master instead of doing the
 * work. "Master command" endpoints start an operation and return its id, while "on this server"
 * endpoints do the work locally and report Success and Reason. The anonymous download endpoints
 * add signature headers built with HASH_ALGO and KEY_ID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;
using Renvolia.Watchdoc.GeoSites;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
using Renvolia.Watchdoc.Servers;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.SpoolMonitor.Wmps;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.Web.Mvc.Security;
using JetBrains.Annotations;
using OperationKind = Renvolia.Watchdoc.SpoolMonitor.Wmps.OperationKind;
using MessageType = Renvolia.Watchdoc.SpoolMonitor.Wmps.MessageType;
using OperationStep = Renvolia.Watchdoc.SpoolMonitor.Wmps.OperationStep;
using JsonObject = Renvolia.Serialization.Json.JsonObject;
using JsonValue = Renvolia.Serialization.Json.JsonValue;

namespace Renvolia.Watchdoc.DSP.Rest
{
	/// <summary>
	/// Every action needs an authenticated caller unless it carries AllowAnonymous, as the driver
	/// store download endpoints do.
	/// </summary>
	[Authorize]
	public sealed class PlugAndPrintController : ApiController
	{

		/// <summary>
		/// Algorithm name passed to the message signer for the download challenges and echoed back
		/// in the X-PRINTAPI-HASHALGO header, so the downloader knows how the challenge was
		/// produced.
		/// </summary>
		public const string HASH_ALGO = "SHA256";

		/// <summary>
		/// Key identifier passed to the message signer and echoed in X-PRINTAPI-KEYID, so the
		/// signer call and the header always name the same key.
		/// </summary>
		public const string KEY_ID = "printApi";

		#region Web Service monitoring
		/// <summary>
		/// Static sink shared by every controller instance; each write to it in this class is
		/// guarded by its IsError or IsWarning flag, so the message is only built when that level
		/// is enabled.
		/// </summary>
		private static readonly Renvolia.Diagnostics.SiouxSink Sioux = new Renvolia.Diagnostics.SiouxSink("PnP", "PlugAndPrintController");

		#endregion

		#region Properties

		/// <summary>
		/// Context that supplies the server role and every service the actions delegate to; the
		/// constructor guarantees it is never null.
		/// </summary>
		[NotNull]
		private WatchdocContext Watchdoc { get; }

		#endregion

		#region Constructor

		/// <summary>
		/// Receives the context by injection; Contract.NotNull throws on a null argument, so no
		/// action needs its own null check on Watchdoc.
		/// </summary>
		public PlugAndPrintController([NotNull] WatchdocContext watchdoc)
		{
			Contract.NotNull(watchdoc, nameof(watchdoc));
			this.Watchdoc = watchdoc;
		}

		#endregion

		#region PlugAndPrint

		/// <summary>
		/// Returns the server version as JSON with no role check, so any server, master or member,
		/// answers directly.
		/// </summary>
		[HttpGet("~/2.0/pnp/get-watchdoc-version")]
		public DspResult GetWatchdocVersion()
		{
			return Json(this.Watchdoc.ServerVersion);
		}

		/// <summary>
		/// Plain liveness probe that any server answers, unlike ping-master-or-single, which can
		/// redirect.
		/// </summary>
		[HttpGet("~/2.0/pnp/ping")]
		public DspResult Pong()
		{
			return Success();
		}

		/// <summary>
		/// Succeeds only where IsServerValidTarget accepts this server; a non-master member answers
		/// with a redirect, so the caller learns the master's address from the ping.
		/// </summary>
		[HttpGet("~/2.0/pnp/ping-master-or-single")]
		public DspResult PongMasterOrSingle()
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}
			return Success();
		}

		/// <summary>
		/// Lists sample file names: every file in Samples, plus the CustomSamples names not already
		/// present. Example: Samples {a.csv, b.csv} and CustomSamples {b.csv, c.csv} give [a.csv,
		/// b.csv, c.csv], built-in names first. If every custom name is a duplicate, or the custom
		/// folder is absent, only the built-in list is returned.
		/// </summary>
		[HttpGet("~/2.0/pnp/get-samples")]
		public Task<DspJsonResult> GetSamples()
		{
			var folderPath = System.IO.Path.Combine(PathEnv.MapPath("%data%"), "Samples");
			var folderCustomPath = System.IO.Path.Combine(PathEnv.MapPath("%data%"), "CustomSamples");

			// Only CustomSamples is tested for existence; the Samples folder is expected to exist,
			// because Directory.GetFiles throws on a missing folder.
			var ids = Directory.GetFiles(folderPath).Select(f => Path.GetFileName(f));
			if (Directory.Exists(folderCustomPath))
			{
				var customIds = Directory.GetFiles(folderCustomPath).Select(f => Path.GetFileName(f));
				var providers = ids.ToList();
				// Enumerable.Contains on strings uses the default ordinal comparer, so names
				// differing only in case both appear in the list.
				var newIds = customIds.Where(cId => !ids.Contains(cId));
				if (newIds.Any())
				{
					providers.AddRange(newIds);
					return Task.FromResult(Json(providers));
				}
			}
			return Task.FromResult(Json(ids));
		}

		/// <summary>
		/// Returns one sample as text/csv bytes. The id must be a bare file name; CustomSamples is
		/// searched first, so a custom file overrides a built-in file of the same name.
		/// </summary>
		[HttpGet("~/2.0/pnp/get-sample")]
		public Task<DspBinaryResult> GetSample(string id)
		{
			// Vérification anti pathjacking
			if (id.Contains("/") || id.Contains("..") || id.Contains("\\") || id.Contains(":"))
			{
				// Rejecting separators, ".." and the drive colon before any path is built keeps
				// the id inside the two sample folders; the caller gets an exception, not an empty
				// file.
				throw new InvalidOperationException();
			}

			var folderCustomPath = System.IO.Path.Combine(PathEnv.MapPath("%data%"), "CustomSamples", id);
			if (File.Exists(folderCustomPath))
			{
				return Task.FromResult(new DspBinaryResult(File.ReadAllBytes(folderCustomPath), "text/csv"));
			}

			var folderPath = System.IO.Path.Combine(PathEnv.MapPath("%data%"), "Samples", id);
			if (File.Exists(folderPath))
			{
				return Task.FromResult(new DspBinaryResult(File.ReadAllBytes(folderPath), "text/csv"));
			}

			// An id found in neither folder also ends in an exception rather than an empty
			// payload.
			throw new InvalidOperationException();
		}

		/// <summary>
		/// Forwards both ids and the request's cancellation token to the queue installer service
		/// and serializes whatever model copy it returns.
		/// </summary>
		[HttpGet("~/2.0/pnp/model-copy")]
		public async Task<DspResult> GetModelCopyFromQueue(string queueId, string serverId)
		{
			var res = await this.Watchdoc.QueueInstallerService.GetModelCopyFromQueue(queueId, serverId, this.Cancellation);
			return Json(res);
		}

		/// <summary>
		/// When the service finds no queue it returns null; a new view model carrying a single "not
		/// found" error is returned in its place, so the client always receives an object.
		/// </summary>
		[HttpGet("~/2.0/pnp/printer-vm")]
		public async Task<DspResult> GetUpdatePrinterViewModel(string id, string serverId)
		{
			var res = await this.Watchdoc.QueueInstallerService.GetUpdatePrinterViewModel(id, serverId, this.Cancellation);
			if (res == null)
			{
				res = new ManualTriggerAutoInstallPopupViewModel();
				res.Errors = new List<string>() { $"Queue of id '{id}' not found." };
			}
			return Json(res);
		}


		/// <summary>
		/// Records the JSON body as the ready result of operationId for serverId in the mailbox
		/// service. The body is cast to JsonObject, so a body of any other JSON kind fails the
		/// cast.
		/// </summary>
		[HttpPost("~/2.0/pnp/indirect-printer-vm")]
		public async Task<DspResult> PushUpdatePrinterViewModel(string operationId, string serverId)
		{
			await this.Watchdoc.MailBoxService.PushResultReady(operationId, serverId, (JsonObject)Request.GetBodyAsJson(), this.Cancellation);
			return DspResult.Success;
		}


		/// <summary>
		/// Polled by servers that want their queued operations. Order of checks: a missing serverId
		/// gets 412, then the role check may redirect, then an optional heartbeat in the body is
		/// recorded, and finally the ordered operation metadata for that server is returned.
		/// </summary>
		[HttpGetOrPost("~/2.0/pnp/pending-operations")]
		public async Task<DspResult> GetPendingOperations(string serverId)
		{
			if (serverId == null)
			{
				if (Sioux.IsError)
				{
					Sioux.Error("Invalid pending-operations call. queryParam serverId not found.");
				}
				// Answers with PreconditionFailed (412) instead of throwing, so the polling server
				// gets a readable reason.
				return Failed(HttpStatusCode.PreconditionFailed, "queryparam serverId is missing.");
			}
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}
			// The 'as' cast turns a non-object body into null, which goes to the warning branch
			// instead of throwing.
			var node = Request.GetBodyAsJson() as JsonObject;
			if (node != null && !node.IsNullOrMissing())
			{
				// Only a MasterServer records the heartbeat (time, version, uptime from the body);
				// on any other role the body is read and then ignored.
				if (this.Watchdoc.Server is MasterServer master)
				{
					master.OnPing(serverId, node.Get<DateTimeOffset>("time"), node.Get<string>("version"), node.Get<TimeSpan>("uptime"));
				}
			}
			else
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Missing body in pending-operations request. Server {serverId} may not be up to date.");
				}
			}

			// The operations are returned in the order the mailbox service reads them.
			var operations = await this.Watchdoc.MailBoxService.ReadOrderedOperationsMetaData(serverId, this.Cancellation);
			return Json(operations);
		}

		/// <summary>
		/// Removes one operation from the mailbox of serverId and returns what Dequeue produced,
		/// after the role check.
		/// </summary>
		[HttpGet("~/2.0/pnp/start-operation")]
		public async Task<DspResult> StartOperation(string serverId, string operationId)
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			var res = await this.Watchdoc.MailBoxService.Dequeue(serverId, operationId, this.Cancellation);
			return Json(res);
		}

		/// <summary>
		/// Creates a queue from a model. The body becomes a CreateQueueRequest,
		/// StartCreateQueueOperation yields parameters and an optional error, and the master
		/// command runs only when there is no error. The response always carries OperationId, the
		/// parameters and errorReason, so the client can follow the operation even when it failed.
		/// </summary>
		[HttpPost("~/2.0/pnp/createprinter")]
		public async Task<DspResult> CreatePrinterFromModel(string user)
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			var node = Request.GetBodyAsJson();
			var createQueueRequest = node.As<CreateQueueRequest>();
			var (createQueueParams, errorReason) = await this.Watchdoc.QueueInstallerService.StartCreateQueueOperation(createQueueRequest, this.Cancellation, user);
			// The start call must return parameters even on error; a null here throws before any
			// response is built, because OperationId is read from them.
			Contract.NotNull(createQueueParams, nameof(createQueueParams));

			if (errorReason == null)
			{
				await this.Watchdoc.QueueInstallerService.CreateQueueMasterCommand(createQueueParams, this.Cancellation);
			}

			return Json(new { createQueueParams.OperationId, createQueueParams, errorReason });
		}

		/// <summary>
		/// Updates a queue along one of two paths. A light modification is applied by a master
		/// command at once and the method returns. Otherwise a background task may fetch the
		/// printer's own config, and its continuation sends the update master command; the HTTP
		/// response is built without waiting for either.
		/// </summary>
		[HttpPost("~/2.0/pnp/updateprinter")]
		public async Task<DspResult> UpdatePrinter(string user, string id, string originServerId)
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			var node = Request.GetBodyAsJson();
			var createQueueRequest = node.As<CreateQueueRequest>();
			// The last argument is true only when the mailbox service is not in mailbox mode; the
			// two nulls are passed as they stand.
			var (createQueueParams, errorReason, type) = await this.Watchdoc.QueueInstallerService.StartUpdateQueueOperation(createQueueRequest, id, originServerId, this.Cancellation, user, null, null, !this.Watchdoc.MailBoxService.IsModeMailbox);

			// Aucun worker. Light modification client-side
			if (errorReason == null && createQueueParams.IsLightQueueModification)
			{
				// The light path is awaited in full before the response, unlike the background
				// path below.
				await this.Watchdoc.QueueInstallerService.ModifyQueueLightMasterCommand(createQueueParams, this.Cancellation);
				return Json(new { createQueueParams.OperationId, createQueueParams, errorReason });
			}

			// le batch de création
			TaskHelpers.Then(Task.Run(async () =>
			{
				// The own config is fetched only in mailbox mode, with no error so far, and when
				// the request asks for "own_config"; in every other case the task ends at once and
				// the continuation runs.
				if (this.Watchdoc.MailBoxService.IsModeMailbox && errorReason == null && createQueueRequest.ConfigFile == "own_config")
				{
					// This token is separate from the request's Cancellation and bounds the config
					// fetch and its log writes to ten minutes.
					var ct = new CancellationTokenSource(TimeSpan.FromMinutes(10)).Token; //voir spool limit
					try
					{
						await this.Watchdoc.WmpsOperationService.WriteLogAsync(createQueueParams.OperationId, $"Applying own config. Getting config file from printer '{createQueueRequest.PrinterName}' from '{originServerId}'...", "StartCreateQueueOperation", (int)MessageType.Information, ct);
						// Fetches the dat file from the printer named in the request on the origin
						// server; a null result is turned into an exception so it takes the same
						// failure path as any other error.
						createQueueParams.OwnConfig = await this.Watchdoc.QueueInstallerService.GetDatFileFromPrinter(originServerId, createQueueRequest.PrinterName, ct);
						if (createQueueParams.OwnConfig == null)
						{
							throw new InvalidOperationException("Got null when trying to get dat file from printer.");
						}
						// Logs the size in kilobytes with one decimal, for example 5120 bytes /
						// 1024 = "5.0 kb".
						await this.Watchdoc.WmpsOperationService.WriteLogAsync(createQueueParams.OperationId, $"Own config acquiered. ({(createQueueParams.OwnConfig.Length / 1024f):0.0} kb) ", "StartCreateQueueOperation", (int)MessageType.Information, ct);
						Contract.NotNull(createQueueParams.Driver.ModelDescription, "createQueueParams.Driver.ModelDescription");
						// Tagging the model description as "own_dat" makes the later update use
						// the fetched file; a null ModelDescription throws here and lands in the
						// catch.
						createQueueParams.Driver.ModelDescription.ConfigType = "own_dat";
					}
					catch (Exception e)
					{
						// On any failure: log the message and stack trace, close the operation as
						// Completed with Error, and set errorReason so the continuation skips the
						// update command. errorReason is a captured local shared by the task, the
						// continuation and the response below; the response reads it without
						// waiting for the task.
						await this.Watchdoc.WmpsOperationService.WriteLogAsync(createQueueParams.OperationId, "An unexpected exception occured while trying to get dat file from printer. Operation aborted. Error was: '" + e.Message + "'. Stacktrace: '" + e.StackTrace + "'", "StartCreateQueueOperation", (int)MessageType.Error, ct);
						await this.Watchdoc.WmpsOperationService.UpdateOperationAsync(createQueueParams.OperationId, (int)OperationStep.Completed, (int)Renvolia.Watchdoc.SpoolMonitor.Wmps.MessageType.Error, ct);
						errorReason = "An unexpected exception occured while getting own config. Error was: '" + e.Message + "'";
					}
				}
				return;
			}), () =>
			{
				// Runs after the background task; the update master command is sent only when
				// errorReason is still null.
				Contract.NotNull(createQueueParams, nameof(createQueueParams));
				if (errorReason == null)
				{
					this.Watchdoc.QueueInstallerService.UpdateQueueMasterCommand(createQueueParams, id, originServerId, type, user);
				}
				return;
			});

			// Returned right after the background work is scheduled, so OperationId is enough for
			// the client to follow progress.
			return Json(new { createQueueParams.OperationId, createQueueParams, errorReason });
		}


		/// <summary>
		/// Forwards the server id to the queue installer service and serializes the queue configs
		/// it returns.
		/// </summary>
		[HttpGet("~/2.0/pnp/queues-configs")]
		public async Task<DspResult> GetQueuesConfigs(string serverId)
		{
			var configs = await this.Watchdoc.QueueInstallerService.GetQueuesConfigs(serverId, this.Cancellation);
			return Json(configs);
		}

		/// <summary>
		/// Starts a network scan. The body holds PrintTestPage, an optional Ranges override and a
		/// required Servers array; each server object maps RestApiURL to Uri and Fqdn to DnsAlias.
		/// The operation record is created before the scan starts, and only its id is returned.
		/// </summary>
		[HttpPost("~/2.0/pnp/discoverprinter")]
		public async Task<DspResult> StartScanning(string user)
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			var json = Request.GetBodyAsJson().AsObject();
			var printTestPage = json.Get<Renvolia.Watchdoc.Telemetry.Models.PrintTestPageMode>("PrintTestPage");
			var overrideRange = json.GetArray("Ranges");
			var servers = json.GetArray("Servers");

			if (servers == null || servers.Count == 0)
			{
				// A missing or empty Servers array is rejected with an exception before any
				// operation record exists.
				throw new InvalidOperationException("Cannot start scanning. Property Servers is missing.");
			}

			var serverDescriptions = servers.Select(s =>
			{
				// Each Servers entry must be a JSON object; any other value fails the cast and the
				// whole request throws.
				var descriptionJson = (JsonObject)s;
				return new ServerDescription
				{
					Id = descriptionJson.Get<string>("Id"),
					GeoSite = descriptionJson.Get<string>("GeoSite"),
					Uri = descriptionJson.Get<string>("RestApiURL"),
					Name = descriptionJson.Get<string>("Name"),
					DnsAlias = descriptionJson.Get<string>("Fqdn"),
				};

			}).ToArray();

			// The subnet tag black list from the default configuration is passed on as the tags
			// the scan ignores.
			string[] ignoredSubnetTags = this.Watchdoc.QueueInstallerService.GetDefaultPnpConfig().SubnetTagsBlackList;

			var operationId = Guid.NewGuid();
			// The creator field is the user, or "PnP" when none is given, followed by ";". Both
			// serverId and serverFqdn get the same value: the single server's Id, or a count such
			// as "3 agents"; the first message adds a plural "s" only for more than one agent.
			await this.Watchdoc.WmpsOperationService.CreateOperationAsync(operationId, OperationKind.Ipp.Scanning, this.Cancellation, (user ?? "PnP") + ";",
				serverId: serverDescriptions.Length == 1 ? serverDescriptions[0].Id : $"{serverDescriptions.Length} agents"
		 , serverFqdn: serverDescriptions.Length == 1 ? serverDescriptions[0].Id : $"{serverDescriptions.Length} agents"
		 , firstMessage: $"Starting scan for new queue operation on {serverDescriptions.Length} agent{(serverDescriptions.Length > 1 ? "s" : string.Empty)}...");

			// A missing Ranges array passes null as the override; the three returned values are
			// not used in the response.
			var (observabled, isMaster, masterUri) = await this.Watchdoc.NetworkScanService.ScanForNewQueuesMasterCommand(operationId, serverDescriptions, overrideRange?.ToArray<string>(), ignoredSubnetTags, printTestPage, this.Cancellation, user);

			return Json(new
			{
				operationId
			});
		}

		/// <summary>
		/// Scans the local server's own network under the operationId the caller supplies; the body
		/// gives ranges, black list and test page mode, and the two result items are returned under
		/// the names Item1 and Item2.
		/// </summary>
		[HttpPost("~/2.0/pnp/scan-own-network")]
		public async Task<DspResult> ScanOwnNetwork(Guid operationId, string user)
		{
			var value = Request.GetBodyAsJson().As<OwnNetworkDiscoveryRequest>();
			var result = await this.Watchdoc.NetworkScanService.ScanOwnNetwork(operationId, value.Ranges, value.BlackList, value.PrintTestPageMode, user, this.Cancellation);
			return Json(new
			{
				result.Item1,
				result.Item2,
			});
		}

		/// <summary>
		/// Returns the driver store's driver list after the role check; nothing in it is awaited.
		/// </summary>
		[HttpGet("~/2.0/pnp/drivers")]
		public async Task<DspResult> GetDrivers()
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}
			var drivers = this.Watchdoc.DriverStore.GetDrivers();
			return Json(drivers);
		}

		/// <summary>
		/// The driver id passed to the store is read from the body model itself; if the body
		/// deserializes to null, the id is null too.
		/// </summary>
		[HttpPost("~/2.0/pnp/driverstore-update-driver-cat-master-command")]
		public async Task<DspResult> UpdateDriverCatMasterCommand(string user)
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}
			var node = Request.GetBodyAsJson();
			var driver = node.As<DriverViewModel>();
			var operationId = await this.Watchdoc.DriverStore.UpdateDriverCatMasterCommand(driver?.Id, driver, user, this.Cancellation);
			return Json(new
			{
				operationId
			});
		}

		/// <summary>
		/// Adds a driver and returns its operation id. Any exception becomes an errorMessage field
		/// instead of a failed request; the exact "Invalid object name 'dbo.pnp_operation'." text
		/// is replaced with a hint that the database schema needs updating.
		/// </summary>
		[HttpPost("~/2.0/pnp/driverstore-add-driver-master-command")]
		public async Task<DspResult> AddDriverMasterCommand(string user)
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			var node = Request.GetBodyAsJson();
			var driver = node.As<DriverViewModel>();
			try
			{
				var operationId = await this.Watchdoc.DriverStore.AddDriverMasterCommand(driver, user, this.Cancellation);
				return Json(new
				{
					operationId
				});
			}
			catch (Exception e)
			{
				var errorMessage = e.Message == "Invalid object name 'dbo.pnp_operation'." ? "Could not find table 'pnp_operation'. Please make sure database is up to date." : e.Message;
				return Json(new
				{
					errorMessage
				});
			}
		}

		/// <summary>
		/// Receives one chunk of a driver upload. The store returns a triple, mapped as Item1 →
		/// Token, Item2 → Failure and Item3 → Success, so the tuple order differs from the response
		/// order.
		/// </summary>
		[HttpPost("~/2.0/pnp/upload-driver-part")]
		public async Task<DspResult> UploadDriverPart(string user)
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			var node = Request.GetBodyAsJson();
			var vm = node.As<BigFileUploadViewModel>();
			var result = this.Watchdoc.DriverStore.ReceiveDriverPart(vm, user);

			return Json(new
			{
				Token = result.Item1,
				Success = result.Item3,
				Failure = result.Item2
			});
		}

		/// <summary>
		/// Receives one chunk of an update package; here Item1 is Failure and Item2 is Success.
		/// OperationId is a new Guid on each call, not one from the store.
		/// </summary>
		[HttpPost("~/2.0/pnp/upload-watchdoc-update-package-part-master-command")]
		public async Task<DspResult> UploadWatchdocUpdatePackagePartMasterCommand(string user)
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			var node = Request.GetBodyAsJson();
			var vm = node.As<BigFileUploadViewModel>();
			var result = this.Watchdoc.UpdateStore.ReceivePackagePart(vm, user);

			return Json(new
			{
				OperationId = Guid.NewGuid(),
				Success = result.Item2,
				Failure = result.Item1
			});
		}

		/// <summary>
		/// Starts an update upload from the UpdateViewModel in the body and answers with a new Guid
		/// that nothing else in this method uses.
		/// </summary>
		[HttpPost("~/2.0/pnp/upload-watchdoc-update-ini-master-command")]
		public async Task<DspResult> UploadWatchdocUpdateIniMasterCommand(string user)
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			var node = Request.GetBodyAsJson();
			var vm = node.As<UpdateViewModel>();
			this.Watchdoc.UpdateStore.InitUpload(vm, user);

			return Json(new
			{
				OperationId = Guid.NewGuid(),
			});
		}




		/// <summary>
		/// Returns the updates the update store knows, after the role check.
		/// </summary>
		[HttpGet("~/2.0/pnp/get-watchdoc-updates")]
		public async Task<DspResult> GetWatchdocUpdates()
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			var updates = this.Watchdoc.UpdateStore.GetUpdates(); 
			return Json(updates);
		}


		/// <summary>
		/// Spreads an update package to the chosen servers. SelectedServers is parsed like the
		/// scan's Servers array, and SelectedUpdate names the package. The operation record and its
		/// first message are created before the master command, so the command can log to it; only
		/// the operation id is returned.
		/// </summary>
		[HttpPost("~/2.0/pnp/propagate-update")]
		public async Task<DspResult> PropagateUpdate(string user)
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			var json = Request.GetBodyAsJson().AsObject();

			var servers = json.GetArray("SelectedServers");

			if (servers == null || servers.Count == 0)
			{
				// An absent or empty SelectedServers array throws before any operation is created.
				throw new InvalidOperationException("Cannot propagate update. Property SelectedServers is missing.");
			}

			var serverDescriptions = servers.Select(s =>
			{
				var descriptionJson = (JsonObject)s;
				return new ServerDescription
				{
					Id = descriptionJson.Get<string>("Id"),
					GeoSite = descriptionJson.Get<string>("GeoSite"),
					Uri = descriptionJson.Get<string>("RestApiURL"),
					Name = descriptionJson.Get<string>("Name"),
					DnsAlias = descriptionJson.Get<string>("Fqdn"),
				};

			}).ToArray();

			var updatePackage = json.Get<string>("SelectedUpdate");

			var operationId = Guid.NewGuid();
			// The creator and server fields follow the same rules as the scan: "user;" or "PnP;",
			// and one server's Id or an "N agents" count in both server fields.
			await this.Watchdoc.WmpsOperationService.CreateOperationAsync(operationId, OperationKind.Update.Propagate, this.Cancellation, (user ?? "PnP") + ";",
				serverId: serverDescriptions.Length == 1 ? serverDescriptions[0].Id : $"{serverDescriptions.Length} agents"
		 , serverFqdn: serverDescriptions.Length == 1 ? serverDescriptions[0].Id : $"{serverDescriptions.Length} agents"
		 , firstMessage: $"Starting package update '{updatePackage}' propagation on {serverDescriptions.Length} agent{(serverDescriptions.Length > 1 ? "s" : string.Empty)}...");

			await this.Watchdoc.UpdateStore.PropagateUpdateMasterCommand(operationId, serverDescriptions, updatePackage, user, this.Cancellation);

			return Json(new
			{
				operationId
			});
		}

		/// <summary>
		/// Same parsing and operation setup as PropagateUpdate, but with
		/// OperationKind.Update.Apply, an "Applying update" first message and the apply master
		/// command.
		/// </summary>
		[HttpPost("~/2.0/pnp/apply-update")]
		public async Task<DspResult> ApplyUpdate(string user)
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			var json = Request.GetBodyAsJson().AsObject();

			var servers = json.GetArray("SelectedServers");

			if (servers == null || servers.Count == 0)
			{
				throw new InvalidOperationException("Cannot propagate update. Property SelectedServers is missing.");
			}

			var serverDescriptions = servers.Select(s =>
			{
				var descriptionJson = (JsonObject)s;
				return new ServerDescription
				{
					Id = descriptionJson.Get<string>("Id"),
					GeoSite = descriptionJson.Get<string>("GeoSite"),
					Uri = descriptionJson.Get<string>("RestApiURL"),
					Name = descriptionJson.Get<string>("Name"),
					DnsAlias = descriptionJson.Get<string>("Fqdn"),
				};

			}).ToArray();

			var updatePackage = json.Get<string>("SelectedUpdate");

			var operationId = Guid.NewGuid();
			await this.Watchdoc.WmpsOperationService.CreateOperationAsync(operationId, OperationKind.Update.Apply, this.Cancellation, (user ?? "PnP") + ";",
				serverId: serverDescriptions.Length == 1 ? serverDescriptions[0].Id : $"{serverDescriptions.Length} agents"
		 , serverFqdn: serverDescriptions.Length == 1 ? serverDescriptions[0].Id : $"{serverDescriptions.Length} agents"
		 , firstMessage: $"Applying update '{updatePackage}' on {serverDescriptions.Length} agent{(serverDescriptions.Length > 1 ? "s" : string.Empty)}...");

			await this.Watchdoc.UpdateStore.ApplyUpdateMasterCommand(operationId, serverDescriptions, updatePackage, user, this.Cancellation);

			return Json(new
			{
				operationId
			});
		}

		/// <summary>
		/// Runs on a target server: asks the master for the given update, passing the package and
		/// ini hashes and a fixed true flag to the update store.
		/// </summary>
		[HttpGet("~/2.0/pnp/propagate-update-command")]
		public async Task<DspResult> AskMasterForUpdate(string operationId, string updateId, string packageHash, string iniHash, string user)
		{
			await this.Watchdoc.UpdateStore.GetUpdateFromMaster(operationId, updateId, packageHash, iniHash, true, user, this.Cancellation);
			return DspResult.Success;
		}

		/// <summary>
		/// Runs on a target server: the update store checks and applies the given update locally,
		/// with the same hashes and fixed true flag.
		/// </summary>
		[HttpGet("~/2.0/pnp/apply-update-command")]
		public async Task<DspResult> ApplyUpdateLocally(string operationId, string updateId, string packageHash, string iniHash, string user)
		{
			await this.Watchdoc.UpdateStore.CheckApplyUpdateLocally(operationId, updateId, packageHash, iniHash, true, user, this.Cancellation);
			return DspResult.Success;
		}


		/// <summary>
		/// Returns the ini file model for an update within an operation.
		/// </summary>
		[HttpGet("~/2.0/pnp/get-update-ini")]
		public async Task<DspResult> GetUpdateIni(string operationId, string updateId, string user)
		{
			var fileVm = await this.Watchdoc.UpdateStore.GetIni(operationId, updateId, user, this.Cancellation);
			return Json(fileVm);
		}

		/// <summary>
		/// Serves the update package in parts: offset and maxSize select the slice, so a caller
		/// downloads the whole package over several calls.
		/// </summary>
		[HttpGet("~/2.0/pnp/get-update-package")]
		public async Task<DspResult> GetUpdatePackage(string operationid, string updateId, int offset, int maxSize, string user)
		{
			var vm = await this.Watchdoc.UpdateStore.GetPackagePart(operationid, updateId, offset, maxSize, user, this.Cancellation);
			return Json(vm);
		}

		[HttpPost("~/2.0/pnp/get-cat-infos")]
		public async Task<DspResult> GetCatInfos(string user, string contentType)
		{
			throw new NotImplementedException("Obsoleted by WHQL Checks");
		}

		#region Driver Store synchro

		/// <summary>
		/// The package id comes from the body's "packageId" field; null is passed as the first
		/// argument to the store.
		/// </summary>
		[HttpPost("~/2.0/pnp/get-package-infos")]
		public async Task<DspResult> GetPackageInfos(string user, string contentType, bool withCat)
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			var node = (JsonObject)Request.GetBodyAsJson();
			var packageId = node.Get<string>("packageId");
			var infos = await this.Watchdoc.DriverStore.GetPackageInfos(null, packageId, contentType, user, this.Cancellation);
			return Json(infos);
		}

		/// <summary>
		/// Replaces model config on this server with the body, read as a dictionary of
		/// ModelInfosLookup keyed by string. A body that cannot be read gives Success false with a
		/// reason; otherwise a null reason from the store means success.
		/// </summary>
		[HttpPost("~/2.0/pnp/driverstore-override-model-config")]
		public async Task<DspResult> OverrideModelConfig(Guid operationId)
		{
			var node = (JsonObject)Request.GetBodyAsJson();
			var modelConfig = node.As<Dictionary<string, ModelInfosLookup>>();
			if (modelConfig == null)
			{
				return Json(new { Success = false, Reason = $"Service driverstore-override-model-config ModelConfig not found in body." });
			}

			var reason = await this.Watchdoc.DriverStore.OverrideConfigOnThisServer(modelConfig, this.Cancellation);

			return Json(new
			{
				Success = reason == null,
				Reason = reason
			});
		}

		/// <summary>
		/// The body is a DriverViewModel; only the reason from the store's pair is used, and a null
		/// reason is reported as success.
		/// </summary>
		[HttpPost("~/2.0/pnp/driverstore-add-driver-on-this-server")]
		public async Task<DspResult> AddDriverOnThisServer(Guid operationId)
		{
			var node = Request.GetBodyAsJson();
			var driver = node.As<DriverViewModel>();
			var (_, reason) = await this.Watchdoc.DriverStore.AddDriverOnThisServer(driver, this.Cancellation);

			return Json(new
			{
				Success = reason == null,
				Reason = reason
			});
		}

		/// <summary>
		/// The driver id comes from the query string and the new driver data from the body; the
		/// store returns the operation id.
		/// </summary>
		[HttpPost("~/2.0/pnp/driverstore-update-driver-master-command")]
		public async Task<DspResult> UpdateDriverMasterCommand(string driverId, string user)
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			var node = Request.GetBodyAsJson();
			var driver = node.As<DriverViewModel>();
			var operationId = await this.Watchdoc.DriverStore.UpdateDriverMasterCommand(driverId, driver, user, this.Cancellation);

			return Json(new
			{
				operationId
			});
		}

		/// <summary>
		/// The "on this server" driver endpoints share one reply shape: Success is true exactly
		/// when the store returns no reason.
		/// </summary>
		[HttpPost("~/2.0/pnp/driverstore-update-driver-cat-on-this-server")]
		public async Task<DspResult> UpdateDriverCatOnThisServer(string driverId, Guid operationId)
		{
			var node = Request.GetBodyAsJson();
			var driver = node.As<DriverViewModel>();
			var reason = await this.Watchdoc.DriverStore.UpdateDriverCatOnThisServer(driverId, driver, this.Cancellation);

			return Json(new
			{
				Success = reason == null,
				Reason = reason
			});
		}

		[HttpPost("~/2.0/pnp/driverstore-update-driver-on-this-server")]
		public async Task<DspResult> UpdateDriverOnThisServer(string driverId, Guid operationId)
		{
			var node = Request.GetBodyAsJson();
			var driver = node.As<DriverViewModel>();
			var reason = await this.Watchdoc.DriverStore.UpdateDriverOnThisServer(driverId, driver, this.Cancellation);

			return Json(new
			{
				Success = reason == null,
				Reason = reason
			});
		}

		/// <summary>
		/// Starts deletion of a driver on the servers through a master command, after the role
		/// check, and returns the operation id.
		/// </summary>
		[HttpPost("~/2.0/pnp/driverstore-delete-driver-master-command")]
		public async Task<DspResult> DeleteDriverMasterCommand(string user, string driverId)
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			var operationId = await this.Watchdoc.DriverStore.DeleteDriverMasterCommand(driverId, user, this.Cancellation);
			return Json(new
			{
				operationId
			});
		}

		/// <summary>
		/// The driver id is read from the body's "driverId" field, not the query, and only the
		/// third item of the store's result is used as the reason.
		/// </summary>
		[HttpPost("~/2.0/pnp/driverstore-delete-driver-on-this-server")]
		public DspResult RemoveDriverOnThisServer(Guid operationId)
		{
			var node = Request.GetBodyAsJson();
			var driverId = (node as JsonObject).Get<string>("driverId");
			var reason = this.Watchdoc.DriverStore.RemoveDriverOnThisServer(driverId).Item3;

			return Json(new
			{
				Success = reason == null,
				Reason = reason
			});
		}

		/// <summary>
		/// Unlike the driver master commands, the printer model master commands skip the role
		/// check; the fixed true flag is passed to the store.
		/// </summary>
		[HttpPost("~/2.0/pnp/driverstore-add-printer-model-master-command")]
		public async Task<DspResult> AddPrinterModelMasterCommand(string user)
		{
			var node = Request.GetBodyAsJson();
			var vm = node.As<ModelConfig>();
			var id = await this.Watchdoc.DriverStore.AddPrinterModelMasterCommand(vm, user, true, this.Cancellation);
			return Json(new
			{
				operationId = id
			});
		}

		/// <summary>
		/// Adds the model locally; the fixed true flag and a null argument are passed to the store
		/// as they stand.
		/// </summary>
		[HttpPost("~/2.0/pnp/driverstore-add-printer-model-on-this-server")]
		public async Task<DspResult> AddPrinterModelOnThisServer(string user)
		{
			var node = Request.GetBodyAsJson();
			var vm = node.As<ModelConfig>();
			var reason = await this.Watchdoc.DriverStore.AddPrinterModelOnThisServer(vm, true, null, this.Cancellation);

			return Json(new
			{
				Success = reason == null,
				Reason = reason
			});
		}


		/// <summary>
		/// Updates the printer model with the query id using the body's ModelConfig; no role check,
		/// and the store returns the operation id.
		/// </summary>
		[HttpPost("~/2.0/pnp/driverstore-update-printer-model-master-command")]
		public async Task<DspResult> UpdatePrinterModelMasterCommand(string id, string user)
		{
			var node = Request.GetBodyAsJson();
			var vm = node.As<ModelConfig>();
			var operationId = await this.Watchdoc.DriverStore.UpdatePrinterModelMasterCommand(id, vm, user, this.Cancellation);
			return Json(new
			{
				operationId
			});
		}

		/// <summary>
		/// Local counterpart of the update master command; a null third argument is passed to the
		/// store.
		/// </summary>
		[HttpPost("~/2.0/pnp/driverstore-update-printer-model-on-this-server")]
		public async Task<DspResult> UpdatePrinterModelOnThisServer(string id, string user)
		{
			var node = Request.GetBodyAsJson();
			var vm = node.As<ModelConfig>();
			var reason = await this.Watchdoc.DriverStore.UpdatePrinterModelOnThisServer(id, vm, null, this.Cancellation);

			return Json(new
			{
				Success = reason == null,
				Reason = reason
			});
		}


		/// <summary>
		/// Starts deletion of a printer model through a master command, without a role check.
		/// </summary>
		[HttpPost("~/2.0/pnp/driverstore-delete-printer-model-master-command")]
		public async Task<DspResult> DeletePrinterModelMasterCommand(string printerModelId, string user)
		{
			var operationId = await this.Watchdoc.DriverStore.DeletePrinterModelMasterCommand(printerModelId, user, this.Cancellation);
			return Json(new
			{
				operationId
			});
		}

		/// <summary>
		/// Deletes the printer model locally and reports Success as the absence of a reason.
		/// </summary>
		[HttpPost("~/2.0/pnp/driverstore-delete-printer-model-on-this-server")]
		public async Task<DspResult> DeletePrinterModelOnThisServer(string printerModelId, string user)
		{
			var reason = await this.Watchdoc.DriverStore.DeletePrinterModelOnThisServer(printerModelId, null, this.Cancellation);

			return Json(new
			{
				Success = reason == null,
				Reason = reason
			});
		}


		/// <summary>
		/// Lists Universal Print queues for the root geosite "/" with ancestors and descendants.
		/// IsWin32 is true unless the tags contain "!WIN32". The driver resource follows
		/// DriverPackage ("driver_64" → Driver64, "driver_32" → Driver32) and the config follows
		/// ConfigMode ("config_dat" → ConfigDat, "config_xml" → ConfigXml); any other value leaves
		/// those fields unset.
		/// </summary>
		[HttpGet("~/2.0/pnp/universal-queues")]
		public DspResult GetUniversalQueues()
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			var vms = new List<QueueVM>();

			var queues = this.Watchdoc.GetQueuesByGeoSite("/", GeoSiteFilterMode.SelfAndAncestorsAndDescendants);
			foreach (var queue in queues)
			{
				if(queue.Type == HAL.QueueType.UniversalPrint)
				{ 
					var vm = new QueueVM()
					{
						Id = queue.Id,
						IsWin32 = !queue.Tags.Contains("!WIN32"),
						Name = queue.Name,
						QueueType = queue.Type
					};

					if (queue.TryGetDriverStoreProperties(out var prop, out var deviceResources))
					{
						var driverResource = prop.DriverPackage == "driver_64" ? deviceResources.Driver64 : prop.DriverPackage == "driver_32" ? deviceResources.Driver32 : null;
						var configResource = prop.ConfigMode == "config_dat" ? deviceResources.ConfigDat : prop.ConfigMode == "config_xml" ? deviceResources.ConfigXml : null;
						if (driverResource != null)
						{
							vm.DriverId = driverResource.Id;
							vm.DriverName = driverResource.DriverName;
							vm.DriverVersion = driverResource.DriverVersion;
						}
						if (configResource != null)
						{
							vm.ConfigId = configResource.Id;
						}

					}

					vms.Add(vm);
				}
			}
			return Json(vms);
		}

		/// <summary>
		/// Returns the driver store explorer model after the role check.
		/// </summary>
		[HttpGet("~/2.0/pnp/driverstore-explorer")]
		public DspResult GetDriverStoreExplorer()
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			var explorer = this.Watchdoc.DriverStore.GetDriverStoreExplorer();
			return Json(explorer);
		}

		/// <summary>
		/// Returns the driver store configuration after the role check.
		/// </summary>
		[HttpGet("~/2.0/pnp/driverstore-config")]
		public DspResult GetDriverStoreConfig()
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			var config = this.Watchdoc.DriverStore.GetDriverStoreConfig();
			return Json(config);
		}

		/// <summary>
		/// Serves one slice of a driver archive to callers without authentication. Example: a
		/// 10,000-byte archive, offset 8,192 and size 4,096 give min(4,096, 10,000 − 8,192) = 1,808
		/// bytes. A negative or past-the-end offset, a non-positive size, an unknown package or a
		/// short read all give an empty payload.
		/// </summary>
		[AllowAnonymous]
		[HttpGet("~/2.0/pnp/driverstore-dl-package-part")]
		public DspBinaryResult DownloadDriverStorePackagePart(string driverId, int offset, int size, string name)
		{
			#region Compute package content type
			string mediaType;
			if (this.Watchdoc.DriverStore.TryGetArchiveContentTypeByPackageId(driverId, out mediaType))
			{
				// The challenge is a signature over the driver id; when the context has no Server,
				// the '?.' leaves the hash null.
				var hash = this.Watchdoc.Server?.MessageSigner.GetSignature(driverId, HASH_ALGO, KEY_ID);
				Response.Headers.Add("X-PRINTAPI-CHALLENGE", hash);
				Response.Headers.Add("X-PRINTAPI-KEYID", KEY_ID);
				Response.Headers.Add("X-PRINTAPI-HASHALGO", HASH_ALGO);
			#endregion
				using (var stream = this.Watchdoc.DriverStore.GetArchiveFileByPackageId(driverId))
				{
					// 'checked' raises OverflowException for an archive longer than int.MaxValue
					// bytes instead of wrapping to a negative length.
					var fileLength = checked((int)stream.Length);
					if (offset < 0 || offset >= fileLength)
						return new DspBinaryResult(Array.Empty<byte>(), mediaType);

					var reelSize = Math.Min(size, fileLength - offset);

					if (reelSize <= 0)
						return new DspBinaryResult(Array.Empty<byte>(), mediaType);

					var file = new byte[reelSize];
					stream.Position = offset;
					// A single Read call fills the buffer; when it returns fewer bytes than asked,
					// the reply is empty rather than partial.
					var readLength = stream.Read(file, 0, reelSize);
					if (readLength != file.Length)
					{
						return new DspBinaryResult(Array.Empty<byte>(), mediaType);
					}

					return new DspBinaryResult(file, mediaType);
				}
			}
			else
			{
				// Unknown package: an empty payload with the media type the failed lookup left in
				// its out parameter.
				return new DspBinaryResult(Array.Empty<byte>(), mediaType);
			}
		}
		/// <summary>
		/// Same lookup and signature headers as the part download, but the whole archive is read
		/// into a single buffer.
		/// </summary>
		[AllowAnonymous]
		[HttpGet("~/2.0/pnp/driverstore-dl-package")]
		public DspBinaryResult DownloadDriverStorePackage(string driverId, string name)
		{
			#region Compute package content type
			string mediaType;
			if (this.Watchdoc.DriverStore.TryGetArchiveContentTypeByPackageId(driverId, out mediaType))
			{
				var hash = this.Watchdoc.Server?.MessageSigner.GetSignature(driverId, HASH_ALGO, KEY_ID);
				Response.Headers.Add("X-PRINTAPI-CHALLENGE", hash);
				Response.Headers.Add("X-PRINTAPI-KEYID", KEY_ID);
				Response.Headers.Add("X-PRINTAPI-HASHALGO", HASH_ALGO);
				#endregion
				using (var stream = this.Watchdoc.DriverStore.GetArchiveFileByPackageId(driverId))
				{
					var fileLength = checked((int)stream.Length);
					var file = new byte[fileLength];
					var readLength = stream.Read(file, 0, fileLength);
					if (readLength != file.Length)
					{
						return new DspBinaryResult(Array.Empty<byte>(), mediaType);
					}

					return new DspBinaryResult(file, mediaType);
				}
			}
			else
			{
				return new DspBinaryResult(Array.Empty<byte>(), mediaType);
			}
		}
		/// <summary>
		/// Serves a driver's catalog file when generateNew is false and a catalog content type is
		/// known, with the same signature over the driver id; the other two branches throw.
		/// </summary>
		[AllowAnonymous]
		[HttpGet("~/2.0/pnp/driverstore-dl-cat")]
		public async Task<DspBinaryResult> DownloadDriverStoreCat(string driverId, bool generateNew, string user)
		{
			#region Compute cat content type
			string mediaType;
			if (!generateNew && this.Watchdoc.DriverStore.TryGetCatalogContentTypeByPackageId(driverId, out mediaType))
			{
				var hash = this.Watchdoc.Server?.MessageSigner.GetSignature(driverId, HASH_ALGO, KEY_ID);
				Response.Headers.Add("X-PRINTAPI-CHALLENGE", hash);
				Response.Headers.Add("X-PRINTAPI-KEYID", KEY_ID);
				Response.Headers.Add("X-PRINTAPI-HASHALGO", HASH_ALGO);

				using (var stream = this.Watchdoc.DriverStore.GetCatalogFileByPackageId(driverId))
				{
					var fileLength = checked((int)stream.Length);
					var file = new byte[fileLength];
					var readLength = stream.Read(file, 0, fileLength);
					if (readLength != file.Length)
					{
						return new DspBinaryResult(Array.Empty<byte>(), mediaType);
					}

					return new DspBinaryResult(file, mediaType);
				}
			}
			else if (this.Watchdoc.DriverStore.TryGetArchiveContentTypeByPackageId(driverId, out mediaType))
			#endregion
			{
				throw new NotImplementedException("Generer un cat dans ce cas");
			}
			else
			{
				throw new InvalidOperationException();
			}
		}
		/// <summary>
		/// Serves the driver backup; the signed value is "Driver:" plus the id, so this challenge
		/// differs from the archive download's challenge for the same driver.
		/// </summary>
		[AllowAnonymous]
		[HttpGet("~/2.0/pnp/driverstore-dl-backup")]
		public DspBinaryResult DownloadDriverStoreBackup(string driverId, string name)
		{
			#region Compute package content type
			string mediaType;
			if (this.Watchdoc.DriverStore.TryGetArchiveContentTypeByPackageId(driverId, out mediaType))
			{
				var hash = this.Watchdoc.Server?.MessageSigner.GetSignature("Driver:" + driverId, HASH_ALGO, KEY_ID);
				Response.Headers.Add("X-PRINTAPI-CHALLENGE", hash);
				Response.Headers.Add("X-PRINTAPI-KEYID", KEY_ID);
				Response.Headers.Add("X-PRINTAPI-HASHALGO", HASH_ALGO);

				using (var stream = this.Watchdoc.DriverStore.GetBackupByPackageId(driverId))
				{
					var fileLength = checked((int)stream.Length);
					var file = new byte[fileLength];
					var readLength = stream.Read(file, 0, fileLength);
					if (readLength != file.Length)
					{
						return new DspBinaryResult(Array.Empty<byte>(), mediaType);
					}

					return new DspBinaryResult(file, mediaType);
				}
			}
			else
			{
				return new DspBinaryResult(Array.Empty<byte>(), mediaType);
			}
			#endregion
		}
		/// <summary>
		/// Serves a model config file chosen by configId and type; the signature covers
		/// "DriverConfig:" plus the config id.
		/// </summary>
		[AllowAnonymous]
		[HttpGet("~/2.0/pnp/driverstore-dl-config")]
		public DspBinaryResult DownloadDriverStoreConfig(string configId, string name, string type)
		{
			#region Compute package content type
			string mediaType;
			if (this.Watchdoc.DriverStore.TryGetModelContentType(configId, type, out mediaType))
			{
				var hash = this.Watchdoc.Server?.MessageSigner.GetSignature(string.Concat("DriverConfig:", configId), HASH_ALGO, KEY_ID);
				Response.Headers.Add("X-PRINTAPI-CHALLENGE", hash);
				Response.Headers.Add("X-PRINTAPI-KEYID", KEY_ID);
				Response.Headers.Add("X-PRINTAPI-HASHALGO", HASH_ALGO);

				using (var stream = this.Watchdoc.DriverStore.GetModelFile(configId, type))
				{
					var fileLength = checked((int)stream.Length);
					var file = new byte[fileLength];
					var readLength = stream.Read(file, 0, fileLength);
					if (readLength != file.Length)
					{
						return new DspBinaryResult(Array.Empty<byte>(), mediaType);
					}

					return new DspBinaryResult(file, mediaType);
				}
			}
			else
			{
				return new DspBinaryResult(Array.Empty<byte>(), mediaType);
			}
			#endregion
		}

		/// <summary>
		/// Reads the dat file of a printer on this server and returns it as binary.
		/// </summary>
		[HttpGet("~/2.0/pnp/getdatfilefromprinter-on-this-server")]
		public async Task<DspResult> GetDatFileFromPrinterOnThisServer(string printerName)
		{
			var datfile = await this.Watchdoc.QueueInstallerService.GetDatFileFromLocalPrinter(printerName, this.Cancellation);
			return new DspBinaryResult(datfile);
		}

		/// <summary>
		/// Resolves the queue to its server id and name, then fetches that printer's dat file; an
		/// unknown queue id throws.
		/// </summary>
		[HttpGet("~/2.0/pnp/getdatfile")]
		public async Task<DspResult> GetDatFile(string queueId)
		{
			var queue = this.Watchdoc.GetQueue(queueId);
			if (queue == null)
				throw new InvalidOperationException($"Queue '{queueId}' not found.");

			var datfile = await this.Watchdoc.QueueInstallerService.GetDatFileFromPrinter(queue.ServerId, queue.Name, this.Cancellation);
			return new DspBinaryResult(datfile);
		}

		/// <summary>
		/// Same mailbox hand-off as indirect-printer-vm: the body becomes the ready result of the
		/// operation.
		/// </summary>
		[HttpPost("~/2.0/pnp/indirect-printer-config-dat")]
		public async Task<DspResult> PushDatFile(string operationId, string serverId)
		{
			await this.Watchdoc.MailBoxService.PushResultReady(operationId, serverId, (JsonObject)Request.GetBodyAsJson(), this.Cancellation);
			return DspResult.Success;
		}

		/// <summary>
		/// Also the same mailbox hand-off, under the printer template route.
		/// </summary>
		[HttpPost("~/2.0/pnp/indirect-printer-template")]
		public async Task<DspResult> PushPrinterTemplate(string operationId, string serverId)
		{
			await this.Watchdoc.MailBoxService.PushResultReady(operationId, serverId, (JsonObject)Request.GetBodyAsJson(), this.Cancellation);
			return DspResult.Success;
		}


		/// <summary>
		/// Returns the configs available for a driver, after the role check.
		/// </summary>
		[HttpGet("~/2.0/pnp/driverstore-configs-for-driver")]
		public DspResult DriverStoreGetConfigsForDriver(string driverId)
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			var configs = this.Watchdoc.DriverStore.GetAvailableConfigs(driverId);
			return Json(configs);
		}
		#endregion
		#region QueueInstaller

		/// <summary>
		/// Reports the network scan service's current status, wrapped in a "status" field.
		/// </summary>
		[HttpPost("~/2.0/pnp/scanstatus")]
		public DspResult ScanStatus()
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			return Json(new
			{
				status = this.Watchdoc.NetworkScanService.GetCurrentScanStatus()
			});
		}

		/// <summary>
		/// Reads the naming counter stored for a printer name.
		/// </summary>
		[HttpGet("~/2.0/pnp/get-counter")]
		public async Task<DspResult> GetCounter(string printerName)
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			var counter = this.Watchdoc.QueueNameCounter.ReadCounter(printerName);
			return Json(counter);
		}

		/// <summary>
		/// Overwrites the naming counter for a printer name with the given value.
		/// </summary>
		[HttpPost("~/2.0/pnp/set-counter")]
		public async Task<DspResult> SetCounter(string printerName, int counter)
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			this.Watchdoc.QueueNameCounter.SetCounter(printerName, counter);
			return Success();
		}

		[HttpPost("~/2.0/pnp/createprinters")]
		public async Task<DspResult> CreatePrintersFromModel()
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}
			throw new NotImplementedException();
		}

		/// <summary>
		/// Hands creation to the installer service without waiting and echoes the query's
		/// operationId, not any id inside the body.
		/// </summary>
		[HttpPost("~/2.0/pnp/createprinter-on-this-server")]
		public DspResult CreatePrinterOnThisServerFromDat(Guid operationId)
		{
			var node = Request.GetBodyAsJson();
			var createQueueParams = node.As<CreateQueueParams>();
			this.Watchdoc.QueueInstallerService.FireAndForgetCreateQueueOnThisServer(createQueueParams);
			return Json(new
			{
				operationId
			});
		}

		/// <summary>
		/// Same fire-and-forget pattern for a light modification of a queue on this server.
		/// </summary>
		[HttpPost("~/2.0/pnp/light-modify-printer-on-this-server")]
		public DspResult ModifyQueueLightOnThisServer(Guid operationId)
		{
			var node = Request.GetBodyAsJson();
			var createQueueParams = node.As<CreateQueueParams>();
			this.Watchdoc.QueueInstallerService.FireAndForgetModifyQueueLightOnThisServer(createQueueParams);
			return Json(new
			{
				operationId
			});
		}

		/// <summary>
		/// The operation id and queue id both come from the body; the reply echoes that operation
		/// id before deletion finishes.
		/// </summary>
		[HttpPost("~/2.0/pnp/deleteprinter-on-this-server")]
		public async Task<DspResult> DeletePrinterOnThisServer(string user)
		{
			var node = Request.GetBodyAsJson();
			var vm = node.As<DeleteQueueParams>();
			this.Watchdoc.QueueInstallerService.FireAndForgetDeleteQueueOnThisServer(vm.OperationId, user, vm.Id);
			return Json(new
			{
				operationId = vm.OperationId
			});
		}

		/// <summary>
		/// Serializes the geosites the queue installer service returns; no role check.
		/// </summary>
		[HttpGet("~/2.0/pnp/geosites")]
		public DspResult GetGeoSites()
		{
			return Json(this.Watchdoc.QueueInstallerService.GetGeoSites());
		}

		/// <summary>
		/// Returns the brands known to the driver store.
		/// </summary>
		[HttpGet("~/2.0/pnp/brands")]
		public DspResult GetBrands()
		{
			var brands = this.Watchdoc.DriverStore.GetBrands();
			return Json(brands);
		}

		/// <summary>
		/// Returns the driver store models of one brand as JSON.
		/// </summary>
		[HttpGet("~/2.0/pnp/driverstoremodels")]
		public DspResult GetDriverStoreModels(string brand)
		{
			return Json(this.Watchdoc.DriverStore.GetModelsJson(brand));
		}


		/// <summary>
		/// Returns the configs for a brand and model pair.
		/// </summary>
		[HttpGet("~/2.0/pnp/driverstoreconfigs")]
		public DspResult GetDriverStoreConfigs(string brand, string model)
		{
			return Json(this.Watchdoc.DriverStore.GetConfigsJson(brand, model));
		}

		/// <summary>
		/// Checks an FQDN and returns its validity together with the best matching geosite.
		/// </summary>
		[HttpGet("~/2.0/pnp/fqdnvalidityandbestgeosite")]
		public async Task<DspResult> GetFqdnValidityAndBestGeosite(string fqdn)
		{
			var validity = await this.Watchdoc.WmpsNetworkService.GetFqdnValidityAndBestGeosite(fqdn, this.Cancellation);
			return Json(validity);
		}

		/// <summary>
		/// Looks up a queue by id; an unknown id gives {ok: false}, and otherwise the queue fields
		/// are copied into PrinterInfos, with GeoSite taken from GeoSiteId.
		/// </summary>
		[HttpGet("~/2.0/pnp/getprinter")]
		public async Task<DspResult> GetPrinter(string wdQueueId, string serverId)
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}
			var printer = this.Watchdoc.GetQueue(wdQueueId);
			if (printer == null)
				return Json(new { ok = false });
			var value =
				new
				{
					ok = true,
					printer = new PrinterInfos
					{
						Id = printer.Id,
						ServerId = printer.ServerId,
						Name = printer.Name,
						IpAddress = printer.IpAddress,
						Brand = printer.Brand,
						Model = printer.Model,
						Driver = printer.Driver,
						Status = printer.Status,
						Location = printer.Location,
						GeoSite = printer.GeoSiteId,
						Description = printer.Description
					}
				};
			return Json(value);
		}


		/// <summary>
		/// Starts deletion of the queue given in the body through a master command; the user
		/// defaults to "PnP".
		/// </summary>
		[HttpPost("~/2.0/pnp/deleteprinter")]
		public async Task<DspResult> DeletePrinter(string user)
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			var node = Request.GetBodyAsJson();
			var vm = node.As<DeleteQueueParams>();

			var operationId = await this.Watchdoc.QueueInstallerService.DeleteQueueMasterCommand(vm.Id, vm.ServerId, user ?? "PnP", this.Cancellation);

			return Json(new
			{
				operationId
			});
		}


		/// <summary>
		/// The body is a list of server ids; the allServers flag from the query string goes to the
		/// store together with that list.
		/// </summary>
		[HttpPost("~/2.0/pnp/driverstore-maintenance")]
		public async Task<DspResult> DriverStoreMaintenance(bool allServers, string user)
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			var json = Request.GetBodyAsJson();
			var servers = json.As<List<string>>();

			var operationId = await this.Watchdoc.DriverStore.ExecuteMaintenanceMasterCommand(allServers, servers, user, this.Cancellation);

			return Json(new
			{
				operationId
			});
		}

		/// <summary>
		/// Starts a synchronisation check over the body's server ids, or over all servers per the
		/// flag, and returns the operation id.
		/// </summary>
		[HttpPost("~/2.0/pnp/driverstore-check-synchro")]
		public async Task<DspResult> DriverStoreCheckSynchro(bool allServers, string user)
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			var json = Request.GetBodyAsJson();
			var servers = json.As<List<string>>();

			var operationId = await this.Watchdoc.DriverStore.CheckDriverStoreSynchroMasterCommand(allServers, servers, user, this.Cancellation);

			return Json(new
			{
				operationId
			});
		}

		/// <summary>
		/// Compares the driver cache and model lookup sent by the caller against this server's
		/// store and returns IsSync's verdict and reason.
		/// </summary>
		[HttpPost("~/2.0/pnp/driverstore-check-synchro-on-this-server")]
		public async Task<DspResult> DriverStoreCheckSynchroOnThisServer()
		{
			var node = (JsonObject)Request.GetBodyAsJson();

			var driverCache = node.Get<List<DriverCategory>>("Cache");
			var allConfigCache = node.Get<Dictionary<string, ModelInfosLookup>>("ModelInfosLookup");
			(bool success, var reason) = this.Watchdoc.DriverStore.IsSync(driverCache, allConfigCache);
			return Json(new
			{
				Success = success,
				Reason = reason
			});
		}

		/// <summary>
		/// Starts synchronisation of the listed servers, or of all servers, as a master command.
		/// </summary>
		[HttpPost("~/2.0/pnp/driverstore-synchronize-all-servers")]
		public async Task<DspResult> SynchronizeAllServersIfNecessary(bool allServers, string user)
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			var json = Request.GetBodyAsJson();
			var servers = json.As<List<string>>();

			var operationId = await this.Watchdoc.DriverStore.SynchronizeServersMasterCommand(allServers, servers, user, this.Cancellation);

			return Json(new
			{
				operationId
			});
		}

		/// <summary>
		/// Synchronizes this server against the master's caches and the master description in the
		/// body; the reply says whether a synchro was needed and gives the id of any synchro
		/// operation started.
		/// </summary>
		[HttpPost("~/2.0/pnp/driverstore-synchronize-server")]
		public async Task<DspResult> DriverStoreSynchronizeServer(Guid operationId, string user)
		{
			var node = (JsonObject)Request.GetBodyAsJson();
			var driverCache = node.Get<List<DriverCategory>>("Cache");
			var allConfigCache = node.Get<Dictionary<string, ModelInfosLookup>>("ModelInfosLookup");
			var master = node.Get<ServerDescription>("Master");

			(bool success, bool needsSynch, var synchroOpId, string reason) = await this.Watchdoc.DriverStore.Synchronize(driverCache, operationId, allConfigCache, master, user, this.Cancellation);

			return Json(new
			{
				Success = success,
				Reason = reason,
				NeedsSynchro = needsSynch,
				OperationId = synchroOpId
			});
		}

		/// <summary>
		/// Called with a server's caches; starts a synchro of that remote server from the master
		/// and returns the new operation id.
		/// </summary>
		[HttpPost("~/2.0/pnp/driverstore-ask-for-synch")]
		public async Task<DspResult> DriverStoreAskForSynchMasterCommand(Guid operationId, string user)
		{
			var node = (JsonObject)Request.GetBodyAsJson();
			var driverCache = node.Get<List<DriverCategory>>("Cache");
			var allConfigCache = node.Get<Dictionary<string, ModelInfosLookup>>("ModelInfosLookup");
			var serverId = node.Get<string>("ServerId");

			var synchroOpId = await this.Watchdoc.DriverStore.SynchronizeRemoteSlaveMasterCommand(serverId, driverCache, operationId, allConfigCache, user, this.Cancellation);

			return Json(new
			{
				OperationId = synchroOpId
			});
		}
		#region MailBox

		/// <summary>
		/// Starts maintenance without waiting and answers Success at once; the outcome is tracked
		/// under operationId.
		/// </summary>
		[HttpPost("~/2.0/pnp/driverstore-maintenance-on-this-server")]
		public DspResult DriverStoreMaintenanceOnThisServer(Guid operationId)
		{
			this.Watchdoc.DriverStore.FireAndForgetMaintenanceOnThisServer(operationId);
			return Success();
		}

		#endregion
		#endregion


		#endregion

		#region Dispatchette

		/// <summary>
		/// Version 1 liveness probe, answered by any server.
		/// </summary>
		[HttpGet("~/1.0/pnp/ping")]
		public DspResult Ping()
		{
			return Success();
		}

		/// <summary>
		/// Version 1 counterpart of ping-master-or-single, with the same redirect behavior.
		/// </summary>
		[HttpGet("~/1.0/pnp/ping-master-or-single")]
		public DspResult PingMasterOrSingle()
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}
			return Success();
		}

		/// <summary>
		/// Appends a log line to an operation. When EndOperation is set, the operation is also
		/// marked Completed: a MessageType of 2 closes it with Error, any other value with
		/// Information. Example: {MessageType: 2, EndOperation: true} writes the line and then
		/// completes the operation as an error.
		/// </summary>
		[HttpPost("~/2.0/pnp/append-log")]
		public async Task<DspResult> AppendLog(Guid operationId)
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			var node = (JsonObject)Request.GetBodyAsJson();
			var message = node.Get<string>("Message");
			var messageType = node.Get<int>("MessageType");
			var source = node.Get<string>("Source");
			var endOperation = node.Get<bool>("EndOperation");
			await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, message, source, messageType, this.Cancellation);

			if (endOperation)
			{
				await this.Watchdoc.WmpsOperationService.UpdateOperationAsync(operationId, (int?)OperationStep.Completed, messageType == 2 ? (int?)Renvolia.Watchdoc.SpoolMonitor.Wmps.MessageType.Error : (int?)Renvolia.Watchdoc.SpoolMonitor.Wmps.MessageType.Information, this.Cancellation);
			}

			return Success();
		}

		/// <summary>
		/// Hands feedback to the handler with its own fifteen-minute token rather than the
		/// request's token, and answers Success once the call returns.
		/// </summary>
		[HttpPost("~/1.0/pnp/operation-feedback")]
		public DspResult OperationFeedback()
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			var node = Request.GetBodyAsJson();
			var feedback = node.As<PowerShellFeedback>();
			this.Watchdoc.WmpsPsFeedbackHandlerService.ReceivePSFeedback(feedback, new CancellationTokenSource(TimeSpan.FromMinutes(15)).Token);

			return Success();
		}

		/// <summary>
		/// Returns only the logs; get-status-logs returns status and logs together.
		/// </summary>
		[Obsolete("Use get-status-and-logs instead.")]
		[HttpGet("~/1.0/pnp/get-logs")]
		public async Task<DspResult> GetLogs(Guid operationId)
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			var logs = await this.Watchdoc.WmpsOperationService.GetLogs(operationId, this.Cancellation);

			return Json(logs);
		}


		/// <summary>
		/// Returns an operation's status and its logs in one reply.
		/// </summary>
		[HttpGet("~/1.0/pnp/get-status-logs")]
		public async Task<DspResult> GetStatusAndLogs(Guid operationId)
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			var res = await this.Watchdoc.WmpsOperationService.GetStatusAndLogs(operationId, this.Cancellation);

			return Json(res);
		}

		/// <summary>
		/// The body must be an array of Guids; an unreadable body gives an empty array and a
		/// warning instead of an error.
		/// </summary>
		[HttpPost("~/1.0/pnp/get-operations-lite")]
		public async Task<DspResult> GetOperationsLite()
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			var node = Request.GetBodyAsJson();
			var ids = node.As<List<Guid>>();
			if (ids == null)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Received request to GetOperationsLite but the body could not be read as an array of guid.");
				}
				return Json(JsonArray.Empty);
			}

			var result = await this.Watchdoc.WmpsOperationService.GetOperationsLite(ids, this.Cancellation);
			return Json(result);
		}

		/// <summary>
		/// Returns the monitor record of one operation.
		/// </summary>
		[HttpGet("~/1.0/pnp/get-monitor-operation")]
		public async Task<DspResult> GetMonitorOperation(Guid operationId)
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}
			var monitorOperation = await this.Watchdoc.WmpsOperationService.GetMonitorOperation(operationId, this.Cancellation);
			return Json(monitorOperation);
		}

		/// <summary>
		/// The three progress endpoints differ only in which progress query of the operation
		/// service they call.
		/// </summary>
		[HttpGet("~/2.0/pnp/get-create-printer-progress")]
		public async Task<DspResult> GetCreatePrinterProgress(Guid operationId)
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}
			var progress = await this.Watchdoc.WmpsOperationService.GetCreatePrinterProgress(operationId, this.Cancellation);
			return Json(progress);
		}

		[HttpGet("~/2.0/pnp/get-create-driver-progress")]
		public async Task<DspResult> GetCreateDriverProgress(Guid operationId)
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}
			var progress = await this.Watchdoc.WmpsOperationService.GetCreateDriverProgress(operationId, this.Cancellation);
			return Json(progress);
		}

		[HttpGet("~/2.0/pnp/get-create-template-progress")]
		public async Task<DspResult> GetCreateTemplateProgress(Guid operationId)
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}
			var progress = await this.Watchdoc.WmpsOperationService.GetCreateTemplateProgress(operationId, this.Cancellation);
			return Json(progress);
		}

		/// <summary>
		/// Returns chart values grouped by the requested abscissa.
		/// </summary>
		[HttpGet("~/1.0/pnp/get-operations-chart-values")]
		public async Task<DspResult> GetOperationsChartValues(Abscissa abscissa)
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			var res = await this.Watchdoc.WmpsOperationService.GetOperationsChartValues(abscissa, this.Cancellation);
			return Json(res);
		}

		/// <summary>
		/// maxListCount caps how many finished operations are returned.
		/// </summary>
		[HttpGet("~/1.0/pnp/get-last-finished-operations")]
		public async Task<DspResult> GetLastFinishedOperations(int maxListCount)
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			var operations = await this.Watchdoc.WmpsOperationService.GetLastFinishedOperations(maxListCount, this.Cancellation);
			return Json(operations);
		}

		/// <summary>
		/// Despite the route name, it returns running or just-finished operations, up to
		/// maxListCount.
		/// </summary>
		[HttpGet("~/1.0/pnp/get-running-operations")]
		public async Task<DspResult> GetRunningOperations(int maxListCount)
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			var operations = await this.Watchdoc.WmpsOperationService.GetRunningOrJustFinishedOperations(maxListCount, this.Cancellation);
			return Json(operations);
		}

		/// <summary>
		/// A null filter is passed on, with a warning, and the user falls back to the authenticated
		/// identity's name.
		/// </summary>
		[HttpPost("~/1.0/pnp/get-filtered-operations")]
		public async Task<DspResult> GetFilteredOperations(string user)
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			var node = Request.GetBodyAsJson();
			var filters = node.As<OperationFilters>();
			if (filters == null && Sioux.IsWarning)
			{
				Sioux.Warning("Received request to get filtered operations but the body could not be read as an OperationFilters object. No filter will be applyed.");
			}

			var operations = await this.Watchdoc.WmpsOperationService.GetFilteredOperations(filters, user ?? User.Identity.Name, this.Cancellation);
			return Json(operations);
		}



		/// <summary>
		/// An unreadable body gives an empty ImportQueuesValidity, so the client still receives a
		/// result object.
		/// </summary>
		[HttpPost("~/1.0/pnp/validate-queues")]
		public async Task<DspResult> ValidateImportQueues()
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			var node = Request.GetBodyAsJson();
			var queues = node.As<List<ExportQueueEntity>>();
			if (queues == null)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("ValidateImportQueues has been called but we could not retrieve body as a list of ExportQueueEntity.");
				}
				return Json(new ImportQueuesValidity());
			}

			var importValidity = await this.Watchdoc.WmpsQueueService.GetImportValidity(queues, this.Cancellation);
			return Json(importValidity);
		}

		/// <summary>
		/// Imports queues. A copy of the uploaded CSV is first saved to CustomSamples, which makes
		/// it appear in get-samples; failing to save only logs a warning. A null validity gives
		/// Guid.Empty with all counts zero; otherwise the master command's result is serialized.
		/// </summary>
		[HttpPost("~/1.0/pnp/import-queues")]
		public async Task<DspResult> ImportQueues(string user)
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			var node = Request.GetBodyAsJson() as JsonObject;
			var importValidity = node.Get<ImportQueuesValidity>("importQueuesValidity");
			var file = node.Get<byte[]>("file");

			var folderCustomPath = System.IO.Path.Combine(PathEnv.MapPath("%data%"), "CustomSamples");
			try
			{
				if (!Directory.Exists(folderCustomPath))
				{
					Directory.CreateDirectory(folderCustomPath);
				}
				// The file name carries the time down to the minute, for example a 14:05 import
				// ends "_14_05.csv", so two imports in the same minute target the same name.
				using (var fs = System.IO.File.OpenWrite(System.IO.Path.Combine(folderCustomPath, "create_queue_" + DateTime.Now.ToString("yy_MM_dd_HH_mm") + ".csv")))
				{
					// A missing "file" field makes Write throw; the catch below only logs it, and
					// the import goes on.
					fs.Write(file, 0, file.Length);
				}
			}
			catch (Exception e)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Could not save csv file in history because of an I/O Exception. Error was: '" + e.Message + "'");
				}
			}

			if (importValidity == null)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("ImportQueues has been called but we could not retrieve body as ImportQueuesValidity.");
				}
				// A named tuple is serialized here, not an anonymous object, so the field names in
				// the JSON depend on how the serializer treats tuples.
				return Json((
					operationId: Guid.Empty,
					result: new CreateOrUpdateResult()
					{
						ToCreate = 0,
						Created = 0,
						ToUpdate = 0,
						Updated = 0
					}
				));
			}

			return Json(this.Watchdoc.WmpsQueueService.CreateOrUpdateQueuesMasterCommand(importValidity, user ?? User.Identity.Name, this.Cancellation));
		}

		/// <summary>
		/// Checks the name of a queue on the given server through the queue service, after the role
		/// check.
		/// </summary>
		[HttpGet("~/1.0/pnp/isqueuenamevalid")]
		public async Task<DspResult> IsQueueNameValid(string name, string serverId)
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			var isValid = await this.Watchdoc.WmpsQueueService.IsQueueNameValid(name, serverId, this.Cancellation);
			return Json(isValid);
		}

		/// <summary>
		/// isServer selects the synchronous server FQDN check; otherwise the printer FQDN check is
		/// awaited.
		/// </summary>
		[HttpGet("~/1.0/pnp/isfqdnvalid")]
		public async Task<DspResult> IsFqdnValid(string fqdn, bool isServer)
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			var isValid = isServer ? this.Watchdoc.WmpsQueueService.IsServerFqdnValid(fqdn, this.Cancellation) : await this.Watchdoc.WmpsQueueService.IsPrintersFqdnValid(fqdn, this.Cancellation);
			return Json(isValid);
		}

		/// <summary>
		/// Either id may identify the printer; both are passed to the queue service.
		/// </summary>
		[HttpGet("~/1.0/pnp/getprinter-details")]
		public async Task<DspResult> GetPrinterDetails(string wmpsQueueId, string wdQueueId)
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			var details = await this.Watchdoc.WmpsQueueService.GetPrinterDetails(wmpsQueueId, wdQueueId, this.Cancellation);
			return Json(details);
		}

		/// <summary>
		/// Returns progress and total as two separate fields, with no role check.
		/// </summary>
		[HttpGet("~/1.0/pnp/getoperationadvancement")]
		public async Task<DspResult> GetOperationAdvancement(Guid id)
		{
			var (progress, total) = await this.Watchdoc.WmpsOperationService.GetOperationAdvancementTask(id, this.Cancellation);
			return Json(new
			{
				progress,
				total
			});
		}



		/// <summary>
		/// The body is a list of server ids; the six-part result is returned under short field
		/// names.
		/// </summary>
		[HttpPost("~/1.0/pnp/getwmpsqueues")]
		public async Task<DspResult> GetWmpsQueues()
		{
			(bool ok, string redirect) = IsServerValidTarget();
			if (!ok)
			{
				return Redirect(redirect);
			}

			var node = Request.GetBodyAsJson();
			var serverId = node.As<List<string>>();
			var (ok_, noWatchdocConfig_, changed_, alreadyExists_, errors_, errorsWatchdocQueues) = await this.Watchdoc.WmpsQueueService.GetWmpsQueues(serverId, this.Cancellation);
			return Json(new
			{
				ok = ok_,
				changed = changed_,
				noWatchdocConfig = noWatchdocConfig_,
				alreadyExists = alreadyExists_,
				errors = errors_,
				errorsWatchdocQueues = errorsWatchdocQueues
			});
		}
		#endregion

		private (bool, string) IsServerValidTarget()
		{
			var member = this.Watchdoc.Server as MemberServer;
			if (member == null)
			{
				return (true, null);
			}
			if (member.IsDomainMaster)
			{
				return (true, null);
			}

			var masterRoot = member.DomainController.Masters[0].Uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.SafeUnescaped);
			var redirect = masterRoot + Request.UriWithQueryString;
			if (Sioux.IsWarning)
			{
				Sioux.Warning("This Server is a slave. Not a valid target for request " + Request.UriWithQueryString + ", must call master -> " + redirect);
			}
			// Every "dummy" substring in the redirect is replaced with "https" before it is
			// returned.
			return (false, redirect.Replace("dummy", "https"));
		}
	}
}
