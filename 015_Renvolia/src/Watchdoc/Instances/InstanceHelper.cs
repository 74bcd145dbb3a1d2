/*
 * Converts an InstanceType to its XML text: Unknown becomes lowercase "unknown", and any other
 * value keeps its enum name as written.
 */
using Renvolia.Watchdoc.HAL;

namespace Renvolia.Watchdoc.Instances
{

	#region InstanceHelper

	public static class InstanceHelper
	{
		public static string GetXmlTypeRepresentationFromEnum(InstanceType enumValue)
		{
			return enumValue == InstanceType.Unknown ? InstanceType.Unknown.ToString().ToLowerInvariant() : enumValue.ToString();
		}
	}

	#endregion

}
