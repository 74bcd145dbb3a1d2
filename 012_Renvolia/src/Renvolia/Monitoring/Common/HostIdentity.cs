using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;

namespace Renvolia.Monitoring.Common
{
	/// <summary>Uniquely identify a host (device), based on the values available at runtime by various sources in the app</summary>
	/// <remarks>We will use this class for two purposes:
	/// - At "design time", when users create a new device, they will probably populate either the SerialNb, the MacAddress, or the Model+Vendor, and maybe the IP if static.
	/// - At "runtime" when we detected a device by scaning the network, or we received a SNMP TRAP, we much try to match it to a know device that exist in the database (see useCase 5.4)
	/// 
	/// Once we have identified the doc, we can use its DocumentID as the primary key, and associate the metric to it. You would then want to remember this ID for the next time we detect the same IP (for example)
	/// </remarks>
	public sealed class HostIdentity
	{

		#region Unique Key...

		/// <summary>Unique Key for the host</summary>
		public Guid Id { get; set; }
		/// <summary>Serial Number of the device</summary>
		/// <remarks>Can be anything, as long as it is 99.99% unique, in hardware and in nature! Ex: GUID, SKU, ID, ...</remarks>
		public string? SerialNb { get; set; }
		/// <summary>MAC Address of the device</summary>
		/// <remarks>Format MUST BE "XX-XX-XX-XX-XX-XX" (hex decimal, upper case, separated with dashes). This should obly be the address of one of the the external interfaces.
		/// If you want to look for a matching network device [useCase 5.4b], both LastScanIP and this can be used as better probality to find the correct device wihtout extra hops.</remarks>
		public string? MacAddress { get; set; }
		/// <summary>IP Address of the device</summary>
		/// <remarks>Format MUST BE "XXX.XXX.XXX.XXX" (IP V4).
		/// This should only be the address of one of the the external interfaces _AND_ it should be a static IP.</remarks>
		public string? IpAddress { get; set; }
		/// <summary>Unique string identifying the model (has to match exactly).</summary>
		public string? ModelId { get; set; }
		/// <summary>Name of the vendor that created the document</summary>
		public string? Vendor { get; set; }
		/// <summary>Refers to the vendor for which the device was built (e.g.: Add-on).</summary>
		public string? ProductVendor { get; set; }
		/// <summary>Version of the last scan that detected this host (NULL is not scanned yet)</summary>
		public string? LastScanVersion { get; set; }

		#endregion

		public bool IsSameHost(HostIdentity host)
		{
			// Scan versions conflict when both are null, or both are non-empty and differ. Only
			// without a conflict must model and both vendors match as well.
			bool okScanVersions = !((host.LastScanVersion == null && LastScanVersion == null) || (!string.IsNullOrEmpty(host.LastScanVersion) && !string.IsNullOrEmpty(LastScanVersion) && LastScanVersion != host.LastScanVersion));
			bool okDevProducts = okScanVersions && string.Equals(ModelId, host.ModelId, StringComparison.OrdinalIgnoreCase) && string.Equals(Vendor, host.Vendor, StringComparison.OrdinalIgnoreCase) && string.Equals(ProductVendor, host.ProductVendor, StringComparison.OrdinalIgnoreCase);
			// Serial and MAC must always match, ignoring case. Two nulls count as equal.
			return string.Equals(SerialNb, host.SerialNb, StringComparison.OrdinalIgnoreCase) && string.Equals(MacAddress, host.MacAddress, StringComparison.OrdinalIgnoreCase)
				&& (!okScanVersions | okDevProducts);
		}

		public bool CouldBeSameHost(HostIdentity host)
		{
			// This is the same conflict test as in IsSameHost. With a conflict, any single shared
			// field is enough. Without one, all three product fields must match. Because
			// string.Equals treats two nulls as equal, two hosts that both lack a model already
			// match in the first branch.
			if ((host.LastScanVersion == null && LastScanVersion == null) || (!string.IsNullOrEmpty(host.LastScanVersion) && !string.IsNullOrEmpty(LastScanVersion) && LastScanVersion != host.LastScanVersion))
			{
				return string.Equals(ModelId, host.ModelId, StringComparison.OrdinalIgnoreCase)
					|| string.Equals(Vendor, host.Vendor, StringComparison.OrdinalIgnoreCase)
					|| string.Equals(ProductVendor, host.ProductVendor, StringComparison.OrdinalIgnoreCase)
					|| string.Equals(MacAddress, host.MacAddress, StringComparison.OrdinalIgnoreCase);
			}
			else
			{
				return string.Equals(ModelId, host.ModelId, StringComparison.OrdinalIgnoreCase)
					&& string.Equals(Vendor, host.Vendor, StringComparison.OrdinalIgnoreCase)
					&& string.Equals(ProductVendor, host.ProductVendor, StringComparison.OrdinalIgnoreCase);
			}

		}

		public bool TryFindMatchingHost(IList<HostIdentity> candidates, bool alwaysMatch, [NotNullWhen(true)] out HostIdentity? match)
		{
			Contract.NotNull(candidates);

			// We can match either:
			// - a device model replaced on the same IP (static) or new IP assigned (dhcp): we match the serial + mac address
			// - a device replaced on the same ip (static): we match the serial + ip

			bool hasSerial = !string.IsNullOrEmpty(SerialNb);
			bool hasMac = !string.IsNullOrEmpty(MacAddress);

			// With both serial and MAC set, a candidate needs only one of them to match. With
			// neither set, no candidate matches and the method returns false. IpAddress is never
			// compared.
			var cds = candidates.Where(h => (hasMac & hasSerial) ? (string.Equals(h.SerialNb, SerialNb, StringComparison.OrdinalIgnoreCase) || string.Equals(h.MacAddress, MacAddress, StringComparison.OrdinalIgnoreCase))
					: (hasSerial ? string.Equals(h.SerialNb, SerialNb, StringComparison.OrdinalIgnoreCase) : hasMac && string.Equals(h.MacAddress, MacAddress, StringComparison.OrdinalIgnoreCase)))
					.ToList();

			if (cds.Count == 1)
			{ // it should be this one!
				match = cds[0];
				return true;
			}

			if (cds.Count > 1)
			{ // well... we are too dumb to pick the good one...
				// With several candidates, alwaysMatch takes the first one, so the order of the
				// candidate list decides the result.
				if (alwaysMatch)
				{
					match = cds[0];
					return true;
				}
			}

			match = null;
			return false;
		}

		public static HostIdentity FromDeviceJson(JsonObject doc)
		{
			// Document keys differ from the property names. For example, "SerialNumber" and
			// "MACAddress" feed SerialNb and MacAddress.
			return new HostIdentity()
			{
				Id = doc.Get<Guid>(nameof(Id)),
				SerialNb = doc.Get<string>("SerialNumber"),
				MacAddress = doc.Get<string>("MACAddress"),
				Vendor = doc.Get<string>("VendorId"),
				ProductVendor = doc.Get<string>("ProductVendor"),
				ModelId = doc.Get<string>("Model"),
				IpAddress = doc.Get<string>("Ip"),
				LastScanVersion = doc.Get<string>("LastScanVersion"),
			};
		}
	}
}
