/*
 * Tests the static Config document: loading, typed section builders, saving and reloading, and
 * validation. Each test owns a temporary folder that the constructor creates and Dispose removes,
 * and Dispose also unloads Config so the next test never sees a document left loaded. Tests that
 * read real values copy the shipped file into the folder and load the copy. The others start from
 * LoadEmpty and append a builder's output under the root. Builder tests check the values they set,
 * the defaults a builder writes for unset properties, and the messages its validation produces.
 */
using System;
using System.IO;
using System.Xml;
using Renvolia.Configuration;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Configuration;
using Xunit;

namespace Renvolia.Tests.Watchdoc.Configuration
{
	/// <summary>The configuration file the server starts with, and the typed sections that the server writes into it</summary>
	/// <remarks>Config is one static document: these tests stay in one class so that they never run side by side</remarks>
	public class ConfigurationTests : IDisposable
	{
		/// <summary>
		/// A new GUID for each instance; xUnit builds a new instance for every test, so no two
		/// tests share a folder.
		/// </summary>
		private readonly string m_folder = Path.Combine(Path.GetTempPath(), "renvolia-cfg-" + Guid.NewGuid().ToString("N"));

		public ConfigurationTests()
		{
			Directory.CreateDirectory(m_folder);
		}

		public void Dispose()
		{
			// Unloading first means the document this test loaded or edited is not visible to the
			// next test.
			Config.Unload();
			Directory.Delete(m_folder, true);
		}

		/// <summary>Copy of the shipped config.xml, so that saving never touches the sources</summary>
		private string CopyShippedFile()
		{
			var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			while (!File.Exists(Path.Combine(dir.FullName, "015_Renvolia", "src", "Watchdoc", "Configuration", "config.xml"))) dir = dir.Parent;
			var path = Path.Combine(m_folder, "config.xml");
			// File.Copy without overwrite throws if the target exists; the folder is new, so the
			// copy always goes through.
			File.Copy(Path.Combine(dir.FullName, "015_Renvolia", "src", "Watchdoc", "Configuration", "config.xml"), path);
			return path;
		}

		private static XmlNode AppendToRoot(IConfigurationBuilder section)
		{
			// An empty path puts the built node straight under the document root, which is why
			// lookups such as timeout/session start with the section name.
			return Config.AppendChild("", section.BuildXmlNode());
		}

		[Fact]
		public void Shipped_File_Loads_As_A_Valid_Single_Server_On_Loopback()
		{
			Config.Load(CopyShippedFile());

			Assert.True(Config.IsValid);
			// The shipped file must give single-server mode, a web server bound to loopback, and
			// statistics in PostgreSQL on port 5432.
			Assert.Equal("SINGLE", Config.GetString("server/local/site-mode"));
			Assert.Equal("127.0.0.1", Config.GetString("dsp/web/server-bind-address"));
			Assert.Equal("PGSQL", Config.GetString("stats/stats-config/statssql/dbmtype"));
			Assert.Equal(5432, Config.GetInt("stats/stats-config/statssql/port", 0));
			Assert.Equal("renvolia", Config.GetString("stats/stats-config/statssql/database"));
		}

		[Fact]
		public void Typed_Section_Gives_Its_Values_And_Its_Defaults()
		{
			Config.LoadEmpty();

			// Only Session is set. Key and page come back as the builder's defaults, 30 and 3, and
			// the fallback 0 would show if either were not written.
			AppendToRoot(new TimeoutSectionBuilder { Session = 90 });
			Assert.Equal(90, Config.GetInt("timeout/session", 0));
			Assert.Equal(30, Config.GetInt("timeout/key", 0));
			Assert.Equal(3, Config.GetInt("timeout/page", 0));

			AppendToRoot(new LanguagesBuilder());
			// The fallback is false, so a true result proves the builder wrote autodetect on.
			Assert.True(Config.GetBoolean("languages/language-autodetect", false));
			Assert.Equal("PJL", Config.GetString("languages/language-default"));
		}

		[Fact]
		public void Server_Section_Writes_The_Site_Mode_The_Server_Starts_In()
		{
			Config.LoadEmpty();
			// Only Id and Name are given, so the site mode, queue type and remoting port 5744
			// checked below are the builder's own defaults.
			AppendToRoot(new ServerBuilder { Id = "LOCAL", Name = "Local" });

			Assert.Equal("SINGLE", Config.GetString("server/local/site-mode"));
			Assert.Equal("LOCAL", Config.GetString("server/local/@id"));
			Assert.Equal("Block", Config.GetString("server/local/queue/type"));
			Assert.Equal(5744, Config.GetInt("server/local/remoting-port", 0));

			// A lower-case Id fails validation, and the message names it as Id:invalid;
			// BuildXmlConfig is called on its own, so no Config document is needed.
			var error = Assert.Throws<InvalidOperationException>(() => new ServerBuilder { Id = "local", Name = "Local" }.BuildXmlConfig());
			Assert.Contains("Id:invalid", error.Message);
		}

		[Fact]
		public void Instances_Section_Names_Its_Default_And_Writes_Each_Instance()
		{
			var instances = new InstancesBuilder();
			// isDefault makes this instance's id the value of default-instance.
			instances.Add(new WesOkiOpenPlatformBuilder { Id = "oki", Name = "Oki" }, isDefault: true);
			instances.Add(new WesSharpOSABuilder { Id = "sharp", Name = "Sharp" });
			Config.LoadEmpty();
			AppendToRoot(instances);

			Assert.Equal("oki", Config.GetString("instances/default-instance"));
			Assert.Equal("WesOkiOP", Config.GetString("instances/instance[@id='oki']/@type"));
			Assert.Equal(3, Config.GetInt("instances/instance[@id='oki']/device/session-timeout", 0));
			// The Oki instance writes no wesversion attribute, so GetString gives null; the Sharp
			// instance writes 4.
			Assert.Null(Config.GetString("instances/instance[@id='oki']/@wesversion"));
			Assert.Equal(4, Config.GetInt("instances/instance[@id='sharp']/@wesversion", 0));

			// A second instance with an Id already added throws ArgumentException, even after the
			// section has been written.
			Assert.Throws<ArgumentException>(() => instances.Add(new WesOkiOpenPlatformBuilder { Id = "oki", Name = "Again" }));
			// An unknown id throws only when required is true; the indexer returns null instead.
			Assert.Throws<ArgumentException>(() => instances.GetValue("xerox", required: true));
			Assert.Null(instances["xerox"]);
		}

		[Fact]
		public void Two_Device_Sections_Get_Ldap_Bind_Passwords_Of_Their_Own()
		{
			var instances = new InstancesBuilder();
			instances.Add(new WesOkiOpenPlatformBuilder { Id = "oki", Name = "Oki" });
			instances.Add(new WesOkiOpenPlatformBuilder { Id = "oki2", Name = "Oki 2" });
			Config.LoadEmpty();
			AppendToRoot(instances);

			var password = Config.GetString("instances/instance[@id='oki']/device/ldap/bindpassword");
			// Each builder gets its own 32-character bind password, so two instances of the same
			// template still differ.
			Assert.Equal(32, password.Length);
			Assert.NotEqual(password, Config.GetString("instances/instance[@id='oki2']/device/ldap/bindpassword"));
		}

		[Fact]
		public void Instance_Template_Without_Id_Or_Name_Is_Refused()
		{
			var error = Assert.Throws<InvalidOperationException>(() => new WesOkiOpenPlatformBuilder().BuildXmlConfig());
			// All missing properties go into one message, separated by semicolons; once Id is set,
			// only Name is reported.
			Assert.Contains("Id:missing;Name:missing", error.Message);

			error = Assert.Throws<InvalidOperationException>(() => new WesOkiOpenPlatformBuilder { Id = "oki" }.BuildXmlConfig());
			Assert.Contains("Name:missing", error.Message);
			Assert.DoesNotContain("Id:missing", error.Message);
		}

		[Fact]
		public void Change_Is_Saved_And_Read_Back_After_A_Reload()
		{
			var path = CopyShippedFile();
			Config.Load(path);
			// Save writes to the loaded copy and Reload reads it back from disk, so 6054 has to
			// survive the round trip while the shipped values stay.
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

			// A root other than config fails to load and leaves Config invalid. A missing file
			// makes TryLoad return false with the same exception type instead of throwing.
			// Truncated XML is refused the same way.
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
			// Deferred saving is turned on only inside this test and turned off in finally,
			// because the flag lives on the static Config and would otherwise carry into other
			// tests.
			Config.IsDeferredSaveAllowed = true;
			try
			{
				Config.SetInt("dsp/web/plain-port", 6055);
				Config.SaveLater();
				Assert.True(Config.IsSavePending);

				// Reload is refused while the change exists only in memory; after SaveIfPending
				// writes it, Reload reads 6055 back.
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

		[Fact]
		public void Physical_Queue_Template_Names_Each_Rule_It_Breaks()
		{
			var queue = new PhysicalQueueBuilder { Id = "q1", Group = "Default", Name = "Q1", Type = QueueType.Block };
			queue.Tags.Add("floor 2");
			// Validate returns each broken rule as name:reason, in this order. The fixes below
			// clear all six: an upper-case Id, a lower-case group, a tag without a space, UseGroup
			// as the type, and a shared name and a shadow.
			Assert.Equal(new[] { "Id:invalid", "Group:invalid", "tags:Malformed", "Type:invalid", "Shared:missing", "Shadow:missing" }, queue.Validate());

			queue.Id = "Q1";
			queue.Group = "default";
			queue.Tags[0] = "floor2";
			queue.Type = QueueType.UseGroup;
			queue.Shared = @"\\printsrv\q1";
			queue.Shadow = "Q1";
			Assert.Empty(queue.Validate());
		}

		[Fact]
		public void Database_Section_Writes_Its_Port_And_Keeps_Default_Timeouts_Out()
		{
			// The fluent calls fill in server, port, database and credentials, and AppendXml
			// writes them under the element name it is given.
			var sql = new DatabaseConnectionSectionBuilder().PostgreSql().WithServer("127.0.0.1", 5432).WithDatabase("renvolia").WithCredentials("postgres", "renvolia");
			var builder = new Renvolia.Serialization.Xml.CrystalXmlBuilder();
			sql.AppendXml(builder, "statssql");
			var doc = new XmlDocument();
			doc.LoadXml(builder.ToString());

			// The port is written as text. The password element carries a type attribute. The
			// connection timeout stays out while it keeps its default, and writing 10 makes
			// cnxtimeout appear.
			Assert.Equal("5432", doc.SelectSingleNode("statssql/port")?.InnerText);
			Assert.Equal("password", doc.SelectSingleNode("statssql/password/@type")?.Value);
			Assert.Null(doc.SelectSingleNode("statssql/cnxtimeout"));

			sql.ConnectionTimeout = 10;
			builder = new Renvolia.Serialization.Xml.CrystalXmlBuilder();
			sql.AppendXml(builder, "statssql");
			doc.LoadXml(builder.ToString());
			Assert.Equal("10", doc.SelectSingleNode("statssql/cnxtimeout")?.InnerText);
		}

		[Fact]
		public void Geosite_Writes_Its_Postal_Address()
		{
			// ConfigureAddress fills the nested address, which is written as child elements of
			// geosite/address.
			var site = new GeoSiteBuilder { Id = "hq", Parent = "/", Name = "Head office" }.ConfigureAddress(address => { address.Street1 = "1 Main Street"; address.City = "Lyon"; });
			var builder = new Renvolia.Serialization.Xml.CrystalXmlBuilder();
			site.AppendXml(builder);
			var doc = new XmlDocument();
			doc.LoadXml(builder.ToString());

			Assert.Equal("1 Main Street", doc.SelectSingleNode("geosite/address/street1")?.InnerText);
			Assert.Equal("Lyon", doc.SelectSingleNode("geosite/address/city")?.InnerText);
		}
	}
}
