/*
 * Puts the feedbacks of one operation back in Index order and handles them one after another.
 * ReceivePSFeedback files each feedback under its Index, then HandleCurrentFeedbackIfPossible
 * handles every entry from CurrentFeedbackIndex upward until it meets a gap, so a message that
 * arrives early waits in FeedbacksQueue for its predecessors. HandlePSFeedback writes each message
 * to the operation log and, for progress messages, advances the operation's step. A 100% message
 * sets OperationCompleted, which, like cancellation, lets the owning service drop this handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
	public class WmpsPowerShellFeedbacksHandler
	{
		private static readonly SiouxSink Sioux = new SiouxSink("PNP", "WmpsPowerShellFeedbacksHandler");

		public WmpsPowerShellFeedbacksHandler(WatchdocContext context, CancellationToken ct)
		{
			this.Cancellation = ct;
			this.Context = context;
			// Starting with a completed task lets the first handling await it without waiting.
			CurrentTask = Task.CompletedTask;
		}

		public Dictionary<int, PowerShellFeedback> FeedbacksQueue { get; } = new();

		public CancellationToken Cancellation { get; set; }

		public bool CanBeDisposed
		{
			get
			{
				if (OperationCompleted)
					return true;
				return Cancellation.IsCancellationRequested;
			}
		}


		public bool OperationCompleted { get; set; }
		public WatchdocContext Context { get; set; }
		public int CurrentFeedbackIndex { get; private set; }
		public Task CurrentTask { get; set; }

		public void ReceivePSFeedback(PowerShellFeedback powerShellFeedback)
		{
			// Dictionary.Add throws if the same Index is received twice. The task from the next
			// call is not awaited, so this method returns at the first await that does not
			// complete at once.
			FeedbacksQueue.Add(powerShellFeedback.Index, powerShellFeedback);
			HandleCurrentFeedbackIfPossible();
		}

		public async Task HandlePSFeedback(PowerShellFeedback powerShellFeedback)
		{
			switch (powerShellFeedback.FeedbackType)
			{
				case FeedbackType.CreateQueueInformation:
					await Context.WmpsOperationService.WriteLogAsync(powerShellFeedback.OperationId, $"[{powerShellFeedback.Server}] [{powerShellFeedback.Index}] {powerShellFeedback.Message}", powerShellFeedback.Source, powerShellFeedback.MessageType, Cancellation);
					// Only information messages that start with "SQL;", compared case-sensitively,
					// are also passed on to the database write.
					if (powerShellFeedback.Message.StartsWith("SQL;", StringComparison.Ordinal))
						await Context.WmpsScriptExecutorService.DbWriteFromPowershell(powerShellFeedback.WmpsQueueId.ToString(), powerShellFeedback.OperationId, powerShellFeedback.Message, Cancellation);
					break;
				case FeedbackType.CreateQueueProgress:
					await Context.WmpsOperationService.WriteLogAsync(powerShellFeedback.OperationId, $"[{powerShellFeedback.Server}] [{powerShellFeedback.Index}] {powerShellFeedback.Message}", "CREATE_QUEUE_PROGRESS", Const.MESSAGE_TYPE_SUCCES, Cancellation);
					// Only the exact values 33, 66 and 100 change the step; any other percentage,
					// or null, is only logged.
					if (powerShellFeedback.ProgressPercentComplete == 33)
						await Context.WmpsOperationService.UpdateOperationAsync(powerShellFeedback.OperationId, Const.STEP_PROC, default, Cancellation);
					if (powerShellFeedback.ProgressPercentComplete == 66)
						await Context.WmpsOperationService.UpdateOperationAsync(powerShellFeedback.OperationId, Const.STEP_POST_PROC, default, Cancellation);
					if (powerShellFeedback.ProgressPercentComplete == 100)
					{
						await Context.WmpsOperationService.UpdateOperationAsync(powerShellFeedback.OperationId, (int)OperationStep.Completed, default, Cancellation);
						OperationCompleted = true;
					}
					break;
				case FeedbackType.CreateQueueWarning:
				case FeedbackType.CreateQueueError:
					await Context.WmpsOperationService.WriteLogAsync(powerShellFeedback.OperationId, $"[{powerShellFeedback.Server}] [{powerShellFeedback.Index}] {powerShellFeedback.Message}", powerShellFeedback.Source, powerShellFeedback.MessageType, Cancellation);
					break;
				default:
					// The throw is logged by HandleCurrentFeedbackIfPossible, which then goes on
					// to the next index.
					throw new NotImplementedException($"Unknown Powershell Feedback type '{powerShellFeedback.FeedbackType}'. Lost message was: '{powerShellFeedback.Message}'");
			}
		}

		public async Task HandleCurrentFeedbackIfPossible()
		{
			var currentIndex = CurrentFeedbackIndex;
			if (FeedbacksQueue.ContainsKey(currentIndex))
			{
				var itemToHandle = FeedbacksQueue[currentIndex];
				// Removing the entry before the first await keeps a call that runs in the meantime
				// from handling it a second time.
				FeedbacksQueue.Remove(currentIndex);
				await CurrentTask;
				CurrentTask = HandlePSFeedback(itemToHandle);
				try
				{
					await CurrentTask;
				}
				catch (Exception e)
				{
					// A feedback that fails is logged and passed over, so the later ones are still handled.
					if (Sioux.IsError) Sioux.Error($"Failed to handle feedback {currentIndex} of operation '{itemToHandle.OperationId}'", e);
					CurrentTask = Task.CompletedTask;
				}
				// Example: with entries 2 and 0 queued, index 0 is handled, and the recursion
				// finds no 1 and stops. When 1 arrives, 1 and then 2 are handled, and
				// CurrentFeedbackIndex ends at 3.
				CurrentFeedbackIndex++;
				await HandleCurrentFeedbackIfPossible();
			}
			return;
		}


	}
}
