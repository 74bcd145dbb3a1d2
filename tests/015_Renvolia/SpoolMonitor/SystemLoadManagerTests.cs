using Renvolia.Watchdoc.SpoolMonitor;
using Xunit;

namespace Renvolia.Tests.Watchdoc.SpoolMonitor
{
	/// <summary>The load monitor that the server's start runs: it lists the processes of the machine, and counts its own as the server's</summary>
	public class SystemLoadManagerTests
	{
		[Fact]
		public void Start_Counts_The_Server_Process_Until_Stop()
		{
			SystemLoadManager.Start();
			try
			{
				Assert.NotEqual(SystemLoadManager.NoValue, SystemLoadManager.CurrentWatchdocLoad);
				Assert.True(SystemLoadManager.CurrentWatchdocMemory > 0);
			}
			finally
			{
				SystemLoadManager.Stop();
			}
			Assert.Equal(SystemLoadManager.NoValue, SystemLoadManager.CurrentWatchdocLoad);
		}
	}
}
