/*
 * Holds the fixed column lists that the export code draws on, all as static members with no
 * methods or mutable fields. Three const strings are comma-separated SQL select lists for
 * failures, jobs and transactions, and some entries carry aliases such as "docQUEUE as 'queue'".
 * The string arrays come in two kinds: raw database column names used when writing document
 * queries, and export header names that each begin with one prefix character ($, #, %, @ or ?).
 * Some queue-related headers put a braced key such as {queue.name} in front of that character.
 */
using System;
using System.Collections.Generic;

namespace Renvolia.Watchdoc.Export
{
	/// <summary>
	/// The SQL lists are const, so C# copies their text into every assembly that uses them, and an
	/// edit here only reaches those assemblies when they are rebuilt. The arrays are static
	/// readonly, which fixes only the reference: their elements can still be written, and every
	/// reader shares the same instances. SQL_EXPORT_LOGENTRY_31 is SQL_EXPORT_LOGENTRY, in the same
	/// order, with docECONOMODE, docCOST and docRCOST removed, which gives 35 names instead of 38.
	/// COL_EXPORT_CODES_HIERARCHICAL is COL_EXPORT_CODES_FLAT with $Path placed before $Code and
	/// $Label and #Depth placed after it.
	/// </summary>
	public static class ColsInfos
	{
		#region Export SQL
		/// <summary>Colonnes pour export de la vue erreurs</summary>
		public const string SQL_EXPORT_FAILURES = "incID, incCODE, incTYPE, incDATE, incERROR, incDESCRIPTION, incQSITE, incQGROUP, incQUEUE as queueId, incQUEUE, incQUEUE, incQUEUE, incDOCUMENTID, incUSER, incTITLE, incSTATION, incDATERESOLVED";
		/// <summary>Colonnes pour export de la vue jobs</summary>
		public const string SQL_EXPORT_JOBS = "docID, docDATEOPERATION, docQUEUE, docQUEUE as 'queue', docQGROUP, docTITLE, docTYPE, docCOLOR, docDOMAIN, docUSER, docFULLNAME, docCODE, docPAGES, docLPAGES, docCPAGES, docSIZE, docMEDIA, docDUPLEX, docSTAPLED, docFOLDED, docECONOMODE, docPAPER, docSTATION, docSTATIONIP, docSTATUS, docPRINTED, docDATESPOOLED, docDATEUNBLOCKED, docJOBID, docUID, docPRINTER, docPRINTER as 'printer', docCOST, docRCOST, docVCOST,docTRANSACTION, docREDIRECTED, docFILTER, docSURFACE, docDENSITY, docTRAY, docFEATURES, docNUMCOPIES";
		/// <summary>Colonnes pour export de la vue transactions</summary>
		public const string SQL_EXPORT_TRANSACTIONS = "trID, trDATE, trDOMAIN, trUSER, trFULLNAME, trCODE, trFROM, trCARDID, trTO, trCOST, trBEFORE, trAFTER, trLINKED, trCANCELED, trIP, trAGENT, trBROKEN, trERROR";
		#endregion

		#region Requetes en index recherche
		/// <summary>Colonnes servant à l'écriture des requetes pour exports documents</summary>
		public static readonly string[] SQL_DOCUMENTS_USERRELATED_COLUMNS = new string[] { "docDOMAIN", "docUSER",
			"docFULLNAME", "docSTATION", "docSTATIONIP", "docTITLE" };
		/// <summary>Colonnes pour export de la vue jobs</summary>
		public static readonly string[] SQL_EXPORT_LOGENTRY = new string[] { "docJOBID", "docKEY", "docTYPE", "docTITLE",
			"docQUEUE", "docQGROUP", "docQSITE", "docPRINTER", "docDOMAIN", "docUSER", "docFULLNAME", "docSTATION", "docSTATIONIP",
			"docCODE", "docDATESPOOLED", "docSIZE", "docPAGES", "docLPAGES", "docCPAGES", "docMEDIA", "docSURFACE", "docSATURATION",
			"docDENSITY", "docDESTINATION", "docDATEOPERATION", "docSTATUS", "docCOLOR", "docPAPER", "docTRAY", "docDUPLEX",
			"docFOLDED", "docSTAPLED", "docECONOMODE", "docFEATURES", "docUID", "docCOST", "docRCOST", "docDATEUNBLOCKED" };
		/// <summary>Colonnes pour export de la vue jobs version 3.1</summary>
		public static readonly string[] SQL_EXPORT_LOGENTRY_31 = new string[] { "docJOBID", "docKEY", "docTYPE", "docTITLE",
			"docQUEUE", "docQGROUP", "docQSITE", "docPRINTER", "docDOMAIN", "docUSER", "docFULLNAME", "docSTATION", "docSTATIONIP",
			"docCODE", "docDATESPOOLED", "docSIZE", "docPAGES", "docLPAGES", "docCPAGES", "docMEDIA", "docSURFACE", "docSATURATION",
			"docDENSITY", "docDESTINATION", "docDATEOPERATION", "docSTATUS", "docCOLOR", "docPAPER", "docTRAY", "docDUPLEX",
			"docFOLDED", "docSTAPLED", "docFEATURES", "docUID", "docDATEUNBLOCKED" };
		#endregion

		#region Export fichier : Code Card, Format, Media, User
		/// <summary>Colonnes pour un export de codecard</summary>
		public static readonly string[] COL_EXPORT_CODES_FLAT = {
			"$Code", "#Sheets", "#LPages", "#Docs", "#SimplexSheets",
			"#DuplexSheets", "#OddPages", "#ColorPages", "#BWPages", "%Price", "%RealCost"
			, "%InitialCost", "#TotalSize" };

		/// <summary>Colonnes pour un export de codecard</summary>
		public static readonly string[] COL_EXPORT_CODES_HIERARCHICAL = {
			"$Path", "$Code", "$Label", "#Depth", "#Sheets", "#LPages", "#Docs", "#SimplexSheets",
			"#DuplexSheets", "#OddPages", "#ColorPages", "#BWPages", "%Price", "%RealCost"
			, "%InitialCost", "#TotalSize" };

		/// <summary>Colonnes pour un export de formats</summary>
		public static readonly string[] COL_EXPORT_FORMATS = {
			"$Type", "#Sheets", "#LPages", "#Docs", "#SimplexSheets",
			"#DuplexSheets", "#OddPages", "#ColorPages", "#BWPages", "#LargePages", "#SmallPages", "%Price", "%RealCost", "%InitialCost", "#TotalSize" };

		/// <summary>Colonnes pour un export de supports</summary>
		public static readonly string[] COL_EXPORT_MEDIAS = {
			"$Media", "#Sheets", "#LPages", "#Docs", "#SimplexSheets",
			"#DuplexSheets", "#OddPages", "#ColorPages", "#BWPages", "#LargePages", "#SmallPages", "%Price", "%RealCost", "%InitialCost", "#TotalSize" };

		/// <summary>Colonnes pour un export de files d'attentes</summary>
		public static readonly string[] COL_EXPORT_QUEUES = {
			"$Queue", "$QueueGroup", "$Server", "{queue.name}$Name", "{queue.location}$Location", "{queue.brand}$Vendor",
			"{queue.colortype}$ColorType", "{queue.kind}$Kind", "{queue.driver}$Driver", "{queue.ip}$IP", "#Sheets", "#LPages", "#Docs", "#SimplexSheets",
			"#DuplexSheets", "#OddPages", "#ColorPages", "#BWPages", "#LargePages", "#SmallPages", "%Price", "%RealCost", "%InitialCost", "#TotalSize" };

		/// <summary>Colonnes pour un export de stations de travail</summary>
		public static readonly string[] COL_EXPORT_STATIONS = {
			"$Station", "#Sheets", "#LPages", "#Docs", "#SimplexSheets",
			"#Duplexsheets", "#OddPages", "#ColorPages", "#BWPages", "#LargePages", "#SmallPages", "%Price", "%RealCost", "%InitialCost", "#TotalSize" };

		/// <summary>Colonnes pour un export de rôles</summary>
		public static readonly string[] COL_EXPORT_ROLES = {
			"#id", "$Filter", "$Role", "$Tag", "#Sheets", "#LPages",
			"#Docs", "#SimplexSheets", "#DuplexSheets", "#OddPages", "#ColorPages", "#BWPages", "%Price", "%RealCost", "%InitialCost", "#TotalSize" };

		/// <summary>Colonnes pour un export d'utilisateurs</summary>
		public static readonly string[] COL_EXPORT_USERS = {
			"$Domain", "$User", "$FullName", "#Sheets", "#LPages", "#Docs", "#SimplexSheets",
			"#DuplexSheets", "#OddPages", "#ColorPages", "#BWPages", "#LargePages", "#SmallPages", "%Price", "%RealCost", "%InitialCost", "#TotalSize" };
		#endregion

		#region Export fichier : Impressions, Erreurs et Transactions
		/// <summary>Colonnes pour un export des impressions</summary>
		public static readonly string[] COL_EXPORT_JOBS = {
			"#Id", "@DateOperation", "$Queue", "{queue.name}$QueueName", "$QueueGroup", "$Title", "$Type", "?IsColor", "$Domain",
			"$User", "$FullName", "$Code", "#Sheets", "#Pages", "#ColorPages", "#Size", "$Media", "?IsDuplex", "?IsStapled", "?IsFolded",
			"?IsEconomode", "$Paper", "$Station", "$StationIp", "$Status", "?IsPrinted", "@DateSpooled", "@DateUnblocked", "#JobId", "$UID",
			"$Printer", "{queue.driver}$Driver", "%Price", "%RealCost", "%InitialCost", "#Transaction", "$Redirected", "$Filter", "#Surface",
			"#Density", "$Tray", "$Features", "#Quantity"
		};
		/// <summary>Colonnes pour un export des erreurs</summary>
		public static readonly string[] COL_EXPORT_FAILURES = {
			"#Id", "#Code", "#Type", "@Date", "$Error", "$Description", "$Server", "$QueueGroup", "$Queue", "{queue.name}$Name", "{queue.brand}$Vendor",
			"{queue.driver}$Driver", "#DocId", "$User", "$Title", "$Station", "@DateResolved"
		};
		/// <summary>Colonnes pour un export des compteurs serveurs</summary>
		public static readonly string[] COL_EXPORT_SERVERCOUNTERS = { "@date", "#level", "$server", "#uptime", "#used_memory", "#free_memory", "#load_average", "#disk_free", "#sql_queries", "#queued_jobs", "#stations", "#doc_spooled", "#pages_spooled", "#doc_printed", "#pages_printed", "#doc_deleted", "#pages_deleted" };
		/// <summary>Colonnes pour un export des compteurs de disponibilité</summary>
		public static readonly string[] COL_EXPORT_AVAILABILITYCOUNTERS = { "$queue", "$qgroup", "$server", "{queue.name}$name", "{queue.location}$location", "{queue.serial}$serial_number", "{queue.brand}$vendor", "{queue.colortype}$colortype", "{queue.kind}$kind", "{queue.driver}$driver", "{queue.ip}$ip", "@date_from", "@date_to", "#sec_total", "#sec_unreachable", "#sec_error", "#sec_offline", "#sec_paused", "#sec_powersave", "#sec_ready", "#sec_warmingup", "#sec_processing", "#pages_first", "#pages_last", "#delta_pages", "#num_days", "#avg_per_days" };
		/// <summary>Colonnes pour un export des compteurs d'états</summary>
		public static readonly string[] COL_EXPORT_STATUSCOUNTERS = { "@date", "#level", "$server", "$queue", "#uptime", "#net_inbound", "#net_outbound", "#storage_free", "#jobs_queued", "#jobs_released", "#jobstotal", "#sheets_total", "#sheets_black", "#sheets_color", "#sheets_duplex", "#sheets_a4", "#sheets_a3", "#sheets_print", "#sheets_copy", "#sheets_scan", "#sheets_fax", "#sheets_black_print", "#sheets_color_print", "#sheets_black_copy", "#sheets_color_copy", "#sheets_session", "#delta_sheets_total", "#delta_sheets_black", "#delta_sheets_color", "#delta_sheets_duplex", "#delta_sheets_a4", "#delta_sheets_a3", "#delta_sheets_print", "#delta_sheets_copy", "#delta_sheets_scan", "#delta_sheets_fax", "#delta_sheets_black_print", "#delta_sheets_color_print", "#delta_sheets_black_copy", "#delta_sheets_color_copy", "#delta_sheets_session", "#status_unreachable", "#status_error", "#status_offline", "#status_paused", "#status_powersave", "#status_ready", "#status_warmingup", "#status_processing" };
		/// <summary>Colonnes pour un export des niveaux de consommables</summary>
		public static readonly string[] COL_EXPORT_SUPPLYCOUNTERS = { "@date", "#level", "$server", "$queue", "#ink_toner_black", "#ink_toner_cyan", "#ink_toner_magenta", "#ink_toner_yellow", "#ink_drum_black", "#ink_drum_cyan", "#ink_drum_magenta", "#ink_drum_yellow", "#ink_fuser", "#ink_transfer", "#ink_waste", "#ink_staples", "#input_tray_1", "#input_tray_2", "#input_tray_3", "#input_tray_4", "#input_tray_manual", "#input_other", "#output_bin_1", "#output_bin_2", "#output_bin_other", "#coverage_avg", "#coverage_black", "#coverage_cyan", "#coverage_magenta", "#coverage_yellow" };
		/// <summary>Colonnes pour un export des états de consommables</summary>
		public static readonly string[] COL_EXPORT_SUPPLIES = { "$queue", "$group", "$server", "{queue.name}$name", "{queue.location}$location", "{queue.serial}$serial_number", "{queue.brand}$vendor", "{queue.colortype}$colortype", "{queue.kind}$kind", "{queue.driver}$driver", "{queue.ip}$ip", "$supply", "#level", "#pages", "@date" };
		/// <summary>Colonnes pour un export des compteurs matériels</summary>
		public static readonly string[] COL_EXPORT_HARDWARECOUNTERS = { "$queue", "$group", "$server", "{queue.name}$name", "{queue.location}$location", "{queue.serial}$serial_number", "{queue.brand}$vendor", "{queue.colortype}$colortype", "{queue.kind}$kind", "{queue.driver}$driver", "{queue.ip}$ip", "@date_first", "@date_last", "#num_days", "#avg_per_days", "#total_first", "#total_last", "#total_delta", "#print_first", "#print_last", "#print_delta", "#copy_first", "#copy_last", "#copy_delta", "#black_first", "#black_last", "#black_delta", "#black_print_first", "#black_print_last", "#black_print_delta", "#black_copy_first", "#black_copy_last", "#black_copy_delta", "#color_first", "#color_last", "#color_delta", "#color_print_first", "#color_print_last", "#color_print_delta", "#color_copy_first", "#color_copy_last", "#color_copy_delta", "#scan_first", "#scan_last", "#scan_delta", "#fax_first", "#fax_last", "#fax_delta", "#duplex_first", "#duplex_last", "#duplex_delta", "#a4_first", "#a4_last", "#a4_delta", "#a3_first", "#a3_last", "#a3_delta", "#impression_large_black_first", "#impression_large_black_last", "#impression_large_black_delta", "#impression_large_color_first", "#impression_large_color_last", "#impression_large_color_delta", "#toner_black_level", "#toner_cyan_level", "#toner_magenta_level", "#toner_yellow_level", "#drum_black_level", "#drum_cyan_level", "#drum_magenta_level", "#drum_yellow_level", "#fuser_level", "#transfer_level", "#waste_level", "#staples_level" };
		/// <summary>Colonnes pour un export des métadonnées sur les files d'impression</summary>
		public static readonly string[] COL_EXPORT_QUEUEMETADATAS = { "@Date", "$Server", "$Group", "$Queue", "$Name", "$Description", "$Vendor", "$Model", "$Location", "$Contact", "$SerialNumber", "$MacAdr", "$IPAdr" };
		/// <summary>Colonnes pour un export des transactions</summary>
		public static readonly string[] COL_EXPORT_TRANSACTIONS = {
			"#Id", "@Date", "$Domain", "$User", "$FullName", "#Code",
			"$From", "$CardId", "$To", "%Amount", "%ValueBefore", "%ValueAfter", "#Linked", "#Canceled", "$Ip", "$Agent", "#Broken", "$Error"
		};
		#endregion

	}
}
