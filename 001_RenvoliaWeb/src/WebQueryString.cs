using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Renvolia.Web
{
	/// <summary>Parameters of a query string or of a url-encoded form ("a=1&amp;b=2"), with names that ignore case</summary>
	public sealed class WebQueryString
	{
		public static readonly WebQueryString Empty = new WebQueryString(string.Empty);

		private readonly Dictionary<string, List<string>> m_values = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
		private readonly List<string> m_keys = new List<string>();

		/// <summary>Parses a query string (without the leading '?')</summary>
		public WebQueryString(string queryString)
		{
			this.Value = queryString ?? string.Empty;
			foreach (var part in this.Value.Split('&'))
			{
				if (part.Length == 0) continue;
				int p = part.IndexOf('=');
				// a name without '=' has an empty value
				Add(Decode(p < 0 ? part : part.Substring(0, p)), p < 0 ? string.Empty : Decode(part.Substring(p + 1)));
			}
		}

		/// <summary>Union of two sets of parameters: the values of <paramref name="first"/> come before those of <paramref name="second"/></summary>
		public WebQueryString(WebQueryString first, WebQueryString second)
		{
			foreach (var source in new[] { first, second })
			{
				if (source == null) continue;
				foreach (var key in source.m_keys)
				{
					foreach (var value in source.m_values[key]) Add(key, value);
				}
			}
			this.Value = ToString();
		}

		private static string Decode(string text) => Uri.UnescapeDataString(text.Replace('+', ' '));

		private void Add(string key, string value)
		{
			if (!m_values.TryGetValue(key, out var values))
			{
				m_values[key] = values = new List<string>();
				m_keys.Add(key);
			}
			values.Add(value);
		}

		/// <summary>Raw text of the query string</summary>
		public string Value { get; }

		public bool IsEmpty => m_keys.Count == 0;

		/// <summary>Names of the parameters, in order of appearance</summary>
		public IReadOnlyList<string> Keys => m_keys;

		/// <summary>First value of a parameter, or null if it is missing</summary>
		public string this[string name] => Get(name);

		/// <summary>First value of a parameter, or null if it is missing</summary>
		public string Get(string name) => name != null && m_values.TryGetValue(name, out var values) ? values[0] : null;

		/// <summary>All the values of a parameter, or null if it is missing</summary>
		public string[] GetValues(string name) => name != null && m_values.TryGetValue(name, out var values) ? values.ToArray() : null;

		public bool Contains(string name) => name != null && m_values.ContainsKey(name);

		public bool Contains(string name, IEqualityComparer<string> comparer) => m_keys.Contains(name, comparer);

		/// <summary>Value of a parameter, or <paramref name="defaultValue"/> if it is missing or empty</summary>
		/// <exception cref="ArgumentException">If <paramref name="required"/> is true and the parameter is missing or empty</exception>
		public string AsString(string name, string defaultValue = null, bool required = false)
		{
			var value = Get(name);
			if (!string.IsNullOrEmpty(value)) return value;
			if (required) throw new ArgumentException($"Parameter '{name}' is required", nameof(name));
			return defaultValue;
		}

		/// <summary>Boolean value of a parameter ("true", "1", "on", or "false", "0", "off"), or <paramref name="defaultValue"/></summary>
		public bool AsBoolean(string name, bool defaultValue = false)
		{
			switch (Get(name)?.Trim().ToLowerInvariant())
			{
				case "true": case "1": case "on": return true;
				case "false": case "0": case "off": return false;
				default: return defaultValue;
			}
		}

		public int? AsInt(string name) => int.TryParse(Get(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : default(int?);

		public int AsInt(string name, int defaultValue) => AsInt(name) ?? defaultValue;

		public double? AsDouble(string name) => double.TryParse(Get(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : default(double?);

		public Guid AsGuid(string name, Guid defaultValue) => Guid.TryParse(Get(name), out var value) ? value : defaultValue;

		/// <summary>Url-encoded text of the parameters ("a=1&amp;b=2")</summary>
		public override string ToString()
		{
			var sb = new StringBuilder();
			foreach (var key in m_keys)
			{
				foreach (var value in m_values[key])
				{
					if (sb.Length > 0) sb.Append('&');
					sb.Append(Uri.EscapeDataString(key)).Append('=').Append(Uri.EscapeDataString(value));
				}
			}
			return sb.ToString();
		}
	}
}
