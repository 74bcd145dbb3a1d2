/*
 * Describes a card directory that wraps another directory, named by AliasedDirectory, and uses a
 * SQL database connection. AppendXmlCore writes the aliased id, then the two optional flags, then
 * a sqlgen element holding the database section, then the breaker section. Configure methods edit
 * the current sub-builder in place, while the With methods replace it.
 */
using Renvolia.Serialization.Xml;
using System;


namespace Renvolia.Watchdoc.Configuration
{
	public sealed class SqlCardDirectoryBuilder : DirectoryBuilder<SqlCardDirectoryBuilder>
	{
		public override string Authority => "SQLCARDAUTH";

		/// <summary>Id of the real user directory that is being wrapped by this directory</summary>
		public string AliasedDirectory { get; set; }
		/// <summary>
		/// Null until set, and in that case WriteFieldMaybe receives null.
		/// </summary>
		public bool? BypassNotFoundAlias { get; set; }
		public bool? AllowMultipleCard { get; set; }

		/// <summary>SGBDD connection details</summary>
		public DatabaseConnectionSectionBuilder Database { get; set; } = new DatabaseConnectionSectionBuilder();

		public DirectoryBreakerSectionBuilder Breaker { get; set; } = new DirectoryBreakerSectionBuilder();

		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.WriteField("aliased-directory", this.AliasedDirectory);

			builder.WriteFieldMaybe("bypass-notfound-alias", this.BypassNotFoundAlias);
			builder.WriteFieldMaybe("allow-multiple-card", this.AllowMultipleCard);

			//Sql generic Database connexion
			builder.BeginElement("sqlgen");
			// Database must not be null at this point, because it is used here without the check
			// that Breaker gets below.
			Database.AppendXml(builder, "sql");
			builder.EndElement("sqlgen");

			//Breaker settings
			if (Breaker != null)
			{
				Breaker.AppendXml(builder);
			}
		}

		public SqlCardDirectoryBuilder WithAliasedDirectory(string id)
		{
			this.AliasedDirectory = id;
			return this;
		}

		public SqlCardDirectoryBuilder WithDatabase(DatabaseConnectionSectionBuilder database)
		{
			this.Database = database;
			return this;
		}

		public SqlCardDirectoryBuilder ConfigureDatabase(Action<DatabaseConnectionSectionBuilder> configure)
		{
			// A Database set to null is replaced by a new section before the callback runs, so
			// configure never receives null.
			var db = this.Database ?? new DatabaseConnectionSectionBuilder();
			configure(db);
			this.Database = db;
			return this;
		}

		public SqlCardDirectoryBuilder ConfigureBreaker(Action<DirectoryBreakerSectionBuilder> configure)
		{
			var breaker = this.Breaker ?? new DirectoryBreakerSectionBuilder();
			configure(breaker);
			this.Breaker = breaker;
			return this;
		}

		public SqlCardDirectoryBuilder WithBreaker(int maxErrors, int maxDuration, int maxRequests, int retryDelay)
		{
			// Edits the current Breaker and turns it on. This needs Breaker to be non-null, so it
			// must not follow WithBreaker(null).
			this.Breaker.Enabled = true;
			this.Breaker.MaxErrors = maxErrors;
			this.Breaker.MaxDuration = maxDuration;
			this.Breaker.MaxRequests = maxRequests;
			this.Breaker.RetryDelay = retryDelay;

			return this;
		}

		public SqlCardDirectoryBuilder WithBreaker(DirectoryBreakerSectionBuilder breaker)
		{
			this.Breaker = breaker;
			return this;
		}

		/// <summary>
		/// Only arguments that have a value overwrite a setting. For example, WithFeatures(true)
		/// sets AllowMultipleCard and keeps the current BypassNotFoundAlias.
		/// </summary>
		public SqlCardDirectoryBuilder WithFeatures(bool? allowMultipleCards = null, bool? bypassNotFoundAlias = null)
		{
			if (allowMultipleCards.HasValue)
			{
				this.AllowMultipleCard = allowMultipleCards;
			}
			if (bypassNotFoundAlias.HasValue)
			{
				this.BypassNotFoundAlias = bypassNotFoundAlias;
			}
			return this;
		}

	}
}
