namespace Renvolia
{
	/// <summary>Classe générée automatiquement en fonction de l'OEM</summary>
	
	internal static class Oem
	{

		/// <summary>Code Oem</summary>
		public static bool IsOem = false;

		/// <summary>Oem en cours</summary>
		public static string Code = "RENVOLIA";

		/// <summary>Oem précédent en cas d'oem implicit</summary>
		public static string NullableCode = null;

		/// <summary>Compagnie</summary>
		public static string CompanyName = "Renvolia";

		/// <summary>Oem pour Program Files</summary>
		public static string ProgramFilesFolderName = "Renvolia";

		/// <summary>Site Web associé</summary>
		public static string WebSite = "http://www.renvolia.example";

		/// <summary>
		/// All fields here are mutable static fields, not const, so callers read the current value
		/// at run time instead of a copy compiled into their own assembly, and any code may
		/// reassign them. This flag is the text "true", not a bool like IsOem, so it is compared or
		/// parsed as a string.
		/// </summary>
		public static string SignFiles = "true";

		/// <summary>
		/// Each edition is identified by a GUID kept as text, so a malformed value is only caught
		/// where it is parsed, never at compile time.
		/// </summary>
		internal static class Setups
		{
			/// <summary>
			/// Code page number kept as text; callers convert it before use.
			/// </summary>
			public static string CodePage = "1252";
			/// <summary>Version Standard</summary>
			public static string Standard = "7d6ea7f4-d049-4355-87d7-995e31eb632f";
			/// <summary>Version Express</summary>
			public static string Express = "6c2aed04-08ec-4ba8-90fb-1694ad4dd5bc";
			/// <summary>Version Supervision</summary>
			public static string Supervision = "3278a673-79ac-4c73-a54a-66628da96c3d";
		}

		/// <summary>
		/// Inside Oem the simple name Assembly binds to this nested class and hides
		/// System.Reflection.Assembly, so reflection code placed in this class must use the full
		/// name.
		/// </summary>
		internal static class Assembly
		{
			/// <summary>Informations utiles à l'identification du fabriquant</summary>
			public static string Manufacturer = "Renvolia";
			/// <summary>Information utile à l'identification du produit</summary>
			public static string Product = "Watchdoc";
			/// <summary>Information utile à l'identificaiton du copyright de l'assembly</summary>
			public static string Copyright = "Copyright © 2019 - Renvolia SAS";
			/// <summary>Information utile à l'identificaiton de la marque de l'assembly</summary>
			public static string Trademark = "Renvolia";
		}

		/// <summary>
		/// Name, ExecutableName, InternalLicenceCode and Service.Name hold the same text but are
		/// separate fields; changing one leaves the others as they are.
		/// </summary>
		internal static class Watchdoc
		{

			/// <summary>Nom de code de la licence interne du produit</summary>
			public static string InternalLicenceCode = "Watchdoc";

			/// <summary>Nom du produit</summary>
			public static string Name = "Watchdoc";

			/// <summary>Nom raccourci du produit</summary>
			public static string ShortName = "WD";

			/// <summary>Nom de l'exécutable sans extension </summary>
			public static string ExecutableName = "Watchdoc";

			/// <summary>Nom de la clé de registre </summary>
			public static string RegistryKey = "Software\\Renvolia\\Watchdoc\\InstallParameters";

			/// <summary>
			/// Windows identifies the service by Name, while DisplayName and Description are only
			/// shown to users, so renaming Name on an installed machine points at a different
			/// service.
			/// </summary>
			internal static class Service
			{
				/// <summary>Nom du service sous Windows</summary>
				public static string Name = "Watchdoc";
				/// <summary>Description du service sous Windows</summary>
				public static string Description = "Watchdoc Service";
				/// <summary>Nom affiché du service sous Windows</summary>
				public static string DisplayName = "Watchdoc";
			}

			/// <summary>
			/// Inside Watchdoc, Assembly means this class; the outer one must be written
			/// Oem.Assembly.
			/// </summary>
			internal static class Assembly
			{
				/// <summary>Titre de l'assembly</summary>
				public static string Title = "Watchdoc Service";

				/// <summary>Description de l'assembly</summary>
				public static string Description = "Watchdoc.exe";
			}

			/// <summary>
			/// Instance is a named SQL Server instance, reached as host\Instance.
			/// </summary>
			internal static class Sql
			{
				/// <summary>Instance SQL pour Watchdoc</summary>
				public static string Instance = "WATCHDOC";
				/// <summary>Mot de passe Sql Server</summary>
				public static string SaPassword = "<SA_PASSWORD>";
			}
		}

		internal static class WatchdocUpdater
		{

			/// <summary>Nom du produit</summary>
			public static string Name = "WatchdocUpdate";

			/// <summary>Nom de l'exécutable sans extension </summary>
			public static string ExecutableName = "WatchdocUpdate";

			internal static class Assembly
			{
				/// <summary>Titre de l'assembly</summary>
				public static string Title = "Update Watchdoc to the last version available";

				/// <summary>Description de l'assembly</summary>
				public static string Description = "Renvolia Watchdoc Updater";
			}
		}

		/// <summary>
		/// Here InternalLicenceCode equals ShortName, while in Watchdoc it equals Name, so neither
		/// can be derived from the other.
		/// </summary>
		internal static class Supervision
		{

			/// <summary>Nom de code de la licence interne du produit</summary>
			public static string InternalLicenceCode = "WSC";

			/// <summary>Nom du produit</summary>
			public static string Name = "WatchdocTelemetryServer";

			/// <summary>Nom raccourci du produit</summary>
			public static string ShortName = "WSC";

			/// <summary>Nom de l'exécutable sans extension </summary>
			public static string ExecutableName = "WatchdocTelemetryServer";

			/// <summary>Nom de la clé de registre </summary>
			public static string RegistryKey = "Software\\Renvolia\\Supervision";

			/// <summary>
			/// DisplayName differs from Name here, so code that looks up the service must use Name.
			/// </summary>
			internal static class Service
			{
				/// <summary>Nom du service sous Windows</summary>
				public static string Name = "WatchdocTelemetryServer";
				/// <summary>Description du service sous Windows</summary>
				public static string Description = "Watchdoc Supervision Service";
				/// <summary>Nom affiché du service sous Windows</summary>
				public static string DisplayName = "Watchdoc Supervision Console";
			}

			internal static class Assembly
			{
				/// <summary>Titre de l'assembly</summary>
				public static string Title = "Watchdoc Supervision Service";

				/// <summary>Description de l'assembly</summary>
				public static string Description = "Watchdoc Supervision Console";
			}
		}

		/// <summary>
		/// Name contains spaces and ExecutableName does not, so the two cannot be used
		/// interchangeably.
		/// </summary>
		internal static class NotificationServer
		{

			/// <summary>Nom du produit</summary>
			public static string Name = "Watchdoc Notification Server";

			/// <summary>Nom de l'exécutable sans extension </summary>
			public static string ExecutableName = "WatchdocNotificationServer";

			internal static class Service
			{
				/// <summary>Nom du service sous Windows</summary>
				public static string Name = "WatchdocNotificationServer";
				/// <summary>Description du service sous Windows</summary>
				public static string Description = "Notification Server for Watchdoc";
				/// <summary>Nom affiché du service sous Windows</summary>
				public static string DisplayName = "Watchdoc Notification Server";
			}

			internal static class Assembly
			{
				/// <summary>Titre de l'assembly</summary>
				public static string Title = "Notification Server for Watchdoc";

				/// <summary>Description de l'assembly</summary>
				public static string Description = "Notification Server for Watchdoc";
			}
		}

		internal static class DBChecker
		{

			/// <summary>Nom de l'exécutable sans extension </summary>
			public static string ExecutableName = "WatchdocDatabaseChecker";

			internal static class Assembly
			{
				/// <summary>Titre de l'assembly</summary>
				public static string Title = "Watchdoc Database Integrity Checker";

				/// <summary>Description de l'assembly</summary>
				public static string Description = "WatchdocDatabaseChecker";
			}
		}

		internal static class DiagTool
		{

			/// <summary>Nom de l'exécutable sans extension </summary>
			public static string ExecutableName = "WatchdocDiagTool";

			internal static class Assembly
			{
				/// <summary>Titre de l'assembly</summary>
				public static string Title = "Watchdoc Diag Tool";

				/// <summary>Description de l'assembly</summary>
				public static string Description = "Diagnostic tool for Watchdoc";
			}
		}

		internal static class GDPRComplier
		{

			/// <summary>Nom du produit</summary>
			public static string Name = "Watchdoc GDPR Complier";

			/// <summary>Nom de l'exécutable sans extension </summary>
			public static string ExecutableName = "WatchdocGDPRComplier";

			internal static class Assembly
			{
				/// <summary>Titre de l'assembly</summary>
				public static string Title = "Watchdoc GDPR Complier";

				/// <summary>Description de l'assembly</summary>
				public static string Description = "WatchdocGDPRComplier";
			}
		}

		internal static class IsolatedWorker
		{

			/// <summary>Nom du produit</summary>
			public static string Name = "Watchdoc Isolated Worker";

			/// <summary>Nom de l'exécutable sans extension </summary>
			public static string ExecutableName = "WatchdocIsolatedWorker";

			internal static class Assembly
			{
				/// <summary>Titre de l'assembly</summary>
				public static string Title = "Watchdoc Isolated Worker";

				/// <summary>Description de l'assembly</summary>
				public static string Description = "WatchdocIsolatedWorker";
			}
		}

		internal static class SSOAgent
		{

			/// <summary>Nom du produit</summary>
			public static string Name = "Watchdoc SSO Agent";

			/// <summary>Nom de l'exécutable sans extension </summary>
			public static string ExecutableName = "WatchdocSSOAgent";

			internal static class Assembly
			{
				/// <summary>Titre de l'assembly</summary>
				public static string Title = "Watchdoc SSO Agent";

				/// <summary>Description de l'assembly</summary>
				public static string Description = "WatchdocSSOAgent";
			}
		}

		internal static class SystemResume
		{

			/// <summary>Nom du produit</summary>
			public static string Name = "Watchdoc System Resume";

			/// <summary>Nom de l'exécutable sans extension </summary>
			public static string ExecutableName = "WatchdocSystemResume";

			internal static class Assembly
			{
				/// <summary>Titre de l'assembly</summary>
				public static string Title = "Watchdoc System Resume";

				/// <summary>Description de l'assembly</summary>
				public static string Description = "WatchdocSystemResume";
			}
		}

		/// <summary>
		/// Class names here are lowercase and match ExecutableName.
		/// </summary>
		internal static class wcli
		{

			/// <summary>Nom du produit</summary>
			public static string Name = "Watchdoc Client";

			/// <summary>Nom de l'exécutable sans extension </summary>
			public static string ExecutableName = "wcli";

			internal static class Assembly
			{
				/// <summary>Titre de l'assembly</summary>
				public static string Title = "Watchdoc Client";

				/// <summary>Description de l'assembly</summary>
				public static string Description = "WatchdocClient";
			}
		}

		internal static class wcm
		{

			/// <summary>Nom du produit</summary>
			public static string Name = "Watchdoc Certificate Manager";

			/// <summary>Nom de l'exécutable sans extension </summary>
			public static string ExecutableName = "wcm";

			internal static class Assembly
			{
				/// <summary>Titre de l'assembly</summary>
				public static string Title = "Watchdoc Certificate Manager";

				/// <summary>Description de l'assembly</summary>
				public static string Description = "WatchdocCertificateManager";
			}
		}

		internal static class wdis
		{

			/// <summary>Nom du produit</summary>
			public static string Name = "Watchdoc Data Integration Service";

			/// <summary>Nom de l'exécutable sans extension </summary>
			public static string ExecutableName = "wdis";

			/// <summary>
			/// Points at localhost, so it resolves only on the machine hosting the site.
			/// </summary>
			public static string PublishUrl = "http://localhost/wdis";

			internal static class Assembly
			{
				/// <summary>Titre de l'assembly</summary>
				public static string Title = "Watchdoc Data Integration Service";

				/// <summary>Description de l'assembly</summary>
				public static string Description = "WatchdocDataIntegrationService";
			}
		}

		internal static class QueueCreationTool
		{

			/// <summary>Nom du produit</summary>
			public static string Name = "Queue Creation Tool";

			/// <summary>Nom de l'exécutable sans extension </summary>
			public static string ExecutableName = "QueueCreationTool";

			public static string PublishUrl = "http://localhost/QueueCreationTool";

			internal static class Assembly
			{
				/// <summary>Titre de l'assembly</summary>
				public static string Title = "Watchdoc Queue Creation Tool";

				/// <summary>Description de l'assembly</summary>
				public static string Description = "Watchdoc Queue Creation Tool";
			}
		}

		internal static class PrivilegedService
		{

			/// <summary>Nom du produit</summary>
			public static string Name = "Watchdoc Privileged Service";

			/// <summary>Nom de l'exécutable sans extension </summary>
			public static string ExecutableName = "WatchdocPrivilegedService";

			internal static class Service
			{
				/// <summary>Nom du service sous Windows</summary>
				public static string Name = "WatchdocPrivilegedService";
				/// <summary>Description du service sous Windows</summary>
				public static string Description = "Privileged Service for Watchdoc";
				/// <summary>Nom affiché du service sous Windows</summary>
				public static string DisplayName = "Watchdoc Privileged Service";
			}

			internal static class Assembly
			{
				/// <summary>Titre de l'assembly</summary>
				public static string Title = "Privileged Service for Watchdoc";

				/// <summary>Description de l'assembly</summary>
				public static string Description = "Privileged Service for Watchdoc";
			}
		}

		internal static class Misc
		{
			/// <summary>Utilisateur propre à Watchdoc</summary>
			public static string UserAgent = "WATCHDOC";
		}

		internal static class Web
		{
			/// <summary>Product name displayed everywhere</summary>
			public static string ProductName = "Watchdoc";

			/// <summary>
			/// Plain database names, without server or instance.
			/// </summary>
			internal static class Database
			{
				/// <summary>Nom de la base stats de Wdis</summary>
				public static string Stats = "watchdocstats";

				public static string Pmv = "watchdocpmv";
			}

			/// <summary>
			/// One field per language code with no lookup by culture, so a new language needs a new
			/// field.
			/// </summary>
			internal static class PukCode
			{

				public static string FR = "Code PUK";

				public static string EN = "PUK code";
			}
		}

		internal static class Wes
		{
			/// <summary>
			/// FlsFileNameSuffix is null, not empty: concatenation treats it as empty, but calling
			/// a method on it throws.
			/// </summary>
			internal static class Lexmark
			{
				/// <summary>CsfImagePrefix</summary>
				public static string CsfImagePrefix = "TakeAway";
				/// <summary>Suffix for the fls file name</summary>
				public static string FlsFileNameSuffix = null;
			}

			internal static class OpenApi
			{
				/// <summary>AuthAppName</summary>
				public static string AuthAppName = "Watchdoc-Auth";
				/// <summary>AuthAppId</summary>
				public static string AuthAppId = "WatchdocAuth";
				/// <summary>PrintAppName</summary>
				public static string PrintAppName = "Watchdoc-Print";
				/// <summary>PrintAppId</summary>
				public static string PrintAppId = "WatchdocPrint";
				/// <summary>ScanAppName</summary>
				public static string ScanAppName = "Watchdoc-Scan";
				/// <summary>ScanAppId</summary>
				public static string ScanAppId = "WatchdocScan";
			}

			internal static class Xerox
			{
				/// <summary>Vendor name</summary>
				public static string VendorName = "Renvolia";
				/// <summary>PullPrintAppName</summary>
				public static string PullPrintAppName = "WatchdocPullPrint";
				/// <summary>ScanAppName</summary>
				public static string ScanAppName = "WatchdocScan";
			}

			/// <summary>
			/// These flags are the text "true", as with SignFiles, not bool values.
			/// </summary>
			internal static class Support
			{
				/// <summary>KyoceraV2</summary>
				public static string KyoceraV2 = "true";
				/// <summary>CanonV2</summary>
				public static string CanonV2 = "true";
				/// <summary>CanonV3</summary>
				public static string CanonV3 = "true";
			}

			/// <summary>
			/// AppName is null here and in Ricoh, so readers must test for null.
			/// </summary>
			internal static class OpenPlatform
			{
				/// <summary>AppName</summary>
				public static string AppName = null;
			}

			internal static class Ricoh
			{
				/// <summary>AppName</summary>
				public static string AppName = null;
			}
		}
	}
}
