/*
 * Checks a create-queue request, finds the target server and printer driver, and builds the
 * CreateQueueParams that a later install step uses. A new operation id is created first. Once the
 * server lookup has run, that id keys a telemetry operation record. When the server or driver
 * cannot be resolved, the failure is logged against that record, the record is marked completed
 * with failure, and the method returns params holding only the id, plus an error string. On
 * success the error is null. The printer description comes either from driver store defaults and
 * the PnP config, when the request has no group, or from the request's own values.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.Printing;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
using HAL = Renvolia.Watchdoc.HAL;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps.QueueInstaller
{

	public partial class QueueInstallerService
	{
	    	    
		#region CreateQueue

		/// <summary>
		/// Returns a tuple rather than throwing for lookup failures, so callers must check the
		/// error string: when it is non-null the params carry only OperationId. A server that is
		/// not a valid target makes the method throw instead. That happens before any telemetry
		/// record exists.
		/// </summary>
		public async Task<(CreateQueueParams createQueueParams, string error)> StartCreateQueueOperation(
			CreateQueueRequest createQueueRequest,
			CancellationToken ct,
			string userName,
			string driverName = null,
			string driverVersion = null
		)
		{
			// Preconditions: an IP is required unless the queue is virtual, at least one of Model
			// or driverName must be given, and at least one of ServerId or Seed must be present.
			Contract.NotNull(createQueueRequest, nameof(createQueueRequest));
			Contract.Assert(createQueueRequest.IsVirtual || !string.IsNullOrEmpty(createQueueRequest.Ip));
			if (driverName == null)
				Contract.NotNull(createQueueRequest.Model, "createQueueRequest.Model");
			if (createQueueRequest.Model == null)
				Contract.NotNull(driverName, nameof(driverName));
			Contract.NotNull(createQueueRequest.ServerId ?? createQueueRequest.Seed?.ToString(), "ServerId|Seed");

			// The id is generated up front so every tuple returned below, including failures,
			// carries an id that matches the telemetry record created after the server lookup.
			var operationId = Guid.NewGuid();

			{ //this method is called to map requests from an endpoint. Checking valid target at this level might be too restrictive
				(bool result, string error) isServerValidTarget = IsServerValidTarget();
				if (!isServerValidTarget.result)
				{
					if (QueueInstallerService.Sioux.IsError)
						QueueInstallerService.Sioux.Error("This server is not a valid target to receive a create queue command. The server must be single or master.");
					throw new InvalidOperationException("This server is not a valid target to receive a create queue command. The server must be single or master.");
				}
			}

			// Get server where operation is targeted
			(ServerDescription serverDescription, string dnsName, string errorDetail) parameters = await GetServer(createQueueRequest.ServerId, createQueueRequest.Seed, createQueueRequest.Ip);
			var server = parameters.serverDescription;
			var dnsName = parameters.dnsName;
			var errorDetail = parameters.errorDetail;

			// Init operation telemetry record
			await Watchdoc.WmpsOperationService.CreateOperationAsync(operationId, Const.OP_ADD_UNIT, ct, userName + ";" + createQueueRequest.PrinterName, serverFqdn: server?.DnsAlias, serverId: server?.Id, firstMessage: $"Master server received Create queue command with params: {createQueueRequest}");

			// The DNS name from GetServer is logged whenever it is present, even if no server
			// description was found, which puts the lookup context on the record before the
			// failure entry.
			if (dnsName != null)
			{
				await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, dnsName, nameof(StartCreateQueueOperation), (int)MessageType.Information, ct);
			}

			// Target server was not found, quit immediatly
			if (server == null)
			{
				// The same message is written to the log and returned as the error, so the caller
				// and the telemetry record report identical text.
				await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"[TargetServer] Did not find a matching server corresponding to (id:'{createQueueRequest.ServerId}',Seed:'{createQueueRequest.Seed}'). Error was: '{errorDetail}'", nameof(StartCreateQueueOperation), (int)MessageType.Failure, ct);
				await Watchdoc.WmpsOperationService.UpdateOperationAsync(operationId, (int)OperationStep.Completed, Const.STATUS_OP_FAILURE, ct);

				return (new CreateQueueParams { OperationId = operationId }, $"[TargetServer] Did not find a matching server corresponding to (id:'{createQueueRequest.ServerId}',Seed:'{createQueueRequest.Seed}'). Error was: '{errorDetail}'");
			}

			// Find matching driver
			var driverLookupExceptionMessage = new StringBuilder();
			// Lookup by model runs first. The explicit driver name and version are only a fallback
			// when there is no model or the model lookup returns null.
			DriverDescription driver = null;
			if (createQueueRequest.Model != null)
			{
				driver = Watchdoc.DriverStore.GetDriverLookup(createQueueRequest.Model, driverLookupExceptionMessage, configFile: createQueueRequest.ConfigFile);
			}

			// If the driverlookup failed and we have a driver name and version, we will use it directly
			if (driver == null && driverName != null) 
			{
				// Both lookups append to the same StringBuilder, so the single information entry
				// logged next holds diagnostics from every attempt that ran.
				driver = Watchdoc.DriverStore.GetDriverByName(driverName, driverVersion, driverLookupExceptionMessage, configFile: createQueueRequest.ConfigFile);
			}

			// Log lookup resultat
			await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, driverLookupExceptionMessage.ToString(), nameof(StartCreateQueueOperation), (int)MessageType.Information, ct);

			// Did not find a matching driver in the store
			if (driver == null)
			{
				var progress = new ProgressDetailsKvp
				{
					Key = "Driver",
					Advancement = ItemProgress.Failed,
					Value = createQueueRequest.Model,
					Reason = $"Could not find a printer template referencing printer model '{createQueueRequest.Model}'. Please add a printer template with model name '{createQueueRequest.Model}' and try again."
				};
				// Failure details go out as a compact JSON progress item prefixed with
				// "Progress:". The operation is then closed as a failure before returning.
				await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "Progress:" + JsonObject.FromObject(progress).ToJson(CrystalJsonSettings.JsonCompact), nameof(StartCreateQueueOperation), (int)MessageType.Failure, ct);
				await Watchdoc.WmpsOperationService.UpdateOperationAsync(operationId, (int)OperationStep.Completed, Const.STATUS_OP_FAILURE, ct);
				return (new CreateQueueParams {OperationId = operationId}, $"No printer template referencing printer model '{createQueueRequest.Model}' found.");
			}
			else
			{
				// A found driver must carry ModelInfos, because the failure messages below read
				// DriverName and DriverVersion from it. A null ModelDescription means a template
				// matched the model but the store has no matching driver package.
				Contract.NotNull(driver.ModelInfos, "driver.ModelInfos");

				if (driver.ModelDescription == null)
				{
					var progress = new ProgressDetailsKvp
					{
						Key = "Driver",
						Advancement = ItemProgress.Failed,
						Value = createQueueRequest.Model,
						Reason = $"A match has been found for model name '{createQueueRequest.Model}' but DriverStore doest not have corresponding driver '{driver.ModelInfos.DriverName}'. Please add the driver '{driver.ModelInfos.DriverName}' and try again."
					};
					await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "Progress:" + JsonObject.FromObject(progress).ToJson(CrystalJsonSettings.JsonCompact), nameof(StartCreateQueueOperation), (int)MessageType.Failure, ct);
					await Watchdoc.WmpsOperationService.UpdateOperationAsync(operationId, (int)OperationStep.Completed, Const.STATUS_OP_FAILURE, ct);

					return (new CreateQueueParams { OperationId = operationId }, $"[DriverLookup] A match has been found for model name '{createQueueRequest.Model}' but DriverStore does not have corresponding driver '{driver.ModelInfos.DriverName}' in version '{driver.ModelInfos.DriverVersion}'");
				}
			}

			int? nameCounter;
			try
			{
				// A counter is requested only when the request asks for a numeric name suffix;
				// otherwise NameCounter stays null. Any exception from the counter is turned into
				// an error return that carries the operation id.
				nameCounter = createQueueRequest.IsNameWithNumberSuffix ? Watchdoc.QueueNameCounter.PopCounter(createQueueRequest.PrinterName) : null;
			}
			catch (Exception e)
			{
				return (new CreateQueueParams {OperationId = operationId}, $"Fatal error while trying to get counter for printer name '{createQueueRequest.PrinterName}'. Error was: '{e.Message}'");
			}

			// The PnP config feeds most printer settings in the defaults branch, but only
			// WesNeedsConfig in the branch that uses the request's values.
			var pnpConfig = this.GetDefaultPnpConfig();

			// A null Group selects the defaults path, in which group, sharing and publishing come
			// from the driver store rather than from the request.
			if (createQueueRequest.Group == null)
			{
				//create params using defaults from driver store
				var defaults = Watchdoc.DriverStore.GetDefaultValues(createQueueRequest.Model);

				// Request values override defaults for Pool, Tags and WesId. InstanceType is kept
				// only when the effective WesId is non-null. For example, if the request WesId is
				// null and the default WesId is set, InstanceType becomes the request's
				// InstanceType, or the default one when that is null. If both WesIds are null,
				// InstanceType is null. Protocol falls back to Auto, and OwnConfig stays null.
				return (new CreateQueueParams
				{
					Driver = driver,
					OperationId = operationId,
					Printer = new PrinterDescription
					{
						Fqdn = createQueueRequest.Ip,
						Model = createQueueRequest.Model,
						PrinterName = createQueueRequest.PrinterName,
						NameCounter = nameCounter,
						Location = createQueueRequest.Location,
						WindowsLocation = createQueueRequest.WindowsLocation,

						// PrintProcessor (Copied from driver store) and Port Name generated afterwards
						PrintProcessor = null,
						PortName = null,

						Group = defaults.Group,
						IsShared = defaults.IsShared,
						IsPublished = defaults.IsPublished,
						IsVirtual = createQueueRequest.IsVirtual,
						Protocol = pnpConfig.Protocol ?? SendSpoolProtocol.Auto,
						LprName = pnpConfig.LprName,
						IsColor = pnpConfig.IsColor,
						IsDuplex = pnpConfig.IsDuplex,
						DataType = pnpConfig.DataType,
						ClientSideRendering = pnpConfig.ClientSideRendering,
						Comment = null,
						Pool = createQueueRequest.Pool ?? defaults.Pool,
						Tags = createQueueRequest.Tags ?? defaults.Tags,
						WesId = createQueueRequest.WesId ?? defaults.WesId,
						InstanceType = (createQueueRequest.WesId ?? defaults.WesId) != null ? createQueueRequest.InstanceType ?? defaults.InstanceType : null,
						WesNeedsConfig = pnpConfig.WesNeedsConfig,
                        DisableWesPush = createQueueRequest.DisableWesPush
					},
					PrintTestPageMode = createQueueRequest.PrintTestPageMode,
					OwnConfig = null,
					Server = server,
					ModelName = createQueueRequest.ModelName, 
					Vendor = createQueueRequest.Vendor,
					MacAddress = createQueueRequest.MacAddress,
					SerialNumber = createQueueRequest.SerialNumber

				}, null);
			}


			//create params using values sent from the cloud
			var createParams = new CreateQueueParams
			{
				Driver = driver,
				OperationId = operationId,
				Printer = new PrinterDescription
				{
					Fqdn = createQueueRequest.Ip,
					Model = createQueueRequest.Model,
					PrinterName = createQueueRequest.PrinterName,
					NameCounter = nameCounter,
					Location = createQueueRequest.Location,
					WindowsLocation = createQueueRequest.WindowsLocation,

					// PrintProcessor (Copied from driver store) and Port Name generated afterwards
					PrintProcessor = null,
					PortName = null,

					Group = createQueueRequest.Group,
					IsShared = createQueueRequest.IsShared,
					IsPublished = createQueueRequest.IsPublished,
					IsVirtual = createQueueRequest.IsVirtual,
					Protocol = createQueueRequest.Protocol,
					LprName = createQueueRequest.LprName,
					IsColor = createQueueRequest.IsColor,
					IsDuplex = createQueueRequest.IsDuplex,
					DataType = createQueueRequest.DataType,
					ClientSideRendering = createQueueRequest.ClientSideRendering,
					Comment = createQueueRequest.Comment,
					Pool = createQueueRequest.Pool,
					Tags = createQueueRequest.Tags,
					WesId = createQueueRequest.WesId,
					InstanceType = createQueueRequest.InstanceType,
					DisableWesPush = createQueueRequest.DisableWesPush,
					WesNeedsConfig = pnpConfig.WesNeedsConfig
				},
				PrintTestPageMode = createQueueRequest.PrintTestPageMode,
				OwnConfig = new byte[0],
				Server = server,
				ModelName = createQueueRequest.ModelName,
				Vendor = createQueueRequest.Vendor,
				MacAddress = createQueueRequest.MacAddress,
				SerialNumber = createQueueRequest.SerialNumber
			};

			// In this path every printer field is copied from the request with no fallback to
			// defaults, InstanceType is copied even when WesId is null, and OwnConfig is an empty
			// array rather than null.
			return (createParams, null);
		}

		#endregion

	}
}
