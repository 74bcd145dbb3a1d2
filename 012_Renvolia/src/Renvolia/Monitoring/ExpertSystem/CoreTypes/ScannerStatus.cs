namespace Renvolia.Monitoring.ExpertSystem.CoreTypes
{
	/// <summary>
	/// Implicit values 0–2 follow declared order; inserting a member renumbers later ones.
	/// </summary>
	public enum ScannerStatus
	{
		Starting,
		Ready,
		Scanning,
		/// <summary>Ready for a scan</summary>
		Idle = Ready
	}
}
