/*
 * Holds the hash algorithm names that other code passes around as strings, such as the SHA1
 * default in CertificateSignRequest.Create, and maps HashAlgorithmType values onto them.
 */
using System.Security.Authentication;

namespace Renvolia.Security.Certificates
{
	public static class HashNames
	{
		public const string MD5 = "MD5";
		public const string SHA1 = "SHA1";
		public const string SHA224 = "SHA224";
		public const string SHA256 = "SHA256";
		public const string SHA384 = "SHA384";
		public const string SHA512 = "SHA512";

		public static string FromAlgorithmType(HashAlgorithmType type)
		{
			switch (type)
			{
				case HashAlgorithmType.Md5: return MD5;
				case HashAlgorithmType.Sha1: return SHA1;
				case HashAlgorithmType.Sha256: return SHA256;
				case HashAlgorithmType.Sha384: return SHA384;
				case HashAlgorithmType.Sha512: return SHA512;
				// Values without a case, such as None, fall back to the enum member's own name.
				default: return type.ToString();
			}
		}

	}
}
