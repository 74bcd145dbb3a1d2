using System.Security.Cryptography;

namespace Renvolia.Security.Cryptography
{
	/// <summary>Helper class that can create instances of the standard hash algorithms</summary>
	public static class HashAlgorithmHelper
	{

		/// <summary>If true, forces the use of the FIPS-compliant CSP-based algorithms (FIPS algorithm compliance)</summary>
		public static bool UseFipsCompliantAlgorithms { get; set; } = FipsHelper.IsFipsComplianceEnforced;

		/// <summary>Creates a new SHA1 hash instance</summary>
		/// <remarks>This algorithm is OBSOLETE (see CVE), use at your own risk !</remarks>
		public static SHA1 CreateSha1()
		{
			// The flag is read on every call, so changing it affects only instances created
			// afterwards. When false, the factory returns whatever CryptoConfig currently maps the
			// name to.
			return UseFipsCompliantAlgorithms ? new SHA1CryptoServiceProvider() : SHA1.Create();
		}

		/// <summary>Creates a new SHA256 hash instance</summary>
		public static SHA256 CreateSha256()
		{
#pragma warning disable CA5350, SYSLIB0021, SCS0006 // These algorithms are considered insecure
			return UseFipsCompliantAlgorithms ? new SHA256CryptoServiceProvider() : SHA256.Create();
#pragma warning restore CA5350, SYSLIB0021, SCS0006
		}

		/// <summary>Creates a new SHA384 hash instance</summary>
		public static SHA384 CreateSha384()
		{
#pragma warning disable CA5350, SYSLIB0021, SCS0006 // These algorithms are considered insecure
			return UseFipsCompliantAlgorithms ? new SHA384CryptoServiceProvider() : SHA384.Create();
#pragma warning restore CA5350, SYSLIB0021, SCS0006
		}

		/// <summary>Creates a new SHA512 hash instance</summary>
		public static SHA512 CreateSha512()
		{
#pragma warning disable CA5350, SYSLIB0021, SCS0006 // These algorithms are considered insecure
			return UseFipsCompliantAlgorithms ? new SHA512CryptoServiceProvider() : SHA512.Create();
#pragma warning restore CA5350, SYSLIB0021, SCS0006
		}

	}

}
