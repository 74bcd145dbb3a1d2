/*
 * Declares a disposable component that exposes a Start method.
 */
using System;

namespace Renvolia.Messaging.Queues
{
	public interface IMessageSender : IDisposable
	{
		void Start();
	}

}
