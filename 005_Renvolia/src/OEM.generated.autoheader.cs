/*
 * Holds the program's branding and naming values: product, service, executable, registry, database
 * and web-application names, grouped into one nested static class per component, plus setup
 * identifiers and device-integration settings. Nothing here computes anything. Every member is a
 * public static field with an initializer, so the type initializer sets each value before first
 * use, yet the field stays assignable at run time and an assignment is seen by every later reader.
 * Apart from IsOem, flags are stored as text rather than bool, and several entries are null, so
 * reading code must parse text or allow for a missing value.
 */
namespace Renvolia
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// These are static fields, not const, so other assemblies read the current value at run time
	/// instead of a copy fixed when they were compiled.
	/// </summary>
	internal static class Oem
	{
		public static bool IsOem = false;
		public static string Code = "RENVOLIA";
		/// <summary>
		/// Null, unlike Code. Concatenation treats it as empty, but calling a method on it throws
		/// NullReferenceException.
		/// </summary>
		public static string NullableCode = null;
		public static string CompanyName = "Renvolia";
		public static string ProgramFilesFolderName = "Renvolia";
		public static string WebSite = "http://www.renvolia.example";
		/// <summary>
		/// A string, not a bool, so a test must compare text or call bool.Parse, which accepts
		/// "true" in any letter case.
		/// </summary>
		public static string SignFiles = "true";

		internal static class Setups
		{
			public static string CodePage = "1252";
			/// <summary>
			/// The three setup entries are GUIDs in lower-case hyphenated text. Comparing them with
			/// a Guid value needs Guid.Parse, and plain string equality is case-sensitive.
			/// </summary>
			public static string Standard = "7d6ea7f4-d049-4355-87d7-995e31eb632f";
			public static string Express = "6c2aed04-08ec-4ba8-90fb-1694ad4dd5bc";
			public static string Supervision = "3278a673-79ac-4c73-a54a-66628da96c3d";
		}


		/// <summary>
		/// Inside Oem and its nested classes, a bare name Assembly resolves to the nearest nested
		/// class of that name, so reflection's Assembly type must be written with its full
		/// System.Reflection name there.
		/// </summary>
		internal static class Assembly
		{
			public static string Manufacturer = "Renvolia";
			public static string Product = "Watchdoc";
			public static string Copyright = "Copyright © 2019 - Renvolia SAS";
			public static string Trademark = "Renvolia";
		}


		internal static class Watchdoc
		{
			public static string InternalLicenceCode = "Watchdoc";
			public static string Name = "Watchdoc";
			public static string ShortName = "WD";
			/// <summary>
			/// Holds no file extension; building a file name from it needs one appended.
			/// </summary>
			public static string ExecutableName = "Watchdoc";
			/// <summary>
			/// The escaped backslashes give a single-backslash subkey path with no hive prefix, so
			/// the code that opens it picks the root key.
			/// </summary>
			public static string RegistryKey = "Software\\Renvolia\\Watchdoc\\InstallParameters";

			/// <summary>
			/// Service.Name repeats the outer Name in a separate field, so editing one leaves the
			/// other unchanged.
			/// </summary>
			internal static class Service
			{
				public static string Name = "Watchdoc";
				public static string Description = "Watchdoc Service";
				public static string DisplayName = "Watchdoc";
			}


			internal static class Assembly
			{
				public static string Title = "Watchdoc Service";
				public static string Description = "Watchdoc.exe";
			}


			internal static class Sql
			{
				public static string Instance = "WATCHDOC";
				public static string SaPassword = "<SA_PASSWORD>";
			}

		}


		internal static class WatchdocUpdater
		{
			public static string Name = "WatchdocUpdate";
			public static string ExecutableName = "WatchdocUpdate";

			internal static class Assembly
			{
				public static string Title = "Update Watchdoc to the last version available";
				public static string Description = "Renvolia Watchdoc Updater";
			}

		}


		internal static class Supervision
		{
			/// <summary>
			/// InternalLicenceCode and ShortName hold the same text but are independent fields, so
			/// a change to one does not carry over to the other.
			/// </summary>
			public static string InternalLicenceCode = "WSC";
			public static string Name = "WatchdocTelemetryServer";
			public static string ShortName = "WSC";
			public static string ExecutableName = "WatchdocTelemetryServer";
			public static string RegistryKey = "Software\\Renvolia\\Supervision";

			internal static class Service
			{
				public static string Name = "WatchdocTelemetryServer";
				public static string Description = "Watchdoc Supervision Service";
				public static string DisplayName = "Watchdoc Supervision Console";
			}


			internal static class Assembly
			{
				public static string Title = "Watchdoc Supervision Service";
				public static string Description = "Watchdoc Supervision Console";
			}

		}


		internal static class NotificationServer
		{
			/// <summary>
			/// The outer Name contains spaces while Service.Name below holds a space-free form;
			/// neither is derived from the other.
			/// </summary>
			public static string Name = "Watchdoc Notification Server";
			public static string ExecutableName = "WatchdocNotificationServer";

			internal static class Service
			{
				public static string Name = "WatchdocNotificationServer";
				public static string Description = "Notification Server for Watchdoc";
				public static string DisplayName = "Watchdoc Notification Server";
			}


			internal static class Assembly
			{
				public static string Title = "Notification Server for Watchdoc";
				public static string Description = "Notification Server for Watchdoc";
			}

		}


		/// <summary>
		/// Only an executable name and assembly attributes exist for this tool, with no Name or
		/// Service entry.
		/// </summary>
		internal static class DBChecker
		{
			public static string ExecutableName = "WatchdocDatabaseChecker";

			internal static class Assembly
			{
				public static string Title = "Watchdoc Database Integrity Checker";
				public static string Description = "WatchdocDatabaseChecker";
			}

		}


		internal static class DiagTool
		{
			public static string ExecutableName = "WatchdocDiagTool";

			internal static class Assembly
			{
				public static string Title = "Watchdoc Diag Tool";
				public static string Description = "Diagnostic tool for Watchdoc";
			}

		}


		internal static class GDPRComplier
		{
			public static string Name = "Watchdoc GDPR Complier";
			public static string ExecutableName = "WatchdocGDPRComplier";

			internal static class Assembly
			{
				public static string Title = "Watchdoc GDPR Complier";
				public static string Description = "WatchdocGDPRComplier";
			}

		}


		internal static class IsolatedWorker
		{
			public static string Name = "Watchdoc Isolated Worker";
			public static string ExecutableName = "WatchdocIsolatedWorker";

			internal static class Assembly
			{
				public static string Title = "Watchdoc Isolated Worker";
				public static string Description = "WatchdocIsolatedWorker";
			}

		}


		internal static class SSOAgent
		{
			public static string Name = "Watchdoc SSO Agent";
			public static string ExecutableName = "WatchdocSSOAgent";

			internal static class Assembly
			{
				public static string Title = "Watchdoc SSO Agent";
				public static string Description = "WatchdocSSOAgent";
			}

		}


		internal static class SystemResume
		{
			public static string Name = "Watchdoc System Resume";
			public static string ExecutableName = "WatchdocSystemResume";

			internal static class Assembly
			{
				public static string Title = "Watchdoc System Resume";
				public static string Description = "WatchdocSystemResume";
			}

		}


		internal static class Norrinia
		{
			public static string Name = "Norrinia";
		}


		internal static class wcli
		{
			public static string Name = "Watchdoc Client";
			public static string ExecutableName = "wcli";

			internal static class Assembly
			{
				public static string Title = "Watchdoc Client";
				public static string Description = "WatchdocClient";
			}

		}


		internal static class wcm
		{
			public static string Name = "Watchdoc Certificate Manager";
			public static string ExecutableName = "wcm";

			internal static class Assembly
			{
				public static string Title = "Watchdoc Certificate Manager";
				public static string Description = "WatchdocCertificateManager";
			}

		}


		internal static class wdis
		{
			public static string Name = "Watchdoc Data Integration Service";
			public static string ExecutableName = "wdis";
			/// <summary>
			/// Points at localhost, so it resolves on whichever machine reads it rather than on a
			/// fixed server.
			/// </summary>
			public static string PublishUrl = "http://localhost/wdis";

			internal static class Assembly
			{
				public static string Title = "Watchdoc Data Integration Service";
				public static string Description = "WatchdocDataIntegrationService";
			}

		}


		internal static class QueueCreationTool
		{
			public static string Name = "Queue Creation Tool";
			public static string ExecutableName = "QueueCreationTool";
			public static string PublishUrl = "http://localhost/QueueCreationTool";

			internal static class Assembly
			{
				public static string Title = "Watchdoc Queue Creation Tool";
				public static string Description = "Watchdoc Queue Creation Tool";
			}

		}


		internal static class PrivilegedService
		{
			public static string Name = "Watchdoc Privileged Service";
			public static string ExecutableName = "WatchdocPrivilegedService";

			internal static class Service
			{
				public static string Name = "WatchdocPrivilegedService";
				public static string Description = "Privileged Service for Watchdoc";
				public static string DisplayName = "Watchdoc Privileged Service";
			}


			internal static class Assembly
			{
				public static string Title = "Privileged Service for Watchdoc";
				public static string Description = "Privileged Service for Watchdoc";
			}

		}


		internal static class Misc
		{
			public static string UserAgent = "WATCHDOC";
		}


		internal static class Web
		{
			public static string ProductName = "Watchdoc";

			internal static class Database
			{
				public static string Stats = "watchdocstats";
				public static string Pmv = "watchdocpmv";
			}


			/// <summary>
			/// French and English forms of one label; the caller picks one, and no fallback exists
			/// here.
			/// </summary>
			internal static class PukCode
			{
				public static string FR = "Code PUK";
				public static string EN = "PUK code";
			}

		}


		internal static class Wes
		{


			internal static class Lexmark
			{
				public static string CsfImagePrefix = "TakeAway";
				/// <summary>
				/// Null, so appending it to a file name with string concatenation adds nothing,
				/// whereas a method call on it throws.
				/// </summary>
				public static string FlsFileNameSuffix = null;
			}


			internal static class OpenApi
			{
				/// <summary>
				/// Each app has a display-style name with a hyphen and an identifier without one;
				/// the two forms are separate values.
				/// </summary>
				public static string AuthAppName = "Watchdoc-Auth";
				public static string AuthAppId = "WatchdocAuth";
				public static string PrintAppName = "Watchdoc-Print";
				public static string PrintAppId = "WatchdocPrint";
				public static string ScanAppName = "Watchdoc-Scan";
				public static string ScanAppId = "WatchdocScan";
			}


			internal static class Xerox
			{
				public static string VendorName = "Renvolia";
				public static string PullPrintAppName = "WatchdocPullPrint";
				public static string ScanAppName = "WatchdocScan";
			}


			internal static class Support
			{
				/// <summary>
				/// Support switches are the string "true", not bool, and must be compared as text
				/// or parsed.
				/// </summary>
				public static string KyoceraV2 = "true";
				public static string CanonV2 = "true";
				public static string CanonV3 = "true";
			}


			internal static class OpenPlatform
			{
				/// <summary>
				/// Null here and in the next class, so any reader has to allow for a missing
				/// application name.
				/// </summary>
				public static string AppName = null;
			}


			internal static class Ricoh
			{
				public static string AppName = null;
			}

		}

	}

}
