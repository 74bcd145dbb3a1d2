using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace Renvolia.Tests.WES.Canon
{
	/// <summary>The login that a Canon MEAP device sends to its entry of the server, naming itself by its device id</summary>
	[Collection(WesServer.Collection)]
	public class CanonMeapTests
	{
		private readonly WesServer m_server;

		public CanonMeapTests(WesServer server) => m_server = server;

		[Fact]
		public async Task Device_Logs_A_User_In_And_Refuses_A_Login_Without_Password()
		{
			var (status, body, _) = await m_server.Post("/dsp/Canon/Meap/1.0/Auth/Login", "{\"Mode\":\"loginpwd\",\"Login\":\"asmith\",\"Password\":\"pa55\",\"Domain\":null}", deviceId: "CANON01");

			Assert.Equal(HttpStatusCode.OK, status);
			Assert.Equal("asmith", body.GetObject("Result").GetObject("User").Get<string>("Login"));
			Assert.False(body.GetObject("Result").Get<bool>("HasJobs"));

			(status, body, _) = await m_server.Post("/dsp/Canon/Meap/1.0/Auth/Login", "{\"Mode\":\"loginpwd\",\"Login\":\"asmith\",\"Password\":null,\"Domain\":null}", deviceId: "CANON01");
			Assert.Equal(HttpStatusCode.BadRequest, status);
			Assert.Equal(("MissingArgument", "Request.Password"), (body.GetObject("Error").Get<string>("Reason"), body.GetObject("Error").Get<string>("Param")));
		}
	}
}
