/*
 * Extension tests on an IPrinter's Flags; each returns true when its PrinterFlags bit is set,
 * whatever other bits hold.
 */
using System;

namespace Renvolia.Watchdoc.HAL
{
	public static class PrinterExtensions
	{

		public static bool IsInput(this IPrinter device)
		{
			return ((device.Flags & PrinterFlags.Input) != 0);
		}

		public static bool IsOutput(this IPrinter device)
		{
			return ((device.Flags & PrinterFlags.Output) != 0);
		}
	}
}
