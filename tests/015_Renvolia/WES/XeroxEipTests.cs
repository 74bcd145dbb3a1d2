using System;
using System.Xml;
using Renvolia.WES.Xerox.EIP;
using Xunit;

namespace Renvolia.Tests.WES.Xerox
{
	/// <summary>The AccessAllowed answer that a Xerox EIP device gets for a user that logged in</summary>
	public class XeroxEipTests
	{
		[Fact]
		public void Access_Allowed_Names_The_User_And_How_It_Was_Authenticated()
		{
			var allowed = new XeroxAccessAllowedType
			{
				NetworkUserName = "jdoe",
				AuthenticationType = XrxAuthenticationType.xeLDAP,
				AcctUserId = "1234",
			};

			var xml = new XmlDocument();
			// GetBody returns the message's XML, which is parsed here to check it element by
			// element.
			xml.LoadXml(allowed.AccessAllowed.GetBody());
			var root = xml.DocumentElement;

			Assert.Equal("AccessAllowed", root.Name);
			Assert.Equal("jdoe", root["NetworkUserName"].InnerText);
			Assert.Equal("xeLDAP", root["AuthenticationType"].InnerText);
			// The element is named AcctUserID although the property is AcctUserId.
			Assert.Equal("1234", root["AcctUserID"].InnerText);
			// an empty password is left out rather than sent blank
			Assert.Null(root["NetworkPassword"]);
		}

		[Fact]
		public void Access_Allowed_Without_User_Is_Refused()
		{
			var allowed = new XeroxAccessAllowedType { NetworkPassword = "secret" };
			// A password alone does not make the answer valid; the user name is required.
			Assert.False(allowed.IsValid);
			// Reading AccessAllowed on an invalid answer throws instead of building it.
			Assert.Throws<InvalidOperationException>(() => allowed.AccessAllowed);
		}

		[Fact]
		public void Prompt_Asks_For_The_Field_With_The_Optional_Parts_That_Are_Set()
		{
			var prompt = new XeroxPromptType("Watchdoc", "PIN code", "pin") { MaskInput = true };

			var xml = new XmlDocument();
			xml.LoadXml(prompt.Prompt.GetBody());
			var root = xml.DocumentElement;

			Assert.Equal("Prompt", root.Name);
			Assert.Equal("Watchdoc", root["WindowTitle"].InnerText);
			Assert.Equal("PIN code", root["FieldName"].InnerText);
			Assert.Equal("pin", root["FieldID"].InnerText);
			// The flag is written in lower case, as XML booleans are.
			Assert.Equal("true", root["MaskInput"].InnerText);
			// Optional parts that were left unset are not written.
			Assert.Null(root["ShortMessage"]);
			Assert.Null(root["DefaultValue"]);

			// the numeric prompt needs its text as well
			Assert.Throws<InvalidOperationException>(() => new XeroxNumericPromptType("Watchdoc", "Code", "code", null).Prompt);
		}
	}
}
