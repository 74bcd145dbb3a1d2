using System;
using System.Xml;
using Renvolia.Watchdoc.SpoolMonitor.WES.KonicaMinolta;
using Renvolia.WES.KonicaMinolta;
using Renvolia.WES.KonicaMinolta.OpenAPI;
using Xunit;

namespace Renvolia.Tests.WES.KonicaMinolta
{
	/// <summary>The requests that register the server's applications and their icons on a KM device</summary>
	public class KonicaMinoltaSetupMessagesTests
	{
		private static XmlElement Read(KmOpenApiRequest request)
		{
			var doc = new XmlDocument();
			doc.LoadXml(request.GetBody());
			return doc.DocumentElement;
		}

		[Fact]
		public void Application_Is_Registered_Through_The_Setup_Version_That_Matches_Its_Own()
		{
			var body = Read(OpenApiMessages.ExtSetApplication(KmFunctionVersion.Authentication_3_6, new Version(3, 7), "key", "Watchdoc-Auth", "WatchdocAuth", "node"));

			Assert.Equal("AppReqExtSetApplication", body.LocalName);
			// the request goes out as setup 3.7, the application keeps its authentication 3.6
			Assert.Equal("Setup-3.7", new KmFunctionVersion(body.SelectSingleNode("FunctionVersion")).ToString());
			Assert.Equal("Authentication-3.6", new KmFunctionVersion(body.SelectSingleNode("ApplicationRegistration/FunctionVersion")).ToString());
			Assert.Equal("key", body.SelectSingleNode("OperatorInfo/AuthKey").InnerText);
			Assert.Equal("WatchdocAuth", body.SelectSingleNode("ApplicationRegistration/ID").InnerText);
			// setup 3.5 and later ask for a solution key
			Assert.NotNull(body.SelectSingleNode("SolutionKey"));
			Assert.Null(Read(OpenApiMessages.ExtSetApplication(KmFunctionVersion.Authentication_2_0, new Version(3, 0), "key", "Watchdoc-Auth", "WatchdocAuth", "node")).SelectSingleNode("SolutionKey"));
		}

		[Fact]
		public void Logout_Without_A_Known_Version_Names_None()
		{
			// a version not probed yet is left out, not sent as an application of type 0
			var body = Read(OpenApiMessages.ExtLogout(KmFunctionVersion.Empty, KmFunctionVersion.Empty, "key"));

			Assert.Null(body.SelectSingleNode("FunctionVersion"));
			Assert.Equal("key", body.SelectSingleNode("OperatorInfo/AuthKey").InnerText);
		}

		[Fact]
		public void Icons_Go_As_Attachments_Named_In_The_Request()
		{
			var icon = KmIcon.FromData(new byte[] { 1, 2, 3 });

			var common = OpenApiMessages.ExtSetIcon(KmFunctionVersion.Authentication_3_6, new Version(3, 7), "key", 4, "WatchdocAuth", icon, KmIconType.CommonIcon, null, 5);
			Assert.True(common.HasAttachement);
			var body = Read(common);
			Assert.Equal("5", body.SelectSingleNode("CommonIcon/Icon/No").InnerText);
			Assert.NotNull(body.SelectSingleNode("CommonIcon/RegistrationType/Type"));
			Assert.Equal("icon5.icn", body.SelectSingleNode("FileName").InnerText);

			// a logo carries neither number nor registration type, and keeps the name it is given
			body = Read(OpenApiMessages.ExtSetIcon(KmFunctionVersion.Authentication_3_6, new Version(3, 7), "key", 4, "WatchdocAuth", icon, KmIconType.ApplicationLogo, "logo", 5));
			Assert.Null(body.SelectSingleNode("ApplicationLogoIcon/Icon/No"));
			Assert.Null(body.SelectSingleNode("ApplicationLogoIcon/RegistrationType"));
			Assert.Equal("logo.icn", body.SelectSingleNode("FileName").InnerText);

			Assert.Throws<ArgumentException>(() => OpenApiMessages.ExtSetIcon(KmFunctionVersion.Authentication_3_6, new Version(3, 7), "key", 4, "WatchdocAuth", icon, (KmIconType) 3, null, 5));
		}

		[Fact]
		public void The_Screen_Url_Keeps_All_Its_Parameters()
		{
			// the self registration screen, as the authentication sends the device to it
			const string url = "https://127.0.0.1:5753/KMWeb30/Selfreg?cardId=0042&queueId=Q1";
			var body = Read(OpenApiMessages.ExtChangeScreen(KmFunctionVersion.Authentication_3_6, "WatchdocAuth", 4, url));

			Assert.Equal("AppReqExtChangeScreen", body.LocalName);
			Assert.Equal(url, body.SelectSingleNode("URL").InnerText);
		}
	}
}
