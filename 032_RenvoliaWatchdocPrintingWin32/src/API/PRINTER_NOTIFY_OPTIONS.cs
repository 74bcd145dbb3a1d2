using System.Runtime.InteropServices;

namespace Renvolia.Watchdoc.Printing.Win32.API
{
	/// <summary>PRINTER_NOTIFY_OPTIONS of FindFirstPrinterChangeNotification (winspool.h)</summary>
	[StructLayout(LayoutKind.Sequential)]
	public unsafe struct PRINTER_NOTIFY_OPTIONS
	{
		public uint Version;
		public uint Flags;
		public uint Count;
		public PRINTER_NOTIFY_OPTIONS_TYPE* pTypes;
	}

	/// <summary>PRINTER_NOTIFY_OPTIONS_TYPE: the fields watched for one kind of object (winspool.h)</summary>
	[StructLayout(LayoutKind.Sequential)]
	public unsafe struct PRINTER_NOTIFY_OPTIONS_TYPE
	{
		public ushort Type;
		public ushort Reserved0;
		public uint Reserved1;
		public uint Reserved2;
		public uint Count;
		public ushort* pFields;
	}
}
