/*
 * Parses IEEE 1284 device ID strings into key/value dictionaries and looks fields up in them.
 * ParseDeviceId upper-cases keys, so the upper-case constants here work as lookup keys, and
 * GetModelName relies on this.
 */
namespace Renvolia.Monitoring.ExpertSystem.Models.PrinterWorkingGroup.Helpers
{
	using System.Collections.Generic;

	/// <summary>Helper class for IEEE 1284 device identifiers</summary>
	public static class PwgHelpers
	{
		public const string IEEE1284_MANUFACTURER = "MANUFACTURER";
		public const string IEEE1284_MANUFACTURER_SHORT = "MFG";
		public const string IEEE1284_COMMAND_SET = "COMMAND SET";
		public const string IEEE1284_CMD = "CMD";
		public const string IEEE1284_MODEL = "MODEL";
		public const string IEEE1284_MODEL_SHORT = "MDL";
		public const string IEEE1284_CLS = "CLS";
		public const string IEEE1284_DES = "DES";
		public const string IEEE1284_CID = "CID";
		public const string IEEE1284_COMMENT = "COMMENT";
		public const string IEEE1284_ACTIVE_COMMAND_SET = "ACTIVE COMMAND SET";
		public const string IEEE1284_MODE = "MODE";

		#region Get*...

		public static string? GetModelName(Dictionary<string, string>? devicePwgCapability)
		{
			// The long MODEL key wins when both forms are present. A null dictionary, or one with
			// neither key, yields null.
			if (devicePwgCapability != null && devicePwgCapability.TryGetValue(IEEE1284_MODEL, out var r))
			{
				return r;
			}
			if (devicePwgCapability != null && devicePwgCapability.TryGetValue(IEEE1284_MODEL_SHORT, out var rr))
			{
				return rr;
			}
			return null;
		}

		public static Dictionary<string, string>? ParseDeviceId(string? value)
		{
			if (string.IsNullOrEmpty(value))
			{
				// Null or empty input gives null, but any other string yields a dictionary,
				// possibly an empty one.
				return null;
			}

			var result = new Dictionary<string, string>();
			var parts = value.Split(';');
			foreach(var part in parts)
			{
				// Splitting at the first colon lets values contain further colons. Parts without a
				// colon, such as the empty part after a final semicolon, are skipped.
				var tempMfgModelCmd = part.IndexOf(':');
				if(tempMfgModelCmd >= 0)
				{
					//MANUFACTURER:Samsung;
					//COMMAND SET:DESKJET,PCLXL;
					//MODEL:SAMSUNG Xpress M2070 Series;
					var key = part.Substring(0, tempMfgModelCmd).Trim().ToUpperInvariant();
					var val = part.Substring(tempMfgModelCmd+1).Trim();
					// Example: "MFG:Acme; mdl : X1 ;CMD:PCL:2" gives MFG=Acme, MDL=X1 and
					// CMD=PCL:2. A repeated key keeps its last value.
					result[key] = val;
				}
			}

			return result;
		}

		#endregion
	}

}
