namespace Renvolia.Watchdoc.DSP.Rest
{
	/// <summary>Kind of web endpoint that a DSP action is</summary>
	public enum DSPWebMode
	{
		Rest,
	}
}
