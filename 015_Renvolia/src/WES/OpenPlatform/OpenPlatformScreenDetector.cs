using Renvolia.Diagnostics;
using Renvolia.Web.Hosting;
using System.Text.RegularExpressions;

namespace Renvolia.WES.OpenPlatform
{
	public static class OpenPlatformScreenDetector
	{
		private static readonly SiouxSink Sioux = new SiouxSink("WES", "OpenPlatformScreenDetector");

		private const string DISPLAY_SIZE_HEADER = "X-EWB-DisplaySize";

		/// <summary>
		/// Takes the first WxH pair of 3–4 digits after any leading non-digits, e.g. "800x480 /
		/// WatchDoc WVGA 1.1" gives 800 and 480.
		/// </summary>
		private static readonly Regex DisplaySizeHeaderRegex = new Regex(
		  @"^[^\d]*(?<screenSize>(?<screenSizeWidth>\d{3,4})x(?<screenSizeHeight>\d{3,4})).*$",
		  RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);

		/// <summary>
		/// Reads the EWB version from the User-Agent, e.g. "EWB/1.2.0" gives minor 2.
		/// </summary>
		private static readonly Regex EWBVersionRegex = new Regex(
			@"EWB\/(?<ewbMajor>\d+)\.(?<ewbMinor>\d+)\.\d+"
		);

		/// <summary>
		/// Picks the layout from the display-size header. wvga1 is returned when the header is
		/// missing or unparsable, or the size is not listed, e.g. 1280x768.
		/// </summary>
		public static string ExtractScreenName(DspWebRequest request, bool is30)
		{
			string screenName = OpenPlatformConstantes.ScreenSizeName1;

			string screenSizeAsString = request.Headers.GetAsString(DISPLAY_SIZE_HEADER);
			if (!string.IsNullOrEmpty(screenSizeAsString))
			{
				// on a une des formes:
				// X-EWB-DisplaySize: 800x480 / WatchDoc WVGA 1.0 - POSTSCRIPT WVGA
				// X-EWB-DisplaySize: 800x480 / WatchDoc WVGA 1.1 - PCL XL WVGA
				// X-EWB-DisplaySize: 800x480 / WatchDoc Send WVGA v1.0
				// X-EWB-DisplaySize: 1280x768
				Match match = DisplaySizeHeaderRegex.Match(screenSizeAsString);
				if (match.Success)
				{
					int width = System.Convert.ToInt32(match.Groups["screenSizeWidth"].Value);
					int height = System.Convert.ToInt32(match.Groups["screenSizeHeight"].Value);
					if (height == 480 && width == 800)
					{
						screenName = OpenPlatformConstantes.ScreenSizeName1;
						if (Sioux.IsVerbose) Sioux.Verbose("Detect Screen: screen name is 'wvga1'.");

						// more precise detection for v3.0, on est en wvga1 et on a du 3.0 : si on a du 1.3 ou +, on reste sur wvga1, 
						// si on a 1.2, 1.1, 1.0, on passe en wvga1Old
						if (is30)
						{
							string userAgentHeader = request.Headers.Get("User-Agent");
							if (!string.IsNullOrEmpty(userAgentHeader))
							{
								match = EWBVersionRegex.Match(userAgentHeader);
								if (match.Success)
								{
									string ewbMinorAsString = match.Groups["ewbMinor"].Value;
									int ewbMinor;
									// Only the minor number is compared; the major is not checked.
									if (int.TryParse(ewbMinorAsString, out ewbMinor) && ewbMinor < 3)
									{
										// on est donc sur une wvga1 avec du firmware EWB 1.2,1.1 ou 1.0, il faut lui livrer une 1.1 => wvga1old
										screenName = OpenPlatformConstantes.ScreenSizeName1Old;
									}
								}
							}
						}
					}
					else if (height == 600 && width == 800)
					{
						if (Sioux.IsVerbose) Sioux.Verbose("Detect Screen: screen name is 'wvga2'.");
						screenName = OpenPlatformConstantes.ScreenSizeName2;
					}
					else if (height == 600 && width == 1024)
					{
						if (Sioux.IsVerbose) Sioux.Verbose("Detect Screen: screen name is 'wvga3'.");
						screenName = OpenPlatformConstantes.ScreenSizeName3;
					}
				}
				else if (Sioux.IsVerbose)
				{
					Sioux.Verbose("Unable to detect screen: header 'X-EWB-DisplaySize' content was '" + (screenSizeAsString ?? "<null>") + "'.");
				}
			}

			return screenName;
		}
	}
}
