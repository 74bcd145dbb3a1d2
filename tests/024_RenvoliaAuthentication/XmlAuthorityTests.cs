/*
 * Tests the file-based authorities of AuthManager: the XML user directory, the alias directory
 * that maps names onto another directory's users, and the meta directory that searches several
 * directories in turn. Each test writes user repositories and a configuration into a fresh
 * temporary folder, loads it into the global Config, then initialises an AuthManager. It logs
 * users in or looks them up, and calls Shutdown in a finally block. Start builds most of these
 * setups from a directories fragment with $USERS and $USERS2 placeholders.
 */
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

			// An empty service container is enough here, since the XML authority is configured
			// only through Config.
			var auth = new AuthManager(new ServiceContainer());
			auth.Init();
			try
			{
				var token = Token.Create();
				Assert.True(auth.Login(token, LoginOptions.MustValidatePassword, "jdoe", "corp", "s3cret"));
				Assert.Equal("jdoe", token.Name);
				// A successful login must turn the token into a named, non-anonymous one.
				Assert.False(token.IsAnonymous);

				Assert.Throws<SecurityException>(() => auth.Login(Token.Create(), LoginOptions.MustValidatePassword, "jdoe", "corp", "guess"));
				Assert.Throws<SecurityException>(() => auth.Login(Token.Create(), LoginOptions.MustValidatePassword, "nobody", "corp", "s3cret"));
			}
			finally
			{
				auth.Shutdown();
			}
		}

		[Fact]
		public void A_Session_Token_Is_Refused_Once_Its_Lease_Has_Expired()
		{
			var auth = Start("<directory id=\"corp\"><authority>XMLAUTH</authority><repository-path>$USERS</repository-path></directory>",
				"<user id=\"jdoe\"><password>s3cret</password></user>");
			try
			{
				var token = Token.Create();
				Assert.True(auth.Login(token, LoginOptions.MustValidatePassword, "jdoe", "corp", "s3cret"));
				// RegisterToken makes the token retrievable by its key, and GetToken must hand
				// back the same instance.
				auth.RegisterToken(token);
				Assert.Same(token, auth.GetToken(token.Key));

				// the lease ran out before the next call, and no purge has passed yet
				token.Expires = DateTime.Now.AddMinutes(-1);
				// GetToken must check the expiry itself, since no purge has run to remove the
				// token.
				Assert.Throws<SecurityException>(() => auth.GetToken(token.Key));
			}
			finally
			{
				auth.Shutdown();
			}
		}

		[Fact]
		public void Alias_Directory_Logs_An_Alias_In_As_The_User_Of_The_Directory_That_It_Names()
		{
			var folder = NewFolder();
			var aliases = Path.Combine(folder, "aliases.txt");
			// the documented forms: "alias=DIRECTORY/user" and "alias=DIRECTORY\user"
			File.WriteAllText(aliases, "guest=corp/jdoe\nvisitor=corp\\jdoe\n");
			// The alias file, users.xml and users2.xml share one folder. main gets no users, so
			// jdoe exists only in corp, and the aliases name corp explicitly.
			var auth = Start("<default-directory>main</default-directory>"
				+ "<directory id=\"corp\"><authority>XMLAUTH</authority><repository-path>$USERS</repository-path></directory>"
				+ "<directory id=\"main\"><authority>XMLAUTH</authority><repository-path>$USERS2</repository-path></directory>"
				+ "<directory id=\"guests\"><authority>ALIASAUTH</authority><repository-path>" + aliases + "</repository-path></directory>",
				"<user id=\"jdoe\"><fullName>John Doe</fullName></user>", "", folder);
			try
			{
				foreach (var alias in new[] { "guest", "visitor" })
				{
					var token = Token.Create();
					// LoginOptions.Default is used with no password; both alias forms must resolve
					// to corp's jdoe and carry his full name.
					Assert.True(auth.Login(token, LoginOptions.Default, alias, "guests"));
					Assert.Equal("jdoe", token.Name);
					Assert.Equal("John Doe", token.FullName);
				}
			}
			finally
			{
				auth.Shutdown();
			}
		}

		[Fact]
		public void Meta_Directory_Gives_The_User_Of_The_First_Directory_That_Knows_Him()
		{
			// jdoe exists in both corp (John Doe) and main (Jane Doe), and asmith only in main.
			// The subdirectory order, corp then main, decides which jdoe is returned.
			var auth = Start("<directory id=\"corp\"><authority>XMLAUTH</authority><repository-path>$USERS</repository-path></directory>"
				+ "<directory id=\"main\"><authority>XMLAUTH</authority><repository-path>$USERS2</repository-path></directory>"
				+ "<directory id=\"all\"><authority>METAAUTH</authority><meta><subdirectories><directory>corp</directory><directory>main</directory></subdirectories></meta></directory>",
				"<user id=\"jdoe\"><fullName>John Doe</fullName></user>", "<user id=\"jdoe\"><fullName>Jane Doe</fullName></user><user id=\"asmith\"><fullName>Ann Smith</fullName></user>");
			try
			{
				var all = auth.GetDirectory("all");
				Assert.Equal("John Doe", all.GetUserInfo("jdoe", LoginOptions.Default).FullName);
				Assert.Equal("Ann Smith", all.GetUserInfo("asmith", LoginOptions.Default).FullName);
			}
			finally
			{
				auth.Shutdown();
			}
		}

		private static string NewFolder()
		{
			var folder = Path.Combine(Path.GetTempPath(), "auth-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}

		/// <summary>Starts the authentication of a configuration whose directories are <paramref name="directories"/>, where $USERS and $USERS2 stand for XML repositories of <paramref name="users"/> and <paramref name="users2"/></summary>
		private static AuthManager Start(string directories, string users, string users2 = "", string folder = null)
		{
			// Without a folder, each call writes into a new temporary folder.
			folder ??= NewFolder();
			var repository = Path.Combine(folder, "users.xml");
			File.WriteAllText(repository, "<directory><users>" + users + "</users></directory>");
			var repository2 = Path.Combine(folder, "users2.xml");
			File.WriteAllText(repository2, "<directory><users>" + users2 + "</users></directory>");

			var config = new XmlDocument();
			// "$USERS2" is replaced first because "$USERS" is its prefix. Done the other way
			// round, "$USERS2" would become the users.xml path followed by "2".
			config.LoadXml("<config><directories>" + directories.Replace("$USERS2", repository2).Replace("$USERS", repository) + "</directories></config>");
			var path = Path.Combine(folder, "config.xml");
			config.Save(path);
			Config.Load(path);

			var auth = new AuthManager(new ServiceContainer());
			auth.Init();
			return auth;
		}
	}
}
