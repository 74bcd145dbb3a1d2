/*
 * Represents one device connected to the spooler and the jobs it currently owns. Resolve is the
 * only way to build one: Init infers the IP address, DNS name and display name from whatever
 * identifier the device supplied, using DNS lookups and the hosts configuration when they are
 * enabled or present. Acquire and Release then file each job into a blocked or an unblocked list,
 * each guarded by its own lock. The count properties and JobsVisible read those lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Networking;
using Renvolia.Serialization.Xml;
using Renvolia.Tools;
using Renvolia.Watchdoc.Jobs;

// ReSharper disable RedundantBoolCompare

namespace Renvolia.Watchdoc.SpoolMonitor
{
	[DebuggerDisplay("IP={m_ip}, Name={m_name}, DNS={m_dns}")]
	public sealed class Station : HAL.IStation, IDisposable
	{
		// log

		private static readonly SiouxSink Sioux = new SiouxSink("SPL", "Station");

		private string m_name;
		private string m_dns;
		private string m_ip;
		/// <summary>
		/// Each list is also the lock object for its own access; Dispose only empties them.
		/// </summary>
		private readonly List<HAL.IJob> m_jobsBlocked = new List<HAL.IJob>(4);
		private readonly List<HAL.IJob> m_jobsUnblocked = new List<HAL.IJob>(4);

		#region Public Properties ...

		public string IP => m_ip;

		public string DNS => m_dns;

		public string Name => m_name;

		/// <summary>
		/// The count properties read the lists without taking their locks.
		/// </summary>
		public long JobsBlocked
		{
			[DebuggerStepThrough]
			get { return m_jobsBlocked.Count; }
		}

		public long JobsUnblocked
		{
			[DebuggerStepThrough]
			get { return m_jobsUnblocked.Count; }
		}

		public long Jobs
		{
			[DebuggerStepThrough]
			get { return m_jobsBlocked.Count + m_jobsUnblocked.Count; }
		}

		/// <summary>
		/// Counts only blocked jobs that are present, not deleted, analyzed, carry no token
		/// password and sit in a queue visible to the given instance. Unblocked jobs are never
		/// counted.
		/// </summary>
		public long JobsVisible(string instance)
		{
			long total = 0;
			lock (m_jobsBlocked)
			{
				foreach (Job job in m_jobsBlocked)
				{
					if (job == null || job.IsDeleted || job.IsAnalyzed == false) continue;
					if ((job.Token != null) && (job.Token.Password != null)) continue;
					if (job.Queue == null || !(job.Queue.IsVisibleByInstance(instance))) continue;
					total++;
				}
			}


			return total;
		}

		#endregion

		private Station() { }

		internal static Station Resolve(WatchdocContext context, string name, string maybeIpAddress, string maybeDns)
		{
			var station = new Station();
			station.Init(context, name, maybeIpAddress, maybeDns);
			return station;
		}

		public void Dispose()
		{
			this.Dispose(true);
		}

		private void Dispose(bool disposing)
		{
			if (disposing)
			{
				lock (m_jobsBlocked)
				{
					m_jobsBlocked.Clear();
				}
				lock (m_jobsUnblocked)
				{
					m_jobsUnblocked.Clear();
				}
			}
		}

		/// <summary>
		/// Makes a best-effort guess for each property a station, using the name of the device that connected to the spooler (machine name, ip address or dns name)
		/// </summary>
		private void Init(WatchdocContext context, string name, string maybeIpAddress, string maybeDns)
		{
			long profileStart = HiPerfTimer.Ticks;

			// An explicit IP, or a name that parses as an IP, takes this branch. The DNS name
			// comes from maybeDns, else from a reverse lookup of name when enabled, else from the
			// name itself.
			if (maybeIpAddress != null || IPAddressHelpers.IsValidIP(name))
			{ // name is / looks like an IP...
				m_ip = maybeIpAddress ?? name;
				if (maybeDns != null)
				{
					m_dns = maybeDns.ToLowerInvariant();
				}
				else if (context.ConfigGeneral.GetBoolean("lookup/reverse-lookup", false))
				{
					m_dns = context.Dns.GetHostName(name, false).ToLowerInvariant();
					if (Sioux.IsProfile) { Sioux.Profile("Resolved DNS for '" + name + "' as '" + m_dns + "'..."); }
				}
				else
				{
					m_dns = name.ToLowerInvariant();
				}
			}
			else
			{ // name is a machine / device name...
				// Otherwise the name, or maybeDns when given, becomes the DNS name. A forward
				// lookup, when enabled, supplies the IP and falls back to the name if the lookup
				// returns null.
				m_dns = (maybeDns ?? name).ToLowerInvariant();
				if (context.ConfigGeneral.GetBoolean("lookup/forward-lookup", false))
				{
					m_ip = context.Dns.GetHostIp(m_dns, false) ?? name;
					if (Sioux.IsProfile) { Sioux.Profile("Resolved DNS for '" + name + "' as '" + m_ip + "'..."); }
				}
				else
				{
					m_ip = name;
				}
			}

			// Lookups that take two seconds or more are logged as a warning.
			profileStart = HiPerfTimer.Ticks - profileStart;
			if (HiPerfTimer.GetDuration(profileStart).TotalSeconds >= 2.0 && Sioux.IsWarning)
			{
				Sioux.Warning("DNS Resolve Freeze (" + HiPerfTimer.FormatDurationSec(profileStart, 1) + ") for '" + name + "'");
			}

			// A matching entry in the hosts configuration overrides the derived name. Without one,
			// an IP-like DNS name yields the IP as name, and a dotted name keeps its first label:
			// pc42.corp.local becomes PC42 after the final upper-casing.
			var host = context.ConfigHosts.SelectSingleNode("host[@id=" + XPathEncoder.EncodeLiteral(m_dns) + "]");
			if (host == null)
			{
				if (IPAddressHelpers.IsValidIP(m_dns))
				{ // our name is an Ip, we don't have a network name..
					m_name = m_ip;
				}
				else
				{ // we may have a netbios name, we extract the first part of the DNS
					var p = m_dns.IndexOf('.');
					if (p < 0)
					{ // not an FQDN
						m_name = m_dns;
					}
					else
					{
						m_name = m_dns.Substring(0, p);
					}
				}
			}
			else
			{ // We have the host's machine name, this name has priority over the previous one.
				m_name = KTL.GetTag(host, "host-name", name);
			}
			m_name = m_name.ToUpperInvariant();
		}

		public void Acquire(HAL.IJob job)
		{
			Contract.NotNull(job);

			// The blocked state is read only once, here; a later change to the job does not move
			// it between lists.
			if (job.IsUnblocked == true)
			{
				lock (m_jobsUnblocked) m_jobsUnblocked.Add(job);
			}
			else
			{
				lock (m_jobsBlocked) m_jobsBlocked.Add(job);
			}
		}

		public void Release(HAL.IJob job)
		{
			Contract.NotNull(job);

			// Does not rely on the job's current state: it tries the unblocked list first, then
			// falls back to the blocked list, holding one lock at a time. A job found in neither
			// list is ignored.
			lock (m_jobsUnblocked)
			{
				if (m_jobsUnblocked.Remove(job) == true)
				{
					return;
				}
			}
			lock (m_jobsBlocked)
			{
				m_jobsBlocked.Remove(job);
			}
		}

		public override string ToString()
		{
			return $"Station[ip={m_ip},dns={m_dns},name={m_name},jobs={m_jobsBlocked.Count}-{m_jobsUnblocked.Count}]";
		}

	}
}
