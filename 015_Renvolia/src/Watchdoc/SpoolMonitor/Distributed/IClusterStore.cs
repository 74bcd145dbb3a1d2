/*
 * Defines the contract the cluster uses to check its backing store, with a SQL implementation and
 * an in-memory one. The SQL store holds a SqlProxy and checks that the device_settings, jsondb and
 * userjobs tables exist with the columns listed in ClusterManager.RequiredFields.
 * IsDatabaseAvailable turns any failure into false plus a warning, while TestDatabase lets
 * failures reach the caller as exceptions. The memory store never checks anything and always
 * reports itself available.
 */
using System;
using System.Data.Common;
using Renvolia.Configuration;
using Renvolia.Data;
using Renvolia.Diagnostics;
using Renvolia.Logging;
using Renvolia.Security;
using Renvolia.Security.Cryptography;
using Renvolia.Threading.Tasks;
using Renvolia.Watchdoc.Servers;
using Renvolia.Watchdoc.Statistics;

namespace Renvolia.Watchdoc.SpoolMonitor.Distributed
{

	/// <summary>Store pour le cluster</summary>
	public interface IClusterStore
	{
		/// <summary>Permets de tester que la base de donnée est disponnible</summary>
		void TestDatabase();

		/// <summary>Indique si la base de données est disponnible</summary>
		bool IsDatabaseAvailable();
	}

	/// <summary>Représente un store SQL</summary>
	public class SqlClusterStore : IClusterStore
	{
		private static readonly SiouxSink Sioux = new SiouxSink("CLUSTER", nameof(SqlClusterStore));

		public SqlProxy SqlProxy { get; }

		public SqlClusterStore(ConfigNode config, IXmlSecureConfigReader security)
		{
			this.SqlProxy = new SqlProxy(config, security);
		}

		public SqlClusterStore(SqlServerType type, string server, int port, string path, string database, string login, string password, string options, bool useSspi, int cnxTimeout, int cmdTimeout)
		{
			this.SqlProxy = new SqlProxy(type, server, port, path, database, login, password, options, useSspi, cnxTimeout, cmdTimeout);
		}

		/// <summary>Indique si la base est disponnible</summary>
		public bool IsDatabaseAvailable()
		{
			// CheckTable can fill this list through ref; a null or empty list afterwards counts as
			// success.
			System.Collections.Generic.IList<Exception> innerStackTraces = null;
			try
			{
				// The status output is discarded; only exceptions and collected errors decide the
				// result.
				StatCollector.StatsCheckDbStatus.CheckTableStatus dummyStatus;
				StatCollector.CheckTable(out dummyStatus, this.SqlProxy, null, null, ClusterManager.TABLE_DEVICESETTINGS, ClusterManager.RequiredFields.DeviceSettings, false, ref innerStackTraces);
				StatCollector.CheckTable(out dummyStatus, this.SqlProxy, null, null, ClusterManager.TABLE_JSONDB, ClusterManager.RequiredFields.JsonDb, false, ref innerStackTraces);
				StatCollector.CheckTable(out dummyStatus, this.SqlProxy, null, null, ClusterManager.TABLE_USERJOBS, ClusterManager.RequiredFields.UserJobs, false, ref innerStackTraces);
			}
			catch (Exception e)
			{
				//La BDD est down
				if (Sioux.IsWarning) Sioux.Warning($"Cluster database is not available, got {e.Message} while checking...");
				// An exception, such as a failed connection, skips the remaining table checks and
				// is reported as unavailable instead of being rethrown.
				return false;
			}
			// Errors collected without throwing also make the store unavailable; for example, two
			// collected errors log "got 2 errors".
			if (innerStackTraces != null && innerStackTraces.Count > 0)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Cluster database is not available, got {innerStackTraces.Count} errors while checking...");
				return false;
			}
			else return true;
		}

		public void TestDatabase()
		{
			// Runs the same three checks as IsDatabaseAvailable, but exceptions thrown by
			// CheckTable reach the caller.
			System.Collections.Generic.IList<Exception> innerStackTraces = null;
			StatCollector.StatsCheckDbStatus.CheckTableStatus dummyStatus;
			StatCollector.CheckTable(out dummyStatus, this.SqlProxy, null, null, ClusterManager.TABLE_DEVICESETTINGS, ClusterManager.RequiredFields.DeviceSettings, false, ref innerStackTraces);
			StatCollector.CheckTable(out dummyStatus, this.SqlProxy, null, null, ClusterManager.TABLE_JSONDB, ClusterManager.RequiredFields.JsonDb, false, ref innerStackTraces);
            StatCollector.CheckTable(out dummyStatus, this.SqlProxy, null, null, ClusterManager.TABLE_USERJOBS, ClusterManager.RequiredFields.UserJobs, false, ref innerStackTraces);

            if (innerStackTraces != null && innerStackTraces.Count > 0)
			{
				// Each collected message is followed by a newline, so errors "A" and "B" give
				// "A\nB\n".
				string msg = string.Empty;
				foreach (var einner in innerStackTraces)
				{
					msg += einner.Message + Environment.NewLine;
				}
				throw new Exception(msg);
			}
		}
	}

	/// <summary>Store mémoire</summary>
	public class InMemoryClusterStore : IClusterStore
	{

		public void TestDatabase()
		{
		}

		/// <summary>
		/// A memory store has no database to reach, so it is always available.
		/// </summary>
		public bool IsDatabaseAvailable() => true;
	}

}
