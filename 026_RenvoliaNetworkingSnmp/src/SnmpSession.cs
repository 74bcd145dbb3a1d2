/*
 * Represents an SNMP session bound to one configuration. It can also answer requests without a
 * network. For fake sessions, Get, GetNext and GetBulk are served first by an override callback,
 * then from ghost image files located by a path callback, with each loaded image cached per path.
 * Every session, copies included, gets a new process-wide Id.
 */
using System.Threading.Tasks;

namespace Renvolia.Networking.Snmp
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Net;
	using System.Net.Sockets;
	using System.Threading;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Diagnostics.Logging;
	using Renvolia.Networking.Snmp.Networking.SNMP;

	[DebuggerDisplay("Id=#{Id}, HostName={HostName}, Read={ReadCommunity}, Version={Version}")]
	public sealed partial class SnmpSession
	{
		/// <summary>
		/// Shared by all sessions and incremented with Interlocked, so concurrent constructors get
		/// distinct ids, starting at 1.
		/// </summary>
		private static Int32 IdCounter;

		public Int32 Id { get; }

		/// <summary>Is this session backed by a ghost file ?</summary>
		public bool IsFake { get; }

		/// <summary>Internal configuration object</summary>
		public Networking.SNMP.ISnmpConfig SnmpConfig { get; }

		/// <summary>
		/// Ghost images keyed by path, filled lazily by GetDataBlock under a lock on this
		/// dictionary.
		/// </summary>
		private readonly Dictionary<string, SnmpGhostImage> m_ghostImages;
		private readonly Func<PduType, Oid, string, ValueTask<SnmpDataBlock?>> m_getDataBlock;
		private readonly Func<PduType, Oid, string, ValueTask<string?>> m_getGhostPath;

		/// <summary>Logger</summary>
		private readonly Logger Log;

		/// <summary>Logging Provider</summary>
		private readonly ILogProvider LogProvider;

		/// <summary>DNS Helper</summary>
		private readonly IDnsHelper? Dns;

		/// <summary>Create a new snmp session to a device</summary>
		public SnmpSession(
			Networking.SNMP.ISnmpConfig snmpConfig,
			ILogProvider? logProvider = null,
			IDnsHelper? dnsHelper = null,
			Func<PduType, Oid, string, ValueTask<string?>>? getGhostPath = null,
			Func<PduType, Oid, string, ValueTask<SnmpDataBlock?>>? getOverride = null
		)
		{
			Contract.NotNull(snmpConfig, nameof(snmpConfig));

			this.Id = Interlocked.Increment(ref IdCounter);
			this.SnmpConfig = snmpConfig;
			this.LogProvider = logProvider ?? LogProviders.Default;
			this.Log = LogProvider.CreateLogger("SNMP:SnmpSession");
			this.Dns = dnsHelper;

			this.IsFake = getGhostPath != null || getOverride != null;

			// The default callbacks return null, so GetDataBlock falls through both lookups to a
			// nullobj block.
			m_getGhostPath = getGhostPath ?? ((type, oid, community) => default);
			m_getDataBlock = getOverride ?? ((type, oid, community) => default);

			m_ghostImages = new Dictionary<string, SnmpGhostImage>();
		}

		/// <summary>
		/// Shares configuration, logging and callbacks with the original but starts with an empty
		/// ghost image cache and a new Id.
		/// </summary>
		public SnmpSession(SnmpSession copy)
		{
			this.Id = Interlocked.Increment(ref IdCounter);
			this.SnmpConfig = copy.SnmpConfig;
			this.LogProvider = copy.LogProvider;
			this.Dns = copy.Dns;
			this.Log = copy.Log;

			this.IsFake = copy.IsFake;
			this.m_ghostImages = new Dictionary<string, SnmpGhostImage>();
			this.m_getGhostPath = copy.m_getGhostPath;
			this.m_getDataBlock = copy.m_getDataBlock;
		}

		public ISnmpConnection GetNewConnection()
		{
			return GetNewConnection(CommonSnmpConnection.DefaultRecvTimeout, CommonSnmpConnection.DefaultRetries);
		}

		/// <summary>
		/// PDU types other than Get, GetBulk and GetNext get an empty response; OIDs are resolved
		/// one after another, so results keep the order of oids.
		/// </summary>
		public async ValueTask<SnmpPacket> FakeRequest(PduType type, string community, Oid[] oids)
		{
			Contract.NotNull(oids, nameof(oids));

			if (type != PduType.Get && type != PduType.GetBulk && type != PduType.GetNext)
			{
				return SnmpPacket.CreateEmptyResponse(community, 0);
			}

			var results = new SnmpDataBlock[oids.Length];
			for (int i = 0; i < oids.Length; i++)
			{
				results[i] = await this.GetDataBlock(type, community, oids[i]);
			}
			return SnmpPacket.Pack(type, community, results!);
		}

		public async ValueTask<SnmpPacket> FakeRequest(PduType type, string community, Oid oid)
		{
			if (type != PduType.Get && type != PduType.GetBulk && type != PduType.GetNext)
			{
				return SnmpPacket.CreateEmptyResponse(community, 0);
			}

			var dataBlock = await this.GetDataBlock(type, community, oid);
			return SnmpPacket.Pack(type, community, new [] { dataBlock });
		}

		/// <summary>
		/// The override wins; a ghost path is asked for only when it returns null. GetBulk is
		/// answered like Get with a single value. A missing value becomes a nullobj block, so the
		/// result is never null.
		/// </summary>
		public async ValueTask<SnmpDataBlock> GetDataBlock(PduType type, string community, Oid oid)
		{
			var res = await m_getDataBlock(type, oid, community);
			if (res == null)
			{
				// Look in ghost file...
				var ghostPath = await m_getGhostPath.Invoke(type, oid, community);
				if (ghostPath != null)
				{
					SnmpGhostImage? image;
					// Only the cache lookup and creation are locked; the image query runs outside
					// the lock.
					lock (m_ghostImages)
					{
						if (!m_ghostImages.TryGetValue(ghostPath, out image))
						{
							image = new SnmpGhostImage(ghostPath);
							m_ghostImages.Add(ghostPath, image);
						}
					}

					switch (type)
					{
						case PduType.Get:
						case PduType.GetBulk:
							res = image.Get(oid);
							break;
						case PduType.GetNext:
							res = image.GetNext(oid);
							break;
					}
				}
			}
			return res ?? new SnmpDataBlock(oid);
		}

		public override int GetHashCode()
		{
			return Id;
		}

	}
}
