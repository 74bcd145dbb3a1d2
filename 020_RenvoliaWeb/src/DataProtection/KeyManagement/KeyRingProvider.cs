/*
 * Caches the key ring built from the key manager's keys and rebuilds it once its refresh period
 * passes. Readers take the cached generation without locking. Only when it is missing or stale do
 * they enter the lock, check again and build a new one, so concurrent callers build one generation
 * per expiry.
 */
using System;
using System.Threading;
using Renvolia.Diagnostics.Contracts;
using NodaTime;
namespace Renvolia.Web.DataProtection.KeyManagement
{
	public class KeyRingProvider : IKeyRingProvider
	{
		private KeyRingGeneration Current;
		private object Lock = new object();
		private IKeyManager KeyManager
		{
			get;
		}
		private IDefaultKeyResolver DefaultKeyResolver
		{
			get;
		}
		private KeyManagementOptions Options
		{
			get;
		}
		private IClock Clock
		{
			get;
		}
		public KeyRingProvider(IKeyManager keyManager, KeyManagementOptions keyManagementOptions, IDefaultKeyResolver defaultKeyResolver, IClock clock = null)
		{
			Contract.NotNull(keyManager, "keyManager");
			Contract.NotNull(defaultKeyResolver, "defaultKeyResolver");
			KeyManager = keyManager;
			DefaultKeyResolver = defaultKeyResolver;
			Options = new KeyManagementOptions(keyManagementOptions);
			// Without a supplied clock, the system clock decides when generations expire.
			Clock = clock ?? SystemClock.Instance;
		}
		public IKeyRing GetCurrentKeyRing()
		{
			return GetCurrentKeyRing(Clock.GetCurrentInstant());
		}
		internal IKeyRing GetCurrentKeyRing(Instant now)
		{
			KeyRingGeneration keyRingGeneration = Volatile.Read(ref Current);
			if (KeyRingGeneration.IsValid(keyRingGeneration, now))
			{
				return keyRingGeneration.KeyRing;
			}
			return GetCurrentKeyRingRare(now);
		}
		private IKeyRing GetCurrentKeyRingRare(Instant now)
		{
			lock (Lock)
			{
				// Read again under the lock, because another thread may have published a fresh
				// generation while this one waited.
				KeyRingGeneration keyRingGeneration = Volatile.Read(ref Current);
				if (!KeyRingGeneration.IsValid(keyRingGeneration, now))
				{
					keyRingGeneration = CreateNewGeneration(now);
					Volatile.Write(ref Current, keyRingGeneration);
				}
				return keyRingGeneration.KeyRing;
			}
		}
		private KeyRingGeneration CreateNewGeneration(Instant now)
		{
			System.Collections.Generic.IReadOnlyCollection<IKey> allKeys = KeyManager.GetAllKeys();
			DateTimeOffset nowDateTimeOffset = now.ToDateTimeOffset();
			IKey fallbackKey;
			bool shouldCreateNewKey;
			IKey iKey = DefaultKeyResolver.ResolveDefaultKey(nowDateTimeOffset, allKeys, out fallbackKey, out shouldCreateNewKey);
			// When the resolver asks for a new key, it starts now and lasts NewKeyLifetime.
			// Otherwise, with no default, the fallback key is used, and with neither the build
			// fails.
			if (shouldCreateNewKey)
			{
				iKey = KeyManager.CreateNewKey(nowDateTimeOffset, nowDateTimeOffset + Options.NewKeyLifetime);
			}
			else if (iKey == null)
			{
				iKey = fallbackKey;
			}
			if (iKey == null)
			{
				throw new InvalidOperationException("Could not find a valid default key");
			}
			// With a 24-hour refresh period, a ring built at 10:00 serves until just before 10:00
			// the next day. IsValid uses a strict comparison, so at that instant the ring is
			// rebuilt.
			return new KeyRingGeneration(now.PlusTicks(Options.KeyRingRefreshPeriod.Ticks), iKey, allKeys);
		}
		private sealed class KeyRingGeneration
		{
			public IKeyRing KeyRing
			{
				get;
			}
			private Instant ExpirationTime
			{
				get;
			}
			public KeyRingGeneration(Instant expirationTime, IKey defaultKey, System.Collections.Generic.IReadOnlyCollection<IKey> allKeys)
			{
				ExpirationTime = expirationTime;
				KeyRing = new KeyRing(defaultKey, allKeys);
			}
			public static bool IsValid(KeyRingGeneration generation, Instant now)
			{
				return generation != null && generation.ExpirationTime > now;
			}
		}
	}
}
