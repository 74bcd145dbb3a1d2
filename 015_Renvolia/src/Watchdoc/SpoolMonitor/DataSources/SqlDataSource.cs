/*
 * Reads billing codes as value/label pairs from a SQL table described by configuration, and uses
 * them to map, validate, count and page through codes. DataSourceSearchOptions holds the text
 * filter, scope, ordering and item cap that Search turns into LIKE conditions and ORDER BY. Every
 * query starts from GetBaseSelectQuery, which aliases the configured columns as 'value' and
 * 'label' so readers fetch them by index 0 and 1. The table name and where clause may hold $LOGIN,
 * which is replaced by the user's login with single quotes doubled. m_sqlProxy is only assigned in
 * RefreshInternal, so that must run before any query method.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Data;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Watchdoc.SpoolMonitor.DataSources
{
	/// <summary>
	/// Filter, ordering and paging settings that a caller passes to CountCodes or ListCodes.
	/// </summary>
	public sealed class DataSourceSearchOptions
	{
		private SearchScope m_scope;
		private SearchMethod m_method;
		/// <summary>
		/// Ordinal unless changed; Containing switches it to invariant ignore-case.
		/// </summary>
		private StringComparison m_stringComparison = StringComparison.Ordinal;
		private string m_matching;
		private SearchOrder m_order;
		private Predicate<KeyValuePair<string, string>> m_customFilter;
		/// <summary>
		/// Zero or less means Search applies no cap of its own.
		/// </summary>
		private int m_maxItems;

		public enum SearchScope
		{
			Value,
			Label,
			Both
		}
		
		public enum SearchMethod
		{
			Prefix,
			Contains
		}

		public enum SearchOrder
		{
			None,
			Value,
			ValueDescending,
			Label,
			LabelDescending
		}

		/// <summary>
		/// Builds a new instance on every read, so a caller that changes it cannot affect other
		/// searches; it has Value scope, Prefix method, no ordering and no text.
		/// </summary>
		internal static DataSourceSearchOptions Default { get {return new DataSourceSearchOptions(); } }

		public DataSourceSearchOptions()
		{
		}

		/// <summary>Search keywords that start with a text prefix</summary>
		public static DataSourceSearchOptions StartingWith(string matching)
		{
			// Prefix method and Value scope come from the enums' first members, which are the
			// field defaults.
			return new DataSourceSearchOptions() { Matching = matching };
		}

		/// <summary>Search keywords that contains some text</summary>
		public static DataSourceSearchOptions Containing(string matching)
		{
			return new DataSourceSearchOptions()
			{
				Matching = matching,
				FilterMethod = SearchMethod.Contains,
				StringComparison = StringComparison.InvariantCultureIgnoreCase
			};
		}

		public string Matching
		{
			get { return m_matching; }
			set { m_matching = value; }
		}

		public SearchScope FilterScope
		{
			get { return m_scope; }
			set { m_scope = value; }
		}

		public SearchMethod FilterMethod
		{
			get { return m_method; }
			set { m_method = value; }
		}

		public StringComparison StringComparison
		{
			get { return m_stringComparison; }
			set { m_stringComparison = value; }
		}

		public int MaxItems
		{
			get { return m_maxItems; }
			set { m_maxItems = value; }
		}

		public SearchOrder OrderBy
		{
			get { return m_order; }
			set { m_order = value; }
		}

		public Predicate<KeyValuePair<string, string>> CustomFilter
		{
			get { return m_customFilter; }
			set { m_customFilter = value; }
		}

		/// <summary>
		/// Both turns on both lookups; Value only this one, Label only the next one.
		/// </summary>
		public bool WillLookupValues { get { return m_scope != SearchScope.Label; } }
		public bool WillLookupLabels { get { return m_scope != SearchScope.Value; } }

	}

	/// <summary>
	/// List-kind data source whose codes live in a configured SQL table or view.
	/// </summary>
	public class SqlDataSource : DataSourceBase, IListableDataSource
	{

		#region Private Members...

		/// <summary>
		/// Created anew on each refresh from the current configuration.
		/// </summary>
		private SqlProxy m_sqlProxy;

		private static readonly SiouxSink Sioux = new SiouxSink("DATASOURCES", "SqlDataSource");

		#endregion

		#region Constructors...

		public SqlDataSource(DataSourceManager manager, string xpath)
			: base(manager, xpath, "sql")
		{
		}

		#endregion

		#region Public Properties...

		public SqlProxy Proxy
		{
			get { return m_sqlProxy; }
		}

		#endregion

		#region IDataSource Members

		public override SourceType SourceType
		{
			get { return SourceType.SqlFlat; }
		}

		public override DataSourceKind Kind
		{
			get { return DataSourceKind.List; }
		}

		protected override void RefreshInternal()
		{
			ConfigNode.Update();
			string linkName = ConfigNode.GetString("sql/sourcedb/@link");
			// The "stats" link reuses the statistics database settings instead of the sql/sourcedb
			// node.
			if (linkName == "stats") // shortcut for this special mode 
			{
				var sourceDbNode = Manager.ConfigProvider.GetConfigNode("stats/stats-config/statssql");
				m_sqlProxy = new SqlProxy(sourceDbNode, Manager.SecureConfig);
			}
			else
			{
				m_sqlProxy = new SqlProxy(ConfigNode.GetConfigNode("sql/sourcedb"), Manager.SecureConfig);
			}
		}

		protected override ValidationError ValidateInternal(string value, IDataSourceView userView = null)
		{
			// Rejects an empty value before any database round trip.
			if (String.IsNullOrEmpty(value)) return ValidationError.Missing;

			// With no user token, validation falls back to MapCode and only a verified mapping
			// counts as found.
			if (userView?.Token == null)
			{
				var mapped = MapCode(value);
				if (mapped == null || !mapped.IsVerified) return ValidationError.NotFound;
				return ValidationError.None;
			}

			// Per-user checks need sql/can-filter-user set to true in the configuration.
			if (!CanFilterCodesPerUser) throw new NotSupportedException("User filtering is not enabled on the data source. Please check the configuration.");

			var query = GetBaseSelectQuery(userView.Token.Name);

			// Doubling quotes keeps a login such as O'Neil (O''Neil) inside its SQL literal.
			string whereClause = DbWhereClause.Replace("$LOGIN", EscapeLogin(userView.Token.Name));
			if (!String.IsNullOrEmpty(whereClause))
			{
				query.AddWhere(whereClause);
			}

			AddValueKey(query, value);

			using (var reader = m_sqlProxy.ExecuteReader(query, CommandBehavior.CloseConnection))
			{
				// One matching row is enough; the reader is not read further.
				return reader.Read() ? ValidationError.None : ValidationError.NotFound;
			}
		}

		protected virtual BillingCode[] MapCodeBatch(string[] values)
		{
			Contract.NotNull(values, nameof(values));

			// Returns early because AddValueKeys refuses an empty array.
			if (values.Length == 0) return System.Array.Empty<BillingCode>();

			var query = GetBaseSelectQuery("");
			AddValueKeys(query, values);

			// Case-insensitive so a key stored as "ab1" still answers a request for "AB1"; if two
			// rows share a key, the later row wins.
			var dbResults = new Dictionary<string, BillingCode>(values.Length, StringComparer.OrdinalIgnoreCase);

			using (var reader = m_sqlProxy.ExecuteReader(query, CommandBehavior.CloseConnection))
			{
				while (reader.Read())
				{
					string key = SqlHelper.GetFieldString(reader, 0);
					// The key is passed as the label's fallback argument.
					string label = SqlHelper.GetFieldString(reader, 1, key);
					dbResults[key] = ToCode(key, label);
				}
			}

			// Results keep the order and length of values, one slot per input, including
			// duplicates.
			var results = new BillingCode[values.Length];
			for (int i = 0; i < values.Length; i++)
			{
				string value = values[i];
				if (dbResults.TryGetValue(value, out var obj))
				{
					results[i] = obj;
				}
				else
				{
					// Values the database did not return still get a code built from the value
					// alone, so no slot stays null.
					results[i] = ToCode(value, value, false, false, true, false, 0);
				}
			}

			return results;
		}

		public override BillingCode MapCode(string value, IDataSourceView userView = null)
		{
			var query = GetBaseSelectQuery("");
			AddValueKey(query, value);

			using (var reader = m_sqlProxy.ExecuteReader(query, CommandBehavior.CloseConnection))
			{
				// Only the first row is read; a miss gives a code whose label is the requested
				// value.
				if (!reader.Read()) return ToCode(value, value, false, false, false, false, -1);
				//NOTE! -> Only the first rows is mapped to mappingResult 

				value = SqlHelper.GetFieldString(reader, 0, value); // Can be truncated by SQL server
				string label = SqlHelper.GetFieldString(reader, 1, value);

				return ToCode(value, label, true, false, true, false, -1);
			}
		}

		public override IEnumerable<BillingCode> MapCodes(IEnumerable<string> values)
		{
			// Runs lazily, when the caller first enumerates the result.
			string[] codes = values.ToArray();
			if (codes.Length == 0) yield break;
			// A single code goes through MapCode, so its result follows MapCode's hit and miss
			// rules rather than the batch ones.
			if (codes.Length == 1)
			{
				yield return MapCode(codes[0]);
				yield break;
			}

			// Example: 120 codes are mapped in batches of 50, 50 and 20, with p as the start
			// offset and n as the count left.
			int p = 0, n = codes.Length;
			while (n > 0)
			{
				// for now, always return a maximum of 50 codes per request, to not kill the SQL server !
				int x = Math.Min(n, 50);

				var temp = new string[x];
				Array.Copy(codes, p, temp, 0, x);
				var result = MapCodeBatch(temp);

				p += x;
				n -= x;

				foreach (var mapped in result)
				{
					yield return mapped;
				}
			}
		}

		public override bool CanFilterCodesPerUser
		{
			// Defaults to false when the setting is absent.
			get { return m_config.GetBoolean("sql/can-filter-user", false); }
		}

		#endregion

		#region IListableDataSource Members...

		public int CountCodes(DataSourceSearchOptions options, Token forUser)
		{
			int totalCount;
			// Count-only mode makes Search return right after the count query, so offset and count
			// are ignored.
			Search(options ?? DataSourceSearchOptions.Default, forUser, true, 0, 0, out totalCount);
			return totalCount;
		}

		public List<BillingCode> ListCodes(DataSourceSearchOptions options, Token forUser, int offset, int count, out int totalCount)
		{
			// Returns null, not an empty list, when nothing matches or offset is past the total.
			return Search(options ?? DataSourceSearchOptions.Default, forUser, false, offset, count, out totalCount);
		}

		/// <summary>Perform a search in the database</summary>
		private List<BillingCode> Search(DataSourceSearchOptions options, Token forUser, bool countOnly, int offset, int count, out int totalCount)
		{
			string login = String.Empty;
			string whereClause = String.Empty;
			if (forUser != null)
			{
				whereClause = DbWhereClause.Replace("$LOGIN", EscapeLogin(forUser.Name));
				login = forUser.Name;
			}

			// build the query
			var queryCount = m_sqlProxy.CreateSelectQuery("count(*)", String.IsNullOrEmpty(login) ? DbTableName : DbTableName.Replace("$LOGIN", EscapeLogin(login)));
			AddSearch(queryCount, options);
			if (!String.IsNullOrEmpty(whereClause)) queryCount.AddWhere(whereClause);

			if (Sioux.IsDebug && IsDebugSQL) Sioux.Debug("Searching codes count : " + queryCount.RawSql);
			totalCount = SqlHelper.ObjectToInt(m_sqlProxy.ExecuteScalar(queryCount), 0);
			// An offset equal to the total still runs the data query, which then yields no rows.
			if (totalCount == 0 | countOnly || offset > totalCount) return null;

			// build the data query

			var query = GetBaseSelectQuery(login);
			if (!String.IsNullOrEmpty(whereClause)) query.AddWhere(whereClause);
			// The logged SQL is taken before the search filter, paging and ordering are added.
			if (Sioux.IsDebug && IsDebugSQL) Sioux.Debug("Searching codes : " + query.RawSql);

			AddSearch(query, options);

			// Example: MaxItems 20 with count 50 gives 20; with count 0 it gives min(20, 0) = 0,
			// which the next lines treat as no limit.
			if (options.MaxItems > 0) count = Math.Min(options.MaxItems, count); //limit to max items

			// Zero leaves Start and Count unset, so all matching rows are read.
			if (offset > 0) query.Start = offset;
			if (count > 0) query.Count = count;

			query.TableCount = totalCount;

			// None leaves the order unset; label orders break ties on value.
			switch (options.OrderBy)
			{
				case DataSourceSearchOptions.SearchOrder.Value:
					query.OrderBy = "'value'";
					break;
				case DataSourceSearchOptions.SearchOrder.ValueDescending:
					query.OrderBy = "'value' DESC";
					break;
				case DataSourceSearchOptions.SearchOrder.Label:
					query.OrderBy = "'label', 'value'";
					break;
				case DataSourceSearchOptions.SearchOrder.LabelDescending:
					query.OrderBy = "'label' DESC, 'value' DESC";
					break;
			}


			var results = new List<BillingCode>();

			using (var reader = m_sqlProxy.ExecuteReader(query, CommandBehavior.CloseConnection))
			{
				LoadResults(reader, results);
			}

			return results;
		}

		/// <summary>Add the search filter of the options to a query</summary>
		private void AddSearch(SqlSelectQuery query, DataSourceSearchOptions options)
		{
			// Without text, no filter is added and every row qualifies.
			if (String.IsNullOrEmpty(options.Matching)) return;

			// Both scopes need one OR condition, since two separate conditions would require a
			// match in both columns.
			if (options.WillLookupValues && options.WillLookupLabels)
			{
				AddSearchOnBoth(query, options.Matching, options.FilterMethod);
			}
			else
			{
				if (options.WillLookupValues) AddSearchOnValue(query, options.Matching, options.FilterMethod);
				if (options.WillLookupLabels) AddSearchOnLabel(query, options.Matching, options.FilterMethod);
			}
		}

		#endregion

		protected virtual string DbTableName { get { return m_config.GetString("sql/from", String.Empty); } }
		protected virtual string DbColumnValue { get { return m_config.GetString("sql/value", String.Empty); } }
		protected virtual string DbColumnLabel { get { return m_config.GetString("sql/label", String.Empty); } }
		/// <summary>
		/// The parentheses keep any OR inside the configured clause from mixing with the other
		/// conditions it is joined with.
		/// </summary>
		protected virtual string DbWhereClause
		{
			get
			{
				var whereClause = m_config.GetString("sql/where", String.Empty);
				if (!String.IsNullOrEmpty(whereClause))
				{
					whereClause = "(" + whereClause + ")";
				}
				return whereClause;
			}
		}

		protected virtual SqlSelectQuery GetBaseSelectQuery(string userLogin)
		{
			// The aliases are also the names used in the ORDER BY text of Search.
			string query = DbColumnValue + " as 'value', " + DbColumnLabel + " as 'label'";

			return m_sqlProxy.CreateSelectQuery( query, String.IsNullOrEmpty(userLogin) ? DbTableName : DbTableName.Replace("$LOGIN", EscapeLogin(userLogin)) );
		}

		/// <summary>Escape a login name so that it can be safely inserted into a SQL string literal</summary>
		private static string EscapeLogin(string login)
		{
			// A null login stays null.
			return login?.Replace("'", "''");
		}

		protected virtual void AddValueKey(SqlSelectQuery query, string value)
		{
			query.AddWhereEQ(DbColumnValue, value);
		}

		protected virtual void AddValueKeys(SqlSelectQuery query, string[] values)
		{
			Contract.NotNullOrEmpty(values, nameof(values));

			// One value uses equality, several use an IN list.
			if (values.Length == 1) query.AddWhereEQ(DbColumnValue, values[0]);
			else query.AddWhereIN(DbColumnValue, values, false);
		}

		protected virtual void AddSearchOnValue(SqlSelectQuery query, string matching, DataSourceSearchOptions.SearchMethod method)
		{
			switch(method)
			{
				case DataSourceSearchOptions.SearchMethod.Prefix:
					// Example: Prefix "AB" becomes pattern "AB%", Contains "AB" becomes "%AB%".
					query.AddWhereLK(DbColumnValue, matching + "%");
					break;
				case DataSourceSearchOptions.SearchMethod.Contains:
					query.AddWhereLK(DbColumnValue, "%" + matching + "%");
					break;
				default:
					throw new NotSupportedException("Unsupported search method: " + method);
			}
		}
		
		protected virtual void AddSearchOnLabel(SqlSelectQuery query, string matching, DataSourceSearchOptions.SearchMethod method)
		{
			switch (method)
			{
				case DataSourceSearchOptions.SearchMethod.Prefix:
					query.AddWhereLK(DbColumnLabel, matching + "%");
					break;
				case DataSourceSearchOptions.SearchMethod.Contains:
					query.AddWhereLK(DbColumnLabel, "%" + matching + "%");
					break;
				default:
					throw new NotSupportedException("Unsupported search method: " + method);
			}
		}

		/// <summary>
		/// GetWhereLK only builds the condition text, so label and value conditions can be joined
		/// into a single OR.
		/// </summary>
		protected virtual void AddSearchOnBoth(SqlSelectQuery query, string matching, DataSourceSearchOptions.SearchMethod method)
		{
			string left, right;
			switch (method)
			{
				case DataSourceSearchOptions.SearchMethod.Prefix:
					left = query.GetWhereLK(DbColumnLabel, matching + "%");
					right = query.GetWhereLK(DbColumnValue, matching + "%");
					break;
				case DataSourceSearchOptions.SearchMethod.Contains:
					left = query.GetWhereLK(DbColumnLabel, "%" + matching + "%");
					right = query.GetWhereLK(DbColumnValue, "%" + matching + "%");
					break;
				default:
					throw new NotSupportedException("Unsupported search method: " + method);
			}
			query.AddWhereOR(left, right);
		}

		protected virtual void LoadResults(DbDataReader reader, IList<BillingCode> results)
		{
			while (reader.Read())
			{
				string code = SqlHelper.GetFieldString(reader, 0);
				// No label fallback here, unlike the mapping paths.
				string label = SqlHelper.GetFieldString(reader, 1);

				results.Add(ToCode(code, label));
			}
		}

		protected bool IsDebugSQL
		{
			// SQL text is logged only when this and the sink's debug level are both on.
			get { return Manager.IsDebugSql; }
		}

	}
}
