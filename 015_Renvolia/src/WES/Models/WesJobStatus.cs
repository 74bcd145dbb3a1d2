namespace Renvolia.WES.Models
{
	/// <summary>Whether a held job can be released</summary>
	public enum WesJobStatus
	{
		OK,
		Printing,
		Disabled,
	}
}
