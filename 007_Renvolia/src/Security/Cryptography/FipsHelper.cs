using System.Security.Cryptography;

namespace Renvolia.Security.Cryptography
{
	/// <summary>Helper class that helps with FIPS compliance</summary>
	public static class FipsHelper
	{
		/// <summary>
		/// Computed once when the type initializes; changes to system policy later in the process
		/// are not seen.
		/// </summary>
		public static bool IsFipsComplianceEnforced { get; } = DetectFipsStatus();

		private static bool DetectFipsStatus()
		{
#pragma warning disable 618
			// Warning 618 is suppressed because this property is marked obsolete.
			if (CryptoConfig.AllowOnlyFipsAlgorithms)
			{ // .NET 4.5 flag that says "yes, please enforce FIPS compliance !"
				return true;
			}
#pragma warning restore 618

			try
			{
				// Creating the managed SHA256 is only a probe; the instance is discarded
				// immediately.
				using (var sha = new SHA256Managed())
				{
				}
			}
			catch
			{
				// Something came wrong while trying to instantiate an internal framework implementation
				// => the framework is most likely in FIPS-enabled mode !
				try
				{ // Let's test the crypto library to see if it is working !
					// Reports enforcement only if the managed type failed and the CSP type works.
					// If both fail, the method falls through to false.
					using (var csp = new SHA256CryptoServiceProvider())
					{
						return true;
					}
				}
				catch { }
			}

			return false;
		}

		/// <summary>Sets all overrides to ensure that the System.Security.Cryptography.CryptoConfig.CreateFromName method returns the CSP-based hash functions that are FIPS compliant. This is usefull if your into using SHA256.Create() instead of SHA256Managed</summary>
		public static void RemapHashProviders()
		{
			// Registration is process-wide, so afterwards these names resolve to the CSP types for
			// every CryptoConfig lookup, including SHA256.Create().
			System.Security.Cryptography.CryptoConfig.AddAlgorithm(typeof(System.Security.Cryptography.SHA256CryptoServiceProvider), "SHA256", "SHA256CryptoServiceProvider", "System.Security.Cryptography.SHA256CryptoServiceProvider", "System.Security.Cryptography.SHA256");
			System.Security.Cryptography.CryptoConfig.AddAlgorithm(typeof(System.Security.Cryptography.SHA512CryptoServiceProvider), "SHA512", "SHA512CryptoServiceProvider", "System.Security.Cryptography.SHA512CryptoServiceProvider", "System.Security.Cryptography.SHA512");
			System.Security.Cryptography.CryptoConfig.AddAlgorithm(typeof(System.Security.Cryptography.AesCryptoServiceProvider), "AES", "AesCryptoServiceProvider", "System.Security.Cryptography.AesCryptoServiceProvider", "System.Security.Cryptography.Aes");
		}

	}

}
