/*
 * Builds raw walk files under a fresh temporary folder, one subfolder per host address, and checks
 * that a FakeNetwork replays them in several ways. Replies come back over an SNMP connection for
 * GET, GET-NEXT and walks, and through an IoManager that batches its requests. A host with no walk
 * fails and its failures are counted on its IoState. Each test gets its folder from WriteWalk and
 * deletes it in a finally block, which runs after the using blocks have disposed the network and
 * its connection.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Monitoring.ExpertSystem;
using Renvolia.Monitoring.ExpertSystem.IOManagers;
using Renvolia.Networking.Snmp;
using Xunit;

namespace Renvolia.Tests.Monitoring
{
	public class SnmpWalkTests
	{
		// MIB-II and Printer MIB (RFC 3805) objects of one printer: its name, its description, the level of its two supplies
		private static readonly Oid SysDescr = Oid.FromOid("1.3.6.1.2.1.1.1.0");
		private static readonly Oid SysName = Oid.FromOid("1.3.6.1.2.1.1.5.0");
		private static readonly Oid SuppliesLevel = Oid.FromOid("1.3.6.1.2.1.43.11.1.1.9.1");

		internal static string WriteWalk(params SnmpDataBlock[] blocks)
		{
			// The GUID in "N" format has 32 hex digits and no dashes, so concurrent tests never
			// share a folder.
			var root = Path.Combine(Path.GetTempPath(), "renvolia-walk-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(root, "127.0.0.1"));
			using (var writer = new SnmpWalkWriter(SnmpWalkWriter.FileFormat.Raw, Path.Combine(root, "127.0.0.1", FakeNetwork.WalkFile)))
			{
				writer.Initialize(IPAddress.Loopback, "public", SnmpWalkWriter.WalkFileFlags.Default);
				writer.BeginPackets();
				int id = 0;
				foreach (var block in blocks)
				{
					writer.WritePacket(SnmpPacket.CreateResponsePacket("public", ++id, SnmpError.noError, 0, new ISnmpDataBlock[] { block }), TimeSpan.Zero, 0);
				}
				// PacketsCount is checked inside the using block, before WrapUp, against one
				// packet per block.
				Assert.Equal(blocks.Length, writer.PacketsCount);
				writer.WrapUp();
			}
			return root;
		}

		[Fact]
		public void A_Walk_Written_By_The_Writer_Is_Replayed_By_The_Fake_Network()
		{
			var root = WriteWalk(
				SnmpDataBlock.CreateString(SysDescr, "Laser 4000"),
				SnmpDataBlock.CreateString(SysName, "Hall"),
				SnmpDataBlock.CreateInteger(SuppliesLevel.Add(1), 1200),
				SnmpDataBlock.CreateInteger(SuppliesLevel.Add(2), 35));
			try
			{
				using (var network = new FakeNetwork(new[] { root }))
				{
					Assert.True(network.HasHost("127.0.0.1"));
					Assert.True(network.HasWalk("127.0.0.1"));
					// The community "public" is the one the walk was written with.
					using (var cnx = network.GetSnmpConnection("127.0.0.1", 161, "public", TimeSpan.FromSeconds(1), 1))
					{
						Assert.Equal("Hall", cnx.Get(SysName).First.StringData);
						// GET-NEXT of the description answers the object that follows it in the walk
						var next = cnx.GetNext(SysDescr).First;
						Assert.Equal(SysName.Value, next.Oid.Value);
						// The walk stays under SuppliesLevel and gives its rows .1 and .2 in walk
						// order; sysDescr and sysName lie outside that subtree.
						var rows = cnx.Walk(SuppliesLevel);
						Assert.Equal(2, rows.Count);
						Assert.Equal(1200, rows[0].First.IntData);
						Assert.Equal(35, rows[1].First.IntData);
					}
				}
			}
			finally
			{
				Directory.Delete(root, true);
			}
		}

		[Fact]
		public async Task A_Printer_Is_Polled_Through_Its_Io_Manager_From_Its_Walk()
		{
			var root = WriteWalk(
				SnmpDataBlock.CreateString(SysName, "Hall"),
				SnmpDataBlock.CreateInteger(SuppliesLevel.Add(1), 1200),
				SnmpDataBlock.CreateInteger(SuppliesLevel.Add(2), 35),
				SnmpDataBlock.CreateInteger(SuppliesLevel.Add(3), 0));
			try
			{
				using (var network = new FakeNetwork(new[] { root }))
				{
					// With FakeNetwork set on the state, the IoManager's SNMP requests are
					// answered from the walk.
					var state = new IoState(IPAddress.Loopback) { FakeNetwork = network };
					// two OIDs a request, so that three OIDs take two requests, whose answers keep their order
					state.SnmpOptions.BatchSize = 2;
					using (var io = new IoManager(state, TaskScheduler.Default, null))
					{
						Assert.Equal(35, await io.Snmp.GetInt(SuppliesLevel.Add(2), CancellationToken.None));
						var rows = await io.Snmp.Walk(SuppliesLevel, CancellationToken.None);
						Assert.Equal(3, rows.Count);
						// With a batch size of 2, the first request asks for .3 and SysName and
						// the second asks for .1. The answers are expected back at the index of
						// their OID: 0 for the .3 row, "Hall" for SysName and 1200 for the .1 row.
						var blocks = await io.Snmp.GetSnmpDataBlocks(new[] { SuppliesLevel.Add(3), SysName, SuppliesLevel.Add(1) }, CancellationToken.None);
						Assert.Equal(0, blocks[0].IntData);
						Assert.Equal(1200, blocks[2].IntData);
						Assert.Equal("Hall", blocks[1].StringData);
						// None of the three calls above may count as a failed I/O.
						Assert.Equal(0, state.NbIoFailed);
					}
				}
			}
			finally
			{
				Directory.Delete(root, true);
			}
		}

		[Fact]
		public async Task A_Failed_Poll_Is_Counted_On_The_Host_State_And_Gives_No_Value()
		{
			var root = WriteWalk(SnmpDataBlock.CreateString(SysName, "Hall"));
			try
			{
				using (var network = new FakeNetwork(new[] { root }))
				{
					var state = new IoState(IPAddress.Parse("127.0.0.2")) { FakeNetwork = network };
					// The short timeout keeps the unanswered poll quick.
					state.SnmpOptions.Timeout = TimeSpan.FromMilliseconds(100);
					using (var io = new IoManager(state, TaskScheduler.Default, null))
					{
						// The failure gives null rather than an exception and adds exactly one to
						// NbIoFailed.
						Assert.Null(await io.Snmp.GetInt(SysName, CancellationToken.None));
						Assert.Equal(1, state.NbIoFailed);
					}
				}
			}
			finally
			{
				Directory.Delete(root, true);
			}
		}

		[Fact]
		public void A_Host_Without_A_Walk_Is_Unreachable_And_Its_Connection_Fails()
		{
			var root = WriteWalk(SnmpDataBlock.CreateString(SysName, "Hall"));
			try
			{
				using (var network = new FakeNetwork(new[] { root }))
				{
					Assert.False(network.HasHost("127.0.0.2"));
					Assert.False(network.HasWalk("127.0.0.2"));
					// Opening a connection to a host without a walk still succeeds; only the
					// request made on it throws.
					using (var cnx = network.GetSnmpConnection("127.0.0.2", 161, "public", TimeSpan.FromMilliseconds(100), 1))
					{
						Assert.ThrowsAny<Exception>(() => cnx.Get(SysName));
					}
				}
			}
			finally
			{
				Directory.Delete(root, true);
			}
		}

		[Fact]
		public void The_Writer_Refuses_A_Walk_File_On_A_Stream_It_Cannot_Seek()
		{
			// The Walk format is refused on a stream whose CanSeek is false, while WriteWalk
			// writes the Raw format to a file.
			Assert.Throws<ArgumentException>(() => new SnmpWalkWriter(SnmpWalkWriter.FileFormat.Walk, new NonSeekableStream()));
		}

		private sealed class NonSeekableStream : MemoryStream
		{
			public override bool CanSeek => false;
		}
	}
}
