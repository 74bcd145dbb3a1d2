/*
 * Holds the object identifiers that the certificate code uses, each parsed once from its dotted
 * numeric form by Asn1Oid.FromNumeric when its nested class is first initialized. Nested static
 * classes group them by family: name attributes, extensions, RSA, PKCS #9 attributes, key purposes
 * and elliptic curves. The fields are readonly and the classes hold no other state, so each
 * constant is shared by every caller. If one of these strings failed to parse, the first use of
 * its class would throw a TypeInitializationException.
 */
namespace Renvolia.Security.Certificates.X509
{
	using Renvolia.Serialization.Asn1;

	/// <summary>Object identifiers of the standards that certificates use (X.500, X.509, PKCS, PKIX, ANSI X9.62)</summary>
	public static class WellKnownOids
	{
		/// <summary>Attribute types of distinguished names (2.5.4)</summary>
		public static class X500
		{
			/// <summary>
			/// Every attribute type differs only by its last node under 2.5.4. The nodes skip
			/// values (13 to 16, and 18 to 41), so a new entry cannot take the next integer.
			/// </summary>
			public static readonly Asn1Oid CommonName = Asn1Oid.FromNumeric("2.5.4.3");
			public static readonly Asn1Oid Surname = Asn1Oid.FromNumeric("2.5.4.4");
			public static readonly Asn1Oid SerialNumber = Asn1Oid.FromNumeric("2.5.4.5");
			public static readonly Asn1Oid Country = Asn1Oid.FromNumeric("2.5.4.6");
			public static readonly Asn1Oid Locality = Asn1Oid.FromNumeric("2.5.4.7");
			public static readonly Asn1Oid StateOrProvince = Asn1Oid.FromNumeric("2.5.4.8");
			public static readonly Asn1Oid Street = Asn1Oid.FromNumeric("2.5.4.9");
			public static readonly Asn1Oid Organization = Asn1Oid.FromNumeric("2.5.4.10");
			public static readonly Asn1Oid OrganizationalUnit = Asn1Oid.FromNumeric("2.5.4.11");
			public static readonly Asn1Oid Title = Asn1Oid.FromNumeric("2.5.4.12");
			public static readonly Asn1Oid PostalCode = Asn1Oid.FromNumeric("2.5.4.17");
			public static readonly Asn1Oid GivenName = Asn1Oid.FromNumeric("2.5.4.42");
			public static readonly Asn1Oid Initials = Asn1Oid.FromNumeric("2.5.4.43");
			public static readonly Asn1Oid Generation = Asn1Oid.FromNumeric("2.5.4.44");
			public static readonly Asn1Oid DnQualifier = Asn1Oid.FromNumeric("2.5.4.46");
			public static readonly Asn1Oid Pseudonym = Asn1Oid.FromNumeric("2.5.4.65");
		}

		/// <summary>Certificate extensions (2.5.29)</summary>
		public static class X509
		{
			/// <summary>
			/// KeyUsage (node 15) is the extension whose BIT STRING the KeyUsages flags follow, as
			/// that enum's summary states.
			/// </summary>
			public static readonly Asn1Oid SubjectKeyIdentifier = Asn1Oid.FromNumeric("2.5.29.14");
			public static readonly Asn1Oid KeyUsage = Asn1Oid.FromNumeric("2.5.29.15");
			public static readonly Asn1Oid SubjectAlternativeName = Asn1Oid.FromNumeric("2.5.29.17");
			public static readonly Asn1Oid BasicConstraints = Asn1Oid.FromNumeric("2.5.29.19");
			public static readonly Asn1Oid ExtendedKeyUsage = Asn1Oid.FromNumeric("2.5.29.37");
		}

		/// <summary>RSA algorithms (PKCS #1)</summary>
		public static class Pkcs1
		{
			/// <summary>
			/// RsaEncryption (node 1) names the key type. The other fields name signature
			/// algorithms that pair a hash with RSA.
			/// </summary>
			public static readonly Asn1Oid RsaEncryption = Asn1Oid.FromNumeric("1.2.840.113549.1.1.1");
			public static readonly Asn1Oid Sha1WithRsaEncryption = Asn1Oid.FromNumeric("1.2.840.113549.1.1.5");
			public static readonly Asn1Oid Sha256WithRsaEncryption = Asn1Oid.FromNumeric("1.2.840.113549.1.1.11");
			public static readonly Asn1Oid Sha384WithRsaEncryption = Asn1Oid.FromNumeric("1.2.840.113549.1.1.12");
			public static readonly Asn1Oid Sha512WithRsaEncryption = Asn1Oid.FromNumeric("1.2.840.113549.1.1.13");
			/// <summary>
			/// Sha224 comes last because its node, 14, is the highest. The fields follow node
			/// order, not hash size.
			/// </summary>
			public static readonly Asn1Oid Sha224WithRsaEncryption = Asn1Oid.FromNumeric("1.2.840.113549.1.1.14");
		}

		/// <summary>Attributes of certification requests (PKCS #9)</summary>
		public static class Pkcs9
		{
			public static readonly Asn1Oid EmailAddress = Asn1Oid.FromNumeric("1.2.840.113549.1.9.1");
			/// <summary>
			/// ExtensionRequest is the attribute by which a certification request carries the
			/// extensions it asks for.
			/// </summary>
			public static readonly Asn1Oid ExtensionRequest = Asn1Oid.FromNumeric("1.2.840.113549.1.9.14");
		}

		/// <summary>Key purposes (1.3.6.1.5.5.7.3)</summary>
		public static class PKIX
		{
			public static readonly Asn1Oid ServerAuth = Asn1Oid.FromNumeric("1.3.6.1.5.5.7.3.1");
		}

		/// <summary>Elliptic curve keys and signatures (ANSI X9.62, SEC 2)</summary>
		public static class AnsiX962
		{
			public static class KeyTypes
			{
				/// <summary>
				/// This OID names the key type only. The curve is a separate OID, listed under
				/// Curves.
				/// </summary>
				public static readonly Asn1Oid EcPublicKey = Asn1Oid.FromNumeric("1.2.840.10045.2.1");
			}

			public static class Curves
			{
				/// <summary>
				/// This curve sits under 1.3.132, not under the 1.2.840.10045 arc of the other
				/// entries in AnsiX962.
				/// </summary>
				public static readonly Asn1Oid Secp521R1 = Asn1Oid.FromNumeric("1.3.132.0.35");
			}

			public static class Signatures
			{
				/// <summary>
				/// SHA-1 is under node 4.1, while the SHA-2 variants sit one level deeper, under
				/// 4.3. Those are numbered 1 to 4, from SHA-224 to SHA-512.
				/// </summary>
				public static readonly Asn1Oid EcdsaWithSha1 = Asn1Oid.FromNumeric("1.2.840.10045.4.1");
				public static readonly Asn1Oid EcdsaWithSha224 = Asn1Oid.FromNumeric("1.2.840.10045.4.3.1");
				public static readonly Asn1Oid EcdsaWithSha256 = Asn1Oid.FromNumeric("1.2.840.10045.4.3.2");
				public static readonly Asn1Oid EcdsaWithSha384 = Asn1Oid.FromNumeric("1.2.840.10045.4.3.3");
				public static readonly Asn1Oid EcdsaWithSha512 = Asn1Oid.FromNumeric("1.2.840.10045.4.3.4");
			}
		}
	}
}
