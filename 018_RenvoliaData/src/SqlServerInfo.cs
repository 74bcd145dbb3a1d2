namespace Renvolia.Data
{
	/// <summary>
	/// Being a struct, every assignment or argument copies all fields; a default value has null
	/// strings and Version, and false flags.
	/// </summary>
	public struct SqlServerInfo
	{

		/// <summary>Type of the database engine</summary>
		public SqlServerType Type;

		/// <summary>Name of the server</summary>
		public string Server;

		/// <summary>Name of the instance (null if no instance or default instance)</summary>
		public string Instance;

		/// <summary>Product version</summary>
		public System.Version Version;

		/// <summary>Product name, edition or main category (depends on version)</summary>
		public string ProductFamily;

		/// <summary>If "true", this struct contains only a partial set of values, as some could not be discovered for this SQL Server.</summary>
		public bool IsIncomplete;

		/// <summary>If "true", the server is running on a remote host</summary>
		public bool IsRemote;

		/// <summary>Canonical connection name</summary>
		public string ConnectionName
		{
			// For example, Server "db01" and Instance "SQL1" give "db01\SQL1"; a null Instance
			// yields Server alone.
			get { return this.Instance != null ? this.Server + @"\" + this.Instance : this.Server; }
		}
	}

}
