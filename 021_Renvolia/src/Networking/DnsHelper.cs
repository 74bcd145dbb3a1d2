using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Diagnostics;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;

namespace Renvolia.Networking
{

	/// <summary>
	/// Resolves names and IPs through IDnsResolver and records both directions in
	/// IDnsCacheProvider. On failure each lookup returns its input instead of throwing.
	/// </summary>
	public class DnsHelper : IDnsHelper
	{

		/// <summary>Cached list of local addresses</summary>
		private static string s_cachedLocalAddressList = null;

		/// <summary>
		/// The handlers are attached once per process. They reset Instance only when the joined
		/// list of local addresses differs from the last one seen.
		/// </summary>
		static DnsHelper()
		{
			// On register un event handler pour être informé des changements de status et de connectivité

			NetworkChange.NetworkAddressChanged += (object sender, EventArgs e) =>
			{
				if (Sioux.IsProfile) Sioux.Profile("NetworkChange.NetworkAddressChange event has fired");
				var newList = DumpLocalAddresses();
				// Compares the sorted, joined text. The same addresses give the same string, so no
				// reset happens.
				if (newList != s_cachedLocalAddressList)
				{
					if (!string.IsNullOrEmpty(newList))
					{ // on est encore connecté, mais en ayant changé d'IP
						Sioux.Info("The list of active local addresses has changed! Clearing DNS cache: " + newList);
					}
					else
					{
						Sioux.Warning("This server still does not have any valid local IP address.");
					}
					Instance?.Reset();
				}
				s_cachedLocalAddressList = newList;
			};

			NetworkChange.NetworkAvailabilityChanged += (object sender, NetworkAvailabilityEventArgs e) =>
			{
				if (Sioux.IsProfile) Sioux.Profile("NetworkChange.NetworkAvailabilityChanged event has fired");
				if (e.IsAvailable)
				{ // toujours connecté
					var newList = DumpLocalAddresses();
					if (newList != s_cachedLocalAddressList)
					{ // on est encore connecté, mais en ayant changé d'IP
						if (!string.IsNullOrEmpty(newList))
						{
							Sioux.Info("Network access is now available! Clearing DNS cache: " + newList);
						}
						else
						{
							Sioux.Warning("This server still does not have any valid local IP address.");
						}
						Instance?.Reset();
					}
					s_cachedLocalAddressList = newList;
				}
				else
				{ // déconnecté
					Sioux.Warning("No network seems available! DNS request may start to fail");
					// Setting null means the next availability event always differs and resets the
					// cache. Even an empty address list joins to an empty string, which is not
					// null.
					s_cachedLocalAddressList = null;
				}
			};

			s_cachedLocalAddressList = DumpLocalAddresses();
			if (string.IsNullOrEmpty(s_cachedLocalAddressList))
			{
				Sioux.Error("This server does not seem to have any local IP addresses!");
			}
			else
			{
				Sioux.Info("This server can be reached using the following IP addresses: " + s_cachedLocalAddressList);
			}
		}

		private static readonly SiouxSink Sioux = new SiouxSink("NET", "DnsHelper");

		[Obsolete("Get rid of static singletons!")]
		public static DnsHelper Instance { get; set; } = new DnsHelper();

		/// <summary>Liste une string contenant toutes les adresses locales</summary>
		private static string DumpLocalAddresses()
		{
			var list = GetLocalAddresses();
			return string.Join(", ", list);
		}

		/// <summary>
		/// Only interfaces that are up are kept, and loopback addresses are excluded. Sorting by
		/// text keeps DumpLocalAddresses stable for comparison. Any non-fatal error yields an empty
		/// list.
		/// </summary>
		public static List<IPAddress> GetLocalAddresses()
		{
			try
			{
				// A platform independent list of local adapters, in all address families.
				return NetworkInterface
					.GetAllNetworkInterfaces()
					.Where(ni => ni.OperationalStatus == OperationalStatus.Up && (ni.Supports(NetworkInterfaceComponent.IPv4) || ni.Supports(NetworkInterfaceComponent.IPv6)))
					.SelectMany((ni) => ni.GetIPProperties().UnicastAddresses.Select(x => x.Address))
					.Where((address) => (address != null) && !IPAddress.IsLoopback(address))
					.OrderBy((address) => address.ToString(), StringComparer.OrdinalIgnoreCase)
					.ToList();
			}
			catch (Exception e)
				when (!e.IsFatalError())
			{
				return new List<IPAddress>(0);
			}
		}

		static public IPAddress GetIPv4First(string host)
		{
			if (string.IsNullOrWhiteSpace(host)) return null;
			var dns = Dns.GetHostEntry(host);
			// Unlike the instance methods, errors from Dns.GetHostEntry propagate here. A blank
			// host returns null.
			return IPAddressHelpers.GetPreferredAddress(dns.AddressList);
		}

		public static string ProperCase(string dns)
		{
			// "srv01" becomes "SRV01", and "Srv01.Corp.Local" becomes "srv01.corp.local". Cache
			// keys written through this follow that rule.
			return dns.IndexOf('.') >= 0 ? dns.ToLowerInvariant() : dns.ToUpperInvariant();
		}

		#region Public Methods...

		public DnsHelper()
			: this(new DnsResolver(), new DnsCache())
		{ }

		public DnsHelper(IDnsResolver resolver, IDnsCacheProvider cache)
		{
			this.Resolver = resolver;
			this.Cache = cache;
		}

		public IDnsResolver Resolver { get; }

		public IDnsCacheProvider Cache { get; }

		public long ProfilingCacheHits
		{
			get { return m_profCacheHits; }
		}
		public long ProfilingCacheMiss
		{
			get { return m_profCacheMiss; }
		}
		public TimeSpan ProfilingTotalDuration
		{
			get { return HiPerfTimer.GetDuration(m_profDuration); }
		}

		public void Reset()
		{
			this.Cache?.Reset();
			this.ProfilingReset();
		}

		public void ProfilingReset()
		{
			m_profCacheHits = m_profCacheMiss = 0;
			m_profDuration = 0;
		}

		#endregion

		private string ReverseLookupIpFromCache(string ip)
		{
			return this.Cache != null && this.Cache.TryReverseLookupIp(ip, false, out string res) ? res : null;
		}

		private void UpdateIpToDnsCache(string ip, string dns, bool failed)
		{
			this.Cache?.UpdateIpToDns(ip, dns, failed);
		}

		private string LookupDnsFromCache(string dns)
		{
			return this.Cache != null && this.Cache.TryLookupDns(dns, false, out string res) ? res : null;
		}

		private void UpdateDnsToIpCache(string dns, string ip, bool failed)
		{
			this.Cache?.UpdateDnsToIp(dns, ip, failed);
		}

		public void ForgetAbout(string ipOrDns)
		{
			this.Cache?.ForgetAbout(ipOrDns);
		}

		/// <summary>
		/// Accepts an IP or a name and returns a host name, or the input itself if resolution
		/// fails. An empty string returns empty, and null throws.
		/// </summary>
		public string GetHostName(string ip, bool noCache = false)
		{
			Contract.NotNull(ip, nameof(ip));

			if (ip.Length == 0) return string.Empty;

			var origin = ip;

			// si c'est une IP, on regarde dans le cache pour savoir si on connait déjà
			var isIp = IPAddressHelpers.IsValidIP(ip);
			var wasIp = isIp;
			if (!isIp)
			{ // peut être un DNS
				var newip = noCache ? null : LookupDnsFromCache(origin);
				// si on connait déjà le nom d'hôte, alors il se peut que l'IP principale
				// ait changé depuis que l'on a stocké le nom dans le cache, il faut donc aussi vérifier dans le cache
				// avec le nouveau nom d'hôte lui-même.
				if (newip != null)
				{
					ip = newip;
					isIp = true;
				}
			}
			// For a name with no cached IP, this reverse-cache lookup is keyed by the name itself.
			string name = noCache ? null : this.ReverseLookupIpFromCache(ip);
			if (name != null)
			{
				m_profCacheHits++;
				return name;
			}

			long ts = HiPerfTimer.Ticks;
			try
			{
				m_profCacheMiss++;

				// lance l'analyse
				var host = isIp ? Resolver.ReverseLookup(ip, noCache) : Resolver.Lookup(ip, noCache);

				ts = HiPerfTimer.Ticks - ts;
				Interlocked.Add(ref m_profDuration, ts);
				
				if (!isIp)
				{
					// For a forward lookup, ip becomes the preferred address, or null if there is
					// none, and the entries cached below are keyed by it.
					ip = IPAddressHelpers.GetPreferredAddress(host.AddressList)?.ToString();
				}

				string newName = host.HostName;

				// result is passed as the "failed" flag. It stays true when the resolver returned
				// only an IP as the host name.
				var result = true;
				if (!IPAddressHelpers.IsValidIP(newName))
				{
					result = false;

					// on va tenter d'adapter la casse en fonction du suffixe c.a.d que si le hostname n'est pas qualifié
					// par un suffixe DNS, on supprime le suffixe DNS par défaut renvoyé par GetHostEntry()
					newName = ProperCase(host.HostName);

					// on enregistre l'association DNS(courant)->IP dans le cache
					this.UpdateDnsToIpCache(newName, ip, false);

					// si le nom est différent de celui saisit par l'utilisateur, on l'enregistre aussi
					// mais comme l'IP est susceptible d'avoir changée, on vérifie d'abord si ce n'est pas le cas:
					if (!wasIp && !string.Equals(origin, newName, StringComparison.OrdinalIgnoreCase))
					{
						this.UpdateDnsToIpCache(ProperCase(origin), ip, false);
					}
				}

				// dans tous les cas, on enregistre dans le cache l'association IP->DNS
				this.UpdateIpToDnsCache(ip, newName, result);

				if (Sioux.IsProfile) Sioux.Profile($"DnsHelper.GetHostName({origin}) resolved as {newName} (in {HiPerfTimer.FormatDurationMs(ts, 1)})");
				return newName;
			}
			catch (Exception e)
				when (!e.IsFatalError())
			{
				// On failure the input is cached as its own name, flagged failed, and returned
				// unchanged.
				ts = HiPerfTimer.Ticks - ts;
				Interlocked.Add(ref m_profDuration, ts);

				// dans tous les cas, on enregistre dans le cache l'association IP->DNS
				this.UpdateIpToDnsCache(ip, origin, true);

				if (Sioux.IsWarning) Sioux.Warning($"DnsHelper.GetHostName({origin}) failed: {e.Message}");
				return origin;
			}
		}

		public string GetHostIp(string dns, bool noCache = false)
		{
			// A null from the cache means the name must be resolved.
			return FindInCache(dns, noCache) ?? GetHostIpInternal(dns, noCache);
		}

		private string GetHostIpInternal(string dns, bool noCache)
		{
			Contract.Debug.Requires(dns != null);

			if (dns.StartsWith("file://", StringComparison.Ordinal))
			{
				return dns;
			}

			long ts = HiPerfTimer.Ticks;
			try
			{
				// Counted as a miss even when noCache skipped the cache.
				m_profCacheMiss++;

				// lance l'analyse
				var host = Resolver.Lookup(dns, noCache);

				ts = HiPerfTimer.Ticks - ts;
				Interlocked.Add(ref m_profDuration, ts);

				return Success(dns, host, ts);
			}
			catch (Exception e)
				when (!e.IsFatalError())
			{
				ts = HiPerfTimer.Ticks - ts;
				Interlocked.Add(ref m_profDuration, ts);
				return Failed(dns, e);
			}
		}

		/// <summary>Version asynchone de <see cref="GetHostIp"/></summary>
		public Task<string> GetHostIpAsync(string dns, bool noCache = false)
		{
			var ip = FindInCache(dns, noCache);
			return ip != null ? Task.FromResult(ip) : GetHostIpInternalAsync(dns, noCache);
		}

		/// <summary>Version asynchone de <see cref="GetHostIpInternal"/></summary>
		private async Task<string> GetHostIpInternalAsync(string dns, bool noCache)
		{
			Contract.Debug.Requires(dns != null);

			long ts = HiPerfTimer.Ticks;
			try
			{
				m_profCacheMiss++;

				// lance l'analyse
				var host = await Resolver.LookupAsync(dns, noCache).ConfigureAwait(false);

				ts = HiPerfTimer.Ticks - ts;
				Interlocked.Add(ref m_profDuration, ts);

				return Success(dns, host, ts);
			}
			catch (Exception e)
				when (!e.IsFatalError())
			{
				ts = HiPerfTimer.Ticks - ts;
				Interlocked.Add(ref m_profDuration, ts);
				return Failed(dns, e);
			}
		}

		private string FindInCache(string dns, bool noCache)
		{
			Contract.NotNull(dns, nameof(dns));

			// enleve le double-backslash UNC devant le nom
			if (dns.StartsWith(@"\\", StringComparison.Ordinal)) dns = dns.Substring(2);

			// IP literals are returned as is and count as neither a hit nor a miss.
			if (IPAddressHelpers.IsValidIP(dns))
			{ // c'est déjà une IP!
				return dns;
			}

			string ip = noCache ? null : LookupDnsFromCache(dns);
			if (ip != null)
			{
				m_profCacheHits++;
				return ip;
			}

			// il faut résoudre le nom en utilisant l'API DNS
			return null;
		}

		private string Success(string dns, IPHostEntry host, long ts)
		{
			// Returns null and caches nothing when no usable address comes back.
			if (host.AddressList.Length == 0)
			{ // host null?
				return null;
			}

			// sélectionne l'IP v4 a utiliser
			var newIp = IPAddressHelpers.GetPreferredAddress(host.AddressList);
			if (newIp == null)
			{ // host pas atteignable?
				return null;
			}
			string ip = newIp.ToString();

			// on force la casse du nom de serveur (certain DHCP retourne des noms en lowercase...)
			var name = ProperCase(host.HostName);

			// on enregistre l'association DNS(courant)->IP dans le cache
			this.UpdateDnsToIpCache(name, ip, false);

			// si le nom est différent de celui saisit par l'utilisateur, on l'enregistre aussi
			if (!string.Equals(dns, name, StringComparison.OrdinalIgnoreCase))
			{
				this.UpdateDnsToIpCache(ProperCase(dns), ip, false);
			}

			// dans tous les cas, on enregistre dans le cache l'association IP->DNS
			this.UpdateIpToDnsCache(ip, name, false);

			if (Sioux.IsProfile) Sioux.Profile($"DnsHelper.GetHostIp({dns}) {name} resolved as {ip} (in {HiPerfTimer.FormatDurationMs(ts, 1)})");
			return ip;
		}

		private string Failed(string dns, Exception e)
		{
			// on ignore les erreurs de résolution de IP->DNS ou DNS->IP
			// en l'absence de réponse du serveur DNS, on retourne le nom saisit par l'utilisateur, mais on désactive l'auto-refresh du cache
			this.UpdateDnsToIpCache(dns, dns, true);

			if (Sioux.IsWarning) Sioux.Warning($"DnsHelper.GetHostIp({dns}) failed: {e.Message}");

			return dns;
		}

		/// <summary>Remplace le nom DNS dans un chemin UNC par son (ip)</summary>
		public string ResolveDnsInUnc(string unc, bool noCache = false)
		{
			if (string.IsNullOrEmpty(unc)) return unc;

			// "\\srv\share\f" gives dns "srv" and the result "\\" + ip + "\share\f". Without a
			// backslash after the server name, p is -1 and Substring throws.
			int p = unc.IndexOf('\\', 2);
			string dns = unc.Substring(2, p - 2);

			// le nom du serveur doit être résolu, pour pouvoir remplacer éventuellement ce dernier par l'adresse IP
			string ip = GetHostIpInternal(dns, noCache);

			return @"\\" + ip + unc.Substring(p);
		}

		private long m_profCacheHits = 0;
		private long m_profCacheMiss = 0;
		private long m_profDuration = 0;

	}
}
