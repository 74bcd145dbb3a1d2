/*
 * Checks the HAL's job records and device lists. A HALLogEntry comes back from
 * HALLogEntrySerializer's XML alone or in an array. HALQueueMetaData tracks pending saves through
 * IsDirty and Cycle, and the static ListManager classes driver names by brand rules until Load
 * reads a lists file over them.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Renvolia.Configuration;
using Renvolia.Watchdoc.HAL;
using Xunit;

namespace Renvolia.Tests.Watchdoc.HAL
{
	/// <summary>The HAL's job records and its device classification lists</summary>
	public class HALTests
	{
		[Fact]
		public void A_Job_Record_Comes_Back_From_Its_Xml_Alone_Or_In_A_List()
		{
			// Every field is set, so the tuple compare below covers each one through the round
			// trip.
			var entry = new HALLogEntry { JobId = "42", Title = "report.pdf", Queue = "Q1", Domain = "CORP", User = "alice", Pages = 3, Copies = 2, Cost = 0.45, Date = new DateTime(2024, 5, 6, 7, 8, 9), IsPrinted = true };

			string xml = HALLogEntrySerializer.Serialize(entry);
			Assert.Contains("<LogEntry", xml);
			var back = HALLogEntrySerializer.Deserialize(xml);
			Assert.Equal(("42", "report.pdf", "Q1", "CORP", "alice", 3, 2, 0.45, entry.Date, true), (back.JobId, back.Title, back.Queue, back.Domain, back.User, back.Pages, back.Copies, back.Cost, back.Date, back.IsPrinted));

			string many = HALLogEntrySerializer.SerializeArray(new[] { entry, new HALLogEntry { JobId = "43" } });
			Assert.Contains("<ArrayOfLogEntry", many);
			Assert.Equal(new[] { "42", "43" }, Array.ConvertAll(HALLogEntrySerializer.DeserializeArray(many), e => e.JobId));
		}

		[Fact]
		public void The_Binary_Reader_Refuses_Any_Type_But_Job_Records()
		{
			byte[] Pack(object graph)
			{
				using (var ms = new MemoryStream())
				{
					new BinaryFormatter().Serialize(ms, graph);
					return ms.ToArray();
				}
			}

#pragma warning disable CS0618 // the reader is obsolete, and still guards what it creates
			Assert.Equal("7", HALLogEntrySerializer.DeserializeFromByteArray(Pack(new[] { new HALLogEntry { JobId = "7" } }))[0].JobId);
			// A list holding a string is refused with a SerializationException instead of being
			// read.
			Assert.Throws<SerializationException>(() => HALLogEntrySerializer.DeserializeFromByteArray(Pack(new System.Collections.ArrayList { "x" })));
#pragma warning restore CS0618
		}

		[Fact]
		public void A_Queue_Metadata_Is_Saved_Again_Only_After_A_Value_Changes()
		{
			var meta = new HALQueueMetaData("S1", "Q1", "G1");
			Assert.True(meta.IsDirty);
			// Cycle marks the current values as saved, clearing IsDirty until a value differs.
			meta.Cycle();
			Assert.False(meta.IsDirty);

			meta.Brand = "Ricoh";
			meta.DriverVersion = new Version(1, 2);
			Assert.True(meta.IsDirty);
			meta.Cycle();
			// Assigning the values already held leaves the record clean; only the new address set
			// below makes it dirty.
			meta.Brand = "Ricoh";
			meta.DriverVersion = new Version(1, 2);
			Assert.False(meta.IsDirty);
			meta.IpAddress = "127.0.0.1";
			Assert.True(meta.IsDirty);
		}

		[Fact]
		public void A_Driver_Is_Classed_By_The_Brand_Rules_Until_A_Lists_File_Replaces_Them()
		{
			Assert.True(ListManager.IsInColorList("HP Color LaserJet 4700 PCL 6"));
			Assert.False(ListManager.IsInColorList("HP LaserJet 4250 PCL 6"));
			Assert.True(ListManager.IsInBlackList("Kyocera FS-1030D"));
			Assert.False(ListManager.IsInBlackList("Kyocera FS-C5100DN"));
			Assert.False(ListManager.IsInColorList(""));

			string path = Path.GetTempFileName();
			try
			{
				// the first rule that matches decides: a fail rule before a broader pass rule
				File.WriteAllText(path, "<lists><color><fail>Mono</fail><pass>^HP </pass></color></lists>");
				// Load replaces only the lists the file holds, here colour, and turns IsEnabled
				// on.
				ListManager.Load(path);
				Assert.True(ListManager.IsEnabled);
				Assert.True(ListManager.IsInColorList("HP LaserJet 4250 PCL 6"));
				Assert.False(ListManager.IsInColorList("HP Mono LaserJet"));
				// A name that no rule matches is not in the list, and the file's rules have
				// replaced the brand rules that would class this one as colour.
				Assert.False(ListManager.IsInColorList("Lexmark C734"));
				// the lists that the file does not hold keep the brand rules
				Assert.True(ListManager.IsInBlackList("Kyocera FS-1030D"));

				File.WriteAllText(path, "<rules><color><pass>.</pass></color></rules>");
				// A file whose root is not lists throws and leaves the loaded lists disabled.
				Assert.Throws<SiouxConfigurationException>(() => ListManager.Load(path));
				Assert.False(ListManager.IsEnabled);
			}
			finally
			{
				// ListManager is static, so the colour list loaded here is removed for the tests
				// that follow, bringing the brand rules back.
				ListManager.Remove("color");
				File.Delete(path);
			}
			Assert.True(ListManager.IsInColorList("Lexmark C734"));
		}
	}
}
