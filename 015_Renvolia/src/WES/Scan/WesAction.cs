namespace Renvolia.WES.Scan
{
	/// <summary>Action a user runs on a device, named in the files it produces</summary>
	public enum WesAction
	{
		Scan,
	}
}
