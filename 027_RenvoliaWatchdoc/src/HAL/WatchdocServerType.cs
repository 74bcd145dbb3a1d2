namespace Renvolia.Watchdoc.HAL
{
	/// <summary>
	/// Role of a server in its domain. Its upper-case name is the site-mode of the local server in
	/// the configuration ('SINGLE', 'MASTER' or 'SLAVE').
	/// </summary>
	public enum WatchdocServerType
	{
		Single,
		Master,
		Slave,
	}
}
