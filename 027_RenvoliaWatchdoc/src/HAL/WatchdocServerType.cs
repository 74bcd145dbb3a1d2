namespace Renvolia.Watchdoc.HAL
{

	/// <summary>Role of a Watchdoc server, alone or in a domain</summary>
	public enum WatchdocServerType
	{
		/// <summary>Server running alone, outside of any domain (site-mode SINGLE)</summary>
		Single = 0,

		/// <summary>Master of a domain (site-mode MASTER)</summary>
		Master,

		/// <summary>Member of a domain, ruled by its master (site-mode SLAVE)</summary>
		Slave,

		/// <summary>View of the master of a foreign domain</summary>
		DomainMaster,

		/// <summary>View of a slave of a foreign domain</summary>
		DomainSlave,

		/// <summary>Backup of the master of a domain</summary>
		BackupMaster,

		/// <summary>Former member of a domain</summary>
		Retired,

		/// <summary>Server merged with its peers</summary>
		Merged,

		/// <summary>Proxy of servers merged with their peers</summary>
		ProxyMerged,

		/// <summary>Web front server</summary>
		Web,
		/// <summary>Used by PrintApiController10.Operations</summary>
		Agent,
		/// <summary>Used by ConfigUpdaterThread</summary>
		LocalStandalone,
		/// <summary>Used by ConfigUpdaterThread</summary>
		ProxyQueue,
		/// <summary>Used by MapQuery</summary>
		SPOOL,
	}

}
