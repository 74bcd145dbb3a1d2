/*
 * Models one localization table row (index, language, country and charset) and converts a single
 * SNMP varbind into the value of the named property. Every string is decoded with the table's
 * default encoding. A charset sent as text is mapped to a fixed charset number from a short name
 * list, and a numeric charset is passed through unchanged.
 */
using System;
using System.Diagnostics;
using Renvolia.Networking.Snmp;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Watchdoc.NetMon.Helpers;

namespace Renvolia.Watchdoc.NetMon.Models.PrintMib
{
	[DebuggerDisplay("{ToString(),nq}")]
	public sealed class PrtLocalization
	{
		/// <summary>Table index #1</summary>
		[OidIndex(1)]
		public int Index { get; set; }

		/// <summary>Table column index #2, language string representing the current or console locale.</summary>
		[OidIndex(2)]
		public string Language { get; set; }

		/// <summary>Table column index #3, country string representing the current or console locale.</summary>
		[OidIndex(3)]
		public string Country { get; set; }

		/// <summary>Table column index #4, represents the device's known encoding for a given string.</summary>
		[OidIndex(4)]
		public int? Charset { get; set; }

		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			// Both the table and its Default encoding are checked before the switch, so even an
			// Index read needs them.
			Contract.NotNull(encodings, nameof(encodings));

			var encoding = encodings.Default;

			Contract.NotNull(encoding, nameof(encoding));

			switch (property)
			{
				case nameof(Index):
				{
					// Uses the integer value when there is one, else the OID's last subidentifier,
					// or the one before it when the last is 0; for example, an OID ending .5.0
					// with no integer gives 5.
					return pdu.GetValueAsInt32() ?? (pdu.Oid.Last == 0 ? pdu.Oid.NextToLast : pdu.Oid.Last);
				}

				case nameof(Language):
				{
					var lang = pdu.GetStringValue(encoding, SnmpHelpers.TrimChars);

					if (String.IsNullOrEmpty(lang))
						return null;

					// Values that are not two characters long are still returned; the only effect
					// is a break when a debugger is attached.
					if (lang.Length != 2)
						if (Debugger.IsAttached) Debugger.Break();
					return lang;
				}
				case nameof(Country):
				{
					var country = pdu.GetStringValue(encoding, SnmpHelpers.TrimChars);

					if (String.IsNullOrEmpty(country))
						return null;

					if (country.Length != 2)
						if (Debugger.IsAttached) Debugger.Break();
					return country;
				}
				// This guarded case comes before the plain Charset case, so string-typed values
				// are tried as names first; an unknown name breaks out and returns null rather
				// than reaching the numeric case.
				case nameof(Charset) when pdu.Type == SnmpType.str:
				{
					var cs = pdu.GetStringValue(encoding, SnmpHelpers.TrimChars);

					if (string.IsNullOrEmpty(cs))
						return null;

					// Names are compared lower-cased, so "Windows-1252" gives 2252, which
					// LocaleInfo's table maps to code page 1252.
					switch(cs.ToLowerInvariant())
					{
						case "big5":        return 2026; // SnmpConstants.CharSets.Big5;
						case "gb2312":      return 2025; // SnmpConstants.CharSets.EucCN;
						case "ks_c_5601-1987": return 36; // SnmpConstants.CharSets.EUC_KR;
						case "shift_jis":	return 17; // SnmpConstants.CharSets.SJIS;
						case "windows-874": return 2109; // SnmpConstants.CharSets.TIS620;
						case "windows-1250": return 2250; // SnmpConstants.CharSets.Win1250
						case "windows-1251": return 2251; // SnmpConstants.CharSets.Win1251
						case "windows-1252": return 2252; // SnmpConstants.CharSets.Win1252
						case "windows-1253": return 2253; // SnmpConstants.CharSets.Win1253;
						case "windows-1254": return 2254; // SnmpConstants.CharSets.Win1254;
					}
					break;
				}
				case nameof(Charset):
				{
					// Non-string values are read as integers; if that fails, the method returns
					// null.
					if (pdu.TryGetValueAsInt32(out int? charset))
						return charset;

					break;
				}
			}

			return null;
		}

		public override string ToString()
		{
			// Null properties print as empty text, so a full row looks like 1.en-US.106.
			return $"{this.Index}.{this.Language}-{Country}.{Charset}";
		}
	}
}
