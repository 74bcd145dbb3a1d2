/*
 * Collects the Set-Cookie values a response will send, one per cookie name, with names compared
 * case-insensitively. Each value is serialized when set, so the indexer and Values return the full
 * header text, not the bare cookie value. The dictionary is made on the first Set; until then
 * reads return null, zero or empty results.
 */
namespace Renvolia.Web.Hosting
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;
	using JetBrains.Annotations;

	[DebuggerDisplay("Count={" + nameof(Count) + "}")]
	[DebuggerTypeProxy(typeof(DebugView))]
	public sealed class DspResponseCookieCollection
	{
		private Dictionary<string, string>? m_cookies;

		/// <summary>
		/// Used for Set calls that pass no secure flag.
		/// </summary>
		private readonly bool m_secureByDefault;

		public DspResponseCookieCollection(bool secureByDefault)
		{
			m_secureByDefault = secureByDefault;
		}

		private Dictionary<string, string>? GetCookieCollection(bool createIfMissing)
		{
			var coll = m_cookies;
			if (coll == null && createIfMissing)
			{
				// Built lazily; read-only paths pass false so that merely reading never allocates.
				m_cookies = coll = new Dictionary<string, string>(5, StringComparer.OrdinalIgnoreCase);
			}
			return coll;
		}

		public string? this[string name]
		{
			[MustUseReturnValue]
			get
			{
				var coll = GetCookieCollection(createIfMissing: false);
				if (coll == null || !coll.TryGetValue(name, out var value)) return null;
				return value;
			}
		}

		public void Set([NotNull] string name, string? value, DateTimeOffset? expires = null, string? path = null, string? domain = null, bool? secure = null, bool httpOnly = false)
		{
			string serialized = HttpCookies.BuildSetCookie(name, value, expires, path, domain, secure ?? m_secureByDefault, httpOnly);
			// Setting a name again replaces its earlier header, so the last Set wins.
			GetCookieCollection(createIfMissing: true)![name] = serialized;
		}

		/// <summary>Mark a cookie to be deleted by the client</summary>
		public void Clear([NotNull] string name, string? path = null, string? domain = null, bool? secure = null, bool httpOnly = false)
		{
			// Deletion sends an empty value that expired a year before now, which prompts the
			// client to drop the cookie.
			Set(name, string.Empty, expires: DateTimeOffset.UtcNow.AddYears(-1), path: path, domain: domain, secure: secure, httpOnly: httpOnly);
		}

		/// <summary>
		/// Only drops the pending header; unlike Clear, nothing tells the client to delete the
		/// cookie.
		/// </summary>
		public bool Remove(string name)
		{
			var coll = GetCookieCollection(createIfMissing: false);
			if (coll == null) return false;
			return coll.Remove(name);
		}

		public int Count => m_cookies?.Count ?? 0;

		public ICollection<string> Keys
		{
			get
			{
				ICollection<string>? keys = m_cookies?.Keys;
				return keys ?? Array.Empty<string>();
			}
		}

		public ICollection<string> Values
		{
			get
			{
				ICollection<string>? values = m_cookies?.Values;
				return values ?? Array.Empty<string>();
			}
		}

		/// <summary>
		/// Returns a new list each time, with one Set-Cookie header per stored cookie.
		/// </summary>
		public List<HttpHeader> ToSetCookieHeaders()
		{
			if (m_cookies == null) return new List<HttpHeader>();
			return m_cookies.Values.Select(value => new HttpHeader("Set-Cookie", value)).ToList();
		}

		internal Dictionary<string, string>? GetItems()
		{
			return m_cookies;
		}

		internal void AppendTo(HttpHeadersBuilder builder)
		{
			var coll = m_cookies;
			// Nothing is appended when no cookie was ever set.
			if (coll == null || coll.Count == 0) return;
			foreach (var value in coll.Values)
			{
				builder.AppendHeaderName("Set-Cookie").AppendHeaderValue(value);
			}
		}

		private sealed class DebugView
		{
			private readonly DspResponseCookieCollection m_obj;

			public DebugView(DspResponseCookieCollection obj)
			{
				m_obj = obj;
			}

			[DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
			public KeyValuePair<string, string>[] Items => m_obj.m_cookies!.ToArray();
		}
	}

}
