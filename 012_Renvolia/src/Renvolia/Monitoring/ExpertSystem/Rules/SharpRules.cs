/*
 * Detection rules for devices whose OEM result is "sharp". They read the device over SNMP and
 * produce capability flags, the host name, a model name and page counters. The rules share data
 * only through fact keys. GetSharpCapabilities stores a JSON object under temp.sharp.capabilities,
 * and four small rules copy its flags into result_is_* keys. The counter rules form a chain:
 * ignore.lifecycle.countersource, then temp.lifecycle.countersspecs, temp.counters.device,
 * temp.counters.masks and finally counters.values, each waiting on the key before it through its
 * Prerequisites. A static trie maps the counter names the device reports to CounterKey values.
 */
namespace Renvolia.Monitoring.ExpertSystem.Rules
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading.Tasks;
	using Renvolia.ExpertSystem;
	using Renvolia.Collections;
	using Renvolia.Monitoring.Common;
	using Renvolia.Monitoring.ExpertSystem.Helpers;
	using Renvolia.Networking.Snmp;
	using Renvolia.Serialization.Json;

	/// <summary>
	/// Holds no instance state; the only shared data is the static trie TrieCountersSnmp. Because
	/// GetRules is an iterator, each enumeration builds new MonitoringRule objects, so a caller
	/// that enumerates twice gets two separate sets of rules.
	/// </summary>
	public sealed class SharpRules : IMonitoringRuleSet
	{

		public string RuleSetName => "Sharp";

		/// <summary>
		/// Yields eleven rules in a fixed sequence. Each rule declares the fact keys it needs in
		/// Prerequisites, so data moves between rules only through those keys and the param bag.
		/// </summary>
		public IEnumerable<MonitoringRule> GetRules()
		{
			// Merges capability results found earlier with what the device reports in its type
			// table. It waits for all six temp_result_is_* keys to complete, so it can overlay
			// SNMP findings on top of them.
			yield return new MonitoringRule()
			{
				Id = "GetSharpCapabilities",
				Key = "temp.sharp.capabilities",
				Prerequisites = Prerequisite.And
				(
					Prerequisite.EqualTo("result_oem", "sharp", true),
					Prerequisite.Completed("temp_result_is_mfp", false),
					Prerequisite.Completed("temp_result_is_color_capable", false),
					Prerequisite.Completed("temp_result_is_duplex_capable", false),
					Prerequisite.Completed("temp_result_is_large_capable", false),
					Prerequisite.Completed("temp_result_is_scan_capable", false),
					Prerequisite.Completed("temp_result_is_fax_capable", false)
				),
				Reliability = 0.8,
				Execution = async (param, ctx, ct) =>
				{
					// A missing earlier result reads as null, so null means "not known yet" rather
					// than false until the JSON is built below.
					bool? isMfp = param.Get<bool?>("temp_result_is_mfp");
					bool? isColorCapable = param.Get<bool?>("temp_result_is_color_capable");
					bool? isDuplexCapable = param.Get<bool?>("temp_result_is_duplex_capable");
					bool? isLargeCapable = param.Get<bool?>("temp_result_is_large_capable");
					bool? isScanCapable = param.Get<bool?>("temp_result_is_scan_capable");
					bool? isFaxCapable = param.Get<bool?>("temp_result_is_fax_capable");

					// Lookup custom OIDs
					var oid = Oid.FromOid("1.3.6.1.4.1.2385.1.1.3.2.1.3");
					// Walks every row under the table column, so one device can report several
					// function types, one per row.
					var responses = await ctx.Snmp.Walk(oid, ct);
					// When the walk returns nothing, the flags keep their earlier values and only
					// the null-to-false conversion at the JSON step applies.
					if (responses.Count > 0)
					{
						foreach (var response in responses)
						{
							// Skips null or invalid rows instead of failing, so one bad varbind
							// does not discard the rest of the walk.
							if (response == null || !response.IsValid) continue;

							// The match is a case-insensitive substring test, so "Digital Copier
							// Unit" matches "Copier" just as "copier" alone does.
							var type = response.GetTrimmedStringOrEmpty();
							if (string.IsNullOrEmpty(type)) continue;

							// The checks form an else-if chain, so each row sets at most one group
							// of flags. For a row reading "Fax/Copier", the Copier branch runs and
							// sets isMfp and isScanCapable, but isFaxCapable is not set from that
							// row.
							if (type.IndexOf("Copier", StringComparison.OrdinalIgnoreCase) >= 0)
							{
								// Flags here are only ever set to true. A row can raise an earlier
								// false to true but never lower a true, so the SNMP walk can add
								// capabilities but cannot remove them.
								isMfp = true;
								isScanCapable = true;
							}
							else if (type.IndexOf("Scanner", StringComparison.OrdinalIgnoreCase) >= 0)
							{
								isMfp = true;
								isScanCapable = true;
							}
							else if (type.IndexOf("Fax", StringComparison.OrdinalIgnoreCase) >= 0)
							{
								// Only fax capability changes here; isMfp is left as it was, so a
								// device that reports only a fax row keeps whatever MFP result was
								// found earlier.
								isFaxCapable = true;
							}
						}

						//Apply default values if needed
						isDuplexCapable ??= false;
						isMfp ??= false;
						isScanCapable ??= false;
						isFaxCapable ??= false;
					}

					// Every flag is written as a plain bool, with null becoming false. The
					// consuming rules can therefore read any key and get a definite value.
					// isColorCapable and isLargeCapable come straight from the earlier results,
					// since the walk never touches them.
					var capabilities = new JsonObject
					{
						["isMFP"] = isMfp ?? false,
						["isColorCapable"] = isColorCapable ?? false,
						["isDuplexCapable"] = isDuplexCapable ?? false,
						["isLargeCapable"] = isLargeCapable ?? false,
						["isScanCapable"] = isScanCapable ?? false,
						["isFaxCapable"] = isFaxCapable ?? false,
					};

					// The whole object is stored under temp.sharp.capabilities with reliability
					// 0.8. The four rules that follow each read one field from it.
					return DetectedValue.MakePrettyGoodValue(capabilities);
				}
			};

			// Copies isScanCapable from the capabilities object into result_is_scan_capable. It
			// runs only once temp.sharp.capabilities exists.
			yield return new MonitoringRule()
			{
				Id = "SharpCanScan",
				Key = "result_is_scan_capable",
				Prerequisites = Prerequisite.Exists("temp.sharp.capabilities", false),
				Reliability = 1.0,
				Execution = (param, ctx, ct) =>
				{
					// Both the object and the field may be absent. The null-conditional access and
					// the ?? below turn either case into false, not an error.
					var capabilities = param.Get<JsonObject>("temp.sharp.capabilities");
					var isScanCapable = capabilities?.Get<bool?>("isScanCapable");

					// The value is already computed, so Task.FromResult wraps it and no
					// asynchronous work is needed.
					return Task.FromResult(DetectedValue.MakeGoodValue(isScanCapable ?? false));
				},
			};

			// Same pattern as the scan rule, for the isDuplexCapable field and
			// result_is_duplex_capable. A missing object or field gives false.
			yield return new MonitoringRule()
			{
				Id = "SharpCanDuplex",
				Key = "result_is_duplex_capable",
				Prerequisites = Prerequisite.Exists("temp.sharp.capabilities", false),
				Reliability = 1.0,
				Execution = (param, ctx, ct) =>
				{
					var capabilities = param.Get<JsonObject>("temp.sharp.capabilities");
					var isDuplexCapable = capabilities?.Get<bool?>("isDuplexCapable");

					return Task.FromResult(DetectedValue.MakeGoodValue(isDuplexCapable ?? false));
				},
			};

			// Same pattern for isFaxCapable into result_is_fax_capable. A missing object or field
			// gives false.
			yield return new MonitoringRule()
			{
				Id = "SharpCanFax",
				Key = "result_is_fax_capable",
				Prerequisites = Prerequisite.Exists("temp.sharp.capabilities", false),
				Reliability = 1.0,
				Execution = (param, ctx, ct) =>
				{
					var capabilities = param.Get<JsonObject>("temp.sharp.capabilities");
					var isFaxCapable = capabilities?.Get<bool?>("isFaxCapable");

					return Task.FromResult(DetectedValue.MakeGoodValue(isFaxCapable ?? false));
				},
			};

			// Same pattern for the isMFP field into result_is_mfp. The JSON key is spelled
			// "isMFP", so it must match the name used when the object was built above.
			yield return new MonitoringRule()
			{
				Id = "SharpIsMfp",
				Key = "result_is_mfp",
				Prerequisites = Prerequisite.Exists("temp.sharp.capabilities", false),
				Reliability = 1.0,
				Execution = (param, ctx, ct) =>
				{
					var capabilities = param.Get<JsonObject>("temp.sharp.capabilities");
					var isMfp = capabilities?.Get<bool?>("isMFP");

					return Task.FromResult(DetectedValue.MakeGoodValue(isMfp ?? false));
				},
			};

			// Reads the host name from the first child under the given table OID and stores it
			// under network.hostname.
			yield return new MonitoringRule()
			{
				Id = "GetSharpHostName",
				Key = "network.hostname",
				Prerequisites = Prerequisite.EqualTo("result_oem", "sharp", false),
				Reliability = 1.0,
				Execution = async (param, ctx, ct) =>
				{
					// GetFirstChild is used rather than a direct Get, so whichever row comes first
					// under this column supplies the name.
					var oid = Oid.FromOid("1.3.6.1.4.1.2385.1.1.1.2.1.8");
					var response = await ctx.Snmp.GetFirstChild(oid, ct);
					// No child means the device does not expose the table. The rule then reports
					// Invalid rather than an empty host name.
					if (response == null) return DetectedValue.Invalid;

					// Whitespace-only text trims to empty and is also treated as Invalid, so only
					// a non-empty trimmed name is stored.
					var data = response.GetTrimmedStringOrEmpty();
					return string.IsNullOrEmpty(data)
						? DetectedValue.Invalid
						: DetectedValue.MakeGoodValue(data);
				},
			};

			// Guesses the model name by majority vote over several OIDs fetched in one request.
			// Unlike the other rules, it is gated on result_vendor rather than result_oem, and it
			// stores a lower-case name under result_model with reliability 0.90.
			yield return new MonitoringRule()
			{
				Id = "GetSharpModel",
				Key = "result_model",
				Prerequisites = Prerequisite.EqualTo("result_vendor", "sharp", false),
				Reliability = 0.90,
				Execution = async (param, ctx, ct) =>
				{
					// Collect all possible name sources (most reliable first)
					var oids = new[]
					{
						Oid.FromOid("1.3.6.1.2.1.1.1.0"),
						Oid.FromOid("1.3.6.1.2.1.25.3.2.1.3.1"),
						Oid.FromOid("1.3.6.1.4.1.1536.1.3.5.4.4.0"),
						Oid.FromOid("1.3.6.1.4.1.2385.1.1.1.2.1.9.1"),
						Oid.FromOid("1.3.6.1.4.1.2385.1.1.3.2.1.1.1"),
						Oid.FromOid("1.3.6.1.4.1.2385.1.1.3.2.1.3.1"),
						Oid.FromOid("1.3.6.1.4.1.2385.2.1.3.2.1.4.13501.1302.1") // Sharp-specific model OID
					};

					// Single bulk request to fetch all candidates
					var responses = await ctx.Snmp.GetSnmpDataBlocks(oids, ct);
					// An empty response array means the bulk request gave nothing usable, so the
					// rule reports Invalid instead of voting on no data.
					if (responses.Length == 0) return DetectedValue.Invalid;

					// Extract valid strings, strip "sharp " prefix if present
					var possibleValues = responses
						.Select(p => p.GetValueAsString())
						.Where(data => !string.IsNullOrWhiteSpace(data))
						.Select(data => data.StartsWith("sharp ", StringComparison.OrdinalIgnoreCase)
							? data.Substring("sharp ".Length)
							: data)
						.ToList();

					// Blank or whitespace answers are dropped before counting, and a leading
					// "sharp " is removed case-insensitively. For example, "SHARP AB-100" and
					// "ab-100" become equal candidates. If every answer was blank, the list is
					// empty and the result is Invalid.
					if (possibleValues.Count == 0) return DetectedValue.Invalid;

					// Majority vote to determine most likely name
					var countedValues = possibleValues
						.Distinct(StringComparer.OrdinalIgnoreCase)
						.Select(s => new KeyValuePair<string, int>(
							s,
							possibleValues.Count(str => string.Equals(s, str, StringComparison.OrdinalIgnoreCase))
						))
						.OrderByDescending(kvp => kvp.Value)
						.ToList();

					// Candidates are compared case-insensitively. Given "AB-100", "ab-100",
					// "AB-100" and "Printer", the counts are AB-100:3 and Printer:1, and the
					// result is "ab-100". Distinct keeps the first spelling it meets, and
					// OrderByDescending is stable, so on a tie the candidate whose OID appears
					// earlier in the array wins.
					return DetectedValue.MakeGoodValue(countedValues[0].Key.ToLowerInvariant());
				},
			};

			// Decides whether counters should come from SNMP or another source. The choice is
			// stored under ignore.lifecycle.countersource, and the two SNMP counter rules below
			// run only when it equals SharpCntSource.SNMP. Like every counter rule here, it runs
			// only when temp.counters.totalcnt.haschanged is true.
			yield return new MonitoringRule()
			{
				Id = "GetSharpCounterSource",
				Key = "ignore.lifecycle.countersource",
				Prerequisites = Prerequisite.And
				(
					Prerequisite.EqualTo("result_oem", "sharp", true),
					Prerequisite.True("temp.counters.totalcnt.haschanged", false)
				),
				Reliability = 1.0,
				Execution = async (param, ctx, ct) =>
				{
					// This is the same column that GetSharpSnmpCounterSpecs walks later for
					// counter names.
					var oidMaskingTable = Oid.FromOid("1.3.6.1.4.1.2385.1.1.19.2.1.4");
					// The presence test needs only one row, so GetFirstChild is enough and a full
					// walk is avoided.
					var packetMasks = await ctx.Snmp.GetFirstChild(oidMaskingTable, ct);
					// Any child at all selects SNMP. A null answer, whether because the table is
					// missing or the request returned nothing, selects SOAP.
					return DetectedValue.MakeGoodValue(packetMasks == null ? SharpCntSource.SOAP : SharpCntSource.SNMP);
				},
			};

			// Builds the list of counter OIDs to read. Each name row in the walked column is
			// matched against TrieCountersSnmp, and the row's index is used to point at the value
			// column of the same table. The list is stored under temp.lifecycle.countersspecs.
			yield return new MonitoringRule()
			{
				Id = "GetSharpSnmpCounterSpecs",
				Key = "temp.lifecycle.countersspecs",
				Prerequisites = Prerequisite.And
				(
					Prerequisite.EqualTo("result_oem", "sharp", true),
					Prerequisite.EqualTo("ignore.lifecycle.countersource", SharpCntSource.SNMP, false),
					Prerequisite.True("temp.counters.totalcnt.haschanged", false)
				),
				Reliability = 0.75,
				Execution = async (param, ctx, ct) =>
				{
					// Each entry pairs the full value OID, as text, with the CounterKey the name
					// maps to. GetSharpSnmpCounters keeps this pairing by position when it reads
					// the values.
					var resultAct = new List<(string Oid, CounterKey Key)>();
					var dones = await ctx.Snmp.Walk(Oid.FromOid("1.3.6.1.4.1.2385.1.1.19.2.1.4"), ct);
					// An empty walk makes the rule Invalid. A walk whose rows all fail to match
					// still returns an empty list as a good value, which the next rule then
					// rejects.
					if (dones.Count == 0)
						return DetectedValue.Invalid;
					foreach (var done in dones)
					{
						// Rows that are null, invalid or empty are skipped, so they never reach
						// the name lookup.
						if (done ==null || !done.IsValid || done.IsEmpty)
							continue;
						//parse counter name
						var name = done.GetTrimmedStringOrEmpty();
						// The lookup is case-insensitive. The trie lowers keys when built, and the
						// name is lowered here, so "PRINTS" finds the "Prints" entry. Names not in
						// the trie are skipped, and their counters are never read.
						if (!TrieCountersSnmp.TryGetValue(name.ToLowerInvariant(), out CounterKey key))
							continue;
						//get counter
						var nodes= done.GetOid(0).GetNodes(); 
						// An OID with fewer than three components cannot supply an index, so the
						// row is dropped rather than indexing out of range.
						if(nodes == null || nodes.Length < 3)
							continue;
						// Joins the last three components with dots. For a row OID ending in
						// .4.1.5.7, this gives "1.5.7".
						var three =nodes[nodes.Length-3]+"."+ nodes[nodes.Length - 2] + "." + nodes[nodes.Length - 1];
						// Appends that index to the value column. The name column ends in .4 and
						// the value column in .3, so the example row becomes ...19.2.1.3.1.5.7.
						resultAct.Add(("1.3.6.1.4.1.2385.1.1.19.2.1.3."+three,key)); 
					}
					// The list can contain two entries with equal keys when two device names map
					// to the same CounterKey, as the fax and I-Fax entries in the trie do.
					return DetectedValue.MakeGoodValue(resultAct);
				}
			};
			 
			// Reads the counter values named by temp.lifecycle.countersspecs and stores them as
			// Counter objects under temp.counters.device. OIDs whose answer is null are retried,
			// up to five rounds in all.
			yield return new MonitoringRule()
			{
				Id = "GetSharpSnmpCounters",
				Key = "temp.counters.device",
				Prerequisites = Prerequisite.And
				(
					Prerequisite.Exists("temp.lifecycle.countersspecs", true),
					Prerequisite.EqualTo("result_oem", "sharp", true),
					Prerequisite.EqualTo("ignore.lifecycle.countersource", SharpCntSource.SNMP, true),
					Prerequisite.True("temp.counters.totalcnt.haschanged", false)
				),
				Reliability = 0.75,
				Execution = async (param, ctx, ct) =>
				{
					// The list type must match what GetSharpSnmpCounterSpecs stored, a list of
					// (Oid, Key) tuples. Otherwise Get cannot return it as this type.
					var specs = param.Get<List<(string Oid, CounterKey Key)>>("temp.lifecycle.countersspecs");
					// A missing or empty spec list gives Invalid, so an empty walk result never
					// turns into an empty counter set.
					if (specs == null || specs.Count == 0)
						return DetectedValue.Invalid;
					var counters = new List<Counter>();
					// The retry counter counts request rounds, not single OIDs. The first request
					// is round 0, so at most five requests are sent in total.
					var retry = 0;
					// The loop ends as soon as every spec has been answered, or after the fifth
					// round even if some are still pending.
					while (specs.Count > 0 && retry < 5)
					{
						// Only the specs still pending are requested each round. The response
						// array is read by index against specs, so it must come back in request
						// order.
						var resps = await ctx.Snmp.GetSnmpDataBlocks(specs.Select(kv => Oid.FromOid(kv.Oid)), ct);
						// An empty response array in any round aborts the whole rule with Invalid,
						// even if earlier rounds already collected counters.
						if (resps.Length == 0)
							return DetectedValue.Invalid;

						// Collects the specs whose answer was null this round. They become the
						// request list for the next round.
						var remains = new List<(string Oid, CounterKey Key)>();
						for (int i = 0; i < resps.Length; i++)
						{
							var resp = resps[i];
							// A null answer is retried. A non-null answer that cannot be read as
							// Int32 is neither retried nor stored, so that counter is dropped for
							// good.
							if (resp.IsNull)
								remains.Add((specs[i]));
							else if (resp.TryGetValueAsInt32(out int vInt))
								counters.Add(Counter.Make(specs[i].Key, vInt, ValueFiability.fromDevice));
						}
						// Replacing specs keeps the index pairing correct: the next request and
						// its responses both follow the order of remains.
						specs = remains;
						++retry;
					}
					// All or nothing: if any spec is still null after the last round, the
					// collected counters are thrown away and the result is Invalid. With three
					// specs and one null in all five rounds, nothing is stored.
					return specs.Count > 0
						? DetectedValue.Invalid
						: DetectedValue.MakeGoodValue(counters);
				}
			};

			// Builds eight CounterMask objects, one for each derived counter (total, print, copy,
			// color total, scan, mono print, color print, mono copy, color copy). Where a counter
			// has more than one possible source, the rule sums the device counters of each source
			// and picks the mask for the source with the larger sum. The masks are stored under
			// temp.counters.masks for CorrectSharpCounters.
			yield return new MonitoringRule()
			{
				Id = "GetSharpCounterMasks",
				Key = "temp.counters.masks",
				Prerequisites = Prerequisite.And
				(
					Prerequisite.Exists("temp.counters.device", false),
					Prerequisite.EqualTo("result_oem", "sharp", true),
					Prerequisite.True("temp.counters.totalcnt.haschanged", false)
				),
				Reliability = 1.0,
				Execution = (param, ctx, ct) =>
				{
					// Sums are kept as doubles, and each starts at zero. Every test below requires
					// Duplex both, Coverage unknown and Unit click, so counters with other
					// values for these never add to any sum.
					var foundCounters = param.Get<List<Counter>>("temp.counters.device", true);
					//extract counters
					double totalCnt = 0, printCnt = 0, copyCnt = 0;
					// printColor is the sum of print-type counters with any color except all.
					// printColored adds only the four named color values, so a bw print counter
					// goes into printColor but not printColored.
					double printBw = 0, printColor = 0, printColored = 0;
					double copyBw = 0, copyColor = 0;
					double scanCnt = 0, scanBw = 0, scanColor = 0;
					double faxOut = 0, faxIn = 0;
					double hddBw = 0, hddColor = 0;
					// Each counter is checked against every test below, so one counter can add to
					// several sums. A copy counter with color all, for example, adds to printCnt,
					// copyCnt and copyBw.
					foreach (var cnt in foundCounters)
					{
						var key = cnt.Key;
						// The total test places no condition on Color. With "Black & White Total
						// Count" at 600 and "Full Color Total Count" at 400, totalCnt is 1000.
						if (key.Type == FunctionType.total && key.Duplex == DuplexMode.both && key.Coverage == Coverage.unknown && key.Unit == CounterUnit.click)
							totalCnt = totalCnt + cnt.Value;
						// printCnt sums the all-color counters of six function types. With Prints
						// 500, Copies 300 and Fax Receive 50, it is 850.
						if ((key.Type == FunctionType.directPrint || key.Type == FunctionType.report || key.Type == FunctionType.copy || key.Type == FunctionType.faxIn || key.Type == FunctionType.hddPrint || key.Type == FunctionType.usbPrint)
							&& key.Duplex == DuplexMode.both && key.Coverage == Coverage.unknown && key.Unit == CounterUnit.click && key.Color == ColorType.all)
							printCnt = printCnt + cnt.Value;
						// copyCnt uses a different set of types from printCnt: print instead of
						// directPrint, and no hddPrint or usbPrint. With the figures above, Copies
						// 300 plus Fax Receive 50 gives 350.
						if ((key.Type == FunctionType.print || key.Type == FunctionType.report || key.Type == FunctionType.copy || key.Type == FunctionType.faxIn)
							&& key.Duplex == DuplexMode.both && key.Coverage == Coverage.unknown && key.Unit == CounterUnit.click && key.Color == ColorType.all)
							copyCnt = copyCnt + cnt.Value;
						// printBw is the all-color total of the three direct print paths. It is
						// compared against printColor to choose maskP below.
						if ((key.Type == FunctionType.directPrint || key.Type == FunctionType.usbPrint || key.Type == FunctionType.hddPrint)
							&& key.Duplex == DuplexMode.both && key.Coverage == Coverage.unknown && key.Unit == CounterUnit.click && key.Color == ColorType.all)
							printBw = printBw + cnt.Value;
						if (key.Type == FunctionType.print
							&& key.Duplex == DuplexMode.both && key.Coverage == Coverage.unknown && key.Unit == CounterUnit.click && key.Color != ColorType.all)
							printColor = printColor + cnt.Value;
						// copyBw takes only the copy counter whose color is all. copyColor, below,
						// takes every other copy color, bw included. So B&W 200 plus Full Color
						// 100 gives copyColor 300.
						if (key.Type == FunctionType.copy
							&& key.Duplex == DuplexMode.both && key.Coverage == Coverage.unknown && key.Unit == CounterUnit.click && key.Color == ColorType.all)
							copyBw = copyBw + cnt.Value;
						if (key.Type == FunctionType.copy
							&& key.Duplex == DuplexMode.both && key.Coverage == Coverage.unknown && key.Unit == CounterUnit.click && key.Color != ColorType.all)
							copyColor = copyColor + cnt.Value;
						// scanCnt is the all-color scan counter. scanColor, below, sums the
						// per-color scan counters, for example B&W Scanner 40 plus Full Color
						// Scanner 10 gives 50.
						if (key.Type == FunctionType.scan
							&& key.Duplex == DuplexMode.both && key.Coverage == Coverage.unknown && key.Unit == CounterUnit.click && key.Color == ColorType.all)
							scanCnt = scanCnt + cnt.Value;
						if (key.Type == FunctionType.scan
							&& key.Duplex == DuplexMode.both && key.Coverage == Coverage.unknown && key.Unit == CounterUnit.click && key.Color != ColorType.all)
							scanColor = scanColor + cnt.Value;
						// Despite its name, faxOut sums the all-color scanToHDD and scanToMail
						// counters, for example Scan to HDD 30 plus Scan to E-mail/FTP 15 gives
						// 45. In C#, && binds tighter than ||, so each type carries its own full
						// set of conditions.
						if (key.Type == FunctionType.scanToHDD
							&& key.Duplex == DuplexMode.both && key.Coverage == Coverage.unknown && key.Unit == CounterUnit.click && key.Color == ColorType.all
							|| key.Type == FunctionType.scanToMail
							&& key.Duplex == DuplexMode.both && key.Coverage == Coverage.unknown && key.Unit == CounterUnit.click && key.Color == ColorType.all)
							faxOut = faxOut + cnt.Value;
						// faxIn sums the non-all color counters of the same two scan destinations,
						// for example B&W Scan to HDD 20. It competes with the three sums above to
						// choose maskScn.
						if (key.Type == FunctionType.scanToHDD
							&& key.Duplex == DuplexMode.both && key.Coverage == Coverage.unknown && key.Unit == CounterUnit.click && key.Color != ColorType.all
							|| key.Type == FunctionType.scanToMail
							&& key.Duplex == DuplexMode.both && key.Coverage == Coverage.unknown && key.Unit == CounterUnit.click && key.Color != ColorType.all)
							faxIn = faxIn + cnt.Value;
						// scanBw sums bw counters of FunctionType.print and is compared with hddBw
						// to choose maskM, the mono print mask.
						if (key.Type == FunctionType.print
							&& key.Duplex == DuplexMode.both && key.Coverage == Coverage.unknown && key.Unit == CounterUnit.click && key.Color == ColorType.bw)
							scanBw = scanBw + cnt.Value;
						if (key.Type == FunctionType.directPrint
							&& key.Duplex == DuplexMode.both && key.Coverage == Coverage.unknown && key.Unit == CounterUnit.click && key.Color == ColorType.bw
							|| key.Type == FunctionType.usbPrint
							&& key.Duplex == DuplexMode.both && key.Coverage == Coverage.unknown && key.Unit == CounterUnit.click && key.Color == ColorType.bw
							|| key.Type == FunctionType.hddPrint
							&& key.Duplex == DuplexMode.both && key.Coverage == Coverage.unknown && key.Unit == CounterUnit.click && key.Color == ColorType.bw)
							hddBw = hddBw + cnt.Value;
						// printColored and hddColor accept only fourColors, monoColor, twoColors
						// and threeColors. A counter keyed ColorType.color adds to neither.
						if (key.Type == FunctionType.print
							&& key.Duplex == DuplexMode.both && key.Coverage == Coverage.unknown && key.Unit == CounterUnit.click
							&& (key.Color == ColorType.fourColors || key.Color == ColorType.monoColor || key.Color == ColorType.twoColors || key.Color == ColorType.threeColors || key.Color == ColorType.fourColors))
							printColored = printColored + cnt.Value;
						if (key.Type == FunctionType.directPrint
							&& key.Duplex == DuplexMode.both && key.Coverage == Coverage.unknown && key.Unit == CounterUnit.click
							&& (key.Color == ColorType.fourColors || key.Color == ColorType.monoColor || key.Color == ColorType.twoColors || key.Color == ColorType.threeColors || key.Color == ColorType.fourColors)
							|| key.Type == FunctionType.usbPrint
							&& key.Duplex == DuplexMode.both && key.Coverage == Coverage.unknown && key.Unit == CounterUnit.click
							&& (key.Color == ColorType.fourColors || key.Color == ColorType.monoColor || key.Color == ColorType.twoColors || key.Color == ColorType.threeColors || key.Color == ColorType.fourColors)
							|| key.Type == FunctionType.hddPrint
							&& key.Duplex == DuplexMode.both && key.Coverage == Coverage.unknown && key.Unit == CounterUnit.click
							&& (key.Color == ColorType.fourColors || key.Color == ColorType.monoColor || key.Color == ColorType.twoColors || key.Color == ColorType.threeColors || key.Color == ColorType.fourColors))
							hddColor = hddColor + cnt.Value;
					}
					//create counter
					var masks = new List<CounterMask>();
					// All masks share Coverage unknown, Duplex both and Unit click, the same
					// conditions the sums test, so a mask takes in exactly the kind of counter its
					// sum counted.
					var maskT = new CounterMask { Key = CounterKey.Clicks.Total() };
					// With totalCnt 1000, printCnt 850 and copyCnt 350, the device total counters
					// are used. If there were no total counters, totalCnt would be 0 and the 850
					// would select the print-path set. Ties go to the earlier branch, so when all
					// three are zero the total branch is taken.
					if (totalCnt >= printCnt && totalCnt >= copyCnt)
					{
						maskT.CoverageMask = new HashSet<Coverage> { Coverage.unknown };
						maskT.DuplexMask = new HashSet<DuplexMode> { DuplexMode.both };
						maskT.UnitMask = new HashSet<CounterUnit> { CounterUnit.click };
						maskT.FunctionMask = new HashSet<FunctionType> { FunctionType.total };
					}
					else if (printCnt > totalCnt && printCnt >= copyCnt)
					{
						maskT.CoverageMask = new HashSet<Coverage> { Coverage.unknown };
						maskT.DuplexMask = new HashSet<DuplexMode> { DuplexMode.both };
						maskT.UnitMask = new HashSet<CounterUnit> { CounterUnit.click };
						maskT.FunctionMask = new HashSet<FunctionType> { FunctionType.directPrint, FunctionType.report, FunctionType.copy, FunctionType.faxIn, FunctionType.hddPrint, FunctionType.usbPrint };
						maskT.ColorMask = new HashSet<ColorType> { ColorType.all };
					}
					else
					{
						maskT.CoverageMask = new HashSet<Coverage> { Coverage.unknown };
						maskT.DuplexMask = new HashSet<DuplexMode> { DuplexMode.both };
						maskT.UnitMask = new HashSet<CounterUnit> { CounterUnit.click };
						maskT.FunctionMask = new HashSet<FunctionType> { FunctionType.print, FunctionType.report, FunctionType.copy, FunctionType.faxIn };
						maskT.ColorMask = new HashSet<ColorType> { ColorType.all };
					}
					masks.Add(maskT);
					var maskP = new CounterMask { Key = CounterKey.Clicks.Print() };
					// When printColor and printBw are both 0, the >= picks the print branch. With
					// printBw 520 from Prints 500 and document filing 20, the direct print paths
					// are used instead.
					if (printColor >= printBw)
					{
						maskP.CoverageMask = new HashSet<Coverage> { Coverage.unknown };
						maskP.DuplexMask = new HashSet<DuplexMode> { DuplexMode.both };
						maskP.UnitMask = new HashSet<CounterUnit> { CounterUnit.click };
						maskP.FunctionMask = new HashSet<FunctionType> { FunctionType.print };
						maskP.ColorMask = new HashSet<ColorType> { ColorType.all };
					}
					else
					{
						maskP.CoverageMask = new HashSet<Coverage> { Coverage.unknown };
						maskP.DuplexMask = new HashSet<DuplexMode> { DuplexMode.both };
						maskP.UnitMask = new HashSet<CounterUnit> { CounterUnit.click };
						maskP.FunctionMask = new HashSet<FunctionType> { FunctionType.directPrint, FunctionType.hddPrint, FunctionType.usbPrint };
						maskP.ColorMask = new HashSet<ColorType> { ColorType.all };
					}
					masks.Add(maskP);
					var maskCnt = new CounterMask { Key = CounterKey.Clicks.Copy() };
					// Both branches filter on FunctionType.copy and differ only in color. With
					// copyBw 300 and copyColor 300, the tie selects ColorType.all.
					if (copyBw >= copyColor)
					{
						maskCnt.CoverageMask = new HashSet<Coverage> { Coverage.unknown };
						maskCnt.DuplexMask = new HashSet<DuplexMode> { DuplexMode.both };
						maskCnt.UnitMask = new HashSet<CounterUnit> { CounterUnit.click };
						maskCnt.FunctionMask = new HashSet<FunctionType> { FunctionType.copy };
						maskCnt.ColorMask = new HashSet<ColorType> { ColorType.all };
					}
					else
					{
						maskCnt.CoverageMask = new HashSet<Coverage> { Coverage.unknown };
						maskCnt.DuplexMask = new HashSet<DuplexMode> { DuplexMode.both };
						maskCnt.UnitMask = new HashSet<CounterUnit> { CounterUnit.click };
						maskCnt.FunctionMask = new HashSet<FunctionType> { FunctionType.copy };
						maskCnt.ColorMask = new HashSet<ColorType>(Enum.GetValues(typeof(ColorType)).Cast<ColorType>().Where(c => c != ColorType.all));
					}
					masks.Add(maskCnt);
					// Fixed mask with no comparison. It adds up total counters in every color
					// except all and bw, so the four color totals make up the color total.
					var maskCol = new CounterMask { Key = CounterKey.Clicks.Total().InColor() };
					maskCol.CoverageMask = new HashSet<Coverage> { Coverage.unknown };
					maskCol.DuplexMask = new HashSet<DuplexMode> { DuplexMode.both };
					maskCol.UnitMask = new HashSet<CounterUnit> { CounterUnit.click };
					maskCol.FunctionMask = new HashSet<FunctionType> { FunctionType.total };
					// The color set is built from the enum at runtime, so a ColorType value added
					// later is included automatically unless it is all or bw.
					maskCol.ColorMask = new HashSet<ColorType>(Enum.GetValues(typeof(ColorType)).Cast<ColorType>().Where(c => c != ColorType.all && c != ColorType.bw));
					masks.Add(maskCol);
					var maskScn = new CounterMask { Key = CounterKey.Clicks.Scan() };
					// The four branches compare scanCnt, scanColor, faxOut and faxIn. The largest
					// wins, and on a tie the earlier branch wins. With 0, 50, 45 and 20, the
					// second branch is taken and per-color scan counters are summed.
					if (scanCnt >= scanColor && scanCnt >= faxOut && scanCnt >= faxIn)
					{
						maskScn.CoverageMask = new HashSet<Coverage> { Coverage.unknown };
						maskScn.DuplexMask = new HashSet<DuplexMode> { DuplexMode.both };
						maskScn.UnitMask = new HashSet<CounterUnit> { CounterUnit.click };
						maskScn.FunctionMask = new HashSet<FunctionType> { FunctionType.scan };
						maskScn.ColorMask = new HashSet<ColorType> { ColorType.all };
					}
					else if (scanColor > scanCnt && scanColor >= faxOut && scanColor >= faxIn)
					{
						maskScn.CoverageMask = new HashSet<Coverage> { Coverage.unknown };
						maskScn.DuplexMask = new HashSet<DuplexMode> { DuplexMode.both };
						maskScn.UnitMask = new HashSet<CounterUnit> { CounterUnit.click };
						maskScn.FunctionMask = new HashSet<FunctionType> { FunctionType.scan };
						// The color set here comes from integers cast to ColorType, not from
						// Enum.GetValues, so its contents depend on how the enum's values are
						// numbered.
						maskScn.ColorMask = new HashSet<ColorType>(Enumerable.Range(0, 10).Cast<ColorType>());
					}
					else if (faxOut > scanCnt && faxOut > scanColor && faxOut >= faxIn)
					{
						maskScn.CoverageMask = new HashSet<Coverage> { Coverage.unknown };
						maskScn.DuplexMask = new HashSet<DuplexMode> { DuplexMode.both };
						maskScn.UnitMask = new HashSet<CounterUnit> { CounterUnit.click };
						maskScn.FunctionMask = new HashSet<FunctionType> { FunctionType.scanToHDD, FunctionType.scanToMail };
						maskScn.ColorMask = new HashSet<ColorType> { ColorType.all };
					}
					else if (faxIn > scanCnt && faxIn > scanColor && faxIn > faxOut)
					{
						maskScn.CoverageMask = new HashSet<Coverage> { Coverage.unknown };
						maskScn.DuplexMask = new HashSet<DuplexMode> { DuplexMode.both };
						maskScn.UnitMask = new HashSet<CounterUnit> { CounterUnit.click };
						maskScn.FunctionMask = new HashSet<FunctionType> { FunctionType.scanToHDD, FunctionType.scanToMail };
						maskScn.ColorMask = new HashSet<ColorType>(Enum.GetValues(typeof(ColorType)).Cast<ColorType>().Where(c => c != ColorType.all));
					}
					masks.Add(maskScn);
					var maskM = new CounterMask { Key = CounterKey.Clicks.Print().InMonochrome() };
					// Chooses between print bw counters and bw counters from the three direct
					// print paths for the mono print total. A tie, including 0 against 0, keeps
					// FunctionType.print.
					if (scanBw >= hddBw)
					{
						maskM.CoverageMask = new HashSet<Coverage> { Coverage.unknown };
						maskM.DuplexMask = new HashSet<DuplexMode> { DuplexMode.both };
						maskM.UnitMask = new HashSet<CounterUnit> { CounterUnit.click };
						maskM.FunctionMask = new HashSet<FunctionType> { FunctionType.print };
						maskM.ColorMask = new HashSet<ColorType> { ColorType.bw };
					}
					else
					{
						maskM.CoverageMask = new HashSet<Coverage> { Coverage.unknown };
						maskM.DuplexMask = new HashSet<DuplexMode> { DuplexMode.both };
						maskM.UnitMask = new HashSet<CounterUnit> { CounterUnit.click };
						maskM.FunctionMask = new HashSet<FunctionType> { FunctionType.directPrint, FunctionType.usbPrint, FunctionType.hddPrint };
						maskM.ColorMask = new HashSet<ColorType> { ColorType.bw };
					}
					masks.Add(maskM);
					var maskC = new CounterMask { Key = CounterKey.Clicks.Print().InColor() };
					// Both branches accept the same four colors and differ only in the function
					// set. With printColored 0 and hddColor 120, the direct print paths are used.
					if (printColored >= hddColor)
					{
						maskC.CoverageMask = new HashSet<Coverage> { Coverage.unknown };
						maskC.DuplexMask = new HashSet<DuplexMode> { DuplexMode.both };
						maskC.UnitMask = new HashSet<CounterUnit> { CounterUnit.click };
						maskC.FunctionMask = new HashSet<FunctionType> { FunctionType.print };
						maskC.ColorMask = new[] { ColorType.fourColors, ColorType.monoColor, ColorType.twoColors, ColorType.threeColors }.ToHashSet();
					}
					else
					{
						maskC.CoverageMask = new HashSet<Coverage> { Coverage.unknown };
						maskC.DuplexMask = new HashSet<DuplexMode> { DuplexMode.both };
						maskC.UnitMask = new HashSet<CounterUnit> { CounterUnit.click };
						maskC.FunctionMask = new HashSet<FunctionType> { FunctionType.directPrint, FunctionType.usbPrint, FunctionType.hddPrint };
						maskC.ColorMask = new[] { ColorType.fourColors, ColorType.monoColor, ColorType.twoColors, ColorType.threeColors }.ToHashSet();
					}
					masks.Add(maskC);
					// The mono and color copy masks are fixed and involve no comparison. Each
					// filters on FunctionType.copy and one color set.
					var maskBw = new CounterMask { Key = CounterKey.Clicks.Copy().InMonochrome() };
					maskBw.ColorMask = new HashSet<ColorType> { ColorType.bw };
					maskBw.CoverageMask = new HashSet<Coverage> { Coverage.unknown };
					maskBw.DuplexMask = new HashSet<DuplexMode> { DuplexMode.both };
					maskBw.FunctionMask = new HashSet<FunctionType> { FunctionType.copy };
					maskBw.UnitMask = new HashSet<CounterUnit> { CounterUnit.click };
					masks.Add(maskBw);
					var maskCl = new CounterMask { Key = CounterKey.Clicks.Copy().InColor() };
					maskCl.ColorMask = new HashSet<ColorType> { ColorType.fourColors, ColorType.monoColor, ColorType.twoColors, ColorType.threeColors };
					maskCl.CoverageMask = new HashSet<Coverage> { Coverage.unknown };
					maskCl.DuplexMask = new HashSet<DuplexMode> { DuplexMode.both };
					maskCl.FunctionMask = new HashSet<FunctionType> { FunctionType.copy };
					maskCl.UnitMask = new HashSet<CounterUnit> { CounterUnit.click };
					masks.Add(maskCl);
					return Task.FromResult(DetectedValue.MakeGoodValue(masks));
				},
			};

			// Fills the counter set out with derived values and stores the final list under
			// counters.values. It needs the device counters, the masks, and the completion of
			// temp.counters.totalcnt.facts, whose TotalCounter replaces the clicks total at the
			// end.
			yield return new MonitoringRule()
			{
				Id = "CorrectSharpCounters",
				Key = "counters.values",
				Prerequisites = Prerequisite.And
				(
					Prerequisite.Completed("temp.counters.totalcnt.facts", false),
					Prerequisite.Exists("temp.counters.device", false),
					Prerequisite.Exists("temp.counters.masks", true),
					Prerequisite.EqualTo("result_oem", "sharp", true),
					Prerequisite.True("temp.counters.totalcnt.haschanged", false)
				),
				Reliability = 1.0,
				Execution = (param, ctx, ct) =>
				{
					// Duplicate keys are allowed in this list. The GroupBy below keeps the first
					// counter for each key, so if "Fax Send" and "I-Fax Send Count" both report,
					// the dictionary holds only the first one.
					var csts = param.Get<List<Counter>>("temp.counters.device", true);
					var dicoCounters = csts.GroupBy(c => c.Key).ToDictionary(c => c.Key, c => c.First());
					var masks = param.Get<List<CounterMask>>("temp.counters.masks");
					// Without masks there is nothing to derive, so the rule reports Invalid rather
					// than passing the raw device counters on.
					if (masks == null || masks.Count == 0)
						return Task.FromResult(DetectedValue.Invalid);
					// A mask is used only when the device did not already report a counter with
					// that key. A reported value is kept, and the mask is not computed for it.
					masks = masks.Where(m => !dicoCounters.ContainsKey(m.Key)).ToList();
					foreach (var mask in masks)
					{
						// Each mask is reset before every counter is offered to it, so
						// AddValueIfMatches accumulates from a known start each time this rule
						// runs.
						mask.RestetVal();
						foreach (var cnt in csts)
							mask.AddValueIfMatches(cnt);
					}
					//add counters
					var cntRes = masks.Select(m => m.ReturnCounter()).ToList();
					// The derived counters are appended after the device counters in the same
					// list, so the next step filters both kinds together.
					csts.AddRange(cntRes);
					//Remove zero counters
					var nonZeroCounters = new CounterMap(csts.Where(c => c.Value > 0));
					// The indexer chain reads TotalCounter from the facts result as a nullable
					// double. It is set after the zero filter, so it is applied even though
					// derived counters of zero are dropped.
					var facts = param["temp.counters.totalcnt.facts"]["TotalCounter"].As<double?>();
					// TrySet writes the clicks total from the facts value with
					// ValueFiability.fromDevice. Whether a null facts value leaves the earlier
					// total in place depends on TrySet.
					nonZeroCounters.TrySet(CounterKey.Clicks.Total(), facts, ValueFiability.fromDevice);
					// The counters are read back out of the CounterMap, so the stored list
					// reflects any change TrySet made to the total.
					return Task.FromResult(DetectedValue.MakeGoodValue(nonZeroCounters.GetCounters()));
				}
			};
		}

		/// <summary>
		/// The two values GetSharpCounterSource can store. The SNMP counter rules compare against
		/// SNMP, so SOAP just stops those rules from running.
		/// </summary>
		private enum SharpCntSource
		{
			SOAP,
			SNMP,
		}
		/// <summary>
		/// Built once, when the class is first used, and shared by every call. Lookups in
		/// GetSharpSnmpCounterSpecs never change it.
		/// </summary>
		internal static Trie<string, char, CounterKey> TrieCountersSnmp { get; } = GetTrieCountersSnmp();

		/// <summary>
		/// Every name maps to a CounterKey of seven parts: function, paper size category, page size
		/// (always None here), color, duplex, coverage and unit. Names with "(Postcard)" or "(A3 or
		/// above)" use smallSize or bigSize with page units. The rest use irrelevant size with
		/// click units.
		/// </summary>
		private static Trie<string, char, CounterKey> GetTrieCountersSnmp()
		{
			// The key selector lowers each name, so entries are stored in lower case. The lookup
			// side must lower its input too, as GetSharpSnmpCounterSpecs does.
			var t = new TrieBuilder<string, char, CounterKey>(s => s.ToLowerInvariant());
			//copy
			t.Add("Duplex",new CounterKey(FunctionType.total, PaperSizeCategory.irrelevant, PageSize.None, ColorType.all, DuplexMode.duplex, Coverage.unknown, CounterUnit.sheet));
			// The five plain color totals all use FunctionType.total, Duplex both, Coverage
			// unknown and click units. This is exactly what totalCnt adds up in
			// GetSharpCounterMasks, so these entries feed the total mask.
			t.Add("Black & White Total Count", new CounterKey(FunctionType.total, PaperSizeCategory.irrelevant, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.unknown, CounterUnit.click));
			t.Add("Full Color Total Count", new CounterKey(FunctionType.total, PaperSizeCategory.irrelevant, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.unknown, CounterUnit.click));
			t.Add("Single Color Total Count", new CounterKey(FunctionType.total, PaperSizeCategory.irrelevant, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.unknown, CounterUnit.click));
			t.Add("Two Color Total Count", new CounterKey(FunctionType.total, PaperSizeCategory.irrelevant, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.unknown, CounterUnit.click));
			t.Add("Three Color Total Count", new CounterKey(FunctionType.total, PaperSizeCategory.irrelevant, PageSize.None, ColorType.threeColors, DuplexMode.both, Coverage.unknown, CounterUnit.click));
			// Postcard counters use page units, not clicks. Every sum in GetSharpCounterMasks
			// requires click units, so these entries are read and stored but never counted in a
			// mask.
			t.Add("Black & White Total Count (Postcard)", new CounterKey(FunctionType.total, PaperSizeCategory.smallSize, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.unknown, CounterUnit.page));
			t.Add("Full Color Total Count (Postcard)", new CounterKey(FunctionType.total, PaperSizeCategory.smallSize, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.unknown, CounterUnit.page));
			t.Add("Two Color Total Count (Postcard)", new CounterKey(FunctionType.total, PaperSizeCategory.smallSize, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.unknown, CounterUnit.page));
			t.Add("Single Color Total Count (Postcard)", new CounterKey(FunctionType.total, PaperSizeCategory.smallSize, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.unknown, CounterUnit.page));
			t.Add("Black & White Total Count (A3 or above)", new CounterKey(FunctionType.total, PaperSizeCategory.bigSize, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.unknown, CounterUnit.page));
			t.Add("Full Color Total Count (A3 or above)", new CounterKey(FunctionType.total, PaperSizeCategory.bigSize, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.unknown, CounterUnit.page));
			t.Add("Two Color Total Count (A3 or above)", new CounterKey(FunctionType.total, PaperSizeCategory.bigSize, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.unknown, CounterUnit.page));
			t.Add("Single Color Total Count (A3 or above)", new CounterKey(FunctionType.total, PaperSizeCategory.bigSize, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.unknown, CounterUnit.page));
			// Coverage-graded totals carry low, middle or high coverage rather than unknown. The
			// mask sums require Coverage unknown, so these counters reach counters.values only as
			// device counters.
			t.Add("Low Coverage Black & White Total Count", new CounterKey(FunctionType.total, PaperSizeCategory.irrelevant, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.lowCoverage, CounterUnit.click));
			t.Add("Low Coverage Full Color Total Count", new CounterKey(FunctionType.total, PaperSizeCategory.irrelevant, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.lowCoverage, CounterUnit.click));
			t.Add("Low Coverage Two Color Total Count", new CounterKey(FunctionType.total, PaperSizeCategory.irrelevant, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.lowCoverage, CounterUnit.click));
			t.Add("Low Coverage Single Color Total Count", new CounterKey(FunctionType.total, PaperSizeCategory.irrelevant, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.lowCoverage, CounterUnit.click));
			t.Add("Middle Coverage Black & White Total Count", new CounterKey(FunctionType.total, PaperSizeCategory.irrelevant, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.middleCoverage, CounterUnit.click));
			t.Add("Middle Coverage Full Color Total Count", new CounterKey(FunctionType.total, PaperSizeCategory.irrelevant, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.middleCoverage, CounterUnit.click));
			t.Add("Middle Coverage Two Color Total Count", new CounterKey(FunctionType.total, PaperSizeCategory.irrelevant, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.middleCoverage, CounterUnit.click));
			t.Add("Middle Coverage Single Color Total Count", new CounterKey(FunctionType.total, PaperSizeCategory.irrelevant, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.middleCoverage, CounterUnit.click));
			t.Add("High Coverage Black & White Total Count", new CounterKey(FunctionType.total, PaperSizeCategory.irrelevant, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.highCoverage, CounterUnit.click));
			t.Add("High Coverage Full Color Total Count", new CounterKey(FunctionType.total, PaperSizeCategory.irrelevant, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.highCoverage, CounterUnit.click));
			t.Add("High Coverage Two Color Total Count", new CounterKey(FunctionType.total, PaperSizeCategory.irrelevant, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.highCoverage, CounterUnit.click));
			t.Add("High Coverage Single Color Total Count", new CounterKey(FunctionType.total, PaperSizeCategory.irrelevant, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.highCoverage, CounterUnit.click));
			t.Add("Low Coverage Black & White Total Count (Postcard)", new CounterKey(FunctionType.total, PaperSizeCategory.smallSize, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.lowCoverage, CounterUnit.page));
			t.Add("Low Coverage Full Color Total Count (Postcard)", new CounterKey(FunctionType.total, PaperSizeCategory.smallSize, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.lowCoverage, CounterUnit.page));
			t.Add("Low Coverage Two Color Total Count (Postcard)", new CounterKey(FunctionType.total, PaperSizeCategory.smallSize, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.lowCoverage, CounterUnit.page));
			t.Add("Low Coverage Single Color Total Count (Postcard)", new CounterKey(FunctionType.total, PaperSizeCategory.smallSize, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.lowCoverage, CounterUnit.page));
			t.Add("Middle Coverage Black & White Total Count (Postcard)", new CounterKey(FunctionType.total, PaperSizeCategory.smallSize, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.middleCoverage, CounterUnit.page));
			t.Add("Middle Coverage Full Color Total Count (Postcard)", new CounterKey(FunctionType.total, PaperSizeCategory.smallSize, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.middleCoverage, CounterUnit.page));
			t.Add("Middle Coverage Two Color Total Count (Postcard)", new CounterKey(FunctionType.total, PaperSizeCategory.smallSize, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.middleCoverage, CounterUnit.page));
			t.Add("Middle Coverage Single Color Total Count (Postcard)", new CounterKey(FunctionType.total, PaperSizeCategory.smallSize, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.middleCoverage, CounterUnit.page));
			t.Add("High Coverage Black & White Total Count (Postcard)", new CounterKey(FunctionType.total, PaperSizeCategory.smallSize, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.highCoverage, CounterUnit.page));
			t.Add("High Coverage Full Color Total Count (Postcard)", new CounterKey(FunctionType.total, PaperSizeCategory.smallSize, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.highCoverage, CounterUnit.page));
			t.Add("High Coverage Two Color Total Count (Postcard)", new CounterKey(FunctionType.total, PaperSizeCategory.smallSize, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.highCoverage, CounterUnit.page));
			t.Add("High Coverage Single Color Total Count (Postcard)", new CounterKey(FunctionType.total, PaperSizeCategory.smallSize, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.highCoverage, CounterUnit.page));
			t.Add("Low Coverage Black & White Total Count (A3 or above)", new CounterKey(FunctionType.total, PaperSizeCategory.bigSize, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.lowCoverage, CounterUnit.page));
			t.Add("Low Coverage Full Color Total Count (A3 or above)", new CounterKey(FunctionType.total, PaperSizeCategory.bigSize, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.lowCoverage, CounterUnit.page));
			t.Add("Low Coverage Two Color Total Count (A3 or above)", new CounterKey(FunctionType.total, PaperSizeCategory.bigSize, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.lowCoverage, CounterUnit.page));
			t.Add("Low Coverage Single Color Total Count (A3 or above)", new CounterKey(FunctionType.total, PaperSizeCategory.bigSize, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.lowCoverage, CounterUnit.page));
			t.Add("Middle Coverage Black & White Total Count (A3 or above)", new CounterKey(FunctionType.total, PaperSizeCategory.bigSize, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.middleCoverage, CounterUnit.page));
			t.Add("Middle Coverage Full Color Total Count (A3 or above)", new CounterKey(FunctionType.total, PaperSizeCategory.bigSize, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.middleCoverage, CounterUnit.page));
			t.Add("Middle Coverage Two Color Total Count (A3 or above)", new CounterKey(FunctionType.total, PaperSizeCategory.bigSize, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.middleCoverage, CounterUnit.page));
			t.Add("Middle Coverage Single Color Total Count (A3 or above)", new CounterKey(FunctionType.total, PaperSizeCategory.bigSize, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.middleCoverage, CounterUnit.page));
			t.Add("High Coverage Black & White Total Count (A3 or above)", new CounterKey(FunctionType.total, PaperSizeCategory.bigSize, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.highCoverage, CounterUnit.page));
			t.Add("High Coverage Full Color Total Count (A3 or above)", new CounterKey(FunctionType.total, PaperSizeCategory.bigSize, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.highCoverage, CounterUnit.page));
			t.Add("High Coverage Two Color Total Count (A3 or above)", new CounterKey(FunctionType.total, PaperSizeCategory.bigSize, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.highCoverage, CounterUnit.page));
			t.Add("High Coverage Single Color Total Count (A3 or above)", new CounterKey(FunctionType.total, PaperSizeCategory.bigSize, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.highCoverage, CounterUnit.page));
			//printer
			t.Add("Prints", new CounterKey(FunctionType.directPrint, PaperSizeCategory.irrelevant, PageSize.None, ColorType.all, DuplexMode.both, Coverage.unknown, CounterUnit.click));
			// Per-color direct print counters, at click units with unknown coverage. The bw entry
			// adds to hddBw, and the color entries add to hddColor in GetSharpCounterMasks.
			t.Add("Black & White Print Count", new CounterKey(FunctionType.directPrint, PaperSizeCategory.irrelevant, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.unknown, CounterUnit.click));
			t.Add("Full Color Print Count", new CounterKey(FunctionType.directPrint, PaperSizeCategory.irrelevant, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.unknown, CounterUnit.click));
			t.Add("Two Color Print Count", new CounterKey(FunctionType.directPrint, PaperSizeCategory.irrelevant, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.unknown, CounterUnit.click));
			t.Add("Single Color Print Count", new CounterKey(FunctionType.directPrint, PaperSizeCategory.irrelevant, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.unknown, CounterUnit.click));
			t.Add("Three Color Print Count", new CounterKey(FunctionType.directPrint, PaperSizeCategory.irrelevant, PageSize.None, ColorType.threeColors, DuplexMode.both, Coverage.unknown, CounterUnit.click));
			t.Add("Black & White Print Count (Postcard)", new CounterKey(FunctionType.directPrint, PaperSizeCategory.smallSize, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.unknown, CounterUnit.page));
			t.Add("Full Color Print Count (Postcard)", new CounterKey(FunctionType.directPrint, PaperSizeCategory.smallSize, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.unknown, CounterUnit.page));
			t.Add("Black & White Print Count (A3 or above)", new CounterKey(FunctionType.directPrint, PaperSizeCategory.bigSize, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.unknown, CounterUnit.page));
			t.Add("Full Color Print Count (A3 or above)", new CounterKey(FunctionType.directPrint, PaperSizeCategory.bigSize, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.unknown, CounterUnit.page));
			t.Add("Low Coverage Black & White Print Count", new CounterKey(FunctionType.directPrint, PaperSizeCategory.irrelevant, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.lowCoverage, CounterUnit.click));
			t.Add("Low Coverage Full Color Print Count", new CounterKey(FunctionType.directPrint, PaperSizeCategory.irrelevant, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.lowCoverage, CounterUnit.click));
			t.Add("Middle Coverage Black & White Print Count", new CounterKey(FunctionType.directPrint, PaperSizeCategory.irrelevant, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.middleCoverage, CounterUnit.click));
			t.Add("Middle Coverage Full Color Print Count", new CounterKey(FunctionType.directPrint, PaperSizeCategory.irrelevant, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.middleCoverage, CounterUnit.click));
			t.Add("High Coverage Black & White Print Count", new CounterKey(FunctionType.directPrint, PaperSizeCategory.irrelevant, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.highCoverage, CounterUnit.click));
			t.Add("High Coverage Full Color Print Count", new CounterKey(FunctionType.directPrint, PaperSizeCategory.irrelevant, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.highCoverage, CounterUnit.click));
			t.Add("Low Coverage Black & White Print Count (Postcard)", new CounterKey(FunctionType.directPrint, PaperSizeCategory.smallSize, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.lowCoverage, CounterUnit.page));
			t.Add("Low Coverage Full Color Print Count (Postcard)", new CounterKey(FunctionType.directPrint, PaperSizeCategory.smallSize, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.lowCoverage, CounterUnit.page));
			t.Add("Middle Coverage Black & White Print Count (Postcard)", new CounterKey(FunctionType.directPrint, PaperSizeCategory.smallSize, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.middleCoverage, CounterUnit.page));
			t.Add("Middle Coverage Full Color Print Count (Postcard)", new CounterKey(FunctionType.directPrint, PaperSizeCategory.smallSize, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.middleCoverage, CounterUnit.page));
			t.Add("High Coverage Black & White Print Count (Postcard)", new CounterKey(FunctionType.directPrint, PaperSizeCategory.smallSize, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.highCoverage, CounterUnit.page));
			t.Add("High Coverage Full Color Print Count (Postcard)", new CounterKey(FunctionType.directPrint, PaperSizeCategory.smallSize, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.highCoverage, CounterUnit.page));
			t.Add("Low Coverage Black & White Print Count (A3 or above)", new CounterKey(FunctionType.directPrint, PaperSizeCategory.bigSize, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.lowCoverage, CounterUnit.page));
			t.Add("Low Coverage Full Color Print Count (A3 or above)", new CounterKey(FunctionType.directPrint, PaperSizeCategory.bigSize, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.lowCoverage, CounterUnit.page));
			t.Add("Middle Coverage Black & White Print Count (A3 or above)", new CounterKey(FunctionType.directPrint, PaperSizeCategory.bigSize, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.middleCoverage, CounterUnit.page));
			t.Add("Middle Coverage Full Color Print Count (A3 or above)", new CounterKey(FunctionType.directPrint, PaperSizeCategory.bigSize, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.middleCoverage, CounterUnit.page));
			t.Add("High Coverage Black & White Print Count (A3 or above)", new CounterKey(FunctionType.directPrint, PaperSizeCategory.bigSize, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.highCoverage, CounterUnit.page));
			t.Add("High Coverage Full Color Print Count (A3 or above)", new CounterKey(FunctionType.directPrint, PaperSizeCategory.bigSize, PageSize.None, ColorType.color, DuplexMode.both, Coverage.highCoverage, CounterUnit.page));
			//copies
			t.Add("Copies", new CounterKey(FunctionType.copy, PaperSizeCategory.irrelevant, PageSize.None, ColorType.all, DuplexMode.both, Coverage.unknown, CounterUnit.click));
			t.Add("Black & White Copy Count", new CounterKey(FunctionType.copy, PaperSizeCategory.irrelevant, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.unknown, CounterUnit.click));
			t.Add("Full Color Copy Count", new CounterKey(FunctionType.copy, PaperSizeCategory.irrelevant, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.unknown, CounterUnit.click));
			t.Add("Two Color Copy Count", new CounterKey(FunctionType.copy, PaperSizeCategory.irrelevant, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.unknown, CounterUnit.click));
			t.Add("Single Color Copy Count", new CounterKey(FunctionType.copy, PaperSizeCategory.irrelevant, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.unknown, CounterUnit.click));
			t.Add("Black & White Copy Count (Postcard)", new CounterKey(FunctionType.copy, PaperSizeCategory.smallSize, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.unknown, CounterUnit.page));
			t.Add("Full Color Copy Count (Postcard)", new CounterKey(FunctionType.copy, PaperSizeCategory.smallSize, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.unknown, CounterUnit.page));
			t.Add("Two Color Copy Count (Postcard)", new CounterKey(FunctionType.copy, PaperSizeCategory.smallSize, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.unknown, CounterUnit.page));
			t.Add("Single Color Copy Count (Postcard)", new CounterKey(FunctionType.copy, PaperSizeCategory.smallSize, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.unknown, CounterUnit.page));
			t.Add("Black & White Copy Count (A3 or above)", new CounterKey(FunctionType.copy, PaperSizeCategory.bigSize, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.unknown, CounterUnit.page));
			t.Add("Full Color Copy Count (A3 or above)", new CounterKey(FunctionType.copy, PaperSizeCategory.bigSize, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.unknown, CounterUnit.page));
			t.Add("Two Color Copy Count (A3 or above)", new CounterKey(FunctionType.copy, PaperSizeCategory.bigSize, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.unknown, CounterUnit.page));
			t.Add("Single Color Copy Count (A3 or above)", new CounterKey(FunctionType.copy, PaperSizeCategory.bigSize, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.unknown, CounterUnit.page));
			t.Add("Low Coverage Black & White Copy Count", new CounterKey(FunctionType.copy, PaperSizeCategory.irrelevant, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.lowCoverage, CounterUnit.click));
			t.Add("Low Coverage Full Color Copy Count", new CounterKey(FunctionType.copy, PaperSizeCategory.irrelevant, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.lowCoverage, CounterUnit.click));
			t.Add("Low Coverage Two Color Copy Count", new CounterKey(FunctionType.copy, PaperSizeCategory.irrelevant, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.lowCoverage, CounterUnit.click));
			t.Add("Low Coverage Single Color Copy Count", new CounterKey(FunctionType.copy, PaperSizeCategory.irrelevant, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.lowCoverage, CounterUnit.click));
			t.Add("Middle Coverage Black & White Copy Count", new CounterKey(FunctionType.copy, PaperSizeCategory.irrelevant, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.middleCoverage, CounterUnit.click));
			t.Add("Middle Coverage Full Color Copy Count", new CounterKey(FunctionType.copy, PaperSizeCategory.irrelevant, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.middleCoverage, CounterUnit.click));
			t.Add("Middle Coverage Two Color Copy Count", new CounterKey(FunctionType.copy, PaperSizeCategory.irrelevant, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.middleCoverage, CounterUnit.click));
			t.Add("Middle Coverage Single Color Copy Count", new CounterKey(FunctionType.copy, PaperSizeCategory.irrelevant, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.middleCoverage, CounterUnit.click));
			t.Add("High Coverage Black & White Copy Count", new CounterKey(FunctionType.copy, PaperSizeCategory.irrelevant, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.highCoverage, CounterUnit.click));
			t.Add("High Coverage Full Color Copy Count", new CounterKey(FunctionType.copy, PaperSizeCategory.irrelevant, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.highCoverage, CounterUnit.click));
			t.Add("High Coverage Two Color Copy Count", new CounterKey(FunctionType.copy, PaperSizeCategory.irrelevant, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.highCoverage, CounterUnit.click));
			t.Add("High Coverage Single Color Copy Count", new CounterKey(FunctionType.copy, PaperSizeCategory.irrelevant, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.highCoverage, CounterUnit.click));
			t.Add("Low Coverage Black & White Copy Count (Postcard)", new CounterKey(FunctionType.copy, PaperSizeCategory.smallSize, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.lowCoverage, CounterUnit.page));
			t.Add("Low Coverage Full Color Copy Count (Postcard)", new CounterKey(FunctionType.copy, PaperSizeCategory.smallSize, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.lowCoverage, CounterUnit.page));
			t.Add("Low Coverage Two Color Copy Count (Postcard)", new CounterKey(FunctionType.copy, PaperSizeCategory.smallSize, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.lowCoverage, CounterUnit.page));
			t.Add("Low Coverage Single Color Copy Count (Postcard)", new CounterKey(FunctionType.copy, PaperSizeCategory.smallSize, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.lowCoverage, CounterUnit.page));
			t.Add("Middle Coverage Black & White Copy Count (Postcard)", new CounterKey(FunctionType.copy, PaperSizeCategory.smallSize, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.middleCoverage, CounterUnit.page));
			t.Add("Middle Coverage Full Color Copy Count (Postcard)", new CounterKey(FunctionType.copy, PaperSizeCategory.smallSize, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.middleCoverage, CounterUnit.page));
			t.Add("Middle Coverage Two Color Copy Count (Postcard)", new CounterKey(FunctionType.copy, PaperSizeCategory.smallSize, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.middleCoverage, CounterUnit.page));
			t.Add("Middle Coverage Single Color Copy Count (Postcard)", new CounterKey(FunctionType.copy, PaperSizeCategory.smallSize, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.middleCoverage, CounterUnit.page));
			t.Add("High Coverage Black & White Copy Count (Postcard)", new CounterKey(FunctionType.copy, PaperSizeCategory.smallSize, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.highCoverage, CounterUnit.page));
			t.Add("High Coverage Full Color Copy Count (Postcard)", new CounterKey(FunctionType.copy, PaperSizeCategory.smallSize, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.highCoverage, CounterUnit.page));
			t.Add("High Coverage Two Color Copy Count (Postcard)", new CounterKey(FunctionType.copy, PaperSizeCategory.smallSize, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.highCoverage, CounterUnit.page));
			t.Add("High Coverage Single Color Copy Count (Postcard)", new CounterKey(FunctionType.copy, PaperSizeCategory.smallSize, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.highCoverage, CounterUnit.page));
			t.Add("Low Coverage Black & White Copy Count (A3 or above)", new CounterKey(FunctionType.copy, PaperSizeCategory.bigSize, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.lowCoverage, CounterUnit.page));
			t.Add("Low Coverage Full Color Copy Count (A3 or above)", new CounterKey(FunctionType.copy, PaperSizeCategory.bigSize, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.lowCoverage, CounterUnit.page));
			t.Add("Low Coverage Two Color Copy Count (A3 or above)", new CounterKey(FunctionType.copy, PaperSizeCategory.bigSize, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.lowCoverage, CounterUnit.page));
			t.Add("Low Coverage Single Color Copy Count (A3 or above)", new CounterKey(FunctionType.copy, PaperSizeCategory.bigSize, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.lowCoverage, CounterUnit.page));
			t.Add("Middle Coverage Black & White Copy Count (A3 or above)", new CounterKey(FunctionType.copy, PaperSizeCategory.bigSize, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.middleCoverage, CounterUnit.page));
			t.Add("Middle Coverage Full Color Copy Count (A3 or above)", new CounterKey(FunctionType.copy, PaperSizeCategory.bigSize, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.middleCoverage, CounterUnit.page));
			t.Add("Middle Coverage Two Color Copy Count (A3 or above)", new CounterKey(FunctionType.copy, PaperSizeCategory.bigSize, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.middleCoverage, CounterUnit.page));
			t.Add("Middle Coverage Single Color Copy Count (A3 or above)", new CounterKey(FunctionType.copy, PaperSizeCategory.bigSize, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.middleCoverage, CounterUnit.page));
			t.Add("High Coverage Black & White Copy Count (A3 or above)", new CounterKey(FunctionType.copy, PaperSizeCategory.bigSize, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.highCoverage, CounterUnit.page));
			t.Add("High Coverage Full Color Copy Count (A3 or above)", new CounterKey(FunctionType.copy, PaperSizeCategory.bigSize, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.highCoverage, CounterUnit.page));
			t.Add("High Coverage Two Color Copy Count (A3 or above)", new CounterKey(FunctionType.copy, PaperSizeCategory.bigSize, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.highCoverage, CounterUnit.page));
			t.Add("High Coverage Single Color Copy Count (A3 or above)", new CounterKey(FunctionType.copy, PaperSizeCategory.bigSize, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.highCoverage, CounterUnit.page));
			//scan
			t.Add("Scanner", new CounterKey(FunctionType.scan, PaperSizeCategory.irrelevant, PageSize.None, ColorType.all, DuplexMode.both, Coverage.unknown, CounterUnit.click));
			// Scan destination counters use FunctionType.scanToHDD or scanToMail. In the mask rule
			// they feed faxOut (color all) or faxIn (other colors), not scanCnt.
			t.Add("Scan to HDD", new CounterKey(FunctionType.scanToHDD, PaperSizeCategory.irrelevant, PageSize.None, ColorType.all, DuplexMode.both, Coverage.unknown, CounterUnit.click));
			t.Add("Black & White Scan to HDD Count", new CounterKey(FunctionType.scanToHDD, PaperSizeCategory.irrelevant, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.unknown, CounterUnit.click));
			t.Add("Full Color Scan to HDD Count", new CounterKey(FunctionType.scanToHDD, PaperSizeCategory.irrelevant, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.unknown, CounterUnit.click));
			t.Add("Two Color Scan to HDD Count", new CounterKey(FunctionType.scanToHDD, PaperSizeCategory.irrelevant, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.unknown, CounterUnit.click));
			t.Add("Scan to E-mail/FTP", new CounterKey(FunctionType.scanToMail, PaperSizeCategory.irrelevant, PageSize.None, ColorType.all, DuplexMode.both, Coverage.unknown, CounterUnit.click));
			t.Add("Black & White Scanner Count", new CounterKey(FunctionType.scan, PaperSizeCategory.irrelevant, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.unknown, CounterUnit.click));
			t.Add("Full Color Scanner Count", new CounterKey(FunctionType.scan, PaperSizeCategory.irrelevant, PageSize.None, ColorType.color, DuplexMode.both, Coverage.unknown, CounterUnit.click));
			//DocumentsFulling
			t.Add("Prints (Document Filing)", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.irrelevant, PageSize.None, ColorType.all, DuplexMode.both, Coverage.unknown, CounterUnit.click));
			t.Add("Black & White Document Filing Print Count", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.irrelevant, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.unknown, CounterUnit.click));
			t.Add("Full Color Document Filing Print Count", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.irrelevant, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.unknown, CounterUnit.click));
			t.Add("Single Color Document Filing Count", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.irrelevant, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.unknown, CounterUnit.click));
			t.Add("Two Color Document Filing Print Count", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.irrelevant, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.unknown, CounterUnit.click));
			t.Add("Black & White Document Filing Print Count (Postcard)", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.smallSize, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.unknown, CounterUnit.page));
			t.Add("Full Color Document Filing Print Count (Postcard)", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.smallSize, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.unknown, CounterUnit.page));
			t.Add("Two Color Document Filing Print Count (Postcard)", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.smallSize, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.unknown, CounterUnit.page));
			t.Add("Single Color Document Filing Print Count (Postcard)", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.smallSize, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.unknown, CounterUnit.page));
			t.Add("Black & White Document Filing Print Count (A3 or above)", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.bigSize, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.unknown, CounterUnit.page));
			t.Add("Full Color Document Filing Print Count (A3 or above)", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.bigSize, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.unknown, CounterUnit.page));
			t.Add("Two Color Document Filing Print Count (A3 or above)", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.bigSize, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.unknown, CounterUnit.page));
			t.Add("Single Color Document Filing Print Count (A3 or above)", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.bigSize, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.unknown, CounterUnit.page));
			t.Add("Low Coverage Black & White Document Filing Print Count", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.irrelevant, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.lowCoverage, CounterUnit.click));
			t.Add("Low Coverage Full Color Document Filing Print Count", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.irrelevant, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.lowCoverage, CounterUnit.click));
			t.Add("Low Coverage Two Color Document Filing Print Count", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.irrelevant, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.lowCoverage, CounterUnit.click));
			t.Add("Low Coverage Single Color Document Filing Print Count", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.irrelevant, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.lowCoverage, CounterUnit.click));
			t.Add("Middle Coverage Black & White Document Filing Print Count", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.irrelevant, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.middleCoverage, CounterUnit.click));
			t.Add("Middle Coverage Full Color Document Filing Print Count", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.irrelevant, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.middleCoverage, CounterUnit.click));
			t.Add("Middle Coverage Two Color Document Filing Print Count", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.irrelevant, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.middleCoverage, CounterUnit.click));
			t.Add("Middle Coverage Single Color Document Filing Print Count", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.irrelevant, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.middleCoverage, CounterUnit.click));
			t.Add("High Coverage Black & White Document Filing Print Count", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.irrelevant, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.highCoverage, CounterUnit.click));
			t.Add("High Coverage Full Color Document Filing Print Count", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.irrelevant, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.highCoverage, CounterUnit.click));
			t.Add("High Coverage Two Color Document Filing Print Count", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.irrelevant, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.highCoverage, CounterUnit.click));
			t.Add("High Coverage Single Color Document Filing Print Count", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.irrelevant, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.highCoverage, CounterUnit.click));
			t.Add("Low Coverage Black & White Document Filing Print Count (Postcard)", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.smallSize, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.lowCoverage, CounterUnit.page));
			t.Add("Low Coverage Full Color Document Filing Print Count (Postcard)", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.smallSize, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.lowCoverage, CounterUnit.page));
			t.Add("Low Coverage Two Color Document Filing Print Count (Postcard)", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.smallSize, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.lowCoverage, CounterUnit.page));
			t.Add("Low Coverage Single Color Document Filing Print Count (Postcard)", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.smallSize, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.lowCoverage, CounterUnit.page));
			t.Add("Middle Coverage Black & White Document Filing Print Count (Postcard)", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.smallSize, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.middleCoverage, CounterUnit.page));
			t.Add("Middle Coverage Full Color Document Filing Print Count (Postcard)", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.smallSize, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.middleCoverage, CounterUnit.page));
			t.Add("Middle Coverage Two Color Document Filing Print Count (Postcard)", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.smallSize, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.middleCoverage, CounterUnit.page));
			t.Add("Middle Coverage Single Color Document Filing Print Count (Postcard)", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.smallSize, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.middleCoverage, CounterUnit.page));
			t.Add("High Coverage Black & White Document Filing Print Count (Postcard)", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.smallSize, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.highCoverage, CounterUnit.page));
			t.Add("High Coverage Full Color Document Filing Print Count (Postcard)", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.smallSize, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.highCoverage, CounterUnit.page));
			t.Add("High Coverage Two Color Document Filing Print Count (Postcard)", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.smallSize, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.highCoverage, CounterUnit.page));
			t.Add("High Coverage Single Color Document Filing Print Count (Postcard)", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.smallSize, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.highCoverage, CounterUnit.page));
			t.Add("Low Coverage Black & White Document Filing Print Count (A3 or above)", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.bigSize, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.lowCoverage, CounterUnit.page));
			t.Add("Low Coverage Full Color Document Filing Print Count (A3 or above)", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.bigSize, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.lowCoverage, CounterUnit.page));
			t.Add("Low Coverage Two Color Document Filing Print Count (A3 or above)", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.bigSize, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.lowCoverage, CounterUnit.page));
			t.Add("Low Coverage Single Color Document Filing Print Count (A3 or above)", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.bigSize, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.lowCoverage, CounterUnit.page));
			t.Add("Middle Coverage Black & White Document Filing Print Count (A3 or above)", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.bigSize, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.middleCoverage, CounterUnit.page));
			t.Add("Middle Coverage Full Color Document Filing Print Count (A3 or above)", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.bigSize, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.middleCoverage, CounterUnit.page));
			t.Add("Middle Coverage Two Color Document Filing Print Count (A3 or above)", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.bigSize, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.middleCoverage, CounterUnit.page));
			t.Add("Middle Coverage Single Color Document Filing Print Count (A3 or above)", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.bigSize, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.middleCoverage, CounterUnit.page));
			t.Add("High Coverage Black & White Document Filing Print Count (A3 or above)", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.bigSize, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.highCoverage, CounterUnit.page));
			t.Add("High Coverage Full Color Document Filing Print Count (A3 or above)", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.bigSize, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.highCoverage, CounterUnit.page));
			t.Add("High Coverage Two Color Document Filing Print Count (A3 or above)", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.bigSize, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.highCoverage, CounterUnit.page));
			t.Add("High Coverage Single Color Document Filing Print Count (A3 or above)", new CounterKey(FunctionType.hddPrint, PaperSizeCategory.bigSize, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.highCoverage, CounterUnit.page));
			//Other
			t.Add("Black & White Other Count", new CounterKey(FunctionType.other, PaperSizeCategory.irrelevant, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.unknown, CounterUnit.click));
			t.Add("Full Color Other Count", new CounterKey(FunctionType.other, PaperSizeCategory.irrelevant, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.unknown, CounterUnit.click));
			t.Add("Black & White Other Count (A3 or above)", new CounterKey(FunctionType.other, PaperSizeCategory.bigSize, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.unknown, CounterUnit.page));
			t.Add("Full Color Other Count (A3 or above)", new CounterKey(FunctionType.other, PaperSizeCategory.bigSize, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.unknown, CounterUnit.page));
			// Takes ColorType.all and click units but FunctionType.other, so it is never added to
			// any total.
			t.Add("Document Feeder", new CounterKey(FunctionType.other, PaperSizeCategory.irrelevant, PageSize.None, ColorType.all, DuplexMode.both, Coverage.unknown, CounterUnit.click));
			//Fax
			t.Add("Fax Send", new CounterKey(FunctionType.faxOut, PaperSizeCategory.irrelevant, PageSize.None, ColorType.all, DuplexMode.both, Coverage.unknown, CounterUnit.click));
			t.Add("Fax Receive", new CounterKey(FunctionType.faxIn, PaperSizeCategory.irrelevant, PageSize.None, ColorType.all, DuplexMode.both, Coverage.unknown, CounterUnit.click));
			t.Add("I-Fax Send Count", new CounterKey(FunctionType.faxOut, PaperSizeCategory.irrelevant, PageSize.None, ColorType.all, DuplexMode.both, Coverage.unknown, CounterUnit.click));
			t.Add("I-Fax Receive Count", new CounterKey(FunctionType.faxIn, PaperSizeCategory.irrelevant, PageSize.None, ColorType.all, DuplexMode.both, Coverage.unknown, CounterUnit.click));
			// Build freezes the entries into the trie stored in TrieCountersSnmp. Entries added
			// after this call would not be visible to lookups.
			return t.Build();
		}
	}
}
