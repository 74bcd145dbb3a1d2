namespace Renvolia.Collections.Caching
{
	using System;

	/// <summary>How the items of a DynamicCache expire</summary>
	[Flags]
	public enum DynamicCacheOptions
	{
		/// <summary>An item expires once its lifetime has passed since it was set</summary>
		None = 0,
		/// <summary>Each read of an item starts its lifetime again</summary>
		SlidingExpiration = 1,
		/// <summary>Only the first read of an item starts its lifetime again</summary>
		ExpireSlidingFirstAccess = 2,
		/// <summary>Each read of an item starts its lifetime again, the lifetime given to Set included</summary>
		ExtendLifetimeWithSlidingExpiration = 4,
		/// <summary>Expired items are removed as new ones are set, without waiting for Scrape</summary>
		AutoScrape = 8,
		/// <summary>Expired items stay readable by Peek until they are scraped or removed</summary>
		DataRetention = 16,
	}

}
