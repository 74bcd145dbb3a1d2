namespace Renvolia.Web.DataProtection.KeyManagement
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	/// <summary>The default key is the most recently activated key that is neither expired nor revoked; without one, a new key is asked for</summary>
	public sealed class DefaultKeyResolver : IDefaultKeyResolver
	{
		public IKey ResolveDefaultKey(DateTimeOffset now, IEnumerable<IKey> allKeys, out IKey fallbackKey, out bool shouldGenerateNewKey)
		{
			var keys = allKeys.Where(k => !k.IsRevoked).ToList();
			var key = keys
				.Where(k => k.ActivationDate <= now && !k.IsExpired(now))
				.OrderByDescending(k => k.ActivationDate)
				.FirstOrDefault();
			// the newest key not revoked, used only if no key can be created
			fallbackKey = keys.OrderByDescending(k => k.CreationDate).FirstOrDefault();
			shouldGenerateNewKey = key == null;
			return key;
		}
	}

}
