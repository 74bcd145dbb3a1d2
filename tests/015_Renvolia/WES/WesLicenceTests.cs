using System;
using System.IO;
using System.Threading.Tasks;
using Renvolia.Configuration;
using Renvolia.Tests.Watchdoc.Queues;
using Renvolia.Tests.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.WES;
using Xunit;

namespace Renvolia.Tests.WES
{
	/// <summary>The WES licence that a device session of a queue holding its own jobs asks for, on the server started in this process without a licence key</summary>
	public sealed class WesLicenceTests : IDisposable
	{
		private readonly string m_folder = Path.Combine(Path.GetTempPath(), "renvolia-wes-" + Guid.NewGuid().ToString("N"));
		private WatchdocContext m_context;

		public WesLicenceTests() => Directory.CreateDirectory(m_folder);

		public void Dispose()
		{
			m_context?.Stop();
			Config.Unload();
			try { Directory.Delete(m_folder, true); } catch (IOException) { }
		}

		[Fact]
		public async Task A_Job_Held_On_A_Queue_That_Prints_Itself_Is_Behind_The_Wes_Licence_That_The_Server_Lacks()
		{
			m_context = PrintSystem.StartServer(m_folder, PrintSystem.Queue("room", ServerProcess.FreePort(), "<netpod><box-enabled>true</box-enabled><box-id>ROOM01</box-id><netpod-profile>simu</netpod-profile></netpod>"),
				"<instances><instance id='simu' type='NetPod' wesversion='4'><auth><keyb enabled='true'><loginpwd_enabled>true</loginpwd_enabled></keyb></auth></instance></instances>");
			var queue = (PhysicalQueue) m_context.GetQueue("room");
			var job = await PrintSystem.Submit(queue, "asmith");
			Assert.Contains(job, queue.CustomOutput.Jobs);

			// every request of the device's session begins with this check, and the device is answered 401
			var session = Assert.IsAssignableFrom<WesDeviceSessionHandler>(queue.DeviceSessionHandler);
			Assert.False(session.CheckLicenseValidity());
		}
	}
}
