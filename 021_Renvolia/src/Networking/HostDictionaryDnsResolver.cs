/*
 * Resolves names and addresses first from a DnsHostDictionary, then from an optional forwarding
 * resolver. Lookups by name fail with a HostNotFound SocketException when neither source knows the
 * name, while reverse lookups of an unknown address return an entry naming the address itself.
 * Strings that do not parse as an IP are treated as host names. The async variants follow the same
 * order and return completed tasks for local results.
 */
namespace Renvolia.Networking
{
	using System.Diagnostics.CodeAnalysis;
	using System.Net;
	using System.Net.Sockets;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Simple resolver that uses a dictionary of known entries, and forwards to a parent resolver if not found</summary>
	[PublicAPI]
	public sealed class HostDictionaryDnsResolver : IDnsResolver
	{

		/// <summary>
		/// Either argument may be null: a null dictionary skips the local lookup, and a null
		/// forwarder ends the search there.
		/// </summary>
		public HostDictionaryDnsResolver(DnsHostDictionary hosts, IDnsResolver forwarder)
		{
			this.Hosts = hosts;
			this.Forwarder = forwarder;
		}

		/// <summary>Defined values</summary>
		public DnsHostDictionary? Hosts { get; }

		/// <summary>Optional resolver for unknown names</summary>
		public IDnsResolver? Forwarder { get; }

		/// <inheritdoc />
		public IPHostEntry Lookup(string dns, bool noCache = false)
		{
			var entry = this.Hosts?.GetHostByName(dns);
			if (entry != null) return entry;

			if (Forwarder != null) return this.Forwarder.Lookup(dns, noCache);

			throw new SocketException((int)SocketError.HostNotFound);
		}

		[ItemNotNull]
		public Task<IPHostEntry> LookupAsync(string dns, bool noCache = false)
		{
			var entry = this.Hosts?.GetHostByName(dns);
			if (entry != null) return Task.FromResult(entry);

			if (Forwarder != null) return this.Forwarder.LookupAsync(dns, noCache);

			// The failure is stored in the returned task rather than thrown, so callers see it
			// only when awaiting.
			return Task.FromException<IPHostEntry>(new SocketException((int)SocketError.HostNotFound));
		}

		/// <inheritdoc />
		[MustUseReturnValue]
		public IPHostEntry ReverseLookup(string ip, bool noCache = false)
		{
			if (!IPAddress.TryParse(ip, out var address))
			{ // assume a hostname ?
				// The name is resolved with noCache set to false, whatever the caller passed.
				return Lookup(ip, false);
			}

			var entry = this.Hosts?.GetHostByIpAddress(address);
			if (entry != null) return entry;

			if (Forwarder != null) return this.Forwarder.ReverseLookup(ip, noCache);

			return DnsHostDictionary.CreateHostEntry(address.ToString(), address);
		}

		[ItemNotNull]
		public Task<IPHostEntry> ReverseLookupAsync(string ip, bool noCache = false)
		{
			if (!IPAddress.TryParse(ip, out var address))
			{ // assume a hostname ?
				return LookupAsync(ip, false);
			}

			var entry = this.Hosts?.GetHostByIpAddress(address);
			if (entry != null) return Task.FromResult(entry);

			if (Forwarder != null) return this.Forwarder.ReverseLookupAsync(ip, noCache);

			return Task.FromResult(DnsHostDictionary.CreateHostEntry(address.ToString(), address));
		}

	}

}
