namespace Renvolia.Data
{
	using System;
	using System.Diagnostics;
	using Renvolia.Data.MsSql;
	using Renvolia.Data.PostgreSql;

	/// <summary>
	/// Holds the engine-neutral details of one database, with engine-specific extras in MsSql and
	/// PgSql. The debugger shows Name, Type and Version instead of the type name, so renaming those
	/// properties means updating this attribute.
	/// </summary>
	[DebuggerDisplay("Name={Name}, Type={Type}, Version={Version}")]
	public sealed class SqlDatabaseInfo
	{

		/// <summary>Type du moteur de base de données</summary>
		public SqlServerSubType Type { get; set; }

		/// <summary>Version du produit</summary>
		public Version Version { get; set; }

		/// <summary>Detailles de l'edition du produit, ou categorie principale</summary>
		public string Edition { get; set; }

		/// <summary>If true, the database is valid (for Sql Enterprise, is it the database exists on all nodes)</summary>
		public bool IsValid { get; set; }

		/// <summary>Nom de la base</summary>
		public string Name { get; set; }

		/// <summary>If "true", this is a system database</summary>
		public bool IsSystem { get; set; }

		/// <summary>Extra infos pour Microsoft SQL Server</summary>
		public MsSqlUtility.DatabaseInfo MsSql { get; set; }

		/// <summary>Extra infos pour PosgreSql</summary>
		public PgSqlUtility.DatabaseInfo PgSql { get; set; }

	}

}
