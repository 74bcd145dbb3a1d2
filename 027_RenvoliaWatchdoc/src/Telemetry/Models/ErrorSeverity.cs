namespace Renvolia.Watchdoc.Telemetry.Models
{
	/// <summary>Severity of an error reported by a server, from the mildest to the worst</summary>
	public enum ErrorSeverity
	{
		Information = 0,
		Warning,
		Error,
		Critical,
	}
}
