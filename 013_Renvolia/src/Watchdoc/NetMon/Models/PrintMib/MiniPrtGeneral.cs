namespace Renvolia.Watchdoc.NetMon.Models.PrintMib
{
	using Renvolia.Networking.Snmp;

	/// <summary>Defines a subset of the Printer-MIB printerGeneralTable for use in character encoding determination.</summary>
	public sealed class MiniPrtGeneral
	{
		/// <summary>Table index #2, which states the currently selected language and country.</summary>
		[OidIndex(2, Primary = true)]
		public int? CurrentLocalization { get; set; }

		/// <summary>Table index #10, hinting on the encoding that the device uses when displaying strings</summary>
		[OidIndex(10)]
		public int? ConsoleLocalization { get; set; }

		/// <summary>
		/// Returns a boxed int? for the two known columns. The result is null when the value cannot
		/// be read as Int32 or the property name is not one of them.
		/// </summary>
		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property)
		{
			switch(property)
			{
				case nameof(CurrentLocalization): return pdu.TryGetValueAsInt32(out int? localization) ? localization : null;
				case nameof(ConsoleLocalization): return pdu.TryGetValueAsInt32(out int? locale) ? locale : null;
			}

			return null;
		}
	}
}
