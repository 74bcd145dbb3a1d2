/*
 * Runs against a real PostgreSQL server taken from RENVOLIA_PGSQL, or a loopback default. Each
 * database test creates a database with a random name, runs the shipped stats.pgsql.sql script in
 * it, exercises the repositories and drops the database in a finally block. One test checks that
 * every 6.0 store's columns match its table and that printed jobs are recorded and read back.
 * Another inserts two rows per store across several versions and checks that update and delete
 * touch only the given row. A third checks a driver column mapping without touching the database.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Linq;
using Renvolia.Data;
using Renvolia.Data.Entities;
using Renvolia.Watchdoc.Statistics.Entities.Legacy;
using Renvolia.Watchdoc.Statistics.Entities.V42;
using Renvolia.Watchdoc.Statistics.Entities.V54;
using Renvolia.Watchdoc.Statistics.Entities.V60;
using Xunit;

namespace Renvolia.Tests.Watchdoc.Statistics
{
	public class StatsSchemaTests
	{
		/// <summary>The PostgreSQL server of RENVOLIA_PGSQL, on loopback, working in a database of its own (the statistics check reads the columns of every schema)</summary>
		private static SqlProxy PgProxy(string database)
		{
			// The connection string is parsed as key=value pairs, and Host, Port, Username and
			// Password are read by name below, so a value set in RENVOLIA_PGSQL must carry all of
			// them, plus Database whenever no database is passed.
			var settings = new DbConnectionStringBuilder { ConnectionString = Environment.GetEnvironmentVariable("RENVOLIA_PGSQL") ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=renvolia;Database=renvolia" };
			// A null database falls back to the connection string's own database, which is how
			// CREATE and DROP DATABASE are issued from outside the database being made; a
			// non-numeric Port makes int.Parse throw.
			return new SqlProxy(SqlServerType.PostgreSQL, (string) settings["Host"], int.Parse((string) settings["Port"]), null, database ?? (string) settings["Database"], (string) settings["Username"], (string) settings["Password"]);
		}

		/// <summary>A job printed on the hall's printer, with the fields that a 6.0 document requires</summary>
		private static Document60Entity Printed(string user, int jobId, DateTime date) => new Document60Entity
		{
			Id = -1, Queue = "HALL", JobId = jobId, JobKey = "K" + jobId, Domain = "LAB", User = user, Title = "Report", Sheets = 3, Media = "A4", PaperType = "STANDARD",
			Printer = "HALL", Status = "Finished", Type = "print", GroupId = "FLOOR1", ServerId = "SRV1", IsPrinted = true, Price = 0.35, DateSpooled = date.AddMinutes(-1), DateOperation = date
		};

		[Fact]
		public void The_Shipped_Statistics_Schema_Holds_What_The_6_0_Stores_Write_And_A_Printed_Job_Is_Recorded()
		{
			// A GUID in "N" format is 32 lowercase hex digits with no hyphens, so the name looks
			// like "stats_3f2a9c1b" and can be pasted unquoted into the SQL below.
			var schema = "stats_" + Guid.NewGuid().ToString("N").Substring(0, 8);
			PgProxy(null).ExecuteNonQuery(PgProxy(null).CreateRawQuery("CREATE DATABASE " + schema));
			// The try starts only after creation succeeds, so the finally block drops only a
			// database that exists.
			try
			{
				var proxy = PgProxy(schema);
				// Starting from the test output directory, the loop climbs one parent at a time
				// until it finds the folder holding Renvolia.csproj; the script path below is
				// relative to that folder.
				var root = AppDomain.CurrentDomain.BaseDirectory;
				while (!File.Exists(Path.Combine(root, "Renvolia.csproj"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
				// The whole script is sent as one raw query, so every table the stores check must
				// come from this single file.
				proxy.ExecuteNonQuery(proxy.CreateRawQuery(File.ReadAllText(Path.Combine(root, "015_Renvolia/src/Watchdoc/Statistics/stats.pgsql.sql"))));

				var repository = new Watchdoc60SqlRepository(proxy);
				// A single connection serves every table check and is disposed once they finish.
				using (var cnx = proxy.Connect(true))
				{
					foreach (var store in new IEntitySqlStore[] { repository.Documents, repository.Roles, repository.Members, repository.Incidents, repository.Transactions, repository.DocumentsEvents, repository.BillingCodes, repository.Locations })
					{
						var fields = store.Schema.Fields.Select(f => f.FieldName).ToArray();
						// The flag is true only for the documents and roles stores; the missing
						// and extra column lists feed the failure message, and the remaining
						// output is discarded.
						var result = proxy.CheckTable(cnx, store.TableName, fields, store is Documents60Table || store is Roles60Table, out var missing, out var extra, out _, null);
						// A null list is replaced by an empty one so that string.Join gets no
						// null, and the message names the table, the result and the columns found
						// missing and extra.
						Assert.True(result == SqlProxy.CheckTableResult.Success, store.TableName + ": " + result + " " + string.Join(",", missing ?? new()) + " / " + string.Join(",", extra ?? new()));
					}
				}

				// Both jobs start with Id -1, and the assertion after the inserts expects
				// positive, increasing ids.
				var job = Printed("alice", 12, new DateTime(2024, 5, 6, 7, 9, 0));
				job.LogicalPages = 5;
				job.ColorPages = 2;
				job.IsColor = job.IsDuplex = true;
				// the database numbers the documents as it records them
				repository.Documents.Insert(job);
				// Id is read from job itself after Insert, so Insert is expected to write the
				// generated id back into the instance it receives; next is the instance Insert
				// returns.
				var next = repository.Documents.Insert(Printed("bob", 13, new DateTime(2024, 5, 7)));
				Assert.True(job.Id > 0 && next.Id > job.Id, job.Id + " " + next.Id);
				// Ordering by Id checks that both rows exist and were numbered in insertion order.
				Assert.Equal(new[] { "alice", "bob" }, repository.Documents.TableScan().OrderBy(d => d.Id).Select(d => d.User));
				// The row is read back by its generated id; the checks cover flags, the exact
				// timestamp and an exact double comparison of the price.
				var back = repository.Documents.Select(job.Id);
				Assert.Equal(5, back.LogicalPages);
				Assert.True(back.IsColor && back.IsDuplex && back.IsPrinted);
				Assert.Equal(new DateTime(2024, 5, 6, 7, 9, 0), back.DateOperation);
				Assert.Equal(0.35, back.Price);
			}
			finally
			{
				// WITH (FORCE) makes PostgreSQL end any connections still open on the database so
				// the drop does not fail, for example on pooled connections.
				PgProxy(null).ExecuteNonQuery(PgProxy(null).CreateRawQuery("DROP DATABASE " + schema + " WITH (FORCE)"));
			}
		}

		[Fact]
		public void The_6_0_Driver_Type_Maps_An_Attribute_To_Its_Column()
		{
			// The attribute "Label" is expected to map to the column "drvLABEL".
			Assert.Equal("drvLABEL", WmpsDriver60Table.MapToColumn("Label"));
		}

		[Fact]
		public void The_Stores_Of_Each_Version_Update_And_Delete_Only_The_Row_Of_The_Entity_They_Are_Given()
		{
			var schema = "stats_" + Guid.NewGuid().ToString("N").Substring(0, 8);
			PgProxy(null).ExecuteNonQuery(PgProxy(null).CreateRawQuery("CREATE DATABASE " + schema));
			try
			{
				var proxy = PgProxy(schema);
				var root = AppDomain.CurrentDomain.BaseDirectory;
				while (!File.Exists(Path.Combine(root, "Renvolia.csproj"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
				proxy.ExecuteNonQuery(proxy.CreateRawQuery(File.ReadAllText(Path.Combine(root, "015_Renvolia/src/Watchdoc/Statistics/stats.pgsql.sql"))));

				// One 5.4 repository supplies several of the stores below.
				var v54 = new Watchdoc54SqlRepository(proxy);
				var date = new DateTime(2024, 5, 6, 7, 9, 0);
				// Each call fills every field and gives fresh GUIDs, so the two queues differ in
				// their name and their ids.
				WmpsQueue54Entity Queue(string name) => new WmpsQueue54Entity
				{
					QueueId = Guid.NewGuid(), VendorId = "HP", WesId = "", ServerId = "SRV1", ServerFqdn = "srv1.lab", Name = name, Fqdn = name, IpAddress = "127.0.0.1", Location = "", Comment = "", PortName = "IP_1", QueueName = name,
					PrintingMode = "", Quality = "", CreationDate = date, CreationOperation = Guid.NewGuid(), ModificationDate = date, ModificationOperation = Guid.NewGuid(), MoveDate = date, MoveOperation = Guid.NewGuid(),
					SynchronisationDate = date, SynchronisationOperation = Guid.NewGuid(), DeletionDate = date, DeletionOperation = Guid.NewGuid()
				};
				var v60 = new Watchdoc60SqlRepository(proxy);
				// This one operation id is shared by both 6.0 log rows and the first 6.0
				// operation.
				var operation = Guid.NewGuid();
				// In each tuple the two entities share part of their identifying fields: members
				// differ only in RoleId, and the 6.0 events differ only in EventDate and Text. An
				// update or delete that matched on the shared part alone would therefore touch
				// both rows.
				var rows = new (IEntitySqlStore Store, IEntityInfo One, IEntityInfo Other)[]
				{
					(new Watchdoc41SqlRepository(proxy).Members, new Member41Entity { DocId = 1, RoleId = 2 }, new Member41Entity { DocId = 1, RoleId = 3 }),
					(new Watchdoc42SqlRepository(proxy).Members, new Member42Entity { DocId = 1, RoleId = 2 }, new Member42Entity { DocId = 1, RoleId = 3 }),
					(v54.Members, new Member54Entity { DocId = 1, RoleId = 2 }, new Member54Entity { DocId = 1, RoleId = 3 }),
					(v54.DocumentsEvents, new DocumentsEvents54Entity { DocumentID = 42, EvenType = 3, EventDate = date }, new DocumentsEvents54Entity { DocumentID = 42, EvenType = 4, EventDate = date }),
					(v54.WmpsLogs, new WmpsLog54Entity { LogId = 1, OperationId = Guid.NewGuid(), Date = date, Message = "installed", Source = "SRV1" }, new WmpsLog54Entity { LogId = 2, OperationId = Guid.NewGuid(), Date = date, Message = "shared", Source = "SRV1" }),
					(v54.Metadatas, new Metadata54Entity { Id = "version", Value = "5.4" }, new Metadata54Entity { Id = "server", Value = "SRV1" }),
					(v54.WmpsDrivers, new WmpsDriver54Entity { DriverId = 1, VendorId = "HP", WesId = "", Quality = "", InfPathV3 = "", InfPathV4 = "pcl.inf" }, new WmpsDriver54Entity { DriverId = 2, VendorId = "HP", WesId = "", Quality = "", InfPathV3 = "", InfPathV4 = "ps.inf" }),
					(v54.WmpsOperations, new WmpsOperation54Entity { OperationId = Guid.NewGuid(), BeginDate = date, EndDate = date, User = "alice" }, new WmpsOperation54Entity { OperationId = Guid.NewGuid(), BeginDate = date, EndDate = date, User = "bob" }),
					(v54.WmpsQueues, Queue("HALL"), Queue("LAB")),
					(v54.WmpsQueueModels, new WmpsQueueModel54Entity { ModelId = 1, VendorId = "HP" }, new WmpsQueueModel54Entity { ModelId = 2, VendorId = "HP" }),
					(v60.Metadatas, new Metadata60Entity { Id = "VERSION", Value = "6.0" }, new Metadata60Entity { Id = "SITE", Value = "LAB" }),
					(v60.WmpsLogs, new WmpsLog60Entity { LogId = 1, OperationId = operation, Date = date, Message = "queue added", Source = "SRV1" }, new WmpsLog60Entity { LogId = 2, OperationId = operation, Date = date, Message = "driver added", Source = "SRV1" }),
					(v60.WmpsQueueModels, new WmpsQueueModel60Entity { ModelId = 1, DriverId = 1, VendorId = "HP", Label = "LaserJet" }, new WmpsQueueModel60Entity { ModelId = 2, DriverId = 1, VendorId = "HP", Label = "Color LaserJet", CanColor = true }),
					(v60.WmpsDrivers, new WmpsDriver60Entity { DriverId = 1, VendorId = "HP", WesId = "", Label = "PCL6", Quality = "", InfPathV3 = "", InfPathV4 = "" }, new WmpsDriver60Entity { DriverId = 2, VendorId = "HP", WesId = "", Label = "PS", Quality = "", InfPathV3 = "", InfPathV4 = "" }),
					(v60.WmpsOperations, new WmpsOperation60Entity { OperationId = operation, BeginDate = date, EndDate = date, User = "alice" }, new WmpsOperation60Entity { OperationId = Guid.NewGuid(), BeginDate = date, EndDate = date, User = "bob" }),
					(v60.Members, new Member60Entity { DocId = 1, RoleId = 2 }, new Member60Entity { DocId = 1, RoleId = 3 }),
					(v60.DocumentsEvents, new DocumentsEvents60Entity { DocumentID = 1, EvenType = 3, EventDate = date, Text = "cancelled" }, new DocumentsEvents60Entity { DocumentID = 1, EvenType = 3, EventDate = date.AddMinutes(1), Text = "printed" }),
				};
				foreach (var (store, one, other) in rows)
				{
					store.Insert(one);
					store.Insert(other);
					// the first row is written back and deleted, and the other row is still there to be deleted
					Assert.True(store.Update(one) && store.Delete(one) && store.Delete(other), store.TableName);
				}
			}
			finally
			{
				// Runs even when an assertion fails, so no test database is left on the server.
				PgProxy(null).ExecuteNonQuery(PgProxy(null).CreateRawQuery("DROP DATABASE " + schema + " WITH (FORCE)"));
			}
		}
	}
}
