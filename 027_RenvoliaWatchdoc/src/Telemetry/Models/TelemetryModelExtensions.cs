/*
 * Gives each telemetry model a Copy that returns null for a null source and otherwise runs the
 * type's copy constructor. How deep the copy goes is decided by that constructor: HardwareModel,
 * MetricsModel and WatchdocModel call Copy on their nested models, while ServerModel, QueueModel
 * and LicenseModel share nested references with the source. Callers can therefore pass possibly
 * null models without checking first.
 */
namespace Renvolia.Watchdoc.Telemetry.Models
{
	public static class TelemetryModelExtensions
	{
		/// <summary>
		/// The result's Watchdoc, Hardware, Queues and Spooler are the same objects as the
		/// source's, because ServerModel's constructor assigns them directly.
		/// </summary>
		public static ServerModel Copy(this ServerModel source)
		{
			return source == null ? null : new ServerModel(source);
		}

		public static HardwareModel Copy(this HardwareModel source)
		{
			return source == null ? null : new HardwareModel(source);
		}

		public static WatchdocModel Copy(this WatchdocModel source)
		{
			return source == null ? null : new WatchdocModel(source);
		}

		public static WatchdocHardwareModel Copy(this WatchdocHardwareModel source)
		{
			return source == null ? null : new WatchdocHardwareModel(source);
		}

		public static WatchdocStatusModel Copy(this WatchdocStatusModel source)
		{
			return source == null ? null : new WatchdocStatusModel(source);
		}

		public static LicenseModel Copy(this LicenseModel source)
		{
			return source == null ? null : new LicenseModel(source);
		}

		public static MasterSlaveModel Copy(this MasterSlaveModel source)
		{
			return source == null ? null : new MasterSlaveModel(source);
		}

		public static DomainMembershipModel Copy(this DomainMembershipModel source)
		{
			return source == null ? null : new DomainMembershipModel(source);
		}

		public static QueueModel Copy(this QueueModel source)
		{
			return source == null ? null : new QueueModel(source);
		}

		public static MetricsModel Copy(this MetricsModel source)
		{
			return source == null ? null : new MetricsModel(source);
		}

		public static MetricsModel.ServerMetricsModel Copy(this MetricsModel.ServerMetricsModel source)
		{
			return source == null ? null : new MetricsModel.ServerMetricsModel(source);
		}

		public static MetricsModel.ServiceMetricsModel Copy(this MetricsModel.ServiceMetricsModel source)
		{
			return source == null ? null : new MetricsModel.ServiceMetricsModel(source);
		}

		public static SupplyModel Copy(this SupplyModel source)
		{
			return source == null ? null : new SupplyModel(source);
		}
	}
}
