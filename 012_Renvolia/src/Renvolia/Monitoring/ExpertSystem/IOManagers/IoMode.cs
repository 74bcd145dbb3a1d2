namespace Renvolia.Monitoring.ExpertSystem.IOManagers
{
	/// <summary>What an IO manager is created for, which decides where its IO state comes from</summary>
	public enum IoMode
	{
		/// <summary>First quick probe of an address while scanning a subnet</summary>
		FastScan,
		/// <summary>Full discovery of a host found while scanning</summary>
		FullScan,
		/// <summary>Periodic monitoring of a known host</summary>
		Monitoring
	}
}
