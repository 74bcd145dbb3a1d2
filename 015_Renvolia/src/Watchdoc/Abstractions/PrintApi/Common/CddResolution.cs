/*
 * Describes one resolution as two optional integers: cross-feed and feed direction.
 */
namespace Renvolia.Watchdoc.Abstractions.PrintApi.Common
{
	using Renvolia.Serialization.Json;

	public sealed class CddResolution
	{
		[JsonProperty("cross_feed_dir")]
		public int? CrossFeedDirection { get; set; }

		[JsonProperty("feed_dir")]
		public int? FeedDirection { get; set; }
	}

}
