namespace Renvolia.Diagnostics
{

	/// <summary>
	/// Trace level of Sioux, as stored in the "traceLevel" setting (-1 to 6). Lower values are
	/// more verbose; <see cref="SiouxLog.MapLogLevel(SiouxLevel)"/> maps each one to its
	/// <see cref="Logging.LogLevel"/>.
	/// </summary>
	public enum SiouxLevel
	{
		Profile = -1,
		Debug = 0,
		Verbose = 1,
		Info = 2,
		Warning = 3,
		Warn = Warning,
		Error = 4,
		Fatal = 5,
		None = 6,
		Off = None,
	}

}
