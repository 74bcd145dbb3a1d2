namespace Renvolia.Threading.Tasks
{
	using System;
	using System.Collections.Concurrent;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.Runtime.CompilerServices;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Runtime;
	using Renvolia.Tools;

	/// <summary>
	/// Pairs the background task with BailoutTask. BailoutTask completes with the background
	/// result, or earlier with the onBailout fallback or a cancellation when the bailout timeout
	/// fires. The background task keeps running in either case.
	/// </summary>
	[DebuggerDisplay("Task=#{m_cts.Task.Id}/{m_cts.Task.Status}, BackgroundTask=#{m_backgroundTask.Id}/{m_backgroundTask.Status}, Bailout={m_bailoutTimeout.Timeout}")]
	public class BailoutOperation<TResult> : IDisposable
	{

		private readonly TaskCompletionSource<TResult> m_cts;

		/// <summary>Task réalisant l'opération</summary>
		private readonly Task<TResult> m_backgroundTask;

		/// <summary>True si l'opération est en fait en train de s'exécuter derrière (et qu'on est donc en train de rejoindre)</summary>
		private readonly bool m_joined;

		private readonly TimeoutTokenSource m_bailoutTimeout;

		private readonly Func<TResult>? m_onBailout;

		private CancellationTokenRegistration m_bailoutRegistration;

		private long m_completedTimestamp;
		private readonly long m_startedTimestamp = HiPerfTimer.Ticks;

		internal BailoutOperation(Task<TResult> backgroundTask, TimeoutTokenSource bailoutTimeout, Func<TResult?>? onBailout, bool joined)
		{
			// The operation itself becomes the AsyncState of BailoutTask.
			m_cts = new TaskCompletionSource<TResult>(this);
			m_backgroundTask = backgroundTask;
			m_joined = joined;
			m_onBailout = onBailout;
			m_bailoutTimeout = bailoutTimeout;

			// CAUTION: si la task background est déjà terminée, on doit détecter le fait pour mettre
			// le résultat au plus vite. Il ne faut pas simplement s'appuyer sur le abilout timeout token,
			// car le 1er await risque de ne jamais récupérer le résultat !
			if (backgroundTask.IsCompleted)
			{ // tout est déjà prêt
				OnBackgroundTaskCompleted(backgroundTask);
				bailoutTimeout.Dispose();
				// Already completed at construction, so Elapsed reports zero.
				m_completedTimestamp = m_startedTimestamp;
				return;
			}

			// Attached before the cancellation check, so a background completion racing with the
			// bailout still reaches m_cts; the TrySet calls let whichever comes first win.
			backgroundTask.ContinueWith(OnBackgroundTaskCompleted, TaskContinuationOptions.ExecuteSynchronously);

			if (bailoutTimeout.IsCancellationRequested)
			{ // bails out immédiatement
				this.OnBailout();
				return;
			}

			// bail si on atteint le timeout
			m_bailoutRegistration = bailoutTimeout.Token.RegisterWithoutEC(s_onBailoutCallback, this);

		}

		public TimeoutToken Timeout => m_bailoutTimeout.Timeout;

		/// <summary>Owner Task</summary>
		public Task<TResult> BailoutTask => m_cts.Task;

		/// <summary>Background task</summary>
		public Task<TResult> BackgroundTask => m_backgroundTask;

		public bool IsJoined => m_joined;

		/// <summary>Vrai si le résultat est dispo</summary>
		public bool IsCompleted => m_backgroundTask.IsCompleted;

		public bool IsFaulted => m_backgroundTask.IsFaulted;

		public bool IsCanceled => m_cts.Task.IsCanceled;

		public bool HasBailedBeforeCompletion => m_cts.Task.IsCompleted && !m_backgroundTask.IsCompleted;

		/// <summary>Résultat (ou exception si faulted) ou blocage si pas encore résolu</summary>
		[DebuggerDisplay("<async>")]
		public TResult Result
		{
			get
			{
				Debugger.NotifyOfCrossThreadDependency();
				// Blocks until BailoutTask completes. After a bailout this is the fallback value,
				// not the background result.
				return m_cts.Task.GetAwaiter().GetResult();
			}
		}

		/// <summary>Résultat final de la task background</summary>
		[DebuggerDisplay("<async>")]
		public TResult FinalResult
		{
			get
			{
				Debugger.NotifyOfCrossThreadDependency();
				return m_backgroundTask.GetAwaiter().GetResult();
			}
		}

		public Exception? Exception
		{
			get
			{
				Debugger.NotifyOfCrossThreadDependency();
				// A failure of the background task is reported in preference to a failure of the
				// bailout task.
				var ex = m_backgroundTask.Exception ?? m_cts.Task.Exception;
				return ex?.UnwrapIfAggregate();
			}
		}

		/// <summary>Durée écoulée depuis le démarrage de l'opération</summary>
		public TimeSpan Elapsed
		{
			get
			{
				// Zero means the background task has not completed yet, so the duration is still
				// growing.
				return m_completedTimestamp != 0
					? HiPerfTimer.GetDuration(m_completedTimestamp - m_startedTimestamp)
					: HiPerfTimer.GetElapsedTimeSince(m_startedTimestamp);
			}
		}

		/// <summary>Annule l'opération en cours</summary>
		public void Cancel()
		{
			// si on a renvoyé un résultat, on ne peut plus annuler le résultat
			if (!m_cts.Task.IsCompleted)
			{
				// TrySetCanceled runs in finally so BailoutTask still ends canceled if cancelling
				// the timeout throws. The background task is not touched.
				try
				{
					m_bailoutTimeout.Cancel();
				}
				finally
				{
					m_cts.TrySetCanceled();
				}
			}
		}

		[Obsolete("Await on this.Task instead")]
		public void Wait()
		{
			TaskHelpers.AwaitCompletion(m_cts.Task);
		}

		[Obsolete("Await on this.BackgroundTask instead")]
		public void WaitForFinalResult()
		{
			TaskHelpers.AwaitCompletion(m_backgroundTask);
		}

		public TaskAwaiter<TResult> GetAwaiter()
		{
			return m_cts.Task.GetAwaiter();
		}


		private void OnBackgroundTaskCompleted(Task<TResult> task)
		{	// "1st chance" callback, quand le résultat est dispo
			m_completedTimestamp = HiPerfTimer.Ticks;
			try
			{
				// Still default when called from the constructor; disposing a default registration
				// does nothing.
				m_bailoutRegistration.Dispose();
				m_bailoutTimeout.OnComplete(cancel: true);

				TaskHelpers.PropagateResult(m_cts, task);
			}
			catch (Exception e)
			{ // on peut avoir des exceptions si plusieurs background tasks se terminent en même temps
				m_cts.TrySetException(e);
			}
		}

		/// <summary>
		/// A cached static delegate with the instance passed as state, so registering does not
		/// allocate a closure per operation.
		/// </summary>
		private static readonly Action<object?> s_onBailoutCallback = BailoutCallback;

		private static void BailoutCallback(object? state)
		{
			((BailoutOperation<TResult>) state!).OnBailout();
		}

		private void OnBailout()
		{
			// If the background task has already finished, its completion callback supplies the
			// real result instead of the fallback.
			if (! m_cts.Task.IsCompleted && ! m_backgroundTask.IsCompleted)
			{
				if (m_onBailout != null)
				{
					try
					{
						m_cts.TrySetResult(m_onBailout());
					}
					catch (Exception e)
					{
						m_cts.TrySetException(e);
					}
				}
				else
				{
					// Without a fallback, BailoutTask ends canceled, so awaiting it throws.
					m_cts.TrySetCanceled();
				}
			}
		}

		void IDisposable.Dispose()
		{
			if (!m_cts.Task.IsCompleted) Cancel();
			GC.SuppressFinalize(this);
		}

	}

}
