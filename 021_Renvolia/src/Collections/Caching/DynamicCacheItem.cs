namespace Renvolia.Collections.Caching
{
	using System;

	/// <summary>An item of a DynamicCache, with the dates of its life</summary>
	public readonly struct DynamicCacheItem<TValue>
	{
		public DynamicCacheItem(string key, TValue value, DateTime created, DateTime expires)
		{
			this.Key = key;
			this.Value = value;
			this.Created = created;
			this.Expires = expires;
		}

		public string Key { get; }

		public TValue Value { get; }

		/// <summary>When the value was set</summary>
		public DateTime Created { get; }

		/// <summary>When the value expires (DateTime.MaxValue for never)</summary>
		public DateTime Expires { get; }
	}

}
