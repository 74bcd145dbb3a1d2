using System;

namespace Renvolia.Authentication
{
	/// <summary>State of a <see cref="Token"/>: kind of account, and where its data came from</summary>
	[Flags]
	public enum TokenFlags
	{
		None = 0,
		/// <summary>The token stands for a group</summary>
		Group = 1 << 0,
		/// <summary>The account was found through an alias</summary>
		Aliased = 1 << 1,
		/// <summary>The account is disabled</summary>
		AccountDisabled = 1 << 2,
		/// <summary>The account has expired</summary>
		AccountExpired = 1 << 3,
		/// <summary>The user is not authenticated</summary>
		Anonymous = 1 << 4,
		/// <summary>The user is an administrator</summary>
		IsAdmin = 1 << 5,
		/// <summary>The token was issued by a trusted source</summary>
		Trusted = 1 << 6,
		/// <summary>The data was read from the directory</summary>
		FromSource = 1 << 7,
		/// <summary>The data was read from the cache</summary>
		FromCache = 1 << 8,
		/// <summary>The data comes from a cache entry that has expired</summary>
		FromExpiredData = 1 << 9,
		/// <summary>An error occurred while the token was resolved</summary>
		ErrorOccured = 1 << 10,
	}
}
