using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Renvolia.Diagnostics.Contracts;
using ThreadState = System.Threading.ThreadState;

namespace Renvolia.Threading.Scheduling
{
	/// <summary>Dispatch les messages en tâche de fond</summary>
	[DebuggerDisplay("Name={m_name}, Count={m_eventQueue.Count}, Busy={m_busy}, Priority={m_priority}")]
	public abstract class AsyncEventDispatcher<TSender, TEventArgs> : IDisposable where TSender : class where TEventArgs : EventArgs
	{
		private static readonly Renvolia.Diagnostics.SiouxSink Sioux = new Renvolia.Diagnostics.SiouxSink("SCHED", "AsyncEventDispatcher<" + typeof(TSender).Name + "," + typeof(TEventArgs).Name + ">");

		/// <summary>Nom interne de l'objet (pour les logs)</summary>
		private readonly string m_name;

		/// <summary>File des messages à traiter</summary>
		private Queue<AsyncEventItem> m_eventQueue = new Queue<AsyncEventItem>();
		/// <summary>
		/// One queued notification: the sender, arguments and optional state passed to Notify.
		/// </summary>
		internal class AsyncEventItem
		{
			public TSender Sender;
			public TEventArgs EventArgs;
			public object State;

			internal AsyncEventItem(TSender sender, TEventArgs eventArgs, object state)
			{
				this.Sender = sender;
				this.EventArgs = eventArgs;
				this.State = state;
			}

			internal void Clear()
			{
				this.Sender = null;
				this.EventArgs = null;
				this.State = null;
			}

		}

		/// <summary>Thread de notre background worker</summary>
		private Thread m_thread;

		/// <summary>Priorité du thread</summary>
		private ThreadPriority m_priority = ThreadPriority.AboveNormal;

		/// <summary>true si le thread est en train de traiter un élément</summary>
		private bool m_busy = false;

		/// <summary>true si le thread est en pause</summary>
		private bool m_paused = false;

		/// <summary>true si l'objet a été disposé</summary>
		private bool m_disposed = false;

		/// <summary>
		/// The name must be non-empty. It names the worker thread and appears in logs and in the
		/// ObjectDisposedException message.
		/// </summary>
		protected AsyncEventDispatcher(string name)
		{
			Contract.NotNullOrEmpty(name, "name");
			m_name = name;
		}

		/// <summary>Description de l'objet (utilisé pour les logs)</summary>
		public string Name
		{
			get { return m_name; }
		}

		/// <summary>Nombre d'éléments dans la file d'attente</summary>
		public int QueueLength
		{
			get { return m_disposed || m_eventQueue == null ? 0 : m_eventQueue.Count; }
		}

		/// <summary>Est-ce que l'envoi des messages est suspendu temporairement ?</summary>
		public bool IsPaused
		{
			get { return m_paused; }
		}

		/// <summary>Suspend l'envoi des messages</summary>
		public void Pause()
		{
			if (m_paused) return;
			// Pausing only suppresses the wake-up pulse in Notify. While the worker is awake and
			// items remain queued, it keeps dequeuing them.
			m_paused = true;
		}

		/// <summary>Active l'envoi des messages</summary>
		public void Resume()
		{
			if (!m_paused) return;
			m_paused = false;

			// One pulse wakes the worker left sleeping because Notify skipped its pulse while
			// paused.
			lock (m_eventQueue)
			{
				if (m_eventQueue.Count > 0) Monitor.Pulse(m_eventQueue);
			}
		}

		/// <summary>Priorité d'exécution du thread (Normal, BelowNormal, AboveNormal, etc...)</summary>
		public ThreadPriority Priority
		{
			get { return m_priority; }
			set
			{
				ThrowIfDisposed();
				// The priority is only passed when the thread is launched, so changing it while
				// running is rejected.
				if (this.IsAlive) throw new InvalidOperationException("You must set the Priority before calling Start()");
				m_priority = value;
			}
		}

		/// <summary>True s'il est vivant</summary>
		public bool IsAlive
		{
			get { return !m_disposed && m_thread != null && m_thread.IsAlive; }
		}

		/// <summary>True si le thread est en cours d'exécution (ie: il vit et n'attend pas sur sa queue)</summary>
		public bool IsBusy
		{
			get { return m_busy; }
		}

		/// <summary>Démarre le thread interne</summary>
		public void Start()
		{
			ThrowIfDisposed();
			if (this.IsAlive) throw new InvalidOperationException("Dispatcher is already started!");
			var stackSize = IntPtr.Size == 4 ? 128 * 1024 : 256 * 1024; // par defaut, on prends des stacks de 128 ou 256 Ko suivant bitness
			ThreadMaster.Launch(out m_thread, Run, m_name, m_priority, isBackground: true, stackSize: stackSize);
		}

		/// <summary>Arrête le thread interne</summary>
		public void Stop()
		{
			// Abort makes Run catch ThreadAbortException, reset it and leave its loop. Join then
			// waits for that exit.
			Abort();
			Join();
		}

		/// <summary>Abort le thread interne</summary>
		public void Abort()
		{
			// Copied to a local because Run sets m_thread to null when it exits, which can happen
			// between the null check and the call.
			var thread = m_thread;
			if (thread != null)
			{
				if (Sioux.IsProfile) Sioux.Profile("Dispatcher " + m_name + " thread will be aborted");
				#pragma warning disable 618
				thread.Abort();
				#pragma warning restore 618
			}
			else
			{
				if (Sioux.IsProfile) Sioux.Profile("Dispatcher " + m_name + " thread was already stopped");
			}
		}

		/// <summary>Attends la terminaison du thread interne</summary>
		public void Join()
		{
			var thread = m_thread;
			if (thread != null)
			{
				if (Sioux.IsProfile) Sioux.Profile("Dispatcher " + m_name + " thread will be joined");
				thread.Join();
				if (Sioux.IsProfile) Sioux.Profile("Dispatcher " + m_name + " thread has joined");
			}
			else
			{
				if (Sioux.IsProfile) Sioux.Profile("Dispatcher " + m_name + " thread was already joined");
			}
		}

		/// <summary>Envoi d'un message sur notre thread</summary>
		/// <param name="sender">Impersonne l'envoyeur du message</param>
		/// <param name="eventArgs">Paramètre de l'envoi</param>
		/// <param name="state">Etat (optionel)</param>
		public void Notify(TSender sender, TEventArgs eventArgs, object state = null)
		{
			ThrowIfDisposed();
			// Events sent before Start are refused rather than held for later.
			if (m_thread == null) ThrowHelper.ThrowInvalidOperationException("You must .Start() the object before sending events!");

			var item = new AsyncEventItem(sender, eventArgs, state);
#pragma warning disable 420
			lock (m_eventQueue)
			{
				m_eventQueue.Enqueue(item);
				// on notifie le thread qu'il y a des choses à faire ...
				if (!m_paused) Monitor.Pulse(m_eventQueue);
			}
#pragma warning restore 420

		}

		/// <summary>Méthode principale du thread</summary>
		private void Run()
		{
			while (!m_disposed)
			{
				TSender sender = null;
				TEventArgs eventArgs = null;
				object state = null;

				try
				{
					AsyncEventItem item;
					lock (m_eventQueue)
					{
						//on attend si il n'y a rien a faire
						if (m_eventQueue.Count == 0) Monitor.Wait(m_eventQueue);
						// Going back to the top re-checks m_disposed before waiting again. Leaving
						// the lock block through continue still releases the monitor.
						if (m_eventQueue.Count == 0) continue;

						//on prends le premier élément en queue
						item = m_eventQueue.Dequeue();
					}

					if (item == null) continue;

					// Copied into locals declared per iteration so the catch blocks can hand them
					// to OnDispatchFailed. A failure before dequeue reports nulls.
					sender = item.Sender;
					eventArgs = item.EventArgs;
					state = item.State;
					item = null;

					// m_busy is only true around Dispatch, so IsBusy stays false while the worker
					// waits on the queue.
					m_busy = true;
					this.Dispatch(sender, eventArgs, state);
					this.m_busy = false;
				}
				catch (ThreadAbortException)
				{
					if (Sioux.IsProfile) Sioux.Profile("Dispatcher " + m_name + " received thread abort!");
					m_busy = false;
					#pragma warning disable 618
					// Without ResetAbort the runtime rethrows ThreadAbortException at the end of
					// this catch. The code after the loop, which clears m_thread, would then never
					// run.
					Thread.ResetAbort();
					#pragma warning restore 618
					break;
				}
				catch (OutOfMemoryException)
				{
					// Out-of-memory is neither logged nor passed to OnDispatchFailed; the loop
					// moves on to the next item.
					m_busy = false;
				}
				catch (Exception e)
				{
					m_busy = false;
					if (Sioux.IsProfile) Sioux.Error("Dispatcher " + m_name + " unhandled exception", e);
					// Exceptions from an OnDispatchFailed override are swallowed so they cannot
					// end the worker thread.
					try
					{
						this.OnDispatchFailed(sender, eventArgs, state, e);
					}
					catch
					{
						//don't care!
					}
				}
			} //while(!abort)

			// A null m_thread tells Abort and Join there is nothing left to stop, and makes Notify
			// throw until Start runs again.
			m_thread = null;
			if (Sioux.IsProfile) Sioux.Profile("Dispatcher " + m_name + " thread stopped");
		}

		/// <summary>Dispatch un événement contenu dans un dispatcher</summary>
		/// <param name="sender">Envoyeur du message</param>
		/// <param name="eventArgs">Paramètre du message</param>
		/// <param name="state">Etat (optionel)</param>
		protected virtual void Dispatch(TSender sender, TEventArgs eventArgs, object state)
		{
			// à surcharger pour implémenter votre logique de dispatch!
		}

		/// <summary>Called when the dispatch failed for an unhandled reason</summary>
		/// <remarks>This basically means that your Dispatch() method has thrown, or the disposer has thrown, or there was a problem with the queue.</remarks>
		protected virtual void OnDispatchFailed(TSender sender, TEventArgs eventArgs, object state, Exception e)
		{
			// à surcharger!
			Sioux.Error("Dispatcher " + m_name + " failed to dispatch event", e);
		}

		/// <summary>Implémente <see cref="IDisposable"/>.</summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>Implémente le pattern <see cref="IDisposable"/>.</summary>
		protected virtual void Dispose(bool disposing)
		{
			//note: si "disposing" est a false, on tente de relacher un objet qui n'a plus de référencage <=> quasiment superflu!!
			// cependant, on protège l'objet quand même juste au cas ou un finalizer vient a passer (<=> dispose oublié!)

			m_disposed = true;
			// With disposing false only the flags and references are cleared; the thread and queue
			// are left alone.
			if (disposing)
			{
				if (m_thread != null) this.Stop();
				if (m_eventQueue != null) m_eventQueue.Clear();
			}
			// From here on QueueLength reports 0.
			m_eventQueue = null;
			m_thread = null;
		}

		/// <summary>Vérifie que l'objet n'est jamais disposé</summary>
		/// <exception cref="System.ObjectDisposedException">levé si l'objet est déjà disposé</exception>
		private void ThrowIfDisposed()
		{
			if (m_disposed) throw new ObjectDisposedException(GetType().Name + ":" + m_name);
		}
	}

}
