namespace Renvolia
{
	/// <summary>
	/// Branding and product constants, grouped by component. The fields are static but not const or
	/// readonly, so other assemblies read them at run time rather than inlining a copy, and any
	/// code can reassign them. Inside Oem the name Assembly resolves to the nested classes of that
	/// name, so reflection's Assembly needs its full name here.
	/// </summary>
	internal static class Oem
	{
		/// <summary>Indique si nous sommes sur une version OEM</summary>
		public static bool IsOem = false;

		/// <summary>Nom complet (en majuscules) de l'éditeur apparaissant dans les licences</summary>
		public static string Code = "RENVOLIA";

		/// <summary>Nom complet (en majuscules) de l'éditeur apparaissant dans les licences</summary>
		public static string NullableCode = null;

		/// <summary>Nom complet de l'éditeur et des fichiers d'installation</summary>
		public static string CompanyName = "Renvolia";

		/// <summary>Nom du dossier 'Program Files'</summary>
		public static string ProgramFilesFolderName = "Renvolia";

		/// <summary>Url du site web de l'éditeur</summary>
		public static string WebSite = "http://www.renvolia.example";

		/// <summary>Voulons nous signer les fichiers ?</summary>
		public static string SignFiles = "true";

		/// <summary>Parametres des installations</summary>
		internal static class Setups
		{
			/// <summary>
			/// Code page number kept as text, like SignFiles and the WES support flags, so readers
			/// must parse it.
			/// </summary>
			public static string CodePage = "1252";

			/// <summary>
			/// One GUID string per edition (Standard, Express, Supervision), and the three values
			/// differ from each other.
			/// </summary>
			public static string Standard = "7d6ea7f4-d049-4355-87d7-995e31eb632f";

			public static string Express = "6c2aed04-08ec-4ba8-90fb-1694ad4dd5bc";

			public static string Supervision = "3278a673-79ac-4c73-a54a-66628da96c3d";
		}

		/// <summary>Paramètres des assemblies</summary>
		internal static class Assembly
		{
			/// <summary>Fabriquant des assemblies</summary>
			public static string Manufacturer = "Renvolia";

			/// <summary>Nom du produit</summary>
			public static string Product = "Watchdoc";

			/// <summary>Copyright</summary>
			public static string Copyright = "Copyright © 2019 - Renvolia SAS";

			/// <summary>Marque déposée par le fabriquant</summary>
			public static string Trademark = "Renvolia";
		}

		/// <summary>Paramètres de Watchdoc</summary>
		internal static class Watchdoc
		{
			/// <summary>Nom interne de la licence du produit</summary>
			public static string InternalLicenceCode = "Watchdoc";

			/// <summary>Nom utilisé dans les traductions</summary>
			public static string Name = "Watchdoc";

			/// <summary>
			/// Short form of Name, kept as its own field, so changing Name leaves it as it is.
			/// </summary>
			public static string ShortName = "WD";

			/// <summary>Nom administrateur du produit</summary>
			public static string ExecutableName = "Watchdoc";

			/// <summary>Registry entry du produit</summary>
			public static string RegistryKey = "Software\\Renvolia\\Watchdoc\\InstallParameters";

			/// <summary>Parametres du service de Watchdoc</summary>
			internal static class Service
			{
				/// <summary>Nom du service</summary>
				public static string Name = "Watchdoc";

				/// <summary>Description du service</summary>
				public static string Description = "Watchdoc Service";

				/// <summary>Nom affiché du service</summary>
				public static string DisplayName = "Watchdoc";
			}

			/// <summary>Parametres des assemblies</summary>
			internal static class Assembly
			{
				/// <summary>Titre du service</summary>
				public static string Title = "Watchdoc Service";

				/// <summary>Description du service</summary>
				public static string Description = "Watchdoc.exe";
			}

			/// <summary>Parametres de Sql Express</summary>
			internal static class Sql
			{
				/// <summary>Nom de l'instance</summary>
				public static string Instance = "WATCHDOC";

				/// <summary>Compte sa</summary>
				public static string SaPassword = "<SA_PASSWORD>";
			}
		}

		/// <summary>Parametres du WatchdocUpdater</summary>
		internal static class WatchdocUpdater
		{
			/// <summary>Name of the product used in translations</summary>
			public static string Name = "WatchdocUpdate";

			/// <summary>Nom administrateur du produit</summary>
			public static string ExecutableName = "WatchdocUpdate";

			/// <summary>Parametres des assemblies</summary>
			internal static class Assembly
			{
				/// <summary>Titre du service</summary>
				public static string Title = "Update Watchdoc to the last version available";

				/// <summary>Description du service</summary>
				public static string Description = "Renvolia Watchdoc Updater";
			}
		}

		/// <summary>Paramètres de Supervision</summary>
		internal static class Supervision
		{
			/// <summary>Nom interne de la licence du produit</summary>
			public static string InternalLicenceCode = "WSC";

			/// <summary>Nom utilisé dans les traductions</summary>
			public static string Name = "WatchdocTelemetryServer";

			/// <summary>
			/// Same text as InternalLicenceCode above, but a separate field, so the two can
			/// diverge.
			/// </summary>
			public static string ShortName = "WSC";

			/// <summary>Nom administrateur du produit</summary>
			public static string ExecutableName = "WatchdocTelemetryServer";

			/// <summary>Registry entry du produit</summary>
			public static string RegistryKey = "Software\\Renvolia\\Supervision";

			/// <summary>Parametres du service de Supervision</summary>
			internal static class Service
			{
				/// <summary>Nom du service</summary>
				public static string Name = "WatchdocTelemetryServer";

				/// <summary>Description du service</summary>
				public static string Description = "Watchdoc Supervision Service";

				/// <summary>Nom affiché du service</summary>
				public static string DisplayName = "Watchdoc Supervision Console";
			}

			/// <summary>Parametres des assemblies</summary>
			internal static class Assembly
			{
				/// <summary>Titre du service</summary>
				public static string Title = "Watchdoc Supervision Service";

				/// <summary>Description du service</summary>
				public static string Description = "Watchdoc Supervision Console";
			}
		}

		/// <summary>Paramètres de Notification_Server</summary>
		internal static class NotificationServer
		{
			/// <summary>Name of the product used in translations</summary>
			public static string Name = "Watchdoc Notification Server";

			/// <summary>Nom administrateur du produit</summary>
			public static string ExecutableName = "WatchdocNotificationServer";

			/// <summary>Parametres du service de Notification_Server</summary>
			internal static class Service
			{
				/// <summary>Nom du service</summary>
				public static string Name = "WatchdocNotificationServer";

				/// <summary>Description du service</summary>
				public static string Description = "Notification Server for Watchdoc";

				/// <summary>Nom affiché du service</summary>
				public static string DisplayName = "Watchdoc Notification Server";
			}

			/// <summary>Parametres des assemblies</summary>
			internal static class Assembly
			{
				/// <summary>Titre du service</summary>
				public static string Title = "Notification Server for Watchdoc";

				/// <summary>Description du service</summary>
				public static string Description = "Notification Server for Watchdoc";
			}
		}

		/// <summary>Parametres du DBChecker</summary>
		internal static class DBChecker
		{
			/// <summary>Nom administrateur du produit</summary>
			public static string ExecutableName = "WatchdocDatabaseChecker";

			/// <summary>Parametres des assemblies</summary>
			internal static class Assembly
			{
				/// <summary>Titre du service</summary>
				public static string Title = "Watchdoc Database Integrity Checker";

				/// <summary>Description du service</summary>
				public static string Description = "WatchdocDatabaseChecker";
			}
		}

		/// <summary>Parametres du DiagTool</summary>
		internal static class DiagTool
		{
			/// <summary>Nom administrateur du produit</summary>
			public static string ExecutableName = "WatchdocDiagTool";

			/// <summary>Parametres des assemblies</summary>
			internal static class Assembly
			{
				/// <summary>Titre du service</summary>
				public static string Title = "Watchdoc Diag Tool";

				/// <summary>Description du service</summary>
				public static string Description = "Diagnostic tool for Watchdoc";
			}
		}

		/// <summary>Parametres du GDPRComplier</summary>
		internal static class GDPRComplier
		{
			/// <summary>Name of the product used in translations</summary>
			public static string Name = "Watchdoc GDPR Complier";

			/// <summary>Nom administrateur du produit</summary>
			public static string ExecutableName = "WatchdocGDPRComplier";

			/// <summary>Parametres des assemblies</summary>
			internal static class Assembly
			{
				/// <summary>Titre du service</summary>
				public static string Title = "Watchdoc GDPR Complier";

				/// <summary>Description du service</summary>
				public static string Description = "WatchdocGDPRComplier";
			}
		}

		/// <summary>Parametres du IsolatedWorker</summary>
		internal static class IsolatedWorker
		{
			/// <summary>Name of the product used in translations</summary>
			public static string Name = "Watchdoc Isolated Worker";

			/// <summary>Nom administrateur du produit</summary>
			public static string ExecutableName = "WatchdocIsolatedWorker";

			/// <summary>Parametres des assemblies</summary>
			internal static class Assembly
			{
				/// <summary>Titre du service</summary>
				public static string Title = "Watchdoc Isolated Worker";

				/// <summary>Description du service</summary>
				public static string Description = "WatchdocIsolatedWorker";
			}
		}

		/// <summary>Parametres du SSOAgent</summary>
		internal static class SSOAgent
		{
			/// <summary>Name of the product used in translations</summary>
			public static string Name = "Watchdoc SSO Agent";

			/// <summary>Nom administrateur du produit</summary>
			public static string ExecutableName = "WatchdocSSOAgent";

			/// <summary>Parametres des assemblies</summary>
			internal static class Assembly
			{
				/// <summary>Titre du service</summary>
				public static string Title = "Watchdoc SSO Agent";

				/// <summary>Description du service</summary>
				public static string Description = "WatchdocSSOAgent";
			}
		}

		/// <summary>Parametres du SystemResume</summary>
		internal static class SystemResume
		{
			/// <summary>Name of the product used in translations</summary>
			public static string Name = "Watchdoc System Resume";

			/// <summary>Nom administrateur du produit</summary>
			public static string ExecutableName = "WatchdocSystemResume";

			/// <summary>Parametres des assemblies</summary>
			internal static class Assembly
			{
				/// <summary>Titre du service</summary>
				public static string Title = "Watchdoc System Resume";

				/// <summary>Description du service</summary>
				public static string Description = "WatchdocSystemResume";
			}
		}

		/// <summary>Parametres du wcli</summary>
		internal static class wcli
		{
			/// <summary>Name of the product used in translations</summary>
			public static string Name = "Watchdoc Client";

			/// <summary>Nom administrateur du produit</summary>
			public static string ExecutableName = "wcli";

			/// <summary>Parametres des assemblies</summary>
			internal static class Assembly
			{
				/// <summary>Titre du service</summary>
				public static string Title = "Watchdoc Client";

				/// <summary>Description du service</summary>
				public static string Description = "WatchdocClient";
			}
		}

		/// <summary>Parametres du wcm</summary>
		internal static class wcm
		{
			/// <summary>Name of the product used in translations</summary>
			public static string Name = "Watchdoc Certificate Manager";

			/// <summary>Nom administrateur du produit</summary>
			public static string ExecutableName = "wcm";

			/// <summary>Parametres des assemblies</summary>
			internal static class Assembly
			{
				/// <summary>Titre du service</summary>
				public static string Title = "Watchdoc Certificate Manager";

				/// <summary>Description du service</summary>
				public static string Description = "WatchdocCertificateManager";
			}
		}

		/// <summary>Parametres du wdis</summary>
		internal static class wdis
		{
			/// <summary>Name of the product used in translations</summary>
			public static string Name = "Watchdoc Data Integration Service";

			/// <summary>Nom administrateur du produit</summary>
			public static string ExecutableName = "wdis";

			/// <summary>
			/// Address on the local host whose last path segment matches ExecutableName. Renaming
			/// one does not update the other.
			/// </summary>
			public static string PublishUrl = "http://localhost/wdis";

			/// <summary>Parametres des assemblies</summary>
			internal static class Assembly
			{
				/// <summary>Titre du service</summary>
				public static string Title = "Watchdoc Data Integration Service";

				/// <summary>Description du service</summary>
				public static string Description = "WatchdocDataIntegrationService";
			}
		}

		/// <summary>Parametres du QueueCreationTool</summary>
		internal static class QueueCreationTool
		{
			/// <summary>Name of the product used in translations</summary>
			public static string Name = "Queue Creation Tool";

			/// <summary>Nom administrateur du produit</summary>
			public static string ExecutableName = "QueueCreationTool";

			/// <summary>
			/// Same pattern as wdis.PublishUrl: the local host, with ExecutableName as the path.
			/// </summary>
			public static string PublishUrl = "http://localhost/QueueCreationTool";

			/// <summary>Parametres des assemblies</summary>
			internal static class Assembly
			{
				/// <summary>Titre du service</summary>
				public static string Title = "Watchdoc Queue Creation Tool";

				/// <summary>Description du service</summary>
				public static string Description = "Watchdoc Queue Creation Tool";
			}
		}

		/// <summary>Paramètres du service privilegie de Watchdoc</summary>
		internal static class PrivilegedService
		{
			/// <summary>Nom utilisé dans les traductions</summary>
			public static string Name = "Watchdoc Privileged Service";

			/// <summary>Nom administrateur du produit</summary>
			public static string ExecutableName = "WatchdocPrivilegedService";

			/// <summary>Parametres du service privilegie</summary>
			internal static class Service
			{
				/// <summary>Nom du service</summary>
				public static string Name = "WatchdocPrivilegedService";

				/// <summary>Description du service</summary>
				public static string Description = "Privileged Service for Watchdoc";

				/// <summary>Nom affiché du service</summary>
				public static string DisplayName = "Watchdoc Privileged Service";
			}

			/// <summary>Parametres des assemblies</summary>
			internal static class Assembly
			{
				/// <summary>Titre du service</summary>
				public static string Title = "Privileged Service for Watchdoc";

				/// <summary>Description du service</summary>
				public static string Description = "Privileged Service for Watchdoc";
			}
		}

		/// <summary>
		/// Constants that belong to no single component.
		/// </summary>
		internal static class Misc
		{
			/// <summary>
			/// Uppercase form of the product name, kept apart from Web.ProductName and
			/// Watchdoc.Name.
			/// </summary>
			public static string UserAgent = "WATCHDOC";
		}

		/// <summary>
		/// Names used by the web part of the product.
		/// </summary>
		internal static class Web
		{
			public static string ProductName = "Watchdoc";

			/// <summary>
			/// Database names are lowercase and start with the product name.
			/// </summary>
			internal static class Database
			{
				public static string Stats = "watchdocstats";

				public static string Pmv = "watchdocpmv";
			}

			/// <summary>
			/// PUK label text per language. Only French and English are defined here.
			/// </summary>
			internal static class PukCode
			{
				public static string FR = "Code PUK";

				public static string EN = "PUK code";
			}
		}

		/// <summary>
		/// Per-vendor device settings. A null value (Lexmark flash suffix, OpenPlatform and Ricoh
		/// app names) means nothing is set, so readers must allow for null.
		/// </summary>
		internal static class Wes
		{
			/// <summary>Parametres de configuration pour la WES Lexmark</summary>
			internal static class Lexmark
			{
				/// <summary>Préfixe du nom des images CSF</summary>
				public static string CsfImagePrefix = "TakeAway";

				/// <summary>Suffixe du nom des fichiers Flash</summary>
				public static string FlsFileNameSuffix = null;
			}

			/// <summary>Paramètres de configuration pour les WES OpenAPI</summary>
			internal static class OpenApi
			{
				/// <summary>
				/// Each app has a display name with a hyphen and an id without one. Keep each
				/// Name/Id pair in step when renaming.
				/// </summary>
				public static string AuthAppName = "Watchdoc-Auth";

				public static string AuthAppId = "WatchdocAuth";

				public static string PrintAppName = "Watchdoc-Print";

				public static string PrintAppId = "WatchdocPrint";

				public static string ScanAppName = "Watchdoc-Scan";

				public static string ScanAppId = "WatchdocScan";
			}

			/// <summary>Parametres de configuration pour la WES Xerox</summary>
			internal static class Xerox
			{
				/// <summary>Nom du vendeur</summary>
				public static string VendorName = "Renvolia";

				/// <summary>Nom de l'App</summary>
				public static string PullPrintAppName = "WatchdocPullPrint";

				/// <summary>
				/// Same text as OpenApi.ScanAppId, but a separate field.
				/// </summary>
				public static string ScanAppName = "WatchdocScan";
			}

			/// <summary>
			/// Support switches held as the string "true" rather than bool, so readers compare or
			/// parse the text.
			/// </summary>
			internal static class Support
			{
				/// <summary>Kyocera WES V2</summary>
				public static string KyoceraV2 = "true";

				/// <summary>Canon WES V2</summary>
				public static string CanonV2 = "true";

				/// <summary>Canon WES V3</summary>
				public static string CanonV3 = "true";
			}

			/// <summary>Parametres de configuration pour la WES Samsung-Xerox</summary>
			internal static class OpenPlatform
			{
				/// <summary>Nom de l'App</summary>
				public static string AppName = null;
			}

			/// <summary>Parametres de configuration pour la WES Ricoh</summary>
			internal static class Ricoh
			{
				/// <summary>Nom de l'App</summary>
				public static string AppName = null;
			}
		}
	}
}
