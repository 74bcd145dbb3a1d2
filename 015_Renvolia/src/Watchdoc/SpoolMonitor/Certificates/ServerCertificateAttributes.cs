namespace Renvolia.Watchdoc.SpoolMonitor.Certificates
{
	using System;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;

	using Renvolia.Serialization.Json;
	using Mono.Security;
	using Renvolia.Security.Certificates;

	public static class ServerCertificateAttributes
	{
		
		public static class AclAttributes		
		{
			public const string Oid = "1.3.6.1.4.1.31896.3.1.1";			//oid acl attributes

			public const string CanSeePassword = "CAN_SEE_PASSWORD";	//guest user can see his password
			
		}		

		/// <summary>
		/// Decode an X509Extension as an Acl attributes extension
		/// </summary>
		/// <param name="extension">The extension to decode</param>
		public static JsonObject FromAclAttributeExtension(X509Extension extension)
		{
			// The OID is checked first, so other extensions get an ArgumentException before any
			// ASN.1 parsing.
			if (extension.Oid.Value != AclAttributes.Oid) throw new ArgumentException("Extension is not a valid Server ACL Attributes Extension", "extension");
			return CertificateHelper.ParseObject(new ASN1(extension.RawData));
		}

		/// <summary>
		/// Encode a JSON object as an X509Extension
		/// </summary>
		public static X509Extension ToAclAttributeExtension(JsonObject data)
		{
			// Always tagged with the ACL OID, the same OID that FromAclAttributeExtension
			// requires.
			return CertificateHelper.ToCertificateExtension(AclAttributes.Oid, data);
		}

		/// <summary>
		/// Returns the default ACL attributes
		/// </summary>
		public static JsonObject GetDefaultAclAttributes()
		{
			// A new object is built on every call, so a caller can change it without affecting
			// other callers.
			return new JsonObject {
				{ AclAttributes.CanSeePassword, true }
			};
		}
	}
}
