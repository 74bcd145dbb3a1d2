/*
 * Checks whether a host name or IP address resolves to an IPv4 address and answers ping, and
 * records the outcome in a FqdnValidityModel. It can also look up the best geosite for that
 * address through the context's GeoSitesManager. GetFqdnValidityAndBestGeosite runs the
 * reachability check first and asks for a geosite only when the check passed. ToIp is a separate
 * conversion that falls back to its input.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.Dto;
using Sioux = Renvolia.Diagnostics.SiouxSink;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
	public class WmpsNetworkService
	{
		private static readonly Sioux Sioux = new Sioux("PnP", "WmpsNetworkService");

		public WmpsNetworkService(WatchdocContext watchdoc)
		{
			Contract.NotNull(watchdoc, nameof(watchdoc));
			this.Watchdoc = watchdoc;
		}

		public WatchdocContext Watchdoc { get; set; }


		/// <summary>
		/// Parsing succeeds for any literal IP, IPv6 included, and then skips DNS. A name needs at
		/// least one IPv4 entry. Each of the three outcomes writes its own code and validity into
		/// the ref model.
		/// </summary>
		public bool IsDnsValidAndPingable(string dns, ref FqdnValidityModel dnsValidity)
		{
			if (Sioux.IsDebug) Sioux.Debug($"Checking if DNS '{dns}' is valid....");
			var ipv4Valid = false;

			var result = IPAddress.TryParse(dns, out var address);
			if (!result)
			{
				try
				{
					var entry = Dns.GetHostEntry(dns);
					var ip = entry.AddressList.FirstOrDefault(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
					ipv4Valid = ip != null;
				}
				catch (Exception ex)
				{
					ipv4Valid = false;
					if (Sioux.IsInfo) Sioux.Info($"DNS '{dns}' is not valid: An error occured while trying to get host entry, finding ipv4 correspondancy. Error was: '{ex.Message}'");
				}
			}

			// Pings the original string, not the resolved address, so Ping does its own resolution
			// again.
			if (result || ipv4Valid)
			{
				// Check pingability of the DNS

				if (IsPingable(dns))
				{
					dnsValidity.Code = ErrorCode.NoError;
					dnsValidity.Validity = Validity.Valid;
					return true;
				}
				if (Sioux.IsInfo) Sioux.Info($"DNS '{dns}' is valid but does not answer to ping.");

				dnsValidity.Code = ErrorCode.PingNotOk;
				dnsValidity.Validity = Validity.ValidButNotPingable;
				return false;
			}

			dnsValidity.Code = ErrorCode.Ipv4NotFound;
			dnsValidity.Validity = Validity.Invalid;
			return false;
		}


		/// <summary>
		/// Runs synchronously despite being async. The geosite stays null when the check fails or
		/// the second resolution throws.
		/// </summary>
		public async Task<FqdnValidityAndBestGeosite> GetFqdnValidityAndBestGeosite(string fqdn, CancellationToken ct)
		{
			var dnsValidity = new FqdnValidityModel();
			string geoSite;

			var isDnsValid = this.IsDnsValidAndPingable(fqdn, ref dnsValidity);
			if (isDnsValid)
			{
				var result = IPAddress.TryParse(fqdn, out _);
				if (result)
				{
					// Fqdn is an ip: we get the corresponding geosite
					geoSite = this.Watchdoc.GeoSitesManager.GetBestGeoSiteForHostname(fqdn);
				}
				else
				{
					// Fqdn is not an ip: we must get the ipv4 resolution first

					try
					{
						var entry = Dns.GetHostEntry(fqdn);
						var ip = entry.AddressList.FirstOrDefault(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
						// A host with no IPv4 entry leaves ip null, so ToString throws and the
						// catch below sets geoSite to null.
						geoSite = this.Watchdoc.GeoSitesManager.GetBestGeoSiteForHostname(ip.ToString());
					}
					catch
					{
						geoSite = null;
					}
				}
			}
			else
			{
				geoSite = null;
			}

			return new FqdnValidityAndBestGeosite
			{
				FqdnValidity = dnsValidity,
				BestGeosite = geoSite
			};
		}


		public string ToIp(string fqdn)
		{
			var result = IPAddress.TryParse(fqdn, out _);
			if (result)
			{
				return fqdn;
			}

			try
			{
				var entry = Dns.GetHostEntry(fqdn);
				var ip = entry.AddressList.FirstOrDefault(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
				return ip.ToString();
			}
			catch
			{
				return fqdn;
			}
		}


		/// <summary>
		/// Only a reply with Success status counts. A PingException is logged and returns false,
		/// while null or empty input throws instead.
		/// </summary>
		private bool IsPingable(string dns)
		{
			if (string.IsNullOrEmpty(dns))
			{
				throw new ArgumentNullException(nameof(dns), "The dns cannot be null or empty");
			}

			using (Ping pingSender = new Ping())
			{
				try
				{
					PingReply reply = pingSender.Send(dns);
					return reply?.Status == IPStatus.Success;
				}
				catch (PingException e)
				{
					if (Sioux.IsInfo) Sioux.Info($"DNS '{dns}' does not answer to ping. Message: {e.Message}");
					return false;
				}
			}
		}
	}
}
