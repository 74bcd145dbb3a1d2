using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Renvolia.Configuration;
using Renvolia.Globalization.Wml;
using Renvolia.Networking.Snmp;
using Renvolia.Networking.Snmp.MIB;
using Renvolia.Tools.Crystal;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Monitoring.NetMon;
using Renvolia.Watchdoc.SpoolMonitor;
using Xunit;

namespace Renvolia.Tests.Monitoring.NetMon
{
	/// <summary>The NetMon monitor of a queue, as its queue starts it (monitors/NETMON of the queue's configuration, the queue's SNMP settings), polling printers on loopback with the table that the server ships (%data%/netmon-config.xml)</summary>
	public class NetMonitorTests : IDisposable
	{
		private readonly string m_folder = Path.Combine(Path.GetTempPath(), "renvolia-netmon-" + Guid.NewGuid().ToString("N"));
		// loopback addresses of their own, whose port 161 no other run takes
		private readonly string m_subnet = "127." + new Random().Next(100, 250) + "." + new Random().Next(1, 250) + ".";
		private readonly List<IDisposable> m_started = new List<IDisposable>();

		public void Dispose()
		{
			foreach (var started in m_started) started.Dispose();
			Config.Unload();
			Directory.Delete(m_folder, true);
		}

		private sealed class Device : IHALDeviceStatusNotifier
		{
			public readonly List<HALDeviceStatus> Statuses = new List<HALDeviceStatus>();
			public void NotifyStatusEvent(object sender, PrinterEventArgs e) => Statuses.Add(e.Status);
			public void NotifySuppliesEvent(object sender, PrinterSuppliesEventArgs e) { }
			public void NotifyConfigEvent(object sender, PrinterConfigurationEventArgs e) { }
		}

		/// <summary>Starts the monitor of the queue on the printer's address and polls it once</summary>
		private NetMonitor Monitor(string id, string address, Device device)
		{
			var queue = Config.GetConfigNode("queues/queue[@id=\"" + id + "\"]");
			var monitor = new NetMonitor(device, id + "#NETMON", queue.WrapSubConfigNodeUnsafe("monitors/NETMON", false), SnmpMonitoringParameters.Create(new SnmpV2Config { Address = address, Port = 161, ReadCommunity = "public" }));
			m_started.Add(monitor);
			monitor.Start(nothread: true);
			monitor.Tick(true, CancellationToken.None);
			return monitor;
		}

		[Fact]
		public void Printers_Are_Polled_Into_Status_Supplies_And_Trays_With_Their_Alerts_And_A_Host_Without_Snmp_Is_Marked_Failed()
		{
			Directory.CreateDirectory(m_folder);
			var queues = new[] { "JAM", "LOW", "OK", "MUTE" }.Select((id, i) => "<queue id='" + id + "'><device-infos><device-ip>" + m_subnet + (i + 1) + "</device-ip></device-infos><monitors><NETMON enabled='true'/></monitors></queue>");
			File.WriteAllText(Path.Combine(m_folder, "config.xml"), "<config><plugins><NETMON><netmon-profiles>" + Path.Combine(m_folder, "netmon-profiles.xml") + "</netmon-profiles></NETMON></plugins><queues>" + string.Concat(queues) + "</queues></config>");
			Config.Load(Path.Combine(m_folder, "config.xml"));
			var context = new WatchdocContext();
			context.SetupInternalConfig();
			context.WmlInit();
			var wml = WmlMessages.CurrentApplication.GetLanguagePack(null, false);

			// a paper jam: the device is down, the printer tells it jammed, its alert is critical; cyan is low on another one, whose alert warns; the third is fine
			m_started.Add(LoopbackPrinter.Start(m_subnet + "1", LoopbackPrinter.Objects("Hall", 5, 1, 0x04, 80, 70, ((int) PrtAlertCodeTC.Jam, 3, 13, "Paper jam in tray 1"))));
			m_started.Add(LoopbackPrinter.Start(m_subnet + "2", LoopbackPrinter.Objects("Lab", 3, 3, 0x20, 60, 4, ((int) PrtAlertCodeTC.MarkerTonerAlmostEmpty, 4, 11, "Cyan toner low"))));
			m_started.Add(LoopbackPrinter.Start(m_subnet + "3", LoopbackPrinter.Objects("Desk", 2, 3, 0x00, 90, 85)));
			var devices = new[] { new Device(), new Device(), new Device(), new Device() };
			var since = DateTimeOffset.Now;
			var jam = Monitor("JAM", m_subnet + "1", devices[0]);
			var mute = Monitor("MUTE", m_subnet + "4", devices[3]);
			var low = Monitor("LOW", m_subnet + "2", devices[1]);
			var ok = Monitor("OK", m_subnet + "3", devices[2]);

			Assert.Equal(HALDeviceStatus.Critical, jam.CurrentStatus);
			Assert.True(jam.IsPaperJam);
			Assert.Equal(HALDeviceStatus.Critical, Assert.Single(devices[0].Statuses));
			Assert.Equal(new[] { "8:Critical:Paper jam in tray 1" }, jam.OutputAlerts(wml).Select(a => (int) a.Code + ":" + a.ErrorSeverity + ":" + a.Description));

			Assert.Equal(HALDeviceStatus.Ready, low.CurrentStatus);
			Assert.True(low.IsTonerLow && !low.IsPaperJam);
			Assert.Equal(new[] { "1104:Warning:Cyan toner low" }, low.OutputAlerts(wml).Select(a => (int) a.Code + ":" + a.ErrorSeverity + ":" + a.Description));

			Assert.Equal(HALDeviceStatus.Ready, ok.CurrentStatus);
			Assert.False(ok.IsTonerLow || ok.IsPaperJam || ok.HasAlerts());

			// the supplies and trays, as the queue's status shows them and its counters record them
			var status = new StringBuilder();
			low.OutputStatus(new CrystalXmlWriter(), status, wml);
			var summary = XElement.Parse(status.ToString().Replace("awd:", "")).Descendants("summary").Single();
			Assert.Equal(new[] { "0:60:black toner", "1:4:cyan toner" }, summary.Element("inks").Elements("ink").Select(e => e.Attribute("index").Value + ":" + e.Attribute("level").Value + ":" + e.Attribute("description").Value));
			Assert.Equal(new[] { "0:50:Tray 1" }, summary.Element("trays").Elements("paper").Select(e => e.Attribute("index").Value + ":" + e.Attribute("level").Value + ":" + e.Attribute("label").Value));
			var counters = new HALQueuesCounters("LOCAL", "LOW", "default");
			low.FillQueuesCounters(counters);
			Assert.Equal("60:4:50", counters.SupplyTonerBlack + ":" + counters.SupplyTonerCyan + ":" + counters.InputTray1);

			// no SNMP agent answers at the fourth address: no status is read from it, its monitor tells why, and the monitors started after it poll their printers
			Assert.False(mute.IsStatusMonitor);
			Assert.Equal(HALDeviceStatus.Unknown, mute.Status);
			Assert.Contains("timed out", mute.LastError);

			// each poll counts the time since the one before it, so the time counted is never longer than the time watched
			mute.Tick(true, CancellationToken.None);
			mute.Tick(true, CancellationToken.None);
			Assert.InRange(mute.GetStatusCounters().Sum(t => t.Ticks), 1, (DateTimeOffset.Now - since).Ticks);
		}

		[Fact]
		public void A_Network_Range_Across_Two_Segments_Keeps_Its_Bounds_In_Address_Order()
		{
			Directory.CreateDirectory(m_folder);
			var range = Renvolia.Watchdoc.Monitoring.NetworkRange.Create("lan", "192.168.0.250", "192.168.1.5");

			Assert.Equal("192.168.0.250-192.168.1.5", range.From + "-" + range.To);
			Assert.Equal(10, range.Count);
			Assert.True(range.Contains(System.Net.IPAddress.Parse("192.168.1.1")));
			Assert.False(range.Contains(System.Net.IPAddress.Parse("192.168.0.5")));
		}
	}
}
