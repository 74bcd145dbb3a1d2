namespace Renvolia.Networking.Snmp
{
	using System;
	using Renvolia.Text;

	/// <summary>Holds the list of known non-standard encodings used by various types of devices</summary>
	public sealed class EncodingTable
	{
		/// <summary>Standard UTF-8 encoding</summary>
		public ISnmpEncoding Utf8 => SnmpEncoding.Utf8;

		/// <summary>Default encoding used by 'System' devices</summary>
		public ISnmpEncoding System { get; set; } = SnmpEncoding.Utf8;

		/// <summary>Default encoding used by 'Host' devices</summary>
		public ISnmpEncoding Host { get; set; } = SnmpEncoding.Utf8;

		/// <summary>Default encoding used by default devices</summary>
		public ISnmpEncoding Default { get; set; } = SnmpEncoding.Utf8;

		/// <summary>Default encoding used by 'Console' devices</summary>
		public ISnmpEncoding Console { get; set; } = SnmpEncoding.Utf8;

		/// <summary>Default encoding used by 'Printer' devices</summary>
		public ISnmpEncoding PrinterWorkingGroup { get; set; } = SnmpEncoding.Utf8;

	}
}
