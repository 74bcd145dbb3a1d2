/*
 * Recognizes Oracle provider objects by their runtime type name and builds connections, commands
 * and adapters on Oracle.DataAccess. It also reports the server version and the driver version.
 * Oracle exceptions become a DataException whose message carries the first native error number,
 * while other exceptions pass through untouched.
 */
using System;
using System.Data;
using System.Data.Common;
using Renvolia.Tools;

namespace Renvolia.Data.Oracle
{
	/// <summary>Support functions for Oracle database</summary>
	public static class OracleUtility
	{

		/// <summary>
		/// These names are compared against the runtime type's simple name only, so a type of that
		/// name from any namespace matches.
		/// </summary>
		static readonly string s_connectionType = "OracleConnection";
		static readonly string s_exceptionType = "OracleException";
		static readonly string s_dataReaderType = "OracleDataReader";

		public static bool IsOracleConnection(DbConnection? cnx)
		{
			return cnx != null && cnx.GetType().Name == s_connectionType;
		}

		public static bool IsOracleException(Exception? e)
		{
			return e != null && e.GetType().Name == s_exceptionType;
		}

		public static bool IsOracleDataReader(DbDataReader? reader)
		{
			return reader != null && reader.GetType().Name == s_dataReaderType;
		}

		public static DbConnection CreateConnection(string connectionString)
		{
			return new global::Oracle.DataAccess.Client.OracleConnection(connectionString);
		}

		/// <summary>
		/// A null or non-Oracle connection yields a command with no connection, and a timeout of
		/// zero or less keeps the provider default.
		/// </summary>
		public static DbCommand CreateCommand(DbConnection? cnx, string sql, int timeout)
		{
			var cmd = new global::Oracle.DataAccess.Client.OracleCommand(sql, cnx as global::Oracle.DataAccess.Client.OracleConnection);
			if (timeout > 0) cmd.CommandTimeout = timeout;
			return cmd;
		}

		public static DbDataAdapter CreateDataAdapter(DbConnection cnx, string sql, int timeout)
		{
			var adapter = new global::Oracle.DataAccess.Client.OracleDataAdapter();
			var cmd = new global::Oracle.DataAccess.Client.OracleCommand(sql, cnx as global::Oracle.DataAccess.Client.OracleConnection);
			if (timeout > 0) cmd.CommandTimeout = timeout;
			adapter.SelectCommand = cmd;
			return adapter;
		}

		public static Version? GetServerVersion(DbConnection cnx)
		{
			// Throws if cnx is not an Oracle connection, and also if the version text cannot be
			// parsed by Version.
			var version = (cnx as global::Oracle.DataAccess.Client.OracleConnection)!.ServerVersion;
			return version == null ? null : new Version(version);
		}

		public static string GetDriver(DbConnection cnx)
		{
			return "Oracle.DataAccess " + KTL.GetAssemblyVersion(typeof(global::Oracle.DataAccess.Client.OracleConnection));
		}

		public static string FormatExceptionMessage(Exception e)
		{
			// The caller must pass an OracleException. With no Errors entries the plain message is
			// kept; otherwise only the first error's number is appended.
			var x = (e as global::Oracle.DataAccess.Client.OracleException)!;
			if (x.Errors.Count == 0) return e.Message;

			var err = x.Errors[0];
			return x.Message + " (Code " + err.Number.ToString() + ")";
		}

		public static Exception TranslateNativeException(Exception e)
		{
			if (IsOracleException(e))
			{
				return new DataException("OracleException: " + FormatExceptionMessage(e));
			}
			return e;
		}

	}

}
