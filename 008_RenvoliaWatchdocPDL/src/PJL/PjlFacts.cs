/*
 * Defines the fixed sets of PJL facts as data, where each fact pairs an Id with a command word and
 * an ordered list of parameter words. PJLFactsInit builds two lists: one for classic commands such
 * as SET, ENTER, COMMENT and DMINFO, and one for XCPT entries. GetCurrentVersion bundles both
 * lists with a version number. Every call builds fresh lists, so a caller may change what it gets
 * without affecting later calls.
 */
using System;
using System.Collections.Generic;

namespace Renvolia.Watchdoc.PDL.PJL
{
	/// <summary>
	/// Plain data holder with public fields and no validation; nothing here stops a null Parameters
	/// list or a repeated Id.
	/// </summary>
	public class PJLEditionFact
	{
		/// <summary>
		/// Name in the form 'fact.' followed by a label, e.g. 'fact.SETDUPLEX' for command SET with
		/// parameter DUPLEX.
		/// </summary>
		public string Id;
		public string Command;
		/// <summary>
		/// Ordered words that follow the command. Several entries use more than one, e.g. COMMENT
		/// followed by DSSC, PRINT, CB and C.
		/// </summary>
		public List<string> Parameters;
	}

	/// <summary>
	/// Bundle of both fact lists and the number of the definition set that built them, as filled by
	/// GetCurrentVersion.
	/// </summary>
	public class PJLFacts
	{
		public int Version;
		public List<PJLEditionFact> ClassicalFacts;
		public List<PJLEditionFact> XcptFacts;
	}

	public static class PJLFactsInit
	{
		/// <summary>
		/// Number stamped into every PJLFacts built here. Editing the lists below without changing
		/// it leaves two different sets under the same number.
		/// </summary>
		public static readonly int Version = 1;

		/// <summary>
		/// Returns a new list on each call, with entries in the fixed order written below; a List
		/// keeps that order for whoever walks it.
		/// </summary>
		public static List<PJLEditionFact> GetClassicalFacts()
		{
			return new 	List<PJLEditionFact>() {
				new PJLEditionFact() { 
				              	// In most entries the Id is 'fact.' plus the command and its
				              	// parameter words run together, as ENTER and LANGUAGE give
				              	// fact.ENTERLANGUAGE. The Id is written by hand, not derived, so
				              	// Id and parameters must be edited together.
				              	Id = "fact.ENTERLANGUAGE",
											Command = "ENTER",
				              	Parameters = new List<string>() { "LANGUAGE" }
				},
				new PJLEditionFact() { 
				              	Id = "fact.SETLCOLORMODEL",
											Command = "SET",
				              	Parameters = new List<string>() { "LCOLORMODEL" }
				},
				new PJLEditionFact() {
				              	Id = "fact.SETRENDERMODE",
											Command = "SET",
				              	Parameters = new List<string>() { "RENDERMODE" }
				},
				new PJLEditionFact() {
				              	Id = "fact.SETPLANESINUSE",
											Command = "SET",
				              	Parameters = new List<string>() { "PLANESINUSE" }
				},
				new PJLEditionFact() {
				              	Id = "fact.SETDRIVERCOLORSELECT",
											Command = "SET",
				              	Parameters = new List<string>() { "DRIVERCOLORSELECT" }
				},
				new PJLEditionFact() {
				              	Id = "fact.SETMLT2COLOR",
											Command = "SET",
				              	Parameters = new List<string>() { "MLT2COLOR" }
				},
				new PJLEditionFact() {
				              	Id = "fact.SETDUPLEX",
											Command = "SET",
				              	Parameters = new List<string>() { "DUPLEX" }
				},
				new PJLEditionFact() {
				              	Id = "fact.SETQTY",
											Command = "SET",
				              	Parameters = new List<string>() { "QTY" }
				},
				new PJLEditionFact() {
				              	Id = "fact.SETKCOLORMODE",
											Command = "SET",
				              	Parameters = new List<string>() { "KCOLORMODE" }
				},
				new PJLEditionFact() {
				              	Id = "fact.COMMENTCOLORMODE",
											Command = "COMMENT",
				              	Parameters = new List<string>() { "COLORMODE" }
				},
				new PJLEditionFact() {
				              	Id = "fact.SETBINDING",
											Command = "SET",
				              	Parameters = new List<string>() { "BINDING" }
				},
				new PJLEditionFact() {
				              	Id = "fact.COMMENTRENDERMODE",
											Command = "COMMENT",
				              	Parameters = new List<string>() { "DSSC", "PRINT", "RENDERMODE" }
				},
				new PJLEditionFact() {
				              	Id = "fact.COMMENTCBC",
											Command = "COMMENT",
				              	Parameters = new List<string>() { "DSSC", "PRINT", "CB", "C" }
				},
				new PJLEditionFact() {
				              	Id = "fact.COMMENTCBM",
											Command = "COMMENT",
				              	Parameters = new List<string>() { "DSSC", "PRINT", "CB", "M" }
				},
				new PJLEditionFact() {
				              	Id = "fact.COMMENTCBY",
											Command = "COMMENT",
				              	Parameters = new List<string>() { "DSSC", "PRINT", "CB", "Y" }
				},
				new PJLEditionFact() {
				              	Id = "fact.COMMENTDSSCDUPLEX",
											Command = "COMMENT",
				              	Parameters = new List<string>() { "DSSC", "PRINT", "DUPLEX" }
				},
				new PJLEditionFact() {
				              	Id = "fact.SETCOPIES",
											Command = "SET",
				              	Parameters = new List<string>() { "COPIES" }
				},
				new PJLEditionFact() {
				              	Id = "fact.SETCOLORMODE",
											Command = "SET",
				              	Parameters = new List<string>() { "COLORMODE" }
				},
				new PJLEditionFact() {
				              	Id = "fact.SETPUREBLACK",
											Command = "SET",
				              	Parameters = new List<string>() { "PUREBLACK" }
				},
				new PJLEditionFact() {
				              	Id = "fact.SETRENDERMODEL",
											Command = "SET",
				              	Parameters = new List<string>() { "RENDERMODEL" }
				},
				new PJLEditionFact() {
				              	Id = "fact.SETSRCCOLORCONV",
											Command = "SET",
				              	Parameters = new List<string>() { "SRCCOLORCONV" }
				},
				new PJLEditionFact() {
				              	Id = "fact.SETSOURCEPROFILE",
											Command = "SET",
				              	Parameters = new List<string>() { "SOURCEPROFILE" }
				},
				new PJLEditionFact() {
				              	Id = "fact.SETOUTPUPPROFILE",
											Command = "SET",
				              	Parameters = new List<string>() { "OUTPUTPROFILE" }
				},
				new PJLEditionFact() {
				              	Id = "fact.SETCOLORADAPT",
											Command = "SET",
				              	Parameters = new List<string>() { "COLORADAPT" }
				},
				new PJLEditionFact() {
				              	Id = "fact.SETPCNAME",
											Command = "SET",
				              	Parameters = new List<string>() { "PCNAME" }
				},
				new PJLEditionFact() {
				              	Id = "fact.SETPCNAMEW",
											Command = "SET",
				              	Parameters = new List<string>() { "PCNAMEW" }
				},
				new PJLEditionFact() {
				              	Id = "fact.SETUSERNAME",
											Command = "SET",
				              	Parameters = new List<string>() { "USERNAME" }
				},
				new PJLEditionFact() {
				              	Id = "fact.SETGRAYSCALE",
											Command = "SET",
				              	Parameters = new List<string>() { "GRAYSCALE" }
				},
				new PJLEditionFact() {
				              	Id = "fact.DMINFOASCIIHEX",
											Command = "DMINFO",
				              	Parameters = new List<string>() { "ASCIIHEX" }
				},
				new PJLEditionFact() {
				              	Id = "fact.SETUSERNAMEW",
											Command = "SET",
				              	Parameters = new List<string>() { "USERNAMEW" }
				},
				new PJLEditionFact() {
				              	Id = "fact.SETJOBNAME",
											Command = "SET",
				              	Parameters = new List<string>() { "JOBNAME" }
				},
				new PJLEditionFact() {
				              	Id = "fact.SETJOBNAMEW",
											Command = "SET",
				              	Parameters = new List<string>() { "JOBNAMEW" }
				},
				new PJLEditionFact() {
				              	Id = "fact.SETPCLOGINID",
											Command = "SET",
				              	Parameters = new List<string>() { "PCLOGINID" }
				},
				new PJLEditionFact() {
				              	Id = "fact.SETPCLOGINIDW",
											Command = "SET",
				              	Parameters = new List<string>() { "PCLOGINIDW" }
				},
				new PJLEditionFact() {
				              	Id = "fact.SETACCOUNTLOGIN",
											Command = "SET",
				              	Parameters = new List<string>() { "ACCOUNTLOGIN" }
				},
				new PJLEditionFact() {
				              	Id = "fact.SETACCOUNTLOGINW",
											Command = "SET",
				              	Parameters = new List<string>() { "ACCOUNTLOGINW" }
				},
				new PJLEditionFact() {
				              	Id = "fact.SETACCOUNTPASSWORD",
											Command = "SET",
				              	Parameters = new List<string>() { "ACCOUNTPASSWORD" }
				},
				new PJLEditionFact() {
				              	Id = "fact.SETACCOUNTPASSWORDW",
											Command = "SET",
				              	Parameters = new List<string>() { "ACCOUNTPASSWORDW" }
				},
				new PJLEditionFact() {
				              	Id = "fact.SETSPOOLTIME",
											Command = "SET",
				              	Parameters = new List<string>() { "SPOOLTIME" }
				},
				new PJLEditionFact() {
				              	Id = "fact.COMMENTDT",
											Command = "COMMENT",
				              	Parameters = new List<string>() { "DT" }
				},
				new PJLEditionFact() {
				              	Id = "fact.COMMENTDNT",
											Command = "COMMENT",
				              	Parameters = new List<string>() { "DNT" }
				}
			};
		}
		/// <summary>
		/// XCPT facts carry exactly one parameter each, written in lower case, unlike the
		/// upper-case words of the classic list.
		/// </summary>
		public static List<PJLEditionFact> GetXcptFacts()
		{
			// Built fresh on each call, like the classic list. The Ids keep an upper-case XCPT
			// prefix even though the parameters are lower case.
			return new 	List<PJLEditionFact>() {
				new 		PJLEditionFact() {
					// This Id drops the trailing '-type' of its parameter, so Ids here cannot
					// always be rebuilt from the parameter text alone.
					Id = "fact.XCPTCOLOR-EFFECTS",
					Command = "XCPT",
					Parameters = new List<string>() { "color-effects-type" }
				},
				new 		PJLEditionFact() {
					// A bare attribute name, whose Id is the prefix plus the name in upper case.
					Id = "fact.XCPTSIDES",
					Command = "XCPT",
					Parameters = new List<string>() { "sides" }
				},
				new 		PJLEditionFact() {
					Id = "fact.XCPTCOPIES",
					Command = "XCPT",
					Parameters = new List<string>() { "copies" }
				},
				new 		PJLEditionFact() {
					// The parameter is the opening of a tag, with no closing bracket, and its Id
					// marks it with START.
					Id = "fact.XCPTJOB-SAVE-DISPOSITIONSTART",
					Command = "XCPT",
					Parameters = new List<string>() { "<job-save-disposition" }
				},
				new 		PJLEditionFact() {
					// The parameter is a complete closing tag, and its Id marks it with END. This
					// entry and the previous one are the only parameters with angle brackets.
					Id = "fact.XCPTJOB-TEMPLATE-ATTRIBUTESEND",
					Command = "XCPT",
					Parameters = new List<string>() { "</job-template-attributes>" }
				},
				new 		PJLEditionFact() {
					// This and the next two entries each match a different user-name attribute,
					// and each is a separate fact with its own Id.
					Id = "fact.XCPTJOB-ACCOUNTING-USER-ID",
					Command = "XCPT",
					Parameters = new List<string>() { "job-accounting-user-id" }
				},
				new 		PJLEditionFact() {
					Id = "fact.XCPTJOB-ORIGINATING-USER-NAME",
					Command = "XCPT",
					Parameters = new List<string>() { "job-originating-user-name" }
				},
				new 		PJLEditionFact() {
					Id = "fact.XCPTREQUESTING-USER-NAME",
					Command = "XCPT",
					Parameters = new List<string>() { "requesting-user-name" }
				},
				new 		PJLEditionFact() {
					// From here on the Ids drop the hyphens of their parameters, e.g.
					// job-account-id gives fact.XCPTJOBACCOUNTID, while the earlier XCPT Ids keep
					// them.
					Id = "fact.XCPTJOBACCOUNTID",
					Command = "XCPT",
					Parameters = new List<string>() { "job-account-id" }
				},
				new 		PJLEditionFact() {
					Id = "fact.XCPTJOBACCOUNTGROUPID",
					Command = "XCPT",
					Parameters = new List<string>() { "job-account-group-id" }
				},
				new 		PJLEditionFact() {
					Id = "fact.XCPTJOBACCOUNTGENERALID",
					Command = "XCPT",
					Parameters = new List<string>() { "job-account-general-id" }
				}
			};

		}
		/// <summary>
		/// Combines the version number with freshly built classic and XCPT lists, so two calls
		/// return fully independent objects.
		/// </summary>
		public static PJLFacts GetCurrentVersion()
		{
			return new PJLFacts()
			{
				Version = PJLFactsInit.Version,
				ClassicalFacts = GetClassicalFacts(),
				XcptFacts = GetXcptFacts()
			};
		}
	}
}
