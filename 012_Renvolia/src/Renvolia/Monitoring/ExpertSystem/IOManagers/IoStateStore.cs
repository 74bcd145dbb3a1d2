/*
 * Resolves the IoState to use for a device. In Monitoring mode with an id, it first looks for a
 * state saved on the host in the printer DB. Otherwise it takes one from the DB by product, vendor
 * and model, or builds a fast-scan state, and when none results it falls back to a full-scan
 * state. Whichever state is returned gets the current IP. Disposing the store disposes the printer
 * DB.
 */
namespace Renvolia.Monitoring.ExpertSystem.IOManagers
{
	using System;
	using System.Net;
	using System.Runtime.CompilerServices;
	using System.Threading;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Monitoring.ExpertSystem.PrinterDb;

	public class IoStateStore : IDisposable
	{
		protected volatile bool m_disposed = false;

		public IPrinterDb PrinterDb { get; }

		/// <summary>
		/// The fast-scan and full-scan timeouts become PingTimeoutMs, 1000 and 2000 by default.
		/// </summary>
		public TimeSpan FastScanTimeout { get; set; } = TimeSpan.FromSeconds(1);

		public TimeSpan FullScanTimeout { get; set; } = TimeSpan.FromSeconds(2);

		public IoStateStore(IPrinterDb printerDb)
		{
			Contract.NotNull(printerDb, nameof(printerDb));

			this.PrinterDb = printerDb;
		}

		/// <summary>
		/// Checks for disposal twice because the DB lookup can take time. Modes other than FastScan
		/// and Monitoring, or a Monitoring DB lookup that returns null, fall back to
		/// FullScanIoState.
		/// </summary>
		public IoState GetIoState(IPAddress ip, Guid? id, string productVendor, string? vendor, string? model, IoMode mode, CancellationToken ct)
		{
			Contract.NotNull(ip, nameof(ip));

			ct.ThrowIfCancellationRequested();
			ThrowIfDisposed();

			// first, see if the device have been seem through HID (=> should have a state, saved at shutdown)
			if (id != null && mode == IoMode.Monitoring)
			{ 
				var device = this.PrinterDb.GetHost(id.Value, ct);
				if (device?.IOState != null)
				{
					// don't forget to use the current IP of the device (may have changed since shutdown)
					device.IOState.IpAddress = ip;
					return device.IOState;
				}
			}

			ThrowIfDisposed();

			var ioState = mode switch
			{
				// device not in DB, so use default values
				IoMode.FastScan => FastScanIoState(ip, this.FastScanTimeout),
				// query db for io state
				IoMode.Monitoring => this.PrinterDb.GetState(productVendor, vendor, model, ct),
				_ => null,
			};

			if (ioState != null)
			{
				ioState.IpAddress = ip;
			}

			return ioState ?? FullScanIoState(ip, this.FullScanTimeout);
		}

		/// <summary>
		/// The timeout is rounded up to whole milliseconds, for example 1.2 ms becomes 2.
		/// SnmpOptions are copied so changes on one state do not reach the shared preset.
		/// </summary>
		public static IoState FullScanIoState(IPAddress ip, TimeSpan timeout)
		{
			return new IoState()
			{
				IpAddress = ip,
				PingTimeoutMs = (int) Math.Ceiling(timeout.TotalMilliseconds),
				SnmpOptions = SnmpOptions.Normal.Copy(),
			};
		}

		public static IoState FastScanIoState(IPAddress ip, TimeSpan timeout)
		{
			return new IoState()
			{
				IpAddress = ip,
				PingTimeoutMs = (int) Math.Ceiling(timeout.TotalMilliseconds),
				SnmpOptions = SnmpOptions.Fast.Copy(),
			};
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected void ThrowIfDisposed()
		{
			// Each public lookup calls this, so using the store after Dispose throws
			// ObjectDisposedException.
			if (m_disposed) throw new ObjectDisposedException(this.GetType().Name);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing && !m_disposed)
			{
				m_disposed = true;
				this.PrinterDb.Dispose();
			}
		}
	}
}
