using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Renvolia.Networking.Snmp;

namespace Renvolia.Tests.Monitoring.NetMon
{
	/// <summary>The SNMP agent of a printer on a loopback address of its own, port 161 (the port that a queue's SNMP settings give): it answers Get and GetNext (SNMPv1) from its objects, "no such name" past them</summary>
	internal sealed class LoopbackPrinter : IDisposable
	{
		// Printer MIB (RFC 3805) and Host Resources MIB (RFC 2790) objects
		public const string DeviceStatus = "1.3.6.1.2.1.25.3.2.1.5.1", PrinterStatus = "1.3.6.1.2.1.25.3.5.1.1.1", ErrorState = "1.3.6.1.2.1.25.3.5.1.2.1", AlertCount = "1.3.6.1.2.1.43.5.1.1.19.1";

		private readonly UdpClient m_udp;
		private readonly List<SnmpDataBlock> m_objects;

		public string Address { get; }

		public LoopbackPrinter(string address, IEnumerable<SnmpDataBlock> objects)
		{
			this.Address = address;
			m_objects = objects.OrderBy(block => block.Oid).ToList();
			m_udp = new UdpClient(new IPEndPoint(IPAddress.Parse(address), 161));
			Task.Run(Serve);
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

		private async Task Serve()
		{
			while (true)
			{
				UdpReceiveResult received;
				try { received = await m_udp.ReceiveAsync(); }
				catch (Exception e) when (e is ObjectDisposedException || e is SocketException) { return; }

				var request = SnmpPacket.Parse(received.Buffer, 0, received.Buffer.Length);
				var answers = new ISnmpDataBlock[request.DataBlocks.Length];
				int missing = 0;
				for (int i = 0; i < answers.Length && missing == 0; i++)
				{
					var oid = request.DataBlocks[i].Oid;
					answers[i] = request.Request == PduType.GetNext ? m_objects.FirstOrDefault(block => block.Oid.CompareTo(oid) > 0) : m_objects.FirstOrDefault(block => block.Oid == oid);
					if (answers[i] == null) missing = i + 1;
				}
				var response = missing == 0
					? SnmpPacket.CreateResponsePacket(request.Community, request.PacketId, SnmpError.noError, 0, answers)
					: SnmpPacket.CreateResponsePacket(request.Community, request.PacketId, SnmpError.noSuchName, missing, request.DataBlocks);
				var bytes = response.Forge(null).GetBytes();
				await m_udp.SendAsync(bytes, bytes.Length, received.RemoteEndPoint);
			}
		}

		public void Dispose() => m_udp.Close();
	}
}
