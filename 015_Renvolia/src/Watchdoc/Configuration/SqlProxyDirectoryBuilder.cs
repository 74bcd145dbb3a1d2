/*
 * Describes a proxy directory that maps users onto another directory, named by AliasedDirectory,
 * through a SQL mapping query. AppendXmlCore writes the aliased id, then a sqlgen element holding
 * the database section and the mapping query, then the request-cache flag. The alias and query
 * setters pass their argument through Contract.NotNullOrEmpty before storing it. Every With method
 * returns the same instance for chaining.
 */
using System;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;


namespace Renvolia.Watchdoc.Configuration
{
	public sealed class SqlProxyDirectoryBuilder : DirectoryBuilder<SqlProxyDirectoryBuilder>
	{
		public override string Authority => "SQLPROXYAUTH";
		/// <summary>Id of the real user directory that is being wrapped by this directory</summary>
		public string AliasedDirectory { get; set; }

		/// <summary>SGBDD connection details</summary>
		public DatabaseConnectionSectionBuilder Database { get; set; } = new DatabaseConnectionSectionBuilder();

		public string UserMappingQuery { get; set; }
		public bool RequestCache { get; set; }

		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.WriteField("aliased-directory", this.AliasedDirectory);

			builder.BeginElement("sqlgen");
			// Database must not be null here, because it is used without a check.
			Database.AppendXml(builder, "sql");
			builder.WriteField("query-user-mapping", this.UserMappingQuery, null);
			builder.EndElement("sqlgen");

			builder.WriteField("request-cache", this.RequestCache);
		}

		public SqlProxyDirectoryBuilder WithDatabase(DatabaseConnectionSectionBuilder database)
		{
			this.Database = database;
			return this;
		}

		public SqlProxyDirectoryBuilder WithDatabase(Action<DatabaseConnectionSectionBuilder> configure)
		{
			// A Database set to null is replaced by a new section before configure runs, so the
			// callback always receives an instance.
			var db = this.Database ?? new DatabaseConnectionSectionBuilder();
			configure(db);
			this.Database = db;
			return this;
		}

		public SqlProxyDirectoryBuilder WithAliasDirectory(string aliasedDirectory)
		{
			// The check runs before the assignment, so the property changes only after the
			// argument passes it.
			Contract.NotNullOrEmpty(aliasedDirectory, nameof(aliasedDirectory));
			this.AliasedDirectory = aliasedDirectory;
			return this;
		}

		public SqlProxyDirectoryBuilder WithUserMappingQuery(string userMappingQuery)
		{
			Contract.NotNullOrEmpty(userMappingQuery, nameof(userMappingQuery));
			this.UserMappingQuery = userMappingQuery;
			return this;
		}

		public SqlProxyDirectoryBuilder WithRequestCache(bool requestCache = true)
		{
			this.RequestCache = requestCache;
			return this;
		}

	}
}
