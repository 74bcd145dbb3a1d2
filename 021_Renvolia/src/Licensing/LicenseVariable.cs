/*
 * Keeps a license variable as text. Any scalar JSON value is turned into its string form, and
 * missing or non-scalar values become a variable whose Value is null. ToVariables maps each key of
 * a JSON object through ToVariable.
 */
namespace Renvolia.Licensing
{
	using System;
	using System.Collections.Generic;
	using System.Collections.Immutable;
	using System.Diagnostics;
	using Renvolia.Serialization.Json;

	/// <summary>Represents a variable stored in the license</summary>
	[DebuggerDisplay("{Value}")]
	public struct LicenseVariable : IEquatable<LicenseVariable>
	{
		/// <summary>Wrapped value</summary>
		public readonly string Value;

		public LicenseVariable(string value)
		{
			this.Value = value;
		}

		public override bool Equals(object obj)
		{
			return obj is LicenseVariable && Equals((LicenseVariable)obj);
		}

		public bool Equals(LicenseVariable other)
		{
			// The static string.Equals treats two null values as equal, so
			// default(LicenseVariable) equals new LicenseVariable(null).
			return string.Equals(this.Value, other.Value);
		}

		public static implicit operator LicenseVariable(string value)
		{
			return new LicenseVariable(value);
		}

		public static implicit operator string(LicenseVariable value)
		{
			return value.Value;
		}

		public static bool operator ==(LicenseVariable left, LicenseVariable right)
		{
			return left.Equals(right);
		}

		public static bool operator !=(LicenseVariable left, LicenseVariable right)
		{
			return !left.Equals(right);
		}

		public override int GetHashCode()
		{
			// A null Value hashes to 0, which keeps the hash in line with the null-equals-null
			// rule above.
			return this.Value?.GetHashCode() ?? 0;
		}

		public override string ToString()
		{
			// ToString gives "" for a null Value, while the implicit string conversion gives null.
			return this.Value ?? string.Empty;
		}

		public static LicenseVariable ToVariable(JsonValue value)
		{
			// A missing entry or JSON null gives a null Value, not an empty string.
			if (value.IsNullOrMissing()) return default(LicenseVariable);
			switch (value.Type)
			{
				case JsonType.Boolean:
				case JsonType.Number:
				case JsonType.String:
				case JsonType.DateTime:
				{
					// Booleans, numbers, strings and dates all keep only their text form, so the
					// original JSON type is lost.
					return new LicenseVariable(value.ToString());
				}
				default:
				{
					// Arrays and objects can't be stored as text here, so they give a null Value.
					return default(LicenseVariable);
				}
			}
		}

		public static Dictionary<string, LicenseVariable> ToVariables(JsonObject root)
		{
			// Keys use ordinal comparison, and a null or empty root gives an empty dictionary.
			var results = new Dictionary<string, LicenseVariable>(StringComparer.Ordinal);
			if (root != null && root.Count > 0)
			{
				foreach (var kv in root)
				{
					results[kv.Key] = ToVariable(kv.Value);
				}
			}
			return results;
		}
	}
}
