/*
 * Declares a disposable component that exposes a Start method.
 */
using System;
using System.Reactive;

namespace Renvolia.Messaging.Queues
{
	public interface IMessageReceiver : IDisposable
	{
		void Start();
	}

}
