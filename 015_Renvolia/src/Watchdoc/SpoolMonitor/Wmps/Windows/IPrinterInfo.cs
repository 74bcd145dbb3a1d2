/*
 * Settable view of a Windows printer's names, port, driver and print processor, with colour and
 * duplex held as DEVMODE enums.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.Wmps.Windows
{
	using System;
	using System.Drawing.Printing;
	using System.Management;
	using System.Security.Cryptography;
	using Microsoft.Win32;

	public interface IPrinterInfo
	{
		string PrinterName { get; set; }
		string Comment { get; set; }
		string Location { get; set; }
		string DriverName { get; set; }
		string PrintProcessor { get; set; }
		string PortName { get; set; }
		string ShareName { get; set; }
		Win32API.DevModeColor ColorMode { get; set; }
		Win32API.DevModeDuplex DuplexMode { get; set; }

		/// <summary>
		/// pDevMode is a raw pointer with no setter; IsDefault is nullable.
		/// </summary>
		IntPtr pDevMode { get; }

		bool? IsDefault { get; }
	}
}
