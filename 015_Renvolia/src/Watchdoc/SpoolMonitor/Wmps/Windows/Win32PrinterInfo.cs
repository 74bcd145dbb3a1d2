using System;
using System.Diagnostics;
using System.Drawing.Printing;
using System.Runtime.InteropServices;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps.Windows
{
	/// <summary>
	/// Wraps a printer's PRINTER_INFO_2 and, when the printer has one, a managed copy of its
	/// DEVMODE. The setters change only these copies.
	/// </summary>
	public sealed class Win32PrinterInfo : IPrinterInfo
	{
		internal Win32API.PRINTER_INFO_2 Info2;
		internal bool HasDevMode;
		internal Win32API.DEVMODE DevMode;

		internal Slice PrivateBytes;

		/// <summary>
		/// DevMode and PrivateBytes are stored only when hasDevMode is true. Otherwise they keep
		/// their default values.
		/// </summary>
		internal Win32PrinterInfo(in Win32API.PRINTER_INFO_2 pi2, bool hasDevMode, in Win32API.DEVMODE devmode, Slice privateBytes)
		{
			Info2 = pi2;
			if (hasDevMode)
			{
				HasDevMode = true;
				DevMode = devmode;
				PrivateBytes = privateBytes;
			}
		}

		#region Factory

		/// <summary>
		/// Reads a PRINTER_INFO_2 from the start of buffer and copies the DEVMODE and its
		/// driver-private bytes into managed memory, so the buffer can be freed after this returns.
		/// </summary>
		public static unsafe Win32PrinterInfo FromBuffer(byte* buffer, int length)
		{
			var pi2 = Marshal.PtrToStructure<Win32API.PRINTER_INFO_2>(new IntPtr(buffer));

			bool hasDevMode;
			Win32API.DEVMODE pDevMode;
			Slice privateBytes;

			if (pi2.pDevMode == IntPtr.Zero)
			{
				// la doc ne dit pas de mettre à zero les pointeurs en cas de non init
				
				//https://msdn.microsoft.com/en-us/library/windows/desktop/dd145583(v=vs.85).aspx
				
				//	this is the case for RAW printer type that will consume the DefaultdevMode.
				hasDevMode = false;
				pDevMode = default(Win32API.DEVMODE);
				privateBytes = Slice.Nil;
			}
			else
			{

				// read the devmode
				pDevMode = Marshal.PtrToStructure<Win32API.DEVMODE>(pi2.pDevMode);
				hasDevMode = true;
				var len = pDevMode.dmDriverExtra;
				// dmDriverExtra counts the driver-private bytes that follow the public DEVMODE
				// fields. A count of 0 gives Slice.Empty, not Slice.Nil, which keeps "DEVMODE with
				// no private data" apart from "no DEVMODE".
				if (len == 0)
					privateBytes = Slice.Empty;
				else
				{
					byte[] copy = new byte[len];
					// The private bytes start right after the structure. If the struct is N bytes
					// and dmDriverExtra is 40, bytes N to N+39 are copied.
					new Span<byte>((pi2.pDevMode + Marshal.SizeOf<Win32API.DEVMODE>()).ToPointer(), len).CopyTo(copy.AsSpan());
					privateBytes = copy.AsSlice(0, len); // duplicate the data as we will free the buffer right after.
				}
				// Cleared so the stored PRINTER_INFO_2 never points into the caller's buffer.
				pi2.pDevMode = IntPtr.Zero;

			}

			return new Win32PrinterInfo(pi2, hasDevMode, pDevMode, privateBytes);
		}

		#endregion

		/// <summary>
		/// This mutable property can then be used to update DevMode in driverInfo
		/// </summary>
		public IntPtr pDevMode
		{
			get
			{
				if (!this.HasDevMode)
					return IntPtr.Zero;
				// The block is allocated on the first read only and the same pointer is returned
				// after that; its content is refreshed from DevMode on every read.
				uint pDevModesize = (uint)Marshal.SizeOf(DevMode);
				if (m_pDevMode == IntPtr.Zero)
				{
					// allocate room for the public fields and the driver-private bytes
					m_pDevMode = Marshal.AllocHGlobal((int)pDevModesize + PrivateBytes.Count);
				}

				// write it to intptr
				Marshal.StructureToPtr(DevMode, m_pDevMode, false);
				if (PrivateBytes.Count > 0)
					Marshal.Copy(PrivateBytes.Array, PrivateBytes.Offset, m_pDevMode + (int)pDevModesize, PrivateBytes.Count);
				return m_pDevMode;
			}
		}
		private IntPtr m_pDevMode = IntPtr.Zero;

		#region Writable properties

		public Win32API.DevModeColor ColorMode
		{
			[DebuggerStepThrough]
			get
			{
				if (!this.HasDevMode)
					return  Win32API.DevModeColor.Unknown;
				return this.DevMode.dmColor;

			}
			set
			{
				// Without a DEVMODE the set does nothing.
				if (this.HasDevMode)
				{
					this.DevMode.dmColor = value;
					// The dmFields bit marks the member as set, and a DEVMODE member whose bit is
					// clear is ignored.
					this.DevMode.dmFields |= Win32API.DevModeFields.COLOR;
				}
			}
		}

		public Win32API.DevModeDuplex DuplexMode
		{
			[DebuggerStepThrough]
			get
			{
				if (!this.HasDevMode)
					return Win32API.DevModeDuplex.Unknown;

				return this.DevMode.dmDuplex;

			}
			set
			{
				if (this.HasDevMode)
				{
					this.DevMode.dmDuplex = value;
					this.DevMode.dmFields |= Win32API.DevModeFields.DUPLEX;
				}
			}
		}


		public string PrinterName
		{
			[DebuggerStepThrough]
			get => Info2.pPrinterName;
			set => Info2.pPrinterName = value;
		}

		public string Comment
		{
			[DebuggerStepThrough]
			get => Info2.pComment;
			set => Info2.pComment = value;
		}

		public string Location
		{
			[DebuggerStepThrough]
			get => Info2.pLocation;
			set => Info2.pLocation = value;
		}

		public string ShareName
		{
			[DebuggerStepThrough]
			get => Info2.pShareName;
			set => Info2.pShareName = value;
		}

		public string DriverName
		{
			[DebuggerStepThrough]
			get => Info2.pDriverName;
			set => Info2.pDriverName = value;
		}
		public string PrintProcessor
		{
			[DebuggerStepThrough]
			get => Info2.pPrintProcessor;
			set => Info2.pPrintProcessor = value;
		}


		public string PortName
		{
			[DebuggerStepThrough]
			get { return Info2.pPortName; }
			set { Info2.pPortName = value; }
		}



		#endregion

		#region Verify

		/// <summary>
		/// Compares against the default printer name, ignoring case. The result is never null.
		/// </summary>
		public bool? IsDefault => string.Equals(new PrinterSettings().PrinterName, this.PrinterName, StringComparison.InvariantCultureIgnoreCase);

		#endregion
	}


}
