using System;

namespace Renvolia.Monitoring.ExpertSystem.Rules
{

	/// <summary>
	/// Static methods helpers for OEM Rules
	/// </summary>
	static class RulesHelpers
	{
		/// <summary>
		/// Helper that convert a PDU in a string, and remove spaces and spots at start and end
		/// </summary>
		public static string GetTrimmedString(Renvolia.Networking.Snmp.ISnmpPacket pdu)
		{
			string value = pdu.GetValueAsString();
			if (string.IsNullOrEmpty(value))
			{
				return null;
			}
			// Whitespace is trimmed first and dots second, so "CLX-3305. " becomes "CLX-3305". An
			// empty or null value returns null, not an empty string.
			value = value.Trim().Trim('.');
			return value;
		}

		/// <summary>
		/// Helper than convert a PDU in a string, then remove spaces and spots at start and end, or return an empty string
		/// </summary>
		public static string GetTrimmedStringOrEmpty(Renvolia.Networking.Snmp.ISnmpPacket pdu)
		{
			string value = GetTrimmedString(pdu);
			return value != null ? value : String.Empty;
		}
	}
}
