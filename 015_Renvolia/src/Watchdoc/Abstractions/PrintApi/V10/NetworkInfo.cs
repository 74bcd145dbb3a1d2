/*
 * Describes a client's network state; every member is nullable, Downlink is text, and Rtt is an
 * integer.
 */
using Renvolia.Serialization.Json;
using System;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{
	public sealed class NetworkInfo
	{

		[JsonProperty("online")]
		public bool? Online { get; set; }

		[JsonProperty("type")]
		public string? Type { get; set; }

		[JsonProperty("downlink")]
		public string? Downlink { get; set; }

		[JsonProperty("rtt")]
		public int? Rtt { get; set; }
	}
}
