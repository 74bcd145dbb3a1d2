using System;
using System.IO;
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Watchdoc.SpoolMonitor;
using Xunit;

namespace Renvolia.Tests.Watchdoc.Profiles
{
	/// <summary>A queue's usage profile, then the server's, give a user the rights that the conditions of their roles set</summary>
	public class ProfileChainTests : IDisposable
	{
		private readonly string m_folder = Path.Combine(Path.GetTempPath(), "renvolia-profiles-" + Guid.NewGuid().ToString("N"));

		public ProfileChainTests()
		{
			Directory.CreateDirectory(m_folder);
		}

		public void Dispose()
		{
			Config.Unload();
			Directory.Delete(m_folder, true);
		}

		/// <summary>Staff (domain CORP) may not print in colour on the queue; guests (domain HOME) may not use it</summary>
		private WatchdocContext Start()
		{
			var path = Path.Combine(m_folder, "config.xml");
			File.WriteAllText(path, "<config><filters>"
				+ "<filter id='ROLE_STAFF'><rules type='reject'><rule action='userIsInDomain' param='CORP' yes='accept'/></rules></filter>"
				+ "<filter id='ROLE_GUESTS'><rules type='reject'><rule action='userIsInDomain' param='HOME' yes='accept'/></rules></filter>"
				+ "</filters><profiles><profile id='P_QUEUE'><template-id>PT_QUEUE_USAGE</template-id><conditions>"
				+ "<condition filter='ROLE_STAFF'><rights color='deny'/></condition><condition filter='ROLE_GUESTS'><rights access='deny'/></condition>"
				+ "</conditions></profile></profiles></config>");
			Config.Load(path);
			// as the server's start does: its configuration nodes, language pack and local server, its roles, then its profiles
			var context = new WatchdocContext();
			context.SetupInternalConfig();
			context.WmlInit();
			context.Server = context.CreateLocalServer();
			context.Filters.Init();
			context.Profiles.Init();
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
		public void The_Queue_Profile_Decides_First_And_The_Server_Profile_Decides_The_Rest()
		{
			var context = Start();
			var chain = new ProfileChain(ProfileManager.TemplateQueueUsage);
			chain.Add(ProfileScope.Queue, context.Profiles.GetProfile("P_QUEUE", required: true));
			chain.Add(ProfileScope.Server, context.Profiles.GetProfile(ProfileManager.ProfileServerQueueUsage, required: true));

			var staff = chain.ComputeUserRights(context, User("CORP", "jdoe"));
			Assert.True(staff.HasRight(Rights.Access));
			Assert.True(staff.HasRight(Rights.Print));
			Assert.False(staff.HasRight(Rights.Color));
			Assert.Equal("P_QUEUE", staff.GetRight(Rights.Color).ProfileId);
			// the server's default profile allows all but administration
			Assert.Equal(ProfileManager.ProfileServerQueueUsage, staff.GetRight(Rights.Print).ProfileId);
			Assert.False(staff.HasRight(Rights.Admin));

			Assert.True(chain.ComputeUserRights(context, User("OTHER", "jdoe")).HasRight(Rights.Color));

			// a user refused access is refused every right, by the profile that refused access
			var guest = chain.ComputeUserRights(context, User("HOME", "guest"));
			Assert.False(guest.HasRight(Rights.Print));
			Assert.Equal("P_QUEUE", guest.GetRight(Rights.Print).ProfileId);
		}

		[Fact]
		public void Without_Profile_Everything_Is_Refused_And_An_Unknown_Template_Is_An_Error()
		{
			var context = Start();

			var nobody = new ProfileChain(ProfileManager.TemplateQueueUsage).ComputeUserRights(context, User("CORP", "jdoe"));
			Assert.False(nobody.HasRight(Rights.Access));
			Assert.False(nobody.HasRight(Rights.Print, grantedIfUndefined: true));
			Assert.Throws<InvalidOperationException>(() => new ProfileChain("PT_NONE").ComputeUserRights(context, User("CORP", "jdoe")));
		}
	}
}
