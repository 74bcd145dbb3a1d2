/*
 * A GenericPrinter for a printer that lives elsewhere: it holds only the id and name given to it.
 * It takes its status and both status messages from the base m_monitor, returns null for location,
 * speed, model and driver, and treats every lifecycle, pause and sync call as a no-op. Unlike
 * NullPrinter, it never reports itself missing.
 */
namespace Renvolia.Watchdoc.SpoolMonitor
{
	using System;
	using System.Diagnostics;
	using Renvolia;
	using Renvolia.Globalization.Wml;
	using Renvolia.Watchdoc;
	using Renvolia.Watchdoc.Events;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Jobs;

	[DebuggerDisplay("REMOTE, Id={m_id}, Name={m_name}, Queue={m_queue.Id}, Status={Status}")]
	public sealed class RemotePrinter : GenericPrinter
	{
		/// <summary>
		/// The id and name go straight into the base fields; no device is attached.
		/// </summary>
		public RemotePrinter(WatchdocContext context, string id, string name)
			: base(context)
		{
			m_id = id;
			m_name = name;
		}

		public override PrinterFlags Flags
		{
			get { return PrinterFlags.Remote; }
		}

		public override String Description
		{
			get
			{
				return "Remote Printer";
			}
		}

		public override String Location
		{
			get { return null; }
		}

		public override Int32? PPM
		{
			get { return null; }
		}

		public override HALDeviceStatus Status
		{
			// Status is read live from the base m_monitor on each call, not cached here.
			get { return m_monitor.Status; }
		}

		public override String GetStatusMessage(WmlLanguagePack wmlPack)
		{
			return m_monitor.GetStatusMessage(wmlPack);
		}

		public override String GetExtendedErrorMessage(WmlLanguagePack wmlPack)
		{
			return m_monitor.GetExtendedErrorMessage(wmlPack);
		}

		public override String Model
		{
			get { return null; }
		}

		public override String Driver
		{
			get { return null; }
		}

		/// <summary>
		/// Init through SyncConfig are no-ops, since control stays with the remote side.
		/// </summary>
		public override void Init(string xpath)
		{ }

		public override void Open()
		{ }

		public override void InitiateClose()
		{ }

		public override void Close()
		{ }

		public override void Pause()
		{ }

		public override void Resume()
		{ }

		public override void ForceStatus(HALDeviceStatus status)
		{
		}

		public override void SyncStatus(IHALDevice device, HALDeviceStatus status)
		{
		}

		public override void SyncConfig(IHALDevice device)
		{}

		public override bool IsMissing
		{
			// Always false, so the printer counts as present even though this instance holds no
			// device.
			get { return false; }
		}

	}
}
