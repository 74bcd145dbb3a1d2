/*
 * Describes a PUK-code directory that wraps another directory named by AliasedDirectory.
 * AppendXmlCore writes the aliased id, then a pukauth element with seed, algorithm and
 * variability, then a sqlgen element holding the database section. When Breaker is not null, the
 * breaker section follows. Seed, Algo and Variability stay null until set and reach
 * WriteFieldMaybe as null in that case.
 */
using Renvolia.Serialization.Xml;
using System;


namespace Renvolia.Watchdoc.Configuration
{
	public sealed class SqlPukDirectoryBuilder : DirectoryBuilder<SqlPukDirectoryBuilder>
	{
		public override string Authority => "SQLPUKAUTH";

		/// <summary>Id of the real user directory that is being wrapped by this directory</summary>
		public string AliasedDirectory { get; set; }

		/// <summary>SGBDD connection details</summary>
		public DatabaseConnectionSectionBuilder Database { get; set; } = new DatabaseConnectionSectionBuilder();

		/// <summary>
		/// Nullable so an unset seed can be told apart from a seed of 0.
		/// </summary>
		public uint? Seed { get; set; }
		public string Algo { get; set; }
		public string Variability { get; set; }

		public DirectoryBreakerSectionBuilder Breaker { get; set; } = new DirectoryBreakerSectionBuilder();

		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.WriteField("aliased-directory", this.AliasedDirectory);

			builder.BeginElement("pukauth");
			builder.WriteFieldMaybe("puk-seed", this.Seed);
			builder.WriteFieldMaybe("sql-pukcode-algo", this.Algo);
			builder.WriteFieldMaybe("puk-seed-variability", this.Variability);
			builder.EndElement("pukauth");

			//Sql generic Database connexion
			builder.BeginElement("sqlgen");
			Database.AppendXml(builder, "sql");
			builder.EndElement("sqlgen");

			//Breaker settings
			if (Breaker != null)
			{
				Breaker.AppendXml(builder);
			}
		}

		public SqlPukDirectoryBuilder WithAliasedDirectory(string id)
		{
			this.AliasedDirectory = id;
			return this;
		}

		public SqlPukDirectoryBuilder WithDatabase(DatabaseConnectionSectionBuilder database)
		{
			this.Database = database;
			return this;
		}

		public SqlPukDirectoryBuilder WithAlgo(string algo)
		{
			this.Algo = algo;
			return this;
		}
		public SqlPukDirectoryBuilder WithVariability(string variability)
		{
			// Only the empty string, DAY, WEEK or MONTH are stored. Any other value, e.g. "YEAR"
			// or lower-case "day", is ignored and the previous Variability kept.
			if (variability == "" || variability == "DAY" || variability == "WEEK" || variability == "MONTH")
			{
				this.Variability = variability;
			}
			return this;
		}

		public SqlPukDirectoryBuilder ConfigureDatabase(Action<DatabaseConnectionSectionBuilder> configure)
		{
			// A null Database is replaced before the callback runs, so configure never receives
			// null.
			var db = this.Database ?? new DatabaseConnectionSectionBuilder();
			configure(db);
			this.Database = db;
			return this;
		}
		

		public SqlPukDirectoryBuilder ConfigureBreaker(Action<DirectoryBreakerSectionBuilder> configure)
		{
			var breaker = this.Breaker ?? new DirectoryBreakerSectionBuilder();
			configure(breaker);
			this.Breaker = breaker;
			return this;
		}

		public SqlPukDirectoryBuilder WithSeed(Random rnd)
		{
			// Next returns a signed value from Int32.MinValue up to, but not including,
			// Int32.MaxValue. With the default unchecked cast, negatives land in the upper half of
			// the uint range, e.g. -1 becomes 4294967295.
			this.Seed = (uint)rnd.Next(Int32.MinValue, Int32.MaxValue);
			return this;
		}

		public SqlPukDirectoryBuilder WithSeed(long seed)
		{
			// With the default unchecked cast, only the low 32 bits of the long are kept, e.g.
			// 4294967296 gives 0 and -1 gives 4294967295.
			this.Seed = (uint)seed;
			return this;
		}

		public SqlPukDirectoryBuilder WithBreaker(int maxErrors, int maxDuration, int maxRequests, int retryDelay)
		{
			// Edits the current Breaker and turns it on, so Breaker must not have been set to null
			// beforehand.
			this.Breaker.Enabled = true;
			this.Breaker.MaxErrors = maxErrors;
			this.Breaker.MaxDuration = maxDuration;
			this.Breaker.MaxRequests = maxRequests;
			this.Breaker.RetryDelay = retryDelay;

			return this;
		}

		public SqlPukDirectoryBuilder WithBreaker(DirectoryBreakerSectionBuilder breaker)
		{
			this.Breaker = breaker;
			return this;
		}

	}
}
