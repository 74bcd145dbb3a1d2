namespace Renvolia.Diagnostics.Logging
{

	/// <summary>
	/// Severity of a log message. Lower values are more verbose: a threshold lets through the
	/// messages at or above its value (see <see cref="LogLevelContainer"/>).
	/// </summary>
	public enum LogLevel
	{
		Profile = -1,
		Debug = 0,
		Trace = 1,
		Verbose = Trace,
		Info = 2,
		Information = Info,
		Warning = 3,
		Error = 4,
		Fatal = 5,
		Critical = Fatal,
		None = 6,
	}

}
