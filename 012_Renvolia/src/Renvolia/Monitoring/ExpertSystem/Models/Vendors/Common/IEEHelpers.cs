/*
 * Parses IEEE 1284 device ID strings, which are semicolon-separated KEY:value pairs, into a
 * dictionary and reads the model from it. The parser upper-cases keys, so these constants match
 * whatever case the device sent.
 */
using System.Collections.Generic;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Common
{
	// spec: https://support.hp.com/pl-fr/document/c02710666

	public static class IEEHelpers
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

		public static Dictionary<string, string> ParseIEEE1284String(string? value)
		{ // MFG:Hitachi;CMD:PJL,PXL,PCLXL,POSTSCRIPT;MDL:HP LaserJet 3030;CLS:PRINTER;DES:Hitachi PostScript Laser Printer;MODE:1;
		  // MFG:Brother Industries Ltd;MDL:MFC-7340;CMD:PJL,BINARY_PJL,L2,IBMGLPPL,FXLPPL;CLS:PRINTER;DES:Brother MFC-7340;
		  // ACTIVE COMMAND SET:PJL,PML,POSTSCRIPT,PCL;COMMENT:Aucc;DESCRIPTION:HP Color Laserjet CP2025dn;MODEL:HP Color LaserJet CP2025dn;CLASS:PRINTER;
		  // MFG:Brother;CMD:PJL,PML,PCLXL,URF,MSL,PCL,BRPJLPCLXL,BRPDF;CLS:PRINTER;DES:Brother PCLXL;MDL:HL-L6200DW series;

			if (string.IsNullOrEmpty(value)) return null;

			var data = new Dictionary<string, string>();
			// The key is the text before the first colon, trimmed and upper-cased. The value is
			// the trimmed rest, colons included. A segment with no colon, such as the empty one
			// after a trailing ';', is skipped, and a repeated key keeps its last value. Example:
			// "mdl: X ;CLS:PRINTER;" gives MDL=X and CLS=PRINTER.
			foreach (var pair in value.Split(';'))
			{
				int p = pair.IndexOf(':');
				if (p >= 0)
				{
					var k = pair.Substring(0, p).Trim().ToUpperInvariant();
					var v = pair.Substring(p + 1).Trim();
					data[k] = v;
				}
			}
			return data;
		}

		public static string? GetModel(Dictionary<string, string>? res)
		{
			if (res != null)
			{
				// MODEL wins over MDL, and an empty value falls through to the next key. A null
				// dictionary, or no usable value, gives null.
				if (res.TryGetValue(IEEE1284_MODEL, out var model) && !string.IsNullOrEmpty(model)) return model;
				if (res.TryGetValue(IEEE1284_MODEL_SHORT, out model) && !string.IsNullOrEmpty(model)) return model;
			}
			return null;
		}

	}

}
