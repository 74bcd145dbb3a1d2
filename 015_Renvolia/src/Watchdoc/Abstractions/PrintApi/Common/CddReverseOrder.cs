/*
 * Carries one JSON-mapped flag giving the default reverse-order setting.
 */
namespace Renvolia.Watchdoc.Abstractions.PrintApi.Common
{
	using Renvolia.Serialization.Json;

	public sealed class CddReverseOrder
	{
		[JsonProperty("default")]
		public bool Default { get; set; }
	}

}
