using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Renvolia.Text;

namespace Renvolia.Watchdoc.Printing.Win32.API
{

	/// <summary>PRINTER_NOTIFY_INFO native</summary>
	[DebuggerDisplay("Count={Count}, Version={Version}, Flags={Flags}")]
	struct PRINTER_NOTIFY_INFO // winspool.h
	{
		static public readonly int SizeOfPrinterNotifyInfo = (IntPtr.Size == 8) ? 16 : 12; // 3 * sizeof(DWORD), aligné sur la taille d'un pointeur

		/// <summary>Version de la structure</summary>
		public UInt32 Version;
		/// <summary>Flags d'état de la notification</summary>
		public UInt32 Flags;
		/// <summary>Nombre de PRINTER_NOTIFY_INFO_DATA</summary>
		public UInt32 Count;
		//note: Le tableau PRINTER_NOTIFY_INFO_DATA suit à la fin de la structure
	}

	/// <summary>PRINTER_NOTIFY_INFO_DATA native</summary>
	[DebuggerDisplay("Type={Type}, Field={Field}, Id={Id}")]
	struct PRINTER_NOTIFY_INFO_DATA // winspool.h
	{
		/// <summary>Masque des 16 bits bas de Reserved, qui contiennent le PRINTER_NOTIFY_INFO_DATATYPE</summary>
		private const UInt32 MASK_RESERVED_TO_TYPE = 0x0000FFFF;

		/// <summary>info ID: PRINTER_NOTIFY_TYPE = TABLE</summary>
		public UInt16 Type;
		/// <summary>PRINTER_NOTIFY_FIELD</summary>
		public UInt16 Field;
		/// <summary>Les 16 bits bas sont utilisés pour stocker le PRINTER_NOTIFY_INFO_DATA_TYPE (string, timestamp, ...)</summary>
		public UInt32 Reserved;
		public UInt32 Id;
		/// <summary>Data</summary>
		public PRINTER_NOTIFY_INFO_DATA_Union Data;

		public static void FromNotifyInfo(IntPtr ptr, int index, out PRINTER_NOTIFY_INFO_DATA result)
		{
			// The data array starts after the pointer-aligned header. For example, on 64-bit,
			// index 2 is at ptr + 16 + 2 * SizeOfPrinterNotifyInfoData.
			result = (PRINTER_NOTIFY_INFO_DATA)Marshal.PtrToStructure(new IntPtr(ptr.ToInt64() + PRINTER_NOTIFY_INFO.SizeOfPrinterNotifyInfo + index * PRINTER_NOTIFY_INFO_DATA.SizeOfPrinterNotifyInfoData), typeof(PRINTER_NOTIFY_INFO_DATA));
		}

		/// <summary>
		/// Only the low 16 bits hold the type, and the upper bits are dropped.
		/// </summary>
		public PRINTER_NOTIFY_INFO_DATATYPE DataType { get { return (PRINTER_NOTIFY_INFO_DATATYPE)(this.Reserved & MASK_RESERVED_TO_TYPE); } }

		public int ReadAsInt32()
		{
			return this.Data.AsInt32();
		}

		public long ReadAsInt64()
		{
			return this.Data.AsInt64();
		}

		public string ReadDataAsString()
		{
			return this.Data.AsString();
		}

		public DateTime ReadDataAsDateTime()
		{
			return this.Data.AsDateTime();
		}

		static public readonly int SizeOfPrinterNotifyInfoData = Marshal.SizeOf(typeof(PRINTER_NOTIFY_INFO_DATA));

	}
	
	/// <summary>Class helper qui décode la partie 'Data' d'une structure PRINTER_NOTIFY_INFO_DATA</summary>
	[StructLayout(LayoutKind.Explicit)]
	public struct PRINTER_NOTIFY_INFO_DATA_Union // winspool.h
	{
		/// <summary>
		/// Both views overlay the same bytes, and DataType tells which one is meaningful.
		/// </summary>
		[FieldOffset(0)]
		public TABLE_DWORD Array;
		[FieldOffset(0)]
		public TABLE_BUFFER Buffer;

		public int AsInt32()
		{
			// Only the first DWORD is read.
			return (int)this.Array.Item0;
		}

		public Int64 AsInt64()
		{
			UInt64 value = this.Array.Item1;
			// Item1 is the high half, so Item1 = 1 and Item0 = 2 give 0x0000000100000002.
			value = (value << 32) | this.Array.Item0;
			return (Int64)value;
		}

		public string AsString()
		{
			int size = (int)this.Buffer.Size;
			IntPtr ptr = this.Buffer.Pointer;
			// Missing data gives null, which is distinct from the empty string returned for a
			// buffer holding only a terminator.
			if (size == 0 || ptr == IntPtr.Zero) return null;
			if (size < 2)
			{
				throw new FormatException("Printer notifty info data is too small for a valid STRING_CONTAINER");
			}
			else if (size <= 2)
			{ // la string ne contient que le '\0' du milieu (mais pas celui de la fin):
				return String.Empty;
			}
			// Size is in bytes and counts the terminating NUL, so 10 bytes are 5 UTF-16 units,
			// read as 4 characters.
			return Marshal.PtrToStringUni(ptr, (size >> 1) - 1);
		}

		public DateTime AsDateTime()
		{
			// TABLE_TIME: the buffer holds a SYSTEMTIME
			return Marshal.PtrToStructure<SYSTEMTIME>(this.Buffer.Pointer).ToDateTime();
		}
	}
}
