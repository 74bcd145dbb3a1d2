namespace Renvolia.Injection
{
	using System;
	using System.Diagnostics;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;

	/// <summary>Holds the state of a service that requires to be initialized asynchronously</summary>
	[DebuggerDisplay("Service={ServiceTypeName}, Status={State}, Type={InstanceTypeName}")]
	internal sealed class StartableService<TService> : IStartableService<TService>
	{

		#region State Machine...

		// states
		private const int STATE_STOPPED = 0;
		/// <summary>
		/// STOPPED and FAILED both allow a new start; STARTING and STOPPING reject it.
		/// </summary>
		private const int STATE_STARTING = 1;
		private const int STATE_STARTED = 2;
		private const int STATE_STOPPING = 3;
		private const int STATE_FAILED = -1;

		/// <summary>
		/// Written only under the lock; IsStarted reads it without locking through Volatile.Read.
		/// </summary>
		private int State;

		#endregion

		/// <summary>Reference to the service instance</summary>
		private TService Instance { get; set; }

		/// <summary>Task that will be completed once the service has actually started</summary>
		private TaskCompletionSource<object> Startup { get; set; }

		/// <summary>Source that will trigger if startup/shutdown is cancelled</summary>
		private CancellationTokenSource Cancel { get; set; }

		/// <summary>User callback that will be invoked to notify the service that it has started</summary>
		public Delegate OnServiceStart { get; set; }

		/// <summary>User callback that will be invoked to notify the service that it is about to stop</summary>
		public Delegate OnServiceStop { get; set; }

		/// <summary>User callback that will be invoked to notify the service that all service instances have been created</summary>
		public Action<TService, IServiceProvider> OnApplicationReady { get; set; }

		/// <summary>User callback that will be invoked to notify the service that it is about to shutdown</summary>
		public Action<TService, IServiceProvider> OnApplicationShutdown { get; set; }

		public bool IsStarted => Volatile.Read(ref this.State) == STATE_STARTED;

		public Task StartAsync(IServiceProvider provider, CancellationToken ct)
		{
			Contract.Requires(provider != null);

			if (ct.IsCancellationRequested)
			{
				return Task.FromCanceled(ct);
			}

			lock (this)
			{
				// Checked again under the lock because the token may have been cancelled while
				// waiting for it.
				if (ct.IsCancellationRequested)
				{
					return Task.FromCanceled(ct);
				}

				switch (this.State)
				{
					case STATE_STARTING:
					{
						return Task.FromException(new InvalidOperationException("Service of type '" + this.ServiceTypeName + "' is already being started by another thread. Only one thread should be responsible for starting the application!"));
					}
					case STATE_STARTED:
					{
						return Task.CompletedTask;
					}
					case STATE_STOPPING:
					{
						return Task.FromException(new InvalidOperationException("Cannot restart service of type '" + this.ServiceTypeName + "' because it has not been stopped properly."));
					}
					case STATE_STOPPED:
					case STATE_FAILED:
					{
						this.State = STATE_STARTING;
						// The linked source lets StopAsync cancel a startup in progress while
						// still honoring the caller's token, so ct is replaced by its token.
						this.Cancel = CancellationTokenSource.CreateLinkedTokenSource(ct);
						ct = this.Cancel.Token;
						// Continuations run asynchronously, so a stopper awaiting this task never
						// runs inline inside StartInternal.
						this.Startup = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);

						break;
					}
					default:
					{
						throw new InvalidOperationException("Invalid State");
					}
				}
			}

			// Runs outside the lock; the STARTING state alone keeps other starters out.
			return this.StartInternal(provider, ct);
		}

		private void CompleteStartup(int state)
		{
			lock (this)
			{
				this.State = state;
				// Cancel is not null-checked here: it is always set by StartAsync before
				// StartInternal runs.
				this.Cancel.Dispose();
				this.Cancel = null;
			}
		}

		private async Task StartInternal(IServiceProvider provider, CancellationToken ct)
		{
			try
			{
				// resolve the type of a non existing service, is equivalent to do nothing
				var instance = (TService) provider.GetService(typeof(TService));
				this.Instance = instance;
				// When nothing is registered for TService, startup succeeds and the service stays
				// stopped.
				if (instance == null)
				{
					this.CompleteStartup(STATE_STOPPED);
					this.Startup.TrySetResult(null);
					return;
				}

				ct.ThrowIfCancellationRequested();

				// API call?
				if (this.Instance is IRequireAsyncActivation apiAsync)
				{
					await provider.Requires<IServiceActivator>().ActivateObjectAsync(apiAsync, ct);
				}
				else if (this.Instance is IRequireActivation api)
				{
					provider.Requires<IServiceActivator>().ActivateObject(api);
				}

				if (this.OnServiceStart != null)
				{
					// Only the two delegate shapes set by ServiceStartBuilder are accepted.
					if (this.OnServiceStart is Action<TService> intialize_sync)
					{
						intialize_sync(this.Instance);
					}
					else if (this.OnServiceStart is Func<TService, CancellationToken, Task> intialize_async)
					{
						await intialize_async(this.Instance, ct);
					}
					else
					{
						throw new InvalidOperationException("TODO: unsupported activation callback for service '" + this.ServiceTypeName + "'.");
					}
				}

				this.CompleteStartup(STATE_STARTED);
				this.Startup.TrySetResult(null);
			}
			catch (Exception ex)
			{
				// The final state is stored before Startup completes, so a stopper waiting on it
				// reads the settled state.
				this.CompleteStartup(STATE_FAILED);

				if (ct.IsCancellationRequested && (ex is TaskCanceledException || ex is OperationCanceledException))
				{ // cancellation requested, expected
					this.Startup.TrySetCanceled(ct);
				}
				else
				{ // unexpected !
					this.Startup.TrySetException(ex);
				}

				// The caller gets a wrapped error, while Startup carries the original exception or
				// the cancellation.
				throw new InvalidOperationException($"Failed to start service of type '{this.ServiceTypeName}': [{ex.GetType()}] {ex.Message}", ex);
			}
			finally
			{
				// A no-op once Startup has completed; it only ensures waiters are never left
				// pending.
				this.Startup.TrySetCanceled();
			}
		}

		public Task StopAsync(IServiceProvider provider, CancellationToken ct)
		{
			if (ct.IsCancellationRequested)
			{
				return Task.FromCanceled(ct);
			}

			// Startup is first created by StartAsync, so null means no start was ever attempted.
			if (this.Startup == null)
			{ // never started, nothing to do
				return Task.CompletedTask;
			}

			return StopInternal(provider, ct);
		}

		private void CompleteShutdown(int state)
		{
			lock (this)
			{
				this.State = state;
				this.Cancel?.Dispose();
				this.Cancel = null;
				this.Instance = default(TService);
			}
		}

		private async Task StopInternal(IServiceProvider provider, CancellationToken ct)
		{
			Task tcs = null;
			lock (this)
			{
				switch (this.State)
				{
					case STATE_STOPPED:
					case STATE_FAILED:
					{ // nothing to do
						return;
					}
					case STATE_STARTING:
					{ // while starting...
						// wait for startup to complete
						tcs = this.Startup.Task;
						// A stop during startup cancels it, then waits for it to settle.
						this.Cancel.Cancel();
						break;
					}
					case STATE_STARTED:
					{ // first call
						this.State = STATE_STOPPING;
						break;
					}
					default:
					{
						throw new InvalidOperationException("Invalid State");
					}
				}
			}

			try
			{
				if (tcs != null)
				{ // during startup, wait for completion/cancellation
					// Awaiting rethrows if startup failed or was cancelled; the catch below then
					// marks the service stopped and propagates the error.
					await tcs;

					lock (this)
					{
						if (this.State != STATE_STARTED)
						{ // not started, nothing to do
							return;
						}
						this.State = STATE_STOPPING;
					}
				}

				if (this.Instance == null)
				{ // was not started at all, so not tp stop either!
					return;
				}

				// Shutdown runs in reverse of startup: the user callback first, then the
				// activator.
				if (this.OnServiceStop != null)
				{
					if (this.OnServiceStop is Action<TService> shutdown_sync)
					{
						shutdown_sync(this.Instance);
					}
					else if (this.OnServiceStop is Func<TService, CancellationToken, Task> shutdown_async)
					{
						await shutdown_async(this.Instance, ct);
					}
					else
					{
						throw new InvalidOperationException($"Unsupported OnServiceStop handler for service of type '{this.ServiceTypeName}'.");
					}
				}

				// API call?
				if (this.Instance is IRequireAsyncActivation shutdownAsync)
				{
					await provider.Requires<IServiceActivator>().ShutdownObjectAsync(shutdownAsync, ct);
				}
				else if (this.Instance is IRequireActivation shutdown)
				{
					provider.Requires<IServiceActivator>().ShutdownObject(shutdown);
				}

				this.CompleteShutdown(STATE_STOPPED);
			}
			catch (Exception)
			{
				// Any failure still leaves the service stopped with its instance dropped, so it
				// can be started again.
				this.CompleteShutdown(STATE_STOPPED);
				throw;
			}
		}

		public void NotifyApplicationReady(IServiceProvider provider)
		{
			var instance = this.Instance;
			// Callbacks fire only in the STARTED state; the instance is read once so a concurrent
			// stop cannot null it between check and call.
			if (instance != null && this.IsStarted)
			{
				this.OnApplicationReady?.Invoke(instance, provider);
			}
		}

		public void NotifyApplicationShutdown(IServiceProvider provider)
		{
			var instance = this.Instance;
			if (instance != null && this.IsStarted)
			{
				this.OnApplicationShutdown?.Invoke(instance, provider);
			}
		}

		private string ServiceTypeName => TypeHelper.GetFriendlyName(typeof(TService));

		private string InstanceTypeName => (this.Instance != null ? TypeHelper.GetFriendlyName(this.Instance.GetType()) : null) ?? "<not_started>";

	}

}
