/*
 * Runs one bulk import of print queues as a parent operation: it records the operation, starts a
 * child create operation for each queue to create and a child update operation for each queue to
 * update, and then waits for all of them to finish. No more than MaxParallelTasks children run at
 * once. When the limit is reached, it waits for one monitor task to finish before starting the
 * next child. Each child gets a polling task that logs its step and status changes under the
 * parent operation id. These monitor tasks share ChildOperationInfos and
 * ChildOperationAdvancements. The parent is always marked completed at the end, with success only
 * if no exception escaped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
using static Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.Const;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
	public class MotherTask
	{
		/// <summary>
		/// Holds one monitor task per started child, and each task yields that child's operation
		/// id; its Count is what gates new starts against MaxParallelTasks.
		/// </summary>
		public List<Task<Guid>> RunningTasks { get; set; }
		/// <summary>
		/// Maps a child operation id to the queue model it was started for, so progress log lines
		/// can show server, printer and model.
		/// </summary>
		private Dictionary<Guid, CreateQueueRequest> ChildOperationInfos { get; }
		/// <summary>
		/// Last seen step and status per child, compared on each poll so that only changes are
		/// logged.
		/// </summary>
		private Dictionary<Guid, (int StepId, int StatusId)> ChildOperationAdvancements { get; }
		public WatchdocContext Context { get; }
		public Guid OperationId { get; }
		public ImportQueuesValidity Queues { get; }
		public string User { get; }
		public int MaxParallelTasks { get; }
		/// <summary>
		/// Set once every queue has been tried, just before waiting for the monitors that are still
		/// running.
		/// </summary>
		public bool AllTasksStarted { get; private set; }

		public MotherTask(WatchdocContext context, ImportQueuesValidity queues, string user, int maxParallelTasks)
		{
			Queues = queues;
			User = user;
			// Used only as the initial capacity of the three collections.
			var total = queues.ToCreate.Count + queues.ToUpdate.Count;
			
			Context = context;
			// A zero limit is raised to one so the throttle in RunOperations can still start
			// children.
			if (maxParallelTasks == 0)
				maxParallelTasks = 1;
			MaxParallelTasks = maxParallelTasks;

			// A new id for each instance; callers use it as the key to find or cancel this run.
			OperationId = Guid.NewGuid();

			ChildOperationAdvancements = new Dictionary<Guid, (int, int)>(total);
			ChildOperationInfos = new Dictionary<Guid, CreateQueueRequest>(total);
			RunningTasks = new List<Task<Guid>>(total);
		}

		public async Task RunOperations(System.Threading.CancellationToken ct)
		{
			// Read by the finally block to choose the final status, so it stays false on any path
			// that throws.
			var isSucces = false;
			try
			{
				// The parent operation record must exist before any log or status update that
				// targets OperationId.
				await Context.WmpsOperationService.CreateOperationAsync(OperationId, OP_ADD_MULTI, ct, User, firstMessage: "Starting Multiple Create Queue.");
				if (Queues.ToCreate.Count > 0)
				{
					var createQueues = Queues.ToCreate.Select(c => c.PrinterName);
					var count = createQueues.Count(); //Query is executed here
					// At most 15 names are listed: with 20 queues the message reads "20 queues
					// don't exist..." followed by 15 names and "...".
					var isCountTooLong = count > 15;
					createQueues = createQueues.Take(15);

					var createQueuesString = string.Join(", ", createQueues);
					var createMessage = $"{count} queues don't exist and will be created: {createQueuesString}{(isCountTooLong ? "..." : "")}";
					await Context.WmpsOperationService.WriteLogAsync(OperationId, createMessage, "MASS CREATE", (int)MessageType.Information, ct);
				}

				await Context.WmpsOperationService.UpdateOperationAsync(OperationId, STEP_PROC, STATUS_OP_RUNNING, ct);
				foreach (var toCreatePrinterModel in Queues.ToCreate)
				{
					ct.ThrowIfCancellationRequested();
					// Below the limit, a child starts right away; otherwise the else branch first
					// frees a slot.
					if (RunningTasks.Count < MaxParallelTasks)
					{
						var (createQueueParams, error) = await Context.QueueInstallerService.StartCreateQueueOperation(toCreatePrinterModel, ct, userName: User, driverName: toCreatePrinterModel.DriverName, driverVersion: toCreatePrinterModel.DriverVersion);
						if (error == null && createQueueParams != null)
						{
							await Context.QueueInstallerService.CreateQueueMasterCommand(createQueueParams, ct);
							await Context.WmpsOperationService.WriteLogAsync(OperationId, $"Started Create queue operation for '{toCreatePrinterModel.PrinterName}' on server '{createQueueParams.Server?.Id}'", "CREATE", (int)MessageType.Information, ct);
							// The child is recorded before its monitor is created because the
							// monitor's first poll logs through AddMotherTaskLog, which indexes
							// this dictionary by the child id.
							ChildOperationInfos.Add(createQueueParams.OperationId, toCreatePrinterModel);
							RunningTasks.Add(MonitorOperation(createQueueParams.OperationId, ct));
						}
						else
						{
							// A child that fails to start is only logged and takes no slot, so the
							// loop goes on to the next queue.
							await Context.WmpsOperationService.WriteLogAsync(OperationId, $"Could not start queue creation for queue '{toCreatePrinterModel.PrinterName}'. Failed to get create queue params from create queue request. Error was: '{error}'", "CREATE", (int)MessageType.Failure, ct);
						}

					}
					else
					{
						// With MaxParallelTasks 2, the third queue waits here until one of the
						// first two monitors ends.
						var firstFinishedTask = await Task.WhenAny(RunningTasks);
						// Awaiting the finished task again rethrows its exception, if any, which
						// aborts the whole run through the catch below.
						await firstFinishedTask;
						RunningTasks.Remove(firstFinishedTask);
						var (createQueueParams, error) = await Context.QueueInstallerService.StartCreateQueueOperation(toCreatePrinterModel, ct, userName: User, driverName: toCreatePrinterModel.DriverName, driverVersion: toCreatePrinterModel.DriverVersion);
						if (error == null && createQueueParams != null)
						{
							await Context.QueueInstallerService.CreateQueueMasterCommand(createQueueParams, ct);
							await Context.WmpsOperationService.WriteLogAsync(OperationId, $"Started Create queue operation for '{toCreatePrinterModel.PrinterName}' on server '{createQueueParams.Server?.Id}'", "CREATE", (int)MessageType.Information, ct);
							ChildOperationInfos.Add(createQueueParams.OperationId, toCreatePrinterModel);
							RunningTasks.Add(MonitorOperation(createQueueParams.OperationId, ct));
						}
						else
						{
							await Context.WmpsOperationService.WriteLogAsync(OperationId, $"Could not start queue creation for queue '{toCreatePrinterModel.PrinterName}'. Failed to get create queue params from create queue request. Error was: '{error}'", "CREATE", (int)MessageType.Failure, ct);
						}
					}
				}
				// The update phase, with its message and the STEP_POST_PROC step change, runs only
				// when there are queues to update.
				if (Queues.ToUpdate.Count > 0)
				{
					var updateQueues = Queues.ToUpdate.Select(c => c.Item1.PrinterName);
					var count = updateQueues.Count(); //Query is executed here
					var isCountTooLong = count > 15;
					updateQueues = updateQueues.Take(15);

					var updateQueuesString = string.Join(", ", updateQueues);
					var createMessage = $"{count} queues already exists and will be Updated (Recreated if no changes, modified if any changes, transfered to an other server if target server differs from original serverr) : {updateQueuesString}{(isCountTooLong ? "..." : "")}";
					await Context.WmpsOperationService.WriteLogAsync(OperationId, createMessage, "MASS UPDATE", (int)MessageType.Information, ct);
					await Context.WmpsOperationService.UpdateOperationAsync(OperationId, STEP_POST_PROC, STATUS_OP_RUNNING, ct);
					foreach (var toUpdatePrinterModels in Queues.ToUpdate)
					{
						// An entry missing either model is logged as a failure and skipped without
						// taking a slot.
						if (toUpdatePrinterModels.actual == null || toUpdatePrinterModels.original == null)
						{
							await Context.WmpsOperationService.WriteLogAsync(OperationId, $"Failed to StartUpdateQueueOperation for queue '{toUpdatePrinterModels.actual?.PrinterName}'. Reason: 'Invalid model for printer update. One of the following is null. actual:'{toUpdatePrinterModels.actual?.ToString()}';original:'{toUpdatePrinterModels.original?.ToString()}''", "MASS UPDATE", (int)MessageType.Failure, ct);
						}
						else
						{
							ct.ThrowIfCancellationRequested();
							if (RunningTasks.Count < MaxParallelTasks)
							{
								// errorCode equal to OP_MOVE_UNIT marks a move to
								// another server, which switches the log tag and message.
								var (createQueueParams, error, errorCode) = await Context.QueueInstallerService.StartUpdateQueueOperation(toUpdatePrinterModels.actual, toUpdatePrinterModels.original.Id, toUpdatePrinterModels.original.ServerId, ct, userName: User, driverName: toUpdatePrinterModels.actual.DriverName, driverVersion: toUpdatePrinterModels.actual.DriverVersion, calculateOwnConfig: true);
								if (error != null || createQueueParams == null)
								{
									await Context.WmpsOperationService.WriteLogAsync(OperationId, $"Failed to StartUpdateQueueOperation for queue '{toUpdatePrinterModels.actual.PrinterName}'. Reason: '{error}'. Watchdoc Id: '{toUpdatePrinterModels.original.Id}'. Origin server: '{toUpdatePrinterModels.original.ServerId}'. CreateQueueParams (if any):{createQueueParams?.ToString()}", errorCode == OP_MOVE_UNIT ? "TRANSFERT" : "UPDATE", (int)MessageType.Failure, ct);
								}
								else
								{
									// The move-or-update code returned by
									// StartUpdateQueueOperation is passed on so the master command
									// can act on it.
									Context.QueueInstallerService.UpdateQueueMasterCommand(createQueueParams, toUpdatePrinterModels.original.Id, toUpdatePrinterModels.original.ServerId, errorCode, User);
									await Context.WmpsOperationService.WriteLogAsync(OperationId, $"Started {(errorCode == OP_MOVE_UNIT ? $"transfert operation for queue {toUpdatePrinterModels.actual.PrinterName} from server '{toUpdatePrinterModels.original.ServerId}' to '{toUpdatePrinterModels.actual.ServerId}'" : $"Update operation for printer '{toUpdatePrinterModels.actual.PrinterName}'")}", errorCode == OP_MOVE_UNIT ? "TRANSFERT" : "UPDATE", (int)MessageType.Information, ct);
									ChildOperationInfos.Add(createQueueParams.OperationId, toUpdatePrinterModels.actual);
									RunningTasks.Add(MonitorOperation(createQueueParams.OperationId, ct));
								}
							}
							else
							{
								var firstFinishedTask = await Task.WhenAny(RunningTasks);
								await firstFinishedTask;
								RunningTasks.Remove(firstFinishedTask);
								var (createQueueParams, error, errorCode) = await Context.QueueInstallerService.StartUpdateQueueOperation(toUpdatePrinterModels.actual, toUpdatePrinterModels.original.Id, toUpdatePrinterModels.original.ServerId, ct, userName: User, driverName: toUpdatePrinterModels.actual.DriverName, driverVersion: toUpdatePrinterModels.actual.DriverVersion, calculateOwnConfig: true);
								if (error != null || createQueueParams == null)
								{
									await Context.WmpsOperationService.WriteLogAsync(OperationId, $"Failed to StartUpdateQueueOperation for queue '{toUpdatePrinterModels.actual.PrinterName}'. Reason (if any): '{error}'. Watchdoc Id: '{toUpdatePrinterModels.original.Id}'. Origin server: '{toUpdatePrinterModels.original.ServerId}'. CreateQueueParams (if any):{createQueueParams?.ToString()}", errorCode == OP_MOVE_UNIT ? "TRANSFERT" : "UPDATE", (int)MessageType.Failure, ct);
								}
								else
								{
									Context.QueueInstallerService.UpdateQueueMasterCommand(createQueueParams, toUpdatePrinterModels.original.Id, toUpdatePrinterModels.original.ServerId, errorCode, User);
									await Context.WmpsOperationService.WriteLogAsync(OperationId, $"Started {(errorCode == OP_MOVE_UNIT ? $"Transfert operation for queue {toUpdatePrinterModels.actual.PrinterName} from server '{toUpdatePrinterModels.original.ServerId}' to '{toUpdatePrinterModels.actual.ServerId}'" : $"Update operation for printer '{toUpdatePrinterModels.actual.PrinterName}'")}", errorCode == OP_MOVE_UNIT ? "TRANSFERT" : "UPDATE", (int)MessageType.Information, ct);
									ChildOperationInfos.Add(createQueueParams.OperationId, toUpdatePrinterModels.actual);
									RunningTasks.Add(MonitorOperation(createQueueParams.OperationId, ct));
								}
							}
						}
					}
				}
				// The create and update loops share RunningTasks, so monitors started for creates
				// may still be running here.
				AllTasksStarted = true;
				// Rethrows the first fault from any monitor, which turns the final status into
				// failure.
				await Task.WhenAll(RunningTasks);

				isSucces = true;
			}
			catch (Exception ex)
			{
				// Cancellation also ends up here, as the OperationCanceledException from
				// ThrowIfCancellationRequested or Task.Delay. CancellationToken.None lets the log
				// write go through even when ct is already cancelled.
				await Context.WmpsOperationService.WriteLogAsync(OperationId, $"An unexpected error ocurred while monitoring child operations. Message: '{ex.Message}'", "Exception", (int)MessageType.Error, System.Threading.CancellationToken.None);
				isSucces = false;
			}
			finally
			{
				await Context.WmpsOperationService.WriteLogAsync(OperationId, $"Operation done. ", string.Empty, (int)MessageType.Information, System.Threading.CancellationToken.None);
				// The parent is always moved to the completed step; only the status depends on
				// isSucces.
				await Context.WmpsOperationService.UpdateOperationAsync(OperationId, (int)OperationStep.Completed, isSucces ? STATUS_OP_SUCCESS : STATUS_OP_FAILURE, System.Threading.CancellationToken.None);
			}
		}

		/// <summary>
		/// Polls a child every 2 seconds until its step id is 4, or until 20 minutes have passed.
		/// In both cases it returns the child id normally, so a timeout is not reported as an error
		/// here.
		/// </summary>
		private async Task<Guid> MonitorOperation(Guid childOperation, System.Threading.CancellationToken ct)
		{
			var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(20));
			// The timeout is only checked between polls; a cancelled ct ends the loop by throwing
			// from Task.Delay.
			for (var operationAdvancement = await GetOperationAdvancement(childOperation, ct); operationAdvancement != 4 && !timeout.IsCancellationRequested; operationAdvancement = await GetOperationAdvancement(childOperation, ct))
				await Task.Delay(2000, ct);
			
			return childOperation;
		}

		/// <summary>
		/// Reads a child's current step and status, logs it the first time and on each change,
		/// stores it as the latest state, and returns the step id for the polling loop.
		/// </summary>
		private async Task<int> GetOperationAdvancement(Guid operationId, System.Threading.CancellationToken ct)
		{
			var operationAdvancement = await Context.WmpsOperationService.GetOperationAdvancementTask(operationId, ct);
			var statusStr = Const.GetOperationStatusRaw(operationAdvancement.StatusId);
			if (ChildOperationAdvancements.ContainsKey(operationId))
			{
				//if the step or the status changed, we log the new state
				if (ChildOperationAdvancements[operationId].StepId != operationAdvancement.StepId || ChildOperationAdvancements[operationId].StatusId != operationAdvancement.StatusId)
				{
					// Picks the message by priority: reaching the completed step gives "Operation
					// done", otherwise a changed status gives "Status changed (!)", otherwise
					// "Operation progress". A move from step 2 to step 3 with the same status logs
					// "Operation progress".
					await AddMotherTaskLog(operationId, operationAdvancement.StepId, statusStr, operationAdvancement.StepId == (int)OperationStep.Completed ? "Operation done" : ChildOperationAdvancements[operationId].StatusId != operationAdvancement.StatusId ? "Status changed (!)" : "Operation progress", ct);
				}
				ChildOperationAdvancements[operationId] = operationAdvancement;
			}
			else
			{
				// The first poll of a child always logs, whatever its state.
				await AddMotherTaskLog(operationId, operationAdvancement.StepId, statusStr, "Operation started", ct);
				ChildOperationAdvancements.Add(operationId, operationAdvancement);
			}
			return operationAdvancement.StepId;

		}

		/// <summary>
		/// Writes one child's progress into the parent's log, with the child's queue details taken
		/// from ChildOperationInfos.
		/// </summary>
		private async Task AddMotherTaskLog(Guid childOperationId, int stepId, string status, string message, System.Threading.CancellationToken ct)
		{
			var queueModel = ChildOperationInfos[childOperationId];
			// The step is shown over the completed step's value, followed by the status, server,
			// printer and model of the child's queue.
			var logMessage = $"[STEP {stepId}/{(int)OperationStep.Completed}][Status: {status}][{queueModel.ServerId}][{queueModel.PrinterName}][{queueModel.Model}] {message}";
			await Context.WmpsOperationService.WriteLogAsync(OperationId, logMessage, "CREATE", (int)MessageType.Information, ct);
		}
	}
}
