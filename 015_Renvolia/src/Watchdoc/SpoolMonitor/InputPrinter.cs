/*
 * An input-side JobPrinter over a HAL device that only overrides the printer flags to mark itself
 * as input; everything else comes from JobPrinter.
 */
namespace Renvolia.Watchdoc.SpoolMonitor
{
	using System;
	using System.Diagnostics;
	using Renvolia;
	using Renvolia.Data;
	using Renvolia.Watchdoc;
	using Renvolia.Watchdoc.HAL;

	[DebuggerDisplay("INPUT, Id={m_id}, Name={m_name}, Queue={m_queue.Id}, Status={m_deviceStatus}")]
	public sealed class InputPrinter : JobPrinter
	{
		public InputPrinter(WatchdocContext context, IHALDevice device)
			: base(context, device)
		{ }

		public override PrinterFlags Flags
		{
			get { return PrinterFlags.Input; }
		}
	}

}
