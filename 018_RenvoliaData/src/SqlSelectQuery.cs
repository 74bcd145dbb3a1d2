/*
 * Builds the text of a SELECT statement for several database kinds from a mutable query object.
 * The fluent setters only store values and return the same instance, so nothing is checked until
 * ToString assembles SELECT, FROM, joins, the inherited WHERE, GROUP BY and ORDER BY, then turns
 * Start and Count into the paging syntax of the server type. ToSubQuery and the AddFromSubQuery
 * overloads reuse that text to nest one query inside another's FROM.
 */
namespace Renvolia.Data
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Text;
	using Renvolia.Data.PostgreSql;

	/// <summary>Represents a SELECT query.</summary>
	[DebuggerDisplay("{Type}: {ToString()}")]
	public sealed class SqlSelectQuery : SqlWhereQuery<SqlSelectQuery>
	{
		public string Select;
		public string From;
		public string GroupBy;
		public string OrderBy;
		/// <summary>
		/// Number of rows to skip; 0 means no offset.
		/// </summary>
		public long Start;
		/// <summary>
		/// Number of rows to return; 0 means no limit.
		/// </summary>
		public long Count;
		/// <summary>
		/// Row count of the unpaged result, used only by the Oracle and TOP-based SQL Server paging
		/// branches to shorten the last page.
		/// </summary>
		public long TableCount;

		/// <summary>Construct a new SELECT query with no filter (selects all fields of all records on the table).</summary>
		public SqlSelectQuery(SqlServerType type, string select, string from)
			: this(type, select, @from, null)
		{ }

		/// <summary>Construct a new SELECT query with no filter (selects all fields of all records on the table).</summary>
		public SqlSelectQuery(SqlServerType type, string select, string from, SqlProxy proxy)
			: base(type, proxy)
		{
			this.From = from;
			this.Select = select;
		}

		/// <summary>
		/// The copy goes through the three-argument constructor, so its Proxy is null; Where is
		/// copied into a new list so adding filters to the copy leaves the parent untouched.
		/// </summary>
		public SqlSelectQuery(SqlSelectQuery parent)
			: this(parent.Type, parent.Select, parent.From)
		{
			if (!String.IsNullOrEmpty(parent.GroupBy))
				this.GroupBy = parent.GroupBy;
			if (!String.IsNullOrEmpty(parent.OrderBy))
				this.OrderBy = parent.OrderBy;
			this.Start = parent.Start;
			this.Count = parent.Count;
			this.TableCount = parent.TableCount;
			if (!String.IsNullOrEmpty(parent.Joins))
				this.Joins = parent.Joins;
			if (parent.Where != null)
				this.Where = new List<string>(parent.Where);
		}

		public override void Clear()
		{
			base.Clear();
			// Select is reset to * rather than null, the same default ToString falls back to.
			this.Select = "*";
			this.From = this.GroupBy = this.OrderBy = null;
			this.Start = this.Count = this.TableCount = 0;
		}

		public override QueryType QueryType
		{
			get { return QueryType.Select; }
		}

		public SqlSelectQuery GroupedBy(string expr)
		{
			this.GroupBy = expr;
			return this;
		}

		public SqlSelectQuery OrderedBy(string expr)
		{
			this.OrderBy = expr;
			return this;
		}

		public SqlSelectQuery Skip(long value)
		{
			this.Start = value;
			return this;
		}

		public SqlSelectQuery Take(long value)
		{
			this.Count = value;
			return this;
		}

		public SqlSelectQuery Paginate(long start, long count, long tableCount)
		{
			this.Start = start;
			this.Count = count;
			this.TableCount = tableCount;
			return this;
		}


		/// <summary>
		/// Passes this query, with its server type and proxy, to a new SqlUnionQuery.
		/// </summary>
		public SqlUnionQuery BeginUnion()
		{
			return new SqlUnionQuery(this.Type, this.Proxy, this);
		}

		public string ToSubQuery(string tableName = null)
		{
			string sql = ToString();
			// Strips the ; that ToString appends for SQLite, which would be invalid inside
			// parentheses.
			if (sql.EndsWith(";", StringComparison.Ordinal))
			{
				sql = sql.Substring(0, sql.Length - 1);
			}

			if (String.IsNullOrEmpty(tableName))
				return "( " + sql + " )";
			else
				return "( " + sql + " ) AS " + tableName; // MSSQL
		}

		public void AddFromSubQuery(SqlSelectQuery query, string tableName)
		{
			if (String.IsNullOrEmpty(this.From))
			{
				this.From = query.ToSubQuery(tableName);
			}
			else
			{
				// Extra sources are separated by commas, so several subqueries in FROM form a
				// cross join unless WHERE relates them.
				this.From += ", " + query.ToSubQuery(tableName);
			}
		}

		public void AddFromSubQuery(SqlUnionQuery query, string tableName)
		{
			if (String.IsNullOrEmpty(this.From))
			{
				this.From = query.ToSubQuery(tableName);
			}
			else
			{
				this.From += ", " + query.ToSubQuery(tableName);
			}
		}

		/// <summary>
		/// Because of Conditional, calls to this method are removed at compile time unless
		/// FULL_DEBUG is defined.
		/// </summary>
		[Conditional("FULL_DEBUG")]
		private static void PrettyPrint(StringBuilder sb)
		{
			sb.Append(Environment.NewLine);
		}

		public override string ToString()
		{
			var t = this.Type;

			// Writing * back into an empty Select means calling ToString changes the object.
			if (String.IsNullOrEmpty(this.Select))
				this.Select = "*";

			var sb = new StringBuilder("SELECT ");

			// on n'utilise le mot clé TOP xx sur un SELECT que si on a pas de OFFSET, puisque l'on va utiliser la syntaxe SELECT TOP 20 -> SELECT * FROM ( SELECT TOP $"Start+Count" * FROM ( ... ) AS u2 ORDER BY ... ASC ) AS u1 ORDER BY ... (NULL LOGIC ??? ou SELECT ... ORDER BY ... OFFSET 20 ROWS FETCH NEXT 20 ROWS ONLY)
			if (this.Count > 0 && t.SupportsTop && !t.MsSupportsOffsetFetchNext)
			{
				// TOP takes Start+Count rows so the paging wrapper below can cut the last Count of
				// them; Start 20 and Count 10 give TOP (30). checked makes an overflowing sum
				// throw OverflowException instead of wrapping.
				if (t.SubType == SqlServerSubType.MSSQL2000)
				{
					sb.Append("TOP ").Append(checked(this.Start + this.Count)).Append(' ');
				}
				else
				{
					sb.Append("TOP (").Append(checked(this.Start + this.Count)).Append(") ");
				}
			}

			sb.Append(t.IsPostgreSQL ? PgSqlUtility.EscapePostgreSelectFields(this.Select) : this.Select);
			sb.Append(" FROM ").Append(SqlHelper.FormatTables(t, this.From));

			if (!String.IsNullOrEmpty(this.Joins))
			{
				sb.Append(' ').Append(this.Joins);
			}

			if (this.HasWhere)
			{
				sb.Append(" WHERE ").Append(base.ToString());
			}

			if (!String.IsNullOrEmpty(this.GroupBy))
				sb.Append(" GROUP BY ").Append(t.IsPostgreSQL ? PgSqlUtility.EscapePostgreFields(this.GroupBy) : this.GroupBy);

			if (!String.IsNullOrEmpty(this.OrderBy))
				sb.Append(" ORDER BY ").Append(t.IsPostgreSQL ? PgSqlUtility.EscapePostgreFields(this.OrderBy) : this.OrderBy);

			if (t.IsSQLite)
			{
				// SQLite form is LIMIT offset,count; with Start 20 and Count 0 the count becomes
				// Int32.MaxValue so only the offset applies.
				if (this.Start > 0 || this.Count > 0)
				{
					if (this.Start > 0)
						sb.Append(" LIMIT ").Append(this.Start).Append(",").Append(this.Count > 0 ? this.Count : Int32.MaxValue);
					else
						sb.Append(" LIMIT ").Append(this.Count);
				}
				sb.Append(';');
			}
			else if (t.IsPostgreSQL)
			{
				// LIMIT and OFFSET are emitted independently, so either may appear alone.
				if (this.Count > 0)
				{
					sb.Append(" LIMIT ").Append(this.Count);
				}
				if (this.Start > 0)
				{
					sb.Append(" OFFSET ").Append(this.Start);
				}
			}
			else if (t.IsOracle)
			{
				// Limit with no offset: the built query is wrapped and filtered by ROWNUM <=
				// Count, with ORDER BY repeated outside the wrapper.
				if (this.Count > 0 && this.Start == 0)
				{ // limit only
					var q = new StringBuilder("SELECT * FROM (");
					q.Append(sb);
					q.Append(") WHERE ROWNUM <= ").Append(this.Count);
					if (!String.IsNullOrEmpty(this.OrderBy))
						q.Append(" ORDER BY ").Append(this.OrderBy);
					return q.ToString();
				}
				else if (this.Start > 0 || this.Count > 0)
				{ // la plus mauvaise des conditions... oracle ne gere toujours pas les LIMIT, ASC/DESC en LIMIT -> ne peut pas reprendre le reverse sql ???
					// With TableCount 25, Start 20 and Count 10, 30 >= 25 so clampedCount is 5,
					// the rows actually left; if Start is past TableCount the difference is
					// negative and Count is kept.
					long clampedCount = this.Count;
					if ((this.Start + this.Count) >= this.TableCount)
					{
						clampedCount = this.TableCount - this.Start;
						if (clampedCount < 0)
						{
							clampedCount = this.Count;
						}
					}
					// Three levels: sort the full result in reverse and keep TableCount minus
					// Start rows (the tail from Start on), restore the requested order, then keep
					// clampedCount of them.
					var q = new StringBuilder("SELECT * FROM ( SELECT * FROM ( SELECT * FROM (");
					q.Append(sb.ToString()).Append(')');
					if (!String.IsNullOrEmpty(this.OrderBy))
					{
						q.Append(" ORDER BY ").Append(SqlHelper.ReverseSortBy(this.OrderBy));
					}
					q.Append(") WHERE ROWNUM<=").Append(this.TableCount - this.Start);
					if (!String.IsNullOrEmpty(this.OrderBy))
					{
						q.Append(" ORDER BY ").Append(this.OrderBy);
					}
					q.Append(") WHERE ROWNUM<=").Append(clampedCount);
					if (!String.IsNullOrEmpty(this.OrderBy))
					{
						q.Append(" ORDER BY ").Append(this.OrderBy);
					}
					return q.ToString();
				}
				else
				{
					return sb.ToString();
				}
			}
			else
			{
				// The inner query already carries TOP (Start+Count); sorting it in reverse and
				// taking clampedCount keeps its last rows, and the outer ORDER BY restores the
				// requested order. With Start 20, Count 10 and TableCount 25, the inner TOP (30)
				// yields 25 rows and TOP (5) returns rows 21 to 25. OrderBy defines which rows
				// count as last.
				if (this.Start > 0 && !t.MsSupportsOffsetFetchNext)
				{
					long clampedCount = this.Count;
					if ((this.Start + this.Count) >= this.TableCount)
					{
						clampedCount = this.TableCount - this.Start;
						if (clampedCount < 0)
						{
							clampedCount = this.Count;
						}
					}
					var q = new StringBuilder("SELECT * FROM (");
					if (t.SubType == SqlServerSubType.MSSQL2000)
					{
						q.Append("SELECT TOP ").Append(clampedCount).Append(" * FROM (");
					}
					else
					{
						q.Append("SELECT TOP (").Append(clampedCount).Append(") * FROM (");
					}
					q.Append(sb);

					q.Append(") AS T1 ORDER BY ").Append(SqlHelper.ReverseSortBy(this.OrderBy));
					q.Append(") AS T2 ORDER BY ").Append(this.OrderBy);
					return q.ToString();
				}
				else if (this.Count > 0 && t.MsSupportsOffsetFetchNext)
				{
					if (String.IsNullOrEmpty(this.OrderBy))
					{	// workaround : ORDER BY doit être spécifié...
						// Sorting by the first selected column satisfies the rule that OFFSET and
						// FETCH need an ORDER BY clause.
						sb.Append(" ORDER BY 1");
					}
					sb.Append($" OFFSET {this.Start} ROWS FETCH NEXT {this.Count} ROWS ONLY");
				}
			}

			return sb.ToString();
		}

	}

}
