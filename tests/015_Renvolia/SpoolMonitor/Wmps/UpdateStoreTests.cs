using System;
using System.IO;
using System.Linq;
using System.Text;
using Renvolia.Configuration;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
using Renvolia.Watchdoc.SpoolMonitor;
using Xunit;

namespace Renvolia.Tests.Watchdoc.SpoolMonitor.Wmps
{
	/// <summary>The update store of the server, over %data%/UpdateStore</summary>
	public class UpdateStoreTests : IDisposable
	{
		/// <summary>
		/// A prefix that marks this test's folders in the shared %data%/UpdateStore; Dispose
		/// deletes only folders that start with it.
		/// </summary>
		private readonly string m_prefix = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);

		public UpdateStoreTests()
		{
			Config.LoadEmpty();
		}

		public void Dispose()
		{
			Config.Unload();
			var store = Renvolia.Tools.PathEnv.MapPath("%data%/UpdateStore");
			if (Directory.Exists(store))
			{
				foreach (var folder in Directory.GetDirectories(store, m_prefix + "*")) Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void The_Store_Lists_The_Updates_Its_Folder_Holds_And_Refuses_A_Path_Outside_It()
		{
			var store = new WatchdocContext().UpdateStore;
			// one update left in the folder, one uploaded with its .ini
			Directory.CreateDirectory(Path.Combine(store.StorragePath, m_prefix + "-2024.1"));
			store.InitUpload(new UpdateViewModel { Directory = m_prefix + "-2024.2", IniFileName = "update.ini", IniFile = Encoding.ASCII.GetBytes("[update]\r\nversion=2024.2\r\n") }, "admin");

			// Filtered by the prefix, as the store may hold updates left by others.
			var updates = store.GetUpdates().Select(u => u.FolderName).Where(name => name.StartsWith(m_prefix)).OrderBy(name => name);
			Assert.Equal(new[] { m_prefix + "-2024.1", m_prefix + "-2024.2" }, updates);
			Assert.True(File.Exists(Path.Combine(store.StorragePath, m_prefix + "-2024.2", "update.ini")));

			// A Directory that climbs out through ".." is refused, and nothing is created beside
			// the store.
			Assert.Throws<ArgumentException>(() => store.InitUpload(new UpdateViewModel { Directory = "../" + m_prefix }, "admin"));
			Assert.False(Directory.Exists(Path.Combine(store.StorragePath, "..", m_prefix)));
		}
	}
}
