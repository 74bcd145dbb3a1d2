namespace Renvolia.WES.Models
{
	/// <summary>Kind of job done on a device</summary>
	public enum WesJobType
	{
		Print,
		Copy,
		Scan,
		Fax,
	}
}
