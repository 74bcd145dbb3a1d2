namespace Renvolia.Monitoring.ExpertSystem.CoreTypes
{
	/// <summary>Where a network scan stands, saved after each shard so that an interrupted scan resumes from it</summary>
	/// <remarks>The shard id and the seed are saved as JSON, the network map in its own file.</remarks>
	public sealed class ScanProgress
	{
		/// <summary>Shard from which the scan goes on</summary>
		public int CurrentShardId { get; set; }

		/// <summary>Seed of the scan's random order, so that the resumed scan walks the addresses in the same order</summary>
		public int Seed { get; set; }

		/// <summary>Hosts found so far</summary>
		public NetworkMap Netmap { get; set; }
	}
}
