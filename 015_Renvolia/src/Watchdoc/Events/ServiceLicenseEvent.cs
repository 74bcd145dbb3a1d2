/*
 * Event raised under $SERVICELICENSE, holding the WatchdocLicense it was created with.
 */
namespace Renvolia.Watchdoc.Events
{
	public class ServiceLicenseEvent : ServiceEvent
	{
		private SpoolMonitor.WatchdocLicense m_license;

		public ServiceLicenseEvent(EventManager manager, SpoolMonitor.WatchdocLicense license) : base(manager, "$SERVICELICENSE")
		{
			this.m_license = license;
		}
	}
}
