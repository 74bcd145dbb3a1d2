namespace Renvolia.Data
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;
	using System.Text;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Text;

	/// <summary>Query that will combine one or more selects using the UNION clause</summary>
	[DebuggerDisplay("{Type}: {ToString()}")]
	public sealed class SqlUnionQuery : ISqlQuery
	{
		private SqlProxy m_proxy;

		private SqlServerType m_type;

		private readonly List<SqlSelectQuery> m_queries = new List<SqlSelectQuery>();

		/// <summary>Creates a new empty UNION query for the specified RDBMS</summary>
		/// <param name="type"></param>
		public SqlUnionQuery(SqlServerType type)
			: this(type, null)
		{ }

		/// <summary>Creates a new empty UNION query for the specified RDBMS and with a proxy already attached</summary>
		/// <param name="type"></param>
		/// <param name="proxy"></param>
		public SqlUnionQuery(SqlServerType type, SqlProxy proxy)
		{
			m_type = type;
			m_proxy = proxy;
		}

		/// <summary>Creates a UNION query for the specified RDBMS, with a proxy and a first sub query</summary>
		/// <param name="type"></param>
		/// <param name="proxy"></param>
		/// <param name="firstQuery"></param>
		public SqlUnionQuery(SqlServerType type, SqlProxy proxy, ISqlQuery firstQuery)
			: this(type, proxy)
		{
			this.Add(firstQuery);
		}

		/// <summary>Number of sub queries in the UNION</summary>
		public int Count { get { return m_queries.Count; } }

		/// <summary>Returns the n-th query of the UNION</summary>
		/// <param name="index"></param>
		/// <returns></returns>
		public SqlSelectQuery this[int index] { get { return m_queries[index]; } }

		/// <summary>Add a query to the union</summary>
		/// <param name="query"></param>
		/// <returns></returns>
		public SqlUnionQuery Add(ISqlQuery query)
		{
			Contract.NotNull(query, nameof(query));

			var q = query as SqlSelectQuery;
			if (q == null) throw new ArgumentException("Unsupported query of type " + query.QueryType, nameof(query));
			// Every part must share the union's server type, because one dialect rule decides the
			// final terminator.
			if (q.Type != m_type) throw new ArgumentException("Sub queries must have the same SQL server type", nameof(query));

			m_queries.Add(q);
			return this;
		}

		/// <summary>Converts the union to a sub query that can used inside a From clause</summary>
		/// <param name="tableName">Optional qualifier for the sub table</param>
		/// <returns></returns>
		public string ToSubQuery(string tableName)
		{
			string sql = this.ToString();
			// A sub-query sits inside parentheses, so a trailing semicolon would break the
			// enclosing statement.
			if (sql.EndsWith(";", StringComparison.Ordinal)) sql = sql.Substring(0, sql.Length - 1);
			return string.IsNullOrEmpty(tableName) ? "( " + sql + " )" : "( " + sql + " ) AS " + tableName;
		}

		/// <summary>Gets the native SQL for this (aggregated) query</summary>
		/// <returns></returns>
		public override string ToString()
		{
			var queries = m_queries;
			if (queries == null || queries.Count == 0) return string.Empty;
			// A single query is returned unchanged and keeps its own terminator.
			if (queries.Count == 1) return queries[0].ToString();

			StringBuilder sb = StringBuilderCache.Acquire(512);

			foreach (var q in queries)
			{
				string sql = q.ToString().Trim();
				// The separator goes only between parts, because the builder is still empty while
				// the first part is appended.
				if (sb.Length > 0) sb.Append("\r\nUNION ");
				// Each part's own terminator is stripped so that only one semicolon, added after
				// the last part, ends the whole union.
				if (sql.EndsWith(";", StringComparison.Ordinal)) sql = sql.Substring(0, sql.Length - 1);
				sb.Append(sql);
			}

			if (m_type.EndsWithSemicolon) sb.Append(";");

			return StringBuilderCache.GetStringAndRelease(sb);
		}

		#region ISqlQuery...

		public string RawSql { get { return this.ToString(); } }

		public void Clear()
		{
			m_queries.Clear();
		}

		public QueryType QueryType { get { return QueryType.Select; } }

		public SqlServerType Type { get { return m_type; } }

		public SqlProxy Proxy
		{
			get { return m_proxy; }
			// The constructors accept a null proxy, but this setter rejects null.
			set { m_proxy = Contract.ValueNotNull(value); }
		}

		#endregion
	}

	/// <summary>Build a SQL DELETE query to delete one or more documents in the database</summary>
	[DebuggerDisplay("{Type}: {ToString()}")]
	public sealed class SqlDeleteQuery : SqlWhereQuery<SqlDeleteQuery>
	{

		/// <summary>Target for the DELETE operation</summary>
		public string From { get; set; }

		/// <summary>Optional limit count for the delete</summary>
		/// <remarks>Please note that adding a count limit inside an Delete query for PostgreSQL is executed by matching the "ctid" of the records. This means that the "ctid" field must be present and cannot be renamed!</remarks>
		public int Count { get; set; }

		public SqlDeleteQuery(SqlServerType type, string from)
			: this(type, from, null)
		{ }

		public SqlDeleteQuery(SqlServerType type, string from, SqlProxy proxy)
			: base(type, proxy)
		{
			this.From = from;
		}

		#region State..

		public override void Clear()
		{
			base.Clear();
			this.From = null;
			this.Count = 0;
		}

		public override QueryType QueryType { get { return QueryType.Delete; } }

		public override string ToString()
		{
			var serverType = this.Type;
			var sb = StringBuilderCache.Acquire(100).Append("DELETE ");

			if (serverType == SqlServerType.SQLite && this.Joins?.Length > 0)
			{
				throw new NotSupportedException("SQLite doesn't support DELETE JOINED");
			}

			// A Count of zero or less means no limit. TOP must sit between DELETE and FROM.
			if (this.Count > 0 && serverType.SupportsTop)
			{
				sb.Append(string.Format("TOP ({0}) ", this.Count));
			}

			sb.Append("FROM ").Append(SqlHelper.FormatTables(serverType, this.From));

			if (!string.IsNullOrEmpty(this.Joins))
			{
				sb.Append(' ').Append(this.Joins);
			}

			// Emulation is used only when the engine has neither TOP nor a LIMIT clause for
			// deletes. Engines other than PostgreSQL are rejected.
			if (this.Count > 0 && !serverType.SupportsTop && !serverType.SupportsDeleteLimit)
			{ //we need to fake it by using the ctid ...
				if (serverType.IsPostgreSQL)
				{
					// The ctid sub-query reads only the target table, so joined deletes cannot be
					// limited this way.
					if (this.Joins?.Length > 0)
					{
						throw new NotSupportedException("Joined delete queries with count are not supported at this time...");
					}

					// DELETE FROM table
					// WHERE ctid IN(
					//	 SELECT ctid FROM table WHERE ... LIMIT 3
					// 	)
					string subFilter = this.HasWhere ? " WHERE " + base.ToString() : string.Empty;
					// The row-id sub-query picks at most Count matching rows of the target table, and
					// only those rows may be deleted. With Count = 3 this gives "ctid in ( SELECT ctid
					// FROM table WHERE ... LIMIT 3 )".
					this.AddWhere("ctid in ( SELECT ctid FROM " + SqlHelper.FormatTables(serverType, this.From) + subFilter + " LIMIT " + this.Count + " )");
				}
				else
				{
					throw new NotSupportedException(string.Format("The RDBMS {0} doesn't supports Tops or Limit for delete queries...", this.Type));
				}
			}

			if (this.HasWhere)
			{
				sb.Append(" WHERE ");
				sb.Append(base.ToString());
			}

			// LIMIT has to follow the WHERE clause.
			if (this.Count > 0 && serverType.SupportsDeleteLimit)
			{
				sb.Append(" LIMIT ").Append(this.Count);
			}

			if (serverType.EndsWithSemicolon) sb.Append(';');

			return StringBuilderCache.GetStringAndRelease(sb);
		}

		[Conditional("FULL_DEBUG")]
		static void PrettyPrint(StringBuilder sb)
		{
			sb.Append(Environment.NewLine); //DEBUG
		}

		#endregion

	}

}
