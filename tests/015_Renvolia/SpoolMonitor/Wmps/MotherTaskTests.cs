using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Configuration;
using Renvolia.Data;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
using Renvolia.Watchdoc.Servers;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.SpoolMonitor.Wmps;
using Xunit;

namespace Renvolia.Tests.Watchdoc.SpoolMonitor.Wmps
{
	/// <summary>The mother task that creates the queues of an import one after the other, logging each in its own operation; the master's check of its members' driver stores</summary>
	public class MotherTaskTests : IDisposable
	{
		private readonly string m_folder = Path.Combine(Path.GetTempPath(), "renvolia-mtk-" + Guid.NewGuid().ToString("N"));
		// a statistics database of its own, whose tables no other test's can be taken for
		private readonly string m_database = "wmps_" + Guid.NewGuid().ToString("N").Substring(0, 8);
		private readonly DbConnectionStringBuilder m_settings = new DbConnectionStringBuilder { ConnectionString = Environment.GetEnvironmentVariable("RENVOLIA_PGSQL") ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=renvolia;Database=renvolia" };

		public MotherTaskTests()
		{
			Directory.CreateDirectory(m_folder);
		}

		public void Dispose()
		{
			Config.Unload();
			Directory.Delete(m_folder, true);
			var proxy = Proxy((string) m_settings["Database"]);
			proxy.ExecuteNonQuery(proxy.CreateRawQuery("DROP DATABASE IF EXISTS " + m_database + " WITH (FORCE)"));
		}

		private SqlProxy Proxy(string database) => new SqlProxy(SqlServerType.PostgreSQL, (string) m_settings["Host"], int.Parse((string) m_settings["Port"]), null, database, (string) m_settings["Username"], (string) m_settings["Password"]);

		/// <summary>A single server, or the master of the domain given, whose statistics, in a database of their own, hold the shipped tables</summary>
		private async Task<WatchdocContext> StartServerAsync(string domains = null)
		{
			var proxy = Proxy((string) m_settings["Database"]);
			proxy.ExecuteNonQuery(proxy.CreateRawQuery("CREATE DATABASE " + m_database));
			var root = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(root, "Renvolia.csproj"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
			Proxy(m_database).ExecuteNonQuery(Proxy(m_database).CreateRawQuery(File.ReadAllText(Path.Combine(root, "015_Renvolia/src/Watchdoc/Statistics/stats.pgsql.sql"))));
			var config = File.ReadAllText(Path.Combine(root, "015_Renvolia/src/Watchdoc/Configuration/config.xml"))
				.Replace("<database>renvolia</database>", "<database>" + m_database + "</database>").Replace("<password>renvolia</password>", "<password>" + m_settings["Password"] + "</password>")
				.Replace("./data/DriverStore/", Path.Combine(m_folder, "DriverStore"));
			if (domains != null) config = config.Replace("<site-mode>SINGLE</site-mode>", "<site-mode>MASTER</site-mode>").Replace("</config>", domains + "</config>");
			File.WriteAllText(Path.Combine(m_folder, "config.xml"), config);
			Config.Load(Path.Combine(m_folder, "config.xml"));

			// as the server's start does: its configuration nodes, its statistics, its local server and its driver store
			var context = new WatchdocContext();
			context.SetupInternalConfig();
			context.Statistics.Init();
			if (domains == null) context.Server = new SingleServer(context);
			else
			{
				var master = new MasterServer(context);
				master.MasterDomainController.Load();
				context.Server = master;
			}
			await context.DriverStore.InitAsync(Config.GetString("general/driver-store-path"), CancellationToken.None);
			return context;
		}

		[Fact]
		public async Task A_Mother_Task_Starts_Its_Queues_In_Order_Follows_Them_And_Reports_Those_That_Fail()
		{
			DriverStoreTests.WriteDriver(Path.Combine(m_folder, "DriverStore"), "Acme", "v4", "Acme Laser 4000");
			var context = await StartServerAsync();
			var queues = new ImportQueuesValidity
			{
				ToCreate = new List<CreateQueueRequestImport>
				{
					new CreateQueueRequestImport { PrinterName = "HALL", Ip = "127.0.0.1", Model = "Acme Laser 4000", ServerId = "LOCAL" },
					new CreateQueueRequestImport { PrinterName = "ANNEX", Ip = "127.0.0.1", Model = "Acme Laser 4000", ServerId = "NOWHERE" },
					new CreateQueueRequestImport { PrinterName = "DESK", Ip = "127.0.0.1", Model = "Acme Laser 4000", ServerId = "LOCAL", DriverName = "Acme Laser 4000" },
				},
				// an update whose original queue is missing is a mistake that the task logs and skips
				ToUpdate = new List<(CreateQueueRequestImport, CreateQueueRequestImport)> { (new CreateQueueRequestImport { PrinterName = "LOBBY", Ip = "127.0.0.1", Model = "Acme Laser 4000", ServerId = "LOCAL" }, null) },
			};

			var result = context.WmpsQueueService.CreateOrUpdateQueuesMasterCommand(queues, "admin", CancellationToken.None);
			await context.WmpsQueueService.MotherTaskOrchestrator.RunningTasks[result.MotherOperationId].BackgroundTask;

			var logs = (await context.WmpsOperationService.GetLogs(result.MotherOperationId, CancellationToken.None)).OrderBy(l => l.Id).Select(l => (l.MessageTypeId, l.Message)).ToList();
			Assert.Equal("3 queues don't exist and will be created: HALL, ANNEX, DESK", logs[1].Message);
			// each queue that cannot start is reported in turn: no template for its model, no such server, an update without its original
			var failures = logs.Where(l => l.MessageTypeId == (int) MessageType.Failure).Select(l => l.Message).ToList();
			Assert.Equal(3, failures.Count);
			Assert.Contains("queue 'HALL'. Failed to get create queue params from create queue request. Error was: 'No printer template referencing printer model 'Acme Laser 4000' found.'", failures[0]);
			Assert.Contains("queue 'ANNEX'. Failed to get create queue params from create queue request. Error was: '[TargetServer] Did not find a matching server corresponding to (id:'NOWHERE'", failures[1]);
			Assert.StartsWith("Failed to StartUpdateQueueOperation for queue 'LOBBY'. Reason: 'Invalid model for printer update.", failures[2]);
			// the one that starts, by the driver it names, is created here and followed to its end: this machine has no Windows spooler, so it fails
			var started = logs.FindIndex(l => l.Message == "Started Create queue operation for 'DESK' on server 'LOCAL'");
			Assert.True(started > logs.FindIndex(l => l.Message == failures[1]), string.Join("\n", logs));
			Assert.Contains(logs.Skip(started), l => l.Message.StartsWith("[STEP 4/4][Status: FAILURE][LOCAL][DESK][Acme Laser 4000] Operation ", StringComparison.Ordinal));
			Assert.Equal("Operation done. ", logs[logs.Count - 1].Message);
			// the task ran to its end: closed as completed, its queues' failures being reported, not thrown
			Assert.Equal(((int) OperationStep.Completed, Const.STATUS_OP_SUCCESS), await context.WmpsOperationService.GetOperationAdvancementTask(result.MotherOperationId, CancellationToken.None));
		}

		[Fact]
		public async Task The_Feedbacks_Of_An_Operation_Are_Logged_In_Order_Past_One_That_Fails()
		{
			var context = await StartServerAsync();
			var operationId = Guid.NewGuid();

			// a task report's warning, a feedback of a type that no one handles, then an error
			context.WmpsPsFeedbackHandlerService.ReceivePSFeedback(new PowerShellFeedback(0, operationId, "[Install] [WARNING]", "INSTALLQUEUE_INFO", "LOCAL", 4, FeedbackType.CreateQueueWarning), CancellationToken.None);
			context.WmpsPsFeedbackHandlerService.ReceivePSFeedback(new PowerShellFeedback(1, operationId, "?", "INSTALLQUEUE_INFO", "LOCAL", 4, (FeedbackType) 99), CancellationToken.None);
			context.WmpsPsFeedbackHandlerService.ReceivePSFeedback(new PowerShellFeedback(2, operationId, "Access denied", "INSTALLQUEUE_INFO", "LOCAL", 5, FeedbackType.CreateQueueError), CancellationToken.None);

			var logs = new List<string>();
			for (int i = 0; i < 50 && (logs = (await context.WmpsOperationService.GetLogs(operationId, CancellationToken.None)).OrderBy(l => l.Id).Select(l => l.Message).ToList()).Count < 2; i++) await Task.Delay(100);
			Assert.Equal(new[] { "[LOCAL] [0] [Install] [WARNING]", "[LOCAL] [2] Access denied" }, logs);
		}

		[Fact]
		public async Task The_Check_Of_The_Driver_Stores_Finds_A_Member_That_Holds_The_Masters_Drivers_Synchronized()
		{
			// the member, started by its own program, holds the driver of the master's store
			DriverStoreTests.WriteDriver(Path.Combine(m_folder, "DriverStore"), "Acme", "v4", "Acme Laser 4000");
			DriverStoreTests.WriteDriver(Path.Combine(m_folder, "MemberStore"), "Acme", "v4", "Acme Laser 4000");
			using var member = new ServerProcess(config => config.SelectSingleNode("config/general/driver-store-path").InnerText = Path.Combine(m_folder, "MemberStore"));
			var context = await StartServerAsync("<domains><domain><domain-info id=\"DOMAIN\"><primary-server>LOCAL</primary-server></domain-info><master><slaves><slave id=\"MEMBER\" guid=\"g-1\"><uri>http://127.0.0.1:" + member.PlainPort + "/</uri></slave></slaves></master></domain></domains>");

			var operationId = await context.DriverStore.CheckDriverStoreSynchroMasterCommand(false, new List<string> { "MEMBER" }, "admin", CancellationToken.None);

			// the check runs in the background, until its operation is completed
			var state = (StepId: 0, StatusId: 0);
			for (int i = 0; i < 150 && (state = await context.WmpsOperationService.GetOperationAdvancementTask(operationId, CancellationToken.None)).StepId != (int) OperationStep.Completed; i++) await Task.Delay(200);
			var logs = (await context.WmpsOperationService.GetLogs(operationId, CancellationToken.None)).OrderBy(l => l.Id).Select(l => l.Message).ToList();
			Assert.True(state == ((int) OperationStep.Completed, Const.STATUS_OP_SUCCESS), string.Join("\n", logs));
			Assert.Contains("Server: 'MEMBER' is correctly synched!", logs);
		}
	}
}
