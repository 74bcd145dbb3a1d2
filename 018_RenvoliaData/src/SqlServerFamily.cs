namespace Renvolia.Data
{
	/// <summary>Indicates the provider or vendor of a SQL database, irrespectively of it's version</summary>
	public enum SqlServerFamily : short
	{
		/// <summary>Error</summary>
		Invalid = 0,
		// Microsoft
		/// <summary>Server is a Microsoft SQL Server database</summary>
		MSSQL = 1,
		// SQLite
		/// <summary>Server is a SQLite database</summary>
		SQLite = 4,
		// Oracle
		/// <summary>Server is an Oracle Database</summary>
		Oracle = 5,
		// PostgreSQL
		/// <summary>Server is an PostgreSQL Database</summary>
		PostgreSQL = 6,
		// Firebird SQL
		/// <summary>Server is a Firebird SQL Database</summary>
		Firebird = 7
	}
}
