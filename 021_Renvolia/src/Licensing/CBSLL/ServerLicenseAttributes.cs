/*
 * Converts license attributes between a JSON object and an X509 certificate extension. Reading
 * checks the extension's OID, then parses its raw bytes as ASN.1 into a JsonObject. Writing hands
 * the JSON and the license OID to the certificate helper.
 */
using System;
using Renvolia.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using Mono.Security;
using Renvolia.Security.Certificates;

namespace Renvolia.Licensing.CBSLL
{
	public static class ServerLicenseAttributes
	{

		public const string LicenseAttributesOid = "1.3.6.1.4.1.31896.2.1.1";
		public const string SecurityAttributesOid = "1.3.6.1.4.1.31896.3.1.1";

		public static JsonObject FromLicenseAttributeExtension(X509Extension extension)
		{
			// Any other OID throws ArgumentException, so an extension carrying the security
			// attributes OID cannot be read here.
			if (extension.Oid.Value != ServerLicenseAttributes.LicenseAttributesOid) throw new ArgumentException("Extension is not a valid Server License Attributes Extension", "extension");
			return CertificateHelper.ParseObject(new ASN1(extension.RawData));
		}

		public static X509Extension ToLicenseAttributeExtension(JsonObject data)
		{
			return CertificateHelper.ToCertificateExtension(ServerLicenseAttributes.LicenseAttributesOid, data);
		}
	}
}
