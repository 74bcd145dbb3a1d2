/*
 * Wraps a single license permission as a bool. JSON feature values are turned into Allowed or
 * Denied. Implicit conversions let a flag be used anywhere a bool is expected. ToFlags maps each
 * key of a JSON object through ToFlag.
 */
namespace Renvolia.Licensing
{
	using System;
	using System.Collections.Generic;
	using System.Collections.Immutable;
	using System.Diagnostics;
	using Renvolia.Serialization.Json;

	/// <summary>Represent a license flag valued stored in a license</summary>
	[DebuggerDisplay("{ToString(),nq}")]
	public struct LicenseFlag : IEquatable<LicenseFlag>, IEquatable<bool>
	{
		/// <summary>Shared granted value</summary>
		public static readonly LicenseFlag Allowed = new LicenseFlag(true);

		/// <summary>Shared empty value</summary>
		public static readonly LicenseFlag Denied = new LicenseFlag(false);

		/// <summary>Wrapped value</summary>
		public readonly bool Value;

		public LicenseFlag(bool value)
		{
			this.Value = value;
		}

		public bool Equals(LicenseFlag other)
		{
			return other.Value == this.Value;
		}

		/// <summary>
		/// Because of this overload, and the bool branch in Equals(object), Allowed.Equals(true)
		/// holds.
		/// </summary>
		public bool Equals(bool other)
		{
			return other == this.Value;
		}

		public override bool Equals(object obj)
		{
			if (obj is LicenseFlag) return Equals((LicenseFlag)obj);
			if (obj is bool) return Equals((bool)obj);
			return false;
		}

		public static implicit operator LicenseFlag(bool value)
		{
			return new LicenseFlag(value);
		}

		public static implicit operator bool(LicenseFlag value)
		{
			return value.Value;
		}

		public static bool operator ==(LicenseFlag left, LicenseFlag right)
		{
			return left.Equals(right);
		}

		public static bool operator !=(LicenseFlag left, LicenseFlag right)
		{
			return !left.Equals(right);
		}

		public override int GetHashCode()
		{
			// Equal flags give equal hashes: true hashes to -1 and false to 0.
			return this.Value ? -1 : 0;
		}

		public override string ToString()
		{
			return this.Value ? "ON" : "OFF";
		}

		public static LicenseFlag ToFlag(JsonValue value)
		{
			// Both a null reference and a JSON null are read as Denied.
			if (value == null || value.IsNull) return Denied;

			switch (value.Type)
			{
				case JsonType.Boolean:
				{
					return new LicenseFlag(((JsonBoolean)value).Value);
				}
				case JsonType.String:
				{
					var input = ((JsonString)value).Value;
					// Only "ON" or "YES" grant access, in any case, so "yes" gives Allowed while
					// "true" or "1" gives Denied.
					if (string.Equals(input, "ON", StringComparison.OrdinalIgnoreCase)
						|| string.Equals(input, "YES", StringComparison.OrdinalIgnoreCase))
					{
						return Allowed;
					}
					return Denied;
				}
				case JsonType.Number:
				{
					// Any nonzero number grants access, so -1 gives Allowed and only 0 gives
					// Denied.
					int input = ((JsonNumber)value).ToInt32();
					return input != 0 ? Allowed : Denied;
				}
				default:
				{
					// Arrays, objects and every other JSON type deny access.
					return Denied;
				}
			}
		}

		public static Dictionary<string, LicenseFlag> ToFlags(JsonObject root)
		{
			// Keys are case-sensitive, so "PnP" and "pnp" are separate entries. A null or empty
			// root gives an empty dictionary, not null.
			var results = new Dictionary<string, LicenseFlag>(StringComparer.Ordinal);
			if (root != null && root.Count > 0)
			{
				foreach (var kv in root)
				{
					results[kv.Key] = ToFlag(kv.Value);
				}
			}
			return results;
		}
	}

}
