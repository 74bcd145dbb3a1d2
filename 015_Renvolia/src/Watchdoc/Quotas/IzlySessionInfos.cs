/*
 * Mutable holder for one session's optional card values and disposal flags; nothing here sets or
 * reads the flags.
 */
using NodaTime;

namespace Renvolia.Watchdoc.Quotas
{
	public class IzlySessionInfos
	{
		public bool ShouldBeDisposed { get; set; } = false;
		public Instant? DisposeNotBefore { get; set;}

		public int? TransmitterCode { get; set; }
		public int? SupportCode { get; set; }
		public int? SamDevice { get; set; }
		public int? ExtraAmount { get; set; }

		/// <summary>
		/// Every argument defaults to null, so new IzlySessionInfos() leaves all four codes unset.
		/// </summary>
		public IzlySessionInfos(int? izlyTransmitterCode = null, int? izlySupportCode = null, int? izlySamDevice = null, int? izlyExtraAmount = null)
		{
			this.TransmitterCode = izlyTransmitterCode;
			this.SupportCode = izlySupportCode;
			this.SamDevice = izlySamDevice;
			this.ExtraAmount = izlyExtraAmount;
		}
	}
}
