/*
 * Keeps one WmpsPowerShellFeedbacksHandler per operation id and routes each incoming feedback to
 * it, creating the handler on the operation's first feedback. Each call first drops the other
 * handlers that report CanBeDisposed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
	public class WmpsPowerShellOperationsFeedbackHandlerService
	{
		public WmpsPowerShellOperationsFeedbackHandlerService(WatchdocContext context)
		{
			Contract.NotNull(context, nameof(context));
			this.Context = context;
		}

		/// <summary>
		/// Liste des gestionnaires de feedbacks de powershell, pour chaque opération
		/// </summary>
		public Dictionary<Guid, WmpsPowerShellFeedbacksHandler> HandlersByOperation { get; } = new();
		public WatchdocContext Context { get; set; }

		public void ReceivePSFeedback(PowerShellFeedback powerShellFeedback, CancellationToken ct)
		{
			CleanupHandlersExcept(powerShellFeedback.OperationId);
			if (!HandlersByOperation.ContainsKey(powerShellFeedback.OperationId))
			{
				// The token is captured only here; tokens passed with later feedbacks of the same
				// operation are not used.
				HandlersByOperation.Add(powerShellFeedback.OperationId, new WmpsPowerShellFeedbacksHandler(this.Context, ct));
			}
			HandlersByOperation[powerShellFeedback.OperationId].ReceivePSFeedback(powerShellFeedback);
		}

		public void CleanupHandlersExcept(Guid handlerId)
		{
			var handlersToRemove = new List<Guid>();
			foreach (var handlerPair in HandlersByOperation)
			{
				if (handlerPair.Key != handlerId)
				{
					if (handlerPair.Value.CanBeDisposed)
					{
						handlersToRemove.Add(handlerPair.Key);
					}
				}
				else
				{
					// Clearing OperationCompleted keeps the handler now receiving a feedback from
					// being dropped on a later call for another operation, unless its token is
					// cancelled.
					handlerPair.Value.OperationCompleted = false;
				}
			}
			// Removal happens after the loop because a Dictionary cannot be changed while it is
			// being enumerated.
			foreach(var staleHandlerId in handlersToRemove)
			{
				HandlersByOperation.Remove(staleHandlerId);
			}
		}
	}
}
