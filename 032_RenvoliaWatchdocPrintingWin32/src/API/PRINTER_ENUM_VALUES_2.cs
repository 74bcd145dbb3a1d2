using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Renvolia.Text;
using Renvolia.Tools;

namespace Renvolia.Watchdoc.Printing.Win32.API
{

	/// <summary>Structure PRINTER_ENUM_VALUES native</summary>
	[DebuggerDisplay("ValueName={pValueName}, Size={cbData}")]
	struct PRINTER_ENUM_VALUES /* winspool.h */
	{
		[MarshalAs(UnmanagedType.LPWStr)]
		/// <summary>Nom de la valeur</summary>
		public string pValueName;
		/// <summary>Taille en octets de pValueName (inclus le '\0' terminal)</summary>
		public uint cbValueName;
		/// <summary>Type de l'ordinaire de donnée</summary>
		public uint dwType;
		/// <summary>Donnée</summary>
		public IntPtr pData;
		/// <summary>Longeur de pData en octets</summary>
		public uint cbData;

		public unsafe static void ReadFromNative(void* ptr, int index, out PRINTER_ENUM_VALUES value)
		{
			ReadFromNative(new IntPtr(ptr), index, out value);
		}

		/// <summary>
		/// Entries lie back to back, SizeOfPrinterEnumValues bytes apart, and index is not
		/// bounds-checked.
		/// </summary>
		public unsafe static void ReadFromNative(IntPtr ptr, int index, out PRINTER_ENUM_VALUES value)
		{
			// let the marshaller do the magic!
			IntPtr subptr = new IntPtr(((byte*)ptr.ToPointer()) + (index * PRINTER_ENUM_VALUES.SizeOfPrinterEnumValues));
			value = (PRINTER_ENUM_VALUES)Marshal.PtrToStructure(subptr, typeof(PRINTER_ENUM_VALUES));
		}

		static public readonly int SizeOfPrinterEnumValues = Marshal.SizeOf(typeof(PRINTER_ENUM_VALUES));

	}

	/// <summary>Structure PRINTER_ENUM_VALUES 100% managée (les pointeurs sont copiés dans des arrays de bytes)</summary>
	[DebuggerDisplay("Key={Key}, Name={Name}")]
	struct PRINTER_ENUM_VALUES_MANAGED
	{

		public readonly string Key;
		public readonly string Name;
		public readonly uint Type;
		public readonly byte[] Data;

		public PRINTER_ENUM_VALUES_MANAGED(string key, ref PRINTER_ENUM_VALUES source)
		{
			this.Key = key;
			this.Name = source.pValueName;
			this.Type = source.dwType;
			// Copier le blob pointé par pData en un bon array
			this.Data = new byte[source.cbData];
			// Data is never null after this constructor. It has cbData bytes, left zeroed when
			// pData is null.
			if (source.cbData > 0 && source.pData != IntPtr.Zero)
			{
				Marshal.Copy(source.pData, this.Data, 0, (int)source.cbData);
			}
		}

		public bool Equals(PRINTER_ENUM_VALUES_MANAGED value)
		{
			// Key and Name take no part in equality, so only the type and the bytes are compared.
			return value.Type == Type && KTL.CompareArray(value.Data, Data);
		}

		public override bool Equals(object obj)
		{
			if (obj == null || !(obj is PRINTER_ENUM_VALUES_MANAGED)) return false;
			return Equals((PRINTER_ENUM_VALUES_MANAGED)obj);
		}

		public static bool operator ==(PRINTER_ENUM_VALUES_MANAGED a, PRINTER_ENUM_VALUES_MANAGED b)
		{
			return a.Type == b.Type && KTL.CompareArray(a.Data, b.Data);
		}

		public static bool operator !=(PRINTER_ENUM_VALUES_MANAGED a, PRINTER_ENUM_VALUES_MANAGED b)
		{
			return a.Type != b.Type || !KTL.CompareArray(a.Data, b.Data);
		}

		public override int GetHashCode()
		{
			// The hash depends only on Key, and a null Key hashes to -1.
			return Key != null ? Key.GetHashCode() : -1;
		}

		/// <summary>
		/// For example, Key "PrinterDriverData" and Name "Model" give "PrinterDriverData:Model".
		/// </summary>
		public string Path { get { return Key + ":" + Name; } }

		/// <summary>Retourne la donnée associée, désérializée en une valeur managée correcte</summary>
		public object Value
		{
			get
			{
				switch (this.Type)
				{
					case 0:  // REG_NONE
						{
							return null;
						}
					case 1:  // REG_SZ
					case 2:  // REG_EXPAND_SZ
						{ // assume Unicode
							var value = Encoding.Unicode.GetString(this.Data);
							// Only one trailing NUL is removed, so a buffer holding "ab\0\0"
							// yields "ab\0".
							return value.EndsWith("\0", StringComparison.Ordinal) ? value.Substring(0, value.Length - 1) : value;
						}
					case 3:  // REG_BINARY
						{
							return this.Data;
						}
					case 4:  // REG_DWORD
						{
							// With fewer than 4 bytes, BitConverter throws ArgumentException.
							return BitConverter.ToUInt32(this.Data, 0);
						}
					case 7: // REG_MULTI_SZ
						{
							return EncodingHelper.DecodeMultiString(Data, Encoding.Unicode);
						}
					case 11: // REG_QWORD
						{
							// With fewer than 8 bytes, BitConverter throws ArgumentException.
							return BitConverter.ToUInt64(this.Data, 0);
						}
					default:
						{
							return this.Data;
						}
				}
			}
		}

		/// <summary>Définit ou remplace la valeur sur une imprimante</summary>
		public unsafe bool Set(IntPtr hPrinter)
		{
			if (hPrinter == IntPtr.Zero) throw new ArgumentException("handle not initialized!", "hPrinter");

			fixed (byte* data = this.Data)
			{
				// SetPrinterDataEx returns a Win32 error code, so true means it returned 0
				// (ERROR_SUCCESS).
				return Spool32API.SafeNativeMethods.SetPrinterDataEx(hPrinter, this.Key, this.Name, this.Type, data, this.Data.Length) == 0;
			}
		}

		/// <summary>Supprime cette valeur d'une imprimante</summary>
		public bool Delete(IntPtr hPrinter)
		{
			if (hPrinter == IntPtr.Zero) throw new ArgumentException("handle not initialized!", "hPrinter");

			// This follows the same convention: true only when the call returned 0.
			return Spool32API.SafeNativeMethods.DeletePrinterDataEx(hPrinter, this.Key, this.Name) == 0;
		}

		public override string ToString()
		{
			switch (this.Type)
			{
				case 0:  // REG_NONE
					{
						return this.Name + " = NULL";
					}
				case 1:  // REG_SZ
				case 2:  // REG_EXPAND_SZ
					{ // assume Unicode
						return this.Name + " = \"" + this.Value.ToString() + "\"";
					}
				case 3:  // REG_BINARY
					{
						// The bytes are shown as UTF-16 text, so arbitrary binary may print as
						// unreadable characters.
						return this.Name + " = [" + Encoding.Unicode.GetString(Data) + "]";
					}
				case 4:  // REG_DWORD
				case 11: // REG_QWORD
					{
						return this.Name + " = " + this.Value.ToString();
					}
				case 7: // REG_MULTI_SZ
					{
						return this.Name + " = { \"" + String.Join("\", \"", (string[])this.Value) + "\" }";
					}
				default:
					{
						// For types not listed, Value is the byte array, whose ToString prints the
						// type name, not the content.
						return this.Name + " = " + this.Value.ToString();
					}
			}
		}

	}
}
