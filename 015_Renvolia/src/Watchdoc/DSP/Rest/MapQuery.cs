/*
 * Applies one device-listing request's filters and output options to print queues and device
 * descriptors. ListVisibleDevicesAndDrivers chooses the queue sources according to the server
 * type. Each queue passes through AcceptQueue and each proxy descriptor through AcceptDevice, and
 * whatever survives is reshaped by MakeDeviceEntry according to Fields, Platform and
 * ExpectedFormat. When servers are requested on a domain member, candidate spool servers are
 * ordered first by printing path from ClientGeoSite, then by a per-device, per-hour seed. The
 * properties must be set before listing starts: UserGeoSite and ClientGeoSite are dereferenced
 * directly, and Fields drives every output decision.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Serialization.Json;
using Renvolia.Text;
using Renvolia.Tools;
using Renvolia.Watchdoc.Abstractions.PrintApi.Common;
using Renvolia.Watchdoc.Abstractions.PrintApi.V10;
using Renvolia.Watchdoc.GeoSites;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Servers;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.SpoolMonitor.API;
using Renvolia.Watchdoc.Tags.Expressions;
using Renvolia.Watchdoc.Ticketing;
using static Renvolia.Watchdoc.DSP.Rest.PrintApiController10;

namespace Renvolia.Watchdoc.DSP.Rest
{

	[DebuggerDisplay("User={Token.Account}, Culture={Culture}, Platform={Platform}, Format={ExpectedFormat}, GeoSite={UserGeoSite.Id}/{GeoSiteMode}")]
	public sealed class MapQuery
	{
		#region Logging...

		/// <summary>
		/// Only used for the optional profile trace written by MakeDeviceEntry.
		/// </summary>
		private static readonly SiouxSink Sioux = new ("MAPQUERY", "DataSourceManager");

		#endregion

		public MapQuery(WatchdocContext context)
		{
			Context = context;
		}

		public WatchdocContext Context { get; }

		public Token Token { get; set; }

		public string DeviceId { get; set; }

		public string Channel {get; set;}

		/// <summary>
		/// Flags choosing which parts of each DeviceEntry are filled: Servers, Platform,
		/// Redirections, Capabilities and Metadata.
		/// </summary>
		public DeviceFields Fields { get; set; }

		public string ExpectedFormat { get; set; }

		public string Culture { get; set; }

		public GeoSite UserGeoSite { get; set; }

		public GeoSite ClientGeoSite { get; set; }

		/// <summary>
		/// Passed to UserGeoSite.IsMatch by AcceptGeosite for every known geosite.
		/// </summary>
		public GeoSiteFilterMode GeoSiteMode { get; set; }

		/// <summary>
		/// Queues are judged by IsPhysicalQueue, while descriptors are judged by their "Accounting"
		/// and "Block" type strings.
		/// </summary>
		public bool ExcludePhysical { get; set; }

		/// <summary>
		/// Queues are judged by IsUniversalQueue, while descriptors are judged by their "Universal"
		/// and "Virtual" type strings.
		/// </summary>
		public bool ExcludeUniversal { get; set; }

		public string Platform { get; set; }

		public TagExpression Tags { get; set; }

		#region Queues...

		/// <summary>
		/// Rejects a queue at the first failing test. A queue that is neither physical nor
		/// universal skips both exclusion checks.
		/// </summary>
		public bool AcceptQueue(PrinterQueue queue)
		{
			if (!queue.IsEnabled)
			{ // Ignore disabled queues
				return false;
			}

			if (queue.Type == QueueType.External)
			{ // Ignore external queues.
				return false;
			}

			if (queue.IsPhysicalQueue)
			{
				if (ExcludePhysical)
				{
					return false;
				}
			}
			else if (queue.IsUniversalQueue)
			{
				if (ExcludeUniversal)
				{
					return false;
				}
			}

			if (!queue.IsAvailableOnPlatform(this.Platform))
			{
				return false;
			}

			// A queue without a geosite has no geographic restriction.
			var geoSite = queue.GeoSite;
			if (geoSite != null)
			{
				if (!AcceptGeosite(geoSite))
				{
					return false;
				}
			}

			if (this.Tags != null)
			{

				// A null Tags expression accepts every queue.
				if (!this.Tags.Match(queue.Tags))
				{
					return false;
				}
			}

			return true;
		}

		public bool AcceptDevice(DeviceDescriptor descriptor)
		{
			// Type strings are compared exactly, so a differently cased type passes these filters.
			if (descriptor.Type == "NetMon")
			{
				//Skip NetMon pending NetQMon proxy change.
				return false;
			}

			if (ExcludePhysical)
			{
				if (descriptor.Type == "Accounting" || descriptor.Type == "Block")
				{
					return false;
				}
			}

			if (ExcludeUniversal)
			{
				if (descriptor.Type == "Universal" || descriptor.Type == "Virtual")
				{
					return false;
				}
			}

			// Platforms not listed here, such as "*", add no platform requirement.
			switch (this.Platform)
			{
				case "WIN32":
					{
						if (descriptor.Platform?.Win32 == null)
						{
							return false;
						}
						break;
					}

				case "ANDROID":
				case "CHROME_EXT":
				case "IOS":
				case "SKYPRINT":
					{
						if (descriptor.Platform?.ServerSpooling == null)
						{
							return false;
						}
						break;
					}
			}

			var location = descriptor.Location;
			// A blank location means no geographic filter. A location that does not resolve to a
			// geosite rejects the device, whereas a queue with a null geosite is accepted.
			if (!string.IsNullOrWhiteSpace(location))
			{
				var geosite = this.Context.GeoSitesManager.GetGeoSite(location);
				if (geosite == null || !AcceptGeosite(geosite))
				{
					return false;
				}
			}

			if (this.Tags != null)
			{
				// Once a tag filter is set, a descriptor without tags cannot match it.
				if (descriptor.Tags == null)
				{
					return false;
				}
				var hashSet = descriptor.Tags.ToHashSet();

				if (!this.Tags.Match(hashSet))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// A target of unknown geosite is visible only to a user whose geosite is the root. Any
		/// other target is matched with GeoSiteMode.
		/// </summary>
		public bool AcceptGeosite(GeoSite target)
		{
			if (target.IsUnknown())
			{
				return this.UserGeoSite.IsRoot;
			}

			return this.UserGeoSite.IsMatch(target, GeoSiteMode);
		}

		/// <summary>
		/// A null target falls back to "$cloud". Servers whose printing path from the client
		/// geosite is null are dropped. Ties on path are broken by a seed that XORs the server guid
		/// hash, the device id hash (0 when there is none) and the whole hours of
		/// Environment.TickCount. For example, 7,300,000 ms / 3,600,000 gives 2, so each device
		/// gets a stable order that shifts every hour.
		/// </summary>
		private List<IServerView> GetOrderedServerList(MemberServer member, string target)
		{
			var siteTarget = Context.GeoSitesManager.GetGeoSite(target ?? "$cloud");

			return (from m in member.DomainController.FindMembers(!member.IsDomainMaster, false, false, _ => true)
						  select new { m, servicepath = this.ClientGeoSite.ComputePrintingPath(m.GeoSite, siteTarget), seed = m.Guid.GetHashCode() ^ ((DeviceId?.GetHashCode()) ?? 0) ^ (Environment.TickCount / 3600000) })
				.Where(s => s.servicepath != null)
				.OrderBy(s => s.servicepath).ThenBy(s => s.seed)
				.Select(s => s.m).ToList();
		}

		/// <summary>
		/// Gets the ordered list of servers that can spool on the given queue
		/// </summary>
		/// <param name="queue">Queue to examine</param>
		public List<IServerView> ListServersForQueue(PrinterQueue queue)
		{
			if (Context.Server is MemberServer member)
			{
				// A proxy queue can only be spooled by the server that owns it, so it gets a
				// single-server list.
				if (queue is ExternalQueue external_queue && external_queue.OriginalQueueType == QueueType.EXTERNAL_PROXY_QUEUE)
				{
					return new List<IServerView>() { member.DomainController.GetSlaveById(external_queue.ServerId) };
				}

				// Surrogate queues are routed toward the user's geosite rather than the queue's
				// own.
				var list = GetOrderedServerList(member, queue.Type == QueueType.SURROGATE ? this.UserGeoSite.Id : queue.GeoSiteId);

				return list;
			}
			// Callers reach this only when IsMemberOfDomain is true, so a server of another type
			// breaks that assumption.
			throw new Exception("Server '" + Context.Server.Id + "' is flagged member of domain, but it is not a MemberServer.");
		}

		public List<IServerView> ListServersForDevice(DeviceDescriptor descriptor)
		{
			if (Context.Server is MemberServer member)
			{
				// Virtual devices are pinned to the server recorded in their descriptor.
				if (descriptor.Type == "Virtual")
				{
					return new List<IServerView>() { member.DomainController.GetSlaveById(descriptor.ServerId) };
				}

				// A null location falls back to "$cloud" inside GetOrderedServerList.
				var list = GetOrderedServerList(member, descriptor.Location);

				return list;
			}
			throw new Exception("Server '" + Context.Server.Id + "' is flagged member of domain, but it is not a MemberServer.");
		}

		#endregion

		#region Devices...

		public async Task<List<DeviceEntry>> ListVisibleDevicesAndDrivers(Token userToken, CancellationToken ct)
		{
			var devices = new List<DeviceEntry>();

			// On a spool server, only universal and external queues are listed. Otherwise
			// universal, physical and, when clustering is enabled, proxy descriptors are listed.
			// The order of the AddRange calls is the order of the result.
			if (Context.Server.Type == WatchdocServerType.SPOOL)
			{
				// Query logged in spool
				devices.AddRange(await GetDeviceDescriptors(Context.EnumPrinterQueues<UniversalQueue>(false), userToken, ct));
				devices.AddRange(await GetDeviceDescriptors(Context.EnumPrinterQueues<ExternalQueue>(false), userToken, ct));
			}
			else
			{
				// Query global instance

				// Universal queues
				devices.AddRange(await GetDeviceDescriptors(Context.EnumPrinterQueues<UniversalQueue>(false), userToken, ct));

				// Physical, proxy and netmon queues
				devices.AddRange(await GetDeviceDescriptors(Context.EnumPrinterQueues<PhysicalQueue>(false), userToken, ct));

				if (Context.ClusterManager.IsEnabled && Context.ClusterManager.ProxyQueueManager != null)
				{
					devices.AddRange(await GetDeviceDescriptors(Context.ClusterManager.ProxyQueueManager, userToken, ct));
				}
			}
			return devices;
		}

		private async Task<List<DeviceEntry>> GetDeviceDescriptors(ProxyQueueManager proxyQueueManager, Token userToken, CancellationToken ct)
		{
			var result = new List<DeviceEntry>();
			var proxies = await proxyQueueManager.GetDeviceDescriptors(ct);
			// Each proxy item carries the descriptor, its etag and the queue configuration XML,
			// because there is no local PrinterQueue object to consult.
			foreach (var (original_desc, queue_etag, config) in proxies)
			{
				if (AcceptDevice(original_desc))
				{
					Persona rights = null;
					List<IServerView> servers = null;

					if (this.Fields.HasFlag(DeviceFields.Servers))
					{
						// A server outside a domain reports only itself.
						servers = this.Context.Server.IsMemberOfDomain ? this.ListServersForDevice(original_desc) : new List<IServerView>() { (IServerView) this.Context.Server };
					}
					if (userToken is not null)
					{
						// Rights come from the configuration's ACLs, since proxies have no local
						// queue security chain.
						rights = this.BuildDeviceRights(original_desc.Id, config, userToken);
					}
					result.Add(this.MakeDeviceEntry(original_desc, queue_etag, rights, servers));
				}
			}
			return result;
		}

		/// <summary>
		/// Starts one descriptor task per accepted queue. WhenAll keeps queue order, and a single
		/// failed task faults the whole listing.
		/// </summary>
		private Task<DeviceEntry[]> GetDeviceDescriptors(IEnumerable<PrinterQueue> queues, Token userToken, CancellationToken ct)
		{
			var tasks = new List<Task<DeviceEntry>>();

			foreach (var queue in queues)
			{
				if (AcceptQueue(queue))
				{
					tasks.Add(GetDeviceDescriptor(queue, userToken, ct));
				}
			}

			return Task.WhenAll(tasks);
		}

		public async Task<DeviceEntry> GetDeviceDescriptor(PrinterQueue queue, Token userToken, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			List<IServerView> servers = null;

			if (this.Fields.HasFlag(DeviceFields.Servers))
			{
				servers = this.Context.Server.IsMemberOfDomain ? this.ListServersForQueue(queue) : new List<IServerView>() { (IServerView) this.Context.Server };
			}

			Persona rights = null;
			if (userToken is not null)
			{
				// Rights are computed only when a user token is supplied. Otherwise they stay null
				// and AccessDenied reports false.
				rights = queue.GetSecurityProfileChain("PT_QUEUE_USAGE").ComputeUserRights(Context, userToken, queue);
			}

			// The descriptor is fetched in the request culture before being trimmed.
			var (originalDesc, etag) = await queue.GetDeviceDescriptor(Culture, ct);
			return MakeDeviceEntry(originalDesc, etag, rights, servers);
		}

		/// <summary>
		/// Builds a trimmed copy of the descriptor rather than altering the original. Platform and
		/// resources are only kept when the Platform field is requested.
		/// </summary>
		public DeviceEntry MakeDeviceEntry(DeviceDescriptor originalDesc, string etag, Persona rights, List<IServerView> servers)
		{
			DevicePlatformInfo platform;
			DeviceResources resources;

			if (this.Fields.HasFlag(DeviceFields.Platform))
			{
				switch (this.Platform)
				{
					// With "*", both platform and resources stay null in the copy.
					case "*":
						{ // no filter, read all properties
							platform = null;
							resources = null;
							break;
						}
					case "WIN32":
						{
							if (originalDesc.Platform?.Win32 != null)
							{
								platform = new DevicePlatformInfo
								{
									Type = "WIN32",
									Win32 = originalDesc.Platform.Win32,
								};
							}
							else
							{ // not matching => hide!
								platform = null;
							}

							// For WIN32, resources are copied even when the Win32 platform block
							// is absent.
							if (originalDesc.Resources != null)
							{
								resources = new DeviceResources
								{
									Driver32 = originalDesc.Resources.Driver32,
									Driver64 = originalDesc.Resources.Driver64,
									ConfigDat = originalDesc.Resources.ConfigDat,
									ConfigXml = originalDesc.Resources.ConfigXml
								};
							}
							else
							{
								resources = null;
							}
							break;
						}
					case "ANDROID":
					case "CHROME_EXT":
					case "IOS":
					case "SKYPRINT":
						{
							if (originalDesc.Platform?.ServerSpooling != null)
							{
								// All four server-spooling platforms are reported with type
								// "CHROME_EXT".
								platform = new DevicePlatformInfo
								{
									Type = "CHROME_EXT",
									ServerSpooling = originalDesc.Platform.ServerSpooling,
								};
								resources = null;
							}
							else
							{ // Nope! not matching
								platform = null;
								resources = null;
							}
							break;
						}
					default:
						{
							platform = null;
							resources = null;
							break;
						}
				}
			}
			else
			{
				platform = null;
				resources = null;
			}

			DeviceRedirectionInfo redir = null;
			if (this.Fields.HasFlag(DeviceFields.Redirections))
			{ // lookup all redirected sources
				// Redirection sources are looked up only for Accounting and Block devices. Empty
				// and '#'-prefixed sources are dropped, and when none remain the entry has no
				// redirection.
				if (originalDesc.Type == "Accounting" || originalDesc.Type == "Block")
				{
					string[] redir_sources = this.Context.IndexRedirectionSources.Lookup(originalDesc.Id).Where(x => !string.IsNullOrEmpty(x) && !x.StartsWith("#", StringComparison.Ordinal)).ToArray();
					if (redir_sources.Length > 0)
					{
						redir = new DeviceRedirectionInfo { Sources = redir_sources };
					}
				}
			}

			CapabilitiesInfo capabilities;
			if (this.Fields.HasFlag(DeviceFields.Capabilities))
			{
				// A device lacking capabilities in the requested format gets null rather than
				// another format.
				switch (this.ExpectedFormat)
				{
					case "DXP":
						{
							var fixedCapabilities = originalDesc.Capabilities?.Dxp;
							capabilities = fixedCapabilities == null ? null : new CapabilitiesInfo
							{
								Format = "DXP",
								Dxp = fixedCapabilities,
							};
							break;
						}
					case "GCP":
						{
							var convertedCapabilities = originalDesc.Capabilities?.Gcp;
							capabilities = convertedCapabilities == null ? null : new CapabilitiesInfo
							{
								Format = "GCP",
								Gcp = convertedCapabilities,
							};
							break;
						}
					case "NONE":
						{
							capabilities = null;
							break;
						}
					default:
						// Any format other than DXP, GCP or NONE fails the entry, and through
						// WhenAll the whole listing, once Capabilities is requested.
						throw new NotSupportedException("Unsupported capabilities format");
				}
			}
			else
			{
				capabilities = null;
			}

			// Description, vendor and model are withheld unless Metadata is requested. Name,
			// location and tags are always copied.
			var includeStaticMetadata = this.Fields.HasFlag(DeviceFields.Metadata);

			var desc = new DeviceDescriptor
			{
				Id = originalDesc.Id,
				Type = originalDesc.Type,

				Available = originalDesc.Available,
				ForceInstall = originalDesc.ForceInstall,
				Name = originalDesc.Name,
				Description = includeStaticMetadata ? originalDesc.Description : null,
				Vendor = includeStaticMetadata ? originalDesc.Vendor : null,
				Model = includeStaticMetadata ? originalDesc.Model : null,
				Location = originalDesc.Location,
				Tags = originalDesc.Tags,

				Capabilities = capabilities,
				Platform = platform,
				Redirection = redir,
				Resources = resources,
				IpAddress = originalDesc.IpAddress,

				// computed properties
				AccessDenied = rights != null && !rights.HasRight(Rights.Access)
			};

			string serverKey = originalDesc.Id.SubstringBefore('.');

			// Null servers are skipped, and a missing list yields an empty id list rather than
			// null.
			var serverids = (servers?.Where(s => s != null).Select(s => s.Id))?.ToList() ?? new List<string>();
			
			// The profile message is only built when profiling is enabled.
			if (Sioux.IsProfile)
			{
				Sioux.Profile($"MapQuery for '{originalDesc.Id}' [{originalDesc.Type}] : List of servers [{servers?.Count ?? 0}] : {string.Join(";", serverids)}");
			}

			return new DeviceEntry
			{
				Device = desc,
				Etag = etag,
				Servers = serverids
			};
		}

		/// <summary>
		/// Builds the usage rights of a user on a device
		/// </summary>
		private Persona BuildDeviceRights(string queueId, XmlNode config, Token userToken)
		{
			// Starts from the queue's own PT_QUEUE_USAGE ACL taken from its configuration.
			ProfileAclChain acls = new ProfileAclChain("PT_QUEUE_USAGE");
			ConfigNode cfg = ConfigNode.FromXmlNode(config);
			acls.Add(new ProfileAclNode(Context.Profiles, ProfileScope.Queue, queueId, cfg, "PT_QUEUE_USAGE"));
			ProfileChain mainchain = acls.GetChain();
			// The group name comes from the "queue-group" tag, defaulting to "default". When that
			// group exists, its chain wraps the queue ACLs, so the final rights combine both
			// levels.
			var group_name = KTL.GetTag(config, "queue-group", "default");
			PrinterQueueGroup group = Context.GetGroup(group_name);
			if (group != null)
			{
				acls = group.GetAclChain("PT_QUEUE_USAGE", acls);
			}
			var chain = acls.GetChain();
			return chain.ComputeUserRights(Context, userToken);
		}

		#endregion

	}
}
