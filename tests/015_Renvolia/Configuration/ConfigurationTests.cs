using System;
using System.IO;
using Renvolia.Configuration;
using Xunit;

namespace Renvolia.Tests.Watchdoc.Configuration
{
	/// <summary>The configuration file the server starts with, and the typed sections that the server writes into it</summary>
	/// <remarks>Config is one static document: these tests stay in one class so that they never run side by side</remarks>
	public class ConfigurationTests : IDisposable
	{
		private readonly string m_folder = Path.Combine(Path.GetTempPath(), "renvolia-cfg-" + Guid.NewGuid().ToString("N"));

		public ConfigurationTests()
		{
			Directory.CreateDirectory(m_folder);
		}

		public void Dispose()
		{
			Config.Unload();
			Directory.Delete(m_folder, true);
		}

		/// <summary>Copy of the shipped config.xml, so that saving never touches the sources</summary>
		private string CopyShippedFile()
		{
			var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			while (!File.Exists(Path.Combine(dir.FullName, "015_Renvolia", "src", "Watchdoc", "Configuration", "config.xml"))) dir = dir.Parent;
			var path = Path.Combine(m_folder, "config.xml");
			File.Copy(Path.Combine(dir.FullName, "015_Renvolia", "src", "Watchdoc", "Configuration", "config.xml"), path);
			return path;
		}

		[Fact]
		public void Shipped_File_Loads_As_A_Valid_Single_Server_On_Loopback()
		{
			Config.Load(CopyShippedFile());

			Assert.True(Config.IsValid);
			Assert.Equal("SINGLE", Config.GetString("server/local/site-mode"));
			Assert.Equal("127.0.0.1", Config.GetString("dsp/web/server-bind-address"));
			Assert.Equal("PGSQL", Config.GetString("stats/stats-config/statssql/dbmtype"));
			Assert.Equal(5432, Config.GetInt("stats/stats-config/statssql/port", 0));
			Assert.Equal("renvolia", Config.GetString("stats/stats-config/statssql/database"));
		}

		[Fact]
		public void Change_Is_Saved_And_Read_Back_After_A_Reload()
		{
			var path = CopyShippedFile();
			Config.Load(path);
			Config.SetInt("dsp/web/plain-port", 6054);
			Config.Save();

			Config.Reload();

			Assert.True(Config.IsValid);
			Assert.Equal(6054, Config.GetInt("dsp/web/plain-port", 0));
			Assert.Equal("SINGLE", Config.GetString("server/local/site-mode"));
		}

		[Fact]
		public void File_Without_Its_Config_Root_Is_Refused()
		{
			var path = Path.Combine(m_folder, "settings.xml");
			File.WriteAllText(path, "<settings><server><local id=\"LOCAL\"><site-mode>SINGLE</site-mode></local></server></settings>");

			Assert.Throws<SiouxConfigurationException>(() => Config.Load(path));
			Assert.False(Config.IsValid);

			Assert.False(Config.TryLoad(Path.Combine(m_folder, "missing.xml"), out var error));
			Assert.IsType<SiouxConfigurationException>(error);

			File.WriteAllText(path, "<config><server>");
			Assert.Throws<SiouxConfigurationException>(() => Config.Load(path));
			Assert.False(Config.IsValid);
		}

		[Fact]
		public void Reload_Is_Refused_While_A_Deferred_Save_Is_Pending()
		{
			Config.Load(CopyShippedFile());
			Config.IsDeferredSaveAllowed = true;
			try
			{
				Config.SetInt("dsp/web/plain-port", 6055);
				Config.SaveLater();
				Assert.True(Config.IsSavePending);

				Assert.Throws<InvalidOperationException>(() => Config.Reload());

				Config.SaveIfPending();
				Config.Reload();
				Assert.Equal(6055, Config.GetInt("dsp/web/plain-port", 0));
			}
			finally
			{
				Config.IsDeferredSaveAllowed = false;
			}
		}
	}
}
