/*
 * Maps SNMP object identifiers between dotted numeric form, symbolic names and readable values,
 * and holds OID constants for the standard MIB-2, Host Resources and Printer MIB subtrees and for
 * vendor branches. Oid2Name and Name2Oid share one prefix table, OID2NAMES_LIST: Oid2Name scans it
 * in order after stripping "1.3.6.1.", while Name2Oid searches a lazily built table that groups it
 * into hash buckets. Decorate and MergeNameWithOid build a hybrid "name(oid)" text, and StripName
 * turns that text back into a numeric OID. Other helpers list OIDs, increment one node of an OID,
 * name enum values read from known table columns, and map the enterprise number under 1.3.6.1.4.1
 * to a short vendor label.
 */
namespace Renvolia.Networking.Snmp
{
	using System;
	using System.Linq;
	using System.Collections.Generic;
	using System.Text;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Networking.Snmp.MIB;
	using Renvolia.Serialization;
	using Renvolia.Text;
	using VendorMib = Renvolia.Tools.Networking.SNMP.SnmpMIB;

	/// <summary>
	/// OID
	/// References/links:
	///		http://oid-info.com/get/1.3.6.1.2.1.2.2.1.1
	///		http://www.oid-info.com/cgi-bin/display?&tree=1.3.6.1.2.1
	/// </summary>
	public static partial class SnmpOids
	{

		/// <summary>
		/// Constants in this first group sit under mib-2 (1.3.6.1.2.1). They have no trailing dot,
		/// so a prefix test against them also matches any sibling whose number starts with the same
		/// digits.
		/// </summary>
		public const string SYSTEM_DESCR = "1.3.6.1.2.1.1.1";
		public const string SYSTEM_OID = "1.3.6.1.2.1.1.2";
		public const string SYSTEM_UPTIME = "1.3.6.1.2.1.1.3";
		public const string SYSTEM_NAME = "1.3.6.1.2.1.1.5";
		public const string SYSTEM_LOC = "1.3.6.1.2.1.1.6";
		public const string INTERFACE_BRANCH = "1.3.6.1.2.1.2";
		public const string INTERFACE_TYPE = "1.3.6.1.2.1.2.2.1.3";
		public const string INTERFACE_PHYSADDRESS = "1.3.6.1.2.1.2.2.1.6";
		public const string INTERFACE_INOCTETS = "1.3.6.1.2.1.2.2.1.10";
		public const string INTERFACE_OUTOCTETS = "1.3.6.1.2.1.2.2.1.16";
		public const string HOST_BRANCH = "1.3.6.1.2.1.25";
		public const string HOST_DESCR = "1.3.6.1.2.1.25.3.2.1.3";
		public const string HOST_DEVICE_ID = "1.3.6.1.2.1.25.3.2.1.4";
		public const string HOST_DEVICETYPES_PREFIX = "1.3.6.1.2.1.25.3.1";
		public const string HOST_DEVICE_TYPE = "1.3.6.1.2.1.25.3.2.1.2";
		public const string HOST_DEVICE_STATUS = "1.3.6.1.2.1.25.3.2.1.5";
		public const string HOST_PRINTER_STATUS = "1.3.6.1.2.1.25.3.5.1.1";
		public const string HOST_PRINTER_ERROR = "1.3.6.1.2.1.25.3.5.1.2";
		public const string HOST_PRINTER_PAGES_COUNTER = "1.3.6.1.2.1.43.10.2.1.4";
		public const string PRINTER_MIB_BRANCH = "1.3.6.1.2.1.43";
		public const string PRINTER_MIB_ALERTALLEVENTS = "1.3.6.1.2.1.43.5.1.1.19";
		/// <summary>
		/// Root of the private enterprises arc; GetEnterpriseName reads the node that directly
		/// follows it.
		/// </summary>
		public const string ENTERPRISES_BRANCH = "1.3.6.1.4.1";
		public const string HP_JOB_ATTR_BRANCH = "1.3.6.1.4.1.11.2.3.9.4.2.1.1.6.5.23";
		public const string XRX_COMMONMIB_JOBMON_BRANCH = "1.3.6.1.4.1.253.8.59.1.2.1";
		public const string MINOLTA_JOBMON_BRANCH = "1.3.6.1.4.1.2590.1.1.4.1.3.1.1";
		public const string KYO_COUNTERMON_NBCOUNTERS = "1.3.6.1.4.1.1347.42.1.2.1.1.1.7";
		public const string JCI_DEVICE_STATUS = "1.3.6.1.4.1.1536.1.3.2.1.11.1";
		public const string SAMSUNG_DEVICE_STATUS = "1.3.6.1.4.1.236.11.5.1.1.9.15.0";
		public const string RICOH_MIB_BRANCH = "1.3.6.1.4.1.367";
		/// <summary>
		/// The branch constants from here down end with a dot. GuessMIBValueType therefore strips
		/// exactly their length, with no +1, and their prefix tests cannot match a longer sibling
		/// number such as 641.60.
		/// </summary>
		public const string LEXMARK_MPS_BRANCH = "1.3.6.1.4.1.641.6.";
		public const string SAMSUNG_COUNTER_BRANCH = "1.3.6.1.4.1.236.11.5.11.53.11.";
		public const string XEROX_HRMIB_BRANCH = "1.3.6.1.4.1.253.8.53.";
		public const string SHARP_HOSTMIB_BRANCH = "1.3.6.1.4.1.2385.2385.1.";
		public const string SHARP_HOSTCOUNTER_BRANCH = "1.3.6.1.4.1.2385.2385.1.1.19.";

		/// <summary>
		/// Pairs of an OID suffix, relative to OID2NAMES_PREFIX, and its symbolic name. Oid2Name
		/// uses the first pair whose oid prefixes the input, so a more specific entry must come
		/// before a shorter one that shares its prefix. BuildOidCache groups the same pairs by the
		/// hash of their name.
		/// </summary>
		private static readonly (string oid, string name)[] OID2NAMES_LIST = Array.Empty<(string oid, string name)>();

		/// <summary>
		/// Unlike the string overload, an empty Oid yields null rather than the input.
		/// </summary>
		public static string Oid2Name(Oid oid, bool hybrid = false)
		{
			if (!oid.IsEmpty)
			{
				return Oid2Name(oid.Value, hybrid);
			}
			return null;
		}

		private const string TOKENS_DOT = ".";
		private const string TOKENS_COMASPACE = ", ";
		private const string TOKENS_ENTERPRISES = "enterprises.";

		/// <summary>
		/// The iso.org.dod.internet prefix. Oid2Name strips it before the table lookup, and
		/// Name2Oid adds it back in front of the matched oid.
		/// </summary>
		private const string OID2NAMES_PREFIX = "1.3.6.1.";

		public static string Oid2Name(string oid, bool hybrid = false)
		{
			if (String.IsNullOrEmpty(oid)) return oid;
			// The first-character test is a cheap check that runs before the ordinal StartsWith.
			if (oid[0] == '1' && (oid.StartsWith(OID2NAMES_PREFIX, StringComparison.Ordinal)))
			{
				var name = oid.Substring(OID2NAMES_PREFIX.Length);
				foreach (var branch in OID2NAMES_LIST)
				{
					if (name.StartsWith(branch.oid, StringComparison.Ordinal))
					{
						name = branch.name + name.Substring(branch.oid.Length);
						if (!hybrid) return name;
						return Decorate(name, oid);
					}
				}
			}
			return oid;
		}

		/// <summary>
		/// If name and oid are identical, for example when Oid2Name found nothing, the numeric text
		/// is returned without decoration.
		/// </summary>
		public static string Decorate([NotNull] string name, [NotNull] string oid)
		{
			Contract.NotNull(name, nameof(name));
			Contract.NotNull(oid, nameof(oid));
			if (name == oid) return oid;

			// The capacity is the sum of both lengths, which covers the merged text apart from the
			// added parentheses and '?'. The builder is handed back through GetStringAndRelease.
			var sb = StringBuilderCache.Acquire(name.Length + oid.Length);
			MergeNameWithOid(sb, name, oid);
			return StringBuilderCache.GetStringAndRelease(sb);
		}

		/// <summary>
		/// Appends name with each symbolic node followed by the numeric node it stands for. The
		/// code reads each entry that Tokenify returns as the end index of one dot-separated node.
		/// Under that reading, name "system.sysDescr" with oid "1.3.6.1.2.1.1.1" becomes
		/// "system(1.3.6.1.2.1.1).sysDescr(1)". The first symbolic node takes all the leading oid
		/// nodes, so the name lines up with the tail of the oid.
		/// </summary>
		internal static void MergeNameWithOid(StringBuilder sb, string name, string oid)
		{
			if (oid.Length == 0)
			{ // no oid, just return the name
				sb.Append(name);
				return;
			}
			if (name.Length == 0)
			{ // no name, just return the oid
				sb.Append(oid);
				return;
			}

			var reps = Tokenizer.Tokenify(name);
			var roid = Tokenizer.Tokenify(oid);
			// Every name node needs an oid node of its own, so a shorter oid cannot be aligned and
			// is rejected.
			if (roid.Length < reps.Length)
			{
				throw new ArgumentException("Oid must have at least as many nodes as the corresponding name!", nameof(oid));
			}
			// Aligns the last name node with the last oid node. In the example above, 8 oid nodes
			// and 2 name nodes give an offset of 6.
			var oidOffset = roid.Length - reps.Length;

			int pos = reps[0], ipos = roid[oidOffset];

			// An empty first name node, as in ".x", is shown as '?' so the parenthesised oid still
			// has a label.
			if (pos > 0)
			{
				sb.Append(name, 0, pos);
			}
			else
			{
				sb.Append('?');
			}
			sb.Append('(').Append(oid, 0, ipos).Append(')');

			// process the rest which can be either a name.oid or a name.number
			for (int i = 1; i < reps.Length; i++)
			{
				oidOffset++;
				var pos2 = reps[i];
				var ipos2 = roid[oidOffset];

				sb.Append('.');

				// pos is the end of the previous name node, so pos + 1 is the first character of
				// the current node. A node that starts with a digit is treated as numeric.
				if (!Char.IsDigit(name[pos + 1]))
				{
					// alpha.alpha
					// alpha.1.alpha
					int offset = pos2 - pos - 1;
					if (offset > 0)
					{
						sb.Append(name, pos + 1, offset);
					}
					else
					{
						sb.Append('?');
					}
					// The matching oid node is written in parentheses, without its leading dot.
					sb.Append('(').Append(oid, ipos + 1, ipos2 - ipos - 1).Append(')');
				}
				else
				{
					// alpha.1.1.1 or alpha.1.1.alpha
					sb.Append(oid, ipos + 1, ipos2 - ipos - 1); // direct copy without the dot
				}

				// move the pointers and loop
				pos = pos2;
				// Both cursors move together so that the name node and the oid node stay paired on
				// the next pass.
				ipos = ipos2;
			}
		}

		/// <summary>
		/// Inverse of MergeNameWithOid. Dots and digits are copied, and any other character starts
		/// a symbolic node, which is replaced by the text inside the next "(...)".
		/// "system(1.3.6.1.2.1.1).sysDescr(1)" gives "1.3.6.1.2.1.1" + "." + "1" =
		/// "1.3.6.1.2.1.1.1", and a '?' placeholder is handled the same way.
		/// </summary>
		public static string StripName(string name)
		{
			if (String.IsNullOrEmpty(name)) return name;

			int p = 0;
			int e = name.Length;
			StringBuilder sb = StringBuilderCache.Acquire(e); // at least as many characters
			while (p < e)
			{
				char c = name[p];
				if (c == '.' || Char.IsDigit(c))
				{ // just keep it
					sb.Append(c);
					++p;
				}
				else
				{ // need to find the next '(...)' and keep only what is inside
					var k = name.IndexOf('(', p + 1);
					// A symbolic node with no parenthesised oid after it cannot be converted, so
					// FormatException is thrown rather than returning partial text.
					if (k < 0) throw new FormatException("Malformed OID name");
					var l = name.IndexOf(')', k);
					if (l < 0) throw new FormatException("Malformed OID name");
					sb.Append(name, k + 1, l - k - 1);
					p = l + 1;
				}
			}
			// return the result
			return StringBuilderCache.GetStringAndRelease(sb);
		}

		/// <summary>
		/// Converts a list of OIDs to a text representation
		/// </summary>
		/// <param name="oids">list of OIDs</param>
		/// <returns>textual representation of the list of OIDs</returns>
		public static string Oids2List([NotNull] IList<Oid> oids)
		{
			Contract.NotNull(oids, nameof(oids));
			// A zero-length list gives the literal "<empty>" marker instead of an empty string, so
			// log lines remain readable.
			if (oids.Count == 0) return "<empty>";
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < oids.Count; i++)
			{
				if (i > 0) sb.Append(TOKENS_COMASPACE);
				sb.Append(oids[i].ToString());
			}
			return sb.ToString();
		}

		/// <summary>
		/// Converts an SNMP OID from a named form to a string representation.
		/// The names for unnamed (missing) nodes in the path are replaced by their OID representation.
		/// </summary>
		/// <param name="name">The OID name to be converted to a string.</param>
		/// <returns>Completely OID expressed as string.</returns>
		/// <example>
		///		"iso.org.dod.internet.mgmt.mib-2.system.sysDescr" returns "1.3.6.1.2.1.1.1"
		/// </example>
		/// <example>
		///		"iso.org.dod.internet.mgmt.mib-2.system.sysDescr.0" returns "1.3.6.1.2.1.1.1.0"
		/// </example>
		/// <example>
		///		"iso.org.dod.internet.mgmt.mib-2.1.system.sysDescr.0" returns "1.3.6.1.2.1.1.1.0"
		/// </example>
		public static string Name2Oid([NotNull] string name)
		{
			// Null and empty input is returned as is, and text that starts with a digit is taken
			// to be numeric already.
			if (String.IsNullOrEmpty(name)) return name;
			if (Char.IsDigit(name[0])) return name;

			// A name longer than 12 characters guarantees that name[12] exists. The checks on 'e',
			// the dot at index 11 and a non-digit at 12 are done before the full StartsWith.
			if (name.Length > TOKENS_ENTERPRISES.Length)
			{
				if (name[0] == 'e' && name[11] == '.' && !Char.IsDigit(name[12]) && name.StartsWith(TOKENS_ENTERPRISES, StringComparison.Ordinal))
				{
					// "enterprises." is removed only when a symbolic node follows it;
					// "enterprises.9" keeps the prefix and, if nothing matches, is returned
					// unchanged.
					name = name.Substring(TOKENS_ENTERPRISES.Length);
				}
			}

			// The hash depends only on the first character, the character before the first dot and
			// the position of that dot. An input therefore only reaches entries whose name shares
			// the same leading-segment pattern.
			var hash = GetOidCacheHash(name);
			var branches = s_oidNames.Value[hash];
			// Buckets that no entry hashes to are null, and the name is then returned untouched.
			if (branches != null)
			{
				foreach (var branch in branches)
				{
					if (name.StartsWith(branch.name, StringComparison.Ordinal))
					{
						// With a hypothetical pair ("2.1", "mib-2"), "mib-2.1.1" becomes
						// "1.3.6.1." + "2.1" + ".1.1" = "1.3.6.1.2.1.1.1".
						return (OID2NAMES_PREFIX + branch.oid + name.Substring(branch.name.Length));
					}
				}
			}
			return name;
		}

		/// <summary>
		/// Builds a table of 64 buckets in which each non-empty slot holds the pairs whose name
		/// hashes to that index, in their list order.
		/// </summary>
		private static (string oid, string name)[][] BuildOidCache()
		{
			var groups = OID2NAMES_LIST.GroupBy((kvp) => GetOidCacheHash(kvp.name));
			var data = new (string oid, string name)[1 << OIDHASH_BITS][];
			foreach (var group in groups)
			{
				data[group.Key] = group.ToArray();
			}
			return data;
		}

		/// <summary>
		/// 1 &lt;&lt; 6 gives 64 slots, enough for the % 59 result range of 0 to 58 whenever the
		/// hashed value is non-negative.
		/// </summary>
		private const int OIDHASH_BITS = 6;

		private static int GetOidCacheHash(string value)
		{
			int firstDotPos = value.IndexOf('.');
			// & 31 keeps the low five bits of a character, so each factor stays between 0 and 31.
			// With no dot, the second factor is 1 and firstDotPos adds -1.
			int firstValue = value[0] & 31;
			int secondValue = firstDotPos > 0 ? value[firstDotPos - 1] & 31 : 1;
			return (firstValue * secondValue + firstDotPos) % 59;
		}

		/// <summary>
		/// With PublicationOnly, threads that race on first use may each run BuildOidCache, but
		/// only one of the resulting tables is stored and returned to every caller.
		/// </summary>
		private static readonly Lazy<(string oid, string name)[][]> s_oidNames = new Lazy<(string oid, string name)[][]>(BuildOidCache, System.Threading.LazyThreadSafetyMode.PublicationOnly);

		/// <summary>
		/// Increment a numeric OID by one
		/// </summary>
		/// <param name="oid">Starting OID</param>
		/// <returns>Incremented OID</returns>
		/// <example>
		///		"1.2.3.0" returns "1.2.3.1"
		/// </example>
		public static string IncrementOid(string oid)
		{
			// Delegates with offset 0, which increments the last node.
			return IncrementOid(oid, 0);
		}

		/// <summary>
		/// Increment a numeric OID by one
		/// </summary>
		/// <param name="oid">Starting OID</param>
		/// <returns>Incremented OID</returns>
		/// <example>
		///		"1.2.3.0" returns "1.2.3.1"
		/// </example>
		public static Oid IncrementOid(Oid oid)
		{
			// Delegates with offset 0, which increments the last node of the Oid value.
			return IncrementOid(oid, 0);
		}

		/// <summary>
		/// Increment a numeric OID by one at the given level from the end
		/// </summary>
		/// <param name="oid">Starting OID</param>
		/// <param name="offsetFromLast">Offset from the end of the list of digits (0 last one, 1 second from end, 2 3rd from end, ...</param>
		/// <returns>Incremented OID</returns>
		/// <example>
		///		"1.2.3.0"     with offsetFromLast = 0 returns "1.2.3.1"
		///		"1.2.9"       with offsetFromLast = 0 returns "1.2.10"  (9 is NOT incremented to 0)
		///		"1.2.3.0"     with offsetFromLast = 1 returns "1.2.4.0"
		///		"1.2.3.0"     with offsetFromLast = 2 returns "1.3.3.0"
		///		"1.2.3.0"     with offsetFromLast = 3 returns "2.2.3.0"
		///		"1.2.3.0"     with offsetFromLast = 4 returns "1.2.3.0"   (nothing incremented
		/// </example>
		public static string IncrementOid(string oid, int offsetFromLast)
		{
			// offsetFromLast must not be negative; values at or beyond the node count leave the
			// OID unchanged.
			if (String.IsNullOrEmpty(oid))
				return oid;

			var digits = oid.Split('.');
			var length = digits.Length;
			if (offsetFromLast >= length) return oid;

			// The chosen node is parsed, increased by one and rejoined with dots. For "1.2.9" with
			// offset 0 the nodes are [1, 2, 9], index 2 becomes "10", and the result is "1.2.10",
			// with no carry into the node to its left.
			digits[length - 1 - offsetFromLast] = StringConverters.ToString(StringConverters.ToInt32(digits[length - 1 - offsetFromLast],0) + 1);
			return String.Join(TOKENS_DOT, digits);
		}

		/// <summary>
		/// Increment a numeric OID by one at the given level from the end
		/// </summary>
		/// <param name="oid">Starting OID</param>
		/// <param name="offsetFromLast">Offset from the end of the list of digits (0 last one, 1 second from end, 2 3rd from end, ...</param>
		/// <returns>Incremented OID</returns>
		/// <example>
		///		"1.2.3.0"     with offsetFromLast = 0 returns "1.2.3.1"
		///		"1.2.9"       with offsetFromLast = 0 returns "1.2.10"  (9 is NOT incremented to 0)
		///		"1.2.3.0"     with offsetFromLast = 1 returns "1.2.4.0"
		///		"1.2.3.0"     with offsetFromLast = 2 returns "1.3.3.0"
		///		"1.2.3.0"     with offsetFromLast = 3 returns "2.2.3.0"
		///		"1.2.3.0"     with offsetFromLast = 4 returns "1.2.3.0"   (nothing incremented
		/// </example>
		public static Oid IncrementOid(Oid oid, int offsetFromLast)
		{
			// Same rules as the string overload, but returns a new Oid built from the joined text;
			// an empty Oid is returned as is.
			if (oid.IsEmpty)
				return oid;

			var digits = oid.Value.Split('.');
			var length = digits.Length;
			if (offsetFromLast >= length) return oid;

			digits[length - 1 - offsetFromLast] = StringConverters.ToString(StringConverters.ToInt32(digits[length - 1 - offsetFromLast], 0) + 1);
			return new Oid(String.Join(TOKENS_DOT, digits));
		}

		/// <summary>Try to determine the HardDevice type, from the OID of the associated node</summary>
		/// <param name="oid">OID of the MIB node</param>
		/// <returns>Effective device type, or HrDeviceTypes.Unknown if it could not be inferred</returns>
		public static HrDeviceTypes GuessHostDeviceType(Oid oid)
		{
			// Gives None for an empty Oid and Unknown for an OID that TryGuessHostDeviceType
			// rejects, so callers can tell the two apart.
			if (oid.IsEmpty) return HrDeviceTypes.None;
			return TryGuessHostDeviceType(oid, out var type) ? type : HrDeviceTypes.Unknown;
		}

		/// <summary>Try to determine the HardDevice type, from the OID of the associated node</summary>
		/// <param name="oid">OID of the MIB node</param>
		/// <param name="type">Receives the associated host device type</param>
		/// <returns>True if the OID points to a node that contains a HrDeviceTypes. Otherwsie, false.</returns>
		public static bool TryGuessHostDeviceType(Oid oid, out HrDeviceTypes type)
		{
			type = HrDeviceTypes.None;
			// Only an OID exactly one node under hrDeviceTypes (1.3.6.1.2.1.25.3.1) qualifies;
			// deeper descendants are rejected.
			if (oid.IsEmpty || !oid.IsValid || !oid.IsDirectChildOf(SnmpOids.HOST_DEVICETYPES_PREFIX)) return false;

			int k = oid.Last;
			if (k <= 0) return false;
			// type keeps the cast value even when IsDefined then returns false, so callers should
			// read it only after a true result.
			type = (HrDeviceTypes) k;
			return Enum.IsDefined(typeof(HrDeviceTypes), type);
		}

		/// <summary>Try to determine if an unknown integer could actually represent the <enum>MIB Enum</enum> value pointed to by the specified OID</summary>
		/// <param name="oid">OID of a node in the MIB tree know to represent an enum value</param>
		/// <param name="value">Value of the node</param>
		/// <returns>Name of the enum value if the OID points to a well-known enum; otherwise, null.</returns>
		public static string GuessMIBValueType(Oid oid, int value)
		{
			if (oid.IsEmpty) return null;
			var o = oid.Value;
			if (o == null) return null;

			// The host branch must be tested before the interface branch, because "1.3.6.1.2.1.25"
			// also starts with "1.3.6.1.2.1.2".
			if (o.StartsWith(SnmpOids.PRINTER_MIB_BRANCH, StringComparison.Ordinal))
			{ // root=.1.3.6.1.2.1.43 (prtMIB)
				// The +1 skips the separator after the branch, which has no trailing dot.
				o = o.Substring(SnmpOids.PRINTER_MIB_BRANCH.Length + 1);
				if (o.Length == 0) return null;

				// The first character selects a group, so case '1' covers the 10.* to 18.*
				// subtrees, and the 13.* checks sit there as well.
				switch (o[0])
				{
					case '1':
					{ // 10.* to 18.*
						if (o.StartsWith("10.2.1.2.", StringComparison.Ordinal)) return ((PrtMarkerMarkTechTC) value).ToString();
						if (o.StartsWith("10.2.1.3.", StringComparison.Ordinal)) return ((PrtMarkerCounterUnitTC) value).ToString();
						if (o.StartsWith("10.2.1.15.", StringComparison.Ordinal)) return ((PrtSubUnitStatusTC) value).ToString();
						if (o.StartsWith("11.1.1.4.", StringComparison.Ordinal)) return ((PrtMarkerSuppliesClassTC) value).ToString();
						if (o.StartsWith("11.1.1.5.", StringComparison.Ordinal)) return ((PrtMarkerSuppliesTypeTC) value).ToString();
						if (o.StartsWith("11.1.1.7.", StringComparison.Ordinal)) return ((PrtMarkerSuppliesSupplyUnitTC) value).ToString();
						if (o.StartsWith("17.6.1.4.", StringComparison.Ordinal)) return ((PrtConsoleColorTC) value).ToString();
						if (o.StartsWith("18.1.1.2.", StringComparison.Ordinal)) return ((PrtAlertSeverityLevelTC) value).ToString();
						if (o.StartsWith("18.1.1.3.", StringComparison.Ordinal)) return ((PrtAlertTrainingLevelTC) value).ToString();
						if (o.StartsWith("18.1.1.4.", StringComparison.Ordinal)) return ((PrtAlertGroupTC) value).ToString();
						if (o.StartsWith("18.1.1.7.", StringComparison.Ordinal)) return ((PrtAlertCodeTC) value).ToString();
						if (o.StartsWith("13.4.1.2.", StringComparison.Ordinal)) return ((PrtMediaPathMaxSpeedPrintUnitTC) value).ToString();
						if (o.StartsWith("13.4.1.3.", StringComparison.Ordinal)) return ((PrtMediaUnitTC) value).ToString();
						break;
					}
					case '6':
					{ // 6.*
						if (o.StartsWith("6.1.1.3.", StringComparison.Ordinal)) return ((PrtCoverStatusTC) value).ToString();
						break;
					}
					case '8':
					{ // 8.*
						if (o.StartsWith("8.2.1.2.", StringComparison.Ordinal)) return ((PrtInputTypeTC) value).ToString();
						if (o.StartsWith("8.2.1.3.", StringComparison.Ordinal)) return ((PrtMediaUnitTC) value).ToString();
						if (o.StartsWith("8.2.1.8.", StringComparison.Ordinal)) return ((PrtCapacityUnitTC) value).ToString();
						if (o.StartsWith("8.2.1.11.", StringComparison.Ordinal)) return ((PrtSubUnitStatusTC) value).ToString();
						break;
					}
					case '9':
					{ // 9.*
						if (o.StartsWith("9.2.1.3.", StringComparison.Ordinal)) return ((PrtCapacityUnitTC) value).ToString();
						if (o.StartsWith("9.2.1.6.", StringComparison.Ordinal)) return ((PrtSubUnitStatusTC) value).ToString();
						if (o.StartsWith("9.2.1.14.", StringComparison.Ordinal)) return ((PrtMediaUnitTC) value).ToString();
						break;
					}
				}
				return null;
			}
			else if (o.StartsWith(SnmpOids.HOST_BRANCH, StringComparison.Ordinal))
			{ // root=.1.3.6.1.2.1.25
				o = o.Substring(SnmpOids.HOST_BRANCH.Length + 1);
				if (o.Length == 0) return null;
				if (o[0] == '3')
				{ // 3.*
					if (o.StartsWith("3.2.1.5.", StringComparison.Ordinal)) return ((HrDeviceStatus) value).ToString();
					if (o.StartsWith("3.5.1.1.", StringComparison.Ordinal)) return ((HrPrinterStatus) value).ToString();
					if (o.StartsWith("3.5.1.2.", StringComparison.Ordinal)) return ((HrPrinterDetectedErrorState) value).ToString();
				}
				return null;
			}
			else if (o.StartsWith(SnmpOids.INTERFACE_BRANCH, StringComparison.Ordinal))
			{ // root=.1.3.6.1.2.1.2
				// Enum.GetName returns null for an undefined value, unlike the ToString casts,
				// which give the number as text.
				if (o.StartsWith("1.3.6.1.2.1.2.2.1.3.", StringComparison.Ordinal)) return Enum.GetName(typeof(IfTypes), value);
				// Values other than 1, 2 and 3 drop through to the null below.
				if (o.StartsWith("1.3.6.1.2.1.2.2.1.8.", StringComparison.Ordinal))
				{
					switch (value)
					{
						case 1:
							return "up";
						case 2:
							return "down";
						case 3:
							return "testing";
					}
				}
				return null;
			}
			else if (o.StartsWith("1.3.6.1.4.1.18334.1.1.1.", StringComparison.Ordinal))
			{
				// Enterprise 18334 is the number GetEnterpriseName maps to "km".
				o = o.Substring("1.3.6.1.4.1.18334.1.1.1.".Length);
				if (o.Length == 0) return null;

				switch (o[0])
				{
					case '1':
					{ // 1.6.5.1.1.7.*
						if (o.StartsWith("1.6.5.1.1.7.", StringComparison.Ordinal)) return ((VendorMib.kmPrtBanner) value).ToString();
						break;
					}
					case '5':
					{ // 5.7.1.2.*
						// 5.7.1.2.
						if (o.StartsWith("5.7.1.2.", StringComparison.Ordinal)) return ((VendorMib.kmSysDuplexCountMode) value).ToString();
						// 5.7.1.3.
						if (o.StartsWith("5.7.1.3.", StringComparison.Ordinal)) return ((VendorMib.kmSysLargeSizeCountMode) value).ToString();
						// 5.7.1.4.
						if (o.StartsWith("5.7.1.4.", StringComparison.Ordinal)) return ((VendorMib.kmSysLargeSizeMode) value).ToString();
						// 5.7.1.8.
						if (o.StartsWith("5.7.1.8.", StringComparison.Ordinal)) return ((VendorMib.kmSysBannerCountMode) value).ToString();
						// 5.7.1.9.
						if (o.StartsWith("5.7.1.9.", StringComparison.Ordinal)) return ((VendorMib.kmSysBannerDoubleCountMode) value).ToString();
						// 5.7.2.2.1.1.
						if (o.StartsWith("5.7.2.2.1.1.", StringComparison.Ordinal)) return ((VendorMib.kmSysPrintFunctionColorIndex) value).ToString();
						// 5.7.2.2.1.3.
						if (o.StartsWith("5.7.2.2.1.3.", StringComparison.Ordinal)) return ((VendorMib.kmSysPrintFunctionColorType) value).ToString();
						// 5.7.2.2.1.4.
						if (o.StartsWith("5.7.2.2.1.4.", StringComparison.Ordinal)) return ((VendorMib.kmSysPrintFunctionType) value).ToString();
						// 5.7.2.3.1.2.
						if (o.StartsWith("5.7.2.3.1.2.", StringComparison.Ordinal)) return ((VendorMib.kmSysScanFunctionType) value).ToString();
						// 5.7.2.4.1.3.
						if (o.StartsWith("5.7.2.4.1.3.", StringComparison.Ordinal)) return ((VendorMib.kmSysSizeFunction) value).ToString();
						break;
					}
				}
			}
			// Reached when none of the earlier branches returned, including when the 18334 branch
			// found no matching column.
			if (o.StartsWith(SnmpOids.LEXMARK_MPS_BRANCH, StringComparison.Ordinal))
			{ // root=.1.3.6.1.4.1.641.6.*
				o = o.Substring(SnmpOids.LEXMARK_MPS_BRANCH.Length);
				if (o.Length == 0) return null;

				switch (o[0])
				{
					case '3':
					{ // 3.*
						// 3.1.1.3.*
						if (o.StartsWith("3.1.1.3.", StringComparison.Ordinal)) return ((VendorMib.LexmarkHwInventoryType) value).ToString();
						// 3.2.1.2.*
						if (o.StartsWith("3.2.1.2.", StringComparison.Ordinal)) return ((VendorMib.LexmarkSupplyTypeTC) value).ToString();
						break;
					}
					case '4':
					{ // 4.*
						// 4.1.1.1.2.*
						if (o.StartsWith("4.1.1.1.2.", StringComparison.Ordinal)) return ((VendorMib.LexmarkGenCountType) value).ToString();
						// 4.1.1.1.3.*
						if (o.StartsWith("4.1.1.1.3.", StringComparison.Ordinal)) return ((VendorMib.LexmarkUnitsTC) value).ToString();
						// 4.2.1.1.2.*
						if (o.StartsWith("4.2.1.1.2.", StringComparison.Ordinal)) return ((VendorMib.LexmarkPaperGeneralCountType) value).ToString();
						// 4.2.1.1.3.*
						if (o.StartsWith("4.2.1.1.3.", StringComparison.Ordinal)) return ((VendorMib.LexmarkUnitsTC) value).ToString();
						// 4.2.2.1.2.*
						if (o.StartsWith("4.2.2.1.2.", StringComparison.Ordinal)) return ((VendorMib.LexmarkPaperSizeTC) value).ToString();
						// 4.2.2.1.3.*
						if (o.StartsWith("4.2.2.1.3.", StringComparison.Ordinal)) return ((VendorMib.LexmarkPaperTypeTC) value).ToString();
						// 4.2.3.1.2.*
						if (o.StartsWith("4.2.3.1.2.", StringComparison.Ordinal)) return ((VendorMib.LexmarkPaperSizeTC) value).ToString();
						// 4.2.3.1.3.*
						if (o.StartsWith("4.2.3.1.3.", StringComparison.Ordinal)) return ((VendorMib.LexmarkPaperTypeTC) value).ToString();
						// 4.3.1.1.2.*
						if (o.StartsWith("4.3.1.1.2.", StringComparison.Ordinal)) return ((VendorMib.LexmarkBaseScanCountType) value).ToString();
						// 4.3.1.1.3.*
						if (o.StartsWith("4.3.1.1.3.", StringComparison.Ordinal)) return ((VendorMib.LexmarkPaperSizeTC) value).ToString();
						// 4.4.1.1.3.*
						if (o.StartsWith("4.4.1.1.3.", StringComparison.Ordinal)) return ((VendorMib.LexmarkSupplyTypeTC) value).ToString();
						// 4.4.1.1.8.*
						if (o.StartsWith("4.4.1.1.8.", StringComparison.Ordinal)) return ((VendorMib.LexmarkSupplyClass) value).ToString();
						// 4.4.1.1.9.*
						if (o.StartsWith("4.4.1.1.9.", StringComparison.Ordinal)) return ((VendorMib.LexmarkCartridgeTypeTC) value).ToString();
						// 4.4.1.1.13.*
						if (o.StartsWith("4.4.1.1.13.", StringComparison.Ordinal)) return ((VendorMib.LexmarkUnitsTC) value).ToString();
						break;
					}
				}
			}
			if (o.StartsWith(SnmpOids.SAMSUNG_COUNTER_BRANCH, StringComparison.Ordinal))
			{ // root=.1.3.6.1.4.1.236.11.5.11.53.11.*
				o = o.Substring(SnmpOids.SAMSUNG_COUNTER_BRANCH.Length);
				if (o.Length == 0) return null;

				switch (o[0])
				{
					case '2':
					{ // 2.1.*
						if (o.StartsWith("2.1.2.", StringComparison.Ordinal)) return ((VendorMib.SamsungJobType) value).ToString();
						if (o.StartsWith("2.1.3.", StringComparison.Ordinal)) return ((VendorMib.SamsungMediaSize) value).ToString();
						if (o.StartsWith("2.1.4.", StringComparison.Ordinal)) return ((VendorMib.SamsungUnit) value).ToString();
						if (o.StartsWith("2.1.5.", StringComparison.Ordinal)) return ((VendorMib.SamsungDuplexMode) value).ToString();
						if (o.StartsWith("2.1.6.", StringComparison.Ordinal)) return ((VendorMib.SamsungColorMode) value).ToString();
						break;
					}
				}
			}
			if (o.StartsWith(SnmpOids.XEROX_HRMIB_BRANCH, StringComparison.Ordinal))
			{ // root=.1.3.6.1.4.1.253.8.53
				o = o.Substring(SnmpOids.XEROX_HRMIB_BRANCH.Length);
				if (o.Length == 0) return null;
				// 13.2.1.1.*
				if (o.StartsWith("13.2.1.1.", StringComparison.Ordinal)) return ((VendorMib.XcmHrDevDetailType) value).ToString();
				// 13.2.1.4.*
				if (o.StartsWith("13.2.1.4.", StringComparison.Ordinal)) return ((VendorMib.XcmHrDevDetailUnitClass) value).ToString();
			}
			else if (o.StartsWith(SnmpOids.SHARP_HOSTMIB_BRANCH, StringComparison.Ordinal))
			{ // root=.1.3.6.1.4.1.2385.2385.1.
				// The host MIB branch only gates the narrower counter branch; other columns under
				// it yield null.
				if (o.StartsWith(SnmpOids.SHARP_HOSTCOUNTER_BRANCH, StringComparison.Ordinal))
				{
					o = o.Substring(SnmpOids.SHARP_HOSTCOUNTER_BRANCH.Length);
					if (o.Length == 0) return null;
					// 2.1.1.*
					if (o.StartsWith("2.1.1.", StringComparison.Ordinal)) return ((VendorMib.SharpHostCounterClass) value).ToString();
					// 2.1.2.*
					if (o.StartsWith("2.1.2.", StringComparison.Ordinal)) return ((VendorMib.SharpHostCounterType) value).ToString();
				}
			}

			// Any OID that no branch recognises comes back as null, which tells the caller to keep
			// the raw integer.
			return null;
		}

		public static string GetEnterpriseName(Oid systemOid)
		{
			if (systemOid.IsEmpty) return null;
			// Only OIDs that IsChildOf places below 1.3.6.1.4.1 are looked up.
			if (!systemOid.IsChildOf(new Oid(ENTERPRISES_BRANCH))) return null;

			// Skips "1.3.6.1.4.1." and keeps the first remaining node. "1.3.6.1.4.1.641.6.2" gives
			// "641.6.2", then "641", then "lexmark".
			var str = systemOid.Value.Substring(ENTERPRISES_BRANCH.Length + 1);
			int p = str.IndexOf('.');
			// p == 0 means the node after the enterprises arc is empty, as in "1.3.6.1.4.1..5", so
			// no number can be read.
			if (p == 0) return null;
			if (p > 0) str = str.Substring(0, p);
			int numero = StringConverters.ToInt32(str, 0);
			// A node that converts to 0 is treated as having no enterprise.
			if (numero == 0) return null;
			// Several enterprise numbers map to the same label, so the result names a vendor
			// family rather than a unique registration; unlisted numbers give null.
			switch (numero)
			{
				case 2: return "ibm";
				case 9: return "cisco";
				case 11: return "hp";
				case 23: return "novell";
				case 32: return "sco"; // '.1.3.6.1.4.1.32'
				case 43: return "3com";
				case 63: return "apple";
				case 128: return "tektronics";
				case 171: return "dlink";
				case 236: return "samsung";
				case 253: return "xerox";
				case 279: return "olivetti";
				case 297: return "xerox";
				case 311: return "microsoft";
				case 318: return "apc";                         // American Power Conversion
				case 332: return "digi";                        // Digi International
				case 345: return "epson";
				case 367: return "ricoh";
				case 400: return "km";
				case 480: return "km";
				case 641: return "lexmark";
				case 674: return "dell";
				case 859: return "olivetti";
				case 1065: return "canon";
				case 1129: return "toshiba";
				case 1248: return "epson";                      // Seiko Epson Corporation
				case 1347: return "kyocera";
				case 1552: return "oce";
				case 1536: return "jci";
				case 1602: return "canon";
				case 2136: return "efi";                        // Electronics for Imaging
				case 2364: return "km";
				case 2385: return "sharp";
				case 2435: return "brother";
				case 2590: return "km";
				case 2699: return "pwg";                        // Printer Working Group
				case 3369: return "tally";
				case 3854: return "akcp";                       // AKCP sensors
				case 8072: return "unix";                       // Net-SNMP
				case 9514: return "km";
				case 9565: return "xerox";                      // Xerox Usa
				case 10504: return "printronix";                // printronix
				case 10642: return "zebra";                     // zebra Technologies
				case 11318: return "xerox";                     // Xerox Usa
				case 12911: return "oce";
				case 18301: return "datacard";
				case 18334: return "km";
				case 18445: return "datacard";
				case 24807: return "riso";
				case 25557: return "xerox";                     // Xerox Usa
				case 26270: return "olivetti";
				case 28683: return "xerox";                     // Xerox Usa
				case 29714: return "kyocera";
				case 40093: return "seine";
				default: return null;
			}
		}

	}
}
