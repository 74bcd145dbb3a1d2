/*
 * Tests of the entity layer and the SQL proxy. A hand-written PrinterEntity with four indexed
 * fields is round-tripped through the binary (compact and full), JSON and XML serializers. Binary
 * data is refused when read into an entity of another name, and an entity type gives no attribute
 * past its last. SqlProxy is exercised against the PostgreSQL server named by RENVOLIA_PGSQL and
 * against a SQLite file in a temporary folder. The PostgreSQL tests need a reachable server and
 * give their tables a random suffix so runs do not collide.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Renvolia.Data;
using Renvolia.Data.Entities;
using Renvolia.Watchdoc.Statistics.Entities.V51;
using Xunit;

namespace Renvolia.Tests.Data
{
	public class EntityStoreTests
	{
		/// <summary>An entity as the statistics tables declare theirs: a string key and indexed fields</summary>
		public sealed class PrinterEntity : StringBasedEntityInfo
		{
			/// <summary>
			/// Names and Types are parallel arrays indexed by field position. Index 0 is the key Id
			/// from the base class, and GetField and SetField switch on the same positions.
			/// </summary>
			private static readonly string[] Names = { "Id", "Name", "Pages", "Color" };
			private static readonly Type[] Types = { typeof(string), typeof(string), typeof(long), typeof(bool) };

			public string Name;
			public long Pages;
			public bool Color;

			public override int GetFieldsCount() => Names.Length;
			public override string GetFieldName(int index) => Names[index];
			public override Type GetFieldType(int index) => Types[index];
			public override object GetField(int index) => index switch { 0 => Id, 1 => Name, 2 => Pages, _ => Color };
			/// <summary>
			/// A name not in Names gives index -1, which reaches the default case and throws
			/// ArgumentOutOfRangeException.
			/// </summary>
			public override void SetField(string field, object value) => SetField(Array.IndexOf(Names, field), value);
			/// <summary>
			/// Text is converted by position: index 2 through ToLong, index 3 through ToBool, and
			/// the string fields are kept as they are.
			/// </summary>
			public override void SetFieldFromString(int index, string value) => SetField(index, index == 2 ? XmlEntitySerializer.ToLong(value) : index == 3 ? XmlEntitySerializer.ToBool(value) : (object) value);

			public override void SetField(int index, object value)
			{
				switch (index)
				{
					case 0: Id = (string) value; break;
					case 1: Name = (string) value; break;
					// Convert.ToInt64 accepts any convertible number, such as an int handed back
					// by a deserializer.
					case 2: Pages = Convert.ToInt64(value); break;
					case 3: Color = Convert.ToBoolean(value); break;
					default: throw new ArgumentOutOfRangeException(nameof(index));
				}
			}
		}

		private static PrinterEntity Printer(string id, string name, long pages, bool color) => new PrinterEntity { Id = id, Name = name, Pages = pages, Color = color };

		[Fact]
		public void Entities_Are_Written_And_Read_Back_By_The_Binary_Json_And_Xml_Serializers()
		{
			var hall = Printer("P1", "Hall", 1234, true);

			// Both binary modes must round-trip, and the mode name is the failure message so a
			// failing mode is identified.
			foreach (var mode in new[] { BinarySerializationMode.Compact, BinarySerializationMode.Full })
			{
				var copy = BinaryEntitySerializer.Deserialize<PrinterEntity>(BinaryEntitySerializer.Serialize(hall, mode));
				Assert.True(hall.Equals(copy), mode.ToString());
				Assert.Equal(1234, copy.Pages);
			}

			var list = BinaryEntitySerializer.DeserializeArray<PrinterEntity>(BinaryEntitySerializer.Serialize(new List<IEntityInfo> { hall, Printer("P2", null, 0, false) }, BinarySerializationMode.Full));
			Assert.Equal(new[] { "P1", "P2" }, list.ConvertAll(p => p.Id));
			Assert.Null(list[1].Name);

			var json = JsonEntitySerializer.Serialize(hall);
			var back = JsonEntitySerializer.Deserialize<PrinterEntity>(json);
			Assert.True(hall.Equals(back));
			// An array holding the same entity twice still reads back as two entries.
			Assert.Equal(2, JsonEntitySerializer.DeserializeArray<PrinterEntity>(JsonEntitySerializer.SerializeArray(new[] { hall, hall })).Count);

			// The accented letter, ampersand and angle brackets must survive XML escaping.
			var xml = XmlEntitySerializer.Serialize(Printer("P3", "Café & <bar>", 7, true));
			var fromXml = XmlEntitySerializer.Deserialize<PrinterEntity>(xml);
			Assert.Equal("Café & <bar>", fromXml.Name);
			Assert.True(Printer("P3", "Café & <bar>", 7, true).Equals(fromXml));
		}

		[Fact]
		public void Binary_Data_Of_Another_Entity_Or_Shape_Is_Refused()
		{
			var hall = Printer("P1", "Hall", 1, false);
			// Full-mode data is read into an entity with the same field count but another entity
			// name, so the refusal rests on more than the count.
			var full = BinaryEntitySerializer.Serialize(hall, BinarySerializationMode.Full);
			var other = new DynamicEntity("Queue");
			Assert.Throws<InvalidOperationException>(() =>
			{
				using (var reader = new BinarySerializationReader(full))
				{
					// The stream is opened before DeserializeFrom reads from it.
					reader.OpenStream();
					BinaryEntitySerializer.DeserializeFrom(reader, other);
				}
			});
		}

		[Fact]
		public void An_Entity_Type_Gives_No_Attribute_Past_Its_Last()
		{
			IEntityType roles = Roles51Type.Instance;
			// Roles51Type has attributes at indexes 0 to 3, with 3 being Description. Index 4
			// returns null rather than throwing.
			Assert.Equal("Description", roles.GetAttribute(3).Name);
			Assert.Null(roles.GetAttribute(4));
		}

		/// <summary>Same fields, another entity name</summary>
		private sealed class DynamicEntity : EntityInfo
		{
			private readonly string m_name;
			public DynamicEntity(string name) { m_name = name; }
			public override string GetEntityName() => m_name;
			public override int GetFieldsCount() => 4;
		}

		/// <summary>The PostgreSQL server of RENVOLIA_PGSQL, on loopback</summary>
		private static SqlProxy PgProxy()
		{
			// The connection string is parsed by DbConnectionStringBuilder, falling back to a
			// loopback default when the variable is unset.
			var settings = new DbConnectionStringBuilder { ConnectionString = Environment.GetEnvironmentVariable("RENVOLIA_PGSQL") ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=renvolia;Database=renvolia" };
			// The port is read as text and parsed, and null is passed as the fourth argument.
			return new SqlProxy(SqlServerType.PostgreSQL, (string) settings["Host"], int.Parse((string) settings["Port"]), null, (string) settings["Database"], (string) settings["Username"], (string) settings["Password"]);
		}

		[Fact]
		public void A_Query_On_A_Missing_Table_Fails_As_The_Proxy_Reports_It()
		{
			var proxy = PgProxy();

			// Eight hex characters of a new GUID make a name that is all but sure not to exist.
			var table = "missing_" + Guid.NewGuid().ToString("N").Substring(0, 8);
			// The proxy wraps the provider error in a DataException whose message starts with the
			// provider exception's type name and names the table.
			var error = Assert.Throws<DataException>(() => proxy.ExecuteScalar(proxy.CreateSelectQuery("count(*)", table)));
			Assert.StartsWith("NpgsqlException: ", error.Message);
			Assert.Contains(table, error.Message);

			using (var cnx = proxy.Connect(true))
			{
				// CheckTable reports a missing table as NotFound rather than throwing.
				Assert.Equal(SqlProxy.CheckTableResult.NotFound, proxy.CheckTable(cnx, table, new[] { "id" }, false, out _, out _, out _, null));
			}
			// A failed query leaves the proxy usable for the next one.
			Assert.Equal(1, proxy.ExecuteScalarInt32(proxy.CreateRawQuery("select 1")));
		}

		[Fact]
		public void SQLite_Stores_Rows_Written_By_The_Insert_Query_And_Reports_A_Missing_Table()
		{
			var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "sqlite-" + Guid.NewGuid().ToString("N"));
			System.IO.Directory.CreateDirectory(folder);
			try
			{
				System.IO.File.WriteAllBytes(System.IO.Path.Combine(folder, "stats.db"), new byte[0]); // the proxy opens existing databases only
				var proxy = SqlProxy.NewSQLiteConnection(folder, "stats", null);
				proxy.ExecuteNonQuery(proxy.CreateRawQuery("CREATE TABLE printers (name TEXT, pages INTEGER, warmup REAL)"));
				// The insert carries an apostrophe in text, a long and a TimeSpan.
				proxy.ExecuteNonQuery(proxy.CreateInsertQuery("printers").AddField("name").AddValue("O'Hall").AddField("pages").AddValue(12L).AddField("warmup").AddValue(TimeSpan.FromSeconds(1.5)));
				// The apostrophe is quoted correctly, and ignoreCase matches "o'hall" against the
				// stored "O'Hall".
				Assert.Equal(12, proxy.ExecuteScalarInt32(proxy.CreateSelectQuery("pages", "printers").AddWhereEQ("name", "o'hall", ignoreCase: true)));
				// The TimeSpan of 1.5 s reads back from the REAL column as 1.5, so it is written
				// as seconds.
				Assert.Equal(1.5, Convert.ToDouble(proxy.ExecuteScalar(proxy.CreateSelectQuery("warmup", "printers"))));
				// SQLite reports the missing table as a DataException, as PostgreSQL does.
				Assert.Throws<DataException>(() => proxy.ExecuteScalar(proxy.CreateSelectQuery("count(*)", "queues")));
			}
			finally
			{
				// Pooled connections can keep the file open, so the pools are cleared before the
				// folder is deleted.
				System.Data.SQLite.SQLiteConnection.ClearAllPools();
				System.IO.Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void A_Table_Is_Checked_Against_Its_Fields_Whatever_The_Case_Of_Its_Name()
		{
			var proxy = PgProxy();
			var table = "printers_" + Guid.NewGuid().ToString("N").Substring(0, 8);
			proxy.ExecuteNonQuery(proxy.CreateRawQuery("CREATE TABLE " + table + " (id serial PRIMARY KEY, name varchar(40), pages bigint)"));
			try
			{
				using (var cnx = proxy.Connect(true))
				{
					// Checking with the upper-cased name still succeeds, since PostgreSQL folds
					// the unquoted name in CREATE TABLE to lower case.
					Assert.Equal(SqlProxy.CheckTableResult.Success, proxy.CheckTable(cnx, table.ToUpperInvariant(), new[] { "id", "name", "pages" }, true, out _, out _, out _, null));
					// One requested field that the table lacks gives PartialMissingFields, and the
					// out list names just that field.
					Assert.Equal(SqlProxy.CheckTableResult.PartialMissingFields, proxy.CheckTable(cnx, table, new[] { "id", "name", "pages", "color" }, true, out var missing, out _, out _, null));
					Assert.Equal(new[] { "color" }, missing);
				}
			}
			finally
			{
				// The table is dropped in finally so it is removed even when an assertion fails.
				proxy.ExecuteNonQuery(proxy.CreateRawQuery("DROP TABLE " + table));
			}
		}
	}
}
