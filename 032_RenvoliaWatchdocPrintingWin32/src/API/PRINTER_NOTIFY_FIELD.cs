namespace Renvolia.Watchdoc.Printing.Win32.API
{
	/// <summary>PRINTER_NOTIFY_FIELD_* values of PRINTER_NOTIFY_OPTIONS_TYPE.pFields for PRINTER_NOTIFY_TYPE (winspool.h)</summary>
	public enum PRINTER_NOTIFY_FIELD : ushort
	{
		/// <summary>
		/// ushort because pFields is an array of 16-bit words; the values are wire codes.
		/// </summary>
		PORT_NAME = 0x03,
		DRIVER_NAME = 0x04,
		COMMENT = 0x05,
		LOCATION = 0x06,
		DEVMODE = 0x07,
		SEPFILE = 0x08,
		PRINT_PROCESSOR = 0x09,
		PARAMETERS = 0x0A,
		STATUS = 0x12,
	}
}
