namespace Renvolia.Web
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;

	/// <summary>Mime-types of files, and content negotiation with the 'Accept' headers</summary>
	public static class MimeType
	{
		public const string Default = "application/octet-stream";

		private static readonly Dictionary<string, string> s_extensions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			[".htm"] = "text/html", [".html"] = "text/html", [".css"] = "text/css", [".js"] = "application/javascript",
			[".json"] = MimeTypes.Json, [".xml"] = "text/xml", [".txt"] = "text/plain", [".csv"] = "text/csv",
			[".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".gif"] = "image/gif",
			[".bmp"] = "image/bmp", [".ico"] = "image/x-icon", [".svg"] = "image/svg+xml", [".tif"] = "image/tiff", [".tiff"] = "image/tiff",
			[".pdf"] = "application/pdf", [".zip"] = "application/zip", [".woff"] = "font/woff", [".woff2"] = "font/woff2",
			[".ttf"] = "font/ttf", [".xps"] = "application/vnd.ms-xpsdocument", [".ps"] = "application/postscript",
		};

		/// <summary>Top-level type of a mime-type ("image" for "image/png"), in lowercase, or null if there is none</summary>
		public static string GetType(string contentType)
		{
			if (string.IsNullOrEmpty(contentType)) return null;
			int p = contentType.IndexOf('/');
			return p <= 0 ? null : contentType.Substring(0, p).Trim().ToLowerInvariant();
		}

		/// <summary>Mime-type of a file extension (with or without its dot), or null if it is unknown</summary>
		public static string GuessFromExtension(string extension)
		{
			if (string.IsNullOrEmpty(extension)) return null;
			if (extension[0] != '.') extension = "." + extension;
			return s_extensions.TryGetValue(extension, out var mime) ? mime : null;
		}

		/// <summary>File extension (with its dot) of a mime-type, or null if it is unknown</summary>
		public static string GuessExtensionFromContentType(string contentType)
		{
			if (string.IsNullOrEmpty(contentType)) return null;
			int p = contentType.IndexOf(';');
			if (p >= 0) contentType = contentType.Substring(0, p);
			contentType = contentType.Trim();
			foreach (var kv in s_extensions)
			{
				if (string.Equals(kv.Value, contentType, StringComparison.OrdinalIgnoreCase)) return kv.Key;
			}
			return null;
		}

		/// <summary>Mime-type of a file from the extension of its path or uri, or <see cref="Default"/> if it is unknown</summary>
		public static string GuessFromUri(string uri)
		{
			if (string.IsNullOrEmpty(uri)) return Default;
			int end = uri.IndexOfAny(new[] { '?', '#' });
			if (end >= 0) uri = uri.Substring(0, end);
			int p = uri.LastIndexOf('.');
			return p < 0 || p < uri.LastIndexOf('/') ? Default : GuessFromExtension(uri.Substring(p)) ?? Default;
		}

		/// <summary>Quality factor (0.0 to 1.0) that an 'Accept' header gives to a type</summary>
		/// <param name="accept">Value of the header ("text/html, application/*;q=0.8"). A missing header accepts everything.</param>
		/// <param name="mimeType">Type to score</param>
		/// <param name="acceptToken">Token of the header that matched most precisely ("*/*", "type/*" or the type itself), or null</param>
		public static float ComputeAcceptScore(string accept, string mimeType, out string acceptToken)
		{
			acceptToken = null;
			if (string.IsNullOrWhiteSpace(accept))
			{
				acceptToken = "*/*";
				return 1.0f;
			}

			float score = 0;
			int precision = -1;
			foreach (var item in accept.Split(','))
			{
				var parts = item.Split(';');
				var token = parts[0].Trim();
				int p;
				if (string.Equals(token, mimeType, StringComparison.OrdinalIgnoreCase)) p = 2;
				else if (token == "*" || token == "*/*") p = 0;
				else if (token.EndsWith("/*", StringComparison.Ordinal) && mimeType.StartsWith(token.Substring(0, token.Length - 1), StringComparison.OrdinalIgnoreCase)) p = 1;
				else continue;

				// the most precise token decides the score
				if (p <= precision) continue;
				precision = p;
				acceptToken = token;
				score = 1.0f;
				for (int i = 1; i < parts.Length; i++)
				{
					var prm = parts[i].Trim();
					if (prm.StartsWith("q=", StringComparison.OrdinalIgnoreCase) && float.TryParse(prm.Substring(2), NumberStyles.Float, CultureInfo.InvariantCulture, out var q))
					{
						score = Math.Max(0, Math.Min(1, q));
					}
				}
			}
			return score;
		}

		/// <summary>Best of the supported types for an 'Accept' header, or null if none is acceptable</summary>
		/// <param name="accept">Value of the header</param>
		/// <param name="supported">Supported types, in decreasing order of priority (the first wins a tie)</param>
		public static string FindBestAccept(string accept, string[] supported) => FindBestAccept(accept, supported, out _);

		/// <summary>Best of the supported types for an 'Accept' header, or null if none is acceptable</summary>
		/// <param name="accept">Value of the header</param>
		/// <param name="supported">Supported types, in decreasing order of priority (the first wins a tie)</param>
		/// <param name="acceptToken">Token of the header that matched the type returned, or null</param>
		public static string FindBestAccept(string accept, string[] supported, out string acceptToken)
		{
			acceptToken = null;
			if (supported == null) return null;
			string best = null;
			float bestScore = 0;
			foreach (var mime in supported)
			{
				float score = ComputeAcceptScore(accept, mime, out var token);
				if (score > bestScore)
				{
					best = mime;
					bestScore = score;
					acceptToken = token;
				}
			}
			return best;
		}
	}

}
