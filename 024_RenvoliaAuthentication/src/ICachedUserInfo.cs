using System;

namespace Renvolia.Authentication
{
	/// <summary>Entry of the cache of a directory</summary>
	public interface ICachedUserInfo
	{
		string CacheKey { get; }

		DateTime CacheDate { get; }
	}
}
