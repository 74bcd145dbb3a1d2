using System;
using Renvolia.Licensing;
using Renvolia.Licensing.CBSLL;
using Xunit;

namespace Renvolia.Tests.Licensing
{
	public class LicensingTests
	{
		private static DummyLicenseContext Context() => new DummyLicenseContext("srv1.corp.local", new[] { "00-01-02-03-04-05" }, null, null, 6, 1, 0);

		[Fact]
		public void A_Key_That_Does_Not_Verify_Is_Refused()
		{
			// a WLK text whose payload looks like a PKCS#12 container but is not one
			var blob = new byte[64];
			blob[0] = 0x30; blob[1] = 0x82; blob[2] = 0x04; blob[3] = 0x00;
			for (int i = 4; i < blob.Length; i++) blob[i] = (byte) (i * 37);
			string key = "# BEGIN LICENSE\n" + Convert.ToBase64String(blob) + "\n# END LICENSE\n";

			var license = ServerLicenseProvider.GetLicense("wlk", key, Context());
			// loaded, and not validated yet: the server validates it before use
			Assert.Equal(LicenseStatusCode.Success, license.StatusCode);
			Assert.False(license.IsValid);

			license.Validate(Context(), false);
			Assert.False(license.IsValid);
			Assert.Equal(LicenseStatusCode.BadCRC, license.StatusCode);
			Assert.NotNull(license.LastError);

			var text = ServerLicense.ReadFromText("not a license key");
			Assert.Equal(LicenseStatusCode.BadCRC, Assert.Throws<LicenseException>(() => text.Validate(Context(), true)).ErrorCode);
			Assert.False(text.IsValid);
		}

		[Fact]
		public void No_Key_Grants_Nothing_And_Unknown_Protocols_Are_Refused()
		{
			var none = ServerLicenseProvider.GetLicense(null, null);
			Assert.IsType<NullLicense>(none);
			Assert.False(none.IsValid);
			none.Validate(Context(), false);
			Assert.False(none.IsValid);
			Assert.Throws<LicenseException>(() => none.Validate(Context(), true));
			Assert.Throws<InvalidOperationException>(() => none.Invalidate(LicenseStatusCode.Valid));

			// a demo date that does not parse gives no licence
			Assert.IsType<NullLicense>(ServerLicenseProvider.GetLicense("demo", "not a date"));
			Assert.Equal(LicenseStatusCode.InvalidFormat, Assert.Throws<LicenseException>(() => ServerLicenseProvider.GetLicense("rot13", "x")).ErrorCode);
		}
	}
}
