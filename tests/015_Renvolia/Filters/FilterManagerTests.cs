using System;
using System.IO;
using System.Linq;
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Watchdoc.SpoolMonitor;
using Xunit;

namespace Renvolia.Tests.Watchdoc.Filters
{
	/// <summary>The roles and filters of the configuration, loaded by the server's filter manager, give a user the rights they set</summary>
	public class FilterManagerTests : IDisposable
	{
		private readonly string m_folder = Path.Combine(Path.GetTempPath(), "renvolia-filters-" + Guid.NewGuid().ToString("N"));

		public FilterManagerTests()
		{
			Directory.CreateDirectory(m_folder);
		}

		public void Dispose()
		{
			Config.Unload();
			Directory.Delete(m_folder, true);
		}

		/// <summary>Staff are the users of domain CORP; bosses are the staff whose name starts with "boss"</summary>
		private WatchdocContext Start()
		{
			var path = Path.Combine(m_folder, "config.xml");
			File.WriteAllText(path, "<config><filters>"
				+ "<filter id='ROLE_STAFF'><rules type='reject'><rule action='userIsInDomain' param='CORP' yes='accept'/></rules></filter>"
				+ "<filter id='ROLE_BOSS'><rules type='reject'><rule action='userIsRole' param='ROLE_STAFF' yes='continue' no='reject'/><rule action='userNameMatch' param='boss*'/></rules></filter>"
				+ "<filter id='BROKEN'><rules type='sometimes'/></filter>"
				+ "</filters></config>");
			Config.Load(path);
			var context = new WatchdocContext();
			// as the server's start does: its configuration nodes, language pack and local server, then its filters
			context.SetupInternalConfig();
			context.WmlInit();
			context.Server = context.CreateLocalServer();
			context.Filters.Init();
			return context;
		}

		private static Token User(string domain, string name)
		{
			var token = Token.Create();
			token.Domain = domain;
			token.Name = name;
			token.Account = domain + "\\" + name;
			token.IsAnonymous = false;
			return token;
		}

		[Fact]
		public void A_User_Has_The_Roles_Whose_Rules_Accept_Him()
		{
			var filters = Start().Filters;
			var staff = User("CORP", "jdoe");
			var boss = User("CORP", "bossman");

			Assert.True(filters.CheckRole(staff, "ROLE_STAFF"));
			Assert.False(filters.CheckRole(staff, "ROLE_BOSS"));
			Assert.True(filters.CheckRole(boss, "ROLE_BOSS"));
			Assert.Equal(new[] { "ROLE_BOSS", "ROLE_STAFF" }, filters.ListUserRoles(boss, false).Select(f => f.Id).OrderBy(id => id));
			// a boss's name outside the staff's domain is rejected by the first rule
			Assert.False(filters.RolesCheck(User("HOME", "bossman"), "ROLE_BOSS"));
		}

		[Fact]
		public void System_Filters_Tell_Users_From_Anonymous_And_Unknown_Names_Are_Refused()
		{
			var context = Start();
			var filters = context.Filters;

			Assert.True(filters.Match("$ISUSER", User("CORP", "jdoe")));
			Assert.True(filters.Match("$ISANONYMOUS", null));
			Assert.False(filters.Match("$ISCOLOR", User("CORP", "jdoe")));
			Assert.Throws<ArgumentException>(() => filters.Match("$ISPURPLE", User("CORP", "jdoe")));
			Assert.Throws<ArgumentException>(() => filters.CheckRole(User("CORP", "jdoe"), "ROLE_NOBODY"));
			// a filter of an unknown type is left out; the default administrators' role is created
			Assert.Null(filters.GetFilter("BROKEN"));
			Assert.NotNull(filters.GetFilter("$ROLE_ADMIN"));
		}
	}
}
