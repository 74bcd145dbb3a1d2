/*
 * Chooses which server in a Watchdoc domain should host a new print queue, then assembles the
 * parameters for creating it. GetBestServer returns a tuple of server description, informational
 * message and error text, and callers treat a non-null error as failure. On a master with slaves
 * and no explicit server id, it tries several passes in order: slaves in the printer's exact geo
 * site, then slaves whose network range maps to that geo site, then the least-loaded slaves, then
 * any slave. PrepareQueueCreation calls GetBestServer, builds a driver description, and packs both
 * into CreateQueueParams under a freshly generated queue id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Threading.Tasks;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
using Renvolia.Watchdoc.Servers;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps.QueueInstaller
{
    public partial class QueueInstallerService
    {
        /// <summary>
        /// Every path that returns a null description also returns error text, and every
        /// informational message comes with a non-null description, so callers can branch on Item3
        /// alone.
        /// </summary>
        public async Task<(ServerDescription, string, string)> GetBestServer(string serverId, int? seed, string printerIp)
        {
            // Init
            if (!seed.HasValue)
                Contract.NotNull(serverId, nameof(serverId));

            // A single server always hosts the queue itself, whatever id or printer address was
            // asked for.
            if (Watchdoc.Server.Type == WatchdocServerType.Single)
            {
                var server = Watchdoc.Server as SingleServer;
                if (server == null)
                    return (null, null, "An unexpected error occured. This server is of type 'Single' but impossible to cast Server as SingleServer");
                return (new ServerDescription
                    {
                        Id = Watchdoc.Server.Id, 
                        DnsAlias = server.DnsAlias, 
                        Uri = Watchdoc.GenerateRestServerApiUrl()
                    }, $"This server: '{Watchdoc.ServerId}' is Single.", null);
            }
            // A non-master that is not Single throws instead of returning an error tuple, because
            // only a master has a view of the slaves.
            if (!Watchdoc.Server.IsDomainMaster)
                throw new InvalidOperationException("This server is not Single and not master. Only master is able to see slaves");

            var masterServer = Watchdoc.Server as MasterServer;
            // A failed cast is logged and returned as error text rather than thrown.
            if (masterServer == null)
            {
                var message = $"This server: '{Watchdoc.ServerId}' is domain master but unable to cast Server as MasterServer";
                if (Sioux.IsError)
                    Sioux.Error(message);
                return (null, null, message);
            }

            // If an id is specified... fast track it!
            if (!string.IsNullOrWhiteSpace(serverId))
            {
                // Check if master
                if (string.Equals(serverId, masterServer.Id, StringComparison.OrdinalIgnoreCase))
                {
                    // The id is compared with the master id case-insensitively, and a match uses
                    // the local REST URL instead of a slave URI.
                    return (new ServerDescription
                        {
                            Id = masterServer.Id,
                            Uri = Watchdoc.GenerateRestServerApiUrl(),
                            DnsAlias = masterServer.DnsAlias
                        }, null, null);
                }
                // An explicit slave id never falls back to the other passes: an unknown id gives a
                // null description and a "not found" error.
                var slaveView = masterServer.MasterDomainController.GetSlaveById(serverId);
                return (
                    slaveView == null
                        ? null
                        : new ServerDescription
                            {
                                Id = slaveView.Id,
                                Uri = slaveView.Uri.AbsoluteUri,
                                DnsAlias = slaveView.DnsAlias
                            }, 
                    null, 
                    slaveView == null ? $"Slave of id '{serverId}' not found." : null
                );
            }

            // From here we do not have any id
            var servers = masterServer.MasterDomainController.Slaves;
            // With no slaves, the master is returned without looking at the printer address or geo
            // sites.
            if (servers.Count == 0)
            {
                return (new ServerDescription
                        {
                            Id = masterServer.Id,
                            Uri = Watchdoc.GenerateRestServerApiUrl(),
                            DnsAlias = masterServer.DnsAlias
                        }, null,
                        null);
            }
            // rightServers collects slaves matched through their network range, while
            // newRightServers collects slaves whose best geo site is exactly the printer's, and
            // the exact list is tried first.
            var rightServers = new List<IDomainSlaveView>();
            var newRightServers = new List<IDomainSlaveView>();
            string bestGeoSite = null;
            // Try to treat printerIp
            if (printerIp != null)
            {
                try
                {
                    if (Sioux.IsInfo)
                        Sioux.Info($"Looking for best geoSite for printer ip '{printerIp}'...");
                    // printerIp is overwritten with the resolved address, so later log and result
                    // messages show the address rather than the original input.
                    printerIp = Watchdoc.WmpsNetworkService.ToIp(printerIp);
                    bestGeoSite = Watchdoc.GeoSitesManager.GetBestGeoSiteForHostname(printerIp);
                    if (Sioux.IsInfo)
                        Sioux.Info($"Found best GeoSite for printer IP '{printerIp}': '{bestGeoSite}'. Looking for corresponding servers...");
                    // The literal "$unknown" means no geo site was found, so no slave is matched
                    // and only a warning is logged.
                    if (bestGeoSite != "$unknown")
                    {
                        foreach(var slaveView in servers)
                        {
                            var slaveIp = Watchdoc.WmpsNetworkService.ToIp(slaveView.Dns);
                            var slaveGeosite = Watchdoc.GeoSitesManager.GetBestGeoSiteForHostname(slaveIp);
                            if (slaveGeosite == bestGeoSite)
                            {
                                newRightServers.Add(slaveView);
                            }
                            else if (newRightServers.Count == 0)
                            {
                                IPAddress slaveAddress;
                                IPAddress mask;
                                IPAddress networkAddress;
                                List<Renvolia.Watchdoc.GeoSites.GeoSite> geosites;
                                // A slave counts as a range match when its address parses, the geo
                                // site manager finds matching networks for it, and any of those
                                // geo sites has the printer's geo site name.
                                if (IPAddress.TryParse(slaveIp, out slaveAddress)
                                    &&
                                    Watchdoc.GeoSitesManager.TryGetMatchesForIp(slaveAddress, out networkAddress, out mask, out geosites)
                                    && 
                                    geosites.Any(s=>s.Name == bestGeoSite))
                                {
                                    rightServers.Add(slaveView);
                                }
                            }
                        }
                    }
                    else
                    {
                        if (Sioux.IsWarning)
                            Sioux.Warning($"Looks like GeoSite configuration could be better: We found best GeoSite for ip: '{printerIp}' to be: '{bestGeoSite}'");
                    }
                }
                catch (Exception e)
                {
                    // Any failure during the geo lookup is logged and swallowed, and whatever was
                    // added to either list before the failure is still used by the passes below.
                    if (Sioux.IsError)
                        Sioux.Error($"An error occured while trying to find best server for printer IP '{printerIp}'. Error was: '{e.Message}'");
                }
            }
            // Take a random available server in geo site
            if (newRightServers.Count > 0)
            {
                // A null result falls through to the range-matched pass with the same seed.
                var server = await GetAvailableServer(seed, newRightServers);
                if (server != null)
                    return (new ServerDescription
                        {
                            Id = server.Id,
                            Name = server.Name,
                            Uri = server.Uri.AbsoluteUri,
                            DnsAlias = server.DnsAlias
                        }, "Found server best match geo site online.", null);
            }
            // A null result here falls through to the least-loaded pass.
            if (rightServers.Count > 0)
            {
                var server = await GetAvailableServer(seed, rightServers);
                if (server != null)
                    return (new ServerDescription
                    {
                        Id = server.Id,
                        Name = server.Name,
                        Uri = server.Uri.AbsoluteUri,
                        DnsAlias = server.DnsAlias
                    }, "Found server match geo site online.", null);
            }
            
            // Take server with less queues and zero geosite
            if (Sioux.IsWarning)
                Sioux.Warning($"Found 0 online server matchin the best GeoSite '{bestGeoSite}' from printer ip '{printerIp}'. Looking for server containing the less queues...");
            
            // Count server queues
            var stats = new Dictionary<string, int>();
            // Queues hosted by this server are not counted. Every slave starts at zero, so a slave
            // with no queues is tried first by the least-loaded pass.
            foreach (var slave in servers)
                stats[slave.Id] = 0;
            // Queues are tallied per server id so that slaves can be tried from least to most
            // loaded.
            foreach (var queues in Watchdoc.EnumPrinterQueues(true))
            {
                // Queues on the current server are skipped, so the master's own load never affects
                // the ranking.
                if (queues.ServerId == Watchdoc.ServerId) continue; // Don't count own queues!
                if (stats.ContainsKey(queues.ServerId))
                {
                    stats[queues.ServerId] += 1;
                }
                else
                {
                    // Ids that are not in the slave list still get an entry, but the loop below
                    // finds no slave for them and passes an empty candidate list.
                    stats.Add(queues.ServerId, 1);
                }
            }
            // Entries are sorted by queue count in ascending order; for example {A:3, B:0, C:1} is
            // tried as B, C, A.
            var sorted = from entry in stats orderby entry.Value ascending select entry;

            // search for the less queues
            foreach (var entry in sorted)
            {
                // pickup server
                var server = await GetAvailableServer(1, servers.Where(s => s.Id == entry.Key).ToList());
                // Each candidate list holds a single slave and uses a fixed seed of 1, so the
                // first slave in load order that GetAvailableServer returns wins, and its count
                // from stats is reported in the message.
                if (server != null)
                    return (new ServerDescription
                        {
                            Id = server.Id,
                            Name = server.Name,
                            Uri = server.Uri.AbsoluteUri,
                            DnsAlias = server.DnsAlias
                        }, $"Found 0 server matching the best GeoSite '{bestGeoSite}' from ip '{printerIp}'. We just picked the most empty online server  : '{server.Id}' with {stats[server.Id]} queues.", null);
            }

            // Send a server at random
            var randomServer = await GetAvailableServer(seed, new List<IDomainSlaveView>(servers));
            // The last pass offers every slave, in a copied list, with the caller's seed.
            if (randomServer != null)
                return (new ServerDescription
                    {
                        Id = randomServer.Id,
                        Name = randomServer.Name,
                        Uri = randomServer.Uri.AbsoluteUri,
                        DnsAlias = randomServer.DnsAlias
                    }, $"Found 0 server matching the best GeoSite '{bestGeoSite}' from ip '{printerIp}'. We just picked a random online server : '{randomServer.Id}'", null);
            // This is reached only when every pass returned null.
            return (null, null, $"Could not find any online server.");
        }

        /// <summary>
        /// Returns either the creation parameters with a null error, or null parameters with an
        /// error message that has a prefix describing the failed step.
        /// </summary>
        public async Task<(CreateQueueParams, string)> PrepareQueueCreation(CreateQueueRequest createQueueRequest, string userName, CancellationToken ct, string driverVersion, string driverName = null)
        {
            // A new queue id is generated on every call, so repeating the same request produces
            // distinct queue ids.
            var idQueue = Guid.NewGuid();
            var localServer = (ServerDescription) null;
            var localError = (string) null;
            var driver = (DriverDescription) null;
            try
            {
                // get best server
                var result = await GetBestServer(createQueueRequest.ServerId, createQueueRequest.Seed,  
                    createQueueRequest.Ip);
                localServer = result.Item1;
                localError = result.Item3;
                // Only the error element is checked and the informational message is dropped;
                // since GetBestServer pairs every null description with an error, localServer is
                // non-null past this point.
                if (localError != null)
                    return (null, "Error while trying to retrieve server description. Message was: " + localError);

                // get driver description
                var driverInfo = new DriverInfo(driverName);
                // The driver name comes from DriverInfo's DriverFileName and not from driverName
                // directly, and it is paired with the given version.
                driver = new DriverDescription
                {
                    Name = driverInfo.DriverFileName, // we will use the original driver name
                    Version = driverVersion
                };
            }
            catch (Exception ex)
            {
                // Failures in server selection or driver lookup are logged in full and turned into
                // an error result; they are not rethrown.
                Sioux.Error(ex.ToString());
                return (null, "An error occured while trying to retrieve informations on the target server and driver. Error message is: " + ex.Message);
            }

            // prepare request
            var gsRequest = new CreateQueueParams(userName)
            {
                IdQueue = idQueue,
                ForceCreation = createQueueRequest.IgnoreCompat,
                Server = localServer,
                Driver = driver,
                Labels = createQueueRequest.Labels,
            };

            return (gsRequest, null);

        }
    }
}
