namespace Renvolia.WES.Models
{
	/// <summary>Protocol of a user's home folder</summary>
	public enum WesHomeFolderProtocol
	{
		SMB,
	}
}
