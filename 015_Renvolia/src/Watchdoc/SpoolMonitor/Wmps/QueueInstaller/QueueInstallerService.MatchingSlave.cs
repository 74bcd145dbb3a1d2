/*
 * Picks the slave server a queue is to be created on: either the one named by serverId, or one
 * drawn at random from the living slaves. A named server is looked up by display name or settings
 * short name, with its client IPs checked against the living slaves' addresses. Failing that, it
 * is looked up by listen IP when GetIpAddressIndex finds serverId. The chosen slave must then be
 * found again by its first listen IP, be a PrinterServer not already dedicated to printers,
 * declare WMPS compatibility and share the build's development mode, and each failed check throws.
 * The result carries the description, serverId as passed and that IP.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Renvolia;
using Renvolia.Diagnostics;
using Renvolia.IO.Compression;
using Renvolia.Runtime;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
using Renvolia.Watchdoc.Servers;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps.QueueInstaller
{
	using InstanceVersion = Renvolia.Watchdoc.Packaging.WmpsInstanceVersion;

	public partial class QueueInstallerService
	{
		private async Task<(ServerDescription ServerInfos, string ServerId, string printerIp)> GetMatchingRemoteSlaveAsync(string serverId, int? seed, string printerIp)
		{
			IReadOnlyList<IDomainSlaveView> readOnlyList = await this.Watchdoc.Domain.GetLivingSlavesAwareAsync(default(CancellationToken));
			List<IDomainSlaveView> list = new List<IDomainSlaveView>(readOnlyList);
			// A given seed makes the random pick repeatable; otherwise the current UTC ticks,
			// truncated to int, seed it.
			Random random = new Random(seed ?? ((int)DateTimeOffsetHelpers.UtcNow.Ticks));
			// Each pass either returns or throws, so the throw after the loop is reached only when
			// no slave is living.
			while (list.Count > 0)
			{
				IDomainSlaveView remoteSlave = null;
				if (!string.IsNullOrEmpty(serverId))
				{
					foreach (IDomainSlaveView livingSlave in readOnlyList)
					{
						if ((string.Equals(livingSlave.DisplayName, serverId, StringComparison.InvariantCulture) || string.Equals(livingSlave.ServerSettingsFile?.ShortName ?? "", serverId, StringComparison.InvariantCulture)) && !(livingSlave.ExtendedHostName == serverId) && !(livingSlave.DisplayName == serverId) || !(livingSlave is DomainSlaveView slaveView))
						{
							continue;
						}
						// A slave kept by the filter is chosen once any of its client IPs equals,
						// ignoring case, what ExtractAddresses gives for some living slave.
						foreach (var (text, _) in this.GetIpsForClient(slaveView))
						{
							if (readOnlyList.Any((IDomainSlaveView x) => string.Equals(this.ExtractAddresses(x), text, StringComparison.InvariantCultureIgnoreCase)))
							{
								remoteSlave = livingSlave;
								break;
							}
						}
						if (remoteSlave != null)
						{
							break;
						}
					}
					if (remoteSlave == null)
					{
						// Fallback that takes serverId as an IP and matches it against each
						// slave's listen IPs.
						if (this.GetIpAddressIndex(serverId) != -1)
						{
							foreach (IDomainSlaveView livingSlave in readOnlyList)
							{
								if (livingSlave is DomainSlaveView slaveView && slaveView.ListenIps.Contains(serverId))
								{
									remoteSlave = livingSlave;
									break;
								}
							}
						}
						if (remoteSlave == null)
						{
							throw new InvalidOperationException($"Server '{serverId}' was not found or not accessible. Please specify another server.");
						}
					}
				}
				else
				{
					// Uniform pick among the slaves left in the copy.
					remoteSlave = list[random.Next(list.Count)];
					list.Remove(remoteSlave);
				}
				// Null when the slave has no listen IP or is not a DomainSlaveView, and
				// IPAddress.Parse then throws.
				string text2 = (remoteSlave as DomainSlaveView)?.ListenIps.FirstOrDefault();
				if (!this.Watchdoc.Domain.Slaves.ByIpAddress(IPAddress.Parse(text2)).Any((IDomainSlaveView x) => x.ServerId == remoteSlave.ServerId))
				{
					throw new InvalidOperationException($"Remote server machine '{text2}' with ID '{remoteSlave.ServerId}' was not found in the living servers.");
				}
				if (!(remoteSlave is PrinterServer printerServer))
				{
					throw new InvalidOperationException($"Remote server machine '{text2}' is not a slave server and thus not eligible for queue creation.");
				}
				if (this.IsMachineAreadyDedicatedToPrinters(printerServer as DomainSlaveView))
				{
					throw new InvalidOperationException($"Remote server machine '{text2}' is already a dedicated PDC server. Choose a slave server machine.");
				}
				InstanceVersion compatibility = ((DomainSlaveView)printerServer).Compatibility;
				// A null Compatibility counts as lacking the WMPS version.
				if (!(compatibility?.Contains(WmpsInstanceVersion.RequireWmpsForQueueCreation) ?? false))
				{
					throw new InvalidOperationException($"WMPS is not installed on remote server machine '{text2}', thus this machine is not eligible for WMPS queue creation.");
				}
				// The slave's development flag must equal the build's, in either direction.
				bool num = await this.IsADevelopmentSlaveAsync(printerServer);
				if (SpoolMonitor.IsDevelopment && !num)
				{
					throw new InvalidOperationException($"A production slave server has been randomly picked while we are in development builds ('{printerServer}').");
				}
				if (!SpoolMonitor.IsDevelopment && num)
				{
					throw new InvalidOperationException($"A development slave server has been randomly picked while we are in production builds ('{printerServer}').");
				}
				try
				{
					if (!string.IsNullOrEmpty(serverId))
					{
						// Only a request for a named server clears the crash loop counter.
						slaveViewCrashLoopCounter.Clear();
					}
					return new ValueTuple<ServerDescription, string, string>(new ServerDescription(printerServer), serverId, text2);
				}
				catch (Exception ex)
				{
					// The root exception is dispatched with a message, then the original is
					// rethrown.
					ExceptionHelper.Dispatch(ex.TryGetRootException(), "Internal server error while retrieving remote server infos.");
					throw;
				}
			}
			throw new InvalidOperationException($"No remote server machines found while searching for PDC-Slave '{serverId}'. Please check there is at least one PDC-Slave machine that is up.");
		}
	}
}
