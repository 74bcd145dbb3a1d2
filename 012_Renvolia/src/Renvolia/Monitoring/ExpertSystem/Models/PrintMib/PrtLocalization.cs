// ReSharper disable once CheckNamespace
namespace Renvolia.Monitoring.ExpertSystem.Models.PrintMib
{
	using System;
	using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
	using Renvolia.Monitoring.ExpertSystem.Rules;
	using Renvolia.Networking.Snmp;

	/// <summary>
	/// The debugger shows the ToString form without quotes.
	/// </summary>
	[System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
	public sealed class PrtLocalization
	{

		[OidIndex(1, ignore: false)]
		public int Index { get; set; }

		[OidIndex(2, ignore: false)]
		public string Language { get; set; }

		[OidIndex(3, ignore: false)]
		public string Country { get; set; }

		[OidIndex(4, ignore: false)]
		public int? Charset { get; set; }


		/// <summary>
		/// Needs a non-null encoding table with a Default even for the integer-only Index and
		/// Charset paths. Unknown names return null.
		/// </summary>
		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(encodings, "encodings");
			var encoding = encodings.Default;
			Renvolia.Diagnostics.Contracts.Contract.NotNull(encoding, "encoding");

			switch (property)
			{
				case nameof(Index):
				{
					// Prefers the integer value. Otherwise it takes the OID's last component,
					// skipping a trailing zero, so an OID ending .3.0 gives 3 and one ending .3
					// also gives 3.
					var index = pdu.GetValueAsInt32();
					if (index.HasValue) return index.Value;
					if (pdu.Oid.Last == 0) return pdu.Oid.NextToLast;
					return pdu.Oid.Last;
				}
				case nameof(Language):
				{
					var language = BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
					// Empty or null text maps to null. A value whose length is not two pauses an
					// attached debugger but is still returned.
					if (String.IsNullOrEmpty(language)) return null;

					if (language.Length != 2 && System.Diagnostics.Debugger.IsAttached) System.Diagnostics.Debugger.Break();
					return language;
				}
				case nameof(Country):
				{
					var country = BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);

					if (String.IsNullOrEmpty(country)) return null;
					if (country.Length != 2 && System.Diagnostics.Debugger.IsAttached) System.Diagnostics.Debugger.Break();
					return country;
				}
				case nameof(Charset):
				{
					// Charset may arrive as text or as an integer. Text names are lowercased and
					// matched against a fixed table of codes, and a name not in the table returns
					// null.
					if (pdu.Type == SnmpType.str)
					{
						var charset = BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);

						if (!String.IsNullOrEmpty(charset))
						{

							switch (charset.ToLowerInvariant())
							{
								case "big5": return 2026;
								case "gb2312": return 2025;
								case "ks_c_5601-1987": return 36;
								case "shift_jis": return 17;

								case "windows-874": return 2109;
								case "windows-1250": return 2250;
								case "windows-1251": return 2251;
								case "windows-1252": return 2252;
								case "windows-1253": return 2253;
								case "windows-1254": return 2254;
							}
						}
					}
					else
					{
                        // Non-string bindings return their integer when it converts, and null
                        // otherwise.
                        if (pdu.TryGetValueAsInt32(out var i)) return i;
					}

					return null;
				}
				default:
				{
					return null;
				}
			}
		}


		/// <summary>
		/// Formats as Index.Language-Country.Charset, for example 1.en-US.2252. Null parts print as
		/// empty.
		/// </summary>
		public override string ToString()
		{
			return string.Format("{0}.{1}-{2}.{3}", Index, Language, Country, Charset);
		}

	}

}
