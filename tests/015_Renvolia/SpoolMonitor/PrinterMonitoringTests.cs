/*
 * Starts the real server process against a statistics database created for the test and loaded
 * with the shipped schema. Its configuration enables statistics and adds a NETMON queue, HALL, at
 * the loopback address. The test logs in through Crystal with the maintenance password, exports
 * the queue's statistics as a PDF and checks the errors for refused calls. Dispose drops the
 * database again.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Text;
using Renvolia.Data;
using Xunit;

namespace Renvolia.Tests.Watchdoc.SpoolMonitor
{
	/// <summary>Printer monitoring from the running server (Renvolia.exe): a queue's statistics report exported as a PDF with its chart, and NetMon queues asked of Crystal, behind the licence that grants them</summary>
	public class PrinterMonitoringTests : IDisposable
	{
		// a statistics database of its own, whose tables no other test's can be taken for
		private readonly string m_database = "rpt_" + Guid.NewGuid().ToString("N").Substring(0, 8);
		/// <summary>
		/// Same connection settings, and same default, as the quota tests.
		/// </summary>
		private readonly DbConnectionStringBuilder m_settings = new DbConnectionStringBuilder { ConnectionString = Environment.GetEnvironmentVariable("RENVOLIA_PGSQL") ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=renvolia;Database=renvolia" };

		/// <summary>
		/// One proxy per database on the same server: the configured one for creating and dropping,
		/// the new one for its schema.
		/// </summary>
		private SqlProxy Proxy(string database) => new SqlProxy(SqlServerType.PostgreSQL, (string) m_settings["Host"], int.Parse((string) m_settings["Port"]), null, database, (string) m_settings["Username"], (string) m_settings["Password"]);

		public void Dispose()
		{
			var proxy = Proxy((string) m_settings["Database"]);
			// The drop runs from the configured database. WITH (FORCE) makes PostgreSQL end
			// connections still open to the test database.
			proxy.ExecuteNonQuery(proxy.CreateRawQuery("DROP DATABASE IF EXISTS " + m_database + " WITH (FORCE)"));
		}

		[Fact]
		public void A_Queue_Report_Comes_Out_As_A_Pdf_With_Its_Chart_And_A_NetMon_Queue_Waits_For_Its_Licence()
		{
			var proxy = Proxy((string) m_settings["Database"]);
			// The name is rpt_ plus eight hex digits, so it can stand unquoted in the SQL.
			proxy.ExecuteNonQuery(proxy.CreateRawQuery("CREATE DATABASE " + m_database));
			// Two folders above the shipped configuration file is the folder that holds
			// Statistics/stats.pgsql.sql.
			var shipped = Path.GetDirectoryName(Path.GetDirectoryName(ServerProcess.ShippedConfig()));
			Proxy(m_database).ExecuteNonQuery(Proxy(m_database).CreateRawQuery(File.ReadAllText(Path.Combine(shipped, "Statistics", "stats.pgsql.sql"))));

			using (var server = new ServerProcess(config =>
			{
				// Lets the $MAINTENANCE login below succeed.
				config.SelectSingleNode("config/general").AppendChild(config.CreateElement("maintenance-password")).InnerText = ServerStartTests.MaintenancePassword;
				config.SelectSingleNode("config/stats/stats-enabled").InnerText = "true";
				// Points the server's statistics at the test database. Only its name and password
				// are changed.
				config.SelectSingleNode("config/stats/stats-config/statssql/database").InnerText = m_database;
				config.SelectSingleNode("config/stats/stats-config/statssql/password").InnerText = (string) m_settings["Password"];
				var queues = config.CreateDocumentFragment();
				queues.InnerXml = "<queues><queue id='HALL'><queue-type>NETMON</queue-type><queue-name>HALL</queue-name><device-infos><device-ip>127.0.0.1</device-ip></device-infos><monitors><NETMON enabled='true'/></monitors></queue></queues>";
				config.DocumentElement.AppendChild(queues);
			}))
			{
				var crystal = server.Crystal();
				string session = crystal.Login("$admin", "FORM", "root", "$MAINTENANCE", ServerStartTests.MaintenancePassword, null, null, null, "127.0.0.1", "tests", null);

				// Format pdf over a one-month range. The bytes must begin like a PDF and hold an
				// image object, the chart.
				var pdf = crystal.AdminQueuesExportStatInfo(session, "HALL", null, null, "2024-05-01", "2024-05-31", "pdf", null);
				Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(pdf, 0, 8));
				Assert.Contains("/Image", Encoding.ASCII.GetString(pdf));
				// The same export with "PDF" and no dates fails with a message saying not
				// supported.
				Assert.Contains("not supported", Assert.ThrowsAny<Exception>(() => crystal.AdminQueuesExportStatInfo(session, "HALL", null, null, null, null, "PDF", null)).Message);

				// NetMon queues are licensed: without a licence key, the configuration's is locked, and none is created for a printer's address
				Assert.Contains("locked=\"true\" disabled-reason=\"NoLicense\"", crystal.AdminQueuesGetInfo(session, "HALL"));
				// A host name is rejected as an address.
				Assert.Contains("Invalid IP address", Assert.ThrowsAny<Exception>(() => crystal.AdminQueuesCreateOrUpdateNetMonFromAddress(session, "printer-2", null, null, null, null)).Message);
				// A valid address then fails on the licence category FIM.
				Assert.Contains("category FIM", Assert.ThrowsAny<Exception>(() => crystal.AdminQueuesCreateOrUpdateNetMonFromAddress(session, "127.0.0.2", null, null, null, null)).Message);
				// The server is stopped before the using block disposes it.
				server.Stop();
			}
		}
	}
}
