/*
 * A JobPrinter over a HAL device that reports the Output flags and always counts as a shadow
 * printer; the rest of its behaviour comes from JobPrinter.
 */
namespace Renvolia.Watchdoc.SpoolMonitor
{
	using System;
	using System.Diagnostics;
	using Renvolia;
	using Renvolia.Data;
	using Renvolia.Watchdoc;
	using Renvolia.Watchdoc.HAL;

	[DebuggerDisplay("OUTPUT, Id={m_id}, Name={m_name}, Queue={m_queue.Id}, Status={m_deviceStatus}")]
	public sealed class OutputPrinter : JobPrinter
	{
		public OutputPrinter(WatchdocContext context, IHALDevice device)
			: base(context, device)
		{ }

		public override PrinterFlags Flags
		{
			get { return PrinterFlags.Output; }
		}
		/// <summary>
		/// Fixed to true whatever the device is.
		/// </summary>
		public override bool IsShadow
		{
			get { return true; }
		}
	}
}
