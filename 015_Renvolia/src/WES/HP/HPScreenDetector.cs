/*
 * Picks an HP screen size name from the device's User-Agent header. It first tries the version
 * after "LF:". If that is missing or not a known name, it tries the text after "CP:". Both
 * candidates are matched by GetScreenName against HPConstantes.AllScreenSizeNames. When neither
 * gives a known name, it logs a warning and resolves the caller's default the same way. That
 * default may also resolve to an empty string.
 */
using Renvolia.Diagnostics;
using Renvolia.Text;
using Renvolia.Web.Hosting;
using System;
using System.Text.RegularExpressions;

namespace Renvolia.WES.HP
{
	public class HPScreenDetector
	{
		private static readonly SiouxSink Sioux = new SiouxSink("WESHP", "HPScreenDetector");

		/// <summary>
		/// Captures "WJ" or "MF" plus one digit, a dot and one digit. For example, "LF:WJ4.2;"
		/// yields "WJ4.2", which GetScreenName reduces to "WJ42" before the lookup.
		/// </summary>
		private static readonly Regex WJUserAgentRegex = new Regex("^.*LF:(?<LFVersion>(WJ|MF)\\d{1}\\.\\d{1}).*$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);
		/// <summary>
		/// Captures everything after "CP:" up to the next semicolon or the end of the string, which
		/// may be empty.
		/// </summary>
		private static readonly Regex CPUserAgentRegex = new Regex("^.*CP:(?<CPVersion>[^;]*).*$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);

		public string ExtractScreenName(DspWebRequest request, string screenSizeDefault)
		{
			return ExtractScreenName(request.UserAgent, screenSizeDefault);
		}

		public string ExtractScreenName(string userAgent, string screenSizeDefault)
		{
			string screenName = null;

			if (!string.IsNullOrEmpty(userAgent))
			{
				var match = WJUserAgentRegex.Match(userAgent);
				if (match.Success)
				{
					string lFVersion = match.Groups["LFVersion"].Value;
					var screen = GetScreenName(lFVersion);
					if (!string.IsNullOrEmpty(screen))
					{
						if (Sioux.IsVerbose) Sioux.Verbose($"Detect Screen: screen name is '{screen}'.");
						screenName = screen;
					}
					else
					{
						if (Sioux.IsVerbose) Sioux.Verbose($"Detect Screen: unknown version of WindJammer UI (version is '{(lFVersion ?? "<null>")}').");
					}
				}
				// The CP token is consulted only when the LF token was absent or named an unknown
				// screen.
				if (screenName == null)
				{
					match = CPUserAgentRegex.Match(userAgent);
					if (match.Success)
					{
						string ctxVersion = match.Groups["CPVersion"].Value;
						var screen = GetScreenName(ctxVersion);
						if (!string.IsNullOrEmpty(screen))
						{
							if (Sioux.IsVerbose) Sioux.Verbose($"Detect Screen: screen name is '{screen}'.");
							screenName = screen;
						}
						else
						{
							if (Sioux.IsVerbose) Sioux.Verbose($"Detect Screen: unknown version of WindJammer UI (version is '{(ctxVersion ?? "<null>")}').");
						}
					}
				}
			
			}

			if (string.IsNullOrEmpty(screenName))
			{
				if(Sioux.IsWarning && string.IsNullOrEmpty(screenName))
				{
					Sioux.Warning($"Unable to detect screen: header 'User-Agent' content was '{(userAgent ?? "<null>")}'.");
				}
				// GetScreenName calls Replace on its argument, so screenSizeDefault must not be
				// null. An unknown default returns an empty string rather than null.
				screenName = GetScreenName(screenSizeDefault);
			}
			return screenName;
		}

		string GetScreenName(string wantedScreenName)
		{
			// Dots are removed and "corona" is mapped to "Phantom" before a case-insensitive
			// search. The array's own spelling is returned, so "wj4.2" comes back in the casing
			// stored in AllScreenSizeNames.
			wantedScreenName = wantedScreenName.Replace(".", string.Empty);
			if (String.Equals(wantedScreenName, "corona", StringComparison.OrdinalIgnoreCase))
				wantedScreenName = "Phantom";

			var index = Array.FindIndex(HPConstantes.AllScreenSizeNames, s => String.Equals(s, wantedScreenName, StringComparison.OrdinalIgnoreCase));
			var screenName = string.Empty;
			if (index > -1)
			{
				screenName = HPConstantes.AllScreenSizeNames[index];
			}
			return screenName;
		}
	}
}
