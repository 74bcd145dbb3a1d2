/*
 * Checks how statistics entities convert between schema versions (4.1 to 5.1 and 5.4 to 6.0), how
 * converted entities compare for equality, that a 4.1 incident survives a binary round trip, and
 * that marking refused replication items returns within a time limit. Each test builds its own
 * entities and uses the shared default converter instances, so no test depends on another's state.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Renvolia.Data;
using Renvolia.Data.Entities;
using Renvolia.Data.Replication;
using Renvolia.Watchdoc.Statistics.Entities;
using Renvolia.Watchdoc.Statistics.Entities.Legacy;
using Renvolia.Watchdoc.Statistics.Entities.V51;
using Renvolia.Watchdoc.Statistics.Entities.V54;
using Renvolia.Watchdoc.Statistics.Entities.V60;
using Renvolia.Watchdoc.Statistics.Replication;
using Xunit;

namespace Renvolia.Tests.Watchdoc.Statistics
{
	public class EntityMigrationTests
	{
		[Fact]
		public void A_Document_Of_A_5_4_Database_Is_Migrated_To_6_0_As_The_Data_Migration_Converts_It()
		{
			var converter = Watchdoc54To60EntityConverter.Default;
			// The media is given in lower case here and expected back as "A4", so the conversion
			// is expected to upper-case it while every other field passes through unchanged.
			var doc54 = new Document54Entity { Id = 42, Queue = "HALL", User = "alice", Media = "a4", Sheets = 3, IsColor = true };

			var doc60 = converter.Convert<Document60Entity>(doc54);
			Assert.Equal(42, doc60.Id);
			Assert.Equal("HALL", doc60.Queue);
			Assert.Equal("alice", doc60.User);
			Assert.Equal("A4", doc60.Media);
			Assert.Equal(3, doc60.Sheets);
			Assert.True(doc60.IsColor);

			// a 6.0 entity is taken as it is, another target is refused
			Assert.Same(doc60, converter.Convert(doc60, typeof(Document60Entity)));
			// For a target it cannot produce, TryConvert is expected to return false without
			// throwing, whereas Convert to another such target must throw ArgumentException.
			Assert.False(converter.TryConvert(doc54, typeof(Role60Entity), out _));
			Assert.Throws<ArgumentException>(() => converter.Convert(doc54, typeof(Member60Entity)));
		}

		[Fact]
		public void Documents_That_A_Migration_Could_Not_Insert_Are_Marked_Without_Hanging()
		{
			// The end point gets a proxy to a local PostgreSQL server, and the test asserts only
			// that the call comes back.
			var source = new Stats60SqlEndPoint(new SqlProxy(SqlServerType.PostgreSQL, "127.0.0.1", 5432, null, "renvolia", "postgres", null), true);
			var context = new DataReplicationManager().CreateContext("documents-migrate", DataSetKind.DataChronological, DataReplicationAction.Migrate);
			var refused = new List<IDataReplicationItem> { new DocumentEntityReplicationItem<long>(new Document60Entity { Id = 42 }, "documents-migrate", 42) };

			// Wait returns false once ten seconds pass, so a call that hangs fails the test
			// instead of blocking the run.
			Assert.True(Task.Run(() => source.MarkDataAsCorrupted(context, refused)).Wait(10_000));
		}

		[Fact]
		public void A_Document_Event_Of_A_5_4_Database_Migrated_Twice_Compares_Equal_To_Itself()
		{
			var converter = Watchdoc54To60EntityConverter.Default;
			var event54 = new DocumentsEvents54Entity { DocumentID = 42, EvenType = 3, EventDate = new DateTime(2024, 5, 1, 8, 30, 0), Text = "cancelled" };

			// Converting the same 5.4 event twice must give results that are equal both by Equals
			// and by ==, and changing Text afterwards shows that Text takes part in that equality.
			var first = converter.Convert<DocumentsEvents60Entity>(event54);
			var second = converter.Convert<DocumentsEvents60Entity>(event54);
			Assert.True(first.Equals(second));
			Assert.True(first == second);
			second.Text = "printed";
			Assert.False(first.Equals(second));
		}

		[Fact]
		public void A_4_1_Document_Spooled_By_A_Remote_Agent_Keeps_Its_Spool_Format_In_5_1()
		{
			var converter = Watchdoc41To51EntityConverter.Default;
			// Only a queue with a name before ".REMOTE." maps to "WATCHDOC/AGENT"; a bare
			// ".REMOTE.A" and a missing queue both fall back to "OTHER".
			Assert.Equal("WATCHDOC/AGENT", converter.Convert<Document51Entity>(new Document41Entity { Id = 1, Queue = "PRN1.REMOTE.A" }).SpoolFormat);
			Assert.Equal("OTHER", converter.Convert<Document51Entity>(new Document41Entity { Id = 2, Queue = ".REMOTE.A" }).SpoolFormat);
			Assert.Equal("OTHER", converter.Convert<Document51Entity>(new Document41Entity { Id = 3 }).SpoolFormat);
			// A 4.1 document that sets no copy count is expected to come out with one copy.
			Assert.Equal(1, converter.Convert<Document51Entity>(new Document41Entity { Id = 4 }).NumCopies);
		}

		[Fact]
		public void A_4_1_Incident_Written_With_Its_Field_Names_Is_Read_Back_Whole()
		{
			var incident = new Incident41Entity { Id = 7, Code = 12, DocId = 42, DateCreated = new DateTime(2024, 5, 6, 7, 9, 0), Queue = "HALL", Error = "Paper jam", DateResolved = new DateTime(2024, 5, 6, 8, 0, 0) };

			// Full mode is serialized and read straight back, and Equals must then hold over every
			// field set above, including both dates.
			var copy = BinaryEntitySerializer.Deserialize<Incident41Entity>(BinaryEntitySerializer.Serialize(incident, BinarySerializationMode.Full));
			Assert.True(incident.Equals(copy));
		}
	}
}
