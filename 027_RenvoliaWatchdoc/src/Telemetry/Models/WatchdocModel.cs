/*
 * Aggregates the hardware, status, license, master/slave and domain membership models of one
 * Watchdoc instance.
 */
namespace Renvolia.Watchdoc.Telemetry.Models
{
	public sealed class WatchdocModel
	{
		public WatchdocModel() { }

		/// <summary>
		/// Each nested model goes through its Copy extension, so nulls stay null and every non-null
		/// member becomes a new object instead of the source's.
		/// </summary>
		public WatchdocModel(WatchdocModel source)
		{
			this.Hardware = source.Hardware.Copy();
			this.Status = source.Status.Copy();
			this.License = source.License.Copy();
			this.MasterSlaveInfos = source.MasterSlaveInfos.Copy();
			this.SlaveDomainStatus = source?.SlaveDomainStatus.Copy();
		}

		public WatchdocHardwareModel Hardware { get; set; }
		public WatchdocStatusModel Status { get; set; }
		public LicenseModel License { get; set; }
		public MasterSlaveModel MasterSlaveInfos { get; set; }
		public DomainMembershipModel SlaveDomainStatus { get; set; }
	}
}
