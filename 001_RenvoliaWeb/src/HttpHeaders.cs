/*
 * Gives header names their standard spelling, whatever case they arrive in. A case-insensitive
 * dictionary is built once from a fixed list and maps each name to itself. GetWellKnownHeaderName
 * returns the stored spelling, and passes an unknown or null name through unchanged.
 */
using System;
using System.Collections.Generic;

namespace Renvolia.Web
{
	/// <summary>Names of the standard HTTP headers</summary>
	public static class HttpHeaders
	{
		/// <summary>
		/// Filled when the type is initialized. A lookup of "content-type" finds the key
		/// "Content-Type" and returns it spelled as written here.
		/// </summary>
		private static readonly Dictionary<string, string> s_wellKnownNames = CreateWellKnownNames(
			"Accept", "Accept-Charset", "Accept-Encoding", "Accept-Language", "Accept-Ranges", "Age", "Allow",
			"Authorization", "Cache-Control", "Connection", "Content-Disposition", "Content-Encoding", "Content-Language",
			"Content-Length", "Content-Location", "Content-Range", "Content-Type", "Cookie", "Date", "ETag", "Expect",
			"Expires", "From", "Host", "If-Match", "If-Modified-Since", "If-None-Match", "If-Range", "If-Unmodified-Since",
			"Keep-Alive", "Last-Modified", "Location", "Max-Forwards", "Origin", "Pragma", "Proxy-Authenticate",
			"Proxy-Authorization", "Range", "Referer", "Retry-After", "Server", "Set-Cookie", "TE", "Trailer",
			"Transfer-Encoding", "Upgrade", "User-Agent", "Vary", "Via", "Warning", "WWW-Authenticate",
			"X-Forwarded-For", "X-Forwarded-Host", "X-Forwarded-Proto", "X-Requested-With"
		);

		private static Dictionary<string, string> CreateWellKnownNames(params string[] names)
		{
			var map = new Dictionary<string, string>(names.Length, StringComparer.OrdinalIgnoreCase);
			// Assigning through the indexer, rather than calling Add, makes a repeated name
			// overwrite its entry instead of throwing.
			foreach (var name in names) map[name] = name;
			return map;
		}

		/// <summary>Returns the standard spelling of a well-known header name (whatever its case), or the name as given</summary>
		public static string GetWellKnownHeaderName(string name)
		{
			// The null test comes first because TryGetValue throws on a null key. A name such as
			// "x-custom" comes back exactly as given.
			return name != null && s_wellKnownNames.TryGetValue(name, out var wellKnown) ? wellKnown : name;
		}
	}
}
