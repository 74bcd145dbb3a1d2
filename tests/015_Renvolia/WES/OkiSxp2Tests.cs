/*
 * Builds the sXP-2 request that sets the logged-in user, wraps it in a SOAP 1.1 envelope and reads
 * it back with namespace-qualified XPath; a login without a password must throw.
 */
using System;
using System.Xml;
using Renvolia.WES.Oki.sXP2;
using Xunit;

namespace Renvolia.Tests.WES.Oki
{
	/// <summary>The sXP-2 requests that log a user in on an Oki device's panel, as the device reads them</summary>
	public class OkiSxp2Tests
	{
		private const string NS = "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement";

		[Fact]
		public void Logged_In_User_Request_Names_The_User_On_The_Panel()
		{
			var envelope = OkisXP2MessageBuilder.SetLoggedInUser("session-1", "j<doe>").ToSoap11Envelope();

			var xml = new XmlDocument();
			xml.LoadXml(envelope);
			var ns = new XmlNamespaceManager(xml.NameTable);
			ns.AddNamespace("o", NS);
			var request = xml.SelectSingleNode("//o:setLoggedInUserRequest", ns);

			Assert.NotNull(request);
			// The angle brackets of j<doe> must be escaped in the envelope, or LoadXml rejects it
			// and InnerText cannot give them back.
			Assert.Equal("j<doe>", request.SelectSingleNode("o:userId/o:userName", ns).InnerText);
			Assert.Equal("Local", request.SelectSingleNode("o:userId/o:userType", ns).InnerText);
			Assert.Equal("Panel", request.SelectSingleNode("o:accessPath", ns).InnerText);
			Assert.Equal("session-1", request.SelectSingleNode("o:sessionId", ns).InnerText);
		}

		[Fact]
		public void Login_Without_Password_Is_Refused()
		{
			// ThrowsAny also passes on ArgumentNullException or any other subclass of
			// ArgumentException.
			Assert.ThrowsAny<ArgumentException>(() => OkisXP2MessageBuilder.Login("admin", null));
		}
	}
}
