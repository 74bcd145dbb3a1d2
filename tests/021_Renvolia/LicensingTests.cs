/*
 * Checks how server licences are loaded and validated. A key text goes through
 * ServerLicenseProvider or ServerLicense.ReadFromText, then Validate checks it against a
 * DummyLicenseContext. The bool argument of Validate chooses between throwing a LicenseException
 * and leaving the reason in StatusCode and LastError. Certificates are built with
 * CertificateHelper, and the context's ROOT_CERTIFICATES metadata decides which roots a signed key
 * must chain to.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Renvolia.Licensing;
using Renvolia.Licensing.CBSLL;
using Renvolia.Security.Certificates;
using Renvolia.Serialization.Json;
using Xunit;

namespace Renvolia.Tests.Licensing
{
	public class LicensingTests
	{
		/// <summary>
		/// Each call gives a fresh context, so metadata set in one test does not reach another.
		/// </summary>
		private static DummyLicenseContext Context() => new DummyLicenseContext("srv1.corp.local", new[] { "00-01-02-03-04-05" }, null, null, 6, 1, 0);

		[Fact]
		public void A_Key_That_Does_Not_Verify_Is_Refused()
		{
			// a WLK text whose payload looks like a PKCS#12 container but is not one
			var blob = new byte[64];
			blob[0] = 0x30; blob[1] = 0x82; blob[2] = 0x04; blob[3] = 0x00;
			// The remaining bytes are filler.
			for (int i = 4; i < blob.Length; i++) blob[i] = (byte) (i * 37);
			string key = "# BEGIN LICENSE\n" + Convert.ToBase64String(blob) + "\n# END LICENSE\n";

			// Loading only parses the key, so IsValid stays false until Validate runs.
			var license = ServerLicenseProvider.GetLicense("wlk", key, Context());
			// loaded, and not validated yet: the server validates it before use
			Assert.Equal(LicenseStatusCode.Success, license.StatusCode);
			Assert.False(license.IsValid);

			// With false, a key that fails is marked BadCRC and keeps its error instead of
			// throwing.
			license.Validate(Context(), false);
			Assert.False(license.IsValid);
			Assert.Equal(LicenseStatusCode.BadCRC, license.StatusCode);
			Assert.NotNull(license.LastError);

			var text = ServerLicense.ReadFromText("not a license key");
			// With true, the same failure throws, carrying BadCRC as its code.
			Assert.Equal(LicenseStatusCode.BadCRC, Assert.Throws<LicenseException>(() => text.Validate(Context(), true)).ErrorCode);
			Assert.False(text.IsValid);
		}

		[Fact]
		public void No_Key_Grants_Nothing_And_Unknown_Protocols_Are_Refused()
		{
			// No protocol and no key give a NullLicense: validation never makes it valid, and it
			// refuses to be invalidated.
			var none = ServerLicenseProvider.GetLicense(null, null);
			Assert.IsType<NullLicense>(none);
			Assert.False(none.IsValid);
			none.Validate(Context(), false);
			Assert.False(none.IsValid);
			Assert.Throws<LicenseException>(() => none.Validate(Context(), true));
			Assert.Throws<InvalidOperationException>(() => none.Invalidate(LicenseStatusCode.Valid));

			// a demo date that does not parse gives no licence
			Assert.IsType<NullLicense>(ServerLicenseProvider.GetLicense("demo", "not a date"));
			// An unknown protocol throws with InvalidFormat, unlike a bad demo date, which only
			// gives a NullLicense.
			Assert.Equal(LicenseStatusCode.InvalidFormat, Assert.Throws<LicenseException>(() => ServerLicenseProvider.GetLicense("rot13", "x")).ErrorCode);
		}
	

		[Fact]
		public void A_Key_Signed_Outside_The_Trusted_Roots_Is_Refused()
		{
			var now = DateTime.UtcNow;
			var trustedKey = new RSACryptoServiceProvider(1024);
			var trusted = CertificateHelper.CreateRootCACertificate("CN=Trusted Root", trustedKey, now.AddDays(-1), now.AddYears(1));
			var foreignKey = new RSACryptoServiceProvider(1024);
			var foreign = CertificateHelper.CreateRootCACertificate("CN=Foreign Root", foreignKey, now.AddDays(-1), now.AddYears(1));

			var attributes = new JsonObject { ["Name"] = "test", ["Product"] = "watchdoc", ["Version"] = "*", ["FQDNS"] = new JsonArray { "srv1.corp.local" } };
			var serverKey = new RSACryptoServiceProvider(1024);
			// The leaf is signed by the foreign root and carries the licence attributes as an
			// extension.
			var leaf = CertificateHelper.CreateLeafServerCertificate("CN=srv1", serverKey, foreign, foreignKey, now.AddDays(-1), now.AddMonths(1),
				new X509ExtensionCollection { ServerLicenseAttributes.ToLicenseAttributeExtension(attributes) });
			// The chain checks out against its own root, so the refusal below can only come from
			// the roots the context trusts.
			Assert.Equal(X509ChainStatusFlags.NoError, CertificateHelper.CheckCertificateIsValid(leaf, new X509Certificate2Collection(foreign), new X509Certificate2Collection(), now));

			var context = Context();
			// Only the trusted root is listed.
			context.SetMetaData("ROOT_CERTIFICATES", new X509Certificate2Collection(trusted));
			var license = ServerLicense.ReadFromText(WLKHelper.EncodeWLK(CertificateHelper.BuildP12("<P12_PASSWORD>", leaf, serverKey, new[] { foreign }), leaf, attributes));
			license.Validate(context, false);
			Assert.False(license.IsValid);
			Assert.Equal(LicenseStatusCode.InvalidOrigin, license.StatusCode);
		}
	

		[Fact]
		public void Self_Signed_Certificates_Carry_Their_Key_And_Check_Signatures()
		{
			// a key whose DP is a byte shorter than half the modulus, that the runtime gives padded with a zero byte
			var key = new RSACryptoServiceProvider();
			key.FromXmlString("<RSAKeyValue><Modulus>0qLcZq4HnHgLX3aCkbaKE9xt8aEiZJ2Feuxw562C1pIXErNF1TpJyED0SFa2NMxqr3i7odfkx4qJugustINCmw==</Modulus><Exponent>AQAB</Exponent><P>6m5ni/MJnIK34VhJ5xRQQeWG8a2zcgB0ZY1LNpL9BpE=</P><Q>5gQBzBcMOrMY5p2+XixiXh0RKAf0lWbAVD3gHQ5TRGs=</Q><DP>T6s1hVoS6h2CYBKhCubcX4ihU4C0ewmshNZ/uQw68Q==</DP><DQ>aJ4J8znIZipvePTmUQ7+7q9pzjtQE2PYtnguJwkM9mE=</DQ><InverseQ>aEg52UbSs38P/jJbe0m7m9tYOrLJVLbtdLrfp9Li8a4=</InverseQ><D>WpVfY2kELO4TNgKpNDDkQJZTUc6SE+MKPEriYz/jPJLfTJ9+fBY4j3FeHidNvCw7VQ1llUUgVwWQXpJsvCz3AQ==</D></RSAKeyValue>");
			// The certificate names localhost and the loopback address, and
			// BindPrivateKeyToCertificate attaches the key so the certificate can sign.
			var cert = CertificateHelper.BindPrivateKeyToCertificate(CertificateHelper.CreateNewSelfSignedCertificate("CN=srv1", key, new[] { "localhost", "127.0.0.1" }), key);
			Assert.True(CertificateHelper.CheckCertificateIsCurrent(cert, DateTime.Now));
			// The certificate is no longer current two years ahead.
			Assert.False(CertificateHelper.CheckCertificateIsCurrent(cert, DateTime.Now.AddYears(2)));

			var data = System.Text.Encoding.UTF8.GetBytes("amount=12");
			var signature = CertificateHelper.CreatePkcs1Signature(data, CertificateHelper.GetPrivateKey(cert), "SHA1");
			var publicKey = CertificateHelper.GetPublicKey(cert);
			Assert.True(CertificateHelper.VerifyPkcs1Signature(data, signature, publicKey, "SHA1"));
			// Changing one digit of the data makes the signature fail.
			Assert.False(CertificateHelper.VerifyPkcs1Signature(System.Text.Encoding.UTF8.GetBytes("amount=13"), signature, publicKey, "SHA1"));
		}
	}
}
