/*
 * Each test writes a minimal configuration for a master server whose domain syncs its members in a
 * given mode, loads it globally, and builds a WatchdocContext with a MasterServer as StartMaster
 * does. The mail box keeps operations per member server id, which is random for each test, and
 * Dispose deletes that member's data under %data% together with the test folder and the loaded
 * configuration.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Configuration;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.Servers;
using Renvolia.Watchdoc.SpoolMonitor;
using Xunit;

namespace Renvolia.Tests.Watchdoc.SpoolMonitor.Wmps
{
	/// <summary>The mail box in which a domain master keeps the operations of its member servers</summary>
	public class MailBoxTests : IDisposable
	{
		private readonly string m_folder = Path.Combine(Path.GetTempPath(), "renvolia-mbx-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Eight random hex digits give each test a member id, and so an operations folder, of its
		/// own.
		/// </summary>
		private readonly string m_serverId = "slave-" + Guid.NewGuid().ToString("N").Substring(0, 8);

		public MailBoxTests()
		{
			Directory.CreateDirectory(m_folder);
		}

		public void Dispose()
		{
			Config.Unload();
			Directory.Delete(m_folder, true);
			// The mail box persists outside m_folder, under the folder %data% maps to, so this
			// member's folder is removed on its own.
			var operations = Path.Combine(Renvolia.Tools.PathEnv.MapPath("%data%"), "MailBox.jsdb", "Operations", m_serverId);
			if (Directory.Exists(operations)) Directory.Delete(operations, true);
		}

		/// <summary>A domain master whose domain syncs its members by mail box, kept in the given storage</summary>
		private WatchdocContext StartMaster(string storageMode, string syncMode = "MailBox")
		{
			var path = Path.Combine(m_folder, "config.xml");
			// site-mode MASTER together with primary-server MASTER makes the local server the
			// domain's primary; sync-mode and storage-mode come from the arguments.
			File.WriteAllText(path, "<config><server><local id=\"MASTER\"><site-mode>MASTER</site-mode></local></server><domains><domain><domain-info id=\"DOMAIN\"><primary-server>MASTER</primary-server><sync-mode>" + syncMode + "</sync-mode><mode-mailbox><storage-mode>" + storageMode + "</storage-mode></mode-mailbox></domain-info></domain></domains></config>");
			Config.Load(path);
			// as the server's start does: its configuration nodes, then the local server that site-mode names
			var context = new WatchdocContext();
			context.SetupInternalConfig();
			var master = new MasterServer(context);
			// The domain controller loads the domains of the configuration loaded just above,
			// before the master becomes the context's server.
			master.MasterDomainController.Load();
			context.Server = master;
			return context;
		}

		[Fact]
		public async Task A_Message_Left_For_A_Member_Server_Is_Returned_Once()
		{
			var context = StartMaster("Disk");
			var mailBox = context.MailBoxService;
			// Init must run before Enqueue; IsInit confirms that it did.
			await mailBox.Init(CancellationToken.None);
			Assert.True(mailBox.IsInit);

			await mailBox.Enqueue("op-1", m_serverId, 81, "admin", JsonObject.FromObject(new { update = "2024.2" }), CancellationToken.None);

			// The operations read back are keyed by their operation id; reading does not remove
			// them, and Dequeue does, so the final read is empty.
			var waiting = await mailBox.ReadOperations(m_serverId, CancellationToken.None);
			Assert.Equal("op-1", Assert.Single(waiting.Keys));
			var message = await mailBox.Dequeue(m_serverId, "op-1", CancellationToken.None);
			Assert.Equal(81, message.OperationType);
			Assert.Equal("admin", message.User);
			Assert.Equal("2024.2", message.Data.Get<string>("update"));
			Assert.Empty(await mailBox.ReadOperations(m_serverId, CancellationToken.None));
			await mailBox.Stop();
		}

		[Fact]
		public async Task In_Memory_And_On_Disk_The_Messages_Outlive_A_Restart_Of_The_Mail_Box()
		{
			var mailBox = StartMaster("MemoryAndDisk").MailBoxService;
			await mailBox.Init(CancellationToken.None);
			// Both the user and the data are null here.
			await mailBox.Enqueue("op-1", m_serverId, 82, null, null, CancellationToken.None);

			await mailBox.ReInit(CancellationToken.None);

			Assert.True(mailBox.IsInit);
			var message = Assert.Single(await mailBox.ReadOperations(m_serverId, CancellationToken.None)).Value;
			Assert.Equal(82, message.OperationType);
			// The user that was enqueued as null reads back as "pnp".
			Assert.Equal("pnp", message.User);
			Assert.NotNull(await mailBox.Dequeue(m_serverId, "op-1", CancellationToken.None));
			await mailBox.Stop();
		}

		[Fact]
		public async Task A_Domain_That_Syncs_Both_Ways_Has_No_Mail_Box_To_Leave_A_Message_In()
		{
			var mailBox = StartMaster("Disk", "Bidirectional").MailBoxService;
			await mailBox.Init(CancellationToken.None);

			// With Bidirectional sync, Init leaves the mail box uninitialized: Enqueue throws
			// while Dequeue returns null.
			Assert.False(mailBox.IsInit);
			await Assert.ThrowsAsync<InvalidOperationException>(() => mailBox.Enqueue("op-1", m_serverId, 81, "admin", null, CancellationToken.None));
			Assert.Null(await mailBox.Dequeue(m_serverId, "op-1", CancellationToken.None));
		}
	}
}
