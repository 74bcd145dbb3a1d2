/*
 * Posts the same valid credentials to the eSF login as two devices, the known LXK01 and LXK99, so
 * the device id alone decides between a logged-in user and a 401.
 */
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace Renvolia.Tests.WES.Lexmark
{
	/// <summary>The login that a Lexmark eSF device sends to its entry of the server, naming itself by its device id</summary>
	[Collection(WesServer.Collection)]
	public class LexmarkEsfTests
	{
		private readonly WesServer m_server;

		public LexmarkEsfTests(WesServer server) => m_server = server;

		[Fact]
		public async Task Device_Logs_A_User_In_And_An_Unknown_Device_Is_Refused()
		{
			// The device id goes apart from the JSON body; the third item of the answer is not
			// needed here.
			var (status, body, _) = await m_server.Post("/dsp/Lexmark/Esf/1.0/Auth/Login", "{\"Mode\":\"loginpwd\",\"Login\":\"jdoe\",\"Password\":\"s3cret\",\"Domain\":null}", deviceId: "LXK01");

			Assert.Equal(HttpStatusCode.OK, status);
			Assert.Equal("jdoe", body.GetObject("Result").GetObject("User").Get<string>("Login"));

			(status, body, _) = await m_server.Post("/dsp/Lexmark/Esf/1.0/Auth/Login", "{\"Mode\":\"loginpwd\",\"Login\":\"jdoe\",\"Password\":\"s3cret\",\"Domain\":null}", deviceId: "LXK99");
			// Valid credentials do not help an unregistered device: it gets Unauthorized, with
			// reason UnauthorizedDevice in the Error object.
			Assert.Equal(HttpStatusCode.Unauthorized, status);
			Assert.Equal("UnauthorizedDevice", body.GetObject("Error").Get<string>("Reason"));
		}
	}
}
