using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Renvolia.Tools;

namespace Renvolia.Watchdoc.Printing.Win32.API
{
	[DebuggerDisplay("DeviceName={m_values.dmDeviceName}, Color={m_values.dmColor}, Copies={m_values.dmCopies}, DPI={m_values.dmYResolution}")]
	public sealed class DevMode
	{
		/// <summary>
		/// Setters change only this managed copy. Nothing reaches native memory until ToPtr builds
		/// a new block.
		/// </summary>
		private DEVMODE m_values;
		private byte[] m_privData;

		/// <summary>
		/// The private data array is stored by reference, so later changes to the caller's array
		/// show up here.
		/// </summary>
		internal DevMode(DEVMODE values, byte[] privateData)
		{
			m_values = values;
			m_privData = privateData;
		}

		/// <summary>Privated driver-specific data</summary>
		/// <returns>Byte-array of driver-spcific data, or null if not defined</returns>
		/// <remarks>If the driver has never edited this property before, this array will be empty. If set to non-empty array, and not null, this property should be considered as an opaque unmannagable blob, which should not be modified without proper knowledge of the driver code. Only the driver corresponding to the ptrDriverName should use this property.</remarks>
		public byte[] PrivateData
		{
			get { return m_privData; }
			// Replacing the blob is enough to resize it, because ToPtr recomputes dmDriverExtra
			// from the array length.
			set { m_privData = value; }
		}

		/// <summary>Indique si la structure possède des données privées</summary>
		public bool HasPrivateData { get { return m_privData != null; } }

		/// <summary>Nom du périphérique utilisé pour générer cette structure DEVMODE</summary>
		public string DeviceName
		{
			get { return m_values.dmDeviceName; }
			set { m_values.dmDeviceName = value; }
		}

		/// <summary>Indique si un champ donnée de la structure contient des valeurs valides ou non</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool HasField(DevModeFields field)
		{
			// Every bit of the given mask must be set, so a combined mask is true only when all
			// its fields are valid.
			return (m_values.dmFields & field) == field;
		}

		/// <summary>Active un masque indiquant les champs de la structure contiennent des données valides</summary>
		private void ToggleField(DevModeFields field, bool isSet)
		{
			// Clearing the flag is what makes a property read back as null.
			if (isSet)
				m_values.dmFields |= field;
			else
				m_values.dmFields &= ~field;
		}

		/// <summary>Orientation du papier pour l'impression (null si les paramètres du défault sont utilisés)</summary>
		public DevModeOrientation? Orientation
		{
			get
			{
				if (!HasField(DevModeFields.ORIENTATION))
					return null;
				else
					return (DevModeOrientation)m_values.dmOrientation;
			}
			set
			{
				ToggleField(DevModeFields.ORIENTATION, value != null);
				// A null value stores zero, but the cleared flag means that zero is never read
				// back through this property.
				m_values.dmOrientation = (short)(value ?? default);
			}
		}

		/// <summary>Format du papier à utiliser (null si les paramètre du driver par défaut sont utilisés (note: par défaut, dmPaperSize vaut zero !), ou si PaperWidth/PaperLength sont utilisés)</summary>
		public DevModePaperSize? PaperSize
		{
			get
			{
				if (!HasField(DevModeFields.PAPERSIZE))
					return null;
				else
					return (DevModePaperSize)m_values.dmPaperSize;
			}
			set
			{
				ToggleField(DevModeFields.PAPERSIZE, value != null);
				m_values.dmPaperSize = (short)(value ?? default);
			}
		}

		/// <summary>Longueur du papier custom(dmPaperSize == 0), en 1/10èmes de mm (null si dmPaperSize != 0)</summary>
		public int? PaperLength
		{
			get
			{
				if (!HasField(DevModeFields.PAPERLENGTH))
					return null;
				else
					return m_values.dmPaperLength;
			}
			set
			{
				ToggleField(DevModeFields.PAPERLENGTH, value != null);
				m_values.dmPaperLength = (short)(value ?? default);
			}
		}

		/// <summary>Tiroir par défaut</summary>
		public DevModeDefaultSource? DefaultSource
		{
			get
			{
				if (!HasField(DevModeFields.DEFAULTSOURCE))
					return null;
				else
					return (DevModeDefaultSource)m_values.dmDefaultSource;
			}
			set
			{
				ToggleField(DevModeFields.DEFAULTSOURCE, value != null);
				m_values.dmDefaultSource = (short)(value ?? default);
			}
		}

		/// <summary>Résolution verticale imprimante</summary>
		public int? YResolution
		{
			get
			{
				if (!HasField(DevModeFields.YRESOLUTION))
					return null;
				else
					return m_values.dmYResolution;
			}
			set
			{
				ToggleField(DevModeFields.YRESOLUTION, value != null);
				m_values.dmYResolution = (short)(value ?? default);
			}
		}

		/// <summary>Nombre de bits par pixel pour l'impression</summary>
		public int? BitsPerPixel
		{
			get
			{
				if (!HasField(DevModeFields.BITSPERPEL))
					return null;
				else
					return m_values.dmBitsPerPel;
			}
			set
			{
				ToggleField(DevModeFields.BITSPERPEL, value != null);
				m_values.dmBitsPerPel = value ?? default;
			}
		}

		/// <summary>Active la couleur</summary>
		public DevModeColor? Color
		{
			get
			{
				if (!HasField(DevModeFields.COLOR))
					return null;
				else
					return (DevModeColor)m_values.dmColor;
			}
			set
			{
				ToggleField(DevModeFields.COLOR, value != null);
				m_values.dmColor = (short)(value ?? default);
			}
		}

		/// <summary>Duplexing (impression recto-verso ou non)</summary>
		public DevModeDuplex? Duplex
		{
			get
			{
				if (!HasField(DevModeFields.DUPLEX))
					return null;
				else
					return (DevModeDuplex)m_values.dmDuplex;
			}
			set
			{
				ToggleField(DevModeFields.DUPLEX, value != null);
				m_values.dmDuplex = (short)(value ?? default);
			}
		}

		/// <summary>Lit un pointeur vers une structure DEVMODE</summary>
		public static DevMode FromPtr(IntPtr ptr)
		{
			// A null pointer yields null rather than an empty DevMode, which is how PRINTER_DESC_2
			// reports a printer without one.
			if (ptr == IntPtr.Zero) return null;

			// lire la taille des données privées a partir d'un DevMode natif
			var values = DEVMODE.ReadFromBuffer(ptr);
			int privDataSize = values.dmDriverExtra;
			byte[] devmodeData;
			try
			{
				// With no driver-extra bytes the blob stays null, so HasPrivateData is false
				// rather than reporting an empty array.
				devmodeData = privDataSize > 0 ? DEVMODE.ReadPrivateData(ptr, privDataSize) : null;
			}
			catch (OutOfMemoryException e)
			{
				// Rethrown with the requested size and the device name so the structure that
				// failed can be identified.
				throw new OutOfMemoryException(String.Format("Failed to allocate {0} bytes for the Private Data section of DEVMODE structure for device '{1}'", privDataSize, values.dmDeviceName ?? "?"), e);
			}
			return new DevMode(values, devmodeData);
		}

		/// <summary>Convertit un DEVMODE en un DEVMODE natif suivi de sa zone de données privées</summary>
		/// <returns>Pointeur vers un DEVMODE natif correspondant à ce DevMode</returns>
		public IntPtr ToPtr()
		{
			var privData = m_privData;
			int privDataSize = privData != null ? privData.Length : 0;

			// Pour info:
			// - le champ dmDriverExtra est un USHORT (= taille max 64k)
			// - la taille totale de la memoire a reserver doit etre aligné par bloc de 4k
			if (privDataSize > 65535)
			{ // Plus de 64K?? on manque de place là!
				throw new InvalidOperationException("Cannot pack DEVMODE with more than 64k of private data");
			}
			// Written back here so the header always describes the blob placed after it, even if
			// PrivateData changed since loading.
			m_values.dmDriverExtra = (ushort)privDataSize;
			int iLen = m_values.dmSize + privDataSize;
			// For example, a dmSize of 220 with 100 private bytes gives 320, which is rounded up
			// to 4096.
			int aligned = Memory.BitHelpers.Align(iLen, 4096);

			var ptr = IntPtr.Zero;
			try
			{
				// Réserver un peu de mémoire de manière non managée pour y copier le DEVMODE
				ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(aligned);

				//*** copier le DEVMODE
				System.Runtime.InteropServices.Marshal.StructureToPtr(m_values, ptr, true);

				//*** Copie également les données privées associées
				if (privDataSize > 0)
				{
					// The blob starts right after the dmSize public bytes, where a native
					// DEVMODE's driver-extra area begins.
					System.Runtime.InteropServices.Marshal.Copy(privData, 0, new IntPtr(ptr.ToInt64() + m_values.dmSize), privDataSize);
				}
				// The caller owns this block and must release it with Marshal.FreeHGlobal.
				return ptr;
			}
			catch (Exception)
			{
				// Freed here only on failure, so a partly filled block is not leaked.
				if (ptr != IntPtr.Zero) System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);
				throw;
			}
		}

	}
}
