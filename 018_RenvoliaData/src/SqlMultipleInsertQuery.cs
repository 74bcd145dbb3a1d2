namespace Renvolia.Data
{
	using Renvolia;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Memory;
	using Renvolia.Text;
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;

	/// <summary>Représente une commande SQL de type "INSERT" avec de multiple VALUES</summary>
	[DebuggerDisplay("{Type}: Queries={m_queries.Count}, Current->{m_current}")]
	public sealed class SqlMultipleInsertQuery : ISqlQuery, IEnumerable<SqlInsertQuery>
	{
		/// <summary>
		/// Rows in insertion order. Each one supplies a single "(...)" tuple through OutputValues.
		/// </summary>
		private readonly List<SqlInsertQuery> m_queries = new List<SqlInsertQuery>();

		public SqlServerType Type { [DebuggerStepThrough] get; [DebuggerStepThrough] set; }

		public string Into { [DebuggerStepThrough] get; [DebuggerStepThrough] set; }

		public SqlProxy Proxy { [DebuggerStepThrough] get; [DebuggerStepThrough] set; }

		/// <summary>Construit une nouvelle commande SQL de type "INSERT" avec de multiple VALUES</summary>
		/// <param name="type">Type de serveur SQL pour lequel générer les commandes</param>
		/// <param name="into">nom de la table utilisée par l'insertion</param>
		public SqlMultipleInsertQuery(SqlServerType type, string into)
			: this(type, into, null)
		{
		}

		/// <summary>Construit une nouvelle commande SQL de type "INSERT" avec de multiple VALUES</summary>
		/// <param name="type">Type de serveur SQL pour lequel générer les commandes</param>
		/// <param name="into">nom de la table utilisée par l'insertion</param>
		public SqlMultipleInsertQuery(SqlServerType type, string into, SqlProxy proxy)
		{
			this.Type = type;
			this.Into = into;
			this.Proxy = proxy;
		}

		public QueryType QueryType { [DebuggerStepThrough] get { return QueryType.Insert; } }

		#region Values...

		/// <summary>
		/// The flag is also pushed to the current row. Rows created by Next inherit it.
		/// </summary>
		public bool FirstIsSeed
		{
			[DebuggerStepThrough]
			get { return m_firstIsSeed; }
			[DebuggerStepThrough]
			set 
			{
				m_firstIsSeed = value;
				if (m_current != null) m_current.FirstIsSeed = value;
			}
		}
		private bool m_firstIsSeed;

		#endregion

		public void Clear()
		{
			this.Into = null;
			this.FirstIsSeed = false;
			Flush();
		}

		/// <summary>Purge la liste des Inserts actuels dans cette commande</summary>
		public void Flush()
		{
			m_queries.Clear();
			m_current = null;
		}

		private SqlInsertQuery m_current;

		/// <summary>Passer à l'object queryhesis suivant! (libère la mémoire utilisé par l'objet en cours)</summary>
		public SqlInsertQuery Next()
		{
			// Picks up a FirstIsSeed change made directly on the current row, so the next row
			// copies it.
			if (m_current != null) m_firstIsSeed = m_current.FirstIsSeed;
			m_current = new SqlInsertQuery(this.Type, this.Into, this.Proxy) { FirstIsSeed = m_firstIsSeed };
			m_queries.Add(m_current);
			return m_current;
		}

		public void Add(SqlInsertQuery query)
		{
			Contract.NotNull(query, "query");
			// Rows must share this dialect and table, because the shared INSERT INTO header uses
			// this.Type and this.Into.
			if (query.Type != this.Type) throw new ArgumentException("All subqueries must be for the same DBM type", "query");
			if (query.Into != this.Into) throw new ArgumentException("All subqueries must insert into the same table ('" + query.Into + "' != '" + this.Into + "')", "query");

			m_queries.Add(query);
			// The added row becomes current, so FirstIsSeed changes and the empty check in
			// ToString apply to it.
			m_current = query;
		}

		/// <summary>Retourne le nombre de commandes dans cet object queryhesis</summary>
		public int Count { [DebuggerStepThrough] get { return m_queries.Count; } }

		/// <summary>Retourne l'object queryhesis actif</summary>
		public SqlInsertQuery Current { [DebuggerStepThrough] get { return m_current; } }

		/// <summary>Retourne l'object queryhesis a l'index donné.</summary>
		public SqlInsertQuery this[int index]
		{
			[DebuggerStepThrough]
			get { return m_queries[index]; }
		}

		public string RawSql { get { return this.ToString(); } }

		/// <summary>Renvoi la commande SQL de type "INSERT" dans sa forme finale</summary>
		public override string ToString()
		{
			// sanity checks
			var current = m_current;
			// No current row means no row was started, so the result is an empty string rather
			// than a bare header.
			if (current == null)
			{ // pas de queries ou juste une query vide
				return String.Empty;
			}

			var queries = m_queries;
			if (queries.Count == 0)
			{
				return String.Empty;
			}

			if (queries.Count == 1)
			{ // don't mess with multiple queries marker, just output the only query that we have
				// A single row renders through its own ToString, which returns an empty string
				// when that row has no values.
				return current.ToString();
			}

			// Guess a good initial size
			var proxy = this.Type;
			bool bInsertMultiple = proxy.CanInsertMultipleValues;
			int capacity = 0;
			// Builder size estimate: each row's SizeHint aligned on 64, plus 64 spare.
			foreach (var q in queries) capacity += BitHelpers.Align(q.SizeHint, 64, 0) + 64;

			var sb = StringBuilderCache.Acquire(capacity);

			// Make sure all queries have the same number of params 
			int n = queries.Count;
			if (n > 0)
			{
				// With one shared header, every tuple must hold as many values as the first row
				// has fields. This is only checked when the first row names fields.
				if (bInsertMultiple)
				{
					if (queries[0].Fields.Count > 0)
					{
						int fieldsCount = queries[0].Fields.Count;
						for (int i = 0; i < n; i++)
						{
							if (queries[i].Values.Count != fieldsCount)
							{
								throw new InvalidOperationException(String.Format("The query at index {0} contains a different number of values ({1}) vs the first one ({2})", i, queries[i].Values.Count, fieldsCount));
							}
						}
					}
				}
				else
				{ 
					// Separate statements only need each row's fields and values to agree. A row
					// without fields is not checked.
					for (int i = 0; i < n; i++)
					{
						var fieldsCount = queries[i].Fields.Count;
						if (fieldsCount > 0 && fieldsCount != queries[i].Values.Count)
						{
							throw new InvalidOperationException(String.Format("The query at index {0} contains a different number of fields ({1}) and values ({2})", i, fieldsCount, queries[i].Values.Count));
						}
					}
				}
			}

			// Fabrique la query
			for (int i = 0; i < n; i++)
			{
				if (i == 0 || !bInsertMultiple) // Pour chaque query il faut un INSERT INTO sauf dans le cas des multi inserts où il n'y en faut qu'un
				{
					sb.Append("INSERT INTO ").Append(SqlHelper.FormatTables(proxy, this.Into));
					if (queries[i].Fields.Count > 0)
					{
						// The column list comes from row i. In multi-value mode only row 0's
						// fields are ever written.
						sb.Append(" (" + string.Join(", ", queries[i].Fields) + ")");
					}

					sb.Append(" VALUES");
				}

				var query = queries[i];
				if (query != null)
				{
					query.OutputValues(sb);
					if (i + 1 < n)
					{
						// Tuples are separated by ",\r\n\t". Separate INSERT statements are
						// separated by a line break, preceded by ';' when the dialect uses
						// terminators.
						sb.Append(bInsertMultiple ? ",\r\n\t" : (proxy.EndsWithSemicolon ? ";\r\n" : "\r\n"));
					}
				}

			}

			//Remove the last ',' if we use multiple insert
			if (bInsertMultiple && sb[sb.Length - 1] == ',')
			{
				sb.Length = sb.Length - 1;
			}

			// Separators are only written between rows, so the last statement's terminator is
			// added here.
			if (proxy.EndsWithSemicolon)
			{
				sb.Append(';');
			}

			return StringBuilderCache.GetStringAndRelease(sb);
		}

		System.Collections.IEnumerator IEnumerable.GetEnumerator()
		{
			return m_queries.GetEnumerator();
		}

		public IEnumerator<SqlInsertQuery> GetEnumerator()
		{
			return m_queries.GetEnumerator();
		}

	}

}
