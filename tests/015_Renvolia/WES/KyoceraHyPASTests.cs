/*
 * Posts a HyPAS login as device KYO01 through the shared WesServer fixture, first with a password
 * and then with an unsupported mode, and checks the status and JSON answer of each.
 */
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace Renvolia.Tests.WES.Kyocera
{
	/// <summary>The login that a Kyocera HyPAS device sends to its entry of the server, naming itself by its device id</summary>
	[Collection(WesServer.Collection)]
	public class KyoceraHyPASTests
	{
		/// <summary>
		/// One server is shared by every class in the collection, so the users and devices it
		/// knows, such as jdoe and KYO01, come from its setup.
		/// </summary>
		private readonly WesServer m_server;

		public KyoceraHyPASTests(WesServer server) => m_server = server;

		[Fact]
		public async Task Device_Logs_A_User_In_And_Refuses_An_Unknown_Mode()
		{
			var (status, body, _) = await m_server.Post("/dsp/Kyocera/HyPAS/1.0/Auth/Login", "{\"Mode\":\"loginpwd\",\"Login\":\"jdoe\",\"Password\":\"s3cret\",\"Domain\":null}", deviceId: "KYO01");

			Assert.Equal(HttpStatusCode.OK, status);
			var result = body.GetObject("Result");
			// The request sends Domain as null, yet the answer names corp, so the server fills in
			// the user's domain.
			Assert.Equal(("jdoe", "corp"), (result.GetObject("User").Get<string>("Login"), result.GetObject("User").Get<string>("Domain")));
			Assert.True(result.GetObject("User").GetObject("Rights").Get<bool>("print"));
			Assert.False(string.IsNullOrEmpty(result.Get<string>("SessionId")));

			(status, body, _) = await m_server.Post("/dsp/Kyocera/HyPAS/1.0/Auth/Login", "{\"Mode\":\"retina\",\"Login\":\"jdoe\",\"Password\":null,\"Domain\":null}", deviceId: "KYO01");
			// An unknown mode gets a 400 whose Error names the reason and the parameter at fault,
			// mode, rather than a failed login.
			Assert.Equal(HttpStatusCode.BadRequest, status);
			Assert.Equal(("InvalidArgument", "mode"), (body.GetObject("Error").Get<string>("Reason"), body.GetObject("Error").Get<string>("Param")));
		}
	}
}
