/*
 * Holds the settings for a JSON database kept in a SQL table and turns them into a store:
 * CreateStore hands the database name, this configuration and its Clock to JsonDbSqlStore.
 * UsingProvider maps a short provider name onto one of three provider-specific factories, and each
 * factory fills the same set of properties with a fixed ADO.NET invariant name. Before returning,
 * the PostgreSQL and SQLite factories add a row to the DbProviderFactories table of the loaded
 * system.data configuration section, so their invariant names are listed there.
 */
using System;
using System.Data;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using NodaTime;

namespace Renvolia.Data.JsonDb
{
	public class JsonDbSqlConfiguration : JsonDbConfiguration
	{
		/// <summary>
		/// Name of the table holding the JSON documents; no factory method sets it, so it stays
		/// "jsondb" unless assigned afterwards.
		/// </summary>
		public string TableName { get; set; } = "jsondb";

		/// <summary>
		/// Clock is read at the moment of this call, so it must be set before the store is created.
		/// </summary>
		public override IJsonDataStorage CreateStore(JsonDatabase db)
		{
			return new JsonDbSqlStore(db.Name, this, this.Clock);
		}

		/// <summary>
		/// The three callbacks stay null unless supplied; every factory passes its optional
		/// arguments straight through, and those default to null.
		/// </summary>
		public Action<string, Exception, Duration?> SendGoToCacheEvent { get; set; }

		public Action<string, Exception> SendErrorEvent { get; set; }

		public Action SendBackOnlineEvent { get; set; }

		public string ProviderInvariantName { get; set; }

		public string ConnectionString { get; set; }

		public bool CacheEnabled { get; set; }

		public IClock Clock { get; set; }

		/// <summary>
		/// Filled from the parameter named fuseDuration in UsingProvider and timeBeforeError in the
		/// provider-specific factories.
		/// </summary>
		public Duration FuseDuration { get; set; }

		public Duration CacheNotificationInterval { get; set; }

		public Duration ErrorNotificationInterval { get; set; }

		public Duration DelayBeforeBackOnline { get; set; }

		public int NbSuccessBeforeSwitch { get; set; }

		public static JsonDbSqlConfiguration UsingProvider(string providerInvariantName, string connectionString, bool cacheEnabled, Duration fuseDuration, Duration cacheNotificationInerval, Duration errorNotificationInterval, Duration delayBeforeBackOnline, int nbSuccessBeforeSwitch, IClock clock, Action<string, Exception, Duration?> goesToCacheEvt = null, Action<string, Exception> errorEvt = null, Action backOnlineEvt = null)
		{
			// Matching is case-insensitive, so "sqlite" and "SQLite" both become "SQLITE" and
			// reach UsingSqlite; a null name throws here before any branch runs.
			switch (providerInvariantName.ToUpperInvariant())
			{
				case "MSSQL":
					return UsingMsSqlServer(connectionString, cacheEnabled, fuseDuration, cacheNotificationInerval, errorNotificationInterval, delayBeforeBackOnline, nbSuccessBeforeSwitch, clock, goesToCacheEvt, errorEvt, backOnlineEvt);
				case "POSTGRESQL":
					return UsingPostgreSql(connectionString, cacheEnabled, fuseDuration, cacheNotificationInerval, errorNotificationInterval, delayBeforeBackOnline, nbSuccessBeforeSwitch, clock, goesToCacheEvt, errorEvt, backOnlineEvt);
				case "SQLITE":
					return UsingSqlite(connectionString, cacheEnabled, fuseDuration, cacheNotificationInerval, errorNotificationInterval, delayBeforeBackOnline, nbSuccessBeforeSwitch, clock, goesToCacheEvt, errorEvt, backOnlineEvt);
				// Any other name is kept exactly as given and no provider registration happens;
				// for example, "System.Data.SqlClient" is not "MSSQL", so it lands here and is
				// stored unchanged.
				default:
					return new JsonDbSqlConfiguration
					{
						ProviderInvariantName = providerInvariantName,
						ConnectionString = connectionString,
						CacheEnabled = cacheEnabled,
						FuseDuration = fuseDuration,
						Clock = clock,
						DelayBeforeBackOnline = delayBeforeBackOnline,
						NbSuccessBeforeSwitch = nbSuccessBeforeSwitch,
						CacheNotificationInterval = cacheNotificationInerval,
						ErrorNotificationInterval = errorNotificationInterval,
						SendBackOnlineEvent = backOnlineEvt,
						SendErrorEvent = errorEvt,
						SendGoToCacheEvent = goesToCacheEvt,
					};
			}
		}

		/// <summary>
		/// Only sets the SqlClient invariant name; unlike the other two factories it adds nothing
		/// to the provider table.
		/// </summary>
		public static JsonDbSqlConfiguration UsingMsSqlServer(string connectionString, bool cacheEnabled, Duration timeBeforeError, Duration cacheNotificationInerval, Duration errorNotificationInterval, Duration delayBeforeBackOnline, int nbSuccessBeforeSwitch, IClock clock, Action<string, Exception, Duration?> goesToCacheEvt = null, Action<string, Exception> errorEvt = null, Action backOnlineEvt = null)
		{
			return new JsonDbSqlConfiguration
			{
				ProviderInvariantName = "System.Data.SqlClient",
				ConnectionString = connectionString,
				CacheEnabled = cacheEnabled,
				FuseDuration = timeBeforeError,
				Clock = clock,
				DelayBeforeBackOnline = delayBeforeBackOnline,
				NbSuccessBeforeSwitch = nbSuccessBeforeSwitch,
				CacheNotificationInterval = cacheNotificationInerval,
				ErrorNotificationInterval = errorNotificationInterval,
				SendBackOnlineEvent = backOnlineEvt,
				SendErrorEvent = errorEvt,
				SendGoToCacheEvent = goesToCacheEvt,
			};
		}

		/// <summary>
		/// Silences the spell checker on provider literals such as "Npgsql".
		/// </summary>
		[SuppressMessage("ReSharper", "StringLiteralTypo")]
		public static JsonDbSqlConfiguration UsingPostgreSql(string connectionString, bool cacheEnabled, Duration timeBeforeError, Duration cacheNotificationInerval, Duration errorNotificationInterval, Duration delayBeforeBackOnline, int nbSuccessBeforeSwitch, IClock clock, Action<string, Exception, Duration?> goesToCacheEvt = null, Action<string, Exception> errorEvt = null, Action backOnlineEvt = null)
		{
			// Registration runs on every call, but EnsureProviderIsRegistered adds no row when the
			// invariant name is already present.
			EnsureProviderIsRegistered("Npgsql Data Provider", "Npgsql", ".Net Data Provider for PostgreSQL", "Npgsql.NpgsqlFactory, Npgsql, Culture=neutral, PublicKeyToken=5d8b90d52f46fda7");
			return new JsonDbSqlConfiguration
			{
				ProviderInvariantName = "Npgsql",
				ConnectionString = connectionString,
				CacheEnabled = cacheEnabled,
				FuseDuration = timeBeforeError,
				Clock = clock,
				DelayBeforeBackOnline = delayBeforeBackOnline,
				NbSuccessBeforeSwitch = nbSuccessBeforeSwitch,
				CacheNotificationInterval = cacheNotificationInerval,
				ErrorNotificationInterval = errorNotificationInterval,
				SendBackOnlineEvent = backOnlineEvt,
				SendErrorEvent = errorEvt,
				SendGoToCacheEvent = goesToCacheEvt,
			};
		}

		public static JsonDbSqlConfiguration UsingSqlite(string connectionString, bool cacheEnabled, Duration timeBeforeError, Duration cacheNotificationInerval, Duration errorNotificationInterval, Duration delayBeforeBackOnline, int nbSuccessBeforeSwitch, IClock clock, Action<string, Exception, Duration?> goesToCacheEvt = null, Action<string, Exception> errorEvt = null, Action backOnlineEvt = null)
		{
			// The invariant name registered here and the one stored below are the same string,
			// "System.Data.Sqlite", with the same casing.
			EnsureProviderIsRegistered("SQLite Data Provider", "System.Data.Sqlite", ".NET Framework Data Provider for SQLite", "System.Data.SQLite.SQLiteFactory, System.Data.SQLite");
			return new JsonDbSqlConfiguration
			{
				ProviderInvariantName = "System.Data.Sqlite",
				ConnectionString = connectionString,
				CacheEnabled = cacheEnabled,
				FuseDuration = timeBeforeError,
				Clock = clock,
				DelayBeforeBackOnline = delayBeforeBackOnline,
				NbSuccessBeforeSwitch = nbSuccessBeforeSwitch,
				CacheNotificationInterval = cacheNotificationInerval,
				ErrorNotificationInterval = errorNotificationInterval,
				SendBackOnlineEvent = backOnlineEvt,
				SendErrorEvent = errorEvt,
				SendGoToCacheEvent = goesToCacheEvt,
			};
		}

		/// <summary>
		/// Edits the DataSet that ConfigurationManager returns for the system.data section; nothing
		/// is saved back to a configuration file.
		/// </summary>
		private static void EnsureProviderIsRegistered(string providerName, string invariant, string description, string type)
		{
			var microsoft = (DataSet)ConfigurationManager.GetSection("system.data");
			// If the section has no DbProviderFactories table, an empty one is created inside the
			// DataSet.
			var dbProviderFactories = microsoft.Tables.Contains("DbProviderFactories")
				? microsoft.Tables["DbProviderFactories"]
				: microsoft.Tables.Add("DbProviderFactories");
			// Find searches the table's primary key using the invariant name. This makes repeated
			// calls harmless: a second call with "Npgsql" finds the existing row and adds nothing.
			if (dbProviderFactories.Rows.Find(invariant) == null)
			{
				// Values go in column order: provider name, description, invariant name, then the
				// factory's assembly-qualified type name.
				dbProviderFactories.Rows.Add(new object[] { providerName, description, invariant, type });
			}
		}

	}

}
