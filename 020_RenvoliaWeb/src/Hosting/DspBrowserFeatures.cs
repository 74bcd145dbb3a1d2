using System;
using JetBrains.Annotations;
namespace Renvolia.Web.Hosting
{
	/// <summary>Details about a client's browser, based on its User-Agent</summary>
	[PublicAPI]
	public static class DspBrowserFeatures
	{

		/// <summary>Tests if the browser falls in a specific family</summary>
		/// <param name="category">Family of the client's browser (generally mobile devices)</param>
		/// <param name="userAgent">User-Agent header of the HTTP request</param>
		/// <returns><c>true</c> if the client's browser is part of this family</returns>
		public static bool IsCategory(string category, string userAgent)
		{
			// The category must match exactly and case-sensitively. Any other value throws even
			// when userAgent would match.
			switch (category)
			{
				case "embedded":
				{
					// Substring tests ignore case, so "Mobile" anywhere in the string matches
					// "mobile". A null userAgent throws.
					if (userAgent.IndexOf("NetFront", StringComparison.OrdinalIgnoreCase) >= 0) return true;
					if (userAgent.IndexOf("ANTGalio", StringComparison.OrdinalIgnoreCase) >= 0) return true; // hack Alcatel
					break;
				}
				case "mobile":
				{
					if (userAgent.IndexOf("mobile", StringComparison.OrdinalIgnoreCase) >= 0) return true;
					break;
				}
				default:
				{
					throw new ArgumentException($"Invalid browser category '{category}'", nameof(category));
				}
			}

			return false;
		}

	}

}
