/*
 * Caches one IoManager per IP address for monitoring, builds its IoState from the IoStateStore,
 * and shares one scheduler, clock and optional FakeNetwork across all managers. Managers for other
 * modes are built but not cached, so the caller owns and disposes them. Removing, clearing or
 * replacing a cached manager disposes it.
 */
namespace Renvolia.Monitoring.ExpertSystem.IOManagers
{
	using System;
	using System.Collections.Concurrent;
	using System.Diagnostics.CodeAnalysis;
	using System.Net;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;
	using NodaTime;

	public sealed class IoManagerStore : IDisposable
	{
		public TaskScheduler Scheduler { get; }

		public FakeNetwork? FakeNetwork { get; }

		public IoStateStore IoStates { get; }

		public IClock Clock { get; }

		ConcurrentDictionary<IPAddress, IoManager> IoManagers { get; } = new();

		public IoManagerStore(TaskScheduler scheduler, IoStateStore ioStates, FakeNetwork? fakeNetwork = null, IClock? clock = default)
		{
			Contract.NotNull(scheduler, nameof(scheduler));
			Contract.NotNull(ioStates, nameof(ioStates));

			this.Scheduler = scheduler;
			this.FakeNetwork = fakeNetwork;
			this.IoStates = ioStates;
			this.Clock = clock ?? SystemClock.Instance;
		}

		public bool TryGetIoManager(IPAddress ip, [NotNullWhen(true)] [MaybeNullWhen(false)] out IoManager ioManager)
		{
			return this.IoManagers.TryGetValue(ip, out ioManager);
		}

		public IoManager GetNewIoManager(IPAddress ip, Guid? id, string productVendor, string? vendor, string? model, IoMode mode, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			// In Monitoring mode, any cached manager for this IP is removed and disposed before
			// its replacement is built.
			if (mode == IoMode.Monitoring)
			{
				if (this.IoManagers.TryRemove(ip, out var manager))
				{
					// remove old IOManager
					manager.Dispose();
				}
			}

			var state = this.IoStates.GetIoState(ip, id, productVendor, vendor, model, mode, ct);
			// Every state built here gets the store's FakeNetwork, which may be null, so pings
			// follow whichever network this store uses.
			state.FakeNetwork = this.FakeNetwork;

			var ioMngr = new IoManager(state, this.Scheduler, this.Clock);

			// Only Monitoring managers are cached. The update delegate makes this new manager win
			// even if another caller added one for the same IP in the meantime.
			if (mode == IoMode.Monitoring)
			{
				this.IoManagers.AddOrUpdate(ip, ioMngr, (host, ioManager) => ioMngr);
			}

			return ioMngr;
		}

		/// <summary>
		/// Disposes every cached manager before emptying the dictionary.
		/// </summary>
		public void Clear()
		{
			foreach (var mng in this.IoManagers)
			{
				// clear IOManager
				mng.Value.Dispose();
			}
			this.IoManagers.Clear();
		}

		public bool Remove(IPAddress ip)
		{
			if (this.IoManagers.TryRemove(ip, out var manager))
			{
				// remove old IOManager
				manager.Dispose();
				return true;
			}
			return false;
		}

		/// <summary>
		/// Each manager's SNMP connection pool is cleared before switching, so connections opened
		/// on the previous fake network are not reused. Throws if the store was built without a
		/// fake network; id must be positive.
		/// </summary>
		public void SwitchFakeNetwork(int id)
		{
			Contract.Positive(id);

			if (this.FakeNetwork == null)
			{
				throw new InvalidOperationException("This store does not use a fake network");
			}

			if (this.IoManagers != null)
			{
				foreach (var manager in this.IoManagers.Values)
				{
					manager.Snmp.ConnectionPool.Clear();
				}
			}

			this.FakeNetwork.SwitchNetwork(id);
		}

		/// <summary>
		/// Disposes the state store, which disposes the printer DB, and every cached manager.
		/// </summary>
		public void Dispose()
		{
			this.IoStates?.Dispose();
			if (this.IoManagers != null) 
			{
				foreach (var iomngr in this.IoManagers.Values)
				{
					iomngr?.Dispose();
				}
			}
		}

	}
}
