/*
 * Describes one page transformation as three JSON-mapped strings. The type is marked obsolete, so
 * every use is flagged when building.
 */
namespace Renvolia.Watchdoc.Abstractions.PrintApi.Common
{
	using Renvolia.Serialization.Json;
	using System;

	[Obsolete("Please use the other fields of PwgRasterConfig.")]
	public sealed class CddTransformation
	{
		[JsonProperty("operation")]
		public string Operation { get; set; }
		[JsonProperty("operand")]
		public string Operand { get; set; }
		[JsonProperty("duplex_type")]
		public string DuplexType { get; set; }
	}

}
