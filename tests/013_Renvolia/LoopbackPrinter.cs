using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Renvolia.Monitoring.ExpertSystem.IOManagers;
using Renvolia.Networking.Snmp;

namespace Renvolia.Tests.Monitoring.NetMon
{
	/// <summary>A printer on a loopback address of its own, port 161 (the port that a queue's SNMP settings give): the SNMP agent of the scan tests (SnmpAgent), answering from a walk of its objects</summary>
	internal static class LoopbackPrinter
	{
		// Printer MIB (RFC 3805) and Host Resources MIB (RFC 2790) objects
		public const string DeviceStatus = "1.3.6.1.2.1.25.3.2.1.5.1", PrinterStatus = "1.3.6.1.2.1.25.3.5.1.1.1", ErrorState = "1.3.6.1.2.1.25.3.5.1.2.1", AlertCount = "1.3.6.1.2.1.43.5.1.1.19.1";

		public static SnmpAgent Start(string address, IEnumerable<SnmpDataBlock> objects)
		{
			string root = SnmpWalkTests.WriteWalk(objects.OrderBy(block => block.Oid).ToArray());
			return new SnmpAgent(IPAddress.Parse(address), Path.Combine(root, "127.0.0.1", FakeNetwork.WalkFile));
		}

		/// <summary>A printer of one black and one cyan toner (levels in percent), one tray and one output bin, whose device, printer and error states and alerts (code, severity, group, description) are given</summary>
		public static IEnumerable<SnmpDataBlock> Objects(string name, int deviceStatus, int printerStatus, byte errorState, int black, int cyan, params (int Code, int Severity, int Group, string Text)[] alerts)
		{
			SnmpDataBlock Int(string oid, int value) => SnmpDataBlock.CreateInteger(Oid.FromOid(oid), value);
			SnmpDataBlock Text(string oid, string value) => SnmpDataBlock.CreateString(Oid.FromOid(oid), value);
			var objects = new List<SnmpDataBlock>
			{
				Text("1.3.6.1.2.1.1.1.0", "Laser 4000"), Int("1.3.6.1.2.1.1.3.0", 360000),
				Text("1.3.6.1.2.1.25.3.2.1.3.1", "Laser 4000 " + name), Int(DeviceStatus, deviceStatus), Int(PrinterStatus, printerStatus),
				new SnmpDataBlock(Oid.FromOid(ErrorState), SnmpType.str, new[] { errorState }.AsSlice()),
				Text("1.3.6.1.2.1.43.5.1.1.16.1", name), Text("1.3.6.1.2.1.43.5.1.1.17.1", "SN-" + name), Int(AlertCount, alerts.Length),
				Int("1.3.6.1.2.1.43.8.2.1.2.1.1", 4), Int("1.3.6.1.2.1.43.8.2.1.9.1.1", 500), Int("1.3.6.1.2.1.43.8.2.1.10.1.1", 250),
				Text("1.3.6.1.2.1.43.8.2.1.12.1.1", "A4"), Text("1.3.6.1.2.1.43.8.2.1.13.1.1", "Tray 1"), Text("1.3.6.1.2.1.43.8.2.1.18.1.1", "Tray 1"),
				Int("1.3.6.1.2.1.43.9.2.1.2.1.1", 3), Int("1.3.6.1.2.1.43.9.2.1.4.1.1", 250), Int("1.3.6.1.2.1.43.9.2.1.5.1.1", 200), Text("1.3.6.1.2.1.43.9.2.1.7.1.1", "Bin 1"), Text("1.3.6.1.2.1.43.9.2.1.12.1.1", "Bin 1"),
				Int("1.3.6.1.2.1.43.10.2.1.4.1.1", 12000),
			};
			var colors = new[] { ("black", black), ("cyan", cyan) };
			for (int i = 1; i <= colors.Length; i++)
			{
				objects.AddRange(new[] { Int("1.3.6.1.2.1.43.11.1.1.3.1." + i, i), Int("1.3.6.1.2.1.43.11.1.1.4.1." + i, 3), Int("1.3.6.1.2.1.43.11.1.1.5.1." + i, 3), Text("1.3.6.1.2.1.43.11.1.1.6.1." + i, colors[i - 1].Item1 + " toner"),
					Int("1.3.6.1.2.1.43.11.1.1.8.1." + i, 100), Int("1.3.6.1.2.1.43.11.1.1.9.1." + i, colors[i - 1].Item2), Text("1.3.6.1.2.1.43.12.1.1.4.1." + i, colors[i - 1].Item1) });
			}
			for (int i = 1; i <= alerts.Length; i++)
			{
				var (code, severity, group, text) = alerts[i - 1];
				objects.AddRange(new[] { Int("1.3.6.1.2.1.43.18.1.1.2.1." + i, severity), Int("1.3.6.1.2.1.43.18.1.1.3.1." + i, 4), Int("1.3.6.1.2.1.43.18.1.1.4.1." + i, group),
					Int("1.3.6.1.2.1.43.18.1.1.5.1." + i, 1), Int("1.3.6.1.2.1.43.18.1.1.6.1." + i, 0), Int("1.3.6.1.2.1.43.18.1.1.7.1." + i, code), Text("1.3.6.1.2.1.43.18.1.1.8.1." + i, text) });
			}
			return objects;
		}
	}
}
