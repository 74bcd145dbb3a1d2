/*
 * Runs the PowerShell scripts that create, respawn, update and delete print queues, plus a test
 * script, and applies the database writes those scripts ask for. Each public queue method puts the
 * library folder on its model, builds a cancellation token that also fires after ExecutionTimeout,
 * and resolves its script under ScriptFolderPath. It then hands named parameters to
 * RunCommandAsync, which logs the command line, sends it as feedback when an operation id is
 * given, and runs it on the shared PowerShellEngine. DbWriteFromPowershell parses a
 * semicolon-separated command string and turns it into one operation or queue update through the
 * Watchdoc services.
 */
using System;
using System.IO;
using System.Management.Automation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvolia;
using Renvolia.Data;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization;
using Renvolia.Tools;
using Renvolia.Watchdoc.Printing.Win32.Powershell;
using Renvolia.Watchdoc.Statistics.Entities;
using Renvolia.Watchdoc.Statistics.Entities.V54;
using Renvolia.Watchdoc.SpoolMonitor.Wmps.ScriptModels;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
	public class WmpsScriptExecutorService
	{
		/// <summary>
		/// Shared logging sink for this class; every log call is guarded by its level check, so the
		/// message strings are only concatenated when that level is enabled.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("PnP", "WmpsScriptExecutorService");
		/// <summary>
		/// Backing fields for the folder properties below, null until first read.
		/// </summary>
		private string m_scriptFolderPath;
		private string m_libFolderPath;

		/// <summary>
		/// The context must be set before any method runs, because SQLProxy, the queue and
		/// operation services and the server name are all read through it; the default timeout is
		/// one hour per script run.
		/// </summary>
		public WmpsScriptExecutorService(WatchdocContext context)
		{
			Watchdoc = context;
			PowerShellEngine = new PowerShellEngine();
			ExecutionTimeout = TimeSpan.FromMinutes(60);
		}

		/// <summary>
		/// Mapped once on first read and then cached; later changes to the mapping are not picked
		/// up by this instance.
		/// </summary>
		public string ScriptFolderPath => m_scriptFolderPath ?? (m_scriptFolderPath = PathEnv.MapPath(@"%powershell%/Scripts"));

		public string LibFolderPath => m_libFolderPath ?? (m_libFolderPath = PathEnv.MapPath(@"%powershell%/Lib"));

		/// <summary>
		/// Read when each call starts, so a change affects only scripts launched afterwards.
		/// </summary>
		public TimeSpan ExecutionTimeout { get; set; }

		private PowerShellEngine PowerShellEngine { get; }

		public WatchdocContext Watchdoc { get; set; }

		/// <summary>
		/// Read through Watchdoc on every access, so it follows whatever context is currently
		/// assigned.
		/// </summary>
		public SqlProxy SQLProxy => Watchdoc.Statistics.SQLProxy;

		/// <summary>
		/// Bare script file names; GetScriptPath joins each one to ScriptFolderPath.
		/// </summary>
		private const string SCRIPT_UNIT_TEST = "powershell_for_unit_test.ps1";
		private const string SCRIPT_CREATE_QUEUE = "create_queue.ps1";
		private const string SCRIPT_UPDATE_QUEUE = "update_queue.ps1";
		private const string SCRIPT_DELETE_QUEUE = "delete_queue.ps1";
		private const string SCRIPT_RESPAWN_QUEUE = "respawn_queue.ps1";

		private Watchdoc54SqlRepository m_repository;

		/// <summary>
		/// Built lazily on first access from the SQLProxy of the context current at that moment,
		/// then kept even if Watchdoc is later replaced.
		/// </summary>
		public Watchdoc54SqlRepository Repository
			=> m_repository ?? (m_repository = new Watchdoc54SqlRepository(SQLProxy));

		/// <summary>
		/// Cancellation here comes only from ExecutionTimeout, since only that token reaches
		/// RunCommandAsync; the null operation id means the command line is logged but no feedback
		/// is sent for it.
		/// </summary>
		public Task<PSDataCollection<PSObject>> RunTestScriptAsync(ScriptModelBase model, EventHandler<DataAddedEventArgs> informationDataAdded, EventHandler<DataAddedEventArgs> progressDataAdded, EventHandler<DataAddedEventArgs> errorDataAdded, CancellationToken ct)
		{
			model.LibFolderPath = LibFolderPath;
			var ctWithTimeout = GetCtWithTimeout(ExecutionTimeout);
			var scriptPath = GetScriptPath(SCRIPT_UNIT_TEST);
			return RunCommandAsync(null, scriptPath, informationDataAdded, progressDataAdded, errorDataAdded, ctWithTimeout, ("OperationId", model.OperationId), ("IsDebug", model.IsDebug), ("LibFolderPath", model.LibFolderPath));
		}

		/// <summary>
		/// The linked token is cancelled when either the caller's token or the timeout token fires,
		/// whichever comes first.
		/// </summary>
		public async Task CreateQueueAsync(CreateQueueScriptModel model, EventHandler<DataAddedEventArgs> informationDataAdded, EventHandler<DataAddedEventArgs> progressDataAdded, EventHandler<DataAddedEventArgs> errorDataAdded, CancellationToken ct)
		{
			model.LibFolderPath = LibFolderPath;
			var ctWithTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct, GetCtWithTimeout(ExecutionTimeout)).Token;
			var scriptPath = GetScriptPath(SCRIPT_CREATE_QUEUE);
			// The operation id is converted to a Guid before RunCommandAsync is called, so a value
			// Guid cannot parse throws before anything is logged or run. SecurityMode is passed as
			// its string form, and the tuple order here is the order in which the parameters
			// appear in the logged command line.
			await RunCommandAsync(new Guid(model.OperationId), scriptPath, informationDataAdded, progressDataAdded, errorDataAdded, ctWithTimeout,
				("OperationId", model.OperationId),
				("ConnectId", model.ConnectId),
				("DriverId", model.DriverId),
				("DriverName", model.DriverName),
				("DriverInfPathV3", model.DriverInfPathV3),
				("DriverInfPathV4", model.DriverInfPathV4),
				("IsDuplex", model.IsDuplex),
				("IsColor", model.IsColor),
				("IsWatchdoc", model.IsWatchdoc),
				("Location", model.Location),
				("PrintingMode", model.PrintingMode),
				("QualityMode", model.QualityMode),
				("SecurityMode", model.SecurityMode.ToString()),
				("WesId", model.WesId),
				("Comment", model.Comment),
				("Fqdn", model.Fqdn),
				("ServerFqdn", model.ServerFqdn),
				("ServerId", model.ServerId),
				("ModelId", model.ModelId),
				("LibFolderPath", model.LibFolderPath),
				("PrinterName", model.PrinterName),
				("QueueName", model.QueueName),
				("IsDebug", model.IsDebug),
				("MasterFqdn", model.MasterFqdn)
				);
		}

		/// <summary>
		/// Takes the same model type and sends the same parameter set as CreateQueueAsync; only the
		/// script file differs.
		/// </summary>
		public async Task RespawnQueueAsync(CreateQueueScriptModel model, EventHandler<DataAddedEventArgs> informationDataAdded, EventHandler<DataAddedEventArgs> progressDataAdded, EventHandler<DataAddedEventArgs> errorDataAdded, CancellationToken ct)
		{
			model.LibFolderPath = LibFolderPath;
			var ctWithTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct, GetCtWithTimeout(ExecutionTimeout)).Token;
			var scriptPath = GetScriptPath(SCRIPT_RESPAWN_QUEUE);
			await RunCommandAsync(new Guid(model.OperationId), scriptPath, informationDataAdded, progressDataAdded, errorDataAdded, ctWithTimeout,
				("OperationId", model.OperationId),
				("ConnectId", model.ConnectId),
				("DriverId", model.DriverId),
				("DriverName", model.DriverName),
				("DriverInfPathV3", model.DriverInfPathV3),
				("DriverInfPathV4", model.DriverInfPathV4),
				("IsDuplex", model.IsDuplex),
				("IsColor", model.IsColor),
				("IsWatchdoc", model.IsWatchdoc),
				("Location", model.Location),
				("PrintingMode", model.PrintingMode),
				("QualityMode", model.QualityMode),
				("SecurityMode", model.SecurityMode.ToString()),
				("WesId", model.WesId),
				("Comment", model.Comment),
				("Fqdn", model.Fqdn),
				("ServerFqdn", model.ServerFqdn),
				("ServerId", model.ServerId),
				("ModelId", model.ModelId),
				("LibFolderPath", model.LibFolderPath),
				("PrinterName", model.PrinterName),
				("QueueName", model.QueueName),
				("IsDebug", model.IsDebug),
				("MasterFqdn", model.MasterFqdn)
				);
		}

		/// <summary>
		/// Sends each setting twice, the new value and its Original counterpart, so the script can
		/// see what changed. A null WesId or OriginalWesId is sent as "-1" rather than left out,
		/// because LogPowerShellArgs drops null values from the logged line.
		/// </summary>
		public async Task UpdateQueueAsync(UpdateQueueScriptModel model, EventHandler<DataAddedEventArgs> informationDataAdded, EventHandler<DataAddedEventArgs> progressDataAdded, EventHandler<DataAddedEventArgs> errorDataAdded, CancellationToken ct)
		{
			model.LibFolderPath = LibFolderPath;
			var ctWithTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct, GetCtWithTimeout(ExecutionTimeout)).Token;
			var scriptPath = GetScriptPath(SCRIPT_UPDATE_QUEUE);
			await RunCommandAsync(new Guid(model.OperationId), scriptPath, informationDataAdded, progressDataAdded, errorDataAdded, ctWithTimeout,
				("IsOriginal", model.IsOriginal),
				("OperationId", model.OperationId),
				("ConnectId", model.ConnectId),
				("DriverId", model.DriverId),
				("OriginalDriverId", model.OriginalDriverId),
				("DriverName", model.DriverName),
				("OriginalDriverName", model.OriginalDriverName),
				("DriverInfPathV3", model.DriverInfPathV3),
				("OriginalDriverInfPathV3", model.OriginalDriverInfPathV3),
				("DriverInfPathV4", model.DriverInfPathV4),
				("OriginalDriverInfPathV4", model.OriginalDriverInfPathV4),
				("IsDuplex", model.IsDuplex),
				("OriginalIsDuplex", model.OriginalIsDuplex),
				("IsColor", model.IsColor),
				("OriginalIsColor", model.OriginalIsColor),
				("IsWatchdoc", model.IsWatchdoc),
				("OriginalIsWatchdoc", model.OriginalIsWatchdoc),
				("Location", model.Location),
				("OriginalLocation", model.OriginalLocation),
				("PrintingMode", model.PrintingMode),
				("OriginalPrintingMode", model.OriginalPrintingMode),
				("QualityMode", model.QualityMode),
				("OriginalQualityMode", model.OriginalQualityMode),
				("SecurityMode", model.SecurityMode.ToString()),
				("OriginalSecurityMode", model.OriginalSecurityMode.ToString()),
				("WesId", model.WesId ?? "-1"),
				("OriginalWesId", model.OriginalWesId ?? "-1"),
				("Comment", model.Comment),
				("OriginalComment", model.OriginalComment),
				("Fqdn", model.Fqdn),
				("OriginalFqdn", model.OriginalFqdn),
				("ServerFqdn", model.ServerFqdn),
				("OriginalServerFqdn", model.OriginalServerFqdn),
				("ServerId", model.ServerId),
				("OriginalServerId", model.OriginalServerId),
				("ModelId", model.ModelId),
				("OriginalModelId", model.OriginalModelId),
				("LibFolderPath", model.LibFolderPath),
				("PrinterName", model.PrinterName),
				("OriginalPrinterName", model.OriginalPrinterName),
				("QueueName", model.QueueName),
				("OriginalQueueName", model.OriginalQueueName),
				("IsDebug", model.IsDebug),
				("MasterFqdn", model.MasterFqdn),
				("Id", model.Id),
				("WatchdocQueueId", model.WatchdocQueueId)
				);
		}

		/// <summary>
		/// Needs far fewer parameters than creation: the connection, printer name, server and queue
		/// id that identify what is removed.
		/// </summary>
		public async Task DeleteQueueAsync(DeleteQueueScriptModel model, EventHandler<DataAddedEventArgs> informationDataAdded, EventHandler<DataAddedEventArgs> progressDataAdded, EventHandler<DataAddedEventArgs> errorDataAdded, CancellationToken ct)
		{
			model.LibFolderPath = LibFolderPath;
			var ctWithTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct, GetCtWithTimeout(ExecutionTimeout)).Token;
			var scriptPath = GetScriptPath(SCRIPT_DELETE_QUEUE);

			await RunCommandAsync(new Guid(model.OperationId), scriptPath, informationDataAdded, progressDataAdded, errorDataAdded, ctWithTimeout,
							  ("OperationId", model.OperationId),
							  ("ConnectId", model.ConnectId),
							  ("Fqdn", model.Fqdn),
							  ("LibFolderPath", model.LibFolderPath),
							  ("IsDebug", model.IsDebug),
							  ("MasterFqdn", model.MasterFqdn),
							  ("PrinterName", model.PrinterName),
							  ("Server", model.Server),
							  ("WatchdocQueueId", model.WatchdocQueueId)
							 );
		}

		/// <summary>
		/// Applies one write requested by a script as a string of the form SQL;action;table;column
		/// or SQL;action;table;column;value. For example "SQL;update;pnp_queue;queLOCATION;Floor 2"
		/// splits into five parts and sets the location of queue itemToUpdateId to "Floor 2". Only
		/// the update action on pnp_queue or pnp_operation is acted on; anything else is logged and
		/// nothing is written. Operation rows are addressed by operationId, queue rows by
		/// itemToUpdateId.
		/// </summary>
		public async Task DbWriteFromPowershell(string itemToUpdateId, Guid operationId, string command, CancellationToken ct)
		{
			// The prefix check is ordinal, so "sql;" in lower case is rejected.
			if (!command.StartsWith("SQL;", StringComparison.Ordinal))
			{
				if (Sioux.IsWarning)
					Sioux.Warning("Could not update item of id '" + itemToUpdateId + "'. The following command is invalid: '" + command + "'");
				return;
			}
			// A value that itself contains a semicolon yields more than five parts and is rejected
			// by the length check below, so values cannot carry ';'.
			var splitCommand = command.Split(';');
			if (splitCommand.Length != 4 && splitCommand.Length != 5)
			{
				if (Sioux.IsWarning)
					Sioux.Warning("Could not update item of id '" + itemToUpdateId + "'. The following command is invalid: '" + command + "'");
				return;
			}
			// With four parts there is no value, and the update uses an empty string.
			var valueAsString = splitCommand.Length == 5 ? splitCommand[4] : string.Empty;
			var update = false;
			var action = splitCommand[1];
			switch (action)
			{
				case "update":
					{
						update = true;
					}
					break;
				// An unknown action is only logged; processing continues, but with update left
				// false none of the writes below can happen.
				default:
					{
						if (Sioux.IsWarning)
							Sioux.Warning("Could not update item of if '" + itemToUpdateId + "'. Unknown action '" + splitCommand[1] + "' Command invalid: '" + command + "'");
					}
					break;
			}

			var queue = false;
			var operation = false;
			var table = splitCommand[2];
			switch (table)
			{
				case "pnp_queue":
					{
						queue = true;
					}
					break;
				case "pnp_operation":
					{
						operation = true;
					}
					break;
				// An unknown table leaves both flags false, so no write follows.
				default:
					{
						if (Sioux.IsWarning)
							Sioux.Warning("Could not update item of if '" + itemToUpdateId + "'. Unknown table '" + splitCommand[2] + "' Command invalid: '" + command + "'");
					}
					break;
			}

			// Exactly one of these flags can be set by the column switch, so at most one write
			// happens per command.
			var watchdocQueueId = false;
			var statusId = false;
			var opeStatusId = false;
			var queLocation = false;
			var queComment = false;
			var queIsDuplex = false;
			var quePrintingMode = false;
			var queFqdn = false;
			var queIsColor = false;
			var queModelId = false;
			var queDriverId = false;
			var queWesId = false;
			var queServerId = false;
			var queServerFqdn = false;
			var opePrinterName = false;
			var columnName = splitCommand[3];
			switch (columnName)
			{
				case "queWDQUEUEID":
					{
						watchdocQueueId = true;
					}
					break;
				case "queSTATUSID":
					{
						statusId = true;
					}
					break;
				case "opeSTATUSID":
					{
						opeStatusId = true;
					}
					break;
				case "opePRINTERNAME":
					{
						opePrinterName = true;
					}
					break;
				case "queLOCATION":
					{
						queLocation = true;
					}
					break;
				case "queCOMMENT":
					{
						queComment = true;
					}
					break;
				case "queISDUPLEX":
					{
						queIsDuplex = true;
					}
					break;
				case "queISCOLOR":
					{
						queIsColor = true;
					}
					break;
				case "quePRINTINGMODE":
					{
						quePrintingMode = true;
					}
					break;
				case "queFQDN":
					{
						queFqdn = true;
					}
					break;
				case "queMODELID":
					{
						queModelId = true;
					}
					break;
				// Tolerated alias: it sets the same flag as queMODELID and logs a warning.
				case "queMODEL":
					{
						queModelId = true;
						if (Sioux.IsWarning)
							Sioux.Warning("Misspell detected, the command '" + command + "' is not valid. Unknown column queModel. We assume it meant 'queMODELID' and continue...");
					}
					break;
				case "queDRIVERID":
					{
						queDriverId = true;
					}
					break;
				case "queWESID":
					{
						queWesId = true;
					}
					break;
				case "queSERVERID":
					{
						queServerId = true;
					}
					break;
				case "queSERVERFQDN":
					{
						queServerFqdn = true;
					}
					break;
				// An unknown column leaves every flag false, so nothing is written.
				default:
					{
						if (Sioux.IsWarning)
							Sioux.Warning("Could not update item of if '" + itemToUpdateId + "'. Field '" + splitCommand[3] + "' cannot be updated. Command invalid: '" + command + "'");
					}
					break;
			}
			// Each write also needs the table to match the column: a queue column sent with
			// pnp_operation, or the reverse, passes every check above and still writes nothing,
			// without any warning.
			if (update && operation && opeStatusId)
			{
				int tryudpate;
				// StatusId must parse as an int; "3" succeeds, while "3.0" or an empty value only
				// logs an error.
				if (int.TryParse(valueAsString, out tryudpate))
					await Watchdoc.WmpsOperationService.UpdateOperationAsync(operationId, null, tryudpate, ct);
				else
				{
					if (Sioux.IsError)
					{
						Sioux.Error("Could not parse SQL Command: '" + command + "'. StatusId must be a number.");
					}
				}
			}

			if (update && operation && opePrinterName)
			{
				await Watchdoc.WmpsOperationService.UpdateOperationPrinterNameAsync(operationId, valueAsString, ct);
			}

			// Each UpdateQueueAsync call fills a single positional slot with the value and passes
			// null in every other slot; the slot position is what selects the column, so the
			// argument order must match the service signature.
			if (update && queue && watchdocQueueId)
				await Watchdoc.WmpsQueueService.UpdateQueueAsync(itemToUpdateId, valueAsString, null, null, null, null, null, null, null, null, null, null, null, null, ct);
			if (update && queue && statusId)
				await Watchdoc.WmpsQueueService.UpdateQueueAsync(itemToUpdateId, null, valueAsString, null, null, null, null, null, null, null, null, null, null, null, ct);
			if (update && queue && queLocation)
				await Watchdoc.WmpsQueueService.UpdateQueueAsync(itemToUpdateId, null, null, valueAsString, null, null, null, null, null, null, null, null, null, null, ct);
			if (update && queue && queComment)
				await Watchdoc.WmpsQueueService.UpdateQueueAsync(itemToUpdateId, null, null, null, valueAsString, null, null, null, null, null, null, null, null, null, ct);
			// A flag becomes true only for "true" in any letter case; "1", "yes" or an empty value
			// all store false.
			if (update && queue && queIsDuplex)
				await Watchdoc.WmpsQueueService.UpdateQueueAsync(itemToUpdateId, null, null, null, null, string.Equals(valueAsString, "true", StringComparison.OrdinalIgnoreCase), null, null, null, null, null, null, null, null, ct);
			if (update && queue && queIsColor)
				await Watchdoc.WmpsQueueService.UpdateQueueAsync(itemToUpdateId, null, null, null, null, null, string.Equals(valueAsString, "true", StringComparison.OrdinalIgnoreCase), null, null, null, null, null, null, null, ct);
			if (update && queue && quePrintingMode)
				await Watchdoc.WmpsQueueService.UpdateQueueAsync(itemToUpdateId, null, null, null, null, null, null, valueAsString, null, null, null, null, null, null, ct);
			if (update && queue && queFqdn)
				await Watchdoc.WmpsQueueService.UpdateQueueAsync(itemToUpdateId, null, null, null, null, null, null, null, valueAsString, null, null, null, null, null, ct);
			// Model and driver ids must parse as int, as the operation status does; a failed parse
			// logs an error and writes nothing.
			if (update && queue && queModelId)
			{
				int tryudpate;
				if (int.TryParse(valueAsString, out tryudpate))
					await Watchdoc.WmpsQueueService.UpdateQueueAsync(itemToUpdateId, null, null, null, null, null, null, null, null, tryudpate, null, null, null, null, ct);
				else
				{
					if (Sioux.IsError)
					{
						Sioux.Error("Could not parse SQL Command: '" + command + "'. ModelId must be a number.");
					}
				}
			}
			if (update && queue && queServerId)
				await Watchdoc.WmpsQueueService.UpdateQueueAsync(itemToUpdateId, null, null, null, null, null, null, null, null, null, null, null, valueAsString, null, ct);
			if (update && queue && queServerFqdn)
				await Watchdoc.WmpsQueueService.UpdateQueueAsync(itemToUpdateId, null, null, null, null, null, null, null, null, null, null, null, null, valueAsString, ct);
			if (update && queue && queDriverId)
			{
				int tryudpate;
				if (int.TryParse(valueAsString, out tryudpate))
					await Watchdoc.WmpsQueueService.UpdateQueueAsync(itemToUpdateId, null, null, null, null, null, null, null, null, null, tryudpate, null, null, null, ct);
				else
				{
					if (Sioux.IsError)
					{
						Sioux.Error("Could not parse SQL Command: '" + command + "'. DriverId must be a number.");
					}
				}
			}
			if (update && queue && queWesId)
				await Watchdoc.WmpsQueueService.UpdateQueueAsync(itemToUpdateId, null, null, null, null, null, null, null, null, null, null, valueAsString, null, null, ct);
		}

		/// <summary>
		/// Throws OperationCanceledException right away if the token is already cancelled, before
		/// anything is logged or sent as feedback. Returns whatever the engine collected, which is
		/// used only by RunTestScriptAsync; the queue methods just await completion.
		/// </summary>
		private async Task<PSDataCollection<PSObject>> RunCommandAsync(Guid? operationId, string command, EventHandler<DataAddedEventArgs> informationDataAdded, EventHandler<DataAddedEventArgs> progressDataAdded, EventHandler<DataAddedEventArgs> errorDataAdded, CancellationToken ct, params (string paramName, object paramValue)[] args)
		{
			ct.ThrowIfCancellationRequested();

			LogPowerShellArgs(operationId, command, args);

			// The script path is passed as the command with the raw tuples, so the engine receives
			// the typed values and not the formatted string that was logged.
			return await PowerShellEngine.ExecuteAsync(builder => builder.Command(command, args),informationDataAdded, progressDataAdded, errorDataAdded, ct);
		}

		/// <summary>
		/// The source starts its timer on creation, so the timeout counts from the moment a public
		/// method is called, not from when the script starts.
		/// </summary>
		private CancellationToken GetCtWithTimeout(TimeSpan timeSpan)
		{
			return new CancellationTokenSource(timeSpan).Token;
		}

		/// <summary>
		/// Formats the arguments as one readable command line for logs and feedback. For example
		/// ("IsDebug", true), ("Location", "Hall"), ("ModelId", 7) become "-IsDebug 1 -Location
		/// 'Hall' -ModelId 7".
		/// </summary>
		private void LogPowerShellArgs(Guid? operationId, string command, params (string paramName, object paramValue)[] args)
		{
			var sb = new StringBuilder();
			foreach (var arg in args)
			{
				// Null values are left out of the line entirely, so a parameter that was passed as
				// null does not appear at all.
				if (arg.paramValue != null)
				{
					if (arg.paramValue is bool)
					{
						var val = (bool)arg.paramValue;
						sb.Append("-" + arg.paramName + " " + (val ? "1" : "0") + " ");
						continue;
					}
					if (arg.paramValue is string)
					{
						var val = arg.paramValue as string;
						// Strings are wrapped in single quotes as they are, without escaping any
						// quote inside the value.
						sb.Append("-" + arg.paramName + " '" + val + "' ");
						continue;
					}
					// Any other type is written through its ToString form, for instance an int or
					// a Guid.
					sb.Append($"-{arg.paramName} {arg.paramValue} ");
				}
			}

			// Trim removes the trailing space left after the last argument; with no non-null
			// arguments the result is the path followed by a single space.
			var commandWithArgs = command + " " + sb.ToString().Trim();

			if (Sioux.IsInfo) Sioux.Info($"Running Command {commandWithArgs}");

			// Feedback is sent only for calls that carry an operation id, which here means every
			// queue operation but not the test script. The same CreateQueueInformation type is
			// used whether the script creates, updates or deletes.
			if (operationId != null)
			{
				var pso = new PowerShellFeedback(0, operationId.Value, commandWithArgs, "POWERSHELL COMMAND", Watchdoc.ServerName, 4, FeedbackType.CreateQueueInformation);
				// When SendToMaster returns false the feedback is handled locally instead; neither
				// call uses the caller's token, so this step is not cut short by cancellation.
				if (!Watchdoc.WmpsQueueService.SendToMaster(pso, CancellationToken.None))
				{
					Watchdoc.WmpsPsFeedbackHandlerService.ReceivePSFeedback(pso, CancellationToken.None);
				}
			}
		}

		/// <summary>
		/// The contract check rejects a null or blank name before it is joined to the scripts
		/// folder; the file's existence is not checked here.
		/// </summary>
		private string GetScriptPath(string script)
		{
			Contract.NotNullOrWhiteSpace(script, nameof(script));
			return Path.Combine(ScriptFolderPath, script);
		}
	}
}
