/*
 * Holds one cached value with its key and store date, and turns it into a three-field JSON object
 * and back. Serialize writes k, d and v, and Deserialize reads the same names, so the two must
 * change together.
 */
using System;
using System.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;

namespace Renvolia.Authentication
{
	[DebuggerDisplay("Key={m_key}, Value={m_value.ToString()}")]
	internal sealed class UserCacheInfo<T> : ICachedUserInfo
	{
		private readonly string m_key;
		private readonly DateTime m_date;
		private readonly T m_value;


		public UserCacheInfo(string key, DateTime date, T value)
		{
			m_key = key;
			m_date = date;
			m_value = value;
		}

		public string CacheKey { get { return m_key; } }

		public DateTime CacheDate { get { return m_date; } }

		public T Value { get { return m_value; } }

		public static JsonValue Serialize(ICachedUserInfo info, CrystalJsonSettings settings)
		{
			// Unchecked cast: an ICachedUserInfo built for another T throws InvalidCastException.
			var ci = (UserCacheInfo<T>) info;
			var obj = new JsonObject(3);
			obj.Add("k", ci.m_key);
			obj.Add("d", ci.m_date);
			obj.Add("v", JsonValue.FromValue<T>(ci.m_value, settings, null));
			return obj;
		}

		public static ICachedUserInfo Deserialize(JsonValue value)
		{
			var obj = (JsonObject) value;
			// A non-object JSON value fails this cast.
			return new UserCacheInfo<T>(obj.Get<string>("k"), obj.Get<DateTime>("d"), obj.GetValue("v").As<T>());
		}

	}

}
