namespace Renvolia.Watchdoc.Printing.Win32.API
{
	/// <summary>JOB_NOTIFY_FIELD_* values of PRINTER_NOTIFY_OPTIONS_TYPE.pFields for JOB_NOTIFY_TYPE (winspool.h)</summary>
	public enum JOB_NOTIFY_FIELD : ushort
	{
		PRINTER_NAME = 0x00,
		STATUS = 0x0A,
		DOCUMENT = 0x0D,
		POSITION = 0x0F,
		TOTAL_PAGES = 0x14,
		PAGES_PRINTED = 0x15,
		TOTAL_BYTES = 0x16,
		BYTES_PRINTED = 0x17,
	}
}
