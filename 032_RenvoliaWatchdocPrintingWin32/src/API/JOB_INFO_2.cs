using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace Renvolia.Watchdoc.Printing.Win32.API
{
	/// <summary>Représente une structure JOB_INFO_2 native</summary>
	[XmlType(TypeName = "JobInfo2")]
	[DebuggerDisplay("JobId={JobId}, PrinterName={pPrinterName}, Status={Status}, Title={pDocument}")]
	public struct JOB_INFO_2
	{
		/// <summary>
		/// Used as the stride between consecutive JOB_INFO_2 entries in a native buffer, so the
		/// field order and types must match the native layout.
		/// </summary>
		static public readonly int SizeOfJobInfo2 = Marshal.SizeOf(typeof(JOB_INFO_2));

		/// <summary>Id du job</summary>
		public int JobId;
		[MarshalAs(UnmanagedType.LPWStr)]
		/// <summary>Nom de l'imprimante</summary>
		public string pPrinterName;
		[MarshalAs(UnmanagedType.LPWStr)]
		/// <summary>Nom de la machine d'où provient le job</summary>
		public string pMachineName;
		[MarshalAs(UnmanagedType.LPWStr)]
		/// <summary>Nom de l'utilisateur ayant lancé le job</summary>
		public string pUserName;
		[MarshalAs(UnmanagedType.LPWStr)]
		/// <summary>Titre du job</summary>
		public string pDocument;
		[MarshalAs(UnmanagedType.LPWStr)]
		/// <summary>Routine d'alerte à l'intérieur de la DLL de l'imprimante</summary>
		public string pNotifyName;
		[MarshalAs(UnmanagedType.LPWStr)]
		/// <summary>Type de données, utilisé pour décider du Print Processor à utiliser</summary>
		public string pDatatype;
		[MarshalAs(UnmanagedType.LPWStr)]
		/// <summary>Nom du print-processor (explicite dans le paramètre précédant)</summary>
		public string pPrintProcessor;
		[MarshalAs(UnmanagedType.LPWStr)]
		/// <summary>Paramètres de commande pour le print-processor</summary>
		public string pParameters;
		[MarshalAs(UnmanagedType.LPWStr)]
		/// <summary>Nom du driver d'impression utilisé pour traduire les commandes GDI en commandes d'imprimente</summary>
		public string pDriverName;
		/// <summary>
		/// Pointers mean something only inside this process and while their native buffer lives, so
		/// they are kept out of XML.
		/// </summary>
		[XmlIgnore]
		/// <summary>Pointeur vers un DEVMODE</summary>
		public IntPtr pDevMode;
		[MarshalAs(UnmanagedType.LPWStr)]
		/// <summary>Status</summary>
		public string pStatus;
		[XmlIgnore]
		/// <summary>Pointeur vers un SECURITY_DESCRIPTOR</summary>
		public IntPtr pSecurityDescriptor;
		/// <summary>Status</summary>
		public JOB_STATUS Status;
		/// <summary>Priorité du job (entre 1 et 99)</summary>
		public int Priority;
		/// <summary>Position dans la queue du job (entre 1 et cJobs)</summary>
		public int Position;
		/// <summary>Temps auquel le job est prêt à être imprimé</summary>
		public uint StartTime;
		/// <summary>Temps auquel le job ne doit plus être imprimé</summary>
		public uint UntilTime;
		/// <summary>Nombre de pages dans le job</summary>
		public int TotalPages;
		/// <summary>Taille à l'état spool</summary>
		public uint Size;
		/// <summary>Date de soumission</summary>
		public SYSTEMTIME Submitted;
		/// <summary>Nombre de secondes spoolée</summary>
		public uint Time;
		/// <summary>Nombre de pages imprimées</summary>
		public int PagesPrinted;

		/// <summary>
		/// The marshaller turns the LPWStr fields into managed strings, while pDevMode and
		/// pSecurityDescriptor stay raw pointers into the source buffer.
		/// </summary>
		public static void ReadFromNative(IntPtr ptr, out JOB_INFO_2 ji2)
		{
			// Copy the data into a managed structure.
			ji2 = (JOB_INFO_2)Marshal.PtrToStructure(ptr, typeof(JOB_INFO_2));
		}
	}

	/// <summary>Représente une structure JOB_INFO_2 augmentée d'un DEVMODE complet et de ses données privées</summary>
	[DebuggerDisplay("JobId={JI2.JobId}, PrinterName={JI2.pPrinterName}, Title={JI2.pDocument}")]
	sealed class JOB_DESC_2
	{
		public JOB_INFO_2 JI2;
		public DEVMODE DevMode;
		public byte[] PrivData;
		/// <summary>
		/// Needed because DevMode is a struct and cannot be null. When false, DevMode holds only
		/// zeros and PrivData is null.
		/// </summary>
		public bool HasDevMode;

		/// <summary>Construit une JOB_DESC_2 à partir d'une JobInfo2 et de données privées</summary>
		/// <param name="ji2">Descripteur du job</param>
		/// <param name="devmode">Devmode associé</param>
		/// <param name="privdata">Données privées associées au job</param>
		public JOB_DESC_2(JOB_INFO_2 ji2, DEVMODE devmode, byte[] privdata)
		{
			JI2 = ji2;
			this.DevMode = devmode;
			this.PrivData = privdata;
			// This overload always receives a DEVMODE, so HasDevMode is set without checking it.
			this.HasDevMode = true;
		}

		/// <summary>Construit une JOB_DESC_2 à partir d'un pointeur vers une structure JOB_INFO_2 et d'un DEVMODE</summary>
		public JOB_DESC_2(IntPtr ptr)
		{
			// copier le JOB_INFO_2
			JOB_INFO_2.ReadFromNative(ptr, out JI2);

			// copier le DEVMODE
			IntPtr devmodePtr = JI2.pDevMode;
			// A job may come without a DEVMODE. The zeroed placeholder keeps the field defined,
			// and readers must check HasDevMode first.
			if (devmodePtr == IntPtr.Zero)
			{ // pas de DEVMODE?
				this.HasDevMode = false;
				this.DevMode = new DEVMODE();
				return;
			}
			this.HasDevMode = true;
			this.DevMode = DEVMODE.ReadFromBuffer(devmodePtr);

			// copier les données privées du DEVMODE
			int privDataSize = this.DevMode.dmDriverExtra;
			try
			{
				// A dmDriverExtra of zero leaves PrivData null rather than an empty array.
				this.PrivData = privDataSize > 0 ? DEVMODE.ReadPrivateData(devmodePtr, privDataSize) : null;
			}
			catch (OutOfMemoryException e)
			{
				// Rethrown with the size, job id and printer name so the job that failed can be
				// identified.
				throw new OutOfMemoryException(String.Format("Failed to allocate {0} bytes for the Private Data section of a DEVMODE structure of Job[{1}] of Device '{2}'", privDataSize, JI2.JobId, JI2.pPrinterName), e);
			}
		}

		/// <summary>Lit un JobInfo2 à partir d'un pointeur de buffer, à l'offset donné (dans le cas ou il y a en plusieurs)</summary>
		/// <param name="ptr">Pointeur vers le début de la zone mémoire contenant les JobInfo2</param>
		/// <param name="index">Index du job à lire dans la liste (offset dans la zone  mémoire de index * sizeof(JOB_INFO_2)</param>
		public unsafe static JOB_DESC_2 ReadFromNative(System.IntPtr ptr, int index)
		{
			// There is no bounds check, so index must be below the number of entries in the
			// buffer. For example, index 2 reads at ptr + 2 * SizeOfJobInfo2.
			IntPtr subptr = new IntPtr(((byte*)ptr.ToPointer()) + (index * JOB_INFO_2.SizeOfJobInfo2));
			return new JOB_DESC_2(subptr);
		}
	}

	/// <summary>Repésente une structure SYSTEMTIME native</summary>
	[XmlRoot("SystemTime", IsNullable = false)]
	[DebuggerDisplay("{ToString(),nq}")]
	public struct SYSTEMTIME
	{
		/// <summary>Année</summary>
		public ushort wYear;
		/// <summary>Nombre de mois (January = 1)</summary>
		public ushort wMonth;
		/// <summary>Jour de la semaine (Dimanche = 0)</summary>
		public ushort wDayOfWeek;
		/// <summary>Chiffre du jour dans le mois (1 à 31)</summary>
		public ushort wDay;
		/// <summary>Heures</summary>
		public ushort wHour;
		/// <summary>Minutes</summary>
		public ushort wMinute;
		/// <summary>Secondes</summary>
		public ushort wSecond;
		/// <summary>Milisecondes</summary>
		public ushort wMilliseconds;

		public SYSTEMTIME(long ticks)
		{
			// A DateTime built from ticks has Kind Unspecified, and its fields are copied as they
			// are, with no time zone change.
			var date = new DateTime(ticks);
			this.wYear = (ushort)date.Year;
			this.wMonth = (ushort)date.Month;
			// DayOfWeek numbers Sunday as 0, the same as wDayOfWeek, so the cast needs no mapping.
			this.wDayOfWeek = (ushort)date.DayOfWeek;
			this.wDay = (ushort)date.Day;
			this.wHour = (ushort)date.Hour;
			this.wMinute = (ushort)date.Minute;
			this.wSecond = (ushort)date.Second;
			this.wMilliseconds = (ushort)date.Millisecond;
		}

		public DateTime ToDateTime()
		{
			// The new DateTime has Kind Unspecified, which ToLocalTime treats as UTC, and
			// wDayOfWeek is ignored. A zeroed SYSTEMTIME throws ArgumentOutOfRangeException
			// because month 0 and day 0 are invalid.
			return new DateTime(wYear, wMonth, wDay, wHour, wMinute, wSecond, wMilliseconds).ToLocalTime();
		}

		public override string ToString()
		{
			// The day comes first and there is no zero padding, so 9 minutes 5 seconds prints as
			// "9:5".
			return String.Format("{0}/{1}/{2} {3}:{4}:{5}.{6}", this.wDay, this.wMonth, this.wYear, this.wHour, this.wMinute, this.wSecond, this.wMilliseconds);
		}
	}
}
