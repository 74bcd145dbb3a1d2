using System;
using System.Runtime.CompilerServices;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;

namespace Renvolia.WES.HP
{
	using Renvolia.Tools;

	#region Constantes

	/// <summary>Constants used by the HP Driver</summary>
	/// <remarks>This class contains fields moved from subclassing from IDeviceDriverConstants.</remarks>
	public static class HPConstantes
	{
		// CETTE LISTE DEFINIE LES PORTS ET PROTOCOLES UTILISES POUR TOUTES LES OPERATIONS SOUMISES
		// PAR L'API DE CETTE ASSEMBLY. IL INCOMBE A CETLLE-CI D'ETRE CONFIGUREE CORRECTEMENT PAR
		// L'UTILISATEUR

		/// <summary>Default value for accessing the web UI via SSL</summary>
		public const bool DefaultWebUiUseSsl = true;

		/// <summary>Default value for accessing the device via SOAP</summary>
		public const bool MfpDefaultSoapUseSsl = true;

		/// <summary>Default port to access SOAP Services</summary>
		/// <remarks>Warning: if changed, KETCHMaintenanceApplication.HP.Common_MFPConfig.ModDefault_xxx must be changed as well!</remarks>
		public const int MfpDefaultServicePort = 57627;

		/// <summary>Port utilisé pour accéder en SSL aux services</summary>
		public const int MfpDefaultSslServicePort = 7627;

		/// <summary>Default chemin d'accès au service</summary>
		public const string MfpDefaultServicePath = "";

		/// <summary>Default login utilisé pour accéder aux MFPs</summary>
		public const string MfpDefaultAdminLogin = "admin";

		/// <summary>Default mot de passe associé à <see cref="MfpDefaultAdminLogin"/></summary>
		public const string MfpDefaultAdminPassword = "123456";

		/// <summary>Default identifiant du server context dans lequel on travail</summary>
		public const string DefaultServerContextId = "WATCHDOC";

		/// <summary>Identifiant du lecteur de carte: 09d0</summary>
		public const int CardReaderVendorId = 0x09D0;

		/// <summary>Identifiant du lecteur de carte: 0410</summary>
		public const int CardReaderProductId = 0x0410;

		#region Screen size names

		/// <summary>
		/// Screen size names are lowercase, unlike the uppercase look-and-feel version tags.
		/// </summary>
		public const string ScreenSizeWJ15 = "wj15";
		public const string ScreenSizeWJ26 = "wj26";
		public const string ScreenSizeWJ27 = "wj27";
		public const string ScreenSizeWJ40 = "wj40";
		public const string ScreenSizePhantom = "phantom";
		public const string ScreenSizeAurora = "aurora";

		/// <summary>
		/// Holds all six screen size names; keep it in step when adding a size constant.
		/// </summary>
		public static readonly string[] AllScreenSizeNames = new string[] {
			ScreenSizeWJ15, ScreenSizeWJ26, ScreenSizeWJ27, ScreenSizeWJ40, ScreenSizePhantom, ScreenSizeAurora
		};

		#endregion

		#region Look&Feel versions

		public const string LookAndFeelVersionInvalid = "INVALID";
		public const string LookAndFeelVersionWJ15 = "WJ1.5";
		public const string LookAndFeelVersionWJ26 = "WJ2.6";
		public const string LookAndFeelVersionWJ27 = "WJ2.7";
		public const string LookAndFeelVersionWJ40 = "WJ4.0";
		public const string LookAndFeelVersionCCPI27 = "CCPI27";
		public const string LookAndFeelVersionPhantom = "PHANTOM";

		/// <summary>
		/// Only WJ and Phantom versions are listed; INVALID and CCPI27 are left out, so anything
		/// iterating this array never yields them.
		/// </summary>
		public static readonly string[] LookAndFeelVersions = new[] {
			LookAndFeelVersionWJ15, LookAndFeelVersionWJ26, LookAndFeelVersionWJ27, LookAndFeelVersionWJ40, LookAndFeelVersionPhantom };

		#endregion

		#region Locking Mode

		/// <summary>Verrouillage total, donc les boutons ne servent plus à rien.</summary>
		public const string LockingModeFull = "full";

		/// <summary>Verrouillage des services seulement...</summary>
		public const string LockingModeServices = "services";

		/// <summary>Verrouillage selective des boutons. Il faut vérifier les boutons dans le fichier sirius.ini.</summary>
		public const string LockingModeSelective = "selective";

		#endregion

		#region Built-In UI IDs

		/// <summary>
		/// Guid values cannot be const, so these fixed identifiers are static readonly instead.
		/// </summary>
		public static readonly Guid WatchdocPullPrintTopLevelButtonId = new Guid("15301165-67ec-45cd-96f1-a3efcbf695ab");
		public static readonly Guid WatchdocScanTopLevelButtonId = new Guid("d3b0759a-b0e3-4f18-ad8b-e0aadb4e9d5e");
		public static readonly Guid WatchdocAuthTopLevelButtonId = new Guid("807860e7-48cf-462d-ba3f-1a431fd8c17e");

		public static readonly Guid WatchdocAuthenticationAgentId = new Guid("a7abacac-7f20-4457-8063-3b5bd1339f69");
		public static readonly Guid WatchdocProxyConfigurationId = new Guid("0fd0e1c9-b64c-47eb-8d98-2e31246d278a");

		#endregion

	}

	#endregion

	#region Device Address

	/// <summary>Address (full or partial) to a HP MFP-based device</summary>
	[System.Diagnostics.DebuggerDisplay("Ssl={UseSsl}, Host={Host}, Port={Port}, Url={Url}")]
	public struct HPDeviceAddress
	{

		/// <summary>Address (IPv4, IPv6 or DNS) of the device</summary>
		public readonly string Host;

		/// <summary>Port used of the device</summary>
		public readonly int Port;

		/// <summary>If true, indicates that the device should be accessed using SSL</summary>
		public readonly bool UseSsl;

		/// <summary>Url to the device, without the path</summary>
		public readonly string Url;

		/// <summary>
		/// Never null: a null or empty path is stored as an empty string.
		/// </summary>
		public readonly string Path;

		/// <summary>Create a new device address</summary>
		/// <param name="useSsl">True to access the device using Https, else False to use plain Http.</param>
		/// <param name="host">Address (IPv4, IPv6 or DNS) of the device</param>
		public HPDeviceAddress(bool useSsl, string host)
			: this(useSsl, host, 0, "")
		{ }

		/// <summary>Create a new address for a HP MFP-based device</summary>
		/// <param name="useSsl">True to access the device using Https, else False to use plain Http.</param>
		/// <param name="host">Address (IPv4, IPv6 or DNS) of the device</param>
		/// <param name="port">Port to access on the device, or 0 to use the default value based on the security settings</param>
		/// <param name="path">Path to the desired service path</param>
		public HPDeviceAddress(bool useSsl, string host, int port, string path)
		{
			UseSsl = useSsl;
			Host = host;
			// Normalising here lets the Url below be built without null checks on the path.
			Path = string.IsNullOrEmpty(path) ? "" : path;
			// Any port of zero or below picks the default for the chosen scheme: with SSL, 0
			// becomes 7627; without it, 57627. The two-argument constructor passes 0, so it always
			// ends up here.
			if (port <= 0) port = useSsl ? HPConstantes.MfpDefaultSslServicePort : HPConstantes.MfpDefaultServicePort;
			Port = port;
			// Built from the normalised Path and the resolved Port rather than the raw arguments,
			// so Url always matches the stored fields.
			Url = KTL.FormatHttpUrl(host, useSsl, port, Path);
		}

		//note: pas de ToString() pour éviter les confusions...

	}

	#endregion

}
