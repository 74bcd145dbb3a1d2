/*
 * Prepares the parameters for updating a printer queue from the master: it checks the request,
 * resolves the target server, opens an operation record with WmpsOperationService and classifies
 * the change as a move, a light edit or a full delete-and-recreate. The result is a tuple of
 * CreateQueueParams, an error message that is null on success, and the modification code. On an
 * early failure the params hold only OperationId, so callers can still attach later logs to the
 * operation. A light edit returns before any driver work. Otherwise the driver is resolved, a name
 * counter is optionally taken, and printer values come from template defaults when Group is null
 * or from the request as given, optionally with the own config fetched from the origin server.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Configuration;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Collections.Caching;
using Renvolia.Remoting;
using Renvolia.Serialization.Json;
using Renvolia.Threading;
using Renvolia.Watchdoc.Configuration;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.Printing;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
using Renvolia.Watchdoc.HAL;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps.QueueInstaller
{
	public partial class QueueInstallerService
	{

		/// <summary>
		/// originServerId is compared with the request's ServerId to detect a move, and
		/// calculateOwnConfig only matters on the explicit-values path, because the
		/// template-defaults path returns before the config step.
		/// </summary>
		public async Task<(CreateQueueParams, string?, int)> StartUpdateQueueOperation(
			CreateQueueRequest createQueueRequest, string id, string originServerId, CancellationToken ct,
			string userName, string? driverName, string? driverVersion,
			bool calculateOwnConfig)
		{
			const int infoLogLevel = Const.MESSAGE_TYPE_INFO;
			const int errorLogLevel = Const.MESSAGE_TYPE_ERROR;

			// Together these checks require an IP unless the queue is virtual, at least one of
			// Model or driverName, and a server identified by ServerId or, failing that, by Seed.
			Contract.NotNull(createQueueRequest, nameof(createQueueRequest));
			Contract.Assert(createQueueRequest.IsVirtual || !string.IsNullOrEmpty(createQueueRequest.Ip));
			if (driverName == null)
			{
				Contract.NotNull(createQueueRequest.Model, "createQueueRequest.Model");
			}

			if (createQueueRequest.Model == null)
			{
				Contract.NotNull(driverName, nameof(driverName));
			}

			Contract.NotNull(createQueueRequest.ServerId ?? createQueueRequest.Seed?.ToString(), "ServerId|Seed");

			// Generated before any logging, because every log entry and every returned params
			// object, including failure results, carries this id.
			var operationId = Guid.NewGuid();

			var (serverIsValid, message) = this.IsServerValidTarget();

			// This rejection throws before CreateOperationAsync, so no operation record exists for
			// it and callers see an exception rather than a tuple.
			if (!serverIsValid)
			{
				if (Sioux.IsError) Sioux.Error("This server is not a valid target to receive an update queue command. The server must be single or master.");
				throw new InvalidOperationException("This server is not a valid target to receive an update queue command. The server must be single or master.");
			}

			// errorMessage can be set even when a target is returned, which is why it is logged
			// separately below and the null target is tested on its own.
			var (target, errorMessage, errorName) = await this.GetServer(createQueueRequest.ServerId, createQueueRequest.Seed, createQueueRequest.Ip);

			//log modification message

			var modification = createQueueRequest.ServerId != originServerId
				? Const.OP_MOVE_UNIT
				: createQueueRequest.IsLightModification
					? Const.OP_EDIT_LIGHT_UNIT // light modification
					: Const.OP_ADD_UNIT; //queue modification is the same as creating a new queue, the modif mode is included in the request;


			//set log label
			string logLabel = modification == Const.OP_EDIT_LIGHT_UNIT
				? "Light printer queue config modification"
				: modification == Const.OP_ADD_UNIT
					? "Queue modification (will delete and recreate printer queue)"
					: string.Format(
						"Transfert queue '{0}' from '{1}' to '{2}' command with params: {3}",
						createQueueRequest.PrinterName,
						originServerId,
						createQueueRequest.ServerId,
						createQueueRequest);

			// The code above picks the modification: a ServerId different from originServerId
			// always means a move, otherwise the light flag picks a light edit over add (full
			// recreate). The label only shapes this first message. Target may still be null here,
			// so the server fields can be null.
			await this.Watchdoc.WmpsOperationService.CreateOperationAsync(operationId, modification, ct, userName + ";" + createQueueRequest.PrinterName, firstMessage: $"{logLabel} executing on master with command: '{createQueueRequest}'", serverFqdn: target?.DnsAlias, serverId: target?.Id);

			// Logged at info level because a non-null message does not by itself mean the lookup
			// failed; only a null target below ends the operation.
			if (errorMessage != null)
			{
				await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, errorMessage, "StartUpdateQueueOperation", infoLogLevel, ct);
			}


			// With no target the operation is closed as completed with failure status, and the
			// same text is returned so the caller can report it without reading the log.
			if (target == null)
			{
				await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId,
					$"[TargetServer] Did not find a matching server corresponding to (id:'{createQueueRequest.ServerId}',Seed:'{createQueueRequest.Seed}'). Error was: '{errorName}'", nameof(this.StartCreateQueueOperation), errorLogLevel, ct);

				await this.Watchdoc.WmpsOperationService.UpdateOperationAsync(operationId, (int)OperationStep.Completed, Const.STATUS_OP_FAILURE, ct);

				return (
					new CreateQueueParams { OperationId = operationId },
					$"[TargetServer] Did not find a matching server corresponding to (id:'{createQueueRequest.ServerId}',Seed:'{createQueueRequest.Seed}'). Error was: '{errorName}'",
                    modification);
			}

			// Keyed only on IsLightModification, so a move request flagged light also takes this
			// path; no driver lookup or name counter happens here.
			if (createQueueRequest.IsLightModification)
			{
				if (createQueueRequest.LightQueueModification == null)
				{
					await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"Received Light modification request but LightQueueModification is null!", nameof(this.StartCreateQueueOperation), errorLogLevel, ct);
					await this.Watchdoc.WmpsOperationService.UpdateOperationAsync(operationId, (int)OperationStep.Completed, Const.STATUS_OP_FAILURE, ct);
					return (new CreateQueueParams { OperationId = operationId }, "Received Light modification request but LightQueueModification is null!", modification);
				}

				// The text form of the modification selection is both the emptiness test and the
				// log text; an empty string means nothing was selected and the operation fails.
				var LightQueueModification = createQueueRequest.LightQueueModification.ToString();
				if (LightQueueModification == string.Empty)
				{
					await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, $"Received Light modification request but no modification found!", nameof(this.StartCreateQueueOperation), errorLogLevel, ct);
					await this.Watchdoc.WmpsOperationService.UpdateOperationAsync(operationId, (int)OperationStep.Completed, Const.STATUS_OP_FAILURE, ct);
					return (new CreateQueueParams { OperationId = operationId }, "Received Light modification request but no modification found!", modification);
				}

				await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "Light modification: will only modify " + LightQueueModification + ".", nameof(this.StartCreateQueueOperation), infoLogLevel, ct);
				// Only this path sets the printer Id, leaves Driver unset and copies every request
				// field without template defaults; LightQueueModificationValues repeats the
				// editable subset for the target side.
				return (new CreateQueueParams
				{
					OperationId = operationId,
					Printer = new PrinterDescription
					{
						Id = createQueueRequest.Id,
						Fqdn = createQueueRequest.Ip,
						Model = createQueueRequest.Model,
						PrinterName = createQueueRequest.PrinterName,
						Location = createQueueRequest.Location,
						WindowsLocation = createQueueRequest.WindowsLocation,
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
						InstanceType = createQueueRequest.InstanceType,
						WesId = createQueueRequest.WesId,
						DisableWesPush = createQueueRequest.DisableWesPush
					}, // Printer
					IsLightQueueModification = true,
					LightQueueModification = createQueueRequest.LightQueueModification,
					LightQueueModificationValues = new LightQueueModificationValues
					{
						DataType = createQueueRequest.DataType,
						Group = createQueueRequest.Group,
						Location = createQueueRequest.Location,
						LprName = createQueueRequest.LprName,
						Pool = createQueueRequest.Pool,
						Protocole = createQueueRequest.Protocol,
						Tags = createQueueRequest.Tags,
						WesId = createQueueRequest.WesId,
						ClientSideRendering = createQueueRequest.ClientSideRendering
					},
					PrintTestPageMode = createQueueRequest.PrintTestPageMode,
					Server = target,
				}, null, modification);
			}

			// strBuilder gathers the lookup trace from both DriverStore calls, and the whole trace
			// is written as one info entry whether or not a driver was found.
			DriverDescription? driver = null;

			var strBuilder = new StringBuilder();

			if (createQueueRequest.Model != null)
			{
				driver = this.Watchdoc.DriverStore.GetDriverLookup(createQueueRequest.Model, strBuilder, createQueueRequest.ConfigFile);
			}

			// The name and version lookup is only a fallback, used when there is no Model or the
			// model lookup returned null.
			if (driver == null && driverName != null)
			{
				driver = this.Watchdoc.DriverStore.GetDriverByName(driverName, driverVersion, strBuilder, createQueueRequest.ConfigFile);
			}

			await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, strBuilder.ToString(), nameof(this.StartCreateQueueOperation), infoLogLevel, ct);

			// The message names the model even when the failed lookup was by driver name, so with
			// a null Model it shows empty quotes.
			if (driver == null)
			{
				await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId,
					"No printer template referencing printer model '" + createQueueRequest.Model + "' found.", nameof(this.StartCreateQueueOperation), errorLogLevel, ct);

				await this.Watchdoc.WmpsOperationService.UpdateOperationAsync(operationId, (int)OperationStep.Completed, Const.STATUS_OP_FAILURE, ct);

				return (
					new CreateQueueParams { OperationId = operationId },
					"No printer template referencing printer model '" + createQueueRequest.Model + "' found.",
                    modification);
			}

			Contract.NotNull(driver.ModelInfos, "driver.ModelInfos");

			// A template matched but its driver package is not in the store; the message gives the
			// expected driver name and version from ModelInfos.
			if (driver.ModelDescription == null)
			{
				await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId,
					"[DriverLookup] A match has been found for model name '" + createQueueRequest.Model + "' but DriverStore doest not have corresponding driver '" + driver.ModelInfos.DriverName + "' in version '" + driver.ModelInfos.DriverVersion + "'", nameof(this.StartCreateQueueOperation), errorLogLevel, ct);
				await this.Watchdoc.WmpsOperationService.UpdateOperationAsync(operationId, (int)OperationStep.Completed, Const.STATUS_OP_FAILURE, ct);
				return (
					new CreateQueueParams { OperationId = operationId },
					"[DriverLookup] A match has been found for model name '" + createQueueRequest.Model + "' but DriverStore does not have corresponding driver '" + driver.ModelInfos.DriverName + "' in version '" + driver.ModelInfos.DriverVersion + "'",
                    modification);
			}

			int? printerNameCounter;

			try
			{
				// Only requested once the driver is checked, so earlier failures never call
				// PopCounter; without the suffix flag the counter stays null.
				printerNameCounter = createQueueRequest.IsNameWithNumberSuffix ? Watchdoc.QueueNameCounter.PopCounter(createQueueRequest.PrinterName) : null;
			}
			catch (Exception ex)
			{
				// A counter failure returns only the message with the exception text.
				return (
					new CreateQueueParams { OperationId = operationId },
					"Fatal error while trying to get counter for printer name '" + createQueueRequest.PrinterName + "'. Error was: '" + ex.Message + "'",
                    modification);
			}

			// On the template path the protocol, LPR name, colour, duplex, data type and rendering
			// all come from this default config; the explicit path takes only WesNeedsConfig from
			// it.
			var pnpConfig = this.GetDefaultPnpConfig();

			// A null Group makes the template defaults apply. Group, IsShared and IsPublished come
			// from the template. Pool, Tags and WesId prefer the request and fall back to the
			// template. Example: request WesId null and template WesId set gives InstanceType as
			// the request's value, else the template's; if both WesIds are null InstanceType is
			// null. A null protocol becomes Spooler.
			if (createQueueRequest.Group == null)
			{
				//Get values from template
				var values = this.Watchdoc.DriverStore.GetDefaultValues(createQueueRequest.Model);
				var result = new CreateQueueParams
				{
					Driver = driver,
					OperationId = operationId,
					Printer = new PrinterDescription
					{
						Fqdn = createQueueRequest.Ip,
						Model = createQueueRequest.Model,
						PrinterName = createQueueRequest.PrinterName,
						NameCounter = printerNameCounter,
						Location = createQueueRequest.Location,
						WindowsLocation = createQueueRequest.WindowsLocation,
						PrintProcessor = null,
						PortName = null,
						Group = values.Group,
						IsShared = values.IsShared,
						IsPublished = values.IsPublished,
						IsVirtual = createQueueRequest.IsVirtual,
						Protocol = pnpConfig.Protocol ?? SendSpoolProtocol.Spooler,
						LprName = pnpConfig.LprName,
						IsColor = pnpConfig.IsColor,
						IsDuplex = pnpConfig.IsDuplex,
						DataType = pnpConfig.DataType,
						ClientSideRendering = pnpConfig.ClientSideRendering,
						Comment = null,
						Pool = createQueueRequest.Pool ?? values.Pool,
						Tags = createQueueRequest.Tags ?? values.Tags,
						WesId = createQueueRequest.WesId ?? values.WesId,
						InstanceType = (createQueueRequest.WesId ?? values.WesId) == null ? null : createQueueRequest.InstanceType ?? values.InstanceType,
						DisableWesPush = createQueueRequest.DisableWesPush,
						WesNeedsConfig = pnpConfig.WesNeedsConfig,
					},
					PrintTestPageMode = createQueueRequest.PrintTestPageMode,
					Server = target,
				};
				// Returns here without the own-config step, so calculateOwnConfig has no effect
				// when Group is null.
				return (result, null, modification);
			}

			// With a Group present every printer field is taken from the request exactly as sent,
			// including Comment, which the template path sets to null.
			var createQueueParams = new CreateQueueParams
			{
				Driver = driver,
				OperationId = operationId,
				Printer = new PrinterDescription
				{
					Fqdn = createQueueRequest.Ip,
					Model = createQueueRequest.Model,
					PrinterName = createQueueRequest.PrinterName,
					NameCounter = printerNameCounter,
					Location = createQueueRequest.Location,
					WindowsLocation = createQueueRequest.WindowsLocation,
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
					InstanceType = createQueueRequest.InstanceType,
					WesId = createQueueRequest.WesId,
					DisableWesPush = createQueueRequest.DisableWesPush,
					WesNeedsConfig = pnpConfig.WesNeedsConfig
				},
				PrintTestPageMode = createQueueRequest.PrintTestPageMode,
				Server = target,
			};

			//== Get config file ==
			if (calculateOwnConfig)
			{
				try
				{
					// The config is read from the printer as it exists on the origin server; the
					// bytes go into OwnConfig and ConfigType is changed to own_dat on the driver's
					// ModelDescription so the config is applied from OwnConfig.
					if (createQueueRequest.ConfigFile == "own_config") //We need to retrieve Ie .dat configuration file from target printer. No need to do it if we already have our .dat from the catalog, or if we are operating a Light modification.
					{
						await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "Applying own config. Getting config file from printer '" + createQueueRequest.PrinterName + "' from '" + originServerId + "'...", nameof(this.StartCreateQueueOperation), infoLogLevel, ct);

						byte[] dataArray = await this.GetDatFileFromPrinter(originServerId!, createQueueRequest.PrinterName, ct);

						createQueueParams.OwnConfig = dataArray;

						createQueueParams.Driver.ModelDescription!.ConfigType = "own_dat";
						// The size is shown in kilobytes with one decimal; for example 2560 bytes
						// gives 2.5.
						await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, string.Concat("Own config acquiered. (", (createQueueParams.OwnConfig.Length / 1024f).ToString("0.0"), " kb) "), "StartCreateQueueOperation", infoLogLevel, ct);
					}
				}
				catch (Exception ex)
				{
					// Any failure aborts the whole update, because recreating the queue without
					// its current config would discard it; the fresh params returned carry no
					// driver.
					await this.Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "An unexpected exception occured while trying to get dat file from printer. Operation aborted. Error was: '" + ex.Message + "'. Stacktrace: '" + ex.StackTrace + "'", nameof(this.StartCreateQueueOperation), errorLogLevel, ct);
					await this.Watchdoc.WmpsOperationService.UpdateOperationAsync(operationId, (int)OperationStep.Completed, Const.STATUS_OP_FAILURE, ct);

					return (
						new CreateQueueParams { OperationId = operationId },
						"Aborting operation or the printer config would be lost.",
                        modification);
				}
			}

			// Success returns the explicit-value params, with OwnConfig filled only when it was
			// requested and the config file was own_config.
			return (createQueueParams, null, modification);
		}
	}
}
