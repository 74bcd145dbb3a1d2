/*
 * Holds the statistics column names as compile-time string constants, each value spelled exactly
 * like its own identifier, reached as StatCollector.Fields members. Being const, the values are
 * copied into every assembly that uses them, so changing one requires rebuilding those assemblies.
 * Renaming a column means changing both the identifier and its string together, or the two stop
 * matching.
 */
namespace Renvolia.Watchdoc.Statistics
{
	public partial class StatCollector
	{
		/// <summary>Names of the columns of the statistics tables, as the queries name them</summary>
		public static class Fields
		{
			/// <summary>
			/// The doc-prefixed columns come first, 64 of them, in ordinal alphabetical order of
			/// their names. Inserting new ones in that order keeps repeats easy to spot, since the
			/// compiler rejects a repeated identifier but not a repeated string value.
			/// </summary>
			public const string docCACHEDAY = "docCACHEDAY";
			public const string docCACHEHOUR = "docCACHEHOUR";
			public const string docCACHEMONTH = "docCACHEMONTH";
			public const string docCACHEYEAR = "docCACHEYEAR";
			public const string docCODE = "docCODE";
			public const string docCOLOR = "docCOLOR";
			public const string docCOMPLETED = "docCOMPLETED";
			public const string docCOST = "docCOST";
			public const string docCPAGES = "docCPAGES";
			public const string docDATEOPERATION = "docDATEOPERATION";
			public const string docDATEUNBLOCKED = "docDATEUNBLOCKED";
			public const string docDENSITY = "docDENSITY";
			public const string docDOMAIN = "docDOMAIN";
			public const string docDUPLEX = "docDUPLEX";
			public const string docECONOMODE = "docECONOMODE";
			public const string docFILTER = "docFILTER";
			public const string docFOLDED = "docFOLDED";
			public const string docFULLNAME = "docFULLNAME";
			public const string docID = "docID";
			public const string docINCPAGES = "docINCPAGES";
			public const string docINDUPLEX = "docINDUPLEX";
			public const string docINLPAGES = "docINLPAGES";
			public const string docINNUMCOPIES = "docINNUMCOPIES";
			public const string docINSHEETS = "docINSHEETS";
			public const string docLARGE = "docLARGE";
			public const string docLPAGES = "docLPAGES";
			public const string docMEDIA = "docMEDIA";
			public const string docMODIFIED = "docMODIFIED";
			public const string docMOVED = "docMOVED";
			public const string docNUMCOPIES = "docNUMCOPIES";
			public const string docPAGES = "docPAGES";
			public const string docPAPER = "docPAPER";
			public const string docPPAGES = "docPPAGES";
			public const string docPRINTED = "docPRINTED";
			public const string docQGROUP = "docQGROUP";
			public const string docQLOAD = "docQLOAD";
			public const string docQSITE = "docQSITE";
			public const string docQSTATUS = "docQSTATUS";
			public const string docQUEUE = "docQUEUE";
			public const string docRCOST = "docRCOST";
			public const string docREDIRECTED = "docREDIRECTED";
			public const string docSPLFMT = "docSPLFMT";
			public const string docSPLRCOPIES = "docSPLRCOPIES";
			public const string docSPLRNUP = "docSPLRNUP";
			public const string docSPLRPAGES = "docSPLRPAGES";
			public const string docSTAPLED = "docSTAPLED";
			public const string docSTATION = "docSTATION";
			public const string docSTATIONIP = "docSTATIONIP";
			public const string docSTATUS = "docSTATUS";
			public const string docSURFACE = "docSURFACE";
			/// <summary>
			/// The seven docTIME columns sit together only because of the sort order, so a new
			/// column with that prefix belongs among them, before docTITLE.
			/// </summary>
			public const string docTIMEAUTHUSER = "docTIMEAUTHUSER";
			public const string docTIMEPARSING = "docTIMEPARSING";
			public const string docTIMEPRINTING = "docTIMEPRINTING";
			public const string docTIMESPOOLING = "docTIMESPOOLING";
			public const string docTIMEWAITPARSING = "docTIMEWAITPARSING";
			public const string docTIMEWAITQUEUE = "docTIMEWAITQUEUE";
			public const string docTIMEWAITUSER = "docTIMEWAITUSER";
			public const string docTITLE = "docTITLE";
			public const string docTRANSACTION = "docTRANSACTION";
			public const string docTRAY = "docTRAY";
			public const string docTYPE = "docTYPE";
			public const string docUID = "docUID";
			public const string docUSER = "docUSER";
			public const string docVCOST = "docVCOST";
			/// <summary>
			/// The eight inc-prefixed columns follow, also sorted. Each of them except incDATE has
			/// a doc-prefixed column with the same suffix, for example incQUEUE and docQUEUE, or
			/// incUSER and docUSER.
			/// </summary>
			public const string incDATE = "incDATE";
			public const string incQGROUP = "incQGROUP";
			public const string incQSITE = "incQSITE";
			public const string incQUEUE = "incQUEUE";
			public const string incSTATION = "incSTATION";
			public const string incTITLE = "incTITLE";
			public const string incTYPE = "incTYPE";
			public const string incUSER = "incUSER";
		}
	}
}
