/*
 * Discovers SNMP printers and turns what a device answers into a netmon monitoring profile.
 * FindSnmpPrinters broadcasts one GetNext and sorts every replying host into printer or other
 * entries of an XML report, while StatusType and HasRfcTree are single-device probes. RfcToConfig
 * is the main path: it settles a device id from ComputeSnmpSignature, a stored signature or a
 * dummy id, creates a fresh profile node in the profiles document, then runs the config-driven
 * ScanRfcNodes sections and the vendor scanners in a fixed order. All scans share one supported
 * list of node-request ids. AddRequest, AddMathOp and RemoveAliasIfOlderThan write the profile's
 * requests and math-ops, letting an aliased entry of equal or higher priority replace an older
 * one. Finally the reporting groups are filled with the members whose ids ended up in supported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using Renvolia;
using Renvolia.Collections.Caching;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.IO.Hashing;
using Renvolia.Networking.Snmp;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;
using Renvolia.Watchdoc.NetMon.Helpers;
using Renvolia.Monitoring.Lexmark.Snmp;
using Renvolia.Monitoring.Samsung.Snmp;

namespace Renvolia.Watchdoc.Monitoring.NetMon.Snmp
{
	/// <summary>
	/// Holds no state besides the log sink and the readonly OID constants at the bottom; everything
	/// a scan produces lives in the SnmpNetmonProfiles document and in the lists passed from
	/// scanner to scanner.
	/// </summary>
	public static class SnmpAutoconf
	{
		/// <summary>
		/// Log sink shared by every method; many messages are guarded by level checks such as
		/// IsWarning, so the string formatting is skipped when that level is off.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("SNMP", "SnmpAutoconf");

		/// <summary>Ask the OS to find all printer devices on a given subnet</summary>
		/// <param name="bcastAddress"></param>
		/// <returns></returns>
		public static string FindSnmpPrinters(string bcastAddress)
		{
			// The connection is disposed when this overload returns, so the XML string is the only
			// result; the overload taking an ISnmpConnection does not dispose what it is given.
			using var conn = SnmpConnection.Create(bcastAddress);
			// With the debug-snmp-requests flag on (it defaults to false), traffic is captured
			// under the sniffer name FindPrinters.
			if (Config.GetBoolean("plugins/NETMON/debug-snmp-requests", false)) {
				conn.IsSnifferEnabled = true;
				conn.SnifferName = "FindPrinters";
			}

			// The scan and the XML building are done by the overload below.
			return FindSnmpPrinters(conn);
		}

		/// <summary>Ask the OS to find all printer devices on a given subnet</summary>
		/// <param name="conn"></param>
		/// <returns></returns>
		public static string FindSnmpPrinters(ISnmpConnection conn)
		{
			// A null connection fails the contract before any XML is started.
			Contract.NotNull(conn, nameof(conn));

			var xw = new CrystalXmlWriter("hosts");
			var builder = xw.OpenResponse();
			Dictionary<string, ISnmpPacket> hosts;
			try {
				// One broadcast GetNext asks every host for the entry after sysDescr, after
				// hrDeviceDescr and after the Printer MIB root. Varbind 0 gives the system text,
				// varbind 1 the device label, and varbind 2 shows whether a Printer MIB tree
				// exists. Each key of the result is written out as the host address.
				hosts = conn.BroadcastGetNext(Oid.ToArray("1.3.6.1.2.1.1.1", "1.3.6.1.2.1.25.3.2.1.3", "1.3.6.1.2.1.43"));
			}
			catch (System.Threading.ThreadAbortException) { throw; }
			catch {
				// Thread aborts propagate; any other broadcast failure yields an empty string
				// rather than an empty hosts document, so callers have to test for it.
				return string.Empty;
			}

			// Each key produces exactly one element, either printer or other, in dictionary
			// enumeration order.
			foreach (string key in hosts.Keys) {
				var packet = hosts[key];

				// A host counts as a printer only when the GetNext past the Printer MIB root
				// stayed inside that subtree and the value type is not noSuchInstance or raw code
				// 128 or 129. Any other host is reported as other, with only its address and
				// system text.
				if (packet.GetOid(2).IsChildOf(new Oid("1.3.6.1.2.1.43")) && packet[2].Type != SnmpType.noSuchInstance && (int) packet[2].Type != 129 && (int) packet[2].Type != 128) {
					xw.WriteLine(builder, "<printer>", 1);
					xw.WriteTextNode(builder, "address", key, 2);
					xw.WriteTextNode(builder, "label", packet[1].StringData, 2);
					xw.WriteTextNode(builder, "system", packet[0].StringData, 2);
					xw.WriteLine(builder, "</printer>", 1);
				}
				else {
					xw.WriteLine(builder, "<other>", 1);
					xw.WriteTextNode(builder, "address", key, 2);
					xw.WriteTextNode(builder, "system", packet[0].StringData, 2);
					xw.WriteLine(builder, "</other>", 1);
				}
			}
			// CloseResponse turns the builder opened by OpenResponse into the returned XML text.
			return xw.CloseResponse(builder);
		}

		/// <summary>Retourne le type de status du périphérique (snmp-status ou vide)</summary>
		/// <returns></returns>
		public static string StatusType(ISnmpConnection conn)
		{
			Contract.NotNull(conn, nameof(conn));

			try {
				// GetNext runs on the three HOST-RESOURCES columns hrDeviceStatus, hrPrinterStatus
				// and hrPrinterDetectedErrorState. Each returned OID must still fall under the
				// column it was asked for, which shows that column has at least one row.
				var oids = Oid.ToArray("1.3.6.1.2.1.25.3.2.1.5", "1.3.6.1.2.1.25.3.5.1.1", "1.3.6.1.2.1.25.3.5.1.2");
				var pack = conn.GetNext(oids);
				Oid oid = pack[0].Oid;
				if (oid.IsChildOf(oids[0]))
				{
					oid = pack[1].Oid;
					if (oid.IsChildOf(oids[1]))
					{
						oid = pack[2].Oid;
						if (oid.IsChildOf(oids[2]))
						{
							// Only when all three columns answered is the device reported as
							// exposing snmp-status.
							return "snmp-status";
						}
					}
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				//dont crash here ill do the checks outside the function
			}
			// A missing column or any nonfatal error gives an empty string, never null.
			return string.Empty;
		}

		/// <summary>
		/// Computes the SNMP signature of the printer specificed
		/// </summary>
		/// <param name="conn"></param>
		/// <param name="encodings"></param>
		/// <returns></returns>
		public static string ComputeSnmpSignature(ISnmpConnection conn, EncodingTable encodings)
		{
			Contract.NotNull(conn, nameof(conn));

			try {
				// Walks the hrDeviceDescr column; every row's text feeds the signature, so a
				// device with no rows yields null.
				var packs = conn.Walk(SnmpOidsHostDescription);
				if (packs.Count > 0) {
					string hostName = null;
					var hwSig = new StringBuilder();
					foreach (ISnmpPacket pk in packs) {
						// Values are decoded with the table's default encoding. Empty rows are
						// skipped entirely and cannot become hostName.
						string str = SnmpHelpers.GetStringValue(pk[0], encodings.Default);
						if (string.IsNullOrEmpty(str))
							continue;

						// The first non-empty description becomes the readable part; all later
						// ones are concatenated in walk order and only their hash is kept.
						if (string.IsNullOrEmpty(hostName)) {
							hostName = str;
						}
						else {
							hwSig.Append(str);
						}
					}
					// Example: descriptions 'Laser A' and 'Tray B' give 'Laser A|' followed by the
					// hex FNV-1 32-bit hash of 'Tray B'. With a single row, the hash is taken of
					// an empty string.
					string hash = hostName + "|" + Fnv1Hash32.FromString(hwSig.ToString(), false).ToString("x");
					// The connection's host is prepended, so before normalisation the text reads
					// host|first description|hash.
					hash = conn.Host + "|" + hash;
					// After Sanitize, spaces become underscores, double hyphens and double
					// underscores are collapsed in one pass, apostrophes are dropped and
					// everything is lower-cased. This matches CreateDummyHardId, except that it
					// keeps apostrophes.
					return hash.Sanitize().Replace(" ", "_").Replace("--", "-").Replace("'", "").Replace("__", "_").ToLowerInvariant();
				}
			}
			catch (SocketException e) {
				// Socket errors are logged with their message only and other nonfatal errors with
				// the exception. Both fall through to null, so RfcToConfig can fall back to a
				// stored or dummy id.
				if (Sioux.IsWarning) Sioux.Warning(string.Format("SnmpHardId({0}) socket error: {1}", conn, e.Message));
			}
			catch (Exception e) when (!e.IsFatalError()) {
				if (Sioux.IsWarning) Sioux.Warning(string.Format("SnmpHardId({0}) internal error", conn), e);
			}
			return null;
		}

		/// <summary>Creates a placholer value for printers that could not be scanned</summary>
		/// <param name="conn"></param>
		/// <returns></returns>
		public static string CreateDummyHardId(ISnmpConnection conn)
		{
			Contract.NotNull(conn, nameof(conn));
			return (conn.Address.ToString() + "|error").Sanitize().Replace(" ", "_").Replace("--", "-").Replace("__", "_").ToLowerInvariant();
		}

		private static bool IsNetworkRelatedError(Exception e)
		{
			// Decides whether a caught exception is treated as a transport failure: ScanRfcNodes
			// logs these with a short message, and the vendor scanners stay silent for them.
			return e is SocketException || (e is TimeoutException || e is WebException);
		}

		/// <summary>Indique si un device a un arbre RFC</summary>
		/// <param name="conn"></param>
		/// <returns></returns>
		public static bool HasRfcTree(ISnmpConnection conn)
		{
			Contract.NotNull(conn, nameof(conn));

			try {
				Oid prtOid = Oid.FromOid("1.3.6.1.2.1.43");
				var pack = conn.GetNext(prtOid);
				// True only when the first OID after the Printer MIB root 1.3.6.1.2.1.43 lies
				// inside it; any nonfatal error means false.
				return pack.IsValid && pack.GetOid().IsChildOf(prtOid);
			}
			catch (Exception e) when (!e.IsFatalError()) { }
			return false;
		}

		/// <summary>
		/// Applies one autoconf section of the config to the device. It probes the section, issues
		/// each configured node's requests, copies the answered ones into the profile at dstPath,
		/// then adds the math-ops whose inputs were found. Results accumulate in supported as
		/// nodeId-requestId and nodeId-alias strings, which later math-ops, vendor scanners and the
		/// reporting groups look up. When tested is not null, it records every id that was tried.
		/// </summary>
		private static void ScanRfcNodes(string section, List<string> supported, List<string> tested, string dstPath, ISnmpConnection conn, EncodingTable encodings)
		{
			string testedPath = "netmon/autoconf/" + section;
			// The optional @oids attribute lists probe OIDs separated by '|'. When it is present,
			// at least one probe must have a child on the device or the whole section is skipped.
			// An error on a probe just moves on to the next one.
			string oidSignature = SnmpNetmonConfig.GetString(testedPath + "/@oids", null);
			if (!string.IsNullOrEmpty(oidSignature)) {
				bool found = false;
				foreach (string oidSig in oidSignature.Split('|')) {
					var oidCur = Oid.FromOid(oidSig);
					try {
						var pack = conn.GetNext(oidCur);
						if (pack.IsValid && pack.GetOid().IsChildOf(oidCur)) {
							found = true;
							break;
						}
					}
					catch (Exception e) when (!e.IsFatalError()) { }
				}
				if (!found)
					return;
			}
			// Reached either without a probe list or after one probe matched, so sections without
			// @oids apply to every device.
			var nodes = SnmpNetmonConfig.SelectNodes(testedPath + "/nodes/node");
			foreach (XmlNode node in nodes) {

				string nodeId = node.GetAttribute("id", string.Empty);
				// Nodes and their children are re-addressed by id predicates, and values are read
				// through SnmpNetmonConfig path lookups rather than from the XmlNode itself.
				string nodePath = testedPath + "/nodes/node[@id=\"" + nodeId + "\"]";

				var rqNodes = SnmpNetmonConfig.SelectNodes(nodePath + "/request");
				foreach (XmlNode rq in rqNodes) {

					string reqId = rq.GetAttribute("id", string.Empty);
					string expireSec = rq.GetAttribute("expire", string.Empty);
					string indexOf = rq.GetAttribute("indexof", string.Empty);
					string constraint = rq.GetAttribute("constraint", string.Empty);

					string rqPath = nodePath + "/request[@id=\"" + reqId + "\"]";
					// The request text is resolved by Oid.FromName. An invalid result throws
					// FormatException outside the per-request try, which ends this section scan
					// and propagates to the caller.
					var reqOid = Oid.FromName(SnmpNetmonConfig.GetString(rqPath, ""));
					if (!reqOid.IsValid)
						throw new FormatException("Invalid oid '" + reqOid.Value + "' for request " + reqId);

					string alias = rq.GetAttribute("alias", string.Empty);
					long priority = rq.GetAttributeLong("priority", 0L);

					// The 'empty' attribute defaults to true, which accepts empty string answers;
					// only when it is set to false does an empty answer get rejected, as the check
					// below shows.
					bool rejectIfEmpty = rq.GetAttributeBool("empty", true);

					// This is the id that math-ops and reporting members later search for; for
					// example, node counter with request total gives counter-total.
					string testReqId = nodeId + "-" + reqId;
					if (tested != null)
						tested.Add(testReqId);
					try {
						// A plain Get is tried first. A usable scalar value adds the request
						// as-is; anything else (null, invalid, or a no-such type code) falls back
						// to walking the OID as a table.
						ISnmpPacket response = conn.Get(reqOid);
						if (response != null && response.IsValid && response[0].Type != SnmpType.noSuchInstance && (int) response[0].Type != 129 && (int) response[0].Type != 128) {
							bool isOk = true;
							if (!rejectIfEmpty && string.IsNullOrEmpty(response[0].StringData)) {
								// donc on veut pas des strings vides et la reponse est vide
								isOk = false;
							}

							if (isOk) {
								// The ids are added to supported whether or not AddRequest
								// actually replaced an existing aliased entry.
								AddRequest(dstPath, nodeId, expireSec, indexOf, reqId, reqOid, alias, priority, constraint);
								if (!supported.Contains(testReqId)) {
									supported.Add(testReqId);
								}
								if (!string.IsNullOrEmpty(alias)) {
									// With an alias, both the raw id and nodeId-alias become
									// available, so other config can refer to either.
									if (!supported.Contains(nodeId + "-" + alias))
										supported.Add(nodeId + "-" + alias);
								}
							}
							else if (Sioux.IsVerbose) Sioux.Verbose(string.Format(" rejected empty field {0} ({1})", testReqId, reqOid));
						}
						else {
							// The walk fallback counts only when at least one OID under the
							// request was found. A result of zero leaves the request marked tested
							// but not supported.
							if (WalkAddRequest(nodeId, expireSec, indexOf, reqId, reqOid, conn, dstPath, alias, priority, constraint) != 0) {
								if (!supported.Contains(testReqId)) {
									supported.Add(testReqId);
								}

								if (!string.IsNullOrEmpty(alias)) {
									if (!supported.Contains(nodeId + "-" + alias))
										supported.Add(nodeId + "-" + alias);
								}
							}
						}
					}
					catch (Exception e) when (!e.IsFatalError()) {
						// Network failures are logged with type and message only, while other
						// errors keep the exception. Either way, the next request is still tried.
						if (IsNetworkRelatedError(e)) {
							Sioux.Warning(string.Format(" failure while detecting {0} ({1}) on {2}: [{3}] {4}", testReqId, reqOid, conn, e.GetType().Name, e.Message));
						}
						else {
							Sioux.Warning(string.Format(" error while detecting {0} ({1}) on {2}", testReqId, reqOid, conn), e);
						}
					}
				}

				// Math-ops are evaluated after all of this node's requests, so they depend only on
				// ids already in supported, including ids from earlier sections and scanners.
				var mathOps = SnmpNetmonConfig.SelectNodes(nodePath + "/math-op");
				foreach (XmlNode mathOp in mathOps) {
					string mathOpId = mathOp.GetAttribute("id", string.Empty);
					string opPath = nodePath + "/math-op[@id=\"" + mathOpId + "\"]";

					string opStr = SnmpNetmonConfig.GetString(opPath + "/op", "");

					string opAlias = mathOp.GetAttribute("alias", string.Empty);
					long opPriority = mathOp.GetAttributeLong("priority", 0L);

					string testOpId = nodeId + "-" + mathOpId;
					if (tested != null)
						tested.Add(testOpId);

					bool ok = true;
					bool atLeastOneOk = false;

					var opRqs = SnmpNetmonConfig.SelectNodes(opPath + "/request");
					foreach (XmlNode opRq in opRqs) {
						string rqName = opRq.InnerText;
						if (rqName == null)
							break;
						// Every listed request must be supported unless it is marked optional, and
						// one missing mandatory input drops the op. An op whose inputs are all
						// optional and missing is also dropped, by the atLeastOneOk check.
						if (!supported.Contains(nodeId + "-" + rqName)) {
							bool optional = opRq.GetAttributeBool("optional", false);
							if (optional) continue;
							ok = false;
							break;
						}
						atLeastOneOk = true;
					}
					if (ok && !atLeastOneOk)
						ok = false;
					if (!ok)
						continue;

					string targetPath = dstPath + "/math-ops";
					bool alreadyExists = true;
					if (!string.IsNullOrEmpty(opAlias)) {
						testOpId = (nodeId + "-" + opAlias);
						// Without an alias the op is always written. With one, its id becomes
						// nodeId-alias, and RemoveAliasIfOlderThan either clears an older request
						// or math-op with that id or, when that entry has the higher priority,
						// makes this op be skipped.
						alreadyExists = RemoveAliasIfOlderThan(dstPath, testOpId, opPriority);
					}

					if (!alreadyExists)
						continue;

					// The op is appended under the profile's math-ops with its op text, its inputs
					// prefixed by nodeId and its constants. Each loop stops at the first empty
					// entry, and optional inputs that were not found are still listed.
					var opN = SnmpNetmonProfiles.CreateNode(targetPath, "math-op");
					opN.SetAttribute("id", testOpId);

					opN.AddNode("op", opStr);

					var op2Rqs = SnmpNetmonConfig.SelectNodes(opPath + "/request");
					foreach (XmlNode op2Rq in op2Rqs) {
						string rqName = op2Rq.InnerText;
						if (string.IsNullOrEmpty(rqName))
							break;
						opN.AddNode("request", nodeId + "-" + rqName);
					}

					var opCsts = SnmpNetmonConfig.SelectNodes(opPath + "/constant");
					foreach (XmlNode opCst in opCsts) {
						string rqCst = opCst.InnerText;
						if (string.IsNullOrEmpty(rqCst))
							break;

						opN.AddNode("constant", rqCst);
					}

					// The final id is marked supported, and for aliased ops so is the plain
					// nodeId-mathOpId.
					if (!supported.Contains(testOpId)) {
						supported.Add(testOpId);
					}
					if (!string.IsNullOrEmpty(opAlias) && !supported.Contains(nodeId + "-" + mathOpId)) {
						supported.Add(nodeId + "-" + mathOpId);
					}
				}
			}
		}

		/// <summary>
		/// Runs only when something answers under the Samsung enterprise subtree. It reads the
		/// device's counter table row by row, registers one request per row, and builds add
		/// math-ops that sum rows by job type, colour, duplex and size, replacing the total-sheets
		/// requests left by earlier scans.
		/// </summary>
		private static void ScanSamsungNodes(List<string> supported, List<string> tested, string dstPath, ISnmpConnection conn)
		{
			try {
				// A GetNext from the enterprise root is the vendor test: the device must return
				// some OID inside it.
				var sync = conn.GetNext(SnmpOidsSamsungEnterprise);
				if (!sync.IsValid || !sync.GetOid().IsChildOf(SnmpOidsSamsungEnterprise))
					return;

				// The index column enumerates the table rows. Each row's last OID arc is reused as
				// the index for the other columns.
				var packets = conn.Walk(SnmpOidsSamsungDevCountIndex);
				if (packets == null || packets.Count == 0)
					return; //we dont have a print mib
				if (Sioux.IsProfile) Sioux.Profile(string.Format("Found {0} Page Counters on Samsung device at {1}", packets.Count, conn.Address));

				// Every request whose id starts with counter-totalsheets is deleted and dropped
				// from supported, so the per-row sums built below take over those ids. Math-ops
				// with those ids are left as they are.
				foreach (XmlNode node in SnmpNetmonProfiles.SelectNodes(dstPath + "/requests/request")) {
					string reqId = node.GetAttribute("id", null);
					if (reqId != null && reqId.StartsWith("counter-totalsheets")) {
						// The parent node is locked while a child is removed from it.
						lock (node.ParentNode) {
							node.ParentNode.RemoveChild(node);
						}
						supported.Remove(reqId);
					}
				}
				// Each aggregate gets one math-op node, created on first use by AddToSamsungMathOp
				// and extended afterwards. These are locals, so every call starts new ops.
				XmlNode totalSheetsNode = null; //le total brut tout meslé
				XmlNode colorNode = null; //colorsheets
				XmlNode monoNode = null; //blacksheets
				XmlNode copyNode = null; //copysheets
				XmlNode colorCopyNode = null; //colorcopysheets
				XmlNode monoCopyNode = null; //blackcopysheets
				XmlNode printNode = null; //printsheets
				XmlNode colorPrintNode = null; //printcolorsheets
				XmlNode monoPrintNode = null; //blackprintsheets
				XmlNode faxNode = null; //faxsheets
				XmlNode duplexTotalNode = null; //total duplex doubles (sheets)
				XmlNode duplexNode = null; //total duplex (sheets)
				XmlNode scanNode = null; //total scan
				XmlNode totalA3Node = null; //total a3
				XmlNode totalA4Node = null; //total a4 and other
				// The profile's math-ops container is reused, or created when it is missing.
				var mathOpParentNode = SnmpNetmonProfiles.GetNode(dstPath + "/math-ops") ?? SnmpNetmonProfiles.CreateNode(dstPath, "math-ops");

				foreach (ISnmpPacket eachPacket in packets) {
					int eachIndex = eachPacket.GetOid().Last;

					Oid jobTypeOid = SnmpOidsSamsungDevCountJobType.Add(eachIndex);
					Oid mediaSizeOid = SnmpOidsSamsungDevCountMediaSize.Add(eachIndex);
					Oid unitOid = SnmpOidsSamsungDevCountUnit.Add(eachIndex);
					Oid duplexOid = SnmpOidsSamsungDevCountDuplex.Add(eachIndex);
					Oid colorOid = SnmpOidsSamsungDevCountColor.Add(eachIndex);
					Oid valueOid = SnmpOidsSamsungDevCountValue.Add(eachIndex);

					// One Get fetches six columns of the same row, and results are read by
					// position, so this array order fixes what packResponse[0] to [4] mean. The
					// value column is only used for its OID.
					var packResponse = conn.Get(new[] { jobTypeOid, mediaSizeOid, unitOid, duplexOid, colorOid, valueOid });
					// Rows whose Get is invalid are skipped and get no request.
					if (packResponse.IsValid) {
						var counter = new SamsungCounter() {
							Index = eachIndex,
							JobTypeMode = (ScmHrDevCountJobTypeTC) packResponse[0].IntData,
							MediaSizeMode = (ScmHrDevCountMediaSizeTC) packResponse[1].IntData,
							CountUnitMode = (ScmHrDevCountUnitTC) packResponse[2].IntData,
							DuplexMode = (ScmHrDevCountDuplexTC) packResponse[3].IntData,
							ColorMode = (ScmHrDevCountColorTC) packResponse[4].IntData
						};

						// Registers the row as request counter-<ReqId> with expire 60; this is the
						// id that AddToSamsungMathOp references.
						AddRequest(dstPath, "counter", "60", null, counter.ReqId, valueOid);

						bool isLargeFormat = counter.IsLargeFormat;
						if (counter.IsPrinted) {
							// Every printed row feeds totalsheets. Priority 20 is passed only here
							// and is written when the op is created, which always happens on this
							// first call.
							totalSheetsNode = AddToSamsungMathOp(totalSheetsNode, mathOpParentNode, "totalsheets", counter, 20); //on ecrase l'ancien si besoin
							if (!supported.Contains("counter-totalsheets"))
								supported.Add("counter-totalsheets");

							// Large-format rows are listed twice in most sums they join, so a row
							// reading 100 adds 200 to totalsheets. It is listed only once in
							// totalsheetsa3.
							if (isLargeFormat) {
								//attention en trile (print + copy)
								totalA3Node = AddToSamsungMathOp(totalA3Node, mathOpParentNode, "totalsheetsa3", counter);
								totalSheetsNode = AddToSamsungMathOp(totalSheetsNode, mathOpParentNode, "totalsheets", counter, 20); //on ecrase l'ancien si besoin
								if (!supported.Contains("counter-totalsheetsa3"))
									supported.Add("counter-totalsheetsa3");
							}
							else {
								totalA4Node = AddToSamsungMathOp(totalA4Node, mathOpParentNode, "totalsheetsa4", counter);
								if (!supported.Contains("counter-totalsheetsa4"))
									supported.Add("counter-totalsheetsa4");
							}

							if (counter.IsDuplex) {
								// Duplex rows feed totalsheetsduplexdouble, twice for large
								// format. totalsheetsduplex is a div2 op over that sum and is
								// created once.
								duplexTotalNode = AddToSamsungMathOp(duplexTotalNode, mathOpParentNode, "totalsheetsduplexdouble", counter);
								if (isLargeFormat) {
									duplexTotalNode = AddToSamsungMathOp(duplexTotalNode, mathOpParentNode, "totalsheetsduplexdouble", counter);
								}
								if (duplexNode == null) {
									//ici si c'est due duplex on a les deux valeurs dans position1 on peut faire les sections
									duplexNode = mathOpParentNode.AddNode("math-op");
									duplexNode.SetAttribute("alias", "samsung-totalsheetsduplex");
									duplexNode.SetAttribute("id", "counter-totalsheetsduplex");
									duplexNode.AddNode("op", "div2");
									duplexNode.AddNode("request", "counter-totalsheetsduplexdouble");
								}
								if (!supported.Contains("counter-totalsheetsduplex"))
									supported.Add("counter-totalsheetsduplex");
							}

							// The colour-or-mono choice, then the copy-or-print choice, route the
							// row into the matching sums. A printed row that is neither copy nor
							// print joins only the totals and the colour split.
							if (counter.IsColor) {
								colorNode = AddToSamsungMathOp(colorNode, mathOpParentNode, "colorsheets", counter);
								if (isLargeFormat) {
									colorNode = AddToSamsungMathOp(colorNode, mathOpParentNode, "colorsheets", counter);
								}
								if (!supported.Contains("counter-colorsheets"))
									supported.Add("counter-colorsheets");
							}
							else {
								monoNode = AddToSamsungMathOp(monoNode, mathOpParentNode, "blacksheets", counter);
								if (isLargeFormat) {
									monoNode = AddToSamsungMathOp(monoNode, mathOpParentNode, "blacksheets", counter);
								}

								if (!supported.Contains("counter-blacksheets"))
									supported.Add("counter-blacksheets");
							}

							if (counter.IsCopy) {
								copyNode = AddToSamsungMathOp(copyNode, mathOpParentNode, "copysheets", counter);
								if (isLargeFormat) {
									copyNode = AddToSamsungMathOp(copyNode, mathOpParentNode, "copysheets", counter);
								}
								if (!supported.Contains("counter-copysheets"))
									supported.Add("counter-copysheets");

								if (counter.IsColor) {
									colorCopyNode = AddToSamsungMathOp(colorCopyNode, mathOpParentNode, "copycolorsheets", counter);
									if (isLargeFormat) {
										colorCopyNode = AddToSamsungMathOp(colorCopyNode, mathOpParentNode, "copycolorsheets", counter);
									}
									if (!supported.Contains("counter-copycolorsheets"))
										supported.Add("counter-copycolorsheets");
								}
								else {
									monoCopyNode = AddToSamsungMathOp(monoCopyNode, mathOpParentNode, "copyblacksheets", counter);
									if (isLargeFormat) {
										monoCopyNode = AddToSamsungMathOp(monoCopyNode, mathOpParentNode, "copyblacksheets", counter);
									}
									if (!supported.Contains("counter-copyblacksheets"))
										supported.Add("counter-copyblacksheets");
								}
							}
							else if (counter.IsPrint) {
								printNode = AddToSamsungMathOp(printNode, mathOpParentNode, "printsheets", counter);
								if (isLargeFormat) {
									printNode = AddToSamsungMathOp(printNode, mathOpParentNode, "printsheets", counter);
								}
								if (!supported.Contains("counter-printsheets"))
									supported.Add("counter-printsheets");

								if (counter.IsColor) {
									colorPrintNode = AddToSamsungMathOp(colorPrintNode, mathOpParentNode, "printcolorsheets", counter);
									if (isLargeFormat) {
										colorPrintNode = AddToSamsungMathOp(colorPrintNode, mathOpParentNode, "printcolorsheets", counter);
									}
									if (!supported.Contains("counter-printcolorsheets"))
										supported.Add("counter-printcolorsheets");
								}
								else {
									monoPrintNode = AddToSamsungMathOp(monoPrintNode, mathOpParentNode, "printblacksheets", counter);
									if (isLargeFormat) {
										monoPrintNode = AddToSamsungMathOp(monoPrintNode, mathOpParentNode, "printblacksheets", counter);
									}
									if (!supported.Contains("counter-printblacksheets"))
										supported.Add("counter-printblacksheets");
								}
							}
						}
						else if (counter.IsFax) {
							faxNode = AddToSamsungMathOp(faxNode, mathOpParentNode, "faxsheets", counter);
							if (isLargeFormat) {
								faxNode = AddToSamsungMathOp(faxNode, mathOpParentNode, "faxsheets", counter);
							}
							if (!supported.Contains("counter-faxsheets"))
								supported.Add("counter-faxsheets");
						}
						else if (counter.IsLocalStorage || counter.IsDigitalSend) {
							//je prend tout les scan ici vu qu'il manque des math-op pour la scan plus tard dans le scanner (allez savoir)
							scanNode = AddToSamsungMathOp(scanNode, mathOpParentNode, "scansheets", counter);
							if (isLargeFormat) {
								scanNode = AddToSamsungMathOp(scanNode, mathOpParentNode, "scansheets", counter);
							}
							if (!supported.Contains("counter-scansheets"))
								supported.Add("counter-scansheets");
						}
					}
				}
			}
			catch (Exception e) when (!e.IsFatalError()) {
				// Network errors end the Samsung scan silently. Whatever was written before the
				// failure stays in the profile.
				if (!IsNetworkRelatedError(e) && Sioux.IsWarning) Sioux.Warning(string.Format("Internal error while performing SNMP detection on Samsung device at {0}: [{1}] {2}", conn.Address, e.GetType().Name, e.Message));
			}
		}

		/// <summary>
		/// On the first call this creates the aggregate math-op (id counter-&lt;name&gt;, alias
		/// samsung-&lt;name&gt;, op add, with a priority only when one is given); every call
		/// appends this row's request. The caller must keep the returned node and pass it back,
		/// otherwise another op with the same id is created. When no node exists and parentNode is
		/// null, it logs an error and returns null.
		/// </summary>
		private static XmlNode AddToSamsungMathOp(XmlNode node, XmlNode parentNode, string nodeName, SamsungCounter counter, int priority = -1)
		{
			if (parentNode == null && node == null) {
				Sioux.Error("Cannot AddToSmasungMathOp, both parentNode and node are null or parentNode is null and needed");
				return null;
			}
			if (node == null) {
				node = parentNode.AddNode("math-op");
				node.SetAttribute("alias", "samsung-" + nodeName); //oui je sais ya pas de @alias mais c'est pour pouvoir overwrite
				node.SetAttribute("id", "counter-" + nodeName);
				if (priority != -1) {
					node.SetAttribute("priority", priority);
				}
				node.AddNode("op", "add");
			}
			node.AddNode("request", "counter-" + counter.ReqId);
			return node;
		}

		/// <summary>
		/// Maps a Brother function-type value from 1 to 9 to a counter alias plus its colour or
		/// mono flag: 1 to 3 are neither, 4 to 6 are colour and 7 to 9 are mono. Other values log a
		/// warning and return null, so that row is skipped.
		/// </summary>
		private static string GetBrotherFctCounterAlias(int fctType, string devId, out bool isColor, out bool isMono)
		{
			if (fctType < 1 || fctType > 9) {
				if (Sioux.IsWarning) Sioux.Warning(string.Format("SNMP Detection fail for {0}, detected unknown counter function type {1}", devId, fctType));
				isColor = false;
				isMono = false;
				return null;
			}
			switch (fctType) {
				case 1:
					isColor = false;
					isMono = false;
					return "printsheets";
				case 2:
					isColor = false;
					isMono = false;
					return "faxsheets";
				case 3:
					isColor = false;
					isMono = false;
					return "copysheets";
				case 4:
					isColor = true;
					isMono = false;
					return "copycolorsheets";
				case 5:
					isColor = true;
					isMono = false;
					return "printcolorsheets";
				case 6:
					isColor = true;
					isMono = false;
					return "faxcolorsheets";
				case 7:
					isColor = false;
					isMono = true;
					return "printblacksheets";
				case 8:
					isColor = false;
					isMono = true;
					return "faxsblackheets"; //sheets au pluriel intentionaly it works in reality apperently;
				case 9:
					isColor = false;
					isMono = true;
					return "copyblacksheets";
				default:
					isColor = false;
					isMono = false;
					return null;
			}
		}

		/// <summary>
		/// Maps Brother paper-type codes 700 to 711 to a size name, except 702 and 703, which
		/// return null; odd codes are colour. Only 700 sets isBigSize. Codes outside the range
		/// return null with both flags false.
		/// </summary>
		private static string GetBrotherPaperSize(int value, out bool isColor, out bool isBigSize)
		{
			isColor = false;
			isBigSize = false;

			if (value < 700 || value > 711)
				return null;

			switch (value) {
				case 700:
					isBigSize = true;
					return "a3LedgerMono";
				case 701:
					isColor = true;
					return "a3LedgerColor";
				case 704:
					return "a4LetterMono";
				case 705:
					isColor = true;
					return "a4LetterColor";
				case 706:
					return "a5Mono";
				case 707:
					isColor = true;
					return "a5Color";
				case 708:
					return "legalMono";
				case 709:
					isColor = true;
					return "legalColor";
				case 710:
					return "postcard4x6Mono";
				case 711:
					isColor = true;
					return "postcard4x6Color";
				//et encore plus de sizes dans la doc mais je vois pas la nécéssité de les toutes scaner?
			}

			return null;
		}

		/// <summary>
		/// Reads the Brother function-type table and registers one request per recognised row. It
		/// falls back to the paper-size table when the walk is empty or no row maps to an alias,
		/// then sums the colour and mono rows.
		/// </summary>
		private static void ScanBrotherNodes(List<string> supported, List<string> tested, string dstPath, ISnmpConnection conn)
		{
			try {
				var synck = conn.GetNext(SnmpOidsBrotherEnterprise);
				if (!synck.IsValid || !synck.GetOid().IsChildOf(SnmpOidsBrotherEnterprise))
					return;
				var prtpgfunctype = conn.Walk(SnmpOidsBrotherPrtPgFuncType);
				// An empty walk goes straight to the paper-size fallback.
				if (prtpgfunctype.Count == 0) {
					//Echec snmp...: mais au cas ou revient sur l'autre méthode:
					ScanBrotherPaperSizeNodes(supported, tested, dstPath, conn);
                    return;
				}

				List<string> colorLogs = new List<string>();
				List<string> bwLogs = new List<string>();
				bool found = false;
				//MFC-9320CW (avec lien réseau en ligne de commande)
				//*snmpwalk -c public -mall 192.168.1.17 .1.3.6.1.2.1.2.2 *		OK!
				//si on veut afficher type de fct à la fin ligne de cmd
				//*snmpwalk -c public -mall 192.168.1.17 1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.52.21.1.2	OK!
				//et la valeur pour le config file
				//*snmpwalk -c public -mall 192.168.1.17 1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.52.21.1.3	OK!

				foreach (var pack in prtpgfunctype) {
					if (pack == null || !pack.IsValid || pack.IsEmpty) continue;
					var oid = pack.GetOid();
					// The row index is the last OID arc; the counter value sits at the same index
					// in the function-value column.
					int index = oid.Last;
					int type = pack[0].IntData;

					bool isColor, isMono;
					string alias = GetBrotherFctCounterAlias(type, conn.Host, out isColor, out isMono);

					if (string.IsNullOrEmpty(alias)) continue;

					Oid reqId = SnmpOidsBrotherFuncCntVal.Add(index);
					string testReqId = "counter-" + alias;
					// The id becomes counter-<alias> with priority 10. It replaces an entry with
					// that id of priority 10 or lower, such as one from the earlier brother
					// section, and loses to a higher one.
					AddRequest(dstPath, "counter", "60", null, alias, reqId, alias, 10);
					// Two rows mapping to one alias both get here; the second request replaces the
					// first because their priorities tie.
					supported.Add(testReqId);
					found = true;

					if (isColor) {
						colorLogs.Add(testReqId);
					}
					if (isMono) {
						bwLogs.Add(testReqId);
					}
				}

				if (!found) {
					//backup
					ScanBrotherPaperSizeNodes(supported, tested, dstPath, conn);
					return;
				}

				// The colour and mono sums are written only when at least one matching row was
				// found.
				if (colorLogs.Count > 0) {
					AddMathOp(dstPath, "counter-colorsheets", "counter-colorsheets", "add", colorLogs);
					supported.Add("counter-colorsheets");
				}
				if (bwLogs.Count > 0) {
					AddMathOp(dstPath, "counter-blacksheets", "counter-blacksheets", "add", bwLogs);
					supported.Add("counter-blacksheets");
				}
			}
			catch (Exception e) when (!e.IsFatalError()) {
				// Network errors are swallowed without logging.
				if (!IsNetworkRelatedError(e) && Sioux.IsWarning) Sioux.Warning(string.Format("Internal error while performing SNMP detection on Brother device at {0} : [{1}] {2}", conn.Address, e.GetType().Name, e.Message)); ;
			}
		}

		/// <summary>
		/// Fallback for Brother devices using the paper-type table. It probes the enterprise
		/// subtree again, registers a priority-10 request for every recognised size row, and sums
		/// those rows into black and colour sheet totals.
		/// </summary>
		private static void ScanBrotherPaperSizeNodes(List<string> supported, List<string> tested, string dstPath, ISnmpConnection conn)
		{
			try {
				var synck = conn.GetNext(SnmpOidsBrotherEnterprise);
				if (!synck.IsValid || !synck.GetOid().IsChildOf(SnmpOidsBrotherEnterprise))
					return;

				var prtPgSizeType = conn.Walk(SnmpOidsBroterPaperType);
				// With no paper-type rows, nothing is added and only an info line is logged.
				if (prtPgSizeType.Count == 0) {
					if (Sioux.IsInfo) Sioux.Info(string.Format("Could not detect specific brother counters for device at {0}...", conn.Address));
					return; //if not we quit
				}

				List<string> colorNodes = new List<string>();
				List<string> monoNodes = new List<string>();
				foreach (var pack in prtPgSizeType) {
					if (pack != null && pack.IsValid && !pack.IsEmpty) {
						//we only take careful about a3/a4 color/bw for the moment
						var oid = pack.GetOid();
						int index = oid.Last;
						int value = pack[0].IntData;
						bool isColor, isBigSize;
						string paperSize = GetBrotherPaperSize(value, out isColor, out isBigSize);

						if (string.IsNullOrEmpty(paperSize)) continue;

						Oid newOid = SnmpOidsBroterPaperVal.Add(index);
						// The request id is counter-<size>; because alias equals reqId, the alias
						// attribute repeats the size name.
						AddRequest(dstPath, "counter", "60", null, paperSize, newOid, paperSize, 10);

						if (isBigSize) {
							string paperSizeA3Corrected = paperSize + "-corrected";
							// The -corrected op lists the same raw counter twice, so its add
							// yields double the device value, for example 150 becomes 300. The
							// mono or colour total then uses the corrected id instead of the raw
							// one.
							AddMathOp(dstPath, "counter-" + paperSizeA3Corrected, paperSizeA3Corrected, "add", Enumerable.Range(0, 2).Select(i => "counter-" + paperSize));
							paperSize = paperSizeA3Corrected;
						}

						if (isColor) {
							colorNodes.Add("counter-" + paperSize);
						}
						else {
							monoNodes.Add("counter-" + paperSize);
						}
					}
				}

				if (monoNodes.Count > 0) {
					AddMathOp(dstPath, "counter-blacksheets", "counter-blacksheets", "add", monoNodes);
					supported.Add("counter-blacksheets");
				}
				if (colorNodes.Count > 0) {
					AddMathOp(dstPath, "counter-colorsheets", "counter-colorsheets", "add", colorNodes);
					supported.Add("counter-colorsheets");
				}
			}
			catch (Exception e) when (!e.IsFatalError()) {
				if (!IsNetworkRelatedError(e) && Sioux.IsWarning) Sioux.Warning(string.Format("Internal error while performing SNMP detection on Brother device at {0} : {1}", conn.Address, e.Message));
			}
		}


		/// <summary>
		/// After the enterprise probe, the lexmark config section is applied. Unless the static
		/// page-count subtree exists, the paper-counter table is then read, its counter types and
		/// units are mapped onto total, copy, print, fax and blank-page requests, and these are
		/// summed.
		/// </summary>
		private static void ScanLexmarkNodes(List<string> supported, List<string> tested, string dstPath, ISnmpConnection conn, EncodingTable encodings)
		{
			try {
				var sync = conn.GetNext(SnmpOidsLexmarkEnterprise);

				if (!sync.IsValid || !sync.GetOid().IsChildOf(SnmpOidsLexmarkEnterprise))
					return;

				if (Sioux.IsProfile) Sioux.Profile(string.Format("Device at {0} is a Lexmark printer...", conn.Address));

				// This is probed before ScanRfcNodes but only tested after it, so the lexmark
				// section is applied either way.
				var detectStatic = conn.GetNext(SnmpOidsLexmarkPgCount);

				ScanRfcNodes("lexmark", supported, tested, dstPath, conn, encodings);

				if (detectStatic.IsValid && detectStatic.GetOid().IsChildOf(SnmpOidsLexmarkPgCount)) {
					if (Sioux.IsProfile) Sioux.Profile(string.Format("Found static counters on Lexmark device at {0}", conn.Address));
					//static counters
					return;
				}

				// Walking the type column gives one packet per table row.
				var packets = conn.Walk(SnmpOidsLexmarkPaperCountTypeBase);
				if (packets.Count == 0) {
					if (Sioux.IsProfile) Sioux.Profile(string.Format("Did not find any Paper Counters on Lexmark device at {0}", conn.Address));
					return;
				}

				if (Sioux.IsProfile) Sioux.Profile(string.Format("Found {0} Paper Counters on Lexmark device at {1}", packets.Count, conn.Address));

				var allBlocks = new List<LexmarkCounter>();

				foreach (var packet in packets) {
					var countType = packet[0].IntData;
					var ind = packet.GetOid(0).Last;
					// Rows whose type is not a defined PaperGeneralCountType are dropped here. The
					// index kept is the row's last arc, which addresses the units and value
					// columns.
					if (Enum.IsDefined(typeof(PaperGeneralCountType), countType)) {
						allBlocks.Add(new LexmarkCounter() {
							Type = (PaperGeneralCountType) countType,
							Index = ind
						});
					}
				}

				// One Get asks for units and value of every kept row, flattened as units0, value0,
				// units1, value1 and so on.
				var packResponse = conn.Get(allBlocks.Select(c => new[] {
					SnmpOidsLexmarkPaperCountUnits.Add(c.Index),
					SnmpOidsLexmarkPaperCountValue.Add(c.Index)
				}).SelectMany(a => a).ToArray());

				if (!packResponse.IsValid) {
					if (Sioux.IsProfile) Sioux.Profile("Failed to read Paper Counters on Lexmark device at " + conn.Address);
					return;
				}

				int totalblocks = packResponse.DataBlocks.Length;
				for (int ib = 0; ib < totalblocks; ib++) {
					var blc = packResponse.GetDataBlock(ib);
					int value = blc.IntData;
					// Because of that interleaving, block ib belongs to row ib / 2 and ib % 2
					// selects units or value; for example, block 5 is the value of row 2. An
					// unknown units code leaves Unit untouched by this loop.
					int index = ib >> 1;
					switch (ib % 2) {
						case 0: //units block
							if (Enum.IsDefined(typeof(PaperGeneralCountUnit), value))
								allBlocks[index].Unit = (PaperGeneralCountUnit) value;

							break;
						case 1: //value block
							allBlocks[index].Value = value;
							break;
					}
				}

				// Only totalSafe rows decide the totals. With both a sheets row and a sides row,
				// the sheets one becomes totalpages and the sides one totalsheets. With only a
				// sheets row, it becomes totalpages and totalsheets is built as a sum. Without a
				// sheets row, no total is added here.
				var trailCounters = allBlocks.Where(c => c.Type == PaperGeneralCountType.totalSafe).ToList();
				if (trailCounters.Any(c => c.Unit == PaperGeneralCountUnit.sheets)) {
					if (trailCounters.Any(c => c.Unit == PaperGeneralCountUnit.sides)) {
						foreach (var tv in trailCounters) {
							if (tv.Unit == PaperGeneralCountUnit.sheets) {
								AddRequest(dstPath, "counter", "60", null, "totalpages", SnmpOidsLexmarkPaperCountValue.Add(tv.Index), "totalpages", 10);
								supported.Add("counter-totalpages");
								allBlocks.Remove(tv);
							}
							else if (tv.Unit == PaperGeneralCountUnit.sides) {
								AddRequest(dstPath, "counter", "60", null, "totalsheets", SnmpOidsLexmarkPaperCountValue.Add(tv.Index), "totalsheets", 10);
								supported.Add("counter-totalsheets");
								allBlocks.Remove(tv);
							}
						}
					}
					else {
						var th = trailCounters.FirstOrDefault(c => c.Unit == PaperGeneralCountUnit.sheets);
						if (th != null) {
							AddRequest(dstPath, "counter", "60", null, "totalpages", SnmpOidsLexmarkPaperCountValue.Add(th.Index), "totalpages", 10);
							supported.Add("counter-totalpages");

							List<string> totalsheetsAdd = new List<string>();

							// The sum names counter-colorsheets, which the type switch registers
							// from totalColorSafe, and counter-blacksheets, which comes from the
							// later totalmono sum.
							if (allBlocks.Any(c => c.Type == PaperGeneralCountType.totalColorSafe)) {
								totalsheetsAdd.Add("counter-colorsheets");
							}

							if (allBlocks.Any(c => c.Type == PaperGeneralCountType.totalMonoSafe)) {
								totalsheetsAdd.Add("counter-blacksheets");
							}

							AddMathOp(dstPath, "counter-totalsheets", "totalsheets", "add", totalsheetsAdd);
							supported.Add("counter-totalsheets");
							//this one is ok we do it later
							allBlocks.Remove(th);
						}
					}
				}


				if (Sioux.IsProfile) Sioux.Profile(string.Format("Total Counter successfuly added for Lexmark device at {0}", conn.Address));

				// Duplex is derived as totalsheets minus totalpages and is written whichever
				// totals were found.
				AddMathOp(dstPath, "counter-totalsheetsduplex", "totalsheetsduplex", "sub", new[] { "counter-totalsheets", "counter-totalpages" });
				supported.Add("counter-totalsheetsduplex");

				// Each remaining row is registered under a fixed alias with priority 10. The
				// copymono, printmono and totalmono prefixes are what the sums below select on.
				foreach (var counter in allBlocks) {
					switch (counter.Type) {
						case PaperGeneralCountType.copyColor:
							AddRequest(dstPath, "counter", "60", null, "copycolorsheets", SnmpOidsLexmarkPaperCountValue.Add(counter.Index), "copycolorsheets", 10);
							supported.Add("counter-copycolorsheets");
							break;
						case PaperGeneralCountType.copyMono:
							AddRequest(dstPath, "counter", "60", null, "copymono-blacksheets", SnmpOidsLexmarkPaperCountValue.Add(counter.Index), "copymono-blacksheets", 10);
							supported.Add("counter-copymono-blacksheets");
							break;
						case PaperGeneralCountType.blankCopy:
							AddRequest(dstPath, "counter", "60", null, "copymono-blanksheets", SnmpOidsLexmarkPaperCountValue.Add(counter.Index), "copymono-blanksheets", 10);
							supported.Add("counter-copymono-blanksheets");
							break;
						case PaperGeneralCountType.faxTotal:
							AddRequest(dstPath, "counter", "60", null, "faxsheets", SnmpOidsLexmarkPaperCountValue.Add(counter.Index), "faxsheets", 10);
							supported.Add("counter-faxsheets");
							break;
						case PaperGeneralCountType.printColor:
							AddRequest(dstPath, "counter", "60", null, "printcolorsheets", SnmpOidsLexmarkPaperCountValue.Add(counter.Index), "printcolorsheets", 10);
							supported.Add("counter-printcolorsheets");
							break;
						case PaperGeneralCountType.printMono:
							AddRequest(dstPath, "counter", "60", null, "printmono-blacksheets", SnmpOidsLexmarkPaperCountValue.Add(counter.Index), "printmono-blacksheets", 10);
							supported.Add("counter-printmono-blacksheets");
							break;
						case PaperGeneralCountType.blankPrint:
							AddRequest(dstPath, "counter", "60", null, "printmono-blanksheets", SnmpOidsLexmarkPaperCountValue.Add(counter.Index), "printmono-blanksheets", 10);
							supported.Add("counter-printmono-blanksheets");
							break;
						case PaperGeneralCountType.totalColorSafe:
							AddRequest(dstPath, "counter", "60", null, "colorsheets", SnmpOidsLexmarkPaperCountValue.Add(counter.Index), "colorsheets", 10);
							supported.Add("counter-colorsheets");
							break;
						case PaperGeneralCountType.totalMonoSafe:
							AddRequest(dstPath, "counter", "60", null, "totalmono-blacksheets", SnmpOidsLexmarkPaperCountValue.Add(counter.Index), "totalmono-blacksheets", 10);
							supported.Add("counter-totalmono-blacksheets");
							break;
						case PaperGeneralCountType.blankTotal:
							AddRequest(dstPath, "counter", "60", null, "totalmono-blanksheets", SnmpOidsLexmarkPaperCountValue.Add(counter.Index), "totalmono-blanksheets", 10);
							supported.Add("counter-totalmono-blanksheets");
							break;
					}
				}

				// Sums are built from supported by prefix. Since supported also holds ids from
				// every earlier scan, any earlier id with the same prefix joins the sum, and
				// counter-copy takes colour, mono and blank copy entries alike.
				var copyCounters = supported.Where(s => s.StartsWith("counter-copy", StringComparison.Ordinal)).ToList();
				if (copyCounters.Count > 0) {
					AddMathOp(dstPath, "counter-copysheets", "copysheets", "add", copyCounters);
					supported.Add("counter-copysheets");
				}

				var printCounters = supported.Where(s => s.StartsWith("counter-print", StringComparison.Ordinal)).ToList();
				if (printCounters.Count > 0) {
					AddMathOp(dstPath, "counter-printsheets", "printsheets", "add", printCounters);
					supported.Add("counter-printsheets");
				}

				var bwCopyCounters = supported.Where(s => s.StartsWith("counter-copymono", StringComparison.Ordinal)).ToList();
				if (bwCopyCounters.Count > 0) {
					AddMathOp(dstPath, "counter-copyblacksheets", "copyblacksheets", "add", bwCopyCounters);
					supported.Add("counter-copyblacksheets");
				}

				var bwPrintCounters = supported.Where(s => s.StartsWith("counter-printmono", StringComparison.Ordinal)).ToList();
				if (bwPrintCounters.Count > 0) {
					AddMathOp(dstPath, "counter-printblacksheets", "printblacksheets", "add", bwPrintCounters);
					supported.Add("counter-printblacksheets");
				}

				var bwTotalCounters = supported.Where(s => s.StartsWith("counter-totalmono", StringComparison.Ordinal)).ToList();
				if (bwTotalCounters.Count > 0) {
					AddMathOp(dstPath, "counter-blacksheets", "blacksheets", "add", bwTotalCounters);
					supported.Add("counter-blacksheets");
				}
			}
			catch (Exception e) when (!e.IsFatalError()) {
				// Network errors end the scan silently.
				if (!IsNetworkRelatedError(e) && Sioux.IsWarning) Sioux.Warning(string.Format("Internal error while performing SNMP detection on Lexmark device at {0}: [{1}] {2}", conn.Address, e.GetType().Name, e.Message));
			}
		}

		/// <summary>
		/// After the enterprise probe, all ink- requests and math-ops written by earlier scans are
		/// removed, and ricoh/common is applied. The model OID is then read and the config subtree
		/// of the matching model is applied, or ricoh_default when the model is unknown.
		/// </summary>
		private static void ScanRicohNodes(List<string> supported, List<string> tested, string dstPath, ISnmpConnection conn, EncodingTable encodings)
		{
			try {
				var ver = conn.GetNext(SnmpOidsRicohEnterprise);
				if (!ver.IsValid || !ver.GetOid().IsChildOf(SnmpOidsRicohEnterprise))
					return;

				//on va delete les ancienes requetes qui sont ajouter!
				foreach (XmlNode node in SnmpNetmonProfiles.SelectNodes(dstPath + "/requests/request")) {
					string reqId = node.GetAttribute("id", null);
					if (reqId != null && reqId.StartsWith("ink-", StringComparison.Ordinal)) {
						lock (node.ParentNode) {
							node.ParentNode.RemoveChild(node);
						}
						supported.Remove(reqId);
					}
				}
				foreach (XmlNode node in SnmpNetmonProfiles.SelectNodes(dstPath + "/math-ops/math-op")) {
					string mathId = node.GetAttribute("id", null);
					if (mathId != null && mathId.StartsWith("ink-", StringComparison.Ordinal)) {
						lock (node.ParentNode) {
							node.ParentNode.RemoveChild(node);
						}
						supported.Remove(mathId);
					}
				}

				ScanRfcNodes("ricoh/common", supported, tested, dstPath, conn, encodings);

				//on a besoiun de son model pour voir ce qui est supported en ricoh autoconf
				var oModelPack = conn.Get(SnmpOidsRicohModel);
				//on quit si le test marche pas là on va pas aller tester peut être des anciens OIDs
				if (!oModelPack.IsValid)
					return;
				// The model object's value is itself an OID and must lie under the Ricoh
				// enterprise subtree; otherwise the model-specific scan is skipped.
				var modelOid = oModelPack[0].OidData;
				if (!modelOid.IsValid || !modelOid.IsChildOf(SnmpOidsRicohEnterprise)) return;

				// The product lookup is keyed by the full model OID text in the autoconf products
				// list.
				string netmonCfgModelId = SnmpNetmonConfig.GetString("/netmon/autoconf/ricoh/products/product[@oid=\"" + modelOid + "\"]/@model", null);
				if (string.IsNullOrEmpty(netmonCfgModelId)) {
					if (Sioux.IsInfo) Sioux.Info(string.Format("Unknown Ricoh model '{0}' found at {1}. will use model code=M164.", modelOid, conn));
					netmonCfgModelId = "ricoh_default"; //on a pas trouver on va utiliser le model default
				}

				// This path is relative to netmon/autoconf, which ScanRfcNodes prefixes; the
				// absolute form below is only used to check that the subtree exists.
				string modelPath = "ricoh/models/model[@id=\"" + netmonCfgModelId + "\"]";
				var subConfigNode = SnmpNetmonConfig.GetNode("/netmon/autoconf/" + modelPath);
				if (subConfigNode == null) {
					Sioux.Warning(string.Format("Detected Ricoh model '{0}' for '{1}' has no corresponding subtree in netmon-config.xml!", netmonCfgModelId, modelOid));
					return;
				}

				// A model whose subtree exists reaches the final section scan with the relative
				// modelPath.
				if (Sioux.IsDebug) Sioux.Debug(string.Format("Found Ricoh model '{0}' for '{1}' at {2}", netmonCfgModelId, modelOid, conn));

				//and finally we scan for the ink values
				ScanRfcNodes(modelPath, supported, tested, dstPath, conn, encodings);
			}
			catch (Exception e) when (!e.IsFatalError()) {
				// Network errors end the scan silently.
				if (!IsNetworkRelatedError(e) && Sioux.IsWarning) Sioux.Warning(string.Format("Internal error while performing SNMP detection on Ricoh device at {0}: [{1}] {2}", conn.Address, e.GetType().Name, e.Message)); ;
			}
		}

		/// <summary>
		/// After the enterprise probe, the fixed total mono and colour counters are registered,
		/// then the colour and mono duplex tables are walked. Each row index also addresses print
		/// and copy counters in parallel tables. The collected ids are summed into duplex, print,
		/// copy and per-size totals.
		/// </summary>
		private static void ScanOKINodes(List<string> supported, List<string> tested, string dstPath, ISnmpConnection conn)
		{
			try {
				var sEnt = conn.GetNext(OkiEntrepriseOid);
				if (!sEnt.IsValid || !sEnt.GetOid().IsChildOf(OkiEntrepriseOid))
					return;

				// These are added without probing beyond the enterprise check, and marked
				// supported even if the objects are absent.
				AddRequest(dstPath, "counter", "60", null, "counter-totalsheetsmono", OkiTotalMono);
				supported.Add("counter-totalsheetsmono");
				AddRequest(dstPath, "counter", "60", null, "counter-totalsheetscolor", OkiTotalColor);
				supported.Add("counter-totalsheetscolor");

				var colorSheets = new List<string>();
				var totalA3Sheets = new List<int>();
				var totalOtherSheets = new List<int>();
				var colorPrintSheets = new List<string>();
				var colorCopySheets = new List<string>();

				// Each colour row yields three requests at one index: the duplex row itself, print
				// colour and copy colour. Its index is then sorted into the A3 or other-size list
				// by IsOkiSmallSize.
				var duplexColorSnmp = conn.Walk(OkiColorDuplexBase);
				foreach (var ePack in duplexColorSnmp) {
					if (ePack.IsValid) {
						var oid = ePack.First.Oid;
						var clrInd = oid.Last;

						var sheetNodeName = string.Format("colorDuplex-{0}", clrInd);
						AddRequest(dstPath, "counter", "60", null, sheetNodeName, ePack.First.Oid);
						colorSheets.Add(sheetNodeName);
						if (IsOkiSmallSize(ePack.First.Oid.Last))
							totalOtherSheets.Add(ePack.First.Oid.Last);
						else
							totalA3Sheets.Add(ePack.First.Oid.Last);

						var printReqNodeName = string.Format("printColor-{0}", clrInd);
						var copyReqNodeName = string.Format("copyColor-{0}", clrInd);

						AddRequest(dstPath, "counter", "60", null, printReqNodeName, OkiPrintColorBase.Add(clrInd));
						AddRequest(dstPath, "counter", "60", null, copyReqNodeName, OkiCopyColorBase.Add(clrInd));

						colorPrintSheets.Add(printReqNodeName);
						colorCopySheets.Add(copyReqNodeName);
					}
				}

				var blackPrintSheets = new List<string>();
				var blackCopySheets = new List<string>();

				// Mono rows go into the same colorSheets list as colour rows, so the duplex sum
				// covers both. They are not sorted by size.
				var duplexMonoSnmp = conn.Walk(OkiMonoDuplexBase);
				foreach (var ePack in duplexMonoSnmp) {
					if (ePack.IsValid) {
						var oid = ePack.First.Oid;
						var monoInd = oid.Last;

						var sheetNodeName = string.Format("monoDuplex-{0}", monoInd);
						AddRequest(dstPath, "counter", "60", null, sheetNodeName, ePack.First.Oid);
						colorSheets.Add(sheetNodeName);

						var printReqNodeName = string.Format("printMono-{0}", monoInd);
						var copyReqNodeName = string.Format("copyMono-{0}", monoInd);

						AddRequest(dstPath, "counter", "60", null, printReqNodeName, OkiPrintMonoBase.Add(monoInd));
						AddRequest(dstPath, "counter", "60", null, copyReqNodeName, OkiCopyMonoBase.Add(monoInd));

						blackPrintSheets.Add(printReqNodeName);
						blackCopySheets.Add(copyReqNodeName);
					}
				}

				// Each AddMathOp here writes id counter with the given alias, so these ops differ
				// only by their alias attribute.
				AddMathOp(dstPath, "counter", "counter-totalsheetsduplex", "add", colorSheets);
				supported.Add("counter-totalsheetsduplex");

				AddMathOp(dstPath, "counter", "counter-printcolorsheets", "add", colorPrintSheets);
				supported.Add("counter-printcolorsheets");

				AddMathOp(dstPath, "counter", "counter-copycolorsheets", "add", colorCopySheets);
				supported.Add("counter-copycolorsheets");

				AddMathOp(dstPath, "counter", "counter-printmonosheets", "add", blackPrintSheets);
				supported.Add("counter-printmonosheets");

				AddMathOp(dstPath, "counter", "counter-copymonosheets", "add", blackCopySheets);
				supported.Add("counter-copymonosheets");

				AddMathOp(dstPath, "counter", "printsheets", "add", colorPrintSheets.Concat(blackPrintSheets));
				supported.Add("counter-printsheets");

				AddMathOp(dstPath, "counter", "counter-copysheets", "add", colorCopySheets.Concat(blackCopySheets));
				supported.Add("counter-copysheets");

				// colorSheets is reused as scratch for the per-format totals: it is cleared,
				// filled with total-<index> requests, summed, then cleared again.
				colorSheets.Clear();

				//regarder paper out qui caracterise le resultat de size inconnue (ce n'est pas toujours le cas comme lot A3 ),
				//si ca marche bien on peut s'en passer!
				foreach (int totA3 in totalA3Sheets) {
					string toa3NodeName = string.Format("total-{0}", totA3);
					AddRequest(dstPath, "counter", "60", null, toa3NodeName, OkiTotalPerFormatBase.Add(totA3));
					colorSheets.Add(toa3NodeName);
				}

				AddMathOp(dstPath, "counter", "counter-totalsheetsa3", "add", colorSheets);
				supported.Add("counter-totalsheetsa3");
				colorSheets.Clear();

				foreach (int totOt in totalOtherSheets) {
					string toOtNodeName = string.Format("total-{0}", totOt);
					AddRequest(dstPath, "counter", "60", null, toOtNodeName, OkiTotalPerFormatBase.Add(totOt));
					colorSheets.Add(toOtNodeName);
				}

				AddMathOp(dstPath, "counter", "counter-totalsheetsa4", "add", colorSheets);
				supported.Add("counter-totalsheetsa4");
			}
			catch (Exception e) when (!e.IsFatalError()) {
				if (!IsNetworkRelatedError(e) && Sioux.IsWarning) Sioux.Warning(string.Format("Internal error while performing SNMP detection on OKI device at {0} : {1}", conn.Address, e.Message));
			}

		}

		/// <summary>
		/// Returns false for the listed size indexes, which the colour loop treats as A3-class, and
		/// true for every other index.
		/// </summary>
		private static bool IsOkiSmallSize(int sizeIndex)
		{
			switch (sizeIndex) {
				case 1:
				case 2:
				case 3:
				case 7:
				case 12:
				case 13:
				case 16:
				case 30:
				case 37:
				case 44:
				case 45:
				case 46:
					return false; //big format (sizes are in the doc in file BIS-SIZE_T.html)
			}
			return true;
		}

		/// <summary>
		/// Entry point for autoconfiguring one device. It settles a device id, stores it under
		/// dstPath in Config, creates the profile node for that id, runs every scanner against it,
		/// and writes the reporting groups. With force false and a profile already present, it
		/// returns after recording the id, without scanning.
		/// </summary>
		internal static void RfcToConfig(string dstPath, ISnmpConnection conn, bool force, EncodingTable encodings)
		{
			Contract.NotNull(conn, nameof(conn));

			var supported = new List<string>();
			var tested = new List<string>();

			// A fresh signature overwrites the stored @snmp-signature. When the scan fails, the
			// stored one is reused, and only when neither exists is a dummy id made from the
			// address.
			string deviceId = ComputeSnmpSignature(conn, encodings);
			if (string.IsNullOrEmpty(deviceId)) {
				deviceId = Config.GetString(dstPath + "/@snmp-signature");
			}
			else {
				Config.SetString(dstPath + "/@snmp-signature", deviceId);
			}
			if (string.IsNullOrEmpty(deviceId)) {
				deviceId = CreateDummyHardId(conn);
			}
			// Example: signature abc gives profile id snmp-printmib|abc, which becomes the
			// device's profile text and the profile's id attribute.
			deviceId = "snmp-printmib|" + deviceId;

			XmlNode profileNode = Config.CreateNode(dstPath, "profile");
			profileNode.InnerText = deviceId;

			// From here on, dstPath addresses the profile in the profiles document rather than the
			// device entry in Config, and every scanner writes relative to it.
			dstPath = "netmon/profiles/profile[@id=\"" + deviceId + "\"]";
			// Lookup, removal and creation of the profile happen together under
			// SnmpNetmonProfiles.Lock; the scans afterwards run without it.
			lock (SnmpNetmonProfiles.Lock) {
				var oldProfile = SnmpNetmonProfiles.GetNode(dstPath);
				if (oldProfile != null) {
					if (force) {
						lock (oldProfile.ParentNode) {
							oldProfile.ParentNode.RemoveChild(oldProfile);
						}
					}
					else {
						return;
					}
				}

				// If creation fails, netmon/profiles is created and creation is retried once; a
				// second failure throws ApplicationException.
				profileNode = SnmpNetmonProfiles.CreateNode("netmon/profiles", "profile");
				if (profileNode == null) {
					SnmpNetmonProfiles.CreateNode("netmon", "profiles");
					profileNode = SnmpNetmonProfiles.CreateNode("netmon/profiles", "profile");
					if (profileNode == null) {
						throw new ApplicationException("Invalid netmon-profiles.xml file ! Could not create netmon/profiles node!!!");
					}
				}
				profileNode.SetAttribute("id", deviceId);
				profileNode.SetAttribute("created", DateTime.Now);
				profileNode.SetAttribute("build", SnmpNetmonConfig.Build);
			}

			// Empty requests and math-ops containers are created up front. AddMathOp and the
			// Samsung scanner also create math-ops themselves when it is missing.
			profileNode.AddNode("requests");
			profileNode.AddNode("math-ops");
			var xmlGrps = profileNode.AddNode("groups");

			// Order matters. All scans share supported and write into the same profile, aliased
			// entries of equal or higher priority replace earlier ones, the Samsung and Ricoh
			// scanners delete some earlier entries, and the Lexmark prefix sums read everything
			// already supported.
			ScanRfcNodes("snmp-rfc1759", supported, tested, dstPath, conn, encodings);
			ScanRfcNodes("snmp-rfc1514", supported, tested, dstPath, conn, encodings);
			ScanRfcNodes("xerox", supported, tested, dstPath, conn, encodings);
			ScanRfcNodes("hp", supported, tested, dstPath, conn, encodings);
			ScanRfcNodes("minolta", supported, tested, dstPath, conn, encodings);
			ScanRfcNodes("kyocera", supported, tested, dstPath, conn, encodings);
			ScanLexmarkNodes(supported, tested, dstPath, conn, encodings);
			ScanRfcNodes("toshiba", supported, tested, dstPath, conn, encodings);
			ScanRfcNodes("canon", supported, tested, dstPath, conn, encodings);
			ScanRfcNodes("panasonic", supported, tested, dstPath, conn, encodings);
			ScanRfcNodes("sharp", supported, tested, dstPath, conn, encodings);
			ScanRfcNodes("konicaminolta", supported, tested, dstPath, conn, encodings);
			ScanRfcNodes("oce", supported, tested, dstPath, conn, encodings);
			ScanRfcNodes("dell", supported, tested, dstPath, conn, encodings);
			ScanRfcNodes("epson", supported, tested, dstPath, conn, encodings);
			ScanRfcNodes("brother", supported, tested, dstPath, conn, encodings);
			// ScanBrotherNodes follows the brother section, so its priority-10 aliased requests
			// replace that section's entries with the same ids unless those carry a higher
			// priority.
			ScanBrotherNodes(supported, tested, dstPath, conn);
			ScanRfcNodes("samsung", supported, tested, dstPath, conn, encodings);
			ScanSamsungNodes(supported, tested, dstPath, conn);
			ScanRfcNodes("oki", supported, tested, dstPath, conn, encodings);
			ScanOKINodes(supported, tested, dstPath, conn);
			ScanRicohNodes(supported, tested, dstPath, conn, encodings);

			string grpPath = "netmon/autoconf/reporting";
			//generate groups
			var grpNodes = SnmpNetmonConfig.SelectNodes(grpPath + "/groups/group");
			// Each reporting group and subgroup from the autoconf config is copied into the
			// profile, even when none of its members is found.
			foreach (XmlNode grpNode in grpNodes) {
				string grpId = grpNode.GetAttribute("id", string.Empty);
				string chkPath = grpPath + "/groups/group[@id=\"" + grpId + "\"]";

				var xmlThisGrp = xmlGrps.AddNode("group");
				xmlThisGrp.SetAttribute("id", grpId);

				var subGrps = SnmpNetmonConfig.SelectNodes(chkPath + "/subgroup");
				foreach (XmlNode subGrp in subGrps) {
					string subGrpId = subGrp.GetAttribute("id", string.Empty);
					string sgrPath = chkPath + "/subgroup[@id=\"" + subGrpId + "\"]";

					var xmlThisSg = xmlThisGrp.AddNode("subgroup");
					xmlThisSg.SetAttribute("id", subGrpId);
					// container and entry are copied as-is from the config subgroup.
					xmlThisSg.SetAttribute("container", subGrp.GetAttribute("container"));
					xmlThisSg.SetAttribute("entry", subGrp.GetAttribute("entry"));

					var mbs = SnmpNetmonConfig.SelectNodes(sgrPath + "/member");
					foreach (XmlNode mb in mbs) {
						string memId = mb.GetAttribute("id", string.Empty);
						string memType = mb.GetAttribute("type", string.Empty);
						string memFallback = mb.GetAttribute("fallback", string.Empty);

						// A member is kept when subgroupId-memberId is supported; for example,
						// subgroup counter with member totalsheets needs counter-totalsheets.
						// Otherwise its fallback id is tried, and only a member found through the
						// fallback gets a fallback attribute.
						bool found = supported.Contains(subGrpId + "-" + memId);
						if (!found) {
							if (!string.IsNullOrEmpty(memFallback)) {
								found = supported.Contains(subGrpId + "-" + memFallback);
							}
						}
						else memFallback = null;
						if (!found) {
							continue;
						}

						var xmlThisMb = xmlThisSg.AddNode("member");
						xmlThisMb.SetAttribute("id", memId);
						xmlThisMb.SetAttribute("type", memType);
						xmlThisMb.SetAttribute("enum", mb.GetAttribute("enum"));
						if (memFallback != null) {
							xmlThisMb.SetAttribute("fallback", memFallback);
						}
						xmlThisMb.SetAttribute("charset", mb.GetAttribute("charset"));
					}
				}
			}
		}

		/// <summary>
		/// Handles a request whose OID is a table. It walks with GetNext from reqOid while answers
		/// stay under it, writing the first OID through AddRequest and each further OID as an extra
		/// oid child of that same request. It returns the number of OIDs found, which is 0 for an
		/// empty subtree.
		/// </summary>
		private static int WalkAddRequest(string nodeId, string nodeExpire, string indexOf, string reqId, Oid reqOid, ISnmpConnection conn,
			string dstPath, string alias, long priority, string constraint)
		{
			var rootOid = reqOid;
			bool found = true;
			int reqCount = 0;

			// This must match the id AddRequest builds (nodeId-alias when aliased, else
			// nodeId-reqId), so that the extra OIDs land in the request just written.
			string seqPath =(dstPath + "/requests/request[@id=\"" + nodeId + "-" + (string.IsNullOrEmpty(alias) ? reqId : alias) + "\"]");

			while (found) {
				var packret = conn.GetNext(reqOid);
				if (!packret.IsValid) {
					found = false;
					continue; //quit while
				}

				var curOid = packret.GetOid();
				// A GetNext that returns the OID it was given would repeat endlessly, so the count
				// so far is returned instead.
				if (curOid == reqOid)
				{
					//protection for "faulty" snmp impementation
					Sioux.Warning(string.Format("SNMP Error: duplicate oid received after [{0}].GetNext({1}) indicates a faulty printer firmware", conn.Host, reqOid));
					return reqCount;
				}

				reqOid = curOid;
				// The first answer outside the root ends the walk; for example, walking a.b.1
				// stops at the first answer under a.b.2.
				if (reqOid.IsChildOf(rootOid)) { //if not quit while thats all folks
					if (reqCount == 0) //first in seq
					{
						AddRequest(dstPath, nodeId, nodeExpire, indexOf, reqId, reqOid, alias, priority, constraint);
					}
					else {
						var oidNode = SnmpNetmonProfiles.CreateNode(seqPath, "oid");
						oidNode.InnerText = reqOid.Value;
					}
					reqCount++;
				}
				else {
					found = false;
				}
			}
			return reqCount;
		}

		/// <summary>
		/// Writes one request under basePath/requests. Its id is nodeId-reqId, or nodeId-alias with
		/// the alias attribute holding reqId. Priority is written only when above 0, and indexof
		/// and constraint only when non-empty. With an alias, an existing request or math-op of
		/// that id is removed first, or the call does nothing when that entry has a higher
		/// priority.
		/// </summary>
		private static void AddRequest(string basePath, string nodeId, string nodeExpire, string indexOf, string reqId, Oid reqOid, string alias = null, long priority = 0L, string constraint = null)
		{
			string rootReqPath = basePath + "/requests";
			string cfgid = nodeId + "-" + reqId;
			if (!string.IsNullOrEmpty(alias)) {
				cfgid = nodeId + "-" + alias;
				//Removes the currents...
				if (!RemoveAliasIfOlderThan(basePath, cfgid, priority))
					return;
			}

			XmlNode newRequestNode = SnmpNetmonProfiles.CreateNode(rootReqPath, "request");
			newRequestNode.SetAttribute("id", cfgid);
			if (!string.IsNullOrEmpty(alias)) newRequestNode.SetAttribute("alias", reqId);
			if (priority > 0L) newRequestNode.SetAttribute("priority", priority);

			newRequestNode.SetAttribute("expire", nodeExpire);
			if (!string.IsNullOrEmpty(indexOf))
				newRequestNode.SetAttribute("indexof", indexOf);
			if (!string.IsNullOrEmpty(constraint))
				newRequestNode.SetAttribute("constraint", constraint);

			newRequestNode.AddNode("oid", reqOid.Value);
		}

		/// <summary>
		/// Appends a math-op with the given id, alias and op, plus one request child per input in
		/// order. It does not look for an existing op with the same id. The container is created
		/// when missing.
		/// </summary>
		private static void AddMathOp(string basePath, string nodeId, string alias, string op, IEnumerable<string> requests)
		{
			string mathNodeRoot = basePath + "/math-ops";
			if (SnmpNetmonProfiles.GetNode(mathNodeRoot) == null) {
				SnmpNetmonProfiles.CreateNode(basePath, "/math-ops");
			}
			XmlNode newOpNode = SnmpNetmonProfiles.CreateNode(mathNodeRoot, "math-op");
			newOpNode.SetAttribute("id", nodeId);
			newOpNode.SetAttribute("alias", alias);
			newOpNode.AddNode("op", op);

			foreach (string eachId in requests) {
				newOpNode.AddNode("request", eachId);
			}
		}

		private static bool RemoveAliasIfOlderThan(string basePath, string configId, long priority)
		{
			string reqNodePath = basePath + "/requests/request[@id=\"" + configId + "\"]";
			if (SnmpNetmonProfiles.NodeExists(reqNodePath)) {
				long prrReq = SnmpNetmonProfiles.GetInt(reqNodePath + "/@priority", 0);
				if (priority < prrReq)
					return false; //otherwise overwrite by reece added
				SnmpNetmonProfiles.RemoveNode(reqNodePath);
			}

			string mathNodePath = basePath + "/math-ops/math-op[@id=\"" + configId + "\"]";
			if (SnmpNetmonProfiles.NodeExists(mathNodePath)) {
				long prrMath = SnmpNetmonProfiles.GetInt(mathNodePath + "/@priority", 0);
				if (priority < prrMath)
					return false; //otherwise overwrite by reece added
				SnmpNetmonProfiles.RemoveNode(mathNodePath);
			}
			return true; //wont change to false (and thus not add again the counter)
		}

		//Sniff Oids
		private static readonly Oid SnmpOidsHostDescription = Oid.FromOid("1.3.6.1.2.1.25.3.2.1.3"); //for sniffing

		//Samsung OIDS
		private static readonly Oid SnmpOidsSamsungEnterprise = Oid.FromOid("1.3.6.1.4.1.236");
		/// <summary>
		/// Entry of the Samsung counter table; the columns below are its arcs 1 to 7, and each is
		/// addressed per row by appending the row index.
		/// </summary>
		private static readonly Oid SnmpOidsSamsungDevCountEntry = Oid.FromOid("1.3.6.1.4.1.236.11.5.11.53.11.2.1");
		private static readonly Oid SnmpOidsSamsungDevCountIndex = SnmpOidsSamsungDevCountEntry.Add(1);

		private static readonly Oid SnmpOidsSamsungDevCountJobType = SnmpOidsSamsungDevCountEntry.Add(2);
		private static readonly Oid SnmpOidsSamsungDevCountMediaSize = SnmpOidsSamsungDevCountEntry.Add(3);
		private static readonly Oid SnmpOidsSamsungDevCountUnit = SnmpOidsSamsungDevCountEntry.Add(4);
		private static readonly Oid SnmpOidsSamsungDevCountDuplex = SnmpOidsSamsungDevCountEntry.Add(5);
		private static readonly Oid SnmpOidsSamsungDevCountColor = SnmpOidsSamsungDevCountEntry.Add(6);
		private static readonly Oid SnmpOidsSamsungDevCountValue = SnmpOidsSamsungDevCountEntry.Add(7);

		//Brother OIDs
		private static readonly Oid SnmpOidsBrotherEnterprise = Oid.FromOid("1.3.6.1.4.1.2435");
		/// <summary>
		/// The paper-type column and its value column share row indexes, as do the function-type
		/// and function-value columns below.
		/// </summary>
		private static readonly Oid SnmpOidsBroterPaperType = Oid.FromOid("1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.52.2.1.2");
		private static readonly Oid SnmpOidsBroterPaperVal = Oid.FromOid("1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.52.2.1.3");
		private static readonly Oid SnmpOidsBrotherPrtPgFuncType = Oid.FromOid("1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.52.21.1.2");
		private static readonly Oid SnmpOidsBrotherFuncCntVal = Oid.FromOid("1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.52.21.1.3");

		//Lexmark OIDs
		private static readonly Oid SnmpOidsLexmarkEnterprise = Oid.FromOid("1.3.6.1.4.1.641");
		/// <summary>
		/// Only its existence is tested, to decide whether the paper-counter table is read.
		/// </summary>
		private static readonly Oid SnmpOidsLexmarkPgCount = Oid.FromOid("1.3.6.1.4.1.641.2.1.5");
		private static readonly Oid SnmpOidsLexmarkPaperCountTypeBase = Oid.FromOid("1.3.6.1.4.1.641.6.4.2.1.1.2");
		/// <summary>
		/// The units and value columns already carry one extra arc before the row index is
		/// appended.
		/// </summary>
		private static readonly Oid SnmpOidsLexmarkPaperCountUnits = Oid.FromOid("1.3.6.1.4.1.641.6.4.2.1.1.3.1");
		private static readonly Oid SnmpOidsLexmarkPaperCountValue = Oid.FromOid("1.3.6.1.4.1.641.6.4.2.1.1.4.1");

		//Ricoh OIDs
		private static readonly Oid SnmpOidsRicohEnterprise = Oid.FromOid("1.3.6.1.4.1.367");
		/// <summary>
		/// Scalar read by Get; its value is an OID identifying the model.
		/// </summary>
		private static readonly Oid SnmpOidsRicohModel = Oid.FromOid("1.3.6.1.4.1.367.3.2.1.1.1.5.0");

		//OKI OIDs
		private static readonly Oid OkiEntrepriseOid = Oid.FromOid("1.3.6.1.4.1.2001"); //.11.2.3.71.3.1.1.1.1.12.1.1.150.1.8
		/// <summary>
		/// These two scalars are registered directly. The duplex bases are walked, and the print,
		/// copy and per-format bases are indexed with the duplex row indexes.
		/// </summary>
		private static readonly Oid OkiTotalMono = Oid.FromOid("1.3.6.1.4.1.2001.1.1.1.1.11.1.10.130.0");
		private static readonly Oid OkiTotalColor = Oid.FromOid("1.3.6.1.4.1.2001.1.1.1.1.11.1.10.140.0");
		private static readonly Oid OkiColorDuplexBase = Oid.FromOid("1.3.6.1.4.1.2001.1.1.1.1.11.1.10.150.1.10");
		private static readonly Oid OkiMonoDuplexBase = Oid.FromOid("1.3.6.1.4.1.2001.1.1.1.1.11.1.10.150.1.8");
		private static readonly Oid OkiCopyColorBase = Oid.FromOid("1.3.6.1.4.1.2001.1.1.1.1.11.1.10.170.1.15");
		private static readonly Oid OkiCopyMonoBase = Oid.FromOid("1.3.6.1.4.1.2001.1.1.1.1.11.1.10.170.1.17");
		private static readonly Oid OkiPrintColorBase = Oid.FromOid("1.3.6.1.4.1.2001.1.1.1.1.11.1.10.170.1.19");
		private static readonly Oid OkiPrintMonoBase = Oid.FromOid("1.3.6.1.4.1.2001.1.1.1.1.11.1.10.170.1.21");
		private static readonly Oid OkiTotalPerFormatBase = Oid.FromOid("1.3.6.1.4.1.2001.1.1.1.1.11.1.10.150.1.5");
	}
}
