using System.Net;
using System.Threading.Tasks;
using System.Xml;
using Xunit;

namespace Renvolia.Tests.WES
{
	/// <summary>The texts that the terminals' screens read from the language packs that the server ships for its default culture (fr-FR)</summary>
	[Collection(WesServer.Collection)]
	public class LanguagePackTests
	{
		private readonly WesServer m_server;

		public LanguagePackTests(WesServer server) => m_server = server;

		[Fact]
		public async Task Terminal_Screens_Show_The_Messages_Of_The_Shipped_Packs_In_French()
		{
			// the login screen that a Brother device asks for, titled from the server's own pack (service)
			var (status, text) = await m_server.Get("/dsp/Brother/2.0/Xml/Login?queueId=bro1");
			Assert.True(status == HttpStatusCode.OK, text);
			var screen = new XmlDocument();
			screen.LoadXml(text);
			Assert.Equal("Connexion", screen.SelectSingleNode("//UiScreen/Title").InnerText);

			// the label and description of the button that a Xerox device shows for the server's application, from the pack of the WES 2.0 terminals (wes)
			(status, text) = await m_server.Get("/dsp/Xerox/EIP/2.0/xrx1/Web/Desc");
			Assert.True(status == HttpStatusCode.OK, text);
			var desc = new XmlDocument();
			desc.LoadXml(text);
			Assert.Equal(("Mes impressions", "Libérez vos impressions en attente."), (desc.SelectSingleNode("displayText/label").InnerText, desc.SelectSingleNode("displayText/description").InnerText));
		}
	}
}
