namespace Renvolia.Watchdoc.DSP.Rest
{
	/// <summary>Level at which an API action marked with <see cref="LogAttribute"/> is logged</summary>
	public enum LogLevel
	{
		User,
	}
}
