namespace Renvolia.Data
{
	/// <summary>Indicates the product version of a SQL database</summary>
	/// <remarks>Because so many different versions of database exist, mainly the most recent versions are mapped. Databases can be identified only by the first byte (eg: 0x1XX for Microsoft SQL Server)</remarks>
	public enum SqlServerSubType : short
	{
		/// <summary>Not set or unexepected value</summary>
		Invalid = 0x000,
		// Microsoft
		/// <summary>Any version of Microsoft SQL Server (all family)</summary>
		MSSQL = 0x100,
		/// <summary>Microsoft SQL Server 2000</summary>
		MSSQL2000 = 0x101,
		/// <summary>Microsoft SQL Server 2005</summary>
		MSSQL2005 = 0x102,
		/// <summary>Microsoft SQL Server 2008</summary>
		MSSQL2008 = 0x103,
		/// <summary>Microsoft SQL Server 2012</summary>
		MSSQL2012 = 0x104,
		/// <summary>Microsoft SQL Server 2014</summary>
		MSSQL2014 = 0x105,
		/// <summary>Microsoft SQL Server 2016</summary>
		MSSQL2016 = 0x106,
		// SQLite
		/// <summary>Any version of SQLite Server (all family)</summary>
		SQLite = 0x400,
		// Oracle
		Oracle = 0x500,
		// PostgreSQL
		PostgreSQL = 0x600,
		/// <summary>
		/// The high byte matches SqlServerFamily: 0x603 &gt;&gt; 8 = 6, which is
		/// SqlServerFamily.PostgreSQL. The low byte numbers the version, and 0 means any version of
		/// the family.
		/// </summary>
		PostgreSQL81 = 0x601,
		PostgreSQL82 = 0x602,
		PostgreSQL83 = 0x603,
		PostgreSQL84 = 0x604,
		PostgreSQL90 = 0x604,
		PostgreSQL91 = 0x605,
		PostgreSQL92 = 0x606,
		// Firebird SQL
		/// <summary>Any version of Firebird SQL (all family)</summary>
		Firebird = 0x700
	};
}
