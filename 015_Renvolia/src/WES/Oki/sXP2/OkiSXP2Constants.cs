// ReSharper disable InconsistentNaming

namespace Renvolia.WES.Oki.sXP2
{
	using System.Collections.Generic;
	using Renvolia.Watchdoc;
	using Profiles = Renvolia.Watchdoc.Profiles;

	/// <summary>Contient les constantes liées au MFP OKI</summary>
	public static class OkiSXP2Constants
	{

		/// <summary>Interface web du MFP sans SSL par défaut</summary>
		public const bool DefaultWebUiUseSsl = false;

		/// <summary>Port par défaut du service WSDL du MFP (port 49629)</summary>
		public const int MfpDefaultServicePort = 49629;
		/// <summary>Port par défaut du service WSDL en SSL du MFP (port 49630)</summary>
		public const int MfpDefaultSslServicePort = 49630;

		/// <summary>Chemin par défaut du service WSDL du MFP</summary>
		public const string MfpDefaultServicePath = "/sXP2/OutputManagement";

		/// <summary>Nom du contrôleur des events sXP2 du MFP</summary>
		public const string EventsCtrlName = "sXP2EvtCtrl";

		/// <summary>Namespace de schema</summary>
		public const string SoapNameSpaceBase = "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement";

		/// <summary>Namespace de schema</summary>
		public const string OkisXP2OMNS = "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement";

		/// <summary>
		/// Maps each of the 14 service tokens to the permission string for the same service, and
		/// the values match those in Permissions. Tokens.Admin has no entry here, and the eight
		/// management permissions from ReadLog down are not reached from this map. Keys are read
		/// from the Tokens fields when the type initializes, so reassigning a token later does not
		/// change the keys. Two equal token values would make the initializer throw on a duplicate
		/// key.
		/// </summary>
		public static Dictionary<string, string> DefaultRoles = new Dictionary<string, string>
		{
			{OkiSXP2Constants.Tokens.Print, ".PCPrint"}, 
			{OkiSXP2Constants.Tokens.PrintColor, ".PCPrint.Color"}, 
			{OkiSXP2Constants.Tokens.PrintColorToMonochrome, ".PCPrint.Color.ToMonochrome"}, 
			{OkiSXP2Constants.Tokens.PcFax, ".PCFax"}, 
			{OkiSXP2Constants.Tokens.Copy, ".ScanToPrint"}, 
			{OkiSXP2Constants.Tokens.CopyColor, ".ScanToPrint.Color"}, 
			{OkiSXP2Constants.Tokens.ScanToFax, ".ScanToFax"}, 
			{OkiSXP2Constants.Tokens.ScanToServer, ".ScanToServer"}, 
			{OkiSXP2Constants.Tokens.ScanToEmail, ".ScanToEmail"}, 
			{OkiSXP2Constants.Tokens.ScanToUsbMemory, ".ScanToUsbMemory"}, 
			{OkiSXP2Constants.Tokens.ScanToFaxServer, ".ScanToFaxServer"}, 
			{OkiSXP2Constants.Tokens.ScanToIFax, ".ScanToIFax"}, 
			{OkiSXP2Constants.Tokens.PrintFromUSBMemory, ".USBMemoryToPrint"}, 
			{OkiSXP2Constants.Tokens.PrintFromUSBMemoryColor, ".USBMemoryToPrint.Color"}
		};

		// Permission bits used by the WES/sxp2 apps.
		public struct Permissions
		{
			/// <summary>
			/// Dotted names nest: PrintColor extends Print and PrintColorToMonochrome extends
			/// PrintColor, and Copy/CopyColor and the USB memory pair follow the same pattern.
			/// </summary>
			public const string Print = ".PCPrint";
			public const string PrintColor = ".PCPrint.Color";
			public const string PrintColorToMonochrome = ".PCPrint.Color.ToMonochrome";
			public const string PcFax = ".PCFax";
			public const string Copy = ".ScanToPrint";
			public const string CopyColor = ".ScanToPrint.Color";
			public const string ScanToFax = ".ScanToFax";
			public const string ScanToServer = ".ScanToServer";
			public const string ScanToEmail = ".ScanToEmail";
			public const string ScanToUsbMemory = ".ScanToUsbMemory";
			public const string ScanToFaxServer = ".ScanToFaxServer";
			public const string ScanToIFax = ".ScanToIFax";
			public const string PrintFromUSBMemory = ".USBMemoryToPrint";
			public const string PrintFromUSBMemoryColor = ".USBMemoryToPrint.Color";
			/// <summary>
			/// This constant and the seven after it have no matching token in Tokens and no entry
			/// in DefaultRoles or WatchdocRights.
			/// </summary>
			public const string ReadLog = ".ReadLog";
			public const string EditJobMacro = ".EditJobMacro";
			/// <summary>
			/// Names and values differ from here on: EditIndexedScan holds .EditIndexedScanList and
			/// the Edit* members hold .Manage* strings, so match on the value, not the member name.
			/// </summary>
			public const string EditIndexedScan = ".EditIndexedScanList";
			public const string DeleteLog = ".DeleteLog";
			public const string EditUser = ".ManageUser";
			public const string EditRole = ".ManageRole";
			public const string EditAccount = ".ManageAccount";
			public const string JobMacro = ".JobMacro";
		}

		// Tokens from specifications
		public static class Tokens
		{
			/// <summary>
			/// These fields are static and writable rather than const, yet both dictionaries copy
			/// their current values as keys at initialization, so later assignments only affect
			/// code that reads the fields directly. Each value here starts with WD except Admin.
			/// </summary>
			public static string Print = "WDPrint";
			public static string PrintColor = "WDPrintColor";
			public static string PrintColorToMonochrome = "WDPrintColorToMonochrome";
			public static string PcFax = "WDPcFax";
			public static string Copy = "WDCopy";
			public static string CopyColor = "WDCopyColor";
			public static string ScanToFax = "WDScanToFax";
			public static string ScanToServer = "WDScanToServer";
			public static string ScanToEmail = "WDScanToEmail";
			public static string ScanToUsbMemory = "WDScanToUsbMemory";
			public static string ScanToFaxServer = "WDScanToFaxServer";
			public static string ScanToIFax = "WDScanToIFax";
			public static string PrintFromUSBMemory = "WDPrintFromUSBMemory";
			public static string PrintFromUSBMemoryColor = "WDPrintFromUSBMemoryColor";
			/// <summary>
			/// Admin uses the dotted permission style and is the only token mapped in
			/// WatchdocRights but absent from DefaultRoles.
			/// </summary>
			public static string Admin = ".AdminRole";
		}

		/// <summary>
		/// Maps each token, Admin included, to the Profiles rights it needs, 15 entries in all.
		/// Color variants add Color to the base right, and ScanToFax, ScanToFaxServer and
		/// ScanToIFax combine Scan with Fax. PrintColorToMonochrome keeps Color even though its
		/// permission name ends in ToMonochrome. The lists are mutable and shared, so a caller that
		/// changes one changes it for every later lookup.
		/// </summary>
		public static Dictionary<string, List<string>> WatchdocRights = new Dictionary<string, List<string>>
		{
			{OkiSXP2Constants.Tokens.Print, new List<string>() {Profiles.Rights.Print}},
			{OkiSXP2Constants.Tokens.PrintColor, new List<string>() {Profiles.Rights.Print, Profiles.Rights.Color}}, 
			{OkiSXP2Constants.Tokens.PrintColorToMonochrome, new List<string>() {Profiles.Rights.Print, Profiles.Rights.Color}},
			{OkiSXP2Constants.Tokens.PcFax, new List<string>() {Profiles.Rights.Fax}},
			{OkiSXP2Constants.Tokens.Copy, new List<string>() {Profiles.Rights.Copy}},
			{OkiSXP2Constants.Tokens.CopyColor, new List<string>() {Profiles.Rights.Copy, Profiles.Rights.Color}}, 
			{OkiSXP2Constants.Tokens.ScanToFax, new List<string>() {Profiles.Rights.Scan, Profiles.Rights.Fax}}, 
			{OkiSXP2Constants.Tokens.ScanToServer, new List<string>() {Profiles.Rights.Scan}}, 
			{OkiSXP2Constants.Tokens.ScanToEmail, new List<string>() {Profiles.Rights.Scan}}, 
			{OkiSXP2Constants.Tokens.ScanToUsbMemory, new List<string>() {Profiles.Rights.Scan}}, 
			{OkiSXP2Constants.Tokens.ScanToFaxServer, new List<string>() {Profiles.Rights.Scan, Profiles.Rights.Fax}}, 
			{OkiSXP2Constants.Tokens.ScanToIFax, new List<string>() {Profiles.Rights.Scan, Profiles.Rights.Fax}}, 
			{OkiSXP2Constants.Tokens.PrintFromUSBMemory, new List<string>(){Profiles.Rights.Print}}, 
			{OkiSXP2Constants.Tokens.PrintFromUSBMemoryColor, new List<string>() {Profiles.Rights.Print, Profiles.Rights.Color}}, 
			{OkiSXP2Constants.Tokens.Admin, new List<string>() {Profiles.Rights.Admin}}
		};
	}
}
