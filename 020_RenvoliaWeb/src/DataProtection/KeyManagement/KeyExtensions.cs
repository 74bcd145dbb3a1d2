/*
 * A key counts as expired from its expiration instant onward, that instant included.
 */
using System;
namespace Renvolia.Web.DataProtection.KeyManagement
{
	internal static class KeyExtensions
	{
		public static bool IsExpired(this IKey self, DateTimeOffset now)
		{
			return self.ExpirationDate <= now;
		}
	}
}
