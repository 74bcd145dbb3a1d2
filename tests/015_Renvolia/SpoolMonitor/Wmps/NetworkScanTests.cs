using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Monitoring.ExpertSystem;
using Renvolia.Monitoring.ExpertSystem.CoreTypes;
using Renvolia.Monitoring.ExpertSystem.IOManagers;
using Renvolia.Monitoring.ExpertSystem.PrinterDb;
using Renvolia.Monitoring.ExpertSystem.Rules;
using Renvolia.Networking.Snmp;
using Renvolia.Tests.Monitoring;
using Xunit;

namespace Renvolia.Tests.Watchdoc.SpoolMonitor.Wmps
{
	public class NetworkScanTests
	{
		[Fact]
		public async Task A_Network_Scan_Of_A_Site_Subnet_Finds_The_Printer_That_Answers_Snmp_With_The_Default_Community()
		{
			// a printer at 127.0.0.1 that answers the Printer MIB (RFC 3805) with the default community
			var root = SnmpWalkTests.WriteWalk(
				SnmpDataBlock.CreateString(Oid.FromOid("1.3.6.1.2.1.1.1.0"), "Laser 4000"),
				SnmpDataBlock.CreateInteger(Oid.FromOid("1.3.6.1.2.1.25.3.5.1.1.1"), 3),
				SnmpDataBlock.CreateInteger(Oid.FromOid("1.3.6.1.2.1.43.10.2.1.4.1.1"), 12345));
			try
			{
				using (var network = new FakeNetwork(new[] { root }))
				{
					// built as NetworkScanService builds its scanner, the network being the fake one
					var printerDb = MemoryPrinterDb.CreateDefault();
					var scanner = new ScanExpertSystem(4, new IoManagerStore(TaskScheduler.Default, new IoStateStore(printerDb), network), printerDb, RulesHelpers.GetDefaultRules(), CancellationToken.None);
					var finished = new TaskCompletionSource<string>();

					// the site's subnet, as ScanOwnNetwork reads it from the server's GeoSite
					var subnet = new Subnet(new[] { new IpRange(null, "127.0.0.0/30", new RangeOptions { GeoSite = "site" }) }, null);
					await scanner.StartScanningAsync(subnet, (ip, values, rangeId) => Task.CompletedTask, null, false, error => { finished.TrySetResult(error); return Task.CompletedTask; });

					Assert.Same(finished.Task, await Task.WhenAny(finished.Task, Task.Delay(TimeSpan.FromSeconds(60))));
					Assert.Null(await finished.Task);
					var map = await scanner.PendingScan;
					Assert.Equal(AddressStatus.printer, map.GetIpStatus(IPAddress.Loopback));
					Assert.Equal(AddressStatus.none, map.GetIpStatus(IPAddress.Parse("127.0.0.2")));
					Assert.Equal(ScannerStatus.Idle, scanner.Status);
				}
			}
			finally
			{
				Directory.Delete(root, true);
			}
		}
	}
}
