/*
 * Carries one progress, information, warning or error message produced for a PowerShell operation,
 * with the Index that the handlers use to put messages back in order.
 */
using System;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
	public class PowerShellFeedback
	{
		public PowerShellFeedback() {

		}

		public PowerShellFeedback(int index, Guid operationId, string message, string source, string server, int messageType, FeedbackType feedbackType) {
			this.Index             = index;
			this.OperationId       = operationId;
			this.Message           = message;
			this.Source            = source;
			this.MessageType       = messageType;
			this.FeedbackType      = feedbackType;
			this.Server            = server;
		}
		/// <summary>
		/// Each longer constructor chains to the shorter one and then sets its extra field, so
		/// WmpsQueueId stays Guid.Empty and ProgressPercentComplete stays null unless the matching
		/// constructor or setter supplies them.
		/// </summary>
		public PowerShellFeedback(int index, Guid operationId, Guid wmpsQueueId, string message, string source, string server, int messageType, FeedbackType feedbackType) : this(index, operationId, message, source, server, messageType, feedbackType)
		{
			this.WmpsQueueId = wmpsQueueId;
		}
		public PowerShellFeedback(int index, Guid operationId, Guid wmpsQueueId, string message, string source, string server, int messageType, int percentComplete, FeedbackType feedbackType) : this(index, operationId, wmpsQueueId, message, source, server, messageType, feedbackType)
		{
			this.ProgressPercentComplete = percentComplete;
		}

		public int Index { get; set; }

		public Guid OperationId { get; set; }
		public string Message { get; set; }
		public string Source { get; set; }
		public string Server { get; set; }
		public int MessageType { get; set; }

		/// <summary>
		/// Null means there is no progress value; WmpsPowerShellFeedbacksHandler acts only on
		/// exactly 33, 66 or 100.
		/// </summary>
		public int? ProgressPercentComplete { get; set; }

		public FeedbackType FeedbackType { get; set; }
		public Guid WmpsQueueId { get; set; }
	}
}
