using System.IO;
using System.Net;
using System.Text;
using Renvolia.Serialization.Json;
using Renvolia.Tests.Watchdoc.SpoolMonitor;
using Xunit;

namespace Renvolia.Tests.Watchdoc.DSP
{
	/// <summary>The print API (1.0) of the started server, as a print client calls it</summary>
	public class PrintApiServerTests
	{
		private static (HttpStatusCode Status, JsonObject Body) Post(ServerProcess server, string service, string request)
		{
			var http = (HttpWebRequest) WebRequest.Create($"http://127.0.0.1:{server.PlainPort}/api/print/1.0/{service}");
			http.Method = "POST";
			http.Timeout = 30_000;
			var data = Encoding.UTF8.GetBytes(request);
			using (var body = http.GetRequestStream()) body.Write(data, 0, data.Length);
			try
			{
				using (var response = (HttpWebResponse) http.GetResponse())
				using (var reader = new StreamReader(response.GetResponseStream()!))
				{
					return (response.StatusCode, CrystalJson.ParseObject(reader.ReadToEnd()));
				}
			}
			catch (WebException e) when (e.Response is HttpWebResponse refused)
			{
				return (refused.StatusCode, null);
			}
		}

		[Fact]
		public void A_Client_Authorized_By_Its_UUID_Lists_The_Locations_With_Its_Token_And_A_Forged_Token_Is_Refused()
		{
			using (var server = new ServerProcess())
			{
				var authorize = Post(server, "clientAuthorize", "{ \"version\": \"1.0\", \"clientAuthorize\": { \"source\": \"UUID\", \"client\": { \"id\": \"client-1\" } } }");
				Assert.Equal(HttpStatusCode.OK, authorize.Status);
				string token = authorize.Body.GetObject("clientAuthorize").Get<string>("token");
				Assert.False(string.IsNullOrEmpty(token));

				var list = Post(server, "locationList", "{ \"version\": \"1.0\", \"locationList\": { \"token\": \"" + token + "\" } }");
				Assert.Equal(HttpStatusCode.OK, list.Status);
				Assert.Equal("LOCAL", list.Body.GetObject("locationList").Get<string>("origin"));
				Assert.Equal("/", list.Body.GetObject("locationList").GetArray("locations").GetObject(0).Get<string>("id"));

				Assert.Equal(HttpStatusCode.Unauthorized, Post(server, "locationList", "{ \"version\": \"1.0\", \"locationList\": { \"token\": \"X" + token + "\" } }").Status);
				server.Stop();
			}
		}
	}
}
