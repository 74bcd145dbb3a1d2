// Stand-in for Oracle.DataAccess.Client (Oracle's ADO.NET provider), which no registry serves and whose
// server this machine lacks: the connection, command, adapter and exception that OracleUtility names.
// A connection can be built and described, but opening it fails as an unreachable server does.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Oracle.DataAccess.Client
{
	public sealed class OracleConnection : DbConnection
	{
		private ConnectionState m_state = ConnectionState.Closed;

		public OracleConnection(string connectionString)
		{
			this.ConnectionString = connectionString;
		}

		public override string ConnectionString { get; set; }
		public override string Database => string.Empty;
		public override string DataSource => new DbConnectionStringBuilder { ConnectionString = this.ConnectionString }.TryGetValue("Data Source", out var ds) ? ds as string : null;
		public override string ServerVersion => throw new InvalidOperationException("Connection must be open");
		public override ConnectionState State => m_state;

		/// <summary>
		/// Always throws an OracleException carrying error 12541 in Errors, so State stays Closed.
		/// Oracle's provider instead connects to the listener that Data Source names, and gives
		/// this error only when none answers.
		/// </summary>
		public override void Open()
		{
			throw new OracleException(12541, "ORA-12541: TNS:no listener (" + this.DataSource + ")");
		}

		public override void Close() => m_state = ConnectionState.Closed;
		public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();
		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => throw new InvalidOperationException("Connection must be open");
		protected override DbCommand CreateDbCommand() => new OracleCommand(null, this);
	}

	public sealed class OracleCommand : DbCommand
	{
		public OracleCommand(string sql, OracleConnection cnx)
		{
			this.CommandText = sql;
			this.DbConnection = cnx;
		}

		public override string CommandText { get; set; }
		public override int CommandTimeout { get; set; } = 30;
		public override CommandType CommandType { get; set; } = CommandType.Text;
		public override bool DesignTimeVisible { get; set; }
		public override UpdateRowSource UpdatedRowSource { get; set; }
		protected override DbConnection DbConnection { get; set; }
		/// <summary>
		/// Parameters throw NotSupportedException here, unlike Oracle's command, which keeps a
		/// parameter collection.
		/// </summary>
		protected override DbParameterCollection DbParameterCollection => throw new NotSupportedException();
		protected override DbTransaction DbTransaction { get; set; }
		public override void Cancel() { }
		public override void Prepare() => Run();
		protected override DbParameter CreateDbParameter() => throw new NotSupportedException();
		protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) { Run(); return null; }
		public override int ExecuteNonQuery() { Run(); return 0; }
		public override object ExecuteScalar() { Run(); return null; }

		private void Run()
		{
			if (this.DbConnection == null || this.DbConnection.State != ConnectionState.Open) throw new InvalidOperationException("Connection must be open");
		}
	}

	public sealed class OracleDataAdapter : DbDataAdapter
	{
	}

	public sealed class OracleError
	{
		internal OracleError(int number) { this.Number = number; }

		public int Number { get; }
	}

	public sealed class OracleErrorCollection : List<OracleError>
	{
	}

	public sealed class OracleException : DbException
	{
		internal OracleException(int number, string message) : base(message)
		{
			this.Errors = new OracleErrorCollection { new OracleError(number) };
		}

		public OracleErrorCollection Errors { get; }
	}
}
