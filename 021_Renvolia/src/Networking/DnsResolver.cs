using System.Net;
using Renvolia.Diagnostics;

namespace Renvolia.Networking
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Tools;

	/// <summary>Helper class for handling network names</summary>
	[PublicAPI]
	public sealed class DnsResolver : IDnsResolver
	{

		private static readonly SiouxSink Sioux = new("NET", typeof(DnsResolver).Name);

		public DnsResolver()
		{
		}

		public DnsResolver(bool logQueries)
		{
			this.m_log = logQueries;
		}

		/// <summary>Log each DNS request?</summary>
		public bool LogQueries
		{
			get => m_log;
			set => m_log = value;
		}
		private bool m_log;

		/// <summary>Resolve a DNS name into an IP address</summary>
		/// <param name="dns">DNS of the target to resolve</param>
		/// <param name="noCache">If true, ignore the current DNS cache value (if any) and force a new resolution</param>
		/// <returns>Entry describing the host, or error if there is no matching host</returns>
		public IPHostEntry Lookup(string dns, bool noCache = false)
		{
			long start = 0;
			// The flag is read once, so a change to LogQueries during the call cannot log an end
			// time without having recorded a start.
			bool log = m_log;
			if (log)
			{
				if (Sioux.IsDebug) Sioux.Debug($"Resolving hostname '{dns}' ...");
				start = HiPerfTimer.Ticks;
			}
			// Dns.GetHostEntry throws a SocketException for an unknown name rather than returning
			// an empty entry.
			var host = Dns.GetHostEntry(dns);
			if (log)
			{
				long now = HiPerfTimer.Ticks;
				// The message is only built when verbose output is enabled. An empty address list
				// is printed as "<not found>".
				if (Sioux.IsVerbose) Sioux.Verbose($"Resolved hostname '{dns}' as [{(host.AddressList.Length > 0 ? string.Join(", ", host.AddressList.Select(x => x.ToString())) : "<not found>")}] in {HiPerfTimer.FormatDurationMs(now - start, 1)}");
			}
			return host;
		}

		/// <summary>Resolve a DNS name into an IP address</summary>
		/// <param name="dns">DNS of the target to resolve</param>
		/// <param name="noCache">If true, ignore the current DNS cache value (if any) and force a new resolution</param>
		/// <returns>Entry describing the host, or error if there is no matching host</returns>
		[ItemNotNull]
		public async Task<IPHostEntry> LookupAsync(string dns, bool noCache = false)
		{
			long start = 0;
			bool log = m_log;
			if (log)
			{
				if (Sioux.IsDebug) Sioux.Debug($"Resolving hostname '{dns}' ...");
				start = HiPerfTimer.Ticks;
			}
			// ConfigureAwait(false) lets the continuation run without the caller's synchronization
			// context, so callers that block on the task do not deadlock.
			var host = await Dns.GetHostEntryAsync(dns).ConfigureAwait(false);
			if (log)
			{
				long now = HiPerfTimer.Ticks;
				if (Sioux.IsVerbose) Sioux.Verbose($"Resolved hostname '{dns}' as [{(host.AddressList.Length > 0 ? string.Join(", ", host.AddressList.Select(x => x.ToString())) : "<not found>")}] in {HiPerfTimer.FormatDurationMs(now - start, 1)}");
			}
			return host;
		}

		/// <summary>Resolve an IP address into a DNS name</summary>
		/// <param name="ip">IP of the computer</param>
		/// <param name="noCache">If true, ignore the current DNS cache value (if any) and force a new resolution</param>
		/// <returns>Entry describing the host, or error if there is no matching host</returns>
		public IPHostEntry ReverseLookup(string ip, bool noCache = false)
		{
			long start = 0;
			bool log = m_log;
			if (log)
			{
				if (Sioux.IsDebug) Sioux.Debug($"Resolving IP address '{ip}' ...");
				start = HiPerfTimer.Ticks;
			}
			// Given an IP literal, Dns.GetHostEntry does a reverse lookup, so HostName holds the
			// resolved name.
			var host = Dns.GetHostEntry(ip);
			if (log)
			{
				long now = HiPerfTimer.Ticks;
				if (Sioux.IsVerbose) Sioux.Verbose($"Resolved IP address '{ip}' as {host.HostName} in {HiPerfTimer.FormatDurationMs(now - start, 1)}");

			}
			return host;
		}

		/// <summary>Resolve an IP address into a DNS name</summary>
		/// <param name="ip">IP of the computer</param>
		/// <param name="noCache">If true, ignore the current DNS cache value (if any) and force a new resolution</param>
		/// <returns>Entry describing the host, or error if there is no matching host</returns>
		[ItemNotNull]
		public async Task<IPHostEntry> ReverseLookupAsync(string ip, bool noCache = false)
		{
			long start = 0;
			bool log = m_log;
			if (log)
			{
				if (Sioux.IsDebug) Sioux.Debug($"Resolving IP address '{ip}' ...");
				start = HiPerfTimer.Ticks;
			}
			var host = await Dns.GetHostEntryAsync(ip).ConfigureAwait(false);
			if (log)
			{
				long now = HiPerfTimer.Ticks;
				if (Sioux.IsVerbose) Sioux.Verbose($"Resolved IP address '{ip}' as {host.HostName} in {HiPerfTimer.FormatDurationMs(now - start, 1)}");

			}
			return host;
		}

	}

}
