using System;
using System.ComponentModel.Design;
using System.IO;
using System.Security;
using System.Xml;
using Renvolia.Authentication;
using Renvolia.Configuration;
using Xunit;

namespace Renvolia.Tests.Authentication
{
	public class XmlAuthorityTests
	{
		[Fact]
		public void Xml_Directory_Logs_A_User_In_And_Refuses_A_Wrong_Password()
		{
			var folder = Path.Combine(Path.GetTempPath(), "auth-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			var repository = Path.Combine(folder, "users.xml");
			File.WriteAllText(repository, "<directory><users><user id=\"jdoe\"><password>s3cret</password><fullname>John Doe</fullname></user></users></directory>");

			var config = new XmlDocument();
			config.LoadXml("<config><directories><directory id=\"corp\"><authority>XMLAUTH</authority><repository-path>" + repository + "</repository-path></directory></directories></config>");
			var path = Path.Combine(folder, "config.xml");
			config.Save(path);
			Config.Load(path);

			var auth = new AuthManager(new ServiceContainer());
			auth.Init();
			try
			{
				var token = Token.Create();
				Assert.True(auth.Login(token, LoginOptions.MustValidatePassword, "jdoe", "corp", "s3cret"));
				Assert.Equal("jdoe", token.Name);
				Assert.False(token.IsAnonymous);

				Assert.Throws<SecurityException>(() => auth.Login(Token.Create(), LoginOptions.MustValidatePassword, "jdoe", "corp", "guess"));
				Assert.Throws<SecurityException>(() => auth.Login(Token.Create(), LoginOptions.MustValidatePassword, "nobody", "corp", "s3cret"));
			}
			finally
			{
				auth.Shutdown();
			}
		}
	}
}
