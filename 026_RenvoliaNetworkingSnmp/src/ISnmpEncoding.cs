namespace Renvolia.Networking.Snmp
{
	using System;

	/// <summary>Character set of the strings of a device, that decodes its octet strings</summary>
	public interface ISnmpEncoding
	{
		string Name { get; }

		string WebName { get; }

		int CodePage { get; }

		/// <summary>Decodes the bytes, and returns false if they are not valid in this character set</summary>
		bool TryDecode(Slice buffer, out string value);
	}

}
