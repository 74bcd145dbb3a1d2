using System.Collections.Generic;
using System.Linq;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
using Renvolia.Watchdoc.Servers;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
	/// <summary>
	/// The servers a queue can be created on: this server, and the slaves that the master sees
	/// (none on a single server or a slave).
	/// </summary>
	public class WmpsServersDispatcher
	{
		public WmpsServersDispatcher(WatchdocContext context)
		{
			Contract.NotNull(context, "context");
			this.Watchdoc = context;
		}

		public WatchdocContext Watchdoc { get; }

		public IList<IDomainSlaveView> GetServers()
		{
			return (this.Watchdoc.Server as MasterServer)?.MasterDomainController.Slaves.ToList() ?? new List<IDomainSlaveView>();
		}

		/// <summary>
		/// Null when no server has this id.
		/// </summary>
		public ServerDescription GetServer(string serverId)
		{
			if (serverId == this.Watchdoc.ServerId)
			{
				return new ServerDescription { Id = this.Watchdoc.Server.Id, Name = this.Watchdoc.Server.Name, GeoSite = this.Watchdoc.Server.GeoSite };
			}

			var slave = GetServers().FirstOrDefault(s => s.Id == serverId);
			return slave == null ? null : new ServerDescription { Id = slave.Id, Name = slave.Name, Uri = slave.Uri.AbsoluteUri, DnsAlias = slave.DnsAlias, GeoSite = slave.GeoSite };
		}
	}
}
