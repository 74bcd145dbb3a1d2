// ReSharper disable ConvertConstructorToMemberInitializers

using Renvolia.Diagnostics;

namespace Renvolia.Watchdoc.Statistics
{
	using System;
	using System.Linq;
	using System.Text;
	using System.Text.RegularExpressions;
	using Renvolia;
	using Renvolia.Authentication;
	using Renvolia.Data;
	using Renvolia.Serialization;
	using Renvolia.Threading.Tasks;
	using Renvolia.Watchdoc.Logging;
	using System.Runtime.CompilerServices;

	/// <summary>
	/// Entry point to export Watchdoc statistics outside of Watchdoc
	/// </summary>
	public partial class StatCollector
	{

		/// <summary>Sioux sink for "data" logging</summary>
		private static readonly SiouxSink Sioux = new SiouxSink("DATA", "StatCollector");

		/// <summary>Appends a new breakdown information in the format breakdown statistics database.</summary>
		/// <param name="token">The authentication token of the spooler submitting the job</param>
		/// <param name="queueId">The queue id</param>
		/// <param name="pmvId">The pmv id</param>
		/// <param name="amount">The number of "things" submitted to watchdoc, depending on the PMV</param>
		/// <param name="pA4M">The number of A4 black and white sheets at user side</param>
		/// <param name="pA4C">The number of A4 color sheets at user side</param>
		/// <param name="pA3M">The number of A3 black and white sheets at user side</param>
		/// <param name="pA3C">The number of A3 color sheets at user side</param>
		/// <param name="date">The datetime of the spooling</param>
		/// <param name="aA4M">The number of A4 black and white sheets at printer side</param>
		/// <param name="aA4C">The number of A4 color sheets at printer side</param>
		/// <param name="aA3M">The number of A3 black and white sheets at printer side</param>
		/// <param name="aA3C">The number of A3 color sheets at printer side</param>
		/// <param name="docId">The document to which the breakdown is associated, or 0 if unknown</param>
		/// <param name="split">True if the job is split among different formats, false otherwise</param>
		/// <param name="isPrinted">True if the job is a complete job, false otherwise</param>
		public void AddFormatBreakdown(Token token, string queueId, DateTime date, string pmvId, double amount, double pA4M, double pA4C, double pA3M, double pA3C, double aA4M, double aA4C, double aA3M, double aA3C, long docId, bool split, bool isPrinted = true)
		{
			// The guard avoids building the message string when profiling is off.
			if (Sioux.IsProfile) Sioux.Profile("StatCollector.AddFormatBreakdown(Job[" + docId + "], " + token + ")");

			// FirstIsSeed marks the first column as the seed. That is why no id value is added
			// below and the new fbID is read back after the insert.
			SqlInsertQuery query = this.SQLProxy.CreateInsertQuery(Tables.FormatBreakdown);
			query.FirstIsSeed = true;
			// The domain is upper-cased and the name lower-cased, so the same account is stored in
			// one form whatever case the token carries. An empty domain is stored as NULL rather
			// than an empty string. token.Name must not be null, because ToLowerInvariant would
			// throw before any SQL runs.
			query.AddValue(string.IsNullOrEmpty(token.Domain) ? null : token.Domain.ToUpperInvariant());
			query.AddValue(token.Name.ToLowerInvariant());
			// An empty full name is stored as NULL, like the domain.
			query.AddValue(string.IsNullOrEmpty(token.FullName) ? null : token.FullName);
			query.AddValue(queueId);
			query.AddValue(date);
			query.AddValue(pmvId);
			query.AddValue(amount);
			// AddValue is positional, so the order of the calls must match the table's column
			// order. Printer-side counts (a*) go in before user-side counts (p*), which is the
			// reverse of the parameter list. Swapping the two groups would store each count in the
			// other's column without any error.
			query.AddValue(aA4M);
			query.AddValue(aA4C);
			query.AddValue(aA3M);
			query.AddValue(aA3C);
			query.AddValue(pA4M);
			query.AddValue(pA4C);
			query.AddValue(pA3M);
			query.AddValue(pA3C);
			// A docId of 0 is stored as given when the document is unknown.
			query.AddValue(docId);
			query.AddValue(split);
			query.AddValue(isPrinted);

			// The query text is logged only when debug logging and IsDebugStats are both on.
			if (Sioux.IsDebug && IsDebugStats) Sioux.Debug("FormatBreakdown Start: " + query);

			try
			{
				// A null identity counts as a failure even without a SQL error. The exception
				// thrown for it is caught just below, then logged with the query and rethrown like
				// any SQL error.
				object id = ExecuteNonQueryThenScalar(query, query.Proxy.GetLastIdentityQuery(Tables.FormatBreakdown, "fbID"));
				if (id == null) throw new Exception("Breakdown creation failed without SQL error!");
			}
			catch (Exception ex)
			{
				Sioux.Error(string.Format("Error while starting a new format breakdown : {0}\r\n> Query = {1}", SqlHelper.GetErrorMessage(ex, SQLProxy), query));
				// A bare throw keeps the original stack trace for the caller.
				throw;
			}
		}

		/// <summary>
		/// The session start time.
		/// </summary>
		static DateTime m_SessionStart = DateTime.UtcNow;

		/// <summary>
		/// Action to log at the beginning of the collector.
		/// </summary>
		public static Action<StringBuilder> OnLogStart = sb => sb.AppendLine("-- ###### NEW SESSION START " + m_SessionStart.ToDateTimeString() + " ######");

		/// <summary>
		/// Action to log at the replaying of the statistic database.
		/// </summary>
		public static Action<StringBuilder> OnLogResume = sb => sb.AppendLine("-- ###### CONTINUING SESSION THAT STARTED AT " + m_SessionStart.ToDateTimeString() + " ######");

		/// <summary>
		/// Maps a report view code to a precision level, a span (EndRef), an offset (StartRef) and
		/// a window mode. Fixed keys are tried first, then the pattern below, and anything else
		/// throws ArgumentException. A null view passes the switch, and Regex.Match then throws
		/// ArgumentNullException.
		/// </summary>
		internal static (PrecisionLevel, TimeSpan EndRef, TimeSpan StartRef, bool Exclusive) fbs(string view)
		{
			// if the view is "hour", "oneday", "7days"... we map it to a PrecisionLevel
			switch (view)
			{
				case	"hour"	   	 : return (PrecisionLevel.Store  , TimeSpan.FromHours   (1)   , TimeSpan.Zero               , false);
				case    "2h"         : return (PrecisionLevel.Store  , TimeSpan.FromHours   (2)   , TimeSpan.Zero               , false);
				case    "4h"         : return (PrecisionLevel.Store  , TimeSpan.FromHours   (4)   , TimeSpan.Zero               , false);
				case    "8h"         : return (PrecisionLevel.Store  , TimeSpan.FromHours   (8)   , TimeSpan.Zero               , false);
				case    "12h"        : return (PrecisionLevel.Store  , TimeSpan.FromHours   (12)  , TimeSpan.Zero               , false);
				case    "24h"        : return (PrecisionLevel.Store  , TimeSpan.FromHours   (24)  , TimeSpan.Zero               , false);
				
				// Some keys share a precision and a span and differ only in the window flag. The
				// pairs are "oneday"/"day", "twodays"/"48h", "sevendays"/"168h", "week"/"7d" and
				// "month"/"31d".
				case "oneday"     	 : return (PrecisionLevel.Store  , TimeSpan.FromHours   (24)  , TimeSpan.Zero               , true);
				case "day"        	 : return (PrecisionLevel.Store  , TimeSpan.FromHours   (24)  , TimeSpan.Zero               , false);
				// "dayx" equals the pattern "s24hx1h": 24 hours less a 1-hour offset. In the same
				// way, "168hx" equals "s7dx1d" and "7dx" equals "c7dx1d".
				case "dayx"       	 : return (PrecisionLevel.Store  , TimeSpan.FromHours   (23)  , TimeSpan.FromHours(1)       , false);

				case    "48h"        : return (PrecisionLevel.Store  , TimeSpan.FromDays    (2)   , TimeSpan.Zero               , false);
				case	"twodays"    : return (PrecisionLevel.Store  , TimeSpan.FromDays    (2)   , TimeSpan.Zero               , true);
				case    "threedays"  : return (PrecisionLevel.Store  , TimeSpan.FromDays    (3)   , TimeSpan.Zero               , true);
				case    "72h"        : return (PrecisionLevel.Store  , TimeSpan.FromDays    (3)   , TimeSpan.Zero               , false);

				case	"sevendays"	 : return (PrecisionLevel.Store  , TimeSpan.FromDays    (7)   , TimeSpan.Zero               , true);
				case    "168h"       : return (PrecisionLevel.Store  , TimeSpan.FromDays    (7)   , TimeSpan.Zero               , false);
				case	"168hx"		 : return (PrecisionLevel.Store  , TimeSpan.FromDays    (6)   , TimeSpan.FromDays(1)        , false);
				case	"7d"		 : return (PrecisionLevel.Crunch , TimeSpan.FromDays    (7)   , TimeSpan.Zero               , false);
				case	"7dx"		 : return (PrecisionLevel.Crunch , TimeSpan.FromDays    (6)   , TimeSpan.FromDays(1)        , false);
				case	"week"		 : return (PrecisionLevel.Crunch , TimeSpan.FromDays    (7)   , TimeSpan.Zero               , true);

				case   "31d"		 : return (PrecisionLevel.Crunch , TimeSpan.FromDays    (31)  , TimeSpan.Zero               , false);
				case   "31dx"		 : return (PrecisionLevel.Crunch , TimeSpan.FromDays    (30)  , TimeSpan.FromDays(1)        , false);
				case   "month"		 : return (PrecisionLevel.Crunch , TimeSpan.FromDays    (31)  , TimeSpan.Zero               , true);
				// A quarter is fixed at 92 days. The pattern unit "m" counts 31 days, so "c3m"
				// gives 93 days and is not the same as "quarter".
				case   "quarter"	 : return (PrecisionLevel.Crunch , TimeSpan.FromDays    (92)  , TimeSpan.Zero               , true);
				case   "year"		 : return (PrecisionLevel.Archive, TimeSpan.FromDays    (365) , TimeSpan.Zero               , true);
				  
				// Codes not found here fall through to the pattern parser instead of failing.
				default              : break;	// not a constant interval
			}

			// This grammar covers codes that are not fixed keys. It takes a precision letter (s, c
			// or a), a count and a unit, an optional "x" count and unit for the offset, and an
			// optional window letter (l or s). The units are s seconds, n minutes, h hours, d
			// days, w 7 days, m 31 days and y 365 days. Matching is anchored and case-sensitive,
			// so "S1H" and "s1h " are both rejected.
			Regex rePres = new Regex(@"^([sca])(\d+)([snhdwmy])(x(\d+)([snhdwmy]))?([ls])?$");
			Match match = rePres.Match(view);

			if (!match.Success) throw new ArgumentException("Unsupported view mode '" + view + "'", nameof(view));
			PrecisionLevel tInterval;

			switch (match.Groups[1].Value)
			{
				case "s": tInterval = PrecisionLevel.Store; break;
				case "c": tInterval = PrecisionLevel.Crunch; break;
				case "a": tInterval = PrecisionLevel.Archive; break;
				// This branch cannot be reached while the regex keeps the [sca] class. A new
				// precision letter needs both a case here and a change to that class.
				default: throw new ArgumentException("Unexpected precision literal", nameof(view));
			}

			// The pattern allows any number of digits. A count beyond int range makes int.Parse
			// throw OverflowException rather than ArgumentException, and very large counts can
			// also overflow the TimeSpan factory methods.
			int units = int.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
			
			TimeSpan interval;
			switch (match.Groups[3].Value)
			{
				case "s": interval = TimeSpan.FromSeconds(units); break;
				case "n": interval = TimeSpan.FromMinutes(units); break;
				case "h": interval = TimeSpan.FromHours(units); break;
				case "d": interval = TimeSpan.FromDays(units); break;
				case "w": interval = TimeSpan.FromDays(7 * units); break;
				case "m": interval = TimeSpan.FromDays(31 * units); break;
				case "y": interval = TimeSpan.FromDays(365 * units); break;
				default: throw new ArgumentException("Invalid time internal unit literal", nameof(view));
			}

			// A zero count such as "s0h" is rejected here. The default branch of the unit switch
			// cannot be reached, because the regex admits only the listed unit letters.
			if (interval <= TimeSpan.Zero) throw new ArgumentException("Time interval must be greater than zero", nameof(view));

			TimeSpan ofs=TimeSpan.Zero;
			bool exclusive = false;

			// Group 4 is the whole "x" part, and groups 5 and 6 hold its count and unit. The count
			// variable is reused for the offset.
			if (match.Groups[4].Success)
			{
				units = int.Parse(match.Groups[5].Value, System.Globalization.CultureInfo.InvariantCulture);
				switch (match.Groups[6].Value)
				{
					case "s": ofs = TimeSpan.FromSeconds(units); break;
					case "n": ofs = TimeSpan.FromMinutes(units); break;
					case "h": ofs = TimeSpan.FromHours(units); break;
					case "d": ofs = TimeSpan.FromDays(units); break;
					case "w": ofs = TimeSpan.FromDays(7 * units); break;
					case "m": ofs = TimeSpan.FromDays(31 * units); break;
					case "y": ofs = TimeSpan.FromDays(365 * units); break;
					default: throw new ArgumentException("Invalid time offset unit literal", nameof(view));
				}

				if (ofs <= TimeSpan.Zero) throw new ArgumentException("Time offset must be greater than zero", nameof(view));
				// Equality is rejected as well, so the offset is always strictly shorter than the
				// interval and the span left after subtraction stays positive.
				if (ofs >= interval) throw new ArgumentException("Time offset must not be greater than time interval", nameof(view));
				// The returned span is the interval minus the offset. For example, "c31dx1dl"
				// gives Crunch, 31 - 1 = 30 days, a StartRef of 1 day and Exclusive true. That
				// matches the fixed key "31dx" except for the window mode.
				interval = interval.Subtract(ofs);
			}

			if (match.Groups[7].Success)
			{
				switch (match.Groups[7].Value)
				{
					case "l": exclusive =   true; break;
					// Without a window letter, exclusive stays false, which is the same as giving
					// "s".
					case "s": exclusive =  false; break;
					default: throw new ArgumentException("Invalid window mode literal", nameof(view));
				}
			}

			return (tInterval, interval, ofs, exclusive);
		}

		#region Public Fields & Constants

		/// <summary>
		/// Required fields for database transaction.
		/// These fields are always retrieved from the database.
		/// </summary>
		public static class RequiredFields
		{
			/// <summary>
			/// Required fields for database transaction.
			/// </summary>
			internal static readonly string[] Transactions =
			{
				"trID",
				"trDOMAIN",
				"trUSER",
				"trFROM",
				"trCARDID",
				"trCOST",
				"trBEFORE",
				"trAFTER",
				"trTO",
				"trDATE",
				"trCODE",
				"trIP",
				"trAGENT",
				"trCANCELED",
				"trBROKEN",
				"trERROR",
				"trLINKED",
				"trFULLNAME",
				"trMOVED",
				"trSOURCEID"
			};

			/// <summary>
			/// Required fields for documents.
			/// </summary>
			internal static readonly string[] Documents =
			{
				"docID",
				"docQUEUE",
				"docJOBID",
				"docKEY",
				"docTITLE",
				"docDOMAIN",
				"docUSER",
				"docSTATION",
				"docSTATIONIP",
				"docCODE",
				"docDATESPOOLED",
				"docPAGES",
				"docDENSITY",
				"docSATURATION",
				"docMEDIA",
				"docSURFACE",
				"docSIZE",
				"docDATEOPERATION",
				"docPRINTER",
				"docSTATUS",
				"docPRINTED",
				"docTRANSACTION",
				"docCOLOR",
				"docTYPE",
				"docCACHEYEAR",
				"docCACHEMONTH",
				"docCACHEDAY",
				"docCACHEHOUR",
				"docCOST",
				"docFULLNAME",
				"docQGROUP",
				"docQSITE",
				"docOS",
				"docUID",
				"docDESTINATION",
				"docCPAGES",
				"docLPAGES",
				"docVCOST",
				"docDUPLEX",
				"docSTAPLED",
				"docFOLDED",
				"docPAPER",
				"docTRAY",
				"docFEATURES",
				"docREDIRECTED",
				"docDATEUNBLOCKED",
				"docRCOST",
				"docFILTER",
				"docECONOMODE",
				"docMOVED",
				"docPPAGES",
				"docQSTATUS",
				"docQLOAD",
				"docSOURCEID",
				"docNUMCOPIES",
				"docSPLFMT",
				"docSPLRPAGES",
				"docSPLRCOPIES",
				"docSPLRNUP",
				"docINCOLOR",
				"docINSHEETS",
				"docINLPAGES",
				"docINCPAGES",
				"docINDUPLEX",
				"docINNUMCOPIES",
				"docCUTCPAGES",
				"docTIMESPOOLING",
				"docTIMEWAITPARSING",
				"docTIMEPARSING",
				"docTIMEAUTHUSER",
				"docTIMEWAITUSER",
				"docTIMEWAITQUEUE",
				"docTIMEPRINTING",
				"docCOMPLETED",
				"docMODIFIED",
				"docPHYSICALIN",
				"docPHYSICALOUT",
				"docSAVING",
				"docTRANSFOPROFILE",
				"docSPLRJOBID",
				"docSPLRUSERID",
				"docSPLRSRVID",
				"docSPLRSRVTYPE",
				"docSPLRSRVVER",
				"docSPLRDATE",
				"docSPLRRETRIES",
				"docACTORTYPE",
				"docACTORVER",
				"docACTORORIGIN",
				"docACTORUSERID",
				"docACTORTARGETTYPE",
				"docACTORTARGETINTO",
				"docSOURCETYPE",
				"docLOCATIONID",
				"docLARGE",
				"docEXTRA1",
				"docEXTRA2",
				"docEXTRA3"
			};

			/// <summary>
			/// Required fields for incidents.
			/// </summary>
			internal static readonly string[] Incidents =
			{
				"incID",
				"incCODE",
				"incDOCUMENTID",
				"incDATE",
				"incQUEUE",
				"incERROR",
				"incDESCRIPTION",
				"incREFUND",
				"incDELETED",
				"incTYPE",
				"incUSER",
				"incTITLE",
				"incSTATION",
				"incCACHEYEAR",
				"incCACHEMONTH",
				"incCACHEDAY",
				"incCACHEHOUR",
				"incCACHEDAYOFWEEK",
				"incCACHEMINUTE",
				"incQGROUP",
				"incQSITE",
				"incDATERESOLVED",
				"incMOVED",
				"incSOURCEID"
			};

			/// <summary>
			/// Required fields for roles.
			/// </summary>
			internal static readonly string[] Roles =
			{
				"roleID",
				"roleFILTER",
				"roleNAME",
				"roleDESC"
			};

			/// <summary>
			/// Required fields for members.
			/// </summary>
			internal static readonly string[] Members =
			{
				"mbrDOC",
				"mbrROLE"
			};

			/// <summary>
			/// Required fields for the server counters table.
			/// </summary>
			internal static readonly string[] ServerCounters =
			{
				"cntDATE",
				"cntTIMESLOT",
				"cntLEVEL",
				"cntSERVER",
				"cntSRVMEMORY",
				"cntSRVUPTIME",
				"dltSRVSQLQUERIES",
				"dltSRVDOCSSPOOLED",
				"dltSRVPAGESSPOOLED",
				"dltSRVDOCSPRINTED",
				"dltSRVPAGESPRINTED",
				"dltSRVDOCSDELETED",
				"dltSRVPAGESDELETED",
				"cntSRVSTATIONS",
				"cntSRVSPOOLDISKFREE",
				"cntSRVFREEMEMORY",
				"cntSRVLOADAVERAGE",
				"cntSRVQUEUEDJOBS",
				"cntMOVED",
				"cntSRVWDVERSION",
				"cntSRVNUMQUEUES",
				"cntSRVNUMFIR",
				"cntSRVNUMFIL",
				"cntSRVNUMWES",
				"cntSRVWDLOADAVERAGE",
				"cntSRVSPLLOADAVERAGE",
				"cntSRVSQLLOADAVERAGE",
				"cntSRVLDAPLOADAVERAGE",
				"cntPRINTAPICALLS",
				"cntPRINTAPISIZEIN",
				"cntPRINTAPISIZEOUT",
				"cntPRINTAPIDISTINCTUSERS",
				"cntPRINTAPIDISTINCTDEVICES",
				"cntPRINTAPICLIENTSOUTDATED",
				"cntWESAUTH",
				"cntEXTRA1",
				"cntEXTRA2",
				"cntEXTRA3"
			};


			/// <summary>
			/// Required fields for the queues counters table.
			/// </summary>
			internal static readonly string[] QueuesCounters =
			{
				"cntDATE",
				"cntTIMESLOT",
				"cntLEVEL",
				"cntSERVER",
				"cntQUEUE",
				"cntQGROUP",
				"cntSNMP",
				"cntUPTIME",
				"cntNETWORKINBOUND",
				"cntNETWORKOUTBOUND",
				"cntPINGTIME",
				"cntPACKETLOSS",
				"cntSTORAGEFREE",
				"cntJOBSQUEUED",
				"cntPAGESQUEUED",
				"cntSHEETSTOTAL",
				"cntSHEETSBLACK",
				"cntSHEETSCOLOR",
				"cntSHEETSDUPLEX",
				"cntSHEETSA4",
				"cntSHEETSA3",
				"cntSHEETSPRINT",
				"cntSHEETSCOPY",
				"cntSHEETSSCAN",
				"cntSHEETSFAX",
				"cntSHEETSBLACKPRINT",
				"cntSHEETSCOLORPRINT",
				"cntSHEETSBLACKCOPY",
				"cntSHEETSCOLORCOPY",
				"cntSHEETSSESSION",
				"dltSTATUSUNREACHABLE",
				"dltSTATUSERROR",
				"dltSTATUSOFFLINE",
				"dltSTATUSPAUSED",
				"dltSTATUSPOWERSAVE",
				"dltSTATUSREADY",
				"dltSTATUSWARMINGUP",
				"dltSTATUSPROCESSING",
				"cntINKTONERBLACK",
				"cntINKTONERCYAN",
				"cntINKTONERMAGENTA",
				"cntINKTONERYELLOW",
				"cntINKDRUMBLACK",
				"cntINKDRUMCYAN",
				"cntINKDRUMMAGENTA",
				"cntINKDRUMYELLOW",
				"cntINKFUSER",
				"cntINKTRANSFER",
				"cntINKWASTE",
				"cntINKSTAPLES",
				"cntINPUTTRAY1",
				"cntINPUTTRAY2",
				"cntINPUTTRAY3",
				"cntINPUTTRAY4",
				"cntINPUTMANUAL",
				"cntINPUTOTHER",
				"cntOUTPUTBIN1",
				"cntOUTPUTBIN2",
				"cntOUTPUTOTHER",
				"cntCOVERAGEAVG",
				"cntCOVERAGEBLACK",
				"cntCOVERAGECYAN",
				"cntCOVERAGEMANGETA",
				"cntCOVERAGEYELLOW",
				"cntMOVED",
				"cntIPADDRESS",
				"cntSHEETSCOLORLOW",
				"cntSHEETSCOLORMEDIUM",
				"cntSHEETSCOLORHIGH",
				"cntSHEETSEXTRA1",
				"cntSHEETSEXTRA2",
				"cntSERIAL",
				"cntMACADDRESS",
				"cntSHEETSSMALLTOTAL",
				"cntSHEETSSMALLTOTALBLACK",
				"cntSHEETSSMALLTOTALCOLOR",
				"cntSHEETSSMALLIMPRESSIONBLACK",
				"cntSHEETSSMALLIMPRESSIONCOLOR",
				"cntSHEETSSMALLCOPYBLACK",
				"cntSHEETSSMALLCOPYCOLOR",
				"cntSHEETSSMALLFAXINBLACK",
				"cntSHEETSSMALLFAXINCOLOR",
				"cntSHEETSLARGETOTAL",
				"cntSHEETSLARGETOTALBLACK",
				"cntSHEETSLARGETOTALCOLOR",
				"cntSHEETSLARGEIMPRESSIONBLACK",
				"cntSHEETSLARGEIMPRESSIONCOLOR",
				"cntSHEETSLARGECOPYBLACK",
				"cntSHEETSLARGECOPYCOLOR",
				"cntSHEETSLARGEFAXINBLACK",
				"cntSHEETSLARGEFAXINCOLOR"
			};

			/// <summary>
			/// Required fields for the billing codes table.
			/// </summary>
			internal static readonly string[] BillingCodes =
			{
				"bcVALUE",
				"bcLABEL",
				"bcDELETED",
				"bcHASANYPARENTDELETED",
				"bcSELECTABLE",
				"bcLEFT",
				"bcRIGHT",
				"bcDEPTH",
				"bcRESERVED1",
				"bcRESERVED2",
				"bcRESERVED3",
				"bcRESERVED4",
				"bcRESERVED5",
				"bcLOGINCREATION",
				"bcDATECREATION",
				"bcLOGINLASTUPDATE",
				"bcDATELASTUPDATE",
				"bcMOVED"
			};

			/// <summary>
			/// Required fields for the billing codes exceptions table.
			/// </summary>
			internal static readonly string[] BillingCodesExceptions =
			{
				"bceOBJECTNAME",
				"bceBILLINGCODE",
				"bceOBJECTTYPE",
				"bceALLOWED"
			};

			/// <summary>
			/// Required fields for the documents events table.
			/// </summary>
			internal static readonly string[] DocumentEvents =
			{
				"docID",
				"evtTYPE",
				"docevtTIMESTAMP",
				"docevtFILTER",
				"docevtSAVINGS",
				"docevtMOVED",
				"docevtOBJECTID",
				"docevtORIGIN",
				"docevtFIELD",
				"docevtVALUE",
				"docevtPREVIOUS",
				"docevtFLAG",
				"docevtAMOUNT",
				"docevtTEXT",
				"docevtEXTRA"
			};

			/// <summary>
			/// Required fields for the cards table.
			/// </summary>
			internal static readonly string[] Cards =
			{
				"crdID",
				"crdDOMAIN",
				"crdCARDID",
				"crdUSER",
				"crdCREATED",
				"crdUPDATED",
				"crdEXPIRATION",
				"crdLOCKED",
				"crdLOST",
				"crdPASSWORD",
				"crdBILLINGCODE",
				"crdLASTSEEN",
				"crdLASTQUEUE",
				"crdLOGINCOUNT",
				"crdRETRIES",
				"crdFULLNAME",
				"crdLABEL",
				"crdSELFREG",
				"crdEXTRA1",
				"crdEXTRA2"
			};

			
			/// <summary>
			/// Required fields for the user jobs table.
			/// </summary>
			internal static readonly string[] UserJobs =
			{
				"ujUSER",
				"ujSERVER",
				"ujQUEUE",
				"ujJOB"
			};

			/// <summary>
			/// Required fields for the device settings table.
			/// </summary>
			internal static readonly string[] DeviceSettings =
			{
				"devID",
				"devETAG",
				"devSERVER",
				"devVERSION",
				"devMODIFIED",
				"devFORMAT",
				"devCONFIG"
			};

			/// <summary>Required fields for the metadata table</summary>
			internal static readonly string[] Metadata =
			{
				"metaID",
				"metaVALUE"
			};

			/// <summary>Required fields for the locations table</summary>
			internal static readonly string[] Locations =
			{
				"locID",
				"locPARENTID",
				"locTYPE",
				"locSUBTYPE",
				"locNAME",
				"locLABEL",
				"locDESCRIPTION",
				"locVERSION",
				"locLASTMODIFIED",
				"locDEPTH",
				"locDEVICES",
				"locDEVICESNODE",
				"locSERVERS",
				"locSERVERSNODE",
				"locSELECTABLE",
				"locPHYSICAL",
				"locZONEID",
				"locCOUNTRYCODE",
				"locCOUNTRYID",
				"locCITYID",
				"locSITEID"
			};
		}

		/// <summary>
		/// Provides access to the tables names in the datasource.
		/// </summary>
		public static class Tables
		{
			/// <summary>
			/// Gets the metadata table name. GetTablesForVersion lists this table only from
			/// Version54 on.
			/// </summary>
			public static string Metadata
			{
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get => TABLE_METADATA;
			}

			/// <summary>
			/// Get the documents table name.
			/// </summary>
			public static string Documents
			{
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get => TABLE_DOCUMENTS;
			}

			/// <summary>
			/// Get the members table name.
			/// </summary>
			public static string Members
			{
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get => TABLE_MEMBERS;
			}

			/// <summary>
			/// Get the roles table name.
			/// </summary>
			public static string Roles
			{
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get => TABLE_ROLES;
			}

			/// <summary>
			/// Get the transactions table name.
			/// </summary>
			public static string Transactions
			{
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get => TABLE_TRANSACTIONS;
			}

			/// <summary>
			/// Get the incidents table name.
			/// </summary>
			public static string Incidents
			{
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get => TABLE_INCIDENTS;
			}

			/// <summary>
			/// Get the queues counters table name.
			/// </summary>
			public static string QueuesCounters
			{
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get => TABLE_QUEUESCOUNTERS;
			}

			/// <summary>
			/// Get the servers counters table name.
			/// </summary>
			public static string ServerCounters
			{
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get => TABLE_SERVERCOUNTERS;
			}

			/// <summary>
			/// Get the filters (queues) table name.
			/// </summary>
			public static string Filters
			{
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get => TABLE_FILTERS;
			}

			/// <summary>
			/// Get the servers table name.
			/// </summary>
			public static string Servers
			{
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get => TABLE_SERVERS;
			}

			/// <summary>
			/// Get the queues table name.
			/// </summary>
			public static string Queues
			{
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get => TABLE_QUEUES;
			}

			/// <summary>
			/// Get the breakdowns table name.
			/// </summary>
			public static string FormatBreakdown
			{
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get => TABLE_FORMATBREAKDOWN;
			}

			/// <summary>
			/// Get the billing codes table name.
			/// </summary>
			public static string BillingCodes
			{
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get => TABLE_BILLINGCODES;
			}

			/// <summary>
			/// Get the billing codes exceptions table name.
			/// </summary>
			public static string BillingCodesExceptions
			{
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get => TABLE_BILLINGCODESEXCEPTIONS;
			}

			/// <summary>
			/// Get the documents events table name.
			/// </summary>
			public static string DocumentsEvents
			{
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get => TABLE_DOCUMENTSEVENTS;
			}

			/// <summary>
			/// Get the user jobs table name.
			/// </summary>
			public static string UserJobs
			{
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get => TABLE_USERJOBS;
			}

			/// <summary>
			/// Get the device settings table name.
			/// </summary>
			public static string DeviceSettings
			{
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get => TABLE_DEVICESETTINGS;
			}

			/// <summary>
			/// Get the locations table name.
			/// </summary> 
			public static string Locations
			{
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get => TABLE_LOCATIONS;
			}

			/// <summary>
			/// Returns a new array on every call, so a caller may change it without affecting other
			/// callers. Each schema version extends the one before it: 51 adds billing codes, their
			/// exceptions and document events; 52 adds user jobs and device settings; 54 puts
			/// Metadata first; 60 appends Locations. Transactions, Filters, Servers, Queues and
			/// FormatBreakdown appear in no list.
			/// </summary>
			public static string[] GetTablesForVersion(StatDbVersion version)
			{
				// not every table is defined for any schema version

				switch (version)
				{
					// Versions 41, 42 and 45 hold the same six tables.
					case StatDbVersion.Version41:
					case StatDbVersion.Version42:
					{
						return new[] {Documents, Members, Roles, Incidents, QueuesCounters, ServerCounters};
					}
					case StatDbVersion.Version45:
					{
						return new[] {Documents, Members, Roles, Incidents, QueuesCounters, ServerCounters};
					}
					case StatDbVersion.Version51:
					{
						return new[] {Documents, Members, Roles, Incidents, QueuesCounters, ServerCounters, BillingCodes, BillingCodesExceptions, DocumentsEvents};
					}
					case StatDbVersion.Version52:
					{
						return new[] {Documents, Members, Roles, Incidents, QueuesCounters, ServerCounters, BillingCodes, BillingCodesExceptions, DocumentsEvents, UserJobs, DeviceSettings};
					}
					case StatDbVersion.Version54:
                    {
                        return new[] { Metadata, Documents, Members, Roles, Incidents, QueuesCounters, ServerCounters, BillingCodes, BillingCodesExceptions, DocumentsEvents, UserJobs, DeviceSettings };
                    }
                    case StatDbVersion.Version60:
					{
						return new[] { Metadata, Documents, Members, Roles, Incidents, QueuesCounters, ServerCounters, BillingCodes, BillingCodesExceptions, DocumentsEvents, UserJobs, DeviceSettings, Locations };
					}
				// Any version without a case ends here, including enum values added later, so a
				// new StatDbVersion needs its own case.
				default:
					throw new ArgumentOutOfRangeException(nameof(version), $"Unknown Database version {version}");
				}
			}
		}

		/// <summary>
		/// Watchdoc statistics database resources check information.
		/// </summary>
		public sealed partial class StatsCheckDbStatus
		{
			/// <summary>
			/// There is one check status per table. Which of them apply depends on Version, as
			/// listed by GetTablesForVersion.
			/// </summary>
			public SqlDatabaseInfo DatabaseInfo;
			public StatDbVersion Version;
			public CheckTableStatus Metadata;
			public CheckTableStatus Documents;
			public CheckTableStatus Members;
			public CheckTableStatus Roles;
			public CheckTableStatus Incidents;
			public CheckTableStatus Transactions;
			public CheckTableStatus ServerCounters;
			public CheckTableStatus QueuesCounters;
			public CheckTableStatus BillingCodes;
			public CheckTableStatus BillingCodesExceptions;
			public CheckTableStatus DocumentsEvents;
			public CheckTableStatus UserJobs;
			public CheckTableStatus DeviceSettings;
			public CheckTableStatus Locations;
		}

		#endregion


	}
}
