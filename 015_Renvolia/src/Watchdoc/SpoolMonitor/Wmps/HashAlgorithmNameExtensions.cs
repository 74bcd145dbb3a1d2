/*
 * Maps a dotted hash-algorithm OID string to the matching HashAlgorithmName and returns false for
 * any OID not listed, following the Try pattern.
 */
using System.Security.Cryptography;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
    using Renvolia.Diagnostics.Contracts;

    public static class HashAlgorithmNameExtensions
	{

		//inspired from http://msdn.microsoft.com/en-us/library/bb931357.aspx
		//More details here : https://msdn.microsoft.com/en-us/library/windows/desktop/aa375534(v=vs.85).aspx
		//Original Oid name value would be : szOID_RSA_MD5, szOID_OIWSEC_sha1, szOID_NIST_sha256...
		public static bool TryFromOid(string oidValue, out HashAlgorithmName value)
		{
			Contract.NotNullOrEmpty(oidValue, nameof(oidValue));

			// Matching is exact and ordinal, so an OID with surrounding spaces or other formatting
			// does not match.
			switch (oidValue)
			{
				case "1.2.840.113549.2.5"       : value = HashAlgorithmName.MD5;     return true;
				case "1.3.14.3.2.26"            : value = HashAlgorithmName.SHA1;    return true;
				case "2.16.840.1.101.3.4.2.1"   : value = HashAlgorithmName.SHA256;  return true;
				case "2.16.840.1.101.3.4.2.2"   : value = HashAlgorithmName.SHA384;  return true;
				case "2.16.840.1.101.3.4.2.3"   : value = HashAlgorithmName.SHA512;  return true;
			}

			// On a miss the out value is the default HashAlgorithmName, whose Name is null.
			value = default;
			return false;
		}

	}
}
