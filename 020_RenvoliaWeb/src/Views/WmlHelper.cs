/*
 * Looks up localized messages by path in a WmlLanguagePack and returns them raw, as HTML strings
 * or JavaScript-encoded, filling in arguments with string.Format. Every lookup goes through
 * GetMessageText. When the pack doesn't know the message, the result is the path wrapped in
 * question marks. Format HTML-encodes each argument. FormatRaw and FormatJs pass arguments through
 * the identity encoders, and FormatJs then encodes the whole formatted text. FriendlyDuration is a
 * separate helper that prints a TimeSpan in its largest fitting unit.
 */
namespace Renvolia.Web.Views
{
	using System;
	using System.Linq;
	using Renvolia.Globalization.Wml;

	public sealed class WmlHelper
	{
		public WmlHelper(string culture, WmlLanguagePack pack)
		{
			this.LangCode = culture;
			m_pack = pack;
		}

		public string LangCode { get; }

		/// <summary>
		/// When null, GetMessageText returns the path itself as the message text.
		/// </summary>
		private readonly WmlLanguagePack m_pack;

		private static readonly Func<string, string> s_htmlStringEncoder = HtmlEncoder.Encode;
		private static readonly Func<object, string> s_htmlObjectEncoder = HtmlEncoder.EncodeObject;
		/// <summary>
		/// Identity encoders: a string passes through unchanged, and an object becomes its ToString
		/// text, with null becoming an empty string.
		/// </summary>
		private static readonly Func<string, string> s_nullStringEncoder = (s) => s;
		private static readonly Func<object, string> s_nullObjectEncoder = (s) => s == null ? string.Empty : s.ToString();

		/// <summary>
		/// Ex: "home.title" becomes "?home.title?".
		/// </summary>
		private static string FormatMissing(string path)
		{
			return '?' + path + '?';
		}

		/// <summary>
		/// An empty path yields an empty string, so it is never reported as missing. Without a
		/// pack, the path is echoed back. Otherwise the pack's result is returned.
		/// </summary>
		private string GetMessageText(string path)
		{
			// Returns null if message is unknown

			if (string.IsNullOrEmpty(path)) return string.Empty;
			if (m_pack == null) return path;

			return m_pack.GetMessage(path, null);
		}

		public System.Web.IHtmlString this[string path] => GetMessage(path);

		public System.Web.IHtmlString GetMessage(string path)
		{
			return DspHtmlString.Create(GetMessageRaw(path));
		}

		public string GetMessageRaw(string path)
		{
			return GetMessageText(path) ?? FormatMissing(path);
		}

		public System.Web.IHtmlString GetMessageJs(string path)
		{
			return DspHtmlString.Create(Renvolia.Web.JavaScriptEncoder.Encode(GetMessageRaw(path), true));
		}

		public void Refresh()
		{
			m_pack.Refresh();
		}

		/// <summary>
		/// Only the arguments are HTML-encoded before they are substituted. The message text from
		/// the pack is inserted as it is.
		/// </summary>
		public System.Web.IHtmlString Format(string path, string arg0)
		{
			return DspHtmlString.Create(FormatInternal(s_htmlStringEncoder, path, arg0));
		}

		public System.Web.IHtmlString Format(string path, string arg0, string arg1)
		{
			return DspHtmlString.Create(FormatInternal(s_htmlStringEncoder, path, arg0, arg1));
		}

		public System.Web.IHtmlString Format(string path, params string[] args)
		{
			return DspHtmlString.Create(FormatInternal(s_htmlStringEncoder, path, args));
		}

		public System.Web.IHtmlString Format(string path, object arg0)
		{
			return DspHtmlString.Create(FormatInternal(s_htmlObjectEncoder, path, arg0));
		}

		public System.Web.IHtmlString Format(string path, object arg0, object arg1)
		{
			return DspHtmlString.Create(FormatInternal(s_htmlObjectEncoder, path, arg0, arg1));
		}

		public System.Web.IHtmlString Format(string path, params object[] args)
		{
			return DspHtmlString.Create(FormatInternal(s_htmlObjectEncoder, path, args));
		}

		// JavaScript formatting

		public System.Web.IHtmlString FormatJs(string path, string arg0)
		{
			// The argument is substituted unencoded, and the whole formatted result is then
			// JavaScript-encoded in a single pass.
			return DspHtmlString.Create(Renvolia.Web.JavaScriptEncoder.Encode(FormatInternal(s_nullStringEncoder, path, arg0), true));
		}

		public System.Web.IHtmlString FormatJs(string path, string arg0, string arg1)
		{
			return DspHtmlString.Create(Renvolia.Web.JavaScriptEncoder.Encode(FormatInternal(s_nullStringEncoder, path, arg0, arg1), true));
		}

		public System.Web.IHtmlString FormatJs(string path, params string[] args)
		{
			return DspHtmlString.Create(Renvolia.Web.JavaScriptEncoder.Encode(FormatInternal(s_nullStringEncoder, path, args), true));
		}

		public System.Web.IHtmlString FormatJs(string path, object arg0)
		{
			return DspHtmlString.Create(Renvolia.Web.JavaScriptEncoder.Encode(FormatInternal(s_nullObjectEncoder, path, arg0), true));
		}

		public System.Web.IHtmlString FormatJs(string path, object arg0, object arg1)
		{
			return DspHtmlString.Create(Renvolia.Web.JavaScriptEncoder.Encode(FormatInternal(s_nullObjectEncoder, path, arg0, arg1), true));
		}

		public System.Web.IHtmlString FormatJs(string path, params object[] args)
		{
			return DspHtmlString.Create(Renvolia.Web.JavaScriptEncoder.Encode(FormatInternal(s_nullObjectEncoder, path, args), true));
		}

		// === (Not encoded) ===

		public string FormatRaw(string path, string arg0)
		{
			// No encoding is applied at any step.
			return FormatInternal(s_nullStringEncoder, path, arg0);
		}

		public string FormatRaw(string path, string arg0, string arg1)
		{
			return FormatInternal(s_nullStringEncoder, path, arg0, arg1);
		}

		public string FormatRaw(string path, params string[] args)
		{
			return FormatInternal(s_nullStringEncoder, path, args);
		}

		public string FormatRaw(string path, object arg0)
		{
			return FormatInternal(s_nullObjectEncoder, path, arg0);
		}

		public string FormatRaw(string path, object arg0, object arg1)
		{
			return FormatInternal(s_nullObjectEncoder, path, arg0, arg1);
		}

		public string FormatRaw(string path, params object[] args)
		{
			return FormatInternal(s_nullObjectEncoder, path, args);
		}

		// Internals

		private string FormatInternal(Func<string, string> encoder, string path, string arg0)
		{
			// A missing message returns before any argument is encoded, so the arguments never
			// appear in that output.
			string message = GetMessageText(path);
			if (message == null) return FormatMissing(path);
			// string.Format throws FormatException when the message uses an index the arguments
			// don't supply, ex: "{1}" with a single argument.
			return string.Format(message, encoder(arg0));
		}

		private string FormatInternal(Func<string, string> encoder, string path, string arg0, string arg1)
		{
			string message = GetMessageText(path);
			if (message == null) return FormatMissing(path);
			return string.Format(message, encoder(arg0), encoder(arg1));
		}

		private string FormatInternal(Func<string, string> encoder, string path, params string[] args)
		{
			string message = GetMessageText(path);
			if (message == null) return FormatMissing(path);
			// Each element is encoded through Select before formatting. A null args array makes
			// Select throw ArgumentNullException.
			return string.Format(message, args.Select(encoder).ToArray());
		}

		private string FormatInternal(Func<object, string> encoder, string path, object arg0)
		{
			string message = GetMessageText(path);
			if (message == null) return FormatMissing(path);
			return string.Format(message, encoder(arg0));
		}

		private string FormatInternal(Func<object, string> encoder, string path, object arg0, object arg1)
		{
			string message = GetMessageText(path);
			if (message == null) return FormatMissing(path);
			return string.Format(message, encoder(arg0), encoder(arg1));
		}

		private string FormatInternal(Func<object, string> encoder, string path, params object[] args)
		{
			string message = GetMessageText(path);
			if (message == null) return FormatMissing(path);
			return string.Format(message, args.Select(encoder).ToArray());
		}

		// Misc Helpers

		public string FriendlyDuration(TimeSpan duration)
		{

			// Each step divides by the next unit while the value stays under that unit's limit.
			// Ex: 7200 s is 120 minutes, which is 2 hours, printed as "2h". Up to 48 hours stays
			// in hours, and 72 hours prints "3d". F0 rounds, so 59.6 s prints "60s". Negative
			// durations are under 60 seconds and print in seconds.
			Double secs = duration.TotalSeconds;
			if (secs < 60)
			{
				return secs.ToString("F0") + "s";
			}

			secs = secs / 60;
			if (secs < 60)
			{
				return secs.ToString("F0") + "m";
			}

			secs = secs / 60;
			if (secs < 48)
			{
				return secs.ToString("F0") + "h";
			}

			secs = secs / 24;
			return secs.ToString("F0") + "d";
		}

	}
}
