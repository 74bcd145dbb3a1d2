/*
 * Round-trips server-built requests through an XML parse, as a device reads them, and checks the
 * method name, function version, result and the messages that error codes produce. It also checks
 * the preview conversion into a size header plus RGB bytes, and which OpenAPI versions accept each
 * function version. It checks that an unknown method name is refused and what authentication
 * settings XML is written for the browser mode.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using Renvolia.WES.KonicaMinolta.OpenAPI;
using Renvolia.WES.KonicaMinolta.OpenAPI.Authentication;
using Xunit;

namespace Renvolia.Tests.WES.KonicaMinolta
{
	/// <summary>A KM OpenAPI device reads the answers that the server writes, and the server reads the device's the same way</summary>
	public class KonicaMinoltaOpenApiTests
	{
		/// <summary>
		/// The answer goes through its serialized body and a fresh XmlDocument, so only what a
		/// device would receive is checked, not the builder's state.
		/// </summary>
		private static KmOpenApiMessage ReadAsDevice(KmOpenApiRequest answer)
		{
			var doc = new XmlDocument();
			doc.LoadXml(answer.GetBody());
			return new KmOpenApiMessage(doc.DocumentElement);
		}

		[Fact]
		public void Authentication_Answer_Is_Read_Back_With_Its_Version_And_Result()
		{
			var answer = new KmOpenApiRequest("DevResExtAuthenticate", KmFunctionVersion.Authentication_2_0);
			answer.AddResultSuccess();

			var read = ReadAsDevice(answer);

			// The method name read back keeps its "m:" prefix.
			Assert.Equal("m:DevResExtAuthenticate", read.MethodName);
			Assert.Equal(KmApplicationType.Authentication, read.Version.Type);
			Assert.Equal("2.0", read.Version.MajorMinor);
			Assert.False(read.HasFailed);
			// On success ThrowIfFailed returns normally; reaching the end of the test is the
			// check.
			read.ThrowIfFailed();
		}

		[Fact]
		public void Failed_Answer_Gives_Its_Code_And_The_Explanation_Of_A_Device_Lock()
		{
			var answer = new KmOpenApiRequest("DevResExtAuthenticate", KmFunctionVersion.Authentication_2_0);
			answer.AddResultError(9, "DuringAdminMode");

			var read = ReadAsDevice(answer);

			Assert.True(read.HasFailed);
			// Code 9 maps to the admin-lock explanation that the message below contains.
			Assert.Equal(9, read.ErrorCode);
			var error = Assert.Throws<InvalidOperationException>(() => read.ThrowIfFailed());
			Assert.Contains("an Administrator is currently connected", error.Message);

			var other = new KmOpenApiRequest("DevResExtAuthenticate", KmFunctionVersion.Authentication_2_0);
			other.AddResultError(42, "<unknown>");
			// An unknown code falls back to a message with "error code", the number and the text
			// given with it.
			Assert.Contains("error code 42: <unknown>", Assert.Throws<InvalidOperationException>(() => ReadAsDevice(other).ThrowIfFailed()).Message);
		}

		[Fact]
		public void Job_Preview_Is_Shrunk_To_The_Panel_And_Sent_As_Rgb_Pixels()
		{
			using (var picture = new System.Drawing.Bitmap(560, 420, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
			{
				using (var g = System.Drawing.Graphics.FromImage(picture)) g.Clear(System.Drawing.Color.FromArgb(255, 200, 10, 30));

				// The 560 by 420 picture is halved to 280 by 210 before its pixels are written.
				var data = KmBitmapConverter.ConvertToBitmap(picture);

				// width 280 and height 210, big-endian, then 24 bits a pixel
				Assert.Equal(new byte[] { 0x01, 0x18, 0x00, 0xD2, 24 }, data.Take(5));
				// Five header bytes plus three per pixel: 5 + 280 × 210 × 3 = 176405 bytes.
				Assert.Equal(5 + 280 * 210 * 3, data.Length);
				// a pixel in the middle, red first
				Assert.Equal(new byte[] { 200, 10, 30 }, data.Skip(5 + (105 * 280 + 140) * 3).Take(3));
			}
			// The cast selects the overload taking an Image, which rejects null with
			// ArgumentNullException.
			Assert.Throws<ArgumentNullException>(() => KmBitmapConverter.ConvertToBitmap((System.Drawing.Image) null));
		}

		[Fact]
		public void Function_Version_Is_Offered_Only_To_The_OpenApi_Versions_That_Support_It()
		{
			Assert.True(KmFunctionVersion.Setup_3_5.IsSupportedBy(new Version(3, 5)));
			Assert.False(KmFunctionVersion.Setup_3_5.IsSupportedBy(new Version(3, 4)));
			// setup 4.x needs more than 3.6, which 3.6.0 already is
			Assert.False(KmFunctionVersion.Setup_4_0.IsSupportedBy(new Version(3, 6)));
			// Version(3, 6) has no build number, so it compares below 3.6.0, which is why only the
			// three-part version is accepted.
			Assert.True(KmFunctionVersion.Setup_4_0.IsSupportedBy(new Version(3, 6, 0)));
			// authentication 2.5 has an upper bound, and nothing runs below OpenAPI 2.1
			Assert.True(KmFunctionVersion.Authentication_2_5.IsSupportedBy(new Version(3, 5)));
			Assert.False(KmFunctionVersion.Authentication_2_5.IsSupportedBy(new Version(3, 6)));
			// OpenAPI 2.0 is below the 2.1 floor that the function versions require.
			Assert.False(KmFunctionVersion.Authentication_1_0.IsSupportedBy(new Version(2, 0)));
			Assert.True(KmFunctionVersion.JobManagement_3_5.IsSupportedBy(new Version(3, 5)));
			// Some function versions are also capped above: job management 3.6 is refused on 4.0
			// and scan web 4.10 on 5.0.
			Assert.False(KmFunctionVersion.JobManagement_3_6.IsSupportedBy(new Version(4, 0)));
			Assert.False(KmFunctionVersion.ScanWeb_4_10.IsSupportedBy(new Version(5, 0)));
		}

		[Fact]
		public void Method_Of_Unknown_Kind_Is_Refused()
		{
			// A method name the request type does not accept makes the constructor throw before
			// any body is built.
			Assert.Throws<ArgumentException>(() => new KmOpenApiRequest("GetScreen", KmFunctionVersion.Authentication_2_0));
		}
		/// <summary>
		/// The settings are serialized inside a wrapper element so the fragment parses as one
		/// document, and the protocol setting element is then looked up anywhere below it.
		/// </summary>
		private static XmlElement AuthenticationSettings(KmFunctionVersion version, string server)
		{
			// the browser mode: the device shows the pages pushed to it, so no panel control is described
			var settings = KmAuthenticationDetailSettings.CreateSimple(version, server, 8443, true, 15, KmAuthenticationDetailSettings.AuthenticationMode.Web, "Renvolia", "Log in", null);
			settings.BrowserFolderId = "renvolia";
			settings.PrimaryFileName = "login.html";
			var sb = new StringBuilder("<Settings>");
			settings.SerializeToXml(sb);
			var doc = new XmlDocument();
			doc.LoadXml(sb.Append("</Settings>").ToString());
			return (XmlElement) doc.SelectSingleNode("//AuthenticationOpenAPIProtocolSetting");
		}

		[Fact]
		public void Authentication_App_Calls_Back_The_Server_It_Is_Given()
		{
			var servers = AuthenticationSettings(KmFunctionVersion.Authentication_4_2, "127.0.0.1");

			// The address, port 8443, SSL flag and timeout of 15 passed to CreateSimple appear
			// under the primary setting, with the true SSL flag written as 2.
			Assert.Equal("127.0.0.1", servers.SelectSingleNode("PrimarySetting/Address").InnerText);
			Assert.Equal("8443", servers.SelectSingleNode("PrimarySetting/PortNo").InnerText);
			Assert.Equal("2", servers.SelectSingleNode("PrimarySetting/SslSetting/Enable").InnerText);
			Assert.Equal("15", servers.SelectSingleNode("PrimarySetting/TimeOut").InnerText);
			// from 4.2 on, an unset secondary server is still sent, empty; before, it is left out
			Assert.NotNull(servers.SelectSingleNode("SecondarySetting"));
			Assert.Null(AuthenticationSettings(KmFunctionVersion.Authentication_4_1, "127.0.0.1").SelectSingleNode("SecondarySetting"));

			// A null server address makes building or serializing the settings throw
			// InvalidOperationException.
			Assert.Throws<InvalidOperationException>(() => AuthenticationSettings(KmFunctionVersion.Authentication_4_2, null));
		}
	}
}
