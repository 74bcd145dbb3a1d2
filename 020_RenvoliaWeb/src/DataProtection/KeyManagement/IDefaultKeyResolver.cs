namespace Renvolia.Web.DataProtection.KeyManagement
{
	using System;
	using System.Collections.Generic;

	/// <summary>Chooses the key that protects new payloads</summary>
	public interface IDefaultKeyResolver
	{
		/// <summary>Returns the default key, or null</summary>
		/// <param name="fallbackKey">Key to use if there is no default key and none can be created</param>
		/// <param name="shouldGenerateNewKey">True if a new key must be created</param>
		IKey ResolveDefaultKey(DateTimeOffset now, IEnumerable<IKey> allKeys, out IKey fallbackKey, out bool shouldGenerateNewKey);
	}

}
