namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
	/// <summary>
	/// Messages handed to the web client by key, which the client translates: the key, then its
	/// arguments, e.g. "WMPS_GENERAL_FAILED_TO_INSTALL_INF_MSG: Access denied".
	/// </summary>
	public static class Lang
	{
		public static string Format(string key, params object[] args)
		{
			return args == null || args.Length == 0 ? key : key + ": " + string.Join(", ", args);
		}
	}
}
