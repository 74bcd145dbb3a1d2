namespace Renvolia.WES.JavaScript
{
	/// <summary>Version of jQuery that the WES pages load (wes-config/jquery-version).</summary>
	public enum JQueryVersion
	{
		v320,
		v360,
		v371
	}
}
