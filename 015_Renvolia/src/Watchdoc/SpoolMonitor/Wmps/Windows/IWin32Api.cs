/*
 * Puts the spooler calls for print processors, monitors, ports, drivers and printers behind an
 * interface that returns Win32API structs or simple values.
 */
using System;
using System.Collections.Generic;
using Renvolia.Diagnostics;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps.Windows
{
	/// <summary>
	/// All is zero and sets no bit, so a bitwise test for Local or Network is false for it, and
	/// Local | Network is 3, not All.
	/// </summary>
	[Flags]
	public enum PrinterTypeFilter
	{
		All = 0x00,
		Local = 0x01,
		Network = 0x02,
	}

	public interface IWin32Api
	{
		Win32API.PRINTPROCESSOR_INFO_1[] EnumPrintProcessors();
		Win32API.MONITOR_INFO_2[] EnumMonitors();
		void AddTcpIpPort(string portName);
		Win32API.PORT_INFO_2[] EnumPorts();
		Win32API.DRIVER_INFO_2[] EnumPrinterDrivers();
		Win32API.DRIVER_INFO_6[] EnumPrinterDrivers6();
		void InstallDriverPackage(string driverName, string infPath, string environment);
		List<string> EnumPrinters(PrinterTypeFilter filter);
		int AddLocalPort(string portName);
		List<string> EnumPortPrinters(string portName);
		bool AddMonitor();
		void PrintTestPage(string printerName);
		string AddPrinter(string name, string printProcessor, string port, string driver, string location, string comment, bool isShared, bool isPublished);
		string GetInstallablePortMonitorDllLocation();
		Version GetInstallablePortMonitorVersion();
		bool DeletePrinter(string name);
		string GetDefaultPrinterName();
		bool SetDefaultPrinter(string name, bool notifyRunningPrograms);
		(Guid UniqueId, uint QueueVersion) GetPrinterRegValues(string name);
		/// <summary>
		/// Takes a Guid of the same type that GetPrinterRegValues returns as UniqueId.
		/// </summary>
		string GetPrinterNameByQueueInstanceId(Guid queueInstanceId);
		IPrinterInfo GetPrinter(string name);
		void SetPrinter(string name, IPrinterInfo printer);
		void SetColorAndDuplex(string printerName, bool? isColor, bool? isDuplex);
	}
}
