/*
 * Four integer tallies for an address range, all zero by default; being a struct, it is copied on
 * assignment.
 */
#pragma warning disable 649

namespace Renvolia.Monitoring.ExpertSystem
{
	public struct RangeStatus
	{
		public int NbAddresses;
		public int NbPingOk;
		public int NbSnmpOk;
		public int NbPrinters;
	}
}

#pragma warning restore 649
