/*
 * Holds an authorization reply: a token, its expiry as a NodaTime Instant and a remaining
 * lifetime, plus a map from service name to a string array.
 */
using Renvolia.Serialization.Json;
using NodaTime;
using System;
using System.Collections.Generic;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{
	public sealed class AuthorizeResponse
	{
		[JsonProperty("token")]
		public string? Token { get; set; }

		[JsonProperty("expiresAt")]
		public Instant? ExpiresAt { get; set; }

		[JsonProperty("remainingLifetime")]
		public TimeSpan? RemaningLifetime { get; set; }

		[JsonProperty("services")]
		public Dictionary<string, string[]>? Services { get; set; }
	}
}
