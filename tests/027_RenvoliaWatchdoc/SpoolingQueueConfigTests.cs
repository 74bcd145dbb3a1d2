/*
 * SpoolingQueueConfig.GetFromConfig builds a queue's sending settings from its queue node, an
 * optional group node, a monitoring address and a display name. The tests check the protocol
 * picked, how Name, address and pacing follow, a JSON round trip, and Equals.
 */
using System.Xml;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.Printing;
using Xunit;

namespace Renvolia.Tests.Watchdoc.Printing
{
	/// <summary>How a queue sends its spools to the printer, read from the queue's and its group's configuration</summary>
	public class SpoolingQueueConfigTests
	{
		/// <summary>
		/// Returns the root element, the node GetFromConfig reads its sections under.
		/// </summary>
		private static XmlNode Xml(string xml)
		{
			var doc = new XmlDocument();
			doc.LoadXml(xml);
			return doc.DocumentElement;
		}

		[Fact]
		public void A_Queue_Sends_By_Its_Protocol_To_The_Monitoring_Address_With_Its_Group_Slow_Device_Pace()
		{
			var queue = Xml("<queue><queue-config><spool-sending><default-protocol>lpr</default-protocol><raw><port>9101</port></raw><lpr><enabled>true</enabled><queue-name>PASSTHRU</queue-name></lpr></spool-sending></queue-config></queue>");
			var group = Xml("<group><spool-sending><slow-device>true</slow-device><buffer-size-ko>64</buffer-size-ko></spool-sending></group>");

			var cfg = SpoolingQueueConfig.GetFromConfig("Q1", "127.0.0.1", "Printer 1", queue, group);

			Assert.True(cfg.IsValid());
			Assert.Equal(SendSpoolProtocol.Lpr, cfg.DefaultProtocol);
			// With LPR picked and no printer-address element, Name is built from the protocol, the
			// monitoring address and port 515.
			Assert.Equal("lpr://127.0.0.1:515", cfg.Name);
			Assert.Equal("127.0.0.1", cfg.PrinterAddress);
			// No job-tempo-ms is given, so the group's slow device flag sets a 2000 ms pace
			// between jobs.
			Assert.Equal(2000, cfg.JobTempoMs);
			var raw = cfg.GetConfigForProtocol<RawConfig>(SendSpoolProtocol.Raw);
			// The port comes from the queue and the buffer from the group's buffer-size-ko, 64 ×
			// 1024 = 65536 bytes.
			Assert.Equal((9101, 64 * 1024, 200), (raw.Port, raw.BufferSize, raw.BufferTempoMs));
			Assert.Equal("PASSTHRU", cfg.GetConfigForProtocol<LprConfig>(SendSpoolProtocol.Lpr).QueueName);
			// Protocols with no section of their own take their defaults: IPPS enabled, IPP not.
			Assert.True(cfg.IsProtocolEnabled(SendSpoolProtocol.Ipps));
			Assert.False(cfg.IsProtocolEnabled(SendSpoolProtocol.Ipp));
			Assert.Null(cfg.ConnectionTimeoutMs);

			// the settings travel to the other servers as JSON
			var copy = new SpoolingQueueConfig();
			copy.JsonUnpack(cfg.JsonPack(CrystalJsonSettings.Json, CrystalJson.DefaultResolver), CrystalJson.DefaultResolver);
			Assert.Equal((cfg.Name, cfg.DefaultProtocol, cfg.PrinterAddress), (copy.Name, copy.DefaultProtocol, copy.PrinterAddress));
			Assert.Equal(9101, copy.GetConfigForProtocol<RawConfig>(SendSpoolProtocol.Raw).Port);
			Assert.Equal("PASSTHRU", copy.GetConfigForProtocol<LprConfig>(SendSpoolProtocol.Lpr).QueueName);
		}

		[Fact]
		public void A_Default_Protocol_That_Is_Not_Enabled_Falls_Back_To_An_Enabled_One()
		{
			var queue = Xml("<queue><queue-config><spool-sending><default-protocol>ipp</default-protocol><printer-address>printer.local</printer-address><slow-device>ENABLE</slow-device><job-tempo-ms>500</job-tempo-ms><ipps><enabled>false</enabled></ipps></spool-sending></queue-config></queue>");

			var cfg = SpoolingQueueConfig.GetFromConfig("Q2", "127.0.0.1", "Printer 2", queue, null);

			// IPP, the default asked for, is not enabled and IPPS is turned off, so Raw is picked,
			// and Name is then the display name.
			Assert.Equal(SendSpoolProtocol.Raw, cfg.DefaultProtocol);
			Assert.Equal("Printer 2", cfg.Name);
			Assert.Equal("printer.local", cfg.PrinterAddress);
			// A slow-device value of ENABLE is taken, and the queue's job-tempo-ms of 500 replaces
			// the 2000 ms pace seen above, with no group at all.
			Assert.Equal(500, cfg.JobTempoMs);
			Assert.False(cfg.IsProtocolEnabled(SendSpoolProtocol.Ipps));
		}

		[Fact]
		public void A_Queue_Whose_Job_Pace_Changed_Gets_A_Config_That_Differs_From_Its_Old_One()
		{
			const string queue = "<queue><queue-config><spool-sending><default-protocol>raw</default-protocol><slow-device>ENABLE</slow-device><job-tempo-ms>{0}</job-tempo-ms></spool-sending></queue-config></queue>";
			var cfg = SpoolingQueueConfig.GetFromConfig("Q3", "127.0.0.1", "Printer 3", Xml(string.Format(queue, 500)), null);

			// Configs built from the same XML are equal; only the job pace differs in the second
			// comparison.
			Assert.True(cfg.Equals(SpoolingQueueConfig.GetFromConfig("Q3", "127.0.0.1", "Printer 3", Xml(string.Format(queue, 500)), null)));
			Assert.False(cfg.Equals(SpoolingQueueConfig.GetFromConfig("Q3", "127.0.0.1", "Printer 3", Xml(string.Format(queue, 2000)), null)));
		}
	}
}
