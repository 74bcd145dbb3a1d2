using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Renvolia.Watchdoc.Printing.Win32.API
{

	/** Informations sur un driver d'impression. */
	[DebuggerDisplay("Name={pName}, MfgName={pszMfgName}")]
	struct DRIVER_INFO_6 // winspool.h
	{

		/// <summary>
		/// 136 = 8 (cVersion padded to pointer alignment) + 14 pointers of 8 bytes + 8 for the
		/// FILETIME + 8 for the ULONG64 version, which is the layout in a 64-bit process.
		/// </summary>
		public const int SIZE_OF = 136;

		/** Niveau architectural auquel les données de cette structure correspondent. */
		public uint cVersion;
		/** Nom du du driver spécifié dans le fichier INF. */
		[MarshalAs(UnmanagedType.LPTStr)]
		public string pName;
		/** Nom de l'environnement pour lequel ce driver a été prévu. */
		[MarshalAs(UnmanagedType.LPTStr)]
		public string pEnvironment;
		/** Chemin physique du driver d'impression (magiquement remplacé par l'API pour servir de cheminement UNC pour l'accès utilisateur): Driver\<Environment>\nomdriver.dll */
		[MarshalAs(UnmanagedType.LPTStr)]
		public string pDriverPath;
		/** Chemin vers le fichier de données utilisé par le driver d'impression. */
		[MarshalAs(UnmanagedType.LPTStr)]
		public string pDataFile;
		/** Chemin vers le fichier de configuration des paramètres du driver. */
		[MarshalAs(UnmanagedType.LPTStr)]
		public string pConfigFile;
		/** Chemin vers le fichier de help (caoh) spécifié dans le fichier INF. */
		[MarshalAs(UnmanagedType.LPTStr)]
		public string pHelpFile;
		/** Liste de tous les autres fichiers correspondant au driver, utilisé pour l'upgrade et la replication. */
		[MarshalAs(UnmanagedType.LPTStr)]
		public string pDependentFiles;
		/** Nom du moniteur d'impression (si le driver possède son propre moniteur), ou NULL. */
		[MarshalAs(UnmanagedType.LPTStr)]
		public string pMonitorName;
		/** Datatype par défaut si le driver supporte les print-processor. */
		[MarshalAs(UnmanagedType.LPTStr)]
		public string pDefaultDataType;
		/** Pointeur vers une liste de chaînes terminées par \0, elle-même terminée par \0 contenant l'ensemble des noms de drivers qui peuvent être mis à jour par ce driver. */
		public IntPtr pszzPreviousNames;
		/** Date de release du driver (utilisé pour l'upgrade). */
		public System.Runtime.InteropServices.ComTypes.FILETIME ftDriverDate;
		/** Numéro de version encodé sur 2 octets par partie x.x.x.x (ex: 3.66.896.0). */
		public ulong dwlDriverVersion;
		/** Nom du fournisseur du driver. */
		[MarshalAs(UnmanagedType.LPTStr)]
		public string pszMfgName;
		/** URL du site web du fournisseur. */
		[MarshalAs(UnmanagedType.LPTStr)]
		public string pszOEMUrl;
		/** Identifiant unique du hardware pour lequel ce driver a été prévu. */
		[MarshalAs(UnmanagedType.LPTStr)]
		public string pszHardwareID;
		/** Fournisseur du driver (nom le l'entité qui à écrit le driver). */
		[MarshalAs(UnmanagedType.LPTStr)]
		public string pszProvider;

		// méthode pour lire une DI6
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe static void ReadFromNative(byte* ptr, out DRIVER_INFO_6 di6)
		{
			// let the marshaller do the magic!
			di6 = (DRIVER_INFO_6)Marshal.PtrToStructure(new IntPtr(ptr), typeof(DRIVER_INFO_6));
		}

		/// <summary>
		/// A null ptr and a negative index are rejected, but the upper bound is not checked, so
		/// index must be below the number of entries in the buffer.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe static void ReadFromNative(IntPtr ptr, int index, out DRIVER_INFO_6 di6)
		{
			if (ptr == IntPtr.Zero) throw new ArgumentNullException("ptr");
			if (index < 0) throw new ArgumentOutOfRangeException("index");

			// The stride uses the fixed SIZE_OF rather than Marshal.SizeOf. For example, index 2
			// reads 272 bytes after ptr.
			byte* subptr = ((byte*)ptr.ToPointer()) + (index * DRIVER_INFO_6.SIZE_OF);
			ReadFromNative(subptr, out di6);
		}

		/// <summary>
		/// Indique si la structure est vide (non intialisée)
		/// </summary>
		public bool IsEmpty { get { return pName == null; } }

		/// <summary>
		/// Numéro de version composite du driver
		/// </summary>
		public Version DriverVersion { get { return Spool32API.DecodeVersion(dwlDriverVersion); } }

		/// <summary>
		/// Date de release du pilote d'impression.
		/// </summary>
		/// <remarks>Seuleument présent pour windows 2003 et postérieurs</remarks>
		public DateTime DriverDate { get { return Spool32API.DecodeFileTime(ref ftDriverDate); } }

	}

}
