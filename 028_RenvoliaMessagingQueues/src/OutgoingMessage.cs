using System;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Messaging.Queues
{

	/// <summary>
	/// Pending is zero, so a new OutgoingMessage starts as Pending.
	/// </summary>
	public enum OutgoingMessageState
	{
		/// <summary>Not yet sent to the server</summary>
		Pending = 0,		
		/// <summary>Currenlty in flight to the server</summary>
		Sending,
		/// <summary>Recorded by the server</summary>
		Sent,
		/// <summary>Aborted</summary>
		Failed,
		/// <summary>Cancelled by the user before being sent</summary>
		Cancelled
	}

	/// <summary>Message that has not sent yet</summary>
	public sealed class OutgoingMessage : IOutgoingMessage
	{
		public OutgoingMessageState State { get; set; }
		public IMessage Message { get; set; }
		public IMessageQueue Queue { get; set; }
		public Exception Error { get; set; }
		public CancellationToken Cancellation { get; set; }
		public TaskCompletionSource<IOutgoingMessage> Completion { get; set; }
		public Action<IOutgoingMessage> Continuation { get; set; }

		/// <summary>
		/// Error is written only for Failed or Cancelled. Moving to Sent or Sending leaves any
		/// earlier Error in place.
		/// </summary>
		public void UpdateState(OutgoingMessageState newState, Exception error = null)		
		{
			this.State = newState;
			if (newState == OutgoingMessageState.Failed || newState == OutgoingMessageState.Cancelled)
			{
				this.Error = error;
			}
		}

	}
}
