using System;
using Renvolia.Watchdoc.HAL;

namespace Renvolia.Watchdoc.SpoolMonitor.WES
{

	public static class WesHelper
	{

		public static bool WesRequiresNetpodBoxId(string wesType)
		{
			if (Enum.TryParse<InstanceType>(wesType, out var instanceType))
			{
				return WesRequiresNetpodBoxId(instanceType);
			}
			throw new InvalidOperationException("The wes type '" + wesType + "' is not a proper value of enumeration 'InstanceType'");
		}

		public static bool WesRequiresNetpodBoxId(InstanceType wesType)
		{
			switch (wesType)
			{
				case InstanceType.KonicaMinolta:
				case InstanceType.Sharp:
				case InstanceType.Xerox:
				case InstanceType.Ricoh:
				case InstanceType.Samsung:
				case InstanceType.Lexmark:
				case InstanceType.HpChai:
				case InstanceType.Toshiba:
				case InstanceType.Hp:
				case InstanceType.Oki:
				case InstanceType.Epson:
					return false;
				default:
					return true;
			}
		}

		[Obsolete("n WES Types possible pour 1 brand, et ne retourne que 1 WES")]
		public static string GetMatchingWesTypeForBrand(string brand)
		{
			switch (brand)
			{
				case "hp": return InstanceType.Hp.ToString();
				case "samsung": return InstanceType.Samsung.ToString();
				case "xerox": return InstanceType.Xerox.ToString();
				case "ricoh": return InstanceType.Ricoh.ToString();
				case "lexmark": return InstanceType.Lexmark.ToString();
				case "toshiba": return InstanceType.Toshiba.ToString();
				case "kyocera": return InstanceType.Kyocera.ToString();
				case "canon": return InstanceType.Canon.ToString();
				case "km": return InstanceType.KonicaMinolta.ToString();
				case "sharp": return InstanceType.Sharp.ToString();
				case "oki": return InstanceType.Oki.ToString();
				case "epson": return InstanceType.Epson.ToString();
				case "brother": return InstanceType.Brother.ToString();
				default: return null;
			}
		}

	}

}
