namespace Renvolia.Networking
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using Renvolia.Collections.Caching;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Helper class that provide a cache for DNS resolution</summary>
	[DebuggerDisplay("IpToDns.Count={m_cacheIpToDns.Count}, DnsToIp.Count={m_cacheDnsToIp.Count}, Lifetime={m_successLifetime}/{m_failedLifetime}")]
	[PublicAPI]
	public class DnsCache : IDnsCacheProvider
	{
		#region Public Constants...

		/// <summary>Lifetime of successful DNS resolutions by default</summary>
		public static readonly TimeSpan DefaultSuccessLifetime = TimeSpan.FromMinutes(30); // 30 min

		/// <summary>Lifetime of failed DNS resolutions by default</summary>
		public static readonly TimeSpan DefaultFailureLifetime = TimeSpan.FromMinutes(5); // 5 min

		#endregion

		#region Private Fields...

		/// <summary>Lifetime of successful DNS resolutions</summary>
		private readonly TimeSpan m_successLifetime;

		/// <summary>Lifetime of failed DNS resolutions</summary>
		private readonly TimeSpan m_failedLifetime;

		/// <summary>Dictionary of IP to DNS mappings</summary>
		private readonly DynamicCache<string> m_cacheIpToDns;

		/// <summary>Dictionary of DNS to IP mappings</summary>
		private readonly DynamicCache<string> m_cacheDnsToIp;

		#endregion

		#region Constructors...

		public DnsCache()
			: this(DefaultSuccessLifetime, DefaultFailureLifetime)
		{ }

		public DnsCache(TimeSpan successLifetime, TimeSpan failedLifetime)
		{
			m_successLifetime = successLifetime;
			m_failedLifetime = failedLifetime;

			// Successful entries use the cache's default lifetime, while failures get the shorter
			// lifetime passed to Set. IP keys compare ordinally; names compare case-insensitively,
			// so "Host" and "host" share one entry.
			m_cacheIpToDns = new DynamicCache<string>(
				m_successLifetime,
				DynamicCacheOptions.AutoScrape,
				StringComparer.Ordinal
			);
			m_cacheDnsToIp = new DynamicCache<string>(
				m_successLifetime,
				DynamicCacheOptions.AutoScrape,
				StringComparer.OrdinalIgnoreCase
			);
		}

		#endregion

		public TimeSpan SuccessLifetime => m_successLifetime;

		public TimeSpan FailedLifetime => m_failedLifetime;

		public DynamicCache<string> CacheIpToDns => m_cacheIpToDns;

		public DynamicCache<string> CacheDnsToIp => m_cacheDnsToIp;

		#region IDnsCacheProvider Members...

		/// <summary>Try to resolve an IP to a DNS</summary>
		/// <param name="ip">IP address</param>
		/// <param name="failed">Not used</param>
		/// <param name="dns">If the IP is in the cache, receives the name of the DNS associated with it.</param>
		/// <returns>True if the IP was found in the cache, or False if the IP is unknown</returns>
		public bool TryReverseLookupIp(string ip, bool failed, out string dns)
		{
			// Each direction has its own lock, and no method holds both locks at once.
			lock (m_cacheIpToDns)
			{
				if (m_cacheIpToDns.Check(ip, out dns))
				{
					return true;
				}
			}
			dns = null;
			return false;
		}

		[SuppressMessage("ReSharper", "AssignNullToNotNullAttribute")]
		public void UpdateIpToDns(string ip, string dns, bool failed)
		{
			lock (m_cacheIpToDns)
			{
				string oldValue;
				if (m_cacheIpToDns.Check(ip, out oldValue))
				{
					// An unchanged value is not written again, so repeating the same result does
					// not extend its lifetime. A different value replaces the old one.
					if (oldValue != dns) oldValue = null; // changed !
				}
				if (oldValue == null)
				{ // not in cache or changed
					// With the defaults, a failed result is kept 5 minutes instead of 30.
					if (failed)
						m_cacheIpToDns.Set(ip, dns, m_failedLifetime);
					else
						m_cacheIpToDns[ip] = dns;
				}
			}
		}

		/// <summary>Try to resolve a DNS to an IP</summary>
		/// <param name="dns">DNS name</param>
		/// <param name="failed">Not used</param>
		/// <param name="ip">If the IP is in the cache, receives the IP of the computer.</param>
		/// <returns>True if the IP was found in the cache, or False if the DNS is unknown</returns>
		public bool TryLookupDns(string dns, bool failed, out string ip)
		{
			lock (m_cacheDnsToIp)
			{
				if (m_cacheDnsToIp.Check(dns, out ip))
				{
					return true;
				}
			}
			ip = null;
			return false;
		}

		[SuppressMessage("ReSharper", "AssignNullToNotNullAttribute")]
		public void UpdateDnsToIp(string dns, string ip, bool failed)
		{
			lock (m_cacheDnsToIp)
			{
				string oldValue;
				if (m_cacheDnsToIp.Check(dns, out oldValue))
				{
					if (oldValue != ip) oldValue = null; // changed !
				}
				if (oldValue == null)
				{ // not in cache or changed
					if (failed)
						m_cacheDnsToIp.Set(dns, ip, m_failedLifetime);
					else
						m_cacheDnsToIp[dns] = ip;
				}
			}
		}

		public void Reset()
		{
			// The caches are cleared one after the other, so a reader can briefly see one emptied
			// and the other not.
			lock (m_cacheDnsToIp) { m_cacheDnsToIp.Clear(); }
			lock (m_cacheIpToDns) { m_cacheIpToDns.Clear(); }
		}

		public void ForgetAbout(string ipOrDns)
		{
			// Only an IP string can be a key in the IP cache. The name cache is expired in every
			// case, since an IP string may also have been looked up as a name.
			if (IPAddressHelpers.IsValidIP(ipOrDns))
			{
				lock (m_cacheIpToDns) { m_cacheIpToDns.Expire(ipOrDns); }
			}

			lock (m_cacheDnsToIp) { m_cacheDnsToIp.Expire(ipOrDns); }
		}

		#endregion
	}

}
