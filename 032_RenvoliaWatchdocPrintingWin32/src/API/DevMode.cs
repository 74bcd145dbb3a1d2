namespace Renvolia.Watchdoc.Printing.Win32.API
{
	using System;
	using System.Runtime.InteropServices;
	using System.Xml.Serialization;
	using System.Diagnostics;

	/// <summary>
	/// Field order and sizes must match the native DEVMODE. CharSet.Auto marshals the names as
	/// Unicode, 32 characters each.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
	[XmlType(TypeName = "DevMode")]
	[System.Diagnostics.DebuggerDisplay("DeviceName={dmDeviceName}, Color={dmColor}, Copies={dmCopies}, DPI={dmYResolution}")]
	public struct DEVMODE
	{
		// http://msdn.microsoft.com/en-us/library/dd183565.aspx
		// http://msdn.microsoft.com/en-us/library/dd162607.aspx (dmfields)

		public static readonly int SizeOfDevMode = Marshal.SizeOf(typeof (DEVMODE));
		/// <summary>
		/// Computed once and used by GetDmSize to read dmSize from a raw buffer without marshaling
		/// the whole struct.
		/// </summary>
		public static readonly int OffsetOfDmSize = Marshal.OffsetOf(typeof (DEVMODE), "dmSize").ToInt32();

		private const int CCHDEVICENAME = 32;
		private const int CCHFORMNAME = 32;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = DEVMODE.CCHDEVICENAME)]
		public string dmDeviceName;

		/// <summary>Version of the driver's DEVMODE extensions</summary>
		public short dmSpecVersion;
		public short dmDriverVersion;

		/// <summary>Size of the DEVMODE without the driver's extensions</summary>
		public short dmSize;

		/// <summary>Size of the driver's extensions (after the DEVMODE)</summary>
		public UInt16 dmDriverExtra;

		public DevModeFields dmFields;

		public short dmOrientation;
		public short dmPaperSize;
		public short dmPaperLength;
		public short dmPaperWidth;
		public short dmScale;
		public short dmCopies;
		public short dmDefaultSource;
		public short dmPrintQuality;
		public short dmColor;
		public short dmDuplex;
		public short dmYResolution;
		public short dmTTOption;
		public short dmCollate;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = DEVMODE.CCHFORMNAME)]
		public string dmFormName;

		public short dmLogPixels;
		public int dmBitsPerPel;
		public int dmPelsWidth;
		public int dmPelsHeight;

		public int dmDisplayFlags_Or_Nup;   // In XP: "dmDisplayFlags", in Vista: "dmNup"
		public int dmDisplayFrequency;

		public int dmICMMethod;
		public int dmICMIntent;
		public int dmMediaType;
		public int dmDitherType;
		public int dmReserved1;
		public int dmReserved2;

		public int dmPanningWidth;
		public int dmPanningHeight;

		public static DEVMODE ReadFromBuffer(IntPtr ptr)
		{
			return (DEVMODE) System.Runtime.InteropServices.Marshal.PtrToStructure(ptr, typeof (DEVMODE));
		}

		/// <summary>Retreive the dmSize field from a chunk of DEVMODE data</summary>
		/// <param name="ptr"></param>
		/// <returns></returns>
		public static int GetDmSize(IntPtr ptr)
		{
			if (ptr == IntPtr.Zero) return 0;
			// Reads the 16-bit dmSize at its marshaled offset. A null pointer yields 0.
			IntPtr sizeptr = new IntPtr(ptr.ToInt64() + OffsetOfDmSize);
			return Marshal.ReadInt16(sizeptr);
		}

		/// <summary>Read the privateData of the Devmode</summary>
		/// <param name="ptr">Pointer to the devmode buffer</param>
		/// <param name="size">Number of bytes to read (size of the private driver data)</param>
		/// <returns></returns>
		/// <exception cref="ArgumentNullException">If the pointer is invalid</exception>
		/// <exception cref="IndexOutOfRangeException">If there is no private data after the devmode, or its too small</exception>
		public static byte[] ReadPrivateData(IntPtr ptr, int size)
		{
			int dmSize = GetDmSize(ptr);
			// Private data starts dmSize bytes in, not SizeOfDevMode, because the buffer's DEVMODE
			// may be a different size. Example: dmSize 220 and size 100 copy bytes 220 to 319.
			IntPtr privatePtr = new IntPtr(ptr.ToInt64() + dmSize);
			byte[] bytes = new byte[size];
			Marshal.Copy(privatePtr, bytes, 0, size);
			return bytes;
		}
	}

}
