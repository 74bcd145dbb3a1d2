/*
 * Answers two questions about WES instance types: whether a type needs a NetPod box id, and, in an
 * obsolete helper, which single type a brand name maps to.
 */
using System;
using Renvolia.Watchdoc.HAL;

namespace Renvolia.Watchdoc.SpoolMonitor.WES
{

	public static class WesHelper
	{

		/// <summary>
		/// Enum.TryParse here is case-sensitive and also accepts numeric text, so "999" parses and
		/// reaches the default branch; text that does not parse throws InvalidOperationException.
		/// </summary>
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
			// The listed types return false; every other value, including undefined numbers,
			// returns true.
			switch (wesType)
			{
				case InstanceType.WesKMOpenAPI:
				case InstanceType.WesSharpOSA:
				case InstanceType.WesSharpESF:
				case InstanceType.WesXeroxEIP:
				case InstanceType.WesRicohNX:
				case InstanceType.WesRicohSop:
				case InstanceType.WesSamsungXOA:
				case InstanceType.WesLexmarkESF:
				case InstanceType.WesToshibaOP:
				case InstanceType.WesToshibaESF:
				case InstanceType.WesHPOXPD:
				case InstanceType.WesOkiOP:
				case InstanceType.WesOkisXP2:
				case InstanceType.WesEpsonHello:
					return false;
				default:
					return true;
			}
		}

		/// <summary>
		/// Brand keys must match exactly in lowercase; an unknown or differently cased brand
		/// returns null, and each brand yields one type name.
		/// </summary>
		[Obsolete("n WES Types possible pour 1 brand, et ne retourne que 1 WES")]
		public static string GetMatchingWesTypeForBrand(string brand)
		{
			switch (brand)
			{
				case "hp": return InstanceType.WesHPOXPD.ToString();
				case "samsung": return InstanceType.WesSamsungXOA.ToString();
				case "xerox": return InstanceType.WesXeroxEIP.ToString();
				case "ricoh": return InstanceType.WesRicohSop.ToString();
				case "lexmark": return InstanceType.WesLexmarkESF.ToString();
				case "toshiba": return InstanceType.WesToshibaOP.ToString();
				case "kyocera": return InstanceType.WesKyoceraHyPAS.ToString();
				case "canon": return InstanceType.WesCanonMEAP.ToString();
				case "km": return InstanceType.WesKMOpenAPI.ToString();
				case "sharp": return InstanceType.WesSharpOSA.ToString();
				case "oki": return InstanceType.WesOkiOP.ToString();
				case "epson": return InstanceType.WesEpsonHello.ToString();
				case "brother": return InstanceType.WesBrother.ToString();
				default: return null;
			}
		}

	}

}
