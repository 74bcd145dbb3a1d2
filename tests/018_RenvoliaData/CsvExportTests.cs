/*
 * Exports a small PostgreSQL table through CsvDatabaseConverter and compares the CSV text exactly.
 * PgProxy takes its connection settings from RENVOLIA_PGSQL, or from a loopback default. The test
 * creates a table with a random name, fills it, exports it twice and drops it in finally. As the
 * expected text shows, the first character of each column spec picks how the value is written: #,
 * @, ? and % unquoted, $ quoted, ? and % empty for NULL, and a {param} prefix passes the value to
 * the renderer.
 */
using System;
using System.Data.Common;
using System.IO;
using Renvolia.Data;
using Renvolia.Data.Csv;
using Renvolia.Serialization.Csv;
using Xunit;

namespace Renvolia.Tests.Data
{
	public class CsvExportTests
	{
		/// <summary>The PostgreSQL server of RENVOLIA_PGSQL, on loopback</summary>
		private static SqlProxy PgProxy()
		{
			var settings = new DbConnectionStringBuilder { ConnectionString = Environment.GetEnvironmentVariable("RENVOLIA_PGSQL") ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=renvolia;Database=renvolia" };
			// The casts assume the string holds each of these keys; the second argument after the
			// host is passed as null.
			return new SqlProxy(SqlServerType.PostgreSQL, (string) settings["Host"], int.Parse((string) settings["Port"]), null, (string) settings["Database"], (string) settings["Username"], (string) settings["Password"]);
		}

		/// <summary>Exports the rows of a documents table, as the export manager converts a query's reader</summary>
		private static string Export(SqlProxy proxy, string table, string[] cols, string[] skip, CsvDatabaseConverter.FieldRenderHandler render)
		{
			var text = new StringWriter();
			// The columns are selected in the same order as the specs in cols, one spec per
			// column, and ORDER BY fixes the row order for the comparison.
			using (var reader = proxy.ExecuteReader(proxy.CreateRawQuery("SELECT docid, docuser, docdateoperation, doccolor, doccost, docqueue FROM " + table + " ORDER BY docid")))
			{
				// skip lists the source column names to leave out of both the header and the rows.
				CsvDatabaseConverter.Convert(reader, new CsvStreamWriter(CsvTarget.Standard, text, false), cols, true, true, render, skip);
			}
			// Line ends are normalised so the expected strings can use \n on any system.
			return text.ToString().Replace(Environment.NewLine, "\n");
		}

		[Fact]
		public void A_Table_Is_Exported_To_Csv_Each_Column_As_Its_Spec_Says()
		{
			var proxy = PgProxy();
			// A random suffix keeps runs that share the database from using the same table.
			var table = "documents_" + Guid.NewGuid().ToString("N").Substring(0, 8);
			proxy.ExecuteNonQuery(proxy.CreateRawQuery("CREATE TABLE " + table + " (docid bigint, docuser varchar(64), docdateoperation timestamp, doccolor int, doccost float8, docqueue varchar(64))"));
			try
			{
				proxy.ExecuteNonQuery(proxy.CreateRawQuery("INSERT INTO " + table + " VALUES (1, 'alice', '2024-05-06 07:08:09', 1, 0.25, 'HALL'), (2, 'bob', '2024-05-07 10:00:00', NULL, NULL, 'LAB')"));
				var cols = new[] { "#Id", "$User", "@Date", "?Color", "%Cost", "{queue.name}$Queue" };

				// The renderer gets "queue.name" as param: HALL becomes "queue.name:HALL". For LAB
				// it returns null, and the cell keeps the plain value "LAB", still quoted.
				var csv = Export(proxy, table, cols, null, (index, type, name, param, value) => value == "LAB" ? null : param + ":" + value);
				Assert.Equal("\"Id\";\"User\";\"Date\";\"Color\";\"Cost\";\"Queue\"\n1;\"alice\";2024-05-06 07:08:09;1;0.25;\"queue.name:HALL\"\n2;\"bob\";2024-05-07 10:00:00;;;\"LAB\"\n", csv);

				// an anonymized export leaves out the user's column, and a failing renderer writes its error in the cell
				csv = Export(proxy, table, cols, new[] { "docuser" }, (index, type, name, param, value) => throw new InvalidOperationException("no " + param));
				// Skipping docuser removes both the User header and the alice cell. The renderer's
				// exception message appears quoted as [ERROR:no queue.name], and StartsWith checks
				// only the first row.
				Assert.StartsWith("\"Id\";\"Date\";\"Color\";\"Cost\";\"Queue\"\n1;2024-05-06 07:08:09;1;0.25;\"[ERROR:no queue.name]\"\n", csv);
			}
			finally
			{
				proxy.ExecuteNonQuery(proxy.CreateRawQuery("DROP TABLE " + table));
			}
		}
	}
}
