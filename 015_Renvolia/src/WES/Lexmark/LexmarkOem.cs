namespace Renvolia.WES.Lexmark
{
	/// <summary>OEM ids that the Lexmark web app declares in its manifest, beside the configured OEM code</summary>
	public enum LexmarkOem
	{
	}
}
