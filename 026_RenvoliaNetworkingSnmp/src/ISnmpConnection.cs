/*
 * Declares the operations run against the SNMP agent of one host: reads by Get and GetNext, writes
 * by SetAsync, and subtree walks, mostly in both blocking and task-based forms. Every request
 * returns ISnmpPacket replies, or lists and dictionaries of them.
 */
namespace Renvolia.Networking.Snmp
{
	using System;
	using System.Collections.Generic;
	using System.Net;
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>A connection to the SNMP agent of one host, whatever the version of the protocol</summary>
	public interface ISnmpConnection : IDisposable
	{
		bool IsSnifferEnabled { get; set; }

		string? SnifferName { get; set; }

		string Host { get; }

		IPAddress? Address { get; }

		string ReadCommunity { get; }

		double PacketLoss { get; }

		/// <summary>
		/// RecvTimeout and Retries can be set, so a caller can change them between requests on the
		/// same connection.
		/// </summary>
		TimeSpan RecvTimeout { get; set; }

		int Retries { get; set; }

		bool Test(out string? error);

		ISnmpPacket Get(Oid oid);

		Task<ISnmpPacket> GetAsync(Oid oid, CancellationToken ct = default);

		ISnmpPacket Get(Oid[] oids);

		Task<ISnmpPacket> GetAsync(IEnumerable<Oid> oids, CancellationToken ct = default);

		ISnmpPacket GetNext(Oid oid);

		ISnmpPacket GetNext(Oid[] oids);

		Task<ISnmpPacket> GetNextAsync(Oid oid, CancellationToken ct = default);

		Task<ISnmpPacket> GetNextAsync(IEnumerable<Oid> oids, CancellationToken ct = default);

		Task<ISnmpPacket> SetAsync(Oid oid, string value, CancellationToken ct = default);

		Task<ISnmpPacket> SetAsync(Oid oid, int value, CancellationToken ct = default);

		Task<ISnmpPacket> SetAsync(IEnumerable<KeyValuePair<Oid, string>> list, CancellationToken ct = default);

		Task<ISnmpPacket> SetAsync(SnmpDataBlock[] dataBlocks, CancellationToken ct = default);

		List<ISnmpPacket> Walk(Oid reqOid);

		Task<List<ISnmpPacket>> WalkAsync(Oid reqOid, CancellationToken ct = default);

		/// <summary>
		/// The nullable return lets a walk in which no block matches the predicate end without a
		/// result.
		/// </summary>
		Task<ISnmpDataBlock?> WalkFirstOrDefault(Oid root, Func<ISnmpDataBlock, bool> predicate, CancellationToken ct = default);

		Dictionary<string, ISnmpPacket> BroadcastGetNext(Oid[] oids);
	}

}
