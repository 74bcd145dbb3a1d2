/*
 * Checks the JSON document store against a temporary directory: documents written and deleted in
 * one session are read back by a second session on the same path, keys are listed by pattern, a
 * missing key falls back to a default and a key with a newline is refused. A second test drives an
 * in-memory index collection over a printer array, following a printer's change of site and its
 * removal.
 */
using System;
using System.IO;
using Renvolia.Data.JsonDb;
using Renvolia.Data.JsonDb.Indexing;
using Renvolia.Serialization.Json;
using Xunit;

namespace Renvolia.Tests.Data.JsonDb
{
	public class JsonDatabaseTests
	{
		public sealed class Printer
		{
			public string Id { get; set; }
			public string Site { get; set; }
		}

		[Fact]
		public void Stores_Documents_On_Disk_And_Reads_Them_Back_After_Reopening()
		{
			// A fresh directory name per run keeps runs apart; the finally block deletes it
			// whatever the asserts do.
			var path = Path.Combine(Path.GetTempPath(), "jsondb-" + Guid.NewGuid().ToString("N"));
			try
			{
				using (var db = new JsonDatabase("Test", JsonDbDiskConfiguration.FromPath(path)))
				{
					db.Open();
					db.Set("printer:1", JsonObject.FromObject(new Printer { Id = "1", Site = "Paris" }));
					db.Set("printer:2", JsonObject.FromObject(new Printer { Id = "2", Site = "Lyon" }));
					db.Set("queue:1", "color");
					Assert.True(db.Delete("queue:1"));
					// The first delete finds the key and returns true; the second finds nothing
					// left and returns false.
					Assert.False(db.Delete("queue:1"));
				}
				// Reopened on the same path with keepOldData so the reads below see what the first
				// session wrote.
				using (var db = new JsonDatabase("Test", JsonDbDiskConfiguration.FromPath(path, keepOldData: true)))
				{
					db.Open();
					// Only the part after the "printer:" prefix comes back, in key order, and
					// "queue:1" is not matched.
					Assert.Equal(new[] { "1", "2" }, db.EnumKeys("printer:*"));
					Assert.Equal("Lyon", db.Get<JsonObject>("printer:2").Get<string>("Site"));
					// The key was deleted above, so the default "none" is returned.
					Assert.Equal("none", db.Get("queue:1", "none"));
					Assert.Throws<JsonDbException>(() => db.Get<string>("bad\nkey"));
				}
			}
			finally
			{
				if (Directory.Exists(path)) Directory.Delete(path, true);
			}
		}

		[Fact]
		public void An_Index_Finds_Documents_By_Value_And_Follows_Their_Updates()
		{
			var printers = new[] { new Printer { Id = "1", Site = "Paris" }, new Printer { Id = "2", Site = "Lyon" }, new Printer { Id = "3", Site = "Paris" } };
			// The first delegate gives an object's key and the second turns a key back into the
			// object, which is why indexes.Lookup returns printers while bySite.Lookup returns
			// ids.
			var indexes = new IndexCollection<Printer, string>(p => p.Id, id => Array.Find(printers, p => p.Id == id));
			var bySite = indexes.Register("bySite", p => p.Site);
			foreach (var p in printers) indexes.AddOrUpdate(p);

			Assert.Equal(new[] { "1", "3" }, Array.ConvertAll(indexes.Lookup("bySite", "Paris"), p => p.Id));
			printers[0].Site = "Lyon";
			indexes.AddOrUpdate(printers[0]);
			// Printer 1 joins "Lyon" after printer 2, so the ids come back as "2" then "1".
			Assert.Equal(new[] { "2", "1" }, bySite.Lookup("Lyon"));
			indexes.Remove(printers[2]);
			// Printer 1 moved to Lyon and printer 3 was removed, so nothing is left under "Paris".
			Assert.Equal(0, bySite.LookupCount("Paris"));
			Assert.Throws<ArgumentException>(() => indexes.Lookup("byName", "x"));
			Assert.Throws<ArgumentException>(() => indexes.Register("bySite", p => p.Id));
		}
	}
}
