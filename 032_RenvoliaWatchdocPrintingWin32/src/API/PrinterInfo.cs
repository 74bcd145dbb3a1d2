/*
 * Mirrors the spooler's PRINTER_INFO_2, PRINTER_INFO_5, PRINTER_INFO_8 and ADDJOB_INFO_1 records
 * so that Marshal.PtrToStructure can read them from native buffers. Buffers holding several
 * records are walked by adding index * SizeOf to the start pointer. PRINTER_DESC_2 reads one
 * PRINTER_INFO_2, then follows its pDevMode pointer through DevMode.FromPtr, so it holds both the
 * printer record and its print settings. The reads must happen while the native buffer is still
 * allocated, because pDevMode and the string pointers point into it.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Renvolia.Watchdoc.Printing.Win32.API
{

	/// <summary>Structure PRINTER_INFO_2 native</summary>
	[DebuggerDisplay("Name={pPrinterName}, Port={pPortName}, Driver={pDriverName}")]
	struct PRINTER_INFO_2
	{
		/// <summary>
		/// Fields must stay in the native declaration order and keep their native sizes. Sequential
		/// layout places each field by that order, and SizeOf is computed from it.
		/// </summary>
		[MarshalAs(UnmanagedType.LPWStr)]
		public string pServerName;
		[MarshalAs(UnmanagedType.LPWStr)]
		public string pPrinterName;
		[MarshalAs(UnmanagedType.LPWStr)]
		public string pShareName;
		[MarshalAs(UnmanagedType.LPWStr)]
		public string pPortName;
		[MarshalAs(UnmanagedType.LPWStr)]
		public string pDriverName;
		[MarshalAs(UnmanagedType.LPWStr)]
		public string pComment;
		[MarshalAs(UnmanagedType.LPWStr)]
		public string pLocation;
		/// <summary>
		/// Kept as a raw pointer. A zero value makes DevMode.FromPtr return null, and HasDevMode is
		/// then false.
		/// </summary>
		public IntPtr pDevMode;
		[MarshalAs(UnmanagedType.LPWStr)]
		public string pSepFile;
		[MarshalAs(UnmanagedType.LPWStr)]
		public string pPrintProcessor;
		[MarshalAs(UnmanagedType.LPWStr)]
		public string pDatatype;
		[MarshalAs(UnmanagedType.LPWStr)]
		public string pParameters;
		public IntPtr pSecurityDescriptor;
		public uint Attributes;
		public uint Priority;
		public uint DefaultPriority;
		public uint StartTime;
		public uint UntilTime;
		public PRINTER_STATUS Status;
		public uint cJobs;
		public uint AveragePPM;

		/// <summary>
		/// Acts as the stride between records. For example, record 2 starts at ptr + 2 * SizeOf.
		/// </summary>
		public static readonly int SizeOf = Marshal.SizeOf(typeof(PRINTER_INFO_2));
	}

	[DebuggerDisplay("Name={pPrinterName}, Port={pPortName}")]
	struct PRINTER_INFO_5
	{
		[MarshalAs(UnmanagedType.LPWStr)]
		public string pPrinterName;
		[MarshalAs(UnmanagedType.LPWStr)]
		public string pPortName;
		public uint Attributes;
		public uint DeviceNotSelectedTimeout;
		public uint TransmissionRetryTimeout;

		public static readonly int SizeOf = Marshal.SizeOf(typeof(PRINTER_INFO_5));

		public unsafe static void ReadFromNative(byte* ptr, out PRINTER_INFO_5 pi5)
		{
			// let the marshaller do the magic!
			pi5 = (PRINTER_INFO_5)Marshal.PtrToStructure(new IntPtr(ptr), typeof(PRINTER_INFO_5));
		}

		public unsafe static void ReadFromNative(System.IntPtr ptr, int index, out PRINTER_INFO_5 pi5)
		{
			// Nothing here checks the index. The caller must keep it below the record count that
			// the enumeration returned, or the read lands outside the buffer.
			byte *subptr = ((byte*)ptr.ToPointer()) + (index * PRINTER_INFO_5.SizeOf);
			ReadFromNative(subptr, out pi5);
		}

	}

	struct PRINTER_INFO_8
	{
		public IntPtr pDevMode;

		public static readonly int SizeOf = Marshal.SizeOf(typeof(PRINTER_INFO_8));

		public unsafe static void ReadFromNative(void* ptr, out PRINTER_INFO_8 pi8)
		{
			// let the marshaller do the magic!
			pi8 = (PRINTER_INFO_8)Marshal.PtrToStructure(new IntPtr(ptr), typeof(PRINTER_INFO_8));
		}

		public unsafe static void ReadFromNative(System.IntPtr ptr, int index, out PRINTER_INFO_8 pi8)
		{
			// Same stride rule as PRINTER_INFO_5, using the size of a single pointer-sized record.
			byte *subptr = ((byte*)ptr.ToPointer()) + (index * PRINTER_INFO_8.SizeOf);
			ReadFromNative(subptr, out pi8);
		}
	}


	/// <summary>Représente une structure PRINTER_INFO_2 augmentée d'un DEVMODE complet et de ses données privées</summary>
	[DebuggerDisplay("Name={PI2.pPrinterName}, HasDevMode={HasDevMode}, PrivData={PrivData==null?\"<null>\":PrivData.Length.ToString()}")]
	sealed class PRINTER_DESC_2
	{
		public PRINTER_INFO_2 PI2;
		public DevMode DevMode;

		public bool HasDevMode { get { return this.DevMode != null; } }

		/// <summary>
		/// Used only by ReadFromPtr, which fills the fields itself.
		/// </summary>
		PRINTER_DESC_2()
		{
		}

		/// <summary>Construit une PRINTER_DESC_2 à partir d'une PrinterInfo2 et de données privées</summary>
		/// <param name="pi2">Descripteur de l'imprimante</param>
		/// <param name="devmode">Descripteur de la configuration d'impression de l'imprimante</param>
		/// <param name="privdata">Données privées de la configuration d'impression de l'imprimante</param>
		public PRINTER_DESC_2(PRINTER_INFO_2 pi2, DEVMODE devmode, byte[] privdata)
		{
			this.PI2 = pi2;
			// Always builds a DevMode, so HasDevMode is true even when privdata is null.
			this.DevMode = new DevMode(devmode, privdata);
		}

		/// <summary>Construit une PRINTER_DESC_2 à partir d'un pointeur vers une structure PRINTER_INFO_2 et d'un DEVMODE</summary>
		public PRINTER_DESC_2(IntPtr ptr)
		{
			// lire le PRINTER_INFO_2
			this.PI2 = (PRINTER_INFO_2)Marshal.PtrToStructure(ptr, typeof(PRINTER_INFO_2));
			// lire le DEVMODE associé
			this.DevMode = DevMode.FromPtr(PI2.pDevMode);
		}

		public static PRINTER_DESC_2 ReadFromPtr(IntPtr ptr)
		{
			// Same steps as the IntPtr constructor. PI2 is read first because the DEVMODE pointer
			// comes from it.
			var desc = new PRINTER_DESC_2();
			// lire le PRINTER_INFO_2
			desc.PI2 = (PRINTER_INFO_2)Marshal.PtrToStructure(ptr, typeof(PRINTER_INFO_2));
			// lire le DEVMODE associé
			desc.DevMode = DevMode.FromPtr(desc.PI2.pDevMode);
			return desc;
		}

		public static PRINTER_DESC_2 ReadFromPtr(IntPtr ptr, int index)
		{
			// The offset is computed in 64-bit arithmetic. For example, index 3 reads at ptr + 3 *
			// PRINTER_INFO_2.SizeOf.
			return ReadFromPtr(new IntPtr(ptr.ToInt64() + (index * PRINTER_INFO_2.SizeOf)));
		}

	}

	[DebuggerDisplay("JobId={JobId}, Path={Path}")]
	struct ADDJOB_INFO_1
	{
		[MarshalAs(UnmanagedType.LPWStr)]
		public string Path;
		public int JobId;

		public unsafe static ADDJOB_INFO_1 ReadFromBuffer(byte* buffer)
		{
			// The buffer must already hold an ADDJOB_INFO_1 written by the spooler. Path is
			// converted into a managed string during the read.
			return (ADDJOB_INFO_1)Marshal.PtrToStructure(new IntPtr(buffer), typeof(ADDJOB_INFO_1));
		}
	}

}
