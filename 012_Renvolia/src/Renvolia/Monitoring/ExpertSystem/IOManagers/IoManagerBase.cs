/*
 * Base for per-device I/O managers: it keeps a pool of connections and runs each I/O action on a
 * chosen TaskScheduler. It records scheduling, pool-wait and request durations, plus success and
 * failure, into the shared IoState. Pooled actions go through the connection-taking PerformIo,
 * which wraps the scheduling PerformIo, so every I/O updates the IoState counters. Ping and
 * GetPingDelayMsAsync use the same path for ICMP, or a FakeNetwork when the state has one.
 * Disposal releases the connection pool.
 */
#nullable enable

namespace Renvolia.Monitoring.ExpertSystem.IOManagers
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;
	using System.Net.NetworkInformation;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Collections.Caching;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Monitoring.ExpertSystem.Helpers;
	using Renvolia.Threading.Tasks;
	using Renvolia.Tools;
	using NodaTime;

	[DebuggerDisplay("State.Ip={State.IpAddress}")]
	public abstract class IoManagerBase<TConnection> : IDisposable
	{
		private static readonly SiouxSink Sioux = new("ExpSys", "IOManger");

		bool m_disposed;

		public IoState State { get; set; }

		public IAsyncObjectPool<ConnectionWithId<TConnection>> ConnectionPool { get; }

		public TaskScheduler TaskScheduler { get; }

		public Func<TConnection> GetConnection { get; }

		public IClock Clock { get; set; }

		/// <summary>
		/// Callers pass in plain connection callbacks. Here they are adapted to the
		/// ConnectionWithId wrappers the pool stores. Each lambda reads this.State when it runs, so
		/// after State is replaced, new or reset connections use the new state.
		/// </summary>
		internal IoManagerBase(IoState state, int storedConnections, int maxConnections, Func<IoState, TConnection> getConnection, Func<TConnection, IoState, TConnection>? resetConnection, Action<TConnection>? destroyConnection, TaskScheduler taskScheduler, IClock? clock = default)
		{
			Contract.NotNull(state);
			Contract.NotNull(getConnection);
			Contract.NotNull(taskScheduler);

			Func<ConnectionWithId<TConnection>> poolGetConnection = () => new ConnectionWithId<TConnection>(getConnection(this.State));
			// Makes a connection that is not taken from the pool.
			this.GetConnection = () => getConnection(this.State);
			Func<ConnectionWithId<TConnection>, ConnectionWithId<TConnection>>? poolResetConnection =
				resetConnection == null ? default(Func<ConnectionWithId<TConnection>, ConnectionWithId<TConnection>>)
				: (item) =>
				{
					// A reset swaps Instance inside the same wrapper, so the connection's Id stays
					// the same across resets.
					item.Instance = resetConnection(item.Instance, this.State);
					return item;
				};
			Action<ConnectionWithId<TConnection>>? poolDestroyConnection =
				destroyConnection == null ? default(Action<ConnectionWithId<TConnection>>)
				: (item) => destroyConnection(item.Instance)
				;

			this.State = state;
			this.Clock = clock ?? SystemClock.Instance;
			this.ConnectionPool = new AsyncWorkerPool<ConnectionWithId<TConnection>>(storedConnections, maxConnections, poolGetConnection, poolDestroyConnection, poolResetConnection);
			this.TaskScheduler = taskScheduler;
		}

		/// <summary>
		/// Measures how long the action waits for the scheduler, then runs it on
		/// this.TaskScheduler. FastUnwrap flattens the Task&lt;Task&lt;TResult&gt;&gt; that
		/// StartNew returns. If it completes, the state records a success. Any non-fatal exception,
		/// cancellation included, is recorded as a failure, then either rethrown or turned into
		/// default(TResult) when throwIfFailed is false.
		/// </summary>
		protected async Task<TResult> PerformIo<TResult>(Func<CancellationToken, Task<TResult>> performAction, string tag, CancellationToken ct, bool throwIfFailed)
		{
			ct.ThrowIfCancellationRequested();
			try
			{
				long ticks = HiPerfTimer.Ticks;

				var res = await TaskHelpers.FastUnwrap(Task.Factory.StartNew<Task<TResult>>(() =>
					{
						this.State.SetTimeToBeScheduled(HiPerfTimer.GetElapsedTimeSince(ticks));

						return performAction(ct);
					}, ct, TaskCreationOptions.None, this.TaskScheduler));

				this.State.IoHasSucceeded(this.Clock.GetCurrentInstant());
				return res;
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				OnError(tag, ex);
				this.State.IoHasFailed(this.Clock.GetCurrentInstant());
				if (throwIfFailed) throw;
				return default!;
			}
		}

		/// <summary>
		/// Nests inside the scheduling PerformIo: it takes a connection from the pool, records how
		/// long the pool took, runs the action and records its duration. The pool lease is disposed
		/// whether the action succeeds or throws.
		/// </summary>
		protected Task<TResult> PerformIo<TResult>(Func<ConnectionWithId<TConnection>, CancellationToken, Task<TResult>> performAction, string tag, CancellationToken ct, bool throwIfFailed = false)
		{
			ct.ThrowIfCancellationRequested();

			return PerformIo(async ct2 =>
			{
				long ticks = HiPerfTimer.Ticks;

				using (var connection = await this.ConnectionPool.TakeAsync(ct2))
				{
					this.State.SetTimeToGetSnmpConnection(HiPerfTimer.GetElapsedTimeSince(ticks));

					ct.ThrowIfCancellationRequested();

					ticks = HiPerfTimer.Ticks;

					var result = await performAction(connection.Value, ct);

					this.State.SetTimeToPerformSnmpRequest(HiPerfTimer.GetElapsedTimeSince(ticks));
					return result;
				}
			}, tag, ct, throwIfFailed);
		}

		/// <summary>
		/// Staggered ping that uses at most three echo requests. Ping 1 gets 100 ms on its own. If
		/// it has not finished, ping 2 starts and both get another 200 ms. If neither has finished,
		/// ping 3 starts and all three are awaited. Example: ping 1 is still pending at 100 ms and
		/// replies Success at 150 ms, so the second wait ends and the result is true.
		/// </summary>
		public virtual async Task<bool> Ping(CancellationToken ct)
		{
			if (this.State.FakeNetwork != null)
			{
				return await FakePing(ct);
			}

			var tasks = new List<Task>(3);

			// With throwIfFailed false, a failed ping gives null, which OrUnknown maps to
			// IPStatus.Unknown, so every entry placed in tasks resolves to a non-null status.
			tasks.Add(OrUnknown(PerformIo(async (ct) =>
			{
				using var ping = new Ping();
				return (IPStatus?)(await ping.SendPingAsync(this.State.IpAddress, this.State.PingTimeoutMs)).Status;
			}, "Ping", ct, false)));

			tasks.Add(Task.Delay(100, ct));

			await Task.WhenAny(tasks);

			ct.ThrowIfCancellationRequested();

			// The cast is safe because the 100 ms delay is at index 1.
			if (tasks[0].IsCompleted)
			{
				return ((Task<IPStatus>)tasks[0]).Result == IPStatus.Success;
			}

			// Ping 2 replaces the finished 100 ms delay at index 1, and the new 200 ms delay goes
			// to index 2.
			tasks[1] = OrUnknown(PerformIo(async (ct) =>
			{
				using var ping = new Ping();
				return (IPStatus?)(await ping.SendPingAsync(this.State.IpAddress, this.State.PingTimeoutMs)).Status;
			}, "ping", ct, false));

			tasks.Add(Task.Delay(200, ct));

			await Task.WhenAny(tasks);
			ct.ThrowIfCancellationRequested();
			if (tasks[0].IsCompleted && tasks[1].IsCompleted)
			{
				var firstPingStatus = ((Task<IPStatus>)tasks[0]).Result;
				var secondPingStatus = ((Task<IPStatus>)tasks[1]).Result;
				return firstPingStatus == IPStatus.Success || secondPingStatus == IPStatus.Success;
			}
			if (tasks[0].IsCompleted)
			{
				return ((Task<IPStatus>)tasks[0]).Result == IPStatus.Success;
			}
			if (tasks[1].IsCompleted)
			{
				return ((Task<IPStatus>)tasks[1]).Result == IPStatus.Success;
			}

			// Ping 3 replaces the 200 ms delay, so the WhenAll cast sees only ping tasks.
			tasks[2] = OrUnknown(PerformIo(async (ct) =>
			{
				using var ping = new Ping();
				return (IPStatus?)(await ping.SendPingAsync(this.State.IpAddress, this.State.PingTimeoutMs)).Status;
			}, "ping", ct, false));

			var res = await Task.WhenAll(tasks.Cast<Task<IPStatus>>());

			ct.ThrowIfCancellationRequested();

			return res[0] == IPStatus.Success || res[1] == IPStatus.Success || res[2] == IPStatus.Success;
		}

		/// <summary>
		/// Returns null when the reply is not Success or the I/O fails. A successful time is passed
		/// through FormatSignificantFigures with 4 figures. The fake path returns the raw elapsed
		/// milliseconds.
		/// </summary>
		public virtual Task<double?> GetPingDelayMsAsync(CancellationToken ct)
		{
			if (this.State.FakeNetwork != null)
			{
				return FakeGetPingDelay(ct);
			}

			return PerformIo(async (ct) =>
			{
				using var ping = new Ping();
				var sw = Stopwatch.StartNew();
				var delayPing = await ping.SendPingAsync(this.State.IpAddress, this.State.PingTimeoutMs);
				sw.Stop();
				if (delayPing.Status != IPStatus.Success) return default(double?);
				return RoundingHelpers.FormatSignificantFigures(sw.Elapsed.TotalMilliseconds, 4);
			}, "ping", ct,false);

		}

		/// <summary>
		/// Any exception from the fake network counts as unreachable. This path does not update the
		/// IoState counters.
		/// </summary>
		private async Task<bool> FakePing(CancellationToken ct)
		{
			try
			{
				return (await this.State.FakeNetwork!.Ping(this.State.IpAddress, ct)).Status == System.Net.NetworkInformation.IPStatus.Success;
			}
			catch
			{
				return false;
			}
		}

		private async Task<double?> FakeGetPingDelay(CancellationToken ct)
		{
			try
			{
				var sw = Stopwatch.StartNew();
				var response = await this.State.FakeNetwork!.Ping(this.State.IpAddress, ct);
				sw.Stop();
				if (response.Status != System.Net.NetworkInformation.IPStatus.Success) return default;
				return sw.Elapsed.TotalMilliseconds;
			}
			catch
			{
				return default;
			}
		}

		/// <summary>
		/// Maps a null status, which PerformIo returns after a swallowed failure, to Unknown.
		/// </summary>
		private static async Task<IPStatus> OrUnknown(Task<IPStatus?> task)
		{
			return await task ?? IPStatus.Unknown;
		}

		protected void OnError(string tag, Exception error)
		{
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Disposes the pool only on the first call with disposing true.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing && !m_disposed)
			{
				m_disposed = true;
				this.ConnectionPool.Dispose();
			}
		}
	}
}
