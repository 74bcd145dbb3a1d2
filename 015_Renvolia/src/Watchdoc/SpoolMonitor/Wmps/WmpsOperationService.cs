/*
 * Records and reads operations in two tables through the SqlProxy taken from the WatchdocContext:
 * an operations table keyed by opeID and a logs table linked to it through logOPERATIONID. The
 * writers create an operation row, append log rows and update step and status.
 * WriteProgressLogAsync stores a progress entry as a "Progress:" prefix followed by compact JSON,
 * which the private parsers later slice back out of each log message. The three progress builders
 * read an operation and its logs through GetMonitorOperation, map the parsed keys onto per-step
 * slots, fill the steps that never reported and write them back in a fixed order. The remaining
 * readers feed lists, filters and charts, and they share one rule, IsOperationRunningOrSucces, to
 * decide what counts as good.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Data;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
using Renvolia.Watchdoc.Statistics.Entities.V54;
using Renvolia.Threading.Tasks;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
	/// <summary>
	/// Holds no state besides the context and a lazily built repository, so each public method
	/// builds its own queries and opens its own reader with CommandBehavior.CloseConnection, which
	/// closes the connection when the reader is disposed.
	/// </summary>
	public class WmpsOperationService
	{
		/// <summary>
		/// One static sink is shared by every instance. Each call below is guarded by IsInfo,
		/// IsWarning or IsError, so message strings are only built when that level is enabled.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("PNP", "WmpsOperationService");

		/// <summary>
		/// Backing field for Repository; it stays null until the property is first read.
		/// </summary>
		private Watchdoc54SqlRepository m_repository;

		public WmpsOperationService(WatchdocContext context)
		{
			// Rejects a null context up front, because SQLProxy dereferences it on every access.
			Contract.NotNull(context, "context");
			this.Watchdoc = context;
		}

		/// <summary>
		/// Settable after construction. SQLProxy follows the current value, but a Repository that
		/// has already been built keeps the proxy it was created with.
		/// </summary>
		public WatchdocContext Watchdoc { get; set; }

		public SqlProxy SQLProxy => this.Watchdoc.Statistics.SQLProxy;

		/// <summary>
		/// Built from SQLProxy on first access and then cached. Its table descriptors,
		/// WmpsOperations and WmpsLogs, supply the table names and the insert query used by the
		/// rest of the class.
		/// </summary>
		public Watchdoc54SqlRepository Repository => m_repository ?? (m_repository = new Watchdoc54SqlRepository(SQLProxy));

		/// <summary>
		/// Inserts a new operation row that starts at the pre-processing step with running status,
		/// using the local current time as its begin date. It then optionally records a first log
		/// line. The optional arguments map straight onto the matching entity fields and may stay
		/// null.
		/// </summary>
		public async Task CreateOperationAsync(Guid operationId, int operationTypeId, CancellationToken ct, string user, Guid? wmpsQueueId = null, int? driverId = null, string serverFqdn = null, string serverId = null, string firstMessage = null)
		{
			if (Sioux.IsInfo)
			{
				Sioux.Info($"Creating new operation id: {operationId}, user: '{user}', wmpsQueueId: '{wmpsQueueId}', driverId: '{driverId}', server FQDN: '{serverFqdn}', first message: '{firstMessage}'");
			}

			var wmpsOperation = new WmpsOperation54Entity
			{
				BeginDate = DateTime.Now,
				OperationId = operationId,
				DriverId = driverId,
				StatusId = Const.STATUS_OP_RUNNING,
				ServerFqdn = serverFqdn,
				WmpsQueueId = wmpsQueueId,
				StepId = Const.STEP_PRE_PROC,
				TypeId = operationTypeId,
				User = user,
				ServerId = serverId
			};

			// The insert query is generated from the whole entity by the repository's table
			// descriptor, unlike WriteLogAsync, which adds the log values one column at a time.
			var insertQuery = this.Repository.WmpsOperations.GetInsertQuery(this.SQLProxy, wmpsOperation);

			{ int sqlExecutionResult = await this.SQLProxy.ExecuteNonQueryAsync(insertQuery, ct); if (sqlExecutionResult != 1 && Sioux.IsWarning) Sioux.Warning($"Unexpected number of rows affectf by Insert Operation query. Expected: 1, but was {sqlExecutionResult}"); }

			// The first message is written only after the operation row is inserted, so the log
			// row refers to an existing operation. A null or empty message produces no log row.
			if (!string.IsNullOrEmpty(firstMessage))
			{
				await WriteLogAsync(operationId, firstMessage, "FIRST_LOG", Const.MESSAGE_TYPE_INFO, ct);
			}
		}
		
		/// <summary>
		/// Appends one log row to an operation and mirrors the message to the trace sink at a level
		/// chosen by messageType. It returns the proxy's task directly instead of awaiting it, so
		/// callers observe the insert's completion and errors through that task.
		/// </summary>
		public Task WriteLogAsync(Guid operationId, string message, string source, int messageType = Const.MESSAGE_TYPE_INFO, CancellationToken ct = default)
		{
			if (message == null) message = string.Empty;

			// The stored message is cut to its first 1020 characters, so a 1500-character message
			// keeps characters 0 to 1019, while the trace output below uses the full text. Date is
			// the local current time.
			var log = new WmpsLog54Entity
			{
				Date = DateTime.Now,
				Message = message.Substring(0, Math.Min(message.Length, 1020)),
				MessageTypeId = messageType,
				OperationId = operationId,
				Source = source
			};

			// Info messages are traced only at info level, and warning, error and failure types go
			// to the warning level. Any other type, such as success, is stored but not traced.
			if (messageType == Const.MESSAGE_TYPE_INFO && Sioux.IsInfo)
			{
				Sioux.Info("[" + source + "] " + message);
			}
			else if (messageType == Const.MESSAGE_TYPE_WARNING || messageType == Const.MESSAGE_TYPE_ERROR || messageType == Const.MESSAGE_TYPE_FAILURE)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("[" + source + "] " + message);
				}
			}

			var query = this.SQLProxy.CreateInsertQuery(this.Repository.WmpsLogs);
			query.FirstIsSeed = true;
			// Values follow the logs table's column order after the log id: operation id, date,
			// message type, message and source. These are the same positions 1 to 5 that GetLogs
			// reads back.
			query.AddValue(log.OperationId);
			query.AddValueOrNULL(log.Date, DateTime.MinValue);
			query.AddValue(log.MessageTypeId);
			query.AddValue(log.Message);
			query.AddValue(log.Source);
			return this.SQLProxy.ExecuteNonQueryAsync(query, ct);
		}

		/// <summary>
		/// Serializes the progress entry as compact JSON prefixed with "Progress:", the exact
		/// marker the Parse*ProgressLog methods search for. Only an Advancement of Success yields a
		/// success message type. Every other advancement is written as a failure and is therefore
		/// traced at warning level.
		/// </summary>
		public Task WriteProgressLogAsync(Guid operationId, ProgressDetailsKvp progressDetails, string source, CancellationToken ct)
		{
			return WriteLogAsync(operationId, "Progress:" + JsonObject.FromObject(progressDetails).ToJson(CrystalJsonSettings.JsonCompact), source, progressDetails.Advancement == ItemProgress.Success ? Const.MESSAGE_TYPE_SUCCES : Const.MESSAGE_TYPE_FAILURE, ct);
		}

		/// <summary>
		/// Updates at most one step of the printer progress from a single log line. If the message
		/// contains "Progress:{", the JSON object after the marker is deserialized, and its Key
		/// names the property to overwrite. A later log with the same key replaces an earlier one,
		/// so the last report for a step wins. Messages without the marker change nothing.
		/// </summary>
		private void ParsePrinterProgressLog(ref CreatePrinterProgressVariable createPrinterProgress, OperationLogModel log)
		{
			try
			{
				// Extract progress key
				var progressJsonStart = log.Message.IndexOf("Progress:{", StringComparison.Ordinal);
				if (progressJsonStart != -1)
				{
					// Skips the 9 characters of "Progress:" so the slice starts at '{' and runs
					// through the first '}' in the message. With '{' at index 9 and '}' at index
					// 40, the length is 40 - 9 + 1 = 32.
					var progressJson = log.Message.Substring(progressJsonStart + 9, (log.Message.IndexOf('}') - (progressJsonStart + 9)) + 1);
					var jsonObj = (JsonObject) CrystalJson.Parse(progressJson);
					var progressKvp = jsonObj.As<ProgressDetailsKvp>();

					// The case labels use nameof on the progress properties, so the JSON Key must
					// equal a property name exactly. An unknown key is traced and leaves the
					// variable unchanged.
					switch (progressKvp.Key)
					{
					case nameof(createPrinterProgress.RemoveQueue):
						// Each branch copies Advancement into Progress, together with Reason and
						// Value, into a fresh ProgressDetails for that step.
						createPrinterProgress.RemoveQueue = new ProgressDetails
						{
							Progress = progressKvp.Advancement,
							Reason = progressKvp.Reason,
							Value = progressKvp.Value
						};
						break;
					case nameof(createPrinterProgress.UninstallWes):
						createPrinterProgress.UninstallWes = new ProgressDetails
						{
							Progress = progressKvp.Advancement,
							Reason = progressKvp.Reason,
							Value = progressKvp.Value
						};
						break;
					case nameof(createPrinterProgress.RemoveFromWatchdoc):
						createPrinterProgress.RemoveFromWatchdoc = new ProgressDetails
						{
							Progress = progressKvp.Advancement,
							Reason = progressKvp.Reason,
							Value = progressKvp.Value
						};
						break;
					case nameof(createPrinterProgress.DeleteCheck):
						createPrinterProgress.DeleteCheck = new ProgressDetails
						{
							Progress = progressKvp.Advancement,
							Reason = progressKvp.Reason,
							Value = progressKvp.Value
						};
						break;
					case nameof(createPrinterProgress.Driver):
						createPrinterProgress.Driver = new ProgressDetails
						{
							Progress = progressKvp.Advancement,
							Reason = progressKvp.Reason,
							Value = progressKvp.Value
						};
						break;
					case nameof(createPrinterProgress.CreateQueue):
						createPrinterProgress.CreateQueue = new ProgressDetails
						{
							Progress = progressKvp.Advancement,
							Reason = progressKvp.Reason,
							Value = progressKvp.Value
						};
						break;
					case nameof(createPrinterProgress.ApplyConfig):
						createPrinterProgress.ApplyConfig = new ProgressDetails
						{
							Progress = progressKvp.Advancement,
							Reason = progressKvp.Reason,
							Value = progressKvp.Value
						};
						break;
					case nameof(createPrinterProgress.DeclareQueueInWatchdoc):
						createPrinterProgress.DeclareQueueInWatchdoc = new ProgressDetails
						{
							Progress = progressKvp.Advancement,
							Reason = progressKvp.Reason,
							Value = progressKvp.Value
						};
						break;
					case nameof(createPrinterProgress.InstallWes):
						createPrinterProgress.InstallWes = new ProgressDetails
						{
							Progress = progressKvp.Advancement,
							Reason = progressKvp.Reason,
							Value = progressKvp.Value
						};
						break;
					case nameof(createPrinterProgress.CreateCheck):
						createPrinterProgress.CreateCheck = new ProgressDetails
						{
							Progress = progressKvp.Advancement,
							Reason = progressKvp.Reason,
							Value = progressKvp.Value
						};
						break;
					default:
					{
						if (Sioux.IsWarning)
						{
							Sioux.Warning("Unknown Create Printer Progress Property : " + progressKvp.Key);
						}
						break;
					}
					}
				}
			}
			catch (Exception ex)
			{
				// Exceptions from slicing, parsing or deserializing are traced and swallowed here,
				// so one malformed log line does not abort the caller's loop over the remaining
				// logs.
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"An unexpected exception occured while trying to parse log message '{log?.Message}' from index [ServerId] [N] + 9: (Expected char: '{{') to {log.Message.IndexOf('}')} (Expected char :'}}'). Error was: '{ex.Message}'");
				}
			}
		}

		/// <summary>
		/// Uses the same marker extraction and last-report-wins rule as ParsePrinterProgressLog,
		/// applied to the driver steps: adding, modifying and deleting the driver, their
		/// synchronization steps, model addition and the universal queue.
		/// </summary>
		private void ParseDriverProgressLog(ref CreateDriverProgressVariable createDriverProgress, OperationLogModel log)
		{
			try
			{
				// Extract progress key
				var progressJsonStart = log.Message.IndexOf("Progress:{", StringComparison.Ordinal);
				if (progressJsonStart != -1)
				{
					// Same slice as in ParsePrinterProgressLog, from the '{' after the marker
					// through the first '}' in the message.
					var progressJson = log.Message.Substring(progressJsonStart + 9, (log.Message.IndexOf('}') - (progressJsonStart + 9)) + 1);
					var jsonObj = (JsonObject) CrystalJson.Parse(progressJson);
					var progressKvp = jsonObj.As<ProgressDetailsKvp>();

					switch (progressKvp.Key)
					{
					case nameof(createDriverProgress.DeleteDriver):
						createDriverProgress.DeleteDriver = new ProgressDetails
						{
							Progress = progressKvp.Advancement,
							Reason = progressKvp.Reason,
							Value = progressKvp.Value
						};
						break;
					case nameof(createDriverProgress.SynchronizeDeleteDriver):
						createDriverProgress.SynchronizeDeleteDriver = new ProgressDetails
						{
							Progress = progressKvp.Advancement,
							Reason = progressKvp.Reason,
							Value = progressKvp.Value
						};
						break;
					case nameof(createDriverProgress.ModifyDriver):
						createDriverProgress.ModifyDriver = new ProgressDetails
						{
							Progress = progressKvp.Advancement,
							Reason = progressKvp.Reason,
							Value = progressKvp.Value
						};
						break;
					case nameof(createDriverProgress.SynchronizeModifyDriver):
						createDriverProgress.SynchronizeModifyDriver = new ProgressDetails
						{
							Progress = progressKvp.Advancement,
							Reason = progressKvp.Reason,
							Value = progressKvp.Value
						};
						break;
					case nameof(createDriverProgress.AddDriver):
						createDriverProgress.AddDriver = new ProgressDetails
						{
							Progress = progressKvp.Advancement,
							Reason = progressKvp.Reason,
							Value = progressKvp.Value
						};
						break;
					case nameof(createDriverProgress.SynchronizeAddDriver):
						createDriverProgress.SynchronizeAddDriver = new ProgressDetails
						{
							Progress = progressKvp.Advancement,
							Reason = progressKvp.Reason,
							Value = progressKvp.Value
						};
						break;
					case nameof(createDriverProgress.AddModel):
						createDriverProgress.AddModel = new ProgressDetails
						{
							Progress = progressKvp.Advancement,
							Reason = progressKvp.Reason,
							Value = progressKvp.Value
						};
						break;
					case nameof(createDriverProgress.SynchronizeAddModel):
						createDriverProgress.SynchronizeAddModel = new ProgressDetails
						{
							Progress = progressKvp.Advancement,
							Reason = progressKvp.Reason,
							Value = progressKvp.Value
						};
						break;
					case nameof(createDriverProgress.AddUniversalQueue):
						createDriverProgress.AddUniversalQueue = new ProgressDetails
						{
							Progress = progressKvp.Advancement,
							Reason = progressKvp.Reason,
							Value = progressKvp.Value
						};
						break;
					default:
					{
						if (Sioux.IsWarning)
						{
							Sioux.Warning("Unknown Create Driver Progress Property : " + progressKvp.Key);
						}
						break;
					}
					}
				}
			}
			catch (Exception ex)
			{
				// Failures are traced and swallowed, as in the printer parser.
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"An unexpected exception occured while trying to parse log message '{log?.Message}' from index [ServerId] [N] + 9: (Expected char: '{{') to {log.Message.IndexOf('}')} (Expected char :'}}'). Error was: '{ex.Message}'");
				}
			}
		}

		/// <summary>
		/// Uses the same extraction for template operations and covers only the model steps and
		/// their synchronization counterparts. Keys of printer steps fall into the default branch
		/// and are only traced.
		/// </summary>
		private void ParseTemplateProgressLog(ref CreateTemplateProgressVariable createTemplateProgress, OperationLogModel log)
		{
			try
			{
				// Extract progress key
				var progressJsonStart = log.Message.IndexOf("Progress:{", StringComparison.Ordinal);
				if (progressJsonStart != -1)
				{
					var progressJson = log.Message.Substring(progressJsonStart + 9, (log.Message.IndexOf('}') - (progressJsonStart + 9)) + 1);
					var jsonObj = (JsonObject) CrystalJson.Parse(progressJson);
					var progressKvp = jsonObj.As<ProgressDetailsKvp>();

					switch (progressKvp.Key)
					{
					case nameof(createTemplateProgress.DeleteModel):
						createTemplateProgress.DeleteModel = new ProgressDetails
						{
							Progress = progressKvp.Advancement,
							Reason = progressKvp.Reason,
							Value = progressKvp.Value
						};
						break;
					case nameof(createTemplateProgress.SynchronizeDeleteModel):
						createTemplateProgress.SynchronizeDeleteModel = new ProgressDetails
						{
							Progress = progressKvp.Advancement,
							Reason = progressKvp.Reason,
							Value = progressKvp.Value
						};
						break;
					case nameof(createTemplateProgress.ModifyModel):
						createTemplateProgress.ModifyModel = new ProgressDetails
						{
							Progress = progressKvp.Advancement,
							Reason = progressKvp.Reason,
							Value = progressKvp.Value
						};
						break;
					case nameof(createTemplateProgress.SynchronizeModifyModel):
						createTemplateProgress.SynchronizeModifyModel = new ProgressDetails
						{
							Progress = progressKvp.Advancement,
							Reason = progressKvp.Reason,
							Value = progressKvp.Value
						};
						break;
					case nameof(createTemplateProgress.AddModel):
						createTemplateProgress.AddModel = new ProgressDetails
						{
							Progress = progressKvp.Advancement,
							Reason = progressKvp.Reason,
							Value = progressKvp.Value
						};
						break;
					case nameof(createTemplateProgress.SynchronizeAddModel):
						createTemplateProgress.SynchronizeAddModel = new ProgressDetails
						{
							Progress = progressKvp.Advancement,
							Reason = progressKvp.Reason,
							Value = progressKvp.Value
						};
						break;
					default:
					{
						if (Sioux.IsWarning)
						{
							Sioux.Warning("Unknown Create Driver Progress Property : " + progressKvp.Key);
						}
						break;
					}
					}
				}
			}
			catch (Exception ex)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"An unexpected exception occured while trying to parse log message '{log?.Message}' from index [ServerId] [N] + 9: (Expected char: '{{') to {log.Message.IndexOf('}')} (Expected char :'}}'). Error was: '{ex.Message}'");
				}
			}
		}

		/// <summary>
		/// Builds the per-step progress of a printer operation. It reads the operation and its
		/// logs, maps the type id to an action type, replays every log through
		/// ParsePrinterProgressLog, fills the steps that never reported and copies the ordered
		/// array back into Variable. Any exception, including a database failure or cancellation,
		/// is added to Errors, so callers get a result carrying the operation id instead of an
		/// exception.
		/// </summary>
		public async Task<CreatePrinterProgress> GetCreatePrinterProgress(Guid operationId, CancellationToken ct)
		{
			// Init resulting status to return
			var result = new CreatePrinterProgress { Errors = new List<string>(), OperationId = operationId };

			try
			{
				CreatePrinterProgressVariable progressVariable = new CreatePrinterProgressVariable();

				// Get operation informations
				var monitorOperation = await GetMonitorOperation(operationId, ct);

				// Set Operation Type
				result.OperationTypeId = monitorOperation.OperationTypeId;
				// RunningOperationElements comes from the operation-log join. When the operation
				// has no log row, StepId and StatusId are never assigned there and keep whatever
				// RunningOperationElements starts with.
				progressVariable.StepId = monitorOperation.RunningOperationElements.StepId;
				progressVariable.StatusId = monitorOperation.RunningOperationElements.StatusId;

				// Use Operation Type to set action type of running operation
				switch (monitorOperation.OperationTypeId)
				{
				// Type ids 1, 4, 3, 32 and 80 are mapped here. Any other id adds an error and
				// leaves ActionType at its initial value, but processing continues.
				case 1:
					result.ActionType = ActionType.Create;
					break;
				case 4:
					result.ActionType = ActionType.Delete;
					break;
				case 3:
				case 32:
					result.ActionType = ActionType.Modify;
					break;
				case 80:
					result.ActionType = ActionType.ModifyLightApi;
					break;
				default:
					result.Errors.Add($"Unknown Operation type:  '{monitorOperation.OperationTypeId}'");
					break;
				}

				// Parse Logs
				if (monitorOperation.RunningOperationElements.Logs != null)
				{
					// Logs is null when the join returned no row. In that case nothing is parsed
					// and every step is filled by the loop below.
					foreach (var frontLog in monitorOperation.RunningOperationElements.Logs)
					{
						this.ParsePrinterProgressLog(ref progressVariable, frontLog);
					}
				}

				result.Variable = progressVariable;

				// Chooses the step order for the action. ModifyLightApi, Create and Delete have
				// their own orders, and every other action type uses GetOrderedProgresses. The
				// assertions in the final switch pin these lengths at 3, 6, 4 and 10.
				var orderedProgresses = (result.ActionType == ActionType.ModifyLightApi ? result.GetOrderedProgressModificationLight() : (result.ActionType == ActionType.Create ? result.GetOrderedProgressesCreate() : (result.ActionType == ActionType.Delete ? result.GetOrderedProgressesDelete() : result.GetOrderedProgresses())));
				var partialInformation = false;

				// Fills each step that never reported, working left to right so that entry i - 1
				// is already non-null. A gap at index 0, or right after a Success or Failed step,
				// becomes Unknown; a gap after any other state becomes Waiting. For example,
				// [Success, null, null] becomes [Success, Unknown, Waiting], because the second
				// gap follows an Unknown.
				for (int i = 0; i < orderedProgresses.Length; i++)
				{
					if (orderedProgresses[i] != null)
					{
						continue;
					}

					partialInformation = true;
					orderedProgresses[i] = new ProgressDetails
					{
						Progress = i - 1 < 0 ? ItemProgress.Unknown : (orderedProgresses[i - 1].Progress == ItemProgress.Success || orderedProgresses[i - 1].Progress == ItemProgress.Failed ? ItemProgress.Unknown : ItemProgress.Waiting),
						Reason = null,
						Value = null
					};
				}

				// Leftover gaps become failures only once the operation has reached STEP_END and
				// at least one gap was filled. With STATUS_OP_SUCCESS, both Waiting and Unknown
				// entries fail; with any other status, only Unknown entries fail. In the example
				// above, index 1 fails and index 2 stays Waiting. Entries that reported themselves
				// are affected too if their progress matches.
				if (result.Variable.StepId == Const.STEP_END && partialInformation)
				{
					for (int i = 0; i < orderedProgresses.Length; i++)
					{
						if (result.Variable.StatusId == Const.STATUS_OP_SUCCESS)
						{
							// In case of final success status, add missing progress with progress waiting
							if (orderedProgresses[i].Progress == ItemProgress.Waiting || orderedProgresses[i].Progress == ItemProgress.Unknown)
							{
								orderedProgresses[i].Progress = ItemProgress.Failed;
								orderedProgresses[i].Reason = "No progress feedback found for this action.";
							}
						}
						else
						{
							// In case of any fatal status, add missing progress with progress unknown
							if (orderedProgresses[i].Progress == ItemProgress.Unknown)
							{
								orderedProgresses[i].Progress = ItemProgress.Failed;
								orderedProgresses[i].Reason = "No progress feedback found for this action. A fatal error may have occured during this step and failed the operation.";
							}
						}
					}
				}

				// Writes the completed array back into Variable by position, so each case's order
				// must match its GetOrderedProgresses* method, and Contract.Assert checks the
				// length. Action types without a case keep the Variable exactly as it was parsed.
				switch (result.ActionType)
				{
				case ActionType.Create:
				{
					Contract.Assert(orderedProgresses.Length == 6);
					result.Variable.Driver = orderedProgresses[0];
					result.Variable.CreateQueue = orderedProgresses[1];
					result.Variable.ApplyConfig = orderedProgresses[2];
					result.Variable.DeclareQueueInWatchdoc = orderedProgresses[3];
					result.Variable.InstallWes = orderedProgresses[4];
					result.Variable.CreateCheck = orderedProgresses[5];
					break;
				}
				case ActionType.Modify:
				case ActionType.ModifyName:
				case ActionType.ModifyNamePnP:
				{
					Contract.Assert(orderedProgresses.Length == 10);
					result.Variable.UninstallWes = orderedProgresses[0];
					result.Variable.RemoveFromWatchdoc = orderedProgresses[1];
					result.Variable.RemoveQueue = orderedProgresses[2];
					result.Variable.DeleteCheck = orderedProgresses[3];
					result.Variable.Driver = orderedProgresses[4];
					result.Variable.CreateQueue = orderedProgresses[5];
					result.Variable.ApplyConfig = orderedProgresses[6];
					result.Variable.DeclareQueueInWatchdoc = orderedProgresses[7];
					result.Variable.InstallWes = orderedProgresses[8];
					result.Variable.CreateCheck = orderedProgresses[9];
					break;
				}
				case ActionType.Delete:
				{
					Contract.Assert(orderedProgresses.Length == 4);
					result.Variable.UninstallWes = orderedProgresses[0];
					result.Variable.RemoveFromWatchdoc = orderedProgresses[1];
					result.Variable.RemoveQueue = orderedProgresses[2];
					result.Variable.DeleteCheck = orderedProgresses[3];
					break;
				}
				case ActionType.ModifyLightApi:
				{
					Contract.Assert(orderedProgresses.Length == 3);
					result.Variable.ApplyConfig = orderedProgresses[0];
					result.Variable.InstallWes = orderedProgresses[1];
					result.Variable.DeclareQueueInWatchdoc = orderedProgresses[2];
					break;
				}
				}
			}
			catch (Exception ex)
			{
				result.Errors.Add(ex.Message);
			}

			return result;
		}

		/// <summary>
		/// Runs the same pipeline as GetCreatePrinterProgress for template operations, with type
		/// ids 67, 68 and 69 and two steps per action. Unlike the printer and driver builders, an
		/// unexpected action type in the final switch is also reported in Errors.
		/// </summary>
		public async Task<CreateTemplateProgress> GetCreateTemplateProgress(Guid operationId, CancellationToken ct)
		{
			// Init resulting status to return
			var result = new CreateTemplateProgress { Errors = new List<string>(), OperationId = operationId };

			try
			{
				CreateTemplateProgressVariable progressVariable = new CreateTemplateProgressVariable();

				// Get operation informations
				var monitorOperation = await GetMonitorOperation(operationId, ct);

				// Set Operation Type
				result.OperationTypeId = monitorOperation.OperationTypeId;
				progressVariable.StepId = monitorOperation.RunningOperationElements.StepId;
				progressVariable.StatusId = monitorOperation.RunningOperationElements.StatusId;

				// Use Operation Type to set action type of running operation
				switch (monitorOperation.OperationTypeId)
				{
				case 67:
					result.ActionType = ActionType.Create;
					break;
				case 68:
					result.ActionType = ActionType.Delete;
					break;
				case 69:
					result.ActionType = ActionType.Modify;
					break;
				default:
					result.Errors.Add($"Unknown Operation type:  '{monitorOperation.OperationTypeId}'");
					break;
				}

				// Parse Logs
				if (monitorOperation.RunningOperationElements.Logs != null)
				{
					foreach (var frontLog in monitorOperation.RunningOperationElements.Logs)
					{
						this.ParseTemplateProgressLog(ref progressVariable, frontLog);
					}
				}

				result.Variable = progressVariable;

				// Any action that is neither Create nor Delete uses the modify order.
				var orderedProgresses = (result.ActionType == ActionType.Create ? result.GetOrderedProgressesCreate() : (result.ActionType == ActionType.Delete ? result.GetOrderedProgressesDelete() : result.GetOrderedProgressesModify()));
				var partialInformation = false;

				for (int i = 0; i < orderedProgresses.Length; i++)
				{
					if (orderedProgresses[i] != null)
					{
						continue;
					}

					partialInformation = true;
					orderedProgresses[i] = new ProgressDetails
					{
						Progress = i - 1 < 0 ? ItemProgress.Unknown : (orderedProgresses[i - 1].Progress == ItemProgress.Success || orderedProgresses[i - 1].Progress == ItemProgress.Failed ? ItemProgress.Unknown : ItemProgress.Waiting),
						Reason = null,
						Value = null
					};
				}

				if (result.Variable.StepId == Const.STEP_END && partialInformation)
				{
					for (int i = 0; i < orderedProgresses.Length; i++)
					{
						if (result.Variable.StatusId == Const.STATUS_OP_SUCCESS)
						{
							// In case of final success status, add missing progress with progress waiting
							if (orderedProgresses[i].Progress == ItemProgress.Waiting || orderedProgresses[i].Progress == ItemProgress.Unknown)
							{
								orderedProgresses[i].Progress = ItemProgress.Failed;
								orderedProgresses[i].Reason = "No progress feedback found for this action.";
							}
						}
						else
						{
							// In case of any fatal status, add missing progress with progress unknown
							if (orderedProgresses[i].Progress == ItemProgress.Unknown)
							{
								orderedProgresses[i].Progress = ItemProgress.Failed;
								orderedProgresses[i].Reason = "No progress feedback found for this action. A fatal error may have occured during this step and failed the operation.";
							}
						}
					}
				}

				switch (result.ActionType)
				{
				case ActionType.Create:
				{
					Contract.Assert(orderedProgresses.Length == 2);
					result.Variable.AddModel = orderedProgresses[0];
					result.Variable.SynchronizeAddModel = orderedProgresses[1];
					break;
				}
				case ActionType.Modify:
				{
					Contract.Assert(orderedProgresses.Length == 2);
					result.Variable.ModifyModel = orderedProgresses[0];
					result.Variable.SynchronizeModifyModel = orderedProgresses[1];
					break;
				}
				case ActionType.Delete:
				{
					Contract.Assert(orderedProgresses.Length == 2);
					result.Variable.DeleteModel = orderedProgresses[0];
					result.Variable.SynchronizeDeleteModel = orderedProgresses[1];
					break;
				}
				default:
				{
					result.Errors.Add($"Unexpected action type for Template operation '{operationId}': '{result.ActionType}'");
					break;
				}
				}
			}
			catch (Exception ex)
			{
				result.Errors.Add(ex.Message);
			}

			return result;
		}

		/// <summary>
		/// Runs the same pipeline for driver operations, with type ids 63, 64 and 65. Create
		/// reports five steps, while Modify and Delete report two each.
		/// </summary>
		public async Task<CreateDriverProgress> GetCreateDriverProgress(Guid operationId, CancellationToken ct)
		{
			// Init resulting status to return
			var result = new CreateDriverProgress { Errors = new List<string>(), OperationId = operationId };

			try
			{
				CreateDriverProgressVariable driverVariable = new CreateDriverProgressVariable();

				// Get operation informations
				var monitorOperation = await GetMonitorOperation(operationId, ct);

				// Set Operation Type
				result.OperationTypeId = monitorOperation.OperationTypeId;
				driverVariable.StepId = monitorOperation.RunningOperationElements.StepId;
				driverVariable.StatusId = monitorOperation.RunningOperationElements.StatusId;

				// Use Operation Type to set action type of running operation
				switch (monitorOperation.OperationTypeId)
				{
				case 63:
					result.ActionType = ActionType.Create;
					break;
				case 64:
					result.ActionType = ActionType.Delete;
					break;
				case 65:
					result.ActionType = ActionType.Modify;
					break;
				default:
					result.Errors.Add($"Unknown Operation type:  '{monitorOperation.OperationTypeId}'");
					break;
				}

				// Parse Logs
				if (monitorOperation.RunningOperationElements.Logs != null)
				{
					foreach (var frontLog in monitorOperation.RunningOperationElements.Logs)
					{
						this.ParseDriverProgressLog(ref driverVariable, frontLog);
					}
				}

				result.Variable = driverVariable;

				// As with templates, any action that is neither Create nor Delete uses the modify
				// order.
				var orderedProgresses = (result.ActionType == ActionType.Create ? result.GetOrderedProgressesCreate() : (result.ActionType == ActionType.Delete ? result.GetOrderedProgressesDelete() : result.GetOrderedProgressesModify()));
				var partialInformation = false;

				for (int i = 0; i < orderedProgresses.Length; i++)
				{
					if (orderedProgresses[i] != null)
					{
						continue;
					}

					partialInformation = true;
					orderedProgresses[i] = new ProgressDetails
					{
						Progress = i - 1 < 0 ? ItemProgress.Unknown : (orderedProgresses[i - 1].Progress == ItemProgress.Success || orderedProgresses[i - 1].Progress == ItemProgress.Failed ? ItemProgress.Unknown : ItemProgress.Waiting),
						Reason = null,
						Value = null
					};
				}

				if (result.Variable.StepId == Const.STEP_END && partialInformation)
				{
					for (int i = 0; i < orderedProgresses.Length; i++)
					{
						if (result.Variable.StatusId == Const.STATUS_OP_SUCCESS)
						{
							// In case of final success status, add missing progress with progress waiting
							if (orderedProgresses[i].Progress == ItemProgress.Waiting || orderedProgresses[i].Progress == ItemProgress.Unknown)
							{
								orderedProgresses[i].Progress = ItemProgress.Failed;
								orderedProgresses[i].Reason = "No progress feedback found for this action.";
							}
						}
						else
						{
							// In case of any fatal status, add missing progress with progress unknown
							if (orderedProgresses[i].Progress == ItemProgress.Unknown)
							{
								orderedProgresses[i].Progress = ItemProgress.Failed;
								orderedProgresses[i].Reason = "No progress feedback found for this action. A fatal error may have occured during this step and failed the operation.";
							}
						}
					}
				}

				switch (result.ActionType)
				{
				case ActionType.Create:
				{
					Contract.Assert(orderedProgresses.Length == 5);
					result.Variable.AddDriver = orderedProgresses[0];
					result.Variable.SynchronizeAddDriver = orderedProgresses[1];
					result.Variable.AddModel = orderedProgresses[2];
					result.Variable.SynchronizeAddModel = orderedProgresses[3];
					result.Variable.AddUniversalQueue = orderedProgresses[4];
					break;
				}
				case ActionType.Modify:
				case ActionType.ModifyName:
				case ActionType.ModifyNamePnP:
				{
					Contract.Assert(orderedProgresses.Length == 2);
					result.Variable.ModifyDriver = orderedProgresses[0];
					result.Variable.SynchronizeModifyDriver = orderedProgresses[1];
					break;
				}
				case ActionType.Delete:
				{
					Contract.Assert(orderedProgresses.Length == 2);
					result.Variable.DeleteDriver = orderedProgresses[0];
					result.Variable.SynchronizeDeleteDriver = orderedProgresses[1];
					break;
				}
				}
			}
			catch (Exception ex)
			{
				result.Errors.Add(ex.Message);
			}

			return result;
		}
		
		/// <summary>
		/// Starts GetStatusAndLogs first and awaits it only after its own select, so the two
		/// queries overlap. If no operation row matches, the header fields keep their defaults and
		/// the step, status and logs still come from the join.
		/// </summary>
		public async Task<MonitorOperationViewModel> GetMonitorOperation(Guid operationId, CancellationToken ct)
		{
			// Init monitor operation result
			var result = new MonitorOperationViewModel();
			result.Id = operationId;
			var statusAndLogTask = GetStatusAndLogs(operationId, ct);

			string selectColumns = "opeTYPEID, opeUSER, opeBEGINDATE";

			var query = SQLProxy.CreateSelectQuery(selectColumns, Repository.WmpsOperations);
			query.AddWhereEQ("opeID", operationId);

			using (var reader = await SQLProxy.ExecuteReaderAsync(query, CommandBehavior.CloseConnection, ct))
			{
				if (reader.HasRows && await reader.ReadAsync(ct))
				{
					// Null columns fall back to type id 2, "Unknown user" and the current time.
					result.OperationTypeId = reader.GetFieldInt(0, 2);
					result.User = reader.GetFieldString(1, "Unknown user");
					result.StartDate = reader.GetFieldDate(2, DateTime.Now);
				}
			}

			result.RunningOperationElements = await statusAndLogTask;

			return result;
		}
		
		/// <summary>
		/// Follows another operation until it ends, copies its log lines into ownOperation with the
		/// source "monitor_external_operation", and returns its final StatusId. It polls every 1.5
		/// seconds while StepId is below STEP_END. Any exception inside, cancellation included, is
		/// written as an error log on ownOperation and turned into the returned status 20.
		/// </summary>
		public async Task<int> AwaitForOperation(Guid ownOperation, Guid operationId, CancellationToken ct)
		{
			try
			{
				var ownLogs = new List<OperationLogModel>();
				var operation = await GetStatusAndLogs(operationId, ct);

				// Lines already present at the first read are copied before polling begins, and
				// ownLogs records them so they are not copied again.
				if (operation.Logs != null && operation.Logs.Count > 0)
				{
					ownLogs.AddRange(operation.Logs);

					foreach (var ownLog in ownLogs)
					{
						await WriteLogAsync(ownOperation, ownLog.Message, "monitor_external_operation", ownLog.MessageTypeId, ct);
					}
				}
				
				// When the first read found no log row, StepId holds the initial value of
				// RunningOperationElements, and that value alone decides whether polling starts.
				while (operation.StepId < Const.STEP_END)
				{
					ct.ThrowIfCancellationRequested();

					await Task.Delay(TimeSpan.FromMilliseconds(1500));

					operation = await GetStatusAndLogs(operationId, ct);

					// A null Logs means the join returned nothing, so step and status are read
					// from the operation row alone. An advancement StepId of -1 means that row is
					// missing too, and the thrown exception ends monitoring through the catch.
					if (operation.Logs == null)
					{
						// No log row yet: read step and status from the operation row alone.
						var advancement = await GetOperationAdvancementTask(operationId, ct);
						if (advancement.StepId == -1) throw new InvalidOperationException($"Operation '{operationId}' was not found.");
						operation.StepId = advancement.StepId;
						operation.StatusId = advancement.StatusId;
						operation.Logs = new List<OperationLogModel>();
					}

					foreach (var log in operation.Logs)
					{
						// Deduplicates by log Id with a linear search through every line seen so
						// far, so each new line is copied once, in the order the query returns
						// them.
						if (ownLogs.FirstOrDefault(l => l.Id == log.Id) == null)
						{
							ownLogs.Add(log);
							await WriteLogAsync(ownOperation, log.Message, "monitor_external_operation", log.MessageTypeId, ct);
						}
					}
				}

				return operation.StatusId;
			}
			catch (Exception ex)
			{
				await WriteLogAsync(ownOperation, $"An unexpected error occured while monitoring operation '{operationId}'. Error was: '{ex.Message}'", "monitor_external_operation", Const.MESSAGE_TYPE_ERROR, ct);
				return 20;
			}
		}

		/// <summary>
		/// Reads the step, status and every log line of one operation with a single inner join of
		/// operations and logs. With no log rows the join is empty, so Logs stays null and StepId
		/// and StatusId are never assigned, which callers test for through the null Logs.
		/// </summary>
		public async Task<RunningOperationElements> GetStatusAndLogs(Guid operationId, CancellationToken ct)
		{
			var result = new RunningOperationElements();
			string opeColumns = "opeSTEPID, opeSTATUSID";
			string logColumns = "logID, logDATE, logMESSAGE, logMESSAGETYPEID, logSOURCE";

			var query = SQLProxy.CreateSelectQuery(opeColumns + ", " + logColumns, Repository.WmpsOperations);
			query.AddInnerJoin(Repository.WmpsLogs, "opeID", "logOPERATIONID");
			query.AddWhereEQ("opeID", operationId);

			using (var reader = await SQLProxy.ExecuteReaderAsync(query, CommandBehavior.CloseConnection, ct))
			{
				var firstTime = true;
				while (reader.HasRows && await reader.ReadAsync(ct))
				{
					// Step and status are taken from the first row only, because every joined row
					// repeats the same operation columns. Null values fall back to the
					// pre-processing step and the failure status.
					if (firstTime)
					{
						result.StepId = reader.GetFieldInt(0, Const.STEP_PRE_PROC);
						result.StatusId = reader.GetFieldInt(1, Const.STATUS_OP_FAILURE);
						result.Logs = new List<OperationLogModel>();

						firstTime = false;
					}

					// Reader positions follow the select list: 0 and 1 are the operation columns,
					// and 2 to 6 are the log columns in the order of logColumns.
					result.Logs.Add(new OperationLogModel
					{
						OperationId = operationId,
						Id = reader.GetFieldInt(2, -1), // LogId
						Date = reader.GetFieldDate(3),
						Message = reader.GetFieldString(4, string.Empty),
						MessageTypeId = reader.GetFieldInt(5, Const.MESSAGE_TYPE_ERROR),
						Source = reader.GetFieldString(6, "Unknown")
					});
				}
			}

			return result;
		}

		/// <summary>
		/// Loads summary fields for the given ids, newest first. Ids that match no row are simply
		/// absent from the list. Null columns default to type 2, "Unknown user", the current time,
		/// the failure status and the post-processing step.
		/// </summary>
		public async Task<List<OperationLite>> GetOperationsLite(List<Guid> operationIds, CancellationToken ct)
		{
			var list = new List<OperationLite>();
			string selectColumns = "opeID, opeTYPEID, opeUSER, opeBEGINDATE, opeSTATUSID, opeSTEPID";

			var query = SQLProxy.CreateSelectQuery(selectColumns, Repository.WmpsOperations);
			query.AddWhereIN("opeID", operationIds);
			query.OrderedBy("opeBEGINDATE DESC");

			using (var reader = await SQLProxy.ExecuteReaderAsync(query, CommandBehavior.CloseConnection, ct))
			{
				while (reader.HasRows && await reader.ReadAsync(ct))
				{
					list.Add(new OperationLite
					{
						OperationId = reader.GetFieldGuid(0),
						OperationTypeId = reader.GetFieldInt(1, 2),
						User = reader.GetFieldString(2, "Unknown user"),
						StartDate = reader.GetFieldDate(3, DateTime.Now),
						StatusId = reader.GetFieldInt(4, Const.STATUS_OP_FAILURE),
						StepId = reader.GetFieldInt(5, Const.STEP_POST_PROC)
					});
				}
			}

			return list;
		}

		/// <summary>
		/// Selects all log columns and reads them by position, so it depends on the logs table's
		/// column order: id, operation id, date, message type, message and source. No ordering is
		/// requested, so rows come back in whatever order the database returns.
		/// </summary>
		public async Task<List<OperationLogLine>> GetLogs(Guid operationId, CancellationToken ct)
		{
			var list = new List<OperationLogLine>();

			var query = SQLProxy.CreateSelectQuery("*", Repository.WmpsLogs);
			query.AddWhereEQ("logOPERATIONID", operationId);

			using (var reader = await SQLProxy.ExecuteReaderAsync(query, CommandBehavior.CloseConnection, ct))
			{
				while (reader.HasRows && await reader.ReadAsync(ct))
				{
					var log = new OperationLogLine
					{
						Id = reader.GetFieldInt(0, -1), // LogId
						OperationId = reader.GetFieldGuid(1), // LogOperationId
						Date = reader.GetFieldDate(2, DateTime.MinValue),
						MessageTypeId = reader.GetFieldInt(3, Const.MESSAGE_TYPE_INFO),
						Message = reader.GetFieldString(4, string.Empty),
						Source = reader.GetFieldString(5, string.Empty)
					};

					list.Add(log);
				}
			}

			return list;
		}

		/// <summary>
		/// Returns (-1, -1) when no operation row matches, and AwaitForOperation treats a StepId of
		/// -1 as a missing operation. A matching row with null columns yields the pre-processing
		/// step and the failure status instead.
		/// </summary>
		public async Task<(int StepId, int StatusId)> GetOperationAdvancementTask(Guid operationId, CancellationToken ct)
		{
			var result = (StepId: -1, StatusId: -1);

			var query = SQLProxy.CreateSelectQuery(new string[] { "opeSTEPID", "opeSTATUSID" }, Repository.WmpsOperations);
			query.AddWhereEQ("opeID", operationId);
			using (var reader = await SQLProxy.ExecuteReaderAsync(query, CommandBehavior.CloseConnection, ct))
			{
				if (reader.HasRows && await reader.ReadAsync(ct))
				{
					result.StepId = reader.GetFieldInt(0, Const.STEP_PRE_PROC);
					result.StatusId = reader.GetFieldInt(1, Const.STATUS_OP_FAILURE);
				}
				else
				{
					if (Sioux.IsWarning) Sioux.Warning($"Get operation advancement on unexisting operation {operationId}");
				}
			}

			return result;
		}

		/// <summary>
		/// opeUSER holds a "type;name" pair, and this method replaces only the name part. "X;Old"
		/// becomes "X;New". A value with no semicolon, or with several, becomes "PnP;New". A
		/// missing row or null column reads as ";" and becomes ";New". The update then runs without
		/// checking how many rows it changed.
		/// </summary>
		public async Task UpdateOperationPrinterNameAsync(Guid operationId, string printerName, CancellationToken ct)
		{
			var selectQuery = SQLProxy.CreateSelectQuery(new string[] { "opeUSER" }, Repository.WmpsOperations);
			selectQuery.AddWhereEQ("opeID", operationId);

			string tmpValue;
			using (var reader = await SQLProxy.ExecuteReaderAsync(selectQuery, CommandBehavior.CloseConnection, ct))
			{
				if (reader.HasRows && await reader.ReadAsync(ct))
				{
					tmpValue = reader.GetFieldString(0, ";");
				}
				else
				{
					tmpValue = ";";
				}
			}

			var valueSplited = tmpValue.Split(';');

			if (valueSplited.Length != 2)
			{
				valueSplited = new string[] { "PnP", printerName };
			}
			else
			{
				valueSplited[1] = printerName;
			}

			tmpValue = valueSplited[0] + ";" + valueSplited[1];

			var updateQuery = SQLProxy.CreateUpdateQuery(Repository.WmpsOperations.TableName);
			updateQuery.AddSetValue("opeUSER", tmpValue);
			updateQuery.AddWhereEQ("opeID", operationId);

			await SQLProxy.ExecuteNonQueryAsync(updateQuery, ct);
		}

		/// <summary>
		/// Sets only the columns whose argument has a value. Reaching step 4 also stamps opeENDDATE
		/// with the current time, which the list methods use for the time since the end. Throws
		/// when the update does not touch exactly one row, for example when operationId is unknown.
		/// </summary>
		internal async Task UpdateOperationAsync(Guid operationId, int? stepId, int? statusId, CancellationToken ct)
		{
			var query = SQLProxy.CreateUpdateQuery(Repository.WmpsOperations.TableName);

			if (stepId.HasValue)
			{
				query.AddSetValue("opeSTEPID", stepId.Value);

				if (stepId.Value == 4)
				{
					query.AddSetValue("opeENDDATE", DateTime.Now);
				}
			}

			if (statusId.HasValue)
			{
				query.AddSetValue("opeSTATUSID", statusId.Value);
			}

			query.AddWhereEQ("opeID", operationId);

			int affectedLines = await SQLProxy.ExecuteNonQueryAsync(query, ct);

			if (affectedLines != 1)
			{
				var message = $"Unexpected number of rows affected by Update Queue query. Expected: 1, but was {affectedLines}";

				if (Sioux.IsError)
				{
					Sioux.Error(message);
				}

				throw new Exception(message);
			}
		}

		/// <summary>
		/// Counts an operation as good when its status is STATUS_OP_SUCCESS or 2, or when it has
		/// not reached STEP_END and began after the cutoff. With a 10:00 cutoff, an operation short
		/// of STEP_END that began at 10:05 is good, while one that began at 9:50 is not.
		/// </summary>
		private bool IsOperationRunningOrSucces(int statusId, int stepId, DateTime beginDate, DateTime fiftenMinutsAgo)
		{
			return statusId == Const.STATUS_OP_SUCCESS || statusId == 2 || (stepId != Const.STEP_END && beginDate > fiftenMinutsAgo);
		}

		/// <summary>
		/// Takes the cutoff from the current time. Callers that judge many rows pass their own
		/// cutoff to the other overloads so that every row is compared to one instant.
		/// </summary>
		private bool IsOperationRunningOrSucces(int statusId, int stepId, DateTime beginDate)
		{
			var fifteenMinutsAgo = DateTime.Now.AddMinutes(-15);
			return IsOperationRunningOrSucces(statusId, stepId, beginDate, fifteenMinutsAgo);
		}

		private bool IsOperationRunningOrSucces(InChartOperation op)
		{
			return IsOperationRunningOrSucces(op.StatusId, op.StepId, op.BeginDate);
		}

		private bool IsOperationRunningOrSucces(InChartOperation op, DateTime fifteenMinutsAgo)
		{
			return IsOperationRunningOrSucces(op.StatusId, op.StepId, op.BeginDate, fifteenMinutsAgo);
		}

		/// <summary>
		/// Counts good and failed operations per time bucket for a chart. The query restricts begin
		/// dates to the chosen period, and the buckets are then counted in memory. Keys are "HH:mm"
		/// for hourly buckets and "dd/MM" for daily ones, inserted in ascending time order.
		/// </summary>
		public async Task<Dictionary<string, OperationChartValue>> GetOperationsChartValues(Abscissa abscissa, CancellationToken ct)
		{
			var result = new Dictionary<string, OperationChartValue>();


			var selectQuery = SQLProxy.CreateSelectQuery(new string[] {"opeSTEPID", "opeSTATUSID", "opeBEGINDATE"}, Repository.WmpsOperations);

			DateTime todayDate = DateTime.Now.Date;

			switch (abscissa)
			{
			// Today starts at local midnight with no upper bound. Yesterday is the half-open day
			// ending at midnight. LastSevenDays starts six days before midnight, which with today
			// makes seven days.
			case Abscissa.Today:
				selectQuery.AddWhereGE("opeBEGINDATE", todayDate);
				break;

			case Abscissa.Yesterday:
				selectQuery.AddWhereGE("opeBEGINDATE", todayDate.AddDays(-1));
				selectQuery.AddWhereLT("opeBEGINDATE", todayDate);
				break;

			case Abscissa.LastSevenDays:
				selectQuery.AddWhereGE("opeBEGINDATE", todayDate.AddDays(-6));
				break;

			default:
				// An unsupported abscissa is rejected before any query runs.
				throw new ArgumentOutOfRangeException(nameof(abscissa), abscissa, $"Abscissa {abscissa} is not supported for graph values.");
			}

			var operations = new List<InChartOperation>();

			using (var reader = await SQLProxy.ExecuteReaderAsync(selectQuery, CommandBehavior.CloseConnection, ct))
			{
				while (reader.HasRows && await reader.ReadAsync(ct))
				{
					operations.Add(new InChartOperation
					{
						BeginDate = reader.GetFieldDate(2),
						StepId = reader.GetFieldInt(0, Const.STEP_PRE_PROC),
						StatusId = reader.GetFieldInt(1, Const.STATUS_OP_FAILURE)
					});
				}
			}

			var fifteenMinutsAgo = DateTime.Now.AddMinutes(-15); // not pretty but make the LINQ query faster

			switch (abscissa)
			{
			case Abscissa.Today:
				{
					// Adds one bucket per hour, from midnight through the hour that contains now,
					// each counting begin dates in [start, start + 1 hour). At 14:20 this gives 15
					// keys, 00:00 to 14:00. Count runs immediately, so the lambdas see the current
					// bucket start before it advances.
					var currentAbscissaValue = todayDate;
					while (currentAbscissaValue < DateTime.Now)
					{
						result.Add(currentAbscissaValue.ToString("HH:mm"), new OperationChartValue
						{
							SuccesCount = operations.Count(op => op.BeginDate >= currentAbscissaValue && op.BeginDate < currentAbscissaValue.AddHours(1) && IsOperationRunningOrSucces(op, fifteenMinutsAgo)),
							ErrorCount = operations.Count(op => op.BeginDate >= currentAbscissaValue && op.BeginDate < currentAbscissaValue.AddHours(1) && !IsOperationRunningOrSucces(op, fifteenMinutsAgo))
						});

						currentAbscissaValue = currentAbscissaValue.AddHours(1);
					}

					break;
				}
			case Abscissa.Yesterday:
				{
					// Produces 24 hourly buckets covering yesterday, keyed 00:00 to 23:00.
					var currentAbscissaValue = todayDate.AddDays(-1);
					while (currentAbscissaValue < todayDate)
					{
						result.Add(currentAbscissaValue.ToString("HH:mm"), new OperationChartValue
						{
							SuccesCount = operations.Count(op => op.BeginDate >= currentAbscissaValue && op.BeginDate < currentAbscissaValue.AddHours(1) && IsOperationRunningOrSucces(op, fifteenMinutsAgo)),
							ErrorCount = operations.Count(op => op.BeginDate >= currentAbscissaValue && op.BeginDate < currentAbscissaValue.AddHours(1) && !IsOperationRunningOrSucces(op, fifteenMinutsAgo))
						});

						currentAbscissaValue = currentAbscissaValue.AddHours(1);
					}

					break;
				}
			case Abscissa.LastSevenDays:
				{
					// Produces seven daily buckets, from six days ago through today. Within seven
					// days the "dd/MM" keys cannot repeat, which matters because Dictionary.Add
					// throws on a duplicate key.
					var currentAbscissaValue = todayDate.AddDays(-6);
					while (currentAbscissaValue < DateTime.Now)
					{
						result.Add(currentAbscissaValue.ToString("dd/MM"), new OperationChartValue
						{
							SuccesCount = operations.Count(op => op.BeginDate >= currentAbscissaValue && op.BeginDate < currentAbscissaValue.AddDays(1) && IsOperationRunningOrSucces(op, fifteenMinutsAgo)),
							ErrorCount = operations.Count(op => op.BeginDate >= currentAbscissaValue && op.BeginDate < currentAbscissaValue.AddDays(1) && !IsOperationRunningOrSucces(op, fifteenMinutsAgo))
						});

						currentAbscissaValue = currentAbscissaValue.AddDays(1);
					}

					break;
				}
			default:
				throw new ArgumentOutOfRangeException(nameof(abscissa), abscissa, $"Abscissa {abscissa} is not supported for graph values.");
			}
			return result;
		}

		/// <summary>
		/// Lists operations that began more than 15 minutes ago or reached step 4, and that have no
		/// end date or ended more than 15 seconds ago, newest first. Each row's opeUSER is split
		/// into a type and a queue name, and IsSucces uses the same 15-minute cutoff.
		/// </summary>
		public async Task<List<OperationLightViewModel>> GetLastFinishedOperations(int maxListCount, CancellationToken ct)
		{
			var fifteenMinuteAgo = DateTime.Now.AddMinutes(-15);
			var fifteenSecondAgo = DateTime.Now.AddSeconds(-15);

			var operations = new List<OperationLightViewModel>();

			var selectQuery = SQLProxy.CreateSelectQuery(new string[] {"opeID", "opeUSER", "opeSERVERFQDN", "opeBEGINDATE", "opeENDDATE", "opeSTEPID", "opeSTATUSID", "opeTYPEID"}, Repository.WmpsOperations);
			// Dates in these conditions are rendered by SqlHelper for the proxy's database type,
			// because the conditions are passed as raw text.
			selectQuery.AddWhereOR("opeBEGINDATE < " + SqlHelper.DateToString(fifteenMinuteAgo, SQLProxy.Type), "opeSTEPID = 4");
			selectQuery.AddWhereOR("opeENDDATE is null", "opeENDDATE < " + SqlHelper.DateToString(fifteenSecondAgo, SQLProxy.Type));
			selectQuery.OrderedBy("opeBEGINDATE DESC");

			// A maxListCount of zero or less returns every matching row.
			if (maxListCount > 0)
			{
				selectQuery.Take(maxListCount);
			}

			try
			{
				using (var reader = await SQLProxy.ExecuteReaderAsync(selectQuery, CommandBehavior.CloseConnection, ct))
				{
					while (reader.HasRows && await reader.ReadAsync(ct))
					{
						var beginDate = reader.GetFieldDate(3);
						var endDate = reader.GetFieldDateNullable(4);
						string user = reader.GetFieldString(1, string.Empty);
						// opeUSER is split on ';'. Exactly two parts give the type shown as User
						// plus the queue name; anything else shows "PnP" with no queue name.
						string[] userSplit = user.Split(';');
						string printingTypeName, queueName;
						if (userSplit.Length == 2)
						{
							printingTypeName = userSplit[0];
							queueName = userSplit[1];
						}
						else
						{
							printingTypeName = "PnP";
							queueName = string.Empty;
						}
						// TimeElapsedSinceEnded is zero for an operation without an end date.
						// IsSucces is computed just after the object is built.
						var item = new OperationLightViewModel
						{
							Id = reader.GetFieldGuid(0),
							User = printingTypeName,
							Server = reader.GetFieldString(2, string.Empty),
							QueueName = queueName,
							TimeElapsedSinceStarted = (DateTime.Now - beginDate),
							TimeElapsedSinceEnded = endDate.HasValue ? (DateTime.Now - endDate.Value) : TimeSpan.Zero,
							StepId = reader.GetFieldInt(5, Const.STEP_PRE_PROC),
							StatusId = reader.GetFieldInt(6, Const.STATUS_OP_FAILURE),
							IsSucces = false,
							OperationTypeId = reader.GetFieldInt(7, 1),
						};
						item.IsSucces = IsOperationRunningOrSucces(item.StatusId, item.StepId, beginDate, fifteenMinuteAgo);
						operations.Add(item);
					}
				}
			}
			catch (Exception ex)
			{
				// A failed query is logged with its SQL, and the rows read so far are returned, so
				// callers get a possibly empty list instead of an exception.
				if (Sioux.IsError) Sioux.Error("Something went wrong when trying to get last finished operations. Request was: [" + selectQuery.RawSql + "]", ex);
			}

			return operations;
		}

		/// <summary>
		/// Lists operations that began within the last 15 minutes and are either still below step 4
		/// or ended within the last 15 seconds, newest first. Rows are mapped exactly as in
		/// GetLastFinishedOperations, including the same error handling.
		/// </summary>
		public async Task<List<OperationLightViewModel>> GetRunningOrJustFinishedOperations(int maxListCount, CancellationToken ct)
		{
			var fifteenMinuteAgo = DateTime.Now.AddMinutes(-15);
			var fifteenSecondAgo = DateTime.Now.AddSeconds(-15);

			var operations = new List<OperationLightViewModel>();

			var selectQuery = SQLProxy.CreateSelectQuery(new string[] {"opeID", "opeUSER", "opeSERVERFQDN", "opeBEGINDATE", "opeENDDATE", "opeSTEPID", "opeSTATUSID", "opeTYPEID"}, Repository.WmpsOperations);
			selectQuery.AddWhereGT("opeBEGINDATE", fifteenMinuteAgo);
			selectQuery.AddWhereOR("opeSTEPID < 4", "opeENDDATE > " + SqlHelper.DateToString(fifteenSecondAgo, SQLProxy.Type));

			if (maxListCount > 0)
			{
				selectQuery.Take(maxListCount);
			}

			selectQuery.OrderedBy("opeBEGINDATE DESC");

			try
			{
				using (var reader = await SQLProxy.ExecuteReaderAsync(selectQuery, CommandBehavior.CloseConnection, ct))
				{
					while (reader.HasRows && await reader.ReadAsync(ct))
					{
						var beginDate = reader.GetFieldDate(3);
						var endDate = reader.GetFieldDateNullable(4);
						string user = reader.GetFieldString(1, string.Empty);
						string[] userSplit = user.Split(';');
						string printingTypeName, queueName;
						if (userSplit.Length == 2)
						{
							printingTypeName = userSplit[0];
							queueName = userSplit[1];
						}
						else
						{
							printingTypeName = "PnP";
							queueName = string.Empty;
						}
						var item = new OperationLightViewModel
						{
							Id = reader.GetFieldGuid(0),
							User = printingTypeName,
							Server = reader.GetFieldString(2, string.Empty),
							QueueName = queueName,
							TimeElapsedSinceStarted = (DateTime.Now - beginDate),
							TimeElapsedSinceEnded = endDate.HasValue ? (DateTime.Now - endDate.Value) : TimeSpan.Zero,
							StepId = reader.GetFieldInt(5, Const.STEP_PRE_PROC),
							StatusId = reader.GetFieldInt(6, Const.STATUS_OP_FAILURE),
							IsSucces = false,
							OperationTypeId = reader.GetFieldInt(7, 1),
						};
						item.IsSucces = IsOperationRunningOrSucces(item.StatusId, item.StepId, beginDate, fifteenMinuteAgo);
						operations.Add(item);
					}
				}
			}
			catch (Exception ex)
			{
				if (Sioux.IsError) Sioux.Error("An exception occured when trying to get Running operations. Request was: [" + selectQuery.RawSql + "].", ex);
			}

			return operations;
		}

		/// <summary>
		/// Applies the status, type, date-range and OnlyMine filters in SQL, then the queue name
		/// and server filters in memory. OnlyMine compares the whole opeUSER column with userName.
		/// A None status or type and null dates add no condition. Errors are logged, and whatever
		/// was read is still filtered and returned.
		/// </summary>
		public async Task<List<OperationViewModel>> GetFilteredOperations(OperationFilters filters, string userName, CancellationToken ct)
		{
			var operations = new List<OperationViewModel>();

			var selectQuery = SQLProxy.CreateSelectQuery(new string[] {"opeID", "opeUSER", "opeSERVERFQDN", "opeBEGINDATE", "opeENDDATE", "opeSTEPID", "opeSTATUSID", "opeTYPEID"}, Repository.WmpsOperations);

			if (filters.OperationStatus != Const.OperationStatus.None)
			{
				selectQuery.AddWhereEQ("opeSTATUSID", (int)filters.OperationStatus);
			}

			if (filters.OperationType != Const.OperationType.None)
			{
				selectQuery.AddWhereEQ("opeTYPEID", (int)filters.OperationType);
			}

			if (filters.StartedAfter != null)
			{
				selectQuery.AddWhereGE("opeBEGINDATE", filters.StartedAfter.Value);
			}

			if (filters.StartedBefore != null)
			{
				selectQuery.AddWhereLE("opeBEGINDATE", filters.StartedBefore.Value);
			}

			if (filters.OnlyMine)
			{
				selectQuery.AddWhereEQ("opeUSER", userName);
			}

			selectQuery.OrderedBy("opeBEGINDATE DESC");

			try
			{
				var fifteenMinutsAgo = DateTime.Now.AddMinutes(-15); // not pretty but make the LINQ query faster
				using (var reader = await SQLProxy.ExecuteReaderAsync(selectQuery, CommandBehavior.CloseConnection, ct))
				{
					while (reader.HasRows && await reader.ReadAsync(ct))
					{
						string user = reader.GetFieldString(1, string.Empty);
						string[] userSplit = user.Split(';');
						string printingTypeName, queueName;
						if (userSplit.Length == 2)
						{
							printingTypeName = userSplit[0];
							queueName = userSplit[1];
						}
						else
						{
							// Unlike the list methods, a value without exactly one ';' is shown as
							// it is rather than as "PnP".
							printingTypeName = user;
							queueName = string.Empty;
						}

						var resultViewModel = new OperationViewModel
						{
							Id = reader.GetFieldGuid(0),
							User = printingTypeName,
							ServerFqdn = reader.GetFieldString(2, string.Empty),
							QueueName = queueName,
							BeginDate = reader.GetFieldDate(3),
							EndDate = reader.GetFieldDateNullable(4),
							StatusId = reader.GetFieldInt(6, Const.STATUS_OP_FAILURE),
							StepId = reader.GetFieldInt(5, Const.STEP_PRE_PROC),
							IsSucces = false,
							OperationTypeId = reader.GetFieldInt(7, 1)
						};

						resultViewModel.IsSucces = IsOperationRunningOrSucces(resultViewModel.StatusId, resultViewModel.StepId, resultViewModel.BeginDate, fifteenMinutsAgo);

						operations.Add(resultViewModel);
					}
				}
			}
			catch (Exception ex)
			{
				if (Sioux.IsError) Sioux.Error("An exception occured when trying to get filtered operations. Request was: [" + selectQuery.RawSql + "].", ex);
			}

			// The queue and server filters are case-insensitive substring matches under the
			// invariant culture, applied after reading because QueueName only exists once opeUSER
			// has been split. Blank filters are ignored, and when both are set a row must match
			// both.
			var hasQueueName = !string.IsNullOrWhiteSpace(filters.QueueName);
			var hasServerFqdn = !string.IsNullOrWhiteSpace(filters.ServerFqdn);

			if (hasQueueName & hasServerFqdn)
			{
				operations = operations.Where(r => CultureInfo.InvariantCulture.CompareInfo.IndexOf(r.QueueName, filters.QueueName, CompareOptions.IgnoreCase) >= 0 && CultureInfo.InvariantCulture.CompareInfo.IndexOf(r.ServerFqdn, filters.ServerFqdn, CompareOptions.IgnoreCase) >= 0).ToList();
			}
			else if (hasQueueName)
			{
				operations = operations.Where(r => CultureInfo.InvariantCulture.CompareInfo.IndexOf(r.QueueName, filters.QueueName, CompareOptions.IgnoreCase) >= 0).ToList();
			}
			else if (hasServerFqdn)
			{
				operations = operations.Where(r => CultureInfo.InvariantCulture.CompareInfo.IndexOf(r.ServerFqdn, filters.ServerFqdn, CompareOptions.IgnoreCase) >= 0).ToList();
			}

			if (operations == null)
			{
				operations = new List<OperationViewModel>();
			}

			return operations;
		}

		/// <summary>
		/// Row projection used only by the chart counting, carrying the three columns that the
		/// bucket and success tests need.
		/// </summary>
		private sealed class InChartOperation
		{
			public DateTime BeginDate { get; set; }

			public int StepId { get; set; }

			public int StatusId { get; set; }
		}
	}
}
