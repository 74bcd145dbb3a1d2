/*
 * A GenericPrinter with nothing behind it. It reports the Invalid flags, Unknown status, null text
 * fields and always counts as missing. Every lifecycle, pause and sync call returns without
 * acting, so code holding it can use the usual printer calls without a device.
 */
namespace Renvolia.Watchdoc.SpoolMonitor
{
	using System;
	using System.Diagnostics;
	using System.Web.Script.Serialization;
	using Renvolia;
	using Renvolia.Diagnostics;
	using Renvolia.Globalization.Wml;
	using Renvolia.Watchdoc;
	using Renvolia.Watchdoc.Events;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Jobs;
	using Renvolia.Watchdoc.Queues;

	[DebuggerDisplay("NULL, Id={m_id}, Name={m_name}, Queue={m_queue.Id}")]
	public sealed class NullPrinter : GenericPrinter
	{
		public NullPrinter(WatchdocContext context) : base(context)
		{
		}

		public override PrinterFlags Flags
		{
			// Invalid, unlike the Input, Output and Remote flags of the other printer types.
			get { return PrinterFlags.Invalid; }
		}

		public override String Description
		{
			get { return "Null Printer"; }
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
			get { return HALDeviceStatus.Unknown; }
		}

		public override String GetStatusMessage(WmlLanguagePack wmlPack)
		{
			// A null message, not an empty string, is returned for any language pack.
			return null;
		}

		public override String GetExtendedErrorMessage(WmlLanguagePack wmlPack)
		{
			return null;
		}

		public override String Model
		{
			get { return null; }
		}

		public override String Driver
		{
			get { return null; }
		}

		public override bool IsMissing
		{
			// Always true, so checks on IsMissing treat it as absent whatever calls are made on
			// it.
			get { return true; }
		}

		/// <summary>
		/// Init through SyncConfig do nothing, so calling them in any order or any number of times
		/// has no effect.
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
		{ }

		public override void SyncStatus(IHALDevice device, HALDeviceStatus status)
		{ }

		public override void SyncConfig(IHALDevice device)
		{ }
	}
}
