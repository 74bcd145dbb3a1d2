/*
 * Checks how a Subnet subtracts excluded ranges and spreads its addresses over seeded, shuffled
 * shards of workers. A second test checks that a NetworkMap can be stored again after a store was
 * cancelled.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Monitoring.ExpertSystem;
using Xunit;

namespace Renvolia.Tests.Monitoring
{
	public class SubnetTests
	{
		/// <summary>
		/// The second address is the exclusive upper bound of the range.
		/// </summary>
		private static IpRange Range(string from, string toExcluded)
		{
			return new IpRange(null, IPAddress.Parse(from), IPAddress.Parse(toExcluded), null);
		}

		[Fact]
		public void A_Scan_Walks_Each_Address_Of_A_Subnet_Once_In_A_Seeded_Order_Without_The_Excluded_Range()
		{
			// 10.0.0.0 to 10.0.0.191, less 10.0.0.0 to 10.0.0.63
			var subnet = new Subnet(new[] { Range("10.0.0.0", "10.0.0.192") }).RemoveRanges(new[] { Range("10.0.0.0", "10.0.0.64") });
			// 192 addresses less the 64 excluded ones leaves 128.
			Assert.Equal(128, subnet.AddressCount);

			// 3 shards of 50 addresses, 2 workers each
			var walk = subnet.GetRandomizedEnumerables(2, 50, 42);
			// 128 addresses in shards of 50 give three shards: 50, 50 and 28.
			Assert.Equal(3, walk.Count);
			// Flattens the walk by shard key, then worker, then address, so that two walks can be
			// compared in order.
			var seen = walk.OrderBy(s => s.Key).SelectMany(s => s.Value.SelectMany(worker => worker)).Select(kv => kv.Key.ToString()).ToList();

			Assert.Equal(128, seen.Distinct().Count());
			Assert.Equal(128, seen.Count);
			Assert.DoesNotContain("10.0.0.5", seen);
			Assert.Contains("10.0.0.64", seen);
			Assert.Contains("10.0.0.191", seen);
			// The order must differ from ascending last byte, so the walk is shuffled.
			Assert.NotEqual(seen.OrderBy(ip => IPAddress.Parse(ip).GetAddressBytes()[3]), seen);

			// the same seed gives the same order, so that an interrupted scan resumes where it stopped
			var again = subnet.GetRandomizedEnumerables(2, 50, 42).OrderBy(s => s.Key).SelectMany(s => s.Value.SelectMany(worker => worker)).Select(kv => kv.Key.ToString());
			Assert.Equal(seen, again);
		}

		[Fact]
		public async Task The_Map_Of_A_Scan_Is_Stored_Again_After_A_Store_Was_Cancelled()
		{
			var folder = Path.Combine(Path.GetTempPath(), "renvolia-netmap-" + Guid.NewGuid().ToString("N"));
			var path = Path.Combine(folder, "netmap.bin");
			try
			{
				var map = new NetworkMap(path, true);
				using (var cts = new CancellationTokenSource())
				{
					// the scan is stopped while its map is being stored
					map.Persist(cts.Token);
					cts.Cancel();
					// Awaiting the cancelled store must not throw.
					await map.PersistingTask;
				}
				// The file is removed so that only the second store can make the final assertion
				// pass.
				File.Delete(path);

				map.Persist(CancellationToken.None);
				await map.PersistingTask;
				Assert.True(File.Exists(path));
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}
	}
}
