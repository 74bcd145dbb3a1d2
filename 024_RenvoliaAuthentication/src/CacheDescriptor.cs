/*
 * Bundles a per-user-info cache with its settings and JSON converters, and packs or unpacks single
 * cache entries. PackItem writes an entry as an object holding its UTC expiry under "d" and the
 * serialized value under "v"; TryUnpackItem reads that shape back, turning the expiry into a
 * remaining lease against a supplied clock. CacheDump is a plain property holder with no logic of
 * its own.
 */
namespace Renvolia.Authentication
{
	using System;
	using System.IO.Compression;
	using System.Security.Cryptography;
	using Renvolia.Collections.Caching;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;
	using Renvolia.Tools;
	using JetBrains.Annotations;

	internal sealed class CacheDescriptor
	{
		public CacheDescriptor(string id, DynamicCache<ICachedUserInfo> cache, TimeSpan? negativeTimeout, bool canBePersisted, Func<ICachedUserInfo, CrystalJsonSettings, JsonValue> serializer, Func<JsonValue, ICachedUserInfo> deserializer, CrystalJsonSettings jsonSettings)
		{
			this.Id = id;
			this.Cache = cache;
			// When no negative timeout is given, it falls back to the cache's own lifetime.
			this.NegativeTimeout = negativeTimeout ?? cache.Lifetime;
			this.CanBePersisted = canBePersisted;
			this.Serialize = serializer;
			this.Deserialize = deserializer;
			this.JsonSettings = jsonSettings;
		}

		public string Id { get; }

		[NotNull]
		public DynamicCache<ICachedUserInfo> Cache { get; }

		public TimeSpan NegativeTimeout { get; }

		public bool CanBePersisted { get; }

		public Func<ICachedUserInfo, CrystalJsonSettings, JsonValue> Serialize { get; }

		public Func<JsonValue, ICachedUserInfo> Deserialize { get; }

		public CrystalJsonSettings JsonSettings { get; }

		public JsonValue PackItem(DynamicCacheItem<ICachedUserInfo> item)
		{
			var obj = new JsonObject();
			obj.Add("d", new JsonDateTime(item.Expires.ToUniversalTime()));
			obj.Add("v", this.Serialize.Invoke(item.Value, this.JsonSettings));
			return obj;
		}

		public bool TryUnpackItem(JsonValue item, DateTime utcNow, out TimeSpan lease, out ICachedUserInfo value)
		{
			// Anything other than a JSON object is rejected with a zero lease and a null value.
			var obj = item as JsonObject;
			if (obj == null)
			{
				lease = TimeSpan.Zero;
				value = null;
				return false;
			}

			// A missing "d" counts as expiring now, so the lease comes out zero.
			var expires = obj.Get<DateTime?>("d") ?? utcNow;
			// For example, expiry 10:05 against now 10:00 gives a five-minute lease. A past expiry
			// clamps to zero, and DateTime.MaxValue maps to TimeSpan.MaxValue.
			lease = expires < utcNow ? TimeSpan.Zero : (expires == DateTime.MaxValue ? TimeSpan.MaxValue : expires.Subtract(utcNow));
			var key = obj.GetValue("v");
			value = key.IsNullOrMissing() ? null : this.Deserialize.Invoke(key);
			// The result is false when "v" is null or missing, or when the deserializer returns
			// null, even if a lease was computed.
			return value != null;
		}

	}

	internal sealed class CacheDump
	{
		public string Id { get; set; }
		public string Type { get; set; }
		public DateTime Generated { get; set; }
		public int Version { get; set; }
		public bool Compressed { get; set; }
		public bool Encrypted { get; set; }
		public long OriginalSize { get; set; }
		public byte[] Signature { get; set; }
		public uint Checksum { get; set; }
	}
}
