namespace Renvolia.Networking
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.Net;
	using System.Threading;
	using System.Xml;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Threading;
	using Renvolia.Tools;

	/// <summary>
	/// Keeps one host table indexed three ways: list, by IP and by name. Every write takes the
	/// write lock so the three stay consistent with each other.
	/// </summary>
	[DebuggerDisplay("Count={m_hosts.Count}")]
	[PublicAPI]
	public class DnsHostDictionary
	{

		/// <summary>Shared lock for safe access from multiple threads</summary>
		private readonly ReaderWriterLockSlim m_lock = new();

		/// <summary>List of all known hosts</summary>
		private readonly List<IPHostEntry> m_hosts = [ ];

		/// <summary>Dictionary of all known hosts, by IP</summary>
		private readonly Dictionary<IPAddress, IPHostEntry> m_hostsByIp = [ ];

		/// <summary>Dictionary of all known hosts, by name</summary>
		private readonly Dictionary<string, IPHostEntry> m_hostsByName = new(StringComparer.OrdinalIgnoreCase);

		public DnsHostDictionary()
		{
		}

		public DnsHostDictionary(XmlNodeList nodes)
		{
			AddHosts(nodes);
		}

		/// <summary>
		/// Nodes without a valid "ip" or without a non-empty "name" are skipped silently. Each kept
		/// node becomes one host with a single address.
		/// </summary>
		public void AddHosts(XmlNodeList nodes)
		{
			Contract.NotNull(nodes);
			foreach (XmlNode authored in nodes)
			{
				if (authored != null)
				{
					string ip = KTL.GetAttribute(authored, "ip", null);
					if (IPAddressHelpers.IsValidIP(ip))
					{
						string dns = KTL.GetAttribute(authored, "name", null);
						if (!String.IsNullOrEmpty(dns))
						{
							string netbios = KTL.GetAttribute(authored, "netbios", null);

							// The DNS name is stored lower-case. The netbios name becomes an
							// upper-case alias only when it differs from the DNS name, ignoring
							// case. For example, name "srv1.corp.example" with netbios "srv1" gets
							// alias "SRV1", but name "srv1" with netbios "SRV1" gets no alias.
							var host = new IPHostEntry
							{
								HostName = dns.ToLowerInvariant(),
								Aliases = String.IsNullOrEmpty(netbios) || String.Equals(dns, netbios, StringComparison.OrdinalIgnoreCase)
									? Array.Empty<string>()
									: [netbios.ToUpperInvariant()],
								AddressList =
								[
									IPAddress.Parse(ip),
								],
							};

							AddHost(host);
						}
					}
				}
			}
		}

		public IPHostEntry[] GetHosts()
		{
			using (ThreadMaster.GetReadLock(m_lock))
			{
				// Returns a copy so callers can enumerate it without holding the lock.
				return m_hosts.ToArray();
			}
		}

		public int Count
		{
			[Pure]
			get { return m_hosts.Count; }
		}

		/// <summary>Create a new host entry from a dns/ip mapping</summary>
		/// <param name="hostName">Fully Qualified Name of the host (with or without the DNS suffix)</param>
		/// <param name="address">One IP of the host</param>
		/// <returns>Host entry that can be passed to <see cref="AddHost(IPHostEntry)"/></returns>
		public static IPHostEntry CreateHostEntry(string hostName, [NotNull] IPAddress address)
		{
			return new IPHostEntry
			{
				HostName = hostName,
				AddressList =
				[
					address,
				],
				Aliases = [ ],
			};
		}

		/// <summary>Add a new host to the dictionary</summary>
		/// <param name="ip">IP address of the host (ex: "127.0.0.1", "192.168.123.45" or "::1")</param>
		/// <param name="dns">FQ DNS name of the host (ex: "localhost", "backup.corp.example")</param>
		public void AddHost(string ip, string dns)
		{
			AddHost(IPAddress.Parse(ip), dns);
		}

		/// <summary>Add a new host to the dictionary</summary>
		/// <param name="ip">IP address of the host</param>
		/// <param name="dns">FQ DNS name of the host (ex: "localhost", "backup.corp.example")</param>
		public void AddHost(IPAddress ip, string dns)
		{
			this.AddHost(CreateHostEntry(dns, ip));
		}

		/// <summary>Add a new host to the dictionary</summary>
		/// <param name="host">Host entry to add</param>
		public void AddHost(IPHostEntry host)
		{
			using (ThreadMaster.GetWriteLock(m_lock))
			{
				// IPHostEntry does not override Equals, so only adding the same instance twice is
				// rejected. A second entry with an existing name or IP stays in the list and takes
				// over that key in the lookups below.
				if (m_hosts.Contains(host))
				{
					throw new InvalidOperationException("This host is already defined");
				}

				m_hosts.Add(host);

				// Names use a case-insensitive comparer, so "SRV1" and "srv1" share one slot and
				// the last host added wins.
				m_hostsByName[host.HostName] = host;
				if (host.Aliases != null)
				{ // also add all its aliases
					foreach (string alias in host.Aliases)
					{
						m_hostsByName[alias] = host;
					}
				}
				if (host.AddressList != null)
				{
					foreach (var ip in host.AddressList)
					{
						m_hostsByIp[ip] = host;
					}
				}
			}
		}

		/// <summary>Remove all hosts from the dictionary</summary>
		public void Clear()
		{
			using (ThreadMaster.GetWriteLock(m_lock))
			{
				m_hosts.Clear();
				m_hostsByIp.Clear();
				m_hostsByName.Clear();
			}
		}

		[Pure]
		public IPHostEntry? GetHostByIpAddress([NotNull] IPAddress address)
		{
			using (ThreadMaster.GetReadLock(m_lock))
			{
				return m_hostsByIp.TryGetValue(address, out var h) ? h : null;
			}
		}

		[Pure]
		public IPHostEntry? GetHostByName([NotNull] string hostName)
		{
			using (ThreadMaster.GetReadLock(m_lock))
			{
				return m_hostsByName.TryGetValue(hostName, out var h) ? h : null;
			}
		}

	}

}
