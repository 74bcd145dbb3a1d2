namespace Renvolia.Watchdoc.Printing
{

	/// <summary>How a spool is sent to a printer, or how a queue is installed on a client</summary>
	public enum SendSpoolProtocol
	{
		/// <summary>Nothing is sent</summary>
		None = 0,
		/// <summary>Raw TCP (port 9100)</summary>
		Raw,
		/// <summary>Line Printer Daemon (RFC 1179, port 515)</summary>
		Lpr,
		/// <summary>Internet Printing Protocol over HTTP</summary>
		Ipp,
		/// <summary>Internet Printing Protocol over HTTPS</summary>
		Ipps,
		/// <summary>IPP to a plain HTTP endpoint</summary>
		HttpIpp,
		/// <summary>Job sent as a JSON form</summary>
		Json,
		/// <summary>Job pulled by the device</summary>
		Pull,
		Csr,
		Emf,
		Group,

		// installation of a queue on a client (plug and print)

		Auto,
		Spooler,
		CustomSpooler,
		RawTCPIP,

		// legacy values of the 'spool-sending/mode' setting, migrated when the configuration is loaded

		LPRAuto,
		IPP_SSL,
		IPPS_SSL,
		LPR_RAW,
	}

}
