using System;
using System.Threading;
using System.Threading.Tasks;

namespace Renvolia.Messaging.Queues
{

	/// <summary>
	/// Completion is null for messages created by Post; only SendAsync attaches one. CreateMessage
	/// never sets Continuation. Error is meaningful only when State is Failed or Cancelled.
	/// </summary>
	public interface IOutgoingMessage
	{
		/// <summary>Etat</summary>
		OutgoingMessageState State { get; }
		/// <summary>Modifie l'etat du message</summary>
		void UpdateState(OutgoingMessageState state, Exception error = null);
		/// <summary>Message envoyé</summary>
		IMessage Message { get; }
		/// <summary>Queue dans laquelle le message est envoyé</summary>
		IMessageQueue Queue { get; }
		/// <summary>Token utilisé pour l'envoi</summary>
		CancellationToken Cancellation { get; }
		/// <summary>Exception rencontrée durant l'envoi du message (si l'etat est Failed)</summary>
		Exception Error { get; }
		/// <summary>TaskCompletionSource associé a l'envoi du message (pour await)</summary>
		TaskCompletionSource<IOutgoingMessage> Completion { get;  }
		/// <summary>Callback a appeller lorsque l'envoi du message est termine</summary>
		Action<IOutgoingMessage> Continuation { get; }
	}

}
