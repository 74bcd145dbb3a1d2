/*
 * Builds SNMP GET requests from an XML profile node, read from either the default config or the
 * profiles store depending on the constructor flag. The constructor reads the expire and indexof
 * attributes, while the oid child nodes are read on first use and cached. If indexof is empty, the
 * OIDs are queried directly. Otherwise their integer values serve as indexes into a second query,
 * whose values are merged back in order. The public Do*Request methods turn the packet blocks into
 * typed arrays and keep the last array as Result.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Threading;
using System.Xml;
using Renvolia.Diagnostics;
using Renvolia.Networking.Snmp;
using Renvolia.Watchdoc.NetMon.Helpers;

namespace Renvolia.Watchdoc.Monitoring.NetMon.Snmp
{
	[DebuggerDisplay("Id={m_id}, Type={m_resultType}, Result={m_result}, Expire={m_expire}, Count={m_oids.Length}")]
	public sealed class SnmpMonitorRequest
	{
		#region Private Members...

		private readonly bool m_fromDefaultProfiles;
		private readonly string m_id;
		private readonly string m_xpath;
		/// <summary>
		/// Holds the array from the most recent Do*Request call; it is null until one completes.
		/// </summary>
		private object m_result;
		private readonly TimeSpan m_expire;
		private readonly string m_indexOf;
		private SnmpResultType m_resultType;
		private Oid[] m_oids;

		private static readonly SiouxSink Sioux = new SiouxSink("SNMP", nameof(SnmpMonitorRequest));

		#endregion

		#region Public Properties...

		[SuppressMessage("ReSharper", "UnusedMember.Global")]
		private string IndexOf => m_indexOf;

		public TimeSpan Expire => m_expire;

		public object Result => m_result;

		public SnmpResultType Type
		{
			get => m_resultType;
			set => m_resultType = value;
		}

		public SnmpMonitorRequest(string id, string xpath, bool fromDefaultProfiles)
			{
			m_fromDefaultProfiles = fromDefaultProfiles;
			m_id = id;
			m_xpath = xpath;
			m_expire = TimeSpan.FromSeconds(m_fromDefaultProfiles
								? SnmpNetmonConfig.GetInt(m_xpath + "/@expire", 0)
								: SnmpNetmonProfiles.GetInt(m_xpath + "/@expire", 0));
			m_indexOf = m_fromDefaultProfiles ? SnmpNetmonConfig.GetString(m_xpath + "/@indexof", String.Empty) : SnmpNetmonProfiles.GetString(m_xpath + "/@indexof", String.Empty);
		}

		/// <summary>
		/// The first access runs Fetch, which stores the array in m_oids, so later accesses reuse
		/// it.
		/// </summary>
		private Oid[] Oids => m_oids ?? Fetch();

		#endregion

		#region Private Methods...

		private Oid[] Fetch()
		{
			XmlNodeList nodes = m_fromDefaultProfiles ? SnmpNetmonConfig.SelectNodes(m_xpath + "/oid") : SnmpNetmonProfiles.SelectNodes(m_xpath + "/oid");
			int length = nodes.Count;
			Oid[] oids = new Oid[length];

			for (int i = 0; i < length; i++)
			{
				string s = nodes[i].InnerText;

				// A node with empty text leaves a null entry, so the array length still matches
				// the node count.
				if(!String.IsNullOrEmpty(s))
					oids[i] = Oid.FromOid(s);
			}
			m_oids = oids;
			return oids;
		}

		private ISnmpPacket DoRequest(ISnmpConnection cnx, CancellationToken ct)
		{
			ISnmpPacket pkt;
			var oids = this.Oids;
			var indexOf = this.IndexOf;

			ct.ThrowIfCancellationRequested();

			// If the index query returns an invalid packet, it skips this branch and is returned
			// unchanged.
			if (indexOf.Length <= 0)
			{
				pkt = cnx.Get(oids);
			}
			else
			{
				// récupérer d'abord la table des index
				pkt = cnx.Get(oids);

				if (pkt.IsValid)
				{
					// Only positive indexes count; zero or negative ones mean the position has no
					// row to query.
					int nBlockWithValue = 0;
					int nPktId = pkt.PacketId;

					int nBlocks = pkt.DataBlocks.Length;
					var intIndex = new int[nBlocks];
					for (int i = 0; i < nBlocks; ++i)
					{
						intIndex[i] = pkt[i].IntData;
						if (intIndex[i] > 0)
							nBlockWithValue++;
					}
					//if ntBlockWithValue == 0 donc il y a pas d'index a recuperer
					if (nBlockWithValue == 0)
						return SnmpPacket.CreateEmptyResponse(cnx.ReadCommunity, nPktId);

					//on construit les oid à interroger
					oids = new Oid[nBlockWithValue];
					int pos = 0;
					for (int i = 0; i < nBlocks; ++i)
					{
						if (intIndex[i] > 0)
						{
							// on ajoute l'index
							oids[pos++] = new Oid(indexOf + "." + intIndex[i].ToString());
						}
					}

					ct.ThrowIfCancellationRequested();

					var pktValue = cnx.Get(oids);

					// An invalid value response is returned as it is, like an invalid index response.
					if (!pktValue.IsValid)
						return pktValue;

					// construire le paquet resultat
					pos = 0;
					var packet = new ISnmpDataBlock[nBlocks];
					for (int i = 0; i < packet.Length; ++i)
					{
						packet[i] = intIndex[i] <= 0 ? new SnmpDataBlock(Oid.Base) : pktValue.DataBlocks[pos++];
					}

					// Reuses the first packet's id so that the merged response matches the
					// original request.
					pkt = SnmpPacket.CreateResponsePacket(cnx.ReadCommunity, nPktId, SnmpError.noError, 0, packet);
				}
			}
			return pkt;

		}

		#endregion

		#region Public Methods...

		public int[] DoIntRequest(ISnmpConnection cnx, CancellationToken ct)
		{
			var packet = DoRequest(cnx, ct);
			// The array length follows the packet's block count, which in the indexed case equals
			// the number of configured OIDs.
			var res = new int[packet.DataBlocks.Length];
			for (int i = 0; i < res.Length; ++i)
			{
				res[i] = packet[i].IntData;
			}
			m_result = res;
			return res;
		}

		public ulong[] DoULongRequest(ISnmpConnection cnx, CancellationToken ct)
		{
			var packet = DoRequest(cnx, ct);
			var res = new ulong[packet.DataBlocks.Length];
			for (int i = 0; i < res.Length; ++i)
			{
				res[i] = packet[i].UInt64Data;
			}
			m_result = res;
			return res;
		}

		public string[] DoStringRequest(ISnmpConnection cnx, EncodingTable encodings, CancellationToken ct)
		{
			var packet = DoRequest(cnx, ct);
			var res = new string[packet.DataBlocks.Length];
			for (int i = 0; i < res.Length; ++i)
			{
				// Every block is decoded with the table's default encoding.
				res[i] = packet[i].GetStringValue(encodings.Default);
			}
			m_result = res;
			return res;
		}

		#endregion

	}

}
