namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Kyocera.Custom
{
	/// <summary>
	/// Function that a Kyocera counter row counts for: the last index of the kmMFP and kmResource counter tables
	/// (printer 1, copier 2, fax 4).
	/// </summary>
	public enum KyoceraFunction
	{
		Printer = 1,
		Copier = 2,
		Fax = 4,
	}
}
