using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Threading.Tasks;

 namespace Renvolia.JobTicketManager
 {

	/// <summary>
	/// Commands are queued on a channel and applied to the mapper one at a time by a single
	/// background loop. Each command carries the generation current when it was posted, and the
	/// loop drops any whose generation is no longer current.
	/// </summary>
	[DebuggerDisplay("Enabled={" + nameof(Enabled) + "}, Id={" + nameof(m_serverId) + "}, Gen={" + nameof(GenToken) + "}, Errors={" + nameof(SomeErrorsOccurred) + "}")]
	public sealed class JobTicketManager
	{

		private static readonly SiouxSink Sioux = new SiouxSink("DSPL", nameof(JobTicketManager));

		[DebuggerDisplay("{ToString()},nq")]
		private abstract class Command
		{
			/// <summary>Type of the command (for logging)</summary>
			public abstract string Type { get; }

			public abstract override string ToString();

			/// <summary>Generation of the current command (used to detect and ignore stale requests comming from the previous generation)</summary>
			public string Gen { get; set; }

			public static Command JobAdded(string userId, string queueId, string jobId)
			{
				return new AddJobCommand { UserId = userId, QueueId = queueId, JobId = jobId };
			}

			public static Command JobRemoved(string userId, string queueId, string jobId)
			{
				return new RemoveJobCommand { UserId = userId, QueueId = queueId, JobId = jobId };
			}

			public static Command ClearServerJobs(string token)
			{
				return new ClearServerJobsCommand { QueueIdOrNull = null, Token = token };
			}

			public static Command ClearQueueJobs(string queueId, string token)
			{
				return new ClearServerJobsCommand { QueueIdOrNull = queueId, Token = token };
			}

			public static Command UpdateUserJobs(string userId, (string queueId, string jobId)[] jobs)
			{
				return new UpdateUserJobsCommand { UserId = userId, Jobs = jobs };
			}

			public static Command Notify(TaskCompletionSource<object> signal, object argument = null)
			{
				return new NotifyCommand { Signal = signal, Argument = argument };
			}

		}

		private sealed class AddJobCommand : Command
		{

			public override string Type => "AddJob";

			public string UserId { get; set; }

			public string QueueId { get; set; }

			public string JobId { get; set; }

			public override string ToString()
			{
				return $"AddJob(User={UserId}, Queue={QueueId}, Job[{JobId}])";
			}
		}

		private sealed class RemoveJobCommand : Command
		{

			public override string Type => "RemoveJob";

			public string UserId { get; set; }

			public string QueueId { get; set; }

			public string JobId { get; set; }

			public override string ToString()
			{
				return $"RemoveJob(User={UserId}, Queue={QueueId}, Job[{JobId}])";
			}
		}

		private sealed class ClearServerJobsCommand : Command
		{

			public override string Type => "CLEAR";

			public string QueueIdOrNull { get; set; }

			public string Token { get; set; }

			public override string ToString()
			{
				return QueueIdOrNull != null ? $"ClearServerJobs(Queue={QueueIdOrNull},Token={Token})" : "ClearServerJobs()";
			}
		}

		private sealed class UpdateUserJobsCommand : Command
		{

			public override string Type => "USER";

			public string UserId { get; set; }

			public (string queueId, string jobId)[] Jobs { get; set; }

			public override string ToString()
			{
				return $"UpdateUserJobs(User={UserId}, Jobs=[{Jobs?.Length}])";
			}
		}

		private sealed class NotifyCommand : Command
		{
			public override string Type => "NOTIFY";

			public TaskCompletionSource<object> Signal { get; set; }

			public object Argument { get; set; }

			public override string ToString()
			{
				return $"Notify(Status={Signal?.Task.Status}, Arg=[{Argument}])";
			}
		}

		public IJobTicketMapper Mapper { get; private set; }

		/// <summary>True if sychronisation is enabled</summary>
		public bool Enabled { get; private set; }

		private string m_serverId;

		internal CancellationTokenSource Lifetime;
		private volatile bool SomeErrorsOccurred;

		/// <summary>Channel where we post our commands, and a background task reads them on</summary>
		private Channel<Command> CommandStream { get; set; }

		/// <summary>Task for intenalizing the database</summary>
		private Task InitTask { get; set; }

		/// <summary>Task that handles commands</summary>
		/// <remarks>This task will remaint until the lifetime is cancelled.</remarks>
		private Task RunTask { get; set; }

		/// <summary>
		/// Throws InvalidOperationException when there is no init task, which is also the case
		/// after Stop has cleared it. A completed init returns at once; otherwise the wait is both
		/// cancellable and fault-propagating.
		/// </summary>
		public Task EnsureReady(CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();
			var t = this.InitTask;
			if (t is null)
			{
				throw new InvalidOperationException("JobTicketManager instance was not started properly.");
			}
			if (t.Status == TaskStatus.RanToCompletion)
			{ // fast path
				return Task.CompletedTask;
			}
			return EnsureReadyRare(t, ct);

			static async Task EnsureReadyRare(Task t, CancellationToken ct)
			{
				if (ct.CanBeCanceled)
				{ // wait on either the task or the cancellation token
					// The infinite delay exists only to wake on cancellation, so cancelling ct
					// stops the wait without cancelling the init task.
					await Task.WhenAny(t, Task.Delay(System.Threading.Timeout.InfiniteTimeSpan, ct)).ConfigureAwait(false);
					ct.ThrowIfCancellationRequested();
				}
				// Awaited again so an init failure is rethrown to the caller.
				await t.ConfigureAwait(false);
			}
		}

		#region Monitoring...

		/// <summary>Token used to synchronize with remote servers. Should not change once the manager has been enabled!</summary>
		/// <remarks>
		/// <para>This token will change for each "generation" of the server, to ensure that we handle connection/disconnections properly.</para>
		/// <para>On startup, this token will be equal to '"startup"', so the very first PostCommand should always be a full notification of all the jobs from the system, to make sure that the cache matches the content of the spooler.</para>
		/// <para>If we detect that the remote ticket does not match our current token, we trigger a "slow path" reconciliation, to fix any discrepencies.</para>
		/// </remarks>
		private volatile string GenToken = "startup";

		/// <summary>
		/// Incremented atomically, so repeated labels still give distinct tokens. For example,
		/// label "reset" with the counter at 2 gives "reset-3".
		/// </summary>
		private int GenCounter = 0;

		#endregion

		#region Constructor...

		public JobTicketManager(string serverId, Data.SqlProxy sqlProxy)
		{
			Init(serverId, new SqlJobTicketMapper(sqlProxy));
		}

		public JobTicketManager(string serverId, IJobTicketMapper mapper)
		{
			Init(serverId, mapper);
		}

		#endregion

		#region Init / Shutdown...

		/// <summary>Initialize the manager with a remote Sql Server</summary>
		public void Init(string serverId, IJobTicketMapper mapper)
		{
			m_serverId = serverId;
			Lifetime = new CancellationTokenSource();
			// Only Run reads, but any thread may post. Synchronous continuations are off so a
			// posting thread never ends up running the loop inline.
			this.CommandStream = Channel.CreateUnbounded<Command>(new UnboundedChannelOptions() { AllowSynchronousContinuations = false, SingleReader = true, SingleWriter = false });
			if (mapper == null)
			{ // in-memory
				mapper = new InMemoryJobTicketMapper();
			}
			this.Mapper = mapper;
			this.Enabled = true;

			// starts the background processing
			this.InitTask = mapper.InitAsync(this.Lifetime.Token);
			this.InitTask.Observed();
			this.RunTask = Task.Run(() => Run(this.Lifetime.Token));
			this.RunTask.Observed();
		}

		/// <summary>Stop the manager and the background processing</summary>
		public void Stop()
		{
			// Makes repeated calls harmless.
			if (!this.Enabled)
			{
				return;
			}
			
			this.Enabled = false;
			using (this.Lifetime)
			{
				// The writer is closed before cancelling, so later posts fail instead of queueing
				// commands nobody will read.
				this.CommandStream?.Writer.TryComplete();
				this.Lifetime?.Cancel();
				// Waits at most 500 ms; Stop returns even if the loop is still running.
				try { this.RunTask.Wait(TimeSpan.FromMilliseconds(500)); } // wait for at most 500 ms
				catch (AggregateException) { } // the loop ended by failure or cancellation
				// A null init task makes later EnsureReady calls throw.
				this.InitTask = null;
			}
			this.Mapper.Dispose();
		}

		#endregion

		#region Main Loop...

		private async Task Run(CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();
			
			var commands = this.CommandStream.Reader;

			Sioux.Verbose($"Waiting for database to become ready...");
			await EnsureReady(ct).ConfigureAwait(false);
			Sioux.Verbose($"Database is ready!");

			while (!ct.IsCancellationRequested)
			{
				
				// Returns false once the writer is completed and the queue is empty, which is the
				// normal end after ClearAllJobsAndStop.
				var more = await commands.WaitToReadAsync(ct).ConfigureAwait(false);
				if (!more)
				{
					break;
				}

				// Drains everything already queued before waiting again.
				while (commands.TryRead(out var cmd))
				{
					try
					{
						// DrainAsync writes Notify commands without a generation, so they must be
						// handled before the generation check or they would all be discarded.
						if (cmd is NotifyCommand m)
						{
							m.Signal.TrySetResult(m.Argument);
							continue;
						}

						// The generation is compared at processing time. Anything queued before
						// AdvanceNextGeneration carries the old token and is skipped.
						if (cmd.Gen != this.GenToken)
						{ // This message is from a previous gen/iteration of the spooler, and should be ignored
							if (Sioux.IsDebug) Sioux.Debug($"Discarding command from previous gen ('{cmd.Gen}' != '{this.GenToken}': {cmd}");
							continue;
						}

						if (Sioux.IsProfile) Sioux.Profile($"Processing command {cmd} ...");

						switch (cmd)
						{
							case AddJobCommand want:
							{
								await OnJobAdded(want, ct).ConfigureAwait(false);
								break;
							}
							case RemoveJobCommand want:
							{
								await OnJobRemoved(want, ct).ConfigureAwait(false);
								break;
							}
							case ClearServerJobsCommand want:
							{
								await OnServerClear(want, ct).ConfigureAwait(false);
								break;
							}
							case UpdateUserJobsCommand want:
							{
								await OnUpdateUser(want, ct).ConfigureAwait(false);
								break;
							}
							default:
							{
								Sioux.Error("Unsupported job command of type '" + cmd.Type + "' (" + cmd.GetType().Name + ")");
								break;
							}
						}
					}
					catch (Exception e) when (ct.IsCancellationRequested)
					{
						if (Sioux.IsWarning) Sioux.Warning($"Execution of command {cmd} was interrupted: [{e.GetType().Name}] {e.Message}");
						return;
					}
					catch (Exception e)
					{
						SomeErrorsOccurred = true;
						if (Sioux.IsError) Sioux.Error($"Failed to process command {cmd}", e);
					}
					// Stops between commands once cancelled, ending RunTask as cancelled.
					ct.ThrowIfCancellationRequested();
				}
			}
		}

		#endregion

		#region Producer...

		/// <summary>Post a command asynchronously</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private void PostCommand(Command cmd, string gen)
		{
			// The generation is stamped by the caller, so a command keeps the token it was posted
			// under even if the generation moves on before it is processed.
			cmd.Gen = gen;
			// On an unbounded channel TryWrite fails only after the writer has been completed, by
			// Stop or ClearAllJobsAndStop.
			if (!this.CommandStream.Writer.TryWrite(cmd))
			{ // the writer was closed, or the queue was oversized?
				PostCommandFailed();
				// The caller gets this exception on every failed write, including during shutdown.
				throw new InvalidOperationException($"Failed to post '{cmd.Type}' command.");
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void PostCommandFailed()
		{
			// The command channel was closed. This can happen if we are shutting down, and a worker is still running on the side.
			// This is not much of a problem, but we need to check that the cancellation token has indeed been cancelled.
			// If so, then we should not log as errors, since this is expected during that time.
			// If not, then it is probably an error and we should report it.

			// C'est la vie!
			try
			{
				this.Lifetime?.Token.ThrowIfCancellationRequested();
			}
			catch (ObjectDisposedException)
			{ // the lifetime was disposed, it happens, don't bother logging anything
				return;
			}
			catch (Exception e)
			{
				if (Sioux.IsError) Sioux.Error("Error while trying to throw if cancellation has been requested", e);
			}
		}

		#endregion

		#region Remote Connections...

		public void NotifyNewJob(string userId, string queueId, string jobId)
		{
			if (Sioux.IsDebug) Sioux.Debug("NotifyNewJob(" + userId + ", " + queueId + ", Job[" + jobId + "])...");
			// Tagged with the generation current now; a later generation change makes the loop
			// skip it.
			PostCommand(Command.JobAdded(userId, queueId, jobId), this.GenToken);
		}

		private Task OnJobAdded(AddJobCommand cmd, CancellationToken ct)
		{
			if (Sioux.IsDebug) Sioux.Debug("OnJobAdded(" + cmd.UserId + ", " + cmd.QueueId + ", Job[" + cmd.JobId + "])");
			return this.Mapper.AddUserJob(m_serverId, cmd.UserId, cmd.QueueId, cmd.JobId, ct);
		}

		public void NotifyRemoveJobs(string userId, string queueId, string jobId)
		{
			if (Sioux.IsDebug) Sioux.Debug("NotifyRemoveJobs(" + userId + ", " + queueId + ", Job[" + jobId + "])...");
			PostCommand(Command.JobRemoved(userId, queueId, jobId), this.GenToken);
		}

		private Task OnJobRemoved(RemoveJobCommand cmd, CancellationToken ct)
		{
			if (Sioux.IsDebug) Sioux.Debug("OnJobRemoved(" + cmd.UserId + ", " + cmd.QueueId + ", Job[" + cmd.JobId + "])");
			return this.Mapper.RemoveUserJob(m_serverId, cmd.UserId, cmd.QueueId, cmd.JobId, ct);
		}

		/// <summary>Moves to a new generation token, and returns it</summary>
		public string AdvanceNextGeneration(string label)
		{
			// For example, label "startup" with the counter at 0 gives "startup-1". The log line
			// runs before the assignment, so it shows the old token.
			string gen = label + "-" + Interlocked.Increment(ref this.GenCounter);
			if (Sioux.IsInfo) Sioux.Info("Moving from gen " + this.GenToken + " to " + gen);
			lock (this)
			{
				this.GenToken = gen;
				return gen;
			}
		}

		/// <summary>Sends a notification that all the jobs from this server should be deleted from the remote cache</summary>
		public void ClearAllJobs(string token)
		{
			Contract.NotNullOrEmpty(token, nameof(token));

			if (Sioux.IsDebug) Sioux.Debug("Sending ClearAllJobs(" + token + ") notification...");
			// The argument is evaluated first, so the clear is tagged with the new generation. It
			// is processed, while every add, remove or update still queued under the old
			// generation is dropped.
			PostCommand(Command.ClearServerJobs(token), AdvanceNextGeneration(token));
		}

		/// <summary>Sends a final notification that all the jobs from this server should be deleted from the remote cache, and stops the manager</summary>
		public void ClearAllJobsAndStop(string token)
		{
			Contract.NotNullOrEmpty(token, nameof(token));

			if (Sioux.IsInfo) Sioux.Info("Sending ClearAllJobsAndStop(" + token + ") notification...");
			PostCommand(Command.ClearServerJobs(token), AdvanceNextGeneration(token));
			// Completing after the post makes the clear the last command. The loop exits once it
			// has run, and later posts throw.
			this.CommandStream.Writer.TryComplete();
		}

		/// <summary>Sends a notification that all the jobs from this server for one specific queue should be deleted</summary>
		public void ClearQueueJobs(string queueId, string token)
		{
			Contract.NotNullOrEmpty(queueId, nameof(queueId));

			if (Sioux.IsDebug) Sioux.Debug("ClearQueueJobs(" + queueId + ", " + token + ")...");
			// Unlike a full clear, this keeps the current generation; commands queued before it
			// still run. The token is used only in logging.
			PostCommand(Command.ClearQueueJobs(queueId, token), this.GenToken);
		}

		private Task OnServerClear(ClearServerJobsCommand cmd, CancellationToken ct)
		{
			if (Sioux.IsDebug) Sioux.Debug("OnServerClear(" + (cmd.QueueIdOrNull ?? "<all>") + "," + cmd.Token + ")");
			// A null queue id is the server-wide clear.
			return this.Mapper.ClearServerJobs(m_serverId, cmd.QueueIdOrNull, ct);
		}

		/// <summary>Sends an update for a list of jobs for a user (typically, after a stream enumeration)</summary>
		public void NotifyUserJobs(string userId, IEnumerable<(string queueId, string jobId)> jobs)
		{
			Contract.NotNullOrEmpty(userId, nameof(userId));
			Contract.NotNull(jobs, nameof(jobs));

			// Enumerated now on the caller's thread, so later changes to the source do not reach
			// the queued command.
			var a = jobs.ToArray();

			if (Sioux.IsDebug) Sioux.Debug($"NotifyUserJobs({userId}, [{a.Length}])...");
			PostCommand(Command.UpdateUserJobs(userId, a), this.GenToken);
		}

		private Task OnUpdateUser(UpdateUserJobsCommand cmd, CancellationToken ct)
		{
			if (Sioux.IsDebug) Sioux.Debug($"OnUpdateUser({cmd.UserId}, {cmd.Jobs?.Length})");
			return this.Mapper.SetUserJobs(m_serverId, cmd.UserId, cmd.Jobs, ct);
		}

		#endregion

		#region WebAPI...

		/// <summary>
		/// Completes with arg once the loop reaches this command, that is, after every command
		/// queued earlier has been handled. If the writer is closed it completes at once with null.
		/// </summary>
		public Task<object> DrainAsync(object arg = null)
		{
			// Awaiters resume off the command loop, so they cannot stall it.
			var signal = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
			if (Sioux.IsDebug) Sioux.Debug("DrainAsync()...");
			var cmd = Command.Notify(signal, arg);
			if (!this.CommandStream.Writer.TryWrite(cmd))
			{
				signal.TrySetResult(null);
			}
			return signal.Task;
		}

		#endregion

		#region Support APIs...

		public async Task<string[]> GetServersForUser(string userId, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(userId, nameof(userId));

			// Queries wait for database init and fail if the manager was stopped.
			await EnsureReady(ct).ConfigureAwait(false);

			var servers = await Mapper.GetServersForUser(userId, ct).ConfigureAwait(false);

			return servers;
		}

		#endregion

	}

}
