namespace Renvolia.Networking.Snmp
{
	using System;
	using Renvolia.Networking.Snmp.Networking.SNMP;

	public sealed partial class SnmpSession
	{
		/// <summary>Opens a new connection to the device of this session</summary>
		/// <remarks>A fake session answers from its override and ghost files (see <see cref="FakeRequest(PduType,string,Oid[])"/>); an SNMPv3 session connects as its configuration says; otherwise the connection resolves the device's address through the session's DNS helper.</remarks>
		public ISnmpConnection GetNewConnection(TimeSpan recvTimeout, int retries)
		{
			if (this.IsFake)
			{
				return new SnmpConnection(this.SnmpConfig.Address, this.SnmpConfig.Port, this.SnmpConfig.ReadCommunity, null, recvTimeout, retries, this.LogProvider, null, this.Dns,
					(type, community, oids, ct) => FakeRequest(type, community, oids),
					(type, community, oid, ct) => FakeRequest(type, community, oid));
			}
			if (this.SnmpConfig.Version == SnmpVersion.Version3)
			{
				return this.SnmpConfig.GetSnmpConnection(recvTimeout, retries);
			}
			return new SnmpConnection(this.SnmpConfig.Address, this.SnmpConfig.Port, this.SnmpConfig.ReadCommunity, (this.SnmpConfig as SnmpV2Config)?.WriteCommunity, recvTimeout, retries, this.LogProvider, null, this.Dns);
		}
	}
}
