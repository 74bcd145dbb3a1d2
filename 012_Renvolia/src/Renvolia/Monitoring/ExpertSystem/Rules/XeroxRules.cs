/*
 * Supplies the Xerox rules for the monitoring expert system: GetRules yields rules that each
 * publish one key, computed from earlier keys or from SNMP reads. A capabilities rule combines the
 * generic capability flags with host device types into a temporary JSON object, and three rules
 * turn that object into the MFP, scan and fax results. Separate rules read the model name, serial
 * number and firmware entries straight from the device. The counter rules form a chain that runs
 * only when the total counter has changed: a walk of the device detail table, a spec list built by
 * matching walked OIDs against the static CountersTable, one fetch of those OIDs, and a final pass
 * that merges duplicate keys and adds derived totals.
 */
using AgentAndBackendCommons.Shared.Devices;
using Renvolia.ExpertSystem;
using Renvolia.Monitoring.Common;
using Renvolia.Monitoring.ExpertSystem.Models.HostMib;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Xerox;
using Renvolia.Networking.Snmp;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Tools.Networking.SNMP.SnmpMIB;
using NodaTime;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using FT = Renvolia.Monitoring.Common.FunctionType;
using PSC = Renvolia.Monitoring.Common.PaperSizeCategory;
using PS = Renvolia.Monitoring.Common.PageSize;
using CT = Renvolia.Monitoring.Common.ColorType;
using DM = Renvolia.Monitoring.Common.DuplexMode;
using CV = Renvolia.Monitoring.Common.Coverage;
using CU = Renvolia.Monitoring.Common.CounterUnit;

namespace Renvolia.Monitoring.ExpertSystem.Rules
{
	/// <summary>
	/// Holds no instance state; its only fields are the static regex and the static counter table,
	/// and each GetRules call builds new MonitoringRule objects, so one instance can hand out rules
	/// any number of times.
	/// </summary>
	public sealed class XeroxRules : IMonitoringRuleSet
	{

		/// <summary>
		/// Name reported for this rule set; the rules themselves do not use it and filter on the
		/// result_oem and result_vendor keys instead.
		/// </summary>
		public string RuleSetName =>"Xerox";

		/// <summary>
		/// Splits a lowercased model string at whitespace followed by 'v', optional whitespace and
		/// a digit, or at any comma, semicolon or hyphen; only the first part is kept. For '
		/// workcentre 7845 v1 system' the split falls at ' v1', leaving ' workcentre 7845'. The
		/// match is case-sensitive, and it works on mixed-case descriptions only because
		/// GetXeroxModelName lowercases the text before splitting.
		/// </summary>
		private static readonly Regex XeroxModelNameRegex = new Regex("\\sv\\s*\\d|,|;|-", RegexOptions.Compiled);

		// Key is the last three nodes of the OID, and the value is the counter 'type', 'color', 'size', etc...
		private static Dictionary<string, CounterKey> CountersTable { get; } = new Dictionary<string, CounterKey>(StringComparer.Ordinal)
											{
												// array index : <1>.20.1
												{
													"1.20.1",
													new CounterKey(
														FT.total,
														PSC.irrelevant,
														PS.None,
														CT.all,
														DM.both,
														CV.unknown,
														CU.click)
												},
												// array index : <1>.20.10
												// ERRORNOUSCONF
												{
													"1.20.10",
													new CounterKey(
														FT.print,
														PSC.bigSize,
														PS.None,
														CT.bw,
														DM.both,
														CV.unknown,
														CU.page)
												},
												// array index : <1>.20.15 (Duplex Sheets Printed)
												{
													"1.20.15",
													new CounterKey(
														FT.print,
														PSC.irrelevant,
														PS.None,
														CT.all,
														DM.both,
														CV.unknown,
														CU.sheet)
												},
												// array index : <1>.20.16 (Duplex Sheets Printed)
												{
													"1.20.16",
													new CounterKey(
														FT.print,
														PSC.irrelevant,
														PS.None,
														CT.all,
														DM.duplex,
														CV.unknown,
														CU.sheet)
												},
												// array index : <1>.20.19
												// REQUIRED KEY
												// (e.g. toner reporting)
												{
													"1.20.19",
													new CounterKey(
														FT.faxIn,
														PSC.irrelevant,
														PS.None,
														CT.all,
														DM.both,
														CV.unknown,
														CU.click)
												},
												// array index : <1>.20.20
												// REQUIRED KEY
												// (e.g. toner reporting)
												{
													"1.20.20",
													new CounterKey(
														FT.faxIn,
														PSC.irrelevant,
														PS.None,
														CT.all,
														DM.both,
														CV.unknown,
														CU.click)
												},
												// array index : <1>.20.200
												// A4 pages Printed
												{
													"1.20.200",
													new CounterKey(
														FT.total,
														PSC.irrelevant,
														PS.None,
														CT.all,
														DM.both,
														CV.unknown,
														CU.pageA4Equivalent)
												},
												// array index : <1>.20.201
												// A4 pages Printed (BW)
												{
													"1.20.201",
													new CounterKey(
														FT.total,
														PSC.irrelevant,
														PS.None,
														CT.bw,
														DM.both,
														CV.unknown,
														CU.pageA4Equivalent)
												},
												// array index : <1>.20.202
												// A4 pages Printed (Color)
												{
													"1.20.202",
													new CounterKey(
														FT.total,
														PSC.irrelevant,
														PS.None,
														CT.color,
														DM.both,
														CV.unknown,
														CU.pageA4Equivalent)
												},
												// array index : <1>.20.29
												{
													"1.20.29",
													new CounterKey(
														FT.print,
														PSC.irrelevant,
														PS.None,
														CT.color,
														DM.both,
														CV.unknown,
														CU.click)
												},
												// array index : <1>.20.3
												{
													"1.20.3",
													new CounterKey(
														FT.print,
														PSC.irrelevant,
														PS.None,
														CT.bw,
														DM.both,
														CV.unknown,
														CU.click)
												},
												// array index : <1>.20.30
												{
													"1.20.30",
													new CounterKey(
														FT.print,
														PSC.irrelevant,
														PS.None,
														CT.color,
														DM.both,
														CV.unknown,
														CU.sheet)
												},
												// array index : <1>.20.31
												{
													"1.20.31",
													new CounterKey(
														FT.print,
														PSC.irrelevant,
														PS.None,
														CT.color,
														DM.duplex,
														CV.unknown,
														CU.sheet)
												},
												// array index : <1>.20.32
												{
													"1.20.32",
													new CounterKey(
														FT.print,
														PSC.bigSize,
														PS.None,
														CT.color,
														DM.both,
														CV.unknown,
														CU.page)
												},
												// array index : <1>.20.33
												// ERRONOUSCONF
												{
													"1.20.33",
													new CounterKey(
														FT.total,
														PSC.irrelevant,
														PS.None,
														CT.color,
														DM.both,
														CV.unknown,
														CU.click)
												},
												// array index : <1>.20.34
												// ERRONOUSCONF
												{
													"1.20.34",
													new CounterKey(
														FT.total,
														PSC.irrelevant,
														PS.None,
														CT.bw,
														DM.both,
														CV.unknown,
														CU.click)
												},
												// array index : <1>.20.39
												{
													"1.20.39",
													new CounterKey(
														FT.total,
														PSC.irrelevant,
														PS.None,
														CT.all,
														DM.duplex,
														CV.unknown,
														CU.sheet)
												},
												// array index : <1>.20.43
												{
													"1.20.43",
													new CounterKey(
														FT.total,
														PSC.bigSize,
														PS.None,
														CT.color,
														DM.both,
														CV.unknown,
														CU.page)
												},
												// array index : <1>.20.44
												{
													"1.20.44",
													new CounterKey(
														FT.total,
														PSC.bigSize,
														PS.None,
														CT.bw,
														DM.both,
														CV.unknown,
														CU.page)
												},
												// array index : <1>.20.47
												{
													"1.20.47",
													new CounterKey(
														FT.total,
														PSC.bigSize,
														PS.None,
														CT.all,
														DM.both,
														CV.unknown,
														CU.page)
												},
												// array index : <1>.20.5
												{
													"1.20.5",
													new CounterKey(
														FT.total,
														PSC.irrelevant,
														PS.None,
														CT.all,
														DM.duplex,
														CV.unknown,
														CU.sheet)
												},
												// array index : <1>.20.500
												// Total Sheets Printed
												{
													"1.20.500",
													new CounterKey(
														FT.total,
														PSC.irrelevant,
														PS.None,
														CT.all,
														DM.both,
														CV.unknown,
														CU.sheet)
												},
												// array index : <1>.20.67
												// REQUIRED KEY
												// (e.g. toner reporting)
												{
													"1.20.67",
													new CounterKey(
														FT.faxIn,
														PSC.irrelevant,
														PS.None,
														CT.all,
														DM.both,
														CV.unknown,
														CU.click)
												},
												// array index : <1>.20.7
												// ERRONOUSCONF
												{
													"1.20.7",
													new CounterKey(
														FT.print,
														PSC.irrelevant,
														PS.None,
														CT.bw,
														DM.both,
														CV.unknown,
														CU.click)
												},
												// array index : <1>.20.71
												// REQUIRED KEY
												// (e.g. toner reporting)
												{
													"1.20.71",
													new CounterKey(
														FT.faxIn,
														PSC.irrelevant,
														PS.None,
														CT.all,
														DM.both,
														CV.unknown,
														CU.click)
												},
												// array index : <1>.20.72
												{
													"1.20.72",
													new CounterKey(
														FT.scanToHDD,
														PSC.irrelevant,
														PS.None,
														CT.color,
														DM.both,
														CV.unknown,
														CU.click)
												},
												// array index : <1>.20.73
												{
													"1.20.73",
													new CounterKey(
														FT.scanToHDD,
														PSC.irrelevant,
														PS.None,
														CT.bw,
														DM.both,
														CV.unknown,
														CU.click)
												},
												// array index : <1>.20.74
												{
													"1.20.74",
													new CounterKey(
														FT.hddPrint,
														PSC.irrelevant,
														PS.None,
														CT.all,
														DM.both,
														CV.unknown,
														CU.click)
												},
												// array index : <1>.20.80
												{
													"1.20.80",
													new CounterKey(
														FT.total,
														PSC.irrelevant,
														PS.None,
														CT.blackAndLevel1,
														DM.both,
														CV.unknown,
														CU.click)
												},
												// array index : <1>.20.81
												// Color Coverage - Medium Usage
												{
													"1.20.81",
													new CounterKey(
														FT.total,
														PSC.irrelevant,
														PS.None,
														CT.color,
														DM.both,
														CV.middleCoverage,
														CU.click)
												},
												// array index : <1>.20.82
												// Color Coverage - High Usage
												{
													"1.20.82",
													new CounterKey(
														FT.total,
														PSC.irrelevant,
														PS.None,
														CT.color,
														DM.both,
														CV.highCoverage,
														CU.click)
												},
												// array index : <1>.20.8
												// REQUIRED KEY
												// (e.g. toner reporting)
												{
													"1.20.8",
													new CounterKey(
														FT.print,
														PSC.irrelevant,
														PS.None,
														CT.bw,
														DM.both,
														CV.unknown,
														CU.sheet)
												},
												// array index : <1>.20.9
												// ERRONOUSCONF
												{
													"1.20.9",
													new CounterKey(
														FT.print,
														PSC.irrelevant,
														PS.None,
														CT.bw,
														DM.duplex,
														CV.unknown,
														CU.sheet)
												},
												// array index : <1>.20.12 or <10>.20.12 or <102>.20.12 or <11>.20.12 or <12>.20.12 or <13>.20.12 or <14>.20.12 or <7>.20.12 or <8>.20.12 or <9>.20.12
												// Scans sent to email
												{"10.20.12", new CounterKey(FT.scanToMail, PSC.irrelevant, PS.None, CT.all, DM.both, CV.unknown, CU.click)},
												// array index : <10>.20.13 or <102>.20.13 or <11>.20.13 or <12>.20.13 or <13>.20.13 or <139>.20.13 or <14>.20.13 or <8>.20.13 or <9>.20.13
												// Pages clicks sent by fax
												{"10.20.13", new CounterKey(FT.faxOut, PSC.irrelevant, PS.None, CT.all, DM.both, CV.unknown, CU.click)},
												// array index : <10>.20.14 or <102>.20.14 or <8>.20.14
												// Incoming FAX Jobs
												{"10.20.14", new CounterKey(FT.faxIn, PSC.irrelevant, PS.None, CT.all, DM.both, CV.unknown, CU.click)},
												// array index : <10>.20.25
												{"10.20.25", new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.color, DM.both, CV.unknown, CU.click)},
												// array index : <10>.20.26 or <12>.20.26 or <13>.20.26 or <15>.20.26 or <9>.20.27
												{"10.20.26",new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.color, DM.both, CV.unknown, CU.sheet)},
												// array index : <10>.20.27 or <15>.20.27
												{"10.20.27",new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.color, DM.duplex, CV.unknown, CU.sheet)},
												// array index : <10>.20.28 or <12>.20.28 or <13>.20.28 or <15>.20.28 or <9>.20.28
												{"10.20.28",new CounterKey(FT.copy, PSC.bigSize, PS.None, CT.color, DM.both, CV.unknown, CU.sheet)},
												// array index : <10>.20.3 or <13>.20.3 or <14>.20.3 or <15>.20.3 or <4>.20.3 or <6>.20.3 or <9>.20.3
												{"10.20.3",	new CounterKey(FT.copy,	PSC.irrelevant,	PS.None,	CT.bw,	DM.both,	CV.unknown,	CU.click)},
												// array index : <10>.20.4 or <13>.20.4 or <14>.20.4 or <15>.20.4 or <4>.20.4 or <6>.20.4 or <9>.20.6
												{"10.20.4", new CounterKey(FT.copy,	PSC.irrelevant,	PS.None,	CT.bw,	DM.both,	CV.unknown,	CU.sheet)},
												// array index : <10>.20.5 or <13>.20.5 or <15>.20.5 or <4>.20.5 or <6>.20.5 or <9>.20.5
												{"10.20.5", new CounterKey(FT.copy,	PSC.irrelevant,	PS.None,	CT.bw,	DM.duplex,	CV.unknown,	CU.sheet)},
												// array index : <10>.20.6 or <13>.20.6 or <15>.20.6 or <9>.20.6
												{"10.20.6", new CounterKey(FT.copy,	PSC.bigSize,	PS.None,	CT.bw,	DM.both,	CV.unknown,	CU.sheet)},
												// array index : <102>.20.12
												{"102.20.12", new CounterKey(FT.scanToMail, PSC.irrelevant,	PS.None,	CT.all,	DM.both,	CV.unknown,	CU.click)},
												// array index : <102>.20.18
												{"102.20.18", new CounterKey(FT.faxOut, PSC.irrelevant,	PS.None,	CT.bw,	DM.both,	CV.unknown,	CU.click)},
												// array index : <102>.20.21
												{"102.20.21", new CounterKey(FT.scanToHDD, PSC.irrelevant,	PS.None,	CT.all,	DM.both,	CV.unknown,	CU.click)},
												// array index : <102>.20.23
												{"102.20.23", new CounterKey(FT.scanToMail,	PSC.irrelevant,	PS.None,	CT.all,	DM.both,	CV.unknown,	CU.click)},
												// array index : <102>.20.66
												{"102.20.66", new CounterKey(FT.faxOut,	PSC.irrelevant,	PS.None,	CT.all,	DM.both,	CV.unknown,	CU.click)},
												// array index : <103>.20.15 or <104>.20.17 or <9>.20.17
												{"103.20.15", new CounterKey(FT.copy,	PSC.irrelevant,	PS.None,	CT.all,	DM.both,	CV.unknown,	CU.sheet)},
												// array index : <103>.20.16 or <11>.20.16 or <7>.20.9 or <9>.20.16
												{"103.20.16", new CounterKey(FT.copy,	PSC.irrelevant,	PS.None,	CT.all,	DM.duplex,	CV.unknown,	CU.sheet)},
												// array index : <103>.20.25
												{"103.20.25", new CounterKey(FT.copy,	PSC.irrelevant,	PS.None,	CT.color,	DM.both,	CV.unknown,	CU.click)},
												// array index : <103>.20.26
												{"103.20.26", new CounterKey(FT.copy,	PSC.irrelevant,	PS.None,	CT.color,	DM.both,	CV.unknown,	CU.sheet)},
												// array index : <103>.20.27
												{"103.20.27", new CounterKey(FT.copy,	PSC.irrelevant,	PS.None,	CT.color,	DM.duplex,	CV.unknown,	CU.sheet)},
												// array index : <103>.20.28
												{"103.20.28", new CounterKey(FT.copy,	PSC.bigSize,	PS.None,	CT.color,	DM.both,	CV.unknown,	CU.sheet)},
												// array index : <103>.20.3
												{"103.20.3", new CounterKey(FT.copy,	PSC.irrelevant,	PS.None,	CT.bw,	DM.both,	CV.unknown,	CU.click)},
												// array index : <103>.20.4
												{"103.20.4", new CounterKey(FT.copy,	PSC.irrelevant,	PS.None,	CT.bw,	DM.both,	CV.unknown,	CU.sheet)},
												// array index : <103>.20.5 or <7>.20.4
												{"103.20.5", new CounterKey(FT.copy,	PSC.irrelevant,	PS.None,	CT.bw,	DM.duplex,	CV.unknown,	CU.sheet)},
												// array index : <103>.20.6
												{"103.20.6", new CounterKey(FT.copy,	PSC.bigSize,	PS.None,	CT.bw,	DM.both,	CV.unknown,	CU.click)},
												// array index : <104>.20.13
												{"104.20.13", new CounterKey(FT.faxOut, PSC.irrelevant,	PS.None,	CT.all,	DM.both,	CV.unknown,	CU.click)},
												// array index : <104>.20.14 or <12>.20.14
												{"104.20.14", new CounterKey(FT.faxIn,	PSC.irrelevant,	PS.None,	CT.bw,	DM.both,	CV.unknown,	CU.click)},
												// array index : <104>.20.15 or <11>.20.15 or <12>.20.15 or <8>.20.16 or <9>.20.14
												{"104.20.15", new CounterKey(FT.faxIn, PSC.irrelevant, PS.None, CT.bw, DM.both, CV.unknown, CU.sheet)},
												// array index : <104>.20.16 or <8>.20.15 or <9>.20.19
												{"104.20.16", new CounterKey(FT.faxIn, PSC.irrelevant, PS.None, CT.all, DM.duplex, CV.unknown, CU.click)},
												// array index : <104>.20.17 or <11>.20.17 or <12>.20.17 or <9>.20.15
												{"104.20.17", new CounterKey(FT.faxIn, PSC.bigSize, PS.None, CT.all, DM.both, CV.unknown, CU.click)},
												// array index : <11>.20.12 or <12>.20.12 or <13>.20.12 or <14>.20.12 or <8>.20.12
												{"11.20.12", new CounterKey(FT.scanToMail, PSC.irrelevant, PS.None, CT.all, DM.both, CV.unknown, CU.click)},
												// array index : <11>.20.13 or <12>.20.13 or <8>.20.13 or <9>.20.13
												{"11.20.13", new CounterKey(FT.faxOut, PSC.irrelevant, PS.None, CT.all, DM.both, CV.unknown, CU.click)},
												// array index : <11>.20.14 or <12>.20.14
												{"11.20.14", new CounterKey(FT.faxIn, PSC.irrelevant, PS.None, CT.all, DM.both, CV.unknown, CU.click)},
												// array index : <11>.20.15 or <12>.20.15 or <8>.20.16 or <9>.20.14
												{"11.20.15", new CounterKey(FT.faxIn, PSC.irrelevant, PS.None, CT.all, DM.both, CV.unknown, CU.sheet)},
												// array index : <11>.20.16 or <8>.20.15 or <9>.20.19
												{"11.20.16", new CounterKey(FT.faxIn, PSC.irrelevant, PS.None, CT.all, DM.duplex, CV.unknown, CU.sheet)},
												// array index : <11>.20.17 or <12>.20.17 or <9>.20.15
												{"11.20.17", new CounterKey(FT.faxIn, PSC.bigSize, PS.None, CT.all, DM.both, CV.unknown, CU.sheet)},
												// array index : <11>.20.19
												{"11.20.19", new CounterKey(FT.faxIn, PSC.irrelevant, PS.None, CT.all, DM.both, CV.unknown, CU.click)},
												// array index : <11>.20.25 or <12>.20.25 or <13>.20.25 or <9>.20.26
												{"11.20.25", new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.color, DM.both, CV.unknown, CU.click)},
												// array index : <11>.20.26 or <12>.20.26 or <9>.20.27
												{"11.20.26", new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.color, DM.both, CV.unknown, CU.sheet)},
												// array index : <11>.20.27 or <12>.20.27 or <13>.20.27 or <9>.20.9
												{"11.20.27", new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.color, DM.duplex, CV.unknown, CU.sheet)},
												// array index : <11>.20.28 or <12>.20.28 or <9>.20.28
												{"11.20.28", new CounterKey(FT.copy, PSC.bigSize, PS.None, CT.color, DM.both, CV.unknown, CU.sheet)},
												// array index : <11>.20.3 or <12>.20.3 or <14>.20.3 or <15>.20.3 or <13>.20.3 or <8>.20.4 or <9>.20.3
												{"11.20.3", new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.bw, DM.both, CV.unknown, CU.click)},
												// array index : <11>.20.4 or <12>.20.4 or <14>.20.4 or <15>.20.4 or <8>.20.4 or <9>.20.5
												{"11.20.4", new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.bw, DM.both, CV.unknown, CU.sheet)},
												// array index : <11>.20.5 or <12>.20.5 or <15>.20.5 or <8>.20.5 or <9>.20.6
												{"11.20.5", new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.bw, DM.duplex, CV.unknown, CU.sheet)},
												// array index : <11>.20.6 or <12>.20.6 or <15>.20.6 or <9>.20.17
												{"11.20.6", new CounterKey(FT.copy, PSC.bigSize, PS.None, CT.bw, DM.both, CV.unknown, CU.sheet)},
												// array index : <12>.20.12
												{"12.20.12", new CounterKey(FT.scanToMail, PSC.irrelevant, PS.None, CT.all, DM.both, CV.unknown, CU.click)},
												// array index : <12>.20.13
												{"12.20.13", new CounterKey(FT.faxOut, PSC.irrelevant, PS.None, CT.all, DM.both, CV.unknown, CU.click)},
												// array index : <12>.20.14
												{"12.20.14", new CounterKey(FT.faxIn, PSC.irrelevant, PS.None, CT.all, DM.both, CV.unknown, CU.click)},
												// array index : <12>.20.15
												{"12.20.15", new CounterKey(FT.faxIn, PSC.irrelevant, PS.None, CT.all, DM.both, CV.unknown, CU.sheet)},
												// array index : <12>.20.16
												{"12.20.16", new CounterKey(FT.faxIn, PSC.irrelevant, PS.None, CT.all, DM.duplex, CV.unknown, CU.sheet)},
												// array index : <12>.20.17
												{"12.20.17", new CounterKey(FT.faxIn, PSC.bigSize, PS.None, CT.all, DM.both, CV.unknown, CU.sheet)},
												// array index : <12>.20.19
												{"12.20.19", new CounterKey(FT.faxIn, PSC.irrelevant, PS.None, CT.all, DM.both, CV.unknown, CU.sheet)},
												// array index : <12>.20.25
												{"12.20.25", new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.color, DM.both, CV.unknown, CU.click)},
												// array index : <12>.20.26
												{"12.20.26", new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.color, DM.both, CV.unknown, CU.sheet)},
												// array index : <12>.20.27 or <9>.20.17
												{"12.20.27", new CounterKey(FT.total, PSC.irrelevant, PS.None, CT.color, DM.duplex, CV.unknown, CU.sheet)},
												// array index : <12>.20.28 or <13>.20.28
												{"12.20.28", new CounterKey(FT.total, PSC.bigSize, PS.None, CT.color, DM.both, CV.unknown, CU.sheet)},
												// array index : <12>.20.3 or <13>.20.3 or <14>.20.3 or <15>.20.3 or <9>.20.3
												{"12.20.3", new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.bw, DM.both, CV.unknown, CU.click)},
												// array index : <12>.20.4 or <14>.20.4 or <15>.20.4 or <9>.20.5
												{"12.20.4", new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.bw, DM.both, CV.unknown, CU.sheet)},
												// array index : <12>.20.5 or <15>.20.4 or <9>.20.6
												{"12.20.5", new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.bw, DM.duplex, CV.unknown, CU.sheet)},
												// array index : <12>.20.6 or <13>.20.6 or <15>.20.6 or <9>.20.17
												{"12.20.6", new CounterKey(FT.copy, PSC.bigSize, PS.None, CT.bw, DM.both, CV.unknown, CU.click)},
												// array index : <13>.20.12 or <14>.20.12 or <9>.20.12
												{"13.20.12", new CounterKey(FT.scanToMail, PSC.irrelevant, PS.None, CT.all, DM.both, CV.unknown, CU.click)},
												// array index : <13>.20.13 or <9>.20.13
												{"13.20.13", new CounterKey(FT.faxOut, PSC.irrelevant, PS.None, CT.all, DM.both, CV.unknown, CU.click)},
												// array index : <13>.20.14 or <9>.20.14
												{"13.20.14", new CounterKey(FT.faxIn, PSC.irrelevant, PS.None, CT.all, DM.both, CV.unknown, CU.click)},
												// array index : <13>.20.25 or <9>.20.26
												{"13.20.25", new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.color, DM.both, CV.unknown, CU.click)},
												// array index : <13>.20.26 or <9>.20.27
												{"13.20.26", new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.color, DM.both, CV.unknown, CU.sheet)},
												// array index : <13>.20.27 or <9>.20.9
												{"13.20.27", new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.color, DM.duplex, CV.unknown, CU.sheet)},
												// array index : <13>.20.28 or <9>.20.28
												{"13.20.28", new CounterKey(FT.copy, PSC.bigSize, PS.None, CT.color, DM.both, CV.unknown, CU.sheet)},
												// array index : <13>.20.3 or <14>.20.3 or <15>.20.3 or <9>.20.3
												{"13.20.3", new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.bw, DM.both, CV.unknown, CU.click)},
												// array index : <13>.20.4 or <14>.20.4 or <15>.20.4
												{"13.20.4", new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.bw, DM.both, CV.unknown, CU.sheet)},
												// array index : <13>.20.5 or <15>.20.4
												// array index : <14>.20.5 or <15>.20.5 or <9>.20.6
												{"13.20.5", new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.bw, DM.duplex, CV.unknown, CU.sheet)},
												// array index : <13>.20.6 or <15>.20.6 or <9>.20.17
												{"13.20.6", new CounterKey(FT.copy, PSC.bigSize, PS.None, CT.bw, DM.both, CV.unknown, CU.sheet)},
												// array index : <139>.20.13
												{"139.20.13", new CounterKey(FT.faxOut, PSC.irrelevant,	PS.None,	CT.all,	DM.both,	CV.unknown,	CU.click)},
												// array index : <14>.20.3
												{"14.20.3", new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.bw, DM.both, CV.unknown, CU.click)},
												// array index : <14>.20.4
												{"14.20.4", new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.bw, DM.both, CV.unknown, CU.sheet)},
												// array index : <14>.20.5
												{"14.20.5", new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.bw, DM.duplex, CV.unknown, CU.sheet)},
												// array index : <14>.20.6
												{"14.20.6", new CounterKey(FT.copy, PSC.bigSize, PS.None, CT.bw, DM.both, CV.unknown, CU.sheet)},
												// array index : <14>.20.12
												{"14.20.12", new CounterKey(FT.scanToMail, PSC.irrelevant, PS.None, CT.all, DM.both, CV.unknown, CU.click)},
												// array index : <15>.20.3 or <8>.20.9 or <9>.20.22
												{"15.20.3", new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.bw, DM.both, CV.unknown, CU.click)},
												// array index : <15>.20.4 or <8>.20.10 or <9>.20.23
												{"15.20.4", new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.bw, DM.both, CV.unknown, CU.sheet)},
												// array index : <15>.20.5 or <8>.20.11 or <9>.20.24
												{"15.20.5", new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.bw, DM.duplex, CV.unknown, CU.sheet)},
												// array index : <15>.20.6 or <8>.20.12 or <9>.20.25
												{"15.20.6", new CounterKey(FT.copy, PSC.bigSize, PS.None, CT.bw, DM.both, CV.unknown, CU.sheet)},
												// array index : <4>.20.15 or <9>.20.11
												{"4.20.15", new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.all, DM.both, CV.unknown, CU.sheet)},
												// array index : <4>.20.16 or <9>.20.12
												{"4.20.16", new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.all, DM.duplex, CV.unknown, CU.sheet)},
												// array index : <4>.20.3
												{"4.20.3", new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.bw, DM.both, CV.unknown, CU.click)},
												// array index : <4>.20.4 or <9>.20.4
												{"4.20.4", new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.bw, DM.both, CV.unknown, CU.sheet)},
												// array index : <4>.20.5 or <6>.20.5 or <9>.20.4
												{"4.20.5", new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.bw, DM.duplex, CV.unknown, CU.sheet)},
												// array index : <6>.20.3 or <9>.20.7
												{"6.20.3", new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.bw, DM.both, CV.unknown, CU.click)},
												// array index : <6>.20.4 or <9>.20.8
												{"6.20.4", new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.bw, DM.both, CV.unknown, CU.sheet)},
												// array index : <6>.20.5
												{"6.20.5", new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.bw, DM.duplex, CV.unknown, CU.sheet)},
												// array index : <7>.20.12  or <8>.20.4 or <9>.20.5
												{"7.20.12", new CounterKey(FT.scanToMail, PSC.irrelevant, PS.None, CT.all, DM.both, CV.unknown, CU.click)},
												// array index : <7>.20.4
												{"7.20.4", new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.all, DM.both, CV.unknown, CU.click)},
												// array index : <7>.20.6
												{"7.20.6", new CounterKey(FT.copy, PSC.bigSize, PS.None, CT.all, DM.both, CV.unknown, CU.click)},
												// array index : <7>.20.9
												{"7.20.9", new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.all, DM.duplex, CV.unknown, CU.sheet)},
												// array index : <8>.20.12 or <9>.20.12
												{"8.20.12", new CounterKey(FT.scanToMail, PSC.irrelevant, PS.None, CT.all, DM.both, CV.unknown, CU.click)},
												// array index : <8>.20.13 or <9>.20.13
												{"8.20.13", new CounterKey(FT.faxOut, PSC.irrelevant, PS.None, CT.all, DM.both, CV.unknown, CU.click)},
												// array index : <8>.20.14 or <9>.20.14
												{"8.20.14", new CounterKey(FT.faxIn, PSC.irrelevant, PS.None, CT.all, DM.both, CV.unknown, CU.click)},
												// array index : <8>.20.4 or <9>.20.4
												{"8.20.4", new CounterKey(FT.scanToMail, PSC.irrelevant, PS.None, CT.bw, DM.both, CV.unknown, CU.click)},
												// array index : <8>.20.5 or <9>.20.8
												{"8.20.5", new CounterKey(FT.scanToMail, PSC.irrelevant, PS.None, CT.all, DM.both, CV.unknown, CU.click)},
												// array index : <9>.20.12
												{"9.20.12", new CounterKey(FT.scanToMail, PSC.irrelevant, PS.None, CT.all, DM.both, CV.unknown, CU.click)},
												// array index : <9>.20.13
												{"9.20.13", new CounterKey(FT.faxOut, PSC.irrelevant, PS.None, CT.all, DM.both, CV.unknown, CU.click)},
												// array index : <9>.20.14
												{"9.20.14", new CounterKey(FT.faxIn, PSC.irrelevant, PS.None, CT.all, DM.both, CV.unknown, CU.click)},
												// array index : <9>.20.15
												{"9.20.15", new CounterKey(FT.faxIn, PSC.irrelevant, PS.None, CT.all, DM.both, CV.unknown, CU.click)},
												// array index : <9>.20.16
												{"9.20.16", new CounterKey(FT.faxIn, PSC.irrelevant, PS.None, CT.all, DM.duplex, CV.unknown, CU.sheet)},
												// array index : <9>.20.17
												{"9.20.17", new CounterKey(FT.faxIn, PSC.bigSize, PS.None, CT.all, DM.both, CV.unknown, CU.sheet)},
												// array index : <9>.20.19
												{"9.20.19", new CounterKey(FT.faxIn, PSC.irrelevant, PS.None, CT.all, DM.both, CV.unknown, CU.click)},
												// array index : <9>.20.26
												{"9.20.26", new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.color, DM.both, CV.unknown, CU.sheet)},
												// array index : <9>.20.27
												{"9.20.27", new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.color, DM.duplex, CV.unknown, CU.sheet)},
												// array index : <9>.20.28
												{"9.20.28", new CounterKey(FT.copy, PSC.bigSize, PS.None, CT.color, DM.both, CV.unknown, CU.sheet)},
												// array index : <9>.20.3
												{"9.20.3", new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.bw, DM.both, CV.unknown, CU.click)},
												// array index : <9>.20.4
												{"9.20.4", new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.all, DM.both, CV.unknown, CU.sheet)},
												// array index : <9>.20.5
												{"9.20.5", new CounterKey(FT.copy, PSC.irrelevant, PS.None, CT.bw, DM.duplex, CV.unknown, CU.sheet)},
												// array index : <9>.20.6
												{"9.20.6", new CounterKey(FT.copy, PSC.bigSize, PS.None, CT.all, DM.both, CV.unknown, CU.sheet)}
											};

		/// <summary>
		/// Yields the rules lazily, one object per rule. Dependencies between rules are expressed
		/// only through the keys named in Prerequisites. For example, the MFP, scan and fax rules
		/// depend on temp.xerox.capabilities, and the counter chain passes data through
		/// temp.xerox.hrdevicedetails, temp.lifecycle.countersspecs and temp.counters.device. Each
		/// rule's Execution delegate receives the parameters, a context that exposes SNMP and
		/// encodings, and a cancellation token.
		/// </summary>
		public IEnumerable<MonitoringRule> GetRules()
		{


			// Builds temp.xerox.capabilities once the generic capability results and the host
			// device list are available. Device types can only raise the scan, fax and MFP flags
			// to true. A flag that no device matches keeps its incoming value, which may be null.
			// The color, duplex and large-format flags pass through unchanged.
			yield return new MonitoringRule
				{
					Id = "GetXeroxCapabilities",
					Key = "temp.xerox.capabilities",
					Prerequisites = Prerequisite.And(
						Prerequisite.EqualTo("result_oem", "xerox", true),
						Prerequisite.Completed("temp_result_is_mfp", false),
						Prerequisite.Completed("temp_result_is_color_capable", false),
						Prerequisite.Completed("temp_result_is_duplex_capable", false),
						Prerequisite.Completed("temp_result_is_large_capable", false),
						Prerequisite.Completed("temp_result_is_scan_capable", false),
						Prerequisite.Completed("temp_result_is_fax_capable", false),
						Prerequisite.Completed("temp.host.hrdevice", false)
					),
					Reliability = 0.8,
					Execution = (param, ctx, ct) =>
					{
						// Each flag is nullable, so an undetermined capability stays null all the
						// way into the JSON object instead of turning into false.
						bool? isMFP = param.Get<bool?>("temp_result_is_mfp");
						bool? isColorCapable = param.Get<bool?>("temp_result_is_color_capable");
						bool? isDuplexCapable = param.Get<bool?>("temp_result_is_duplex_capable");
						bool? isLargeCapable = param.Get<bool?>("temp_result_is_large_capable");
						bool? isScanCapable = param.Get<bool?>("temp_result_is_scan_capable");
						bool? isFaxCapable = param.Get<bool?>("temp_result_is_fax_capable");
						
						// Host resource device entries; their Type OIDs are compared below against
						// known Xerox device types.
						List<HrDevice> hrDevices = param.Get<List<HrDevice>>("temp.host.hrdevice");
						// With no device list there is nothing to refine, so the incoming flags
						// are published unchanged, with the same confidence as a refined result.
						if (hrDevices == null || hrDevices.Count==0)
						{
							// Same six keys as the refined object further down, so consumers
							// always read one shape.
							var capabilities = new JsonObject
							{
								["isMFP"] = isMFP,
								["isColorCapable"] = isColorCapable,
								["isDuplexCapable"] = isDuplexCapable,
								["isLargeCapable"] = isLargeCapable,
								["isScanCapable"] = isScanCapable,
								["isFaxCapable"] = isFaxCapable
							};
							return Task.FromResult(DetectedValue.MakePrettyGoodValue<JsonObject>(capabilities));
						}
						// Any scanner, ADF, platen or color scanning card entry marks the device
						// as scan capable.
						if (hrDevices.Any(x =>
							x.Type == KnownOids.Xerox.Scanner
							|| x.Type == KnownOids.Xerox.ScannerAdf
							|| x.Type == KnownOids.Xerox.ScannerPlaten
							|| x.Type == KnownOids.Xerox.ColorScanningCard))
						{
							isScanCapable = true;
						}
						// A copier entry also marks the device as scan capable.
						if (hrDevices.Any(x => x.Type == KnownOids.Xerox.Copier))
						{
							isScanCapable = true;
						}
						// Any of the four fax-related device types sets fax capability; none of
						// these checks touches the color, duplex or large-format flags.
						if (hrDevices.Any(x =>
							x.Type == KnownOids.Xerox.Fax
							|| x.Type == KnownOids.Xerox.InternetFaxService
							|| x.Type == KnownOids.Xerox.ServerFaxService
							|| x.Type == KnownOids.Xerox.EmbeddedFax))
						{
							isFaxCapable = true;
						}
						// Scan or fax capability makes the device an MFP. When neither is true,
						// isMFP keeps its incoming value, so an incoming true is never cleared.
						if (isScanCapable == true || isFaxCapable == true)
						{
							isMFP = true;
						}
						else if (hrDevices.Any(x => x.Type == KnownOids.Xerox.Copier))
						{
							isMFP = true;							
						}

						// Published with the same reliability as the unrefined branch; flags that
						// were never determined remain null here.
						var res = new JsonObject
						{
							["isMFP"] = isMFP,
							["isColorCapable"] = isColorCapable,
							["isDuplexCapable"] = isDuplexCapable,
							["isLargeCapable"] = isLargeCapable,
							["isScanCapable"] = isScanCapable,
							["isFaxCapable"] = isFaxCapable
						};
						return Task.FromResult(DetectedValue.MakePrettyGoodValue<JsonObject>(res));
					},
				};

			// Publishes result_is_mfp from the capabilities object. The explicit isMFP flag wins.
			// When it is null the scan flag decides, and a missing object or a missing scan flag
			// gives false. Example: isMFP null and isScanCapable true yield true.
			yield return new MonitoringRule
			{
				Id = "GetXeroxIsMfp",
				Key = "result_is_mfp",
				Prerequisites = Prerequisite.And(
						Prerequisite.EqualTo("result_oem", "xerox", false),
					Prerequisite.Completed("temp.xerox.capabilities", false)
				),
				Reliability = 0.8,
				Execution = (param, ctx, ct) =>
				{
					// A missing capabilities object makes every flag read below null through the
					// null-conditional calls, so the result falls back to false.
					JsonObject capabilities = param.Get<JsonObject>("temp.xerox.capabilities");
					bool? isMFP = capabilities?.Get<bool?>("isMFP");
					// Collapsed to a plain bool, so the fallback in the result is always a
					// definite value.
					bool isScanCapable = capabilities?.Get<bool?>("isScanCapable") ?? false;
					return Task.FromResult(
						DetectedValue.MakeGoodValue(isMFP ?? isScanCapable)
					);
				},
			};

			// Publishes result_is_scan_capable from the isScanCapable entry of the capabilities
			// object. An absent object or a null flag becomes false, so once this rule runs the
			// result is never undetermined.
			yield return new MonitoringRule
			{
				Id = "GetXeroxIsScanCapable",
				Key = "result_is_scan_capable",
				Prerequisites = Prerequisite.And(
						Prerequisite.EqualTo("result_oem", "xerox", false),
					Prerequisite.Completed("temp.xerox.capabilities", false)
				),
				Reliability = 0.8,
				Execution = (param, ctx, ct) =>
				{
					JsonObject capabilities = param.Get<JsonObject>("temp.xerox.capabilities");
					bool? isFaxCapable = capabilities?.Get<bool?>("isScanCapable");
					return Task.FromResult(
						DetectedValue.MakeGoodValue(isFaxCapable ?? false)
					);
				},
			};

			// Publishes result_is_fax_capable the same way: a missing object or a null flag is
			// reported as false.
			yield return new MonitoringRule
			{
				Id = "GetXeroxIsFaxCapable",
				Key = "result_is_fax_capable",
				Prerequisites = Prerequisite.And(
						Prerequisite.EqualTo("result_oem", "xerox", false),
					Prerequisite.Completed("temp.xerox.capabilities", false)
				),
				Reliability = 0.8,
				Execution = (param, ctx, ct) =>
				{
					JsonObject capabilities = param.Get<JsonObject>("temp.xerox.capabilities");
					bool? isFaxCapable = capabilities?.Get<bool?>("isFaxCapable");
					return Task.FromResult(
						DetectedValue.MakeGoodValue(isFaxCapable ?? false)
					);
				},
			};

			// Derives result_model from the first entry under the host resources device
			// description column. Unlike the serial and firmware rules, which check result_oem,
			// this rule checks only result_vendor.
			yield return new MonitoringRule
			{
				Id = "GetXeroxModelName",
				Key = "result_model",
				Prerequisites = Prerequisite.EqualTo("result_vendor", "xerox", false),
				Reliability = 0.9,
				Execution = async (param, ctx, ct) =>
				{
					// Xerox VersantPress 180 (version 6.2.119.K007) 
					// Xerox Workcentre 3655
					//
					// ATTENTION: Some firmware return the MODEL as a suffix "; <SERIAL>"!
					// ex: "Xerox WorkCentre 3655; XKC045061"
					//
					var pkt = await ctx.Snmp.GetFirstChild(Oid.FromOid("1.3.6.1.2.1.25.3.2.1.3"), ct);
					// A missing packet or an empty description gives Invalid rather than an empty
					// model.
					if (pkt == null) return DetectedValue.Invalid;
					// Lowercased before any matching, so the prefix test, the regex split and the
					// suffix test all see lowercase text, and the published model is lowercase.
					string model = pkt.GetTrimmedStringOrEmpty().ToLowerInvariant();
					if (string.IsNullOrEmpty(model)) return DetectedValue.Invalid;
					// The vendor prefix is removed by its length. The leading space it leaves
					// behind is removed by the final Trim.
					if (model.StartsWith("xerox", StringComparison.Ordinal))
					{
						model = model.Substring(5); // "xerox".Length
					}

					// Regex.Split always returns at least one element, so index 0 is safe. That
					// element holds everything before the first version marker, comma, semicolon
					// or hyphen, which drops a trailing '; serial' suffix.
					string[] modelNameParts = XeroxModelNameRegex.Split(model);
					model = modelNameParts[0];
					// Trace: 'Xerox VersaLink C405 Multifunction Printer' becomes ' versalink c405
					// multifunction printer', passes the split unchanged, then loses its
					// 22-character suffix to leave ' versalink c405'.
					if (model.EndsWith(" multifunction printer", StringComparison.OrdinalIgnoreCase))
					{
						model = model.Substring(0, model.Length - 22);//" multifunction printer".Length
					}

					// Trim removes the space left by the prefix cut and any space before a split
					// point, giving 'versalink c405' in the trace above.
					return DetectedValue.MakePrettyGoodValue(model.Trim());
				},
			};

			// Reads result_serial from the first value under the Xerox serial OID. A missing
			// packet or empty trimmed text yields Invalid; otherwise the text is passed through
			// CleanupSerialNumber before it is published.
			yield return new MonitoringRule
			{
				Id = "GetXrxSerial",
				Key = "result_serial",
				Prerequisites = Prerequisite.EqualTo("result_oem", "xerox", true),
				Reliability = 0.9,
				Execution = async (param, ctx, ct) =>
				{
					Oid xeroxSerialOid = KnownOids.Xerox.Serial;
					var pkt = await ctx.Snmp.GetFirstChild(xeroxSerialOid, ct);
					if (pkt == null) return DetectedValue.Invalid;
					// Emptiness is checked on the trimmed text before cleanup, so a serial made
					// only of spaces gives Invalid rather than an empty value.
					string serial = pkt.GetTrimmedString();
					if (string.IsNullOrEmpty(serial)) return DetectedValue.Invalid;
					return DetectedValue.MakePrettyGoodValue(serial.CleanupSerialNumber());
				}
			};

			// Builds lifecycle.firmware from the installed software names. Only entries whose text
			// begins with 'Xerox ' and contains a '; ' separator are kept, each split into a
			// module id and a version.
			yield return new MonitoringRule
			{
				Id = "GetXrxFirmware",
				// Devices docs reference lifecycle.firmware
				Key = "lifecycle.firmware",
				Prerequisites = Prerequisite.EqualTo("result_oem", "xerox", true),
				Reliability = 0.9,
				Execution = async (param, ctx, ct) =>
				{
					// From SNMP doc: getting the resident component table 
					#region  // (CN003) Resident Component table
					/*
					 * STRICT NAME : resident_component
					 * DESCRIPTION 
					 * MIB OID   : .1.3.6.1.2.1.25.6.3  hrSWInstalled  .1.3.6.1.2.1.25.6.3.1 hrSWInstalledEntry
					 * TABLE OID : .1.3.6.1.2.1.25.6.3
					 * INDEX SEMANTICS : hrSWInstalledIndex
					 *
					 * COLUMN NODE NAME    : resident_component.resident_component_index
					 *      MIB NAME       : hrSWInstalledIndex
					 *      MIB OID        : 1.3.6.1.2.1.25.6.3.1.1
					 *      SYNTAX         : Integer32 (1..2147483647)
					 *      TABLE INDEX ORDER : 1
					 * COLUMN NODE NAME    : resident_component.resident_component_name
					 *      MIB NAME       : hrSWInstalledName
					 *      MIB OID        : 1.3.6.1.2.1.25.6.3.1.2
					 *      SYNTAX         : OCTET STRING(SIZE(0..64))
					 * 
					 */
					#endregion // (CN003) Resident Component table
					// exemple of data : "Xerox 572DP EP System: Base Flexor; 50.18.3;33/33;2009-05-12;2009-11-25_11:57:49 90fbf47"
					Oid oidResidentcomponent = Oid.FromOid("1.3.6.1.2.1.25.6.3.1.2");
					// Walks every row of the installed software name column. The count is read
					// directly, so an empty walk falls through to Invalid.
					var residentcomponentTable = await ctx.Snmp.Walk(oidResidentcomponent, ct);
					if (residentcomponentTable.Count>0)
					{
						List<FirmwareEntry> lfirmwares = new List<FirmwareEntry>();
						foreach (var pkt in residentcomponentTable)
						{
							// Invalid packets in the walk are skipped; they do not end the rule.
							if (pkt.IsValid)
							{
								string line = pkt.GetTrimmedString();
								// The prefix test ignores case and includes the trailing space, so
								// 'XEROX ' matches but 'XeroxPrint' does not.
								if (!string.IsNullOrWhiteSpace(line) && line.StartsWith("Xerox ", StringComparison.OrdinalIgnoreCase))
								{
									// The module id ends at the first semicolon followed by a
									// space. A line that has only bare semicolons has no such pair
									// and is skipped.
									int posFirstSeparator = line.IndexOf("; ", StringComparison.Ordinal);
									if (posFirstSeparator > 0)
									{
										string moduleId = line.Substring(0, posFirstSeparator).Trim();
										// Trace with the sample line above: moduleId is 'Xerox
										// 572DP EP System: Base Flexor', and the rest after the
										// semicolon trims to '50.18.3;33/33;...'. Cutting that at
										// its next ';' leaves the version '50.18.3'. With no
										// further ';', the whole remainder becomes the version.
										string ligneEnd = line.Substring(posFirstSeparator + 1).Trim();
										posFirstSeparator = ligneEnd.IndexOf(';');
										if (posFirstSeparator > 0) ligneEnd = ligneEnd.Substring(0, posFirstSeparator).Trim();
										lfirmwares.Add(new FirmwareEntry()
										{
											ModuleId = moduleId,
											Version = ligneEnd
										});
									}
								}
							}
						}
						// Only a non-empty list is published, as a sure value. A walk with no
						// matching lines ends in Invalid.
						if (lfirmwares.Count > 0) return DetectedValue.MakeSureValue(lfirmwares);
					}
					return DetectedValue.Invalid;
				}
			};

			#region Counter
			// Walks the Xerox device detail table into typed rows. The rule runs only when the
			// total counter has changed, and every later rule in this counter chain carries the
			// same condition.
			yield return new MonitoringRule()
			{
				Id = "GetXeroxHrDeviceDetails",
				Key = "temp.xerox.hrdevicedetails",
				Prerequisites = Prerequisite.And(
						Prerequisite.EqualTo("result_oem", "xerox", true)
					, Prerequisite.True("temp.counters.totalcnt.haschanged", false)
				),
				Reliability = 1,
				Execution = async (param, ctx, ct) =>
				{
					// getting the oid of the xcmHrDevDetail table
					Oid oidxcmHrDevDetailTable = Oid.FromOid("1.3.6.1.4.1.253.8.53.13.2.1");
					// WalkTableAsync hands each PDU to XeroxHrDevDetail.HandlePdu to build the
					// rows, and it receives the context's encodings.
					List<XeroxHrDevDetail> valueResult = await ctx.Snmp.WalkTableAsync<XeroxHrDevDetail>(
							oidxcmHrDevDetailTable
							, XeroxHrDevDetail.HandlePdu
							, ct
							, ctx.Encodings
						);
					// A null or empty table gives Invalid. GetXeroxCounterSpecs also returns
					// Invalid when this list is missing or empty.
					if (valueResult == null || valueResult.Count == 0) return DetectedValue.Invalid;
					return DetectedValue.MakeGoodValue(valueResult);
				}
			};

			// Builds temp.lifecycle.countersspecs: the counter OIDs this device exposes, each
			// paired with the CounterKey that says what it counts, for GetXeroxCounter to fetch.
			yield return new MonitoringRule()
			{
				Id = "GetXeroxCounterSpecs",
				Key = "temp.lifecycle.countersspecs",
				Prerequisites = Prerequisite.And(
						Prerequisite.Or(
							Prerequisite.EqualTo("result_vendor", "xerox", true),
							Prerequisite.EqualTo("result_oem", "xerox", true)
						)
						, Prerequisite.True("temp.counters.totalcnt.haschanged", false)
						, Prerequisite.Completed("temp.xerox.hrdevicedetails", false)
				),
				Reliability = 1,
				Execution = async (param, ctx, ct) =>
				{
					// The detail rows act only as a gate here; their contents are not otherwise
					// read.
					List<XeroxHrDevDetail> hrdevdetails = param.Get<List<XeroxHrDevDetail>>("temp.xerox.hrdevicedetails");
					if (hrdevdetails == null || hrdevdetails.Count==0) return DetectedValue.Invalid;

					// getting the oid of the table
					var PrevSessCounterXeroxModel = await ctx.Snmp.Walk(Oid.FromOid("1.3.6.1.4.1.253.8.53.13.2.1.6"), ct);
					// Only the OIDs returned by this walk of column 6 are used below; the packet
					// values are ignored.
					if (PrevSessCounterXeroxModel.Count == 0) return DetectedValue.Invalid;
					var spec = new List<(string oid, CounterKey counterKey)>();
					foreach (var packet in PrevSessCounterXeroxModel)
					{
						//getting vendor counter
						uint[] nodes = packet.GetOid(0).GetNodes();
						string k;
						CounterKey counterKey;
						// OIDs with fewer than three nodes cannot form a key and are ignored.
						if (nodes != null && nodes.Length >= 3)
						{
							// The key is the last three nodes joined with dots. For example, an
							// OID ending in .12.20.27 gives '12.20.27', which the table maps to
							// total color duplex sheets.
							k = nodes[nodes.Length - 3].ToString() + "." + nodes[nodes.Length - 2].ToString() + "." + nodes[nodes.Length - 1].ToString();
							// Walked OIDs with no entry in CountersTable are dropped silently. The
							// table is filled by a collection initializer with ordinal key
							// comparison, so adding a key that already exists makes Dictionary.Add
							// throw while the class's static data initializes.
							if (CountersTable.TryGetValue(k, out counterKey))
							{
								// The full OID string is kept, so the later fetch reads exactly
								// the walked instance, not the three-node table key.
								spec.Add((packet.GetOid(0).ToString(), counterKey));
							}
						}
					}
					// If no walked OID is recognized, Invalid is returned instead of an empty spec
					// list.
					if (spec.Count == 0) return DetectedValue.Invalid;
					return DetectedValue.MakeGoodValue(spec);
				}
			};

            // getting number of counters form SNMP and zip them with CountersTable
            yield return new MonitoringRule()
			{
				Id = "GetXeroxCounter",
				Key = "temp.counters.device",
				Prerequisites = Prerequisite.And(
						  Prerequisite.Exists("temp.lifecycle.countersspecs", true)
						, Prerequisite.True("temp.counters.totalcnt.haschanged", false)
						, Prerequisite.Or(
							Prerequisite.EqualTo("result_vendor", "xerox", true),
							Prerequisite.EqualTo("result_oem", "xerox", true)
						)
					),
				Reliability = 1,
				Execution = async (param, ctx, ct) =>
				{
					// Retrieve the list of OID that we need to query
					// Query
					var specs = param.Get<List<(string oid, CounterKey counterKey)>>("temp.lifecycle.countersspecs", true);
					// Fetches every spec OID in one call and pairs the returned blocks with the
					// specs by position. The pairing is correct only if blocks come back in
					// request order, and Zip stops at the shorter of the two sequences.
					if (specs.Count == 0) return DetectedValue.Invalid;
					// Example: a spec for '1.20.3' whose block holds 800 becomes a print
					// monochrome click counter of 800. A null, non-numeric or negative block is
					// dropped rather than stored as zero.
					var results = (await ctx.Snmp.GetSnmpDataBlocks(specs.Select(c => Oid.FromOid(c.oid)), ct))
						.Zip(specs, (packet, spec) => new KeyValuePair<(string, CounterKey), ISnmpDataBlock>(spec, packet))
						.Where(kvp => kvp.Value != null && !kvp.Value.IsNull && kvp.Value.IsNumerical && kvp.Value.IntData >= 0)
						.Select(kvp => Counter.Make(kvp.Key.Item2, kvp.Value.IntData, ValueFiability.fromDevice))
						.ToList();
					// Only the first counter matching the total click key is adjusted. Any other
					// entry with the same key keeps its device value, and CorrectXeroxCounter
					// later keeps the maximum per key.
					var totalCounterKey = CounterKey.Clicks.Total();
					Counter totalCounter = results.FirstOrDefault(cnt => cnt.Key.Equals(totalCounterKey));
					if (totalCounter != null)
					{ // correction for some inconsistency with totalCounter when there is second counter for total
						// The total counter fact replaces the device value only when it is present
						// and larger, so the value is never lowered.
						double? totalCnt = param["temp.counters.totalcnt.facts"]["TotalCounter"].As<double?>();
						if (totalCnt.HasValue && totalCounter.Value < totalCnt.Value)
						{
							// Example: a device total of 1200 with a fact of 1250 becomes 1250; a
							// fact of 1100 leaves 1200.
							totalCounter.Value = totalCnt.Value;
						}
					}
					// A list emptied by the filter publishes Invalid rather than an empty counter
					// list.
					if (results.Count == 0) return DetectedValue.Invalid;
					return DetectedValue.MakeGoodValue(results);
				}
			};

			// Produces the final counters.values list. Device counters are collapsed to one per
			// key, and derived totals are added for each standard key the device did not report.
			// Derived counters are marked as calculated, while merged device counters keep the
			// device marking.
			yield return new MonitoringRule()
			{
				Id = "CorrectXeroxCounter",
				Key = "counters.values",
				Prerequisites = Prerequisite.And(
						  Prerequisite.Exists("temp.counters.device", false)
						, Prerequisite.Exists("result_is_color_capable", true)
						, Prerequisite.True("temp.counters.totalcnt.haschanged", false)
						, Prerequisite.Or(
							Prerequisite.EqualTo("result_vendor", "xerox", true),
							Prerequisite.EqualTo("result_oem", "xerox", true)
						)
				),
				Reliability = 1,
				Execution = (param, ctx, ct) =>
				{
					// Grouping uses CounterKey.Comparer.Default and keeps the largest value per
					// key. For example, two total click entries of 1200 and 1250 become one of
					// 1250. Because the ToDictionary below uses the same comparer, it cannot meet
					// a duplicate key.
					var originalCounters = param.Get<List<Counter>>("temp.counters.device", true)
												// Ignore duplicate values...
												.GroupBy(c => c.Key, CounterKey.Comparer.Default).Select(g =>
												{
													double maxValue = g.Max(c => c.Value);
													return Counter.Make(g.Key, maxValue, ValueFiability.fromDevice);
												})
											.ToList();

					// The same total counter fact that GetXeroxCounter uses. It may be null, and
					// it takes part in the sanity maximum below. A missing result_is_color_capable
					// is treated as color capable.
					double? totalCoutnerDevice = param["temp.counters.totalcnt.facts"]["TotalCounter"].As<double?>();

					// if device is monochrome, they may not return color count
					bool deviceColorCapable = param.Get<bool?>("result_is_color_capable") ?? true;

					// Deduplicate counters 

					var dedupcounters = originalCounters.ToDictionary(c => c.Key, CounterKey.Comparer.Default);


					//Check what we have
					CounterValue sumBw = CounterValue.Zero;
					// The accumulators other than sumBw start as None, and each derived counter
					// below is published only when its accumulator HasValue. sumBw starts at Zero,
					// so it always has a value to publish.
					CounterValue prtTotal = CounterValue.None;
					CounterValue copyTotal = CounterValue.None;
					CounterValue prtCol = CounterValue.None;
					CounterValue prtBw = CounterValue.None;
					CounterValue prtDuplexBw = CounterValue.None;
					CounterValue prtDuplexCol = CounterValue.None;
					CounterValue scanADF = CounterValue.None;
					CounterValue scanHDD = CounterValue.None;
					CounterValue scanColor = CounterValue.None;


					// Walks the merged device list. Counters appended after the loop are not
					// visited, and one counter may feed several accumulators.
					foreach (Counter item in originalCounters)
					{
						FunctionType ft = item.Key.Type;
						ColorType color = item.Key.Color;
						DuplexMode dm = item.Key.Duplex;
						PaperSizeCategory ps = item.Key.Size;
						CounterUnit cu = item.Key.Unit;

						// Assigned, not summed: the device's own all-color, both-duplex click
						// total. If several counters match, the last one in list order wins.
						if (ft == FunctionType.total && color == ColorType.all && dm == DuplexMode.both && cu == CounterUnit.click)
						{
							sumBw = item.Value;
						}

						// Every print click counter of irrelevant size is summed, whatever its
						// color or duplex mode. For example, '1.20.3' at 800 and '1.20.29' at 200
						// give 1000.
						if (ft == FunctionType.print && ps == PaperSizeCategory.irrelevant && cu == CounterUnit.click)
						{
							prtTotal += item.Value;
						}

						// Copy clicks are summed the same way, across all colors.
						if (ft == FunctionType.copy && ps == PaperSizeCategory.irrelevant && cu == CounterUnit.click)
						{
							copyTotal += item.Value;
						}

						// IsPrinted decides which functions count as printed output. The color and
						// monochrome click totals feed the sanity sum after the loop.
						if (item.Key.IsPrinted && ps == PaperSizeCategory.irrelevant && cu == CounterUnit.click && color == ColorType.color)
						{
							prtCol += item.Value;
						}

						if (item.Key.IsPrinted && ps == PaperSizeCategory.irrelevant && cu == CounterUnit.click && color == ColorType.bw)
						{
							// The monochrome counterpart of the color click sum above.
							prtBw += item.Value;
						}

						if (item.Key.IsPrinted && ps == PaperSizeCategory.irrelevant && cu == CounterUnit.sheet && dm == DuplexMode.duplex && color == ColorType.all)
						{
							// Duplex sheets with color 'all' go to prtDuplexBw, and duplex sheets
							// with any specific color go to prtDuplexCol. Only the larger of the
							// two is published later.
							prtDuplexBw += item.Value;
						}

						if (item.Key.IsPrinted && ps == PaperSizeCategory.irrelevant && cu == CounterUnit.sheet && dm == DuplexMode.duplex && color != ColorType.all)
						{
							prtDuplexCol += item.Value;
						}

						if (ft == FunctionType.scanADF || ft == FunctionType.scanFlatbed)
						{
							// Three scan totals are gathered from different function families. The
							// largest is taken afterwards rather than their sum, so scans reported
							// by two families are not added together.
							scanADF += item.Value;
						}

						if (ft == FunctionType.scanToHDD || ft == FunctionType.scanToMail)
						{
							// Scans to disk and scans to mail share one accumulator.
							scanHDD += item.Value;
						}

						if (ft == FunctionType.scan && color != ColorType.all)
						{
							// Generic scan counters count only when they carry a specific color.
							scanColor += item.Value;
						}



					}
					// Sanity Check
					sumBw = CounterValue.Max((prtBw + prtCol), sumBw, totalCoutnerDevice);
					// After the sanity step, sumBw is the largest of the color plus monochrome
					// click sum, the device total and the total fact. For example, 800 + 200, 950
					// and 990 give 1000. On a device that is not color capable, that whole total
					// is taken as monochrome clicks.
					if (!deviceColorCapable)
					{
						prtBw = sumBw;
					}
					// Largest of the three scan accumulators, published below as the scan click
					// total.
					CounterValue scanTotal = CounterValue.Max(scanADF, scanHDD, scanColor);
					// Add missing data if necessary
					{
						Counter addCounter;
						// Presence is checked against dedupcounters, which was built from device
						// counters before any additions, so a derived counter is added only when
						// the device reported no counter with that key. The total click counter is
						// always built from sumBw.
						if (!dedupcounters.ContainsKey((addCounter = Counter.Make(CounterKey.Clicks.Total(), (double)sumBw, ValueFiability.calculated)).Key))
						{
							// Only the computed total is added here. A device total that already
							// exists stays as reported even when sumBw is larger.
							originalCounters.Add(addCounter);
						}

						// The remaining derived counters are added only when their accumulator has
						// a value, so a device without print or copy counters gets no zero entries
						// for them.
						if (prtTotal.HasValue && !dedupcounters.ContainsKey(CounterKey.Clicks.Print()))
						{
							originalCounters.Add(Counter.Make(CounterKey.Clicks.Print(), prtTotal.Value, ValueFiability.calculated));
						}

						if (copyTotal.HasValue && !dedupcounters.ContainsKey(CounterKey.Clicks.Copy()))
						{
							originalCounters.Add(Counter.Make(CounterKey.Clicks.Copy(), copyTotal.Value, ValueFiability.calculated));
						}

						// Color and monochrome click sums are stored under the total key, not the
						// print key.
						if (prtCol.HasValue && !dedupcounters.ContainsKey(CounterKey.Clicks.Total().InColor()))
						{
							originalCounters.Add(Counter.Make(CounterKey.Clicks.Total().InColor(), prtCol.Value, ValueFiability.calculated));
						}

						// On a monochrome device, prtBw now holds the full total, so it becomes
						// the monochrome click count when the device reported none.
						if (prtBw.HasValue && !dedupcounters.ContainsKey(CounterKey.Clicks.Total().InMonochrome()))
						{
							originalCounters.Add(Counter.Make(CounterKey.Clicks.Total().InMonochrome(), prtBw.Value, ValueFiability.calculated));
						}

						// Example: 300 duplex sheets under color 'all' and 250 under specific
						// colors publish 300.
						CounterValue prtDuplex = CounterValue.Max(prtDuplexBw, prtDuplexCol);
						if (prtDuplex.HasValue && !dedupcounters.ContainsKey(CounterKey.Sheets.Total().InDuplex()))
						{
							originalCounters.Add(Counter.Make(CounterKey.Sheets.Total().InDuplex(), prtDuplex.Value, ValueFiability.calculated));
						}

						// Scan clicks are stored under the generic scan key, even when they came
						// from mail or disk counters.
						if (scanTotal.HasValue && !dedupcounters.ContainsKey(CounterKey.Clicks.Scan()))
						{
							originalCounters.Add(Counter.Make(CounterKey.Clicks.Scan(), scanTotal.Value, ValueFiability.calculated));
						}
					}
					// The merged list is extended in place and returned; derived counters come
					// after the device counters.
					return Task.FromResult(
						DetectedValue.MakeGoodValue<List<Counter>>(originalCounters)
					);

				}
			};
			#endregion

		}

	}
}
