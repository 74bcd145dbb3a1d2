/*
 * Reads only the index, status and error count of a device table row, with Index flagged Primary.
 */
#nullable enable

namespace Renvolia.Monitoring.ExpertSystem.Models.HostMib
{
	using Renvolia.Networking.Snmp;
	using Renvolia.Networking.Snmp.MIB;

	public sealed class HrDeviceForStatusAndErrors
	{
		[OidIndex(1, false, Primary = true)]
		public int Index { get; set; }

		[OidIndex(5, false)]
		public HrDeviceStatus? Status { get; set; }

		[OidIndex(6, false)]
		public int? Errors { get; set; }
	}

}
