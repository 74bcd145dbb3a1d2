/*
 * Builds chart data for document statistics by grouping rows of the documents table on one
 * attribute (media format, colour, station, status, a caller-named column or redirection target)
 * and totalling jobs, pages or costs per group. Each public method follows the same path: check
 * the filter, try the graph cache under a key derived from the filter and the method's options,
 * add WHERE clauses for the filter's non-empty fields, run the query through ExecuteDataSetQuery,
 * copy the rows into a GraphData, compute YMax, then store the result in s_graphCache for the
 * filter's caching lifetime. GetStatUnitQuery supplies the aggregate expression for the methods
 * taking a StatUnit.
 */
namespace Renvolia.Watchdoc.Statistics
{
	using System;
	using System.Data;
	using Renvolia.Charting;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Globalization.Wml;
	using Renvolia.Data;
	using Renvolia.Collections.Caching;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Watchdoc.SpoolMonitor;

	/// <summary>Gathers statistics on some date-range</summary>
	public partial class StatCollector
	{

		#region GraphGetDataByFormat...

		/// <summary>
		/// Returns one graph entry per docMEDIA value, each holding the page total (sum of
		/// docPAGES) when pages is true or the job count otherwise, ordered by media name; printed
		/// restricts the rows to printed documents.
		/// </summary>
		public GraphData GraphGetDataByFormat(bool pages, bool printed, SearchFiltersQuery filter)
		{
			Contract.NotNull(filter, nameof(filter));

			#region Cache...

			string cacheKey = null;
			// Caching needs both the filter's permission and the collector's switch; cacheKey
			// stays null otherwise, and the later Set is guarded by the same flag so a null key is
			// never stored.
			bool allowCache = filter.IsCachingAllowed && this.IsGraphCacheEnabled;
			if (allowCache)
			{
				// The suffix keeps the four option combinations apart, for example pages = true
				// and printed = false give "-Pages-All", so a jobs graph is never served for a
				// pages request.
				cacheKey = filter.GetCachingKey("graphDataByFormat-", (pages ? "-Pages" : "-Jobs") + (printed ? "-Printed" : "-All"));

				// A cached graph is returned as is, skipping the query entirely.
				var cachedResult = this.GetGraphDataFromCache(cacheKey);
				if (cachedResult != null)
				{
					if (Sioux.IsProfile) Sioux.Profile("GraphGetDataByFormat Hit  :) " + cacheKey);
					return cachedResult;
				}
				if (Sioux.IsProfile) Sioux.Profile("GraphGetDataByFormat Miss :( " + cacheKey);
			}

			#endregion

			// Query
			SqlSelectQuery query = SQLProxy.CreateSelectQuery("docMEDIA as 'media', " + (pages ? "sum(docPAGES)" : "count(*)") + " as data", Tables.Documents);
			#region Build the filter

			// The role filter is applied as a join added by SearchFiltersQuery, not as a plain
			// WHERE clause.
			if (!string.IsNullOrEmpty(filter.Role))
			{
				SearchFiltersQuery.AddRoleJoin(this, query, filter.Role);
			}
			// DateTime.MinValue and MaxValue act as "no bound" here, so only a real date narrows
			// the range on docDATEOPERATION.
			if (filter.DateFrom != System.DateTime.MinValue)
			{
				query.AddWhereGE("docDATEOPERATION", filter.DateFrom);
			}
			if (filter.DateTo != System.DateTime.MaxValue)
			{
				query.AddWhereLE("docDATEOPERATION", filter.DateTo);
			}
			if (!string.IsNullOrEmpty(filter.Server))
			{
				query.AddWhereEQ("docQSITE", filter.Server, true);
			}
			if (!string.IsNullOrEmpty(filter.QueueGroup))
			{
				query.AddWhereEQ("docQGROUP", filter.QueueGroup, true);
			}
			if (!string.IsNullOrEmpty(filter.Queue))
			{
				query.AddWhereEQ("docQUEUE", filter.Queue, true);
			}
			if (!string.IsNullOrEmpty(filter.UserLogin))
			{
				query.AddWhereEQ("docUSER", filter.UserLogin);
			}
			if (!string.IsNullOrEmpty(filter.UserDomain))
			{
				query.AddWhereEQ("docDOMAIN", filter.UserDomain, true);
			}
			if (!string.IsNullOrEmpty(filter.Station))
			{
				query.AddWhereEQ("docSTATION", filter.Station);
			}
			if (!string.IsNullOrEmpty(filter.Code))
			{
				// The sentinel code selects documents whose docCODE is NULL, because an equality
				// test cannot match NULL.
				if (filter.Code == "@@@NULL@@@")
					query.AddWhereNULL("docCODE");
				else
					query.AddWhereEQ("docCODE", filter.Code);
			}
			if (!string.IsNullOrEmpty(filter.Type))
			{
				query.AddWhereEQ("docTYPE", filter.Type);
			}
			// When printed is false no docPRINTED condition is added, so printed and unprinted
			// documents are counted together.
			if (printed)
			{
				query.AddWhereEQ("docPRINTED", true);
			}

			#endregion

			// Grouping and ordering on the same column give one row per media value, sorted by
			// media name rather than by size.
			query.GroupBy = "docMEDIA";
			query.OrderBy = "docMEDIA";

			// Execute
			using (DataSet result = this.ExecuteDataSetQuery(query))
			{
				// Only the first table is read; its columns are the media value and the aggregate,
				// addressed by index.
				DataTable subset = result.Tables[0]; // docMEDIA, data
				// The graph is sized to the row count, so each row fills exactly one slot at index
				// pos.
				GraphData graphData = new GraphData(subset.Rows.Count);
				int pos = 0;
				foreach (DataRow row in subset.Rows)
				{
					// A NULL media value is shown as "?" so that such documents still appear as
					// their own slice.
					string formatName = (row.IsNull(0) ? "?" : (string)row[0]);
					// ObjectToLong is given 0 as its fallback, and the result is widened to double
					// for the Y axis.
					double sum = SqlHelper.ObjectToLong(row[1], 0L);

					graphData.Values[pos].Y = sum;
					graphData.Values[pos].Data = graphData.Values[pos].Label = formatName;

					++pos;
				}

				// YMax is computed after all values are set so that it reflects the final totals.
				graphData.YMax = graphData.ComputeYMax();

				if (allowCache)
				{
					s_graphCache.Set(cacheKey, graphData, filter.CachingLifeTime);
				}
				return graphData;
			}
		}

		#endregion

		#region GraphGetDataByColor...

		/// <summary>
		/// Returns a two-entry graph splitting monochrome from colour output: with pages, logical
		/// pages against colour pages; without, job count against the sum of docCOLOR.
		/// </summary>
		public GraphData GraphGetDataByColor(bool pages, bool printed, SearchFiltersQuery filter)
		{
			Contract.NotNull(filter, nameof(filter));

			// The language pack is fetched once up front because both labels below are localized.
			var languagePack = WmlMessages.CurrentApplication.GetLanguagePack(filter.Culture, false);

			#region Cache...

			string cacheKey = null;
			bool allowCache = filter.IsCachingAllowed && this.IsGraphCacheEnabled;
			if (allowCache)
			{
				// The key uses its own prefix, so colour graphs never collide with format graphs
				// built from the same options.
				cacheKey = filter.GetCachingKey("graphDataByColor-", (pages ? "-Pages" : "-Jobs") + (printed ? "-Printed" : "-All"));

				var cachedResult = this.GetGraphDataFromCache(cacheKey);
				if (cachedResult != null)
				{
					if (Sioux.IsProfile) Sioux.Profile("GraphGetDataByFormat Hit  :) " + cacheKey);
					return cachedResult;
				}
				if (Sioux.IsProfile) Sioux.Profile("GraphGetDataByFormat Miss :( " + cacheKey);
			}

			#endregion

			// Query
			SqlSelectQuery query = SQLProxy.CreateSelectQuery(
				pages ? "sum(docLPAGES) as data, sum(docCPAGES) as data2" : "count(*) as data, sum(docCOLOR) as data2",
				Tables.Documents);
			#region Build the filter

			if (!string.IsNullOrEmpty(filter.Role))
			{
				SearchFiltersQuery.AddRoleJoin(this, query, filter.Role);
			}
			if (filter.DateFrom != System.DateTime.MinValue)
			{
				query.AddWhereGE("docDATEOPERATION", filter.DateFrom);
			}
			if (filter.DateTo != System.DateTime.MaxValue)
			{
				query.AddWhereLE("docDATEOPERATION", filter.DateTo);
			}
			if (!string.IsNullOrEmpty(filter.Server))
			{
				query.AddWhereEQ("docQSITE", filter.Server, true);
			}
			if (!string.IsNullOrEmpty(filter.QueueGroup))
			{
				query.AddWhereEQ("docQGROUP", filter.QueueGroup, true);
			}
			if (!string.IsNullOrEmpty(filter.Queue))
			{
				query.AddWhereEQ("docQUEUE", filter.Queue, true);
			}
			if (!string.IsNullOrEmpty(filter.UserLogin))
			{
				query.AddWhereEQ("docUSER", filter.UserLogin);
			}
			if (!string.IsNullOrEmpty(filter.UserDomain))
			{
				query.AddWhereEQ("docDOMAIN", filter.UserDomain, true);
			}
			if (!string.IsNullOrEmpty(filter.Station))
			{
				query.AddWhereEQ("docSTATION", filter.Station);
			}
			if (!string.IsNullOrEmpty(filter.Code))
			{
				if (filter.Code == "@@@NULL@@@")
					query.AddWhereNULL("docCODE");
				else
					query.AddWhereEQ("docCODE", filter.Code);
			}
			if (!string.IsNullOrEmpty(filter.Type))
			{
				query.AddWhereEQ("docTYPE", filter.Type);
			}
			if (printed)
			{
				query.AddWhereEQ("docPRINTED", true);
			}

			#endregion

			// Execute
			GraphData graphData;
			using (DataSet result = this.ExecuteDataSetQuery(query))
			{
				DataTable subset = result.Tables[0]; // data, data2
				// The query has no GROUP BY, so the aggregates come back as a single row, read at
				// index 0.
				graphData = new GraphData(2);

				// Mono is derived rather than queried: for example 10 jobs of which 3 are colour
				// give mono = 10 - 3 = 7 and colour = 3.
				DataRow row = subset.Rows[0];
				long nbPrint = SqlHelper.ObjectToLong(row[0], 0L);
				long nbColor = SqlHelper.ObjectToLong(row[1], 0L);

				graphData.Values[0].Set("mono", 0, nbPrint - nbColor, languagePack.GetMessage("stats/colors/bw", "B&W"));
				graphData.Values[1].Set("color", 1, nbColor, languagePack.GetMessage("stats/colors/color", "Color"));

				// When an entry has a zero value, the graph is replaced by DiscardEmptyValues'
				// result, so a chart with no colour output shows only the mono slice.
				if (graphData.HasAtLeastOneEmpty(0d))
					graphData = graphData.DiscardEmptyValues(0d);
			}
			// YMax is computed outside the using block because graphData may have been replaced by
			// the discarded copy.
			graphData.YMax = graphData.ComputeYMax();

			if (allowCache)
			{
				s_graphCache.Set(cacheKey, graphData, filter.CachingLifeTime);
			}
			return graphData;

		}

		#endregion

		#region GraphGetDataByStations...

		/// <summary>
		/// Returns one entry per workstation with its logical-page total or job count, largest
		/// first.
		/// </summary>
		public GraphData GraphGetDataByStations(bool pages, bool printed, SearchFiltersQuery filter)
		{
			Contract.NotNull(filter, nameof(filter));

			#region Cache...

			string cacheKey = null;
			bool allowCache = filter.IsCachingAllowed && this.IsGraphCacheEnabled;
			if (allowCache)
			{
				cacheKey = filter.GetCachingKey("graphDataByStation-", (pages ? "-Pages" : "-Jobs") + (printed ? "-Printed" : "-All"));

				var cachedResult = this.GetGraphDataFromCache(cacheKey);
				if (cachedResult != null)
				{
					if (Sioux.IsProfile) Sioux.Profile("GraphGetDataByStations Hit  :) " + cacheKey);
					return cachedResult;
				}
				if (Sioux.IsProfile) Sioux.Profile("GraphGetDataByStations Miss :( " + cacheKey);
			}

			#endregion

			// Query
			SqlSelectQuery query = SQLProxy.CreateSelectQuery("docSTATION as 'station', " + (pages ? "sum(docLPAGES)" : "count(*)") + " as data", Tables.Documents);

			#region Build the filter

			if (!string.IsNullOrEmpty(filter.Role))
			{
				SearchFiltersQuery.AddRoleJoin(this, query, filter.Role);
			}
			// Unlike the format and colour methods, this one tests date bounds through HasDateFrom
			// and HasDateTo instead of comparing against the DateTime extremes.
			if (filter.HasDateFrom)
			{
				query.AddWhereGE("docDATEOPERATION", filter.DateFrom);
			}
			if (filter.HasDateTo)
			{
				query.AddWhereLE("docDATEOPERATION", filter.DateTo);
			}
			if (!string.IsNullOrEmpty(filter.Server))
			{
				query.AddWhereEQ("docQSITE", filter.Server, true);
			}
			if (!string.IsNullOrEmpty(filter.QueueGroup))
			{
				query.AddWhereEQ("docQGROUP", filter.QueueGroup, true);
			}
			if (!string.IsNullOrEmpty(filter.Queue))
			{
				query.AddWhereEQ("docQUEUE", filter.Queue, true);
			}
			if (!string.IsNullOrEmpty(filter.UserLogin))
			{
				query.AddWhereEQ("docUSER", filter.UserLogin);
			}
			if (!string.IsNullOrEmpty(filter.UserDomain))
			{
				query.AddWhereEQ("docDOMAIN", filter.UserDomain, true);
			}
			if (!string.IsNullOrEmpty(filter.Code))
			{
				if (filter.Code == "@@@NULL@@@")
					query.AddWhereNULL("docCODE");
				else
					query.AddWhereEQ("docCODE", filter.Code);
			}
			if (!string.IsNullOrEmpty(filter.Type))
			{
				query.AddWhereEQ("docTYPE", filter.Type);
			}
			if (printed)
			{
				query.AddWhereEQ("docPRINTED", true);
			}

			// Filtering on a single station while grouping by station yields at most one slice.
			if (!string.IsNullOrEmpty(filter.Station))
			{
				query.AddWhereEQ("docSTATION", filter.Station);
			}

			#endregion

			query.GroupBy = "docSTATION";
			// Ordering on the aggregate alias puts the busiest stations first in the chart.
			query.OrderBy = "data DESC";

			// Execute
			using (DataSet result = this.ExecuteDataSetQuery(query))
			{
				DataTable subset = result.Tables[0]; // station (string), data (size_t)
				GraphData graphData = new GraphData(subset.Rows.Count);
				int pos = 0;
				foreach (DataRow row in subset.Rows)
				{

					// A NULL station becomes "?" and serves as both the entry's data key and its
					// label.
					string caption = SqlHelper.ObjectToString(row[0], "?");
					double sum = SqlHelper.ObjectToLong(row[1], 0);

					graphData.Values[pos].Set(caption, sum, caption);

					++pos;
				}
				graphData.YMax = graphData.ComputeYMax();
				if (allowCache)
				{
					s_graphCache.Set(cacheKey, graphData, filter.CachingLifeTime);
				}
				return graphData;
			}
		}

		#endregion

		#region GraphGetDataByStatus...

		/// <summary>
		/// Maps a StatUnit to the SQL aggregate that the status and redirection queries select as
		/// "data"; any unit not listed raises NotSupportedException.
		/// </summary>
		private string GetStatUnitQuery(StatUnit unit)
		{
			switch (unit)
			{
				case StatUnit.Jobs:
					return "count(*)";
				case StatUnit.Sheets:
					return "sum(docPAGES)";
				case StatUnit.LogicalPages:
					return "sum(docLPAGES)";
				case StatUnit.ColorPages:
					return "sum(docCPAGES)";
				case StatUnit.LargePages:
					// Counts only the logical pages of documents whose surface per logical page
					// exceeds 1197; every other document contributes 0.
					return "sum(CASE WHEN docSURFACE / docLPAGES > 1197 THEN docLPAGES ELSE 0 END)";
				case StatUnit.Price:
					return "sum(docCOST)";
				case StatUnit.RealCost:
					return "sum(docRCOST)";
				case StatUnit.VirtualCost:
					return "sum(docVCOST)";
				default:
					throw new NotSupportedException($"Unsuported stat unit '{unit}'");
			}
		}

		/// <summary>
		/// Returns one entry per docSTATUS value, measured in the chosen unit, largest first; each
		/// label is looked up under "stats/status/" plus the status and falls back to the raw
		/// status.
		/// </summary>
		public GraphData GraphGetDataByStatus(StatUnit what, bool printed, SearchFiltersQuery filter)
		{
			Contract.NotNull(filter, nameof(filter));

			#region Cache...

			string cacheKey = null;
			bool allowCache = filter.IsCachingAllowed && this.IsGraphCacheEnabled;
			if (allowCache)
			{
				// The unit's name goes into the key, for example StatUnit.Price with printed =
				// true gives "-Price-Printed".
				cacheKey = filter.GetCachingKey("graphDataByStatus-", "-" + what.ToString() + (printed ? "-Printed" : "-All"));

				var cachedResult = this.GetGraphDataFromCache(cacheKey);
				if (cachedResult != null)
				{
					if (Sioux.IsProfile) Sioux.Profile("GraphGetDataByStatus Hit  :) " + cacheKey);
					return cachedResult;
				}
				if (Sioux.IsProfile) Sioux.Profile("GraphGetDataByStatus Miss :( " + cacheKey);
			}

			#endregion

			// Query
			SqlSelectQuery query = SQLProxy.CreateSelectQuery("docSTATUS as 'status', " + GetStatUnitQuery(what) + " as data", Tables.Documents);
			#region Build the filter

			if (!string.IsNullOrEmpty(filter.Role))
			{
				SearchFiltersQuery.AddRoleJoin(this, query, filter.Role);
			}
			if (filter.HasDateFrom)
			{
				query.AddWhereGE("docDATEOPERATION", filter.DateFrom);
			}
			if (filter.HasDateTo)
			{
				query.AddWhereLE("docDATEOPERATION", filter.DateTo);
			}
			if (!string.IsNullOrEmpty(filter.Server))
			{
				query.AddWhereEQ("docQSITE", filter.Server, true);
			}
			if (!string.IsNullOrEmpty(filter.QueueGroup))
			{
				query.AddWhereEQ("docQGROUP", filter.QueueGroup, true);
			}
			if (!string.IsNullOrEmpty(filter.Queue))
			{
				query.AddWhereEQ("docQUEUE", filter.Queue, true);
			}
			if (!string.IsNullOrEmpty(filter.Station))
			{
				query.AddWhereEQ("docSTATION", filter.Station);
			}
			if (!string.IsNullOrEmpty(filter.UserLogin))
			{
				query.AddWhereEQ("docUSER", filter.UserLogin);
			}
			if (!string.IsNullOrEmpty(filter.UserDomain))
			{
				query.AddWhereEQ("docDOMAIN", filter.UserDomain, true);
			}
			if (!string.IsNullOrEmpty(filter.Code))
			{
				if (filter.Code == "@@@NULL@@@")
					query.AddWhereNULL("docCODE");
				else
					query.AddWhereEQ("docCODE", filter.Code);
			}
			if (!string.IsNullOrEmpty(filter.Type))
			{
				query.AddWhereEQ("docTYPE", filter.Type);
			}
			if (printed)
			{
				query.AddWhereEQ("docPRINTED", true);
			}

			#endregion

			// Groups are sorted by their aggregate, so the biggest status comes first.
			query.GroupBy = "docSTATUS";
			query.OrderBy = "data DESC";

			// Execute
			using (DataSet result = this.ExecuteDataSetQuery(query))
			{
				DataTable subset = result.Tables[0]; // status (string) data (x)
				GraphData graphData = new GraphData(subset.Rows.Count);
				int pos = 0;
				foreach (DataRow row in subset.Rows)
				{
					// The status column is cast directly to string, so the value must come back as
					// a string.
					string statusName = (string)row[0];

					double value = SqlHelper.ObjectToLong(row[1], 0L);

					// The status string is both the entry's data key and the base of its
					// localization key.
					graphData.Values[pos].Set(statusName, value, WmlMessages.CurrentApplication.GetLanguagePack(filter.Culture, false).GetMessage("stats/status/" + statusName, statusName));
					++pos;
				}
				graphData.YMax = graphData.ComputeYMax();

				if (allowCache)
				{
					s_graphCache.Set(cacheKey, graphData, filter.CachingLifeTime);
				}
				return graphData;
			}
		}

		#endregion

		#region GraphGetDataByBooleanField...

		/// <summary>
		/// Returns a false/true pair for the named column: rows whose value reads as 0 add to entry
		/// 0, all other values add to entry 1, measured in pages (docPAGES) or jobs.
		/// </summary>
		public GraphData GraphGetDataByBooleanField(string field, bool pages, bool printed, SearchFiltersQuery filter)
		{
			Contract.NotNull(filter, nameof(filter));

			#region Cache...

			string cacheKey = null;
			bool allowCache = filter.IsCachingAllowed && this.IsGraphCacheEnabled;
			if (allowCache)
			{
				// The field name is part of the key so that graphs for different columns are
				// cached separately.
				cacheKey = filter.GetCachingKey("graphDataByBooleanField-", "-" + field + (pages ? "-Pages" : "-Jobs") + (printed ? "-Printed" : "-All"));

				var cachedResult = this.GetGraphDataFromCache(cacheKey);
				if (cachedResult != null)
				{
					if (Sioux.IsProfile) Sioux.Profile("GraphGetDataByBooleanField Hit  :) " + cacheKey);
					return cachedResult;
				}
				if (Sioux.IsProfile) Sioux.Profile("GraphGetDataByBooleanField Miss :( " + cacheKey);
			}

			#endregion

			// Query
			SqlSelectQuery query = SQLProxy.CreateSelectQuery(field + " as 'finishing', " + (pages ? "sum(docPAGES)" : "count(*)") + " as data", Tables.Documents);
			#region Build the filter

			if (!string.IsNullOrEmpty(filter.Role))
			{
				SearchFiltersQuery.AddRoleJoin(this, query, filter.Role);
			}
			if (filter.HasDateFrom)
			{
				query.AddWhereGE("docDATEOPERATION", filter.DateFrom);
			}
			if (filter.HasDateTo)
			{
				query.AddWhereLE("docDATEOPERATION", filter.DateTo);
			}
			if (!string.IsNullOrEmpty(filter.Server))
			{
				query.AddWhereEQ("docQSITE", filter.Server, true);
			}
			if (!string.IsNullOrEmpty(filter.QueueGroup))
			{
				query.AddWhereEQ("docQGROUP", filter.QueueGroup, true);
			}
			if (!string.IsNullOrEmpty(filter.Queue))
			{
				query.AddWhereEQ("docQUEUE", filter.Queue, true);
			}
			if (!string.IsNullOrEmpty(filter.Station))
			{
				query.AddWhereEQ("docSTATION", filter.Station);
			}
			if (!string.IsNullOrEmpty(filter.UserLogin))
			{
				query.AddWhereEQ("docUSER", filter.UserLogin);
			}
			if (!string.IsNullOrEmpty(filter.UserDomain))
			{
				query.AddWhereEQ("docDOMAIN", filter.UserDomain, true);
			}
			if (!string.IsNullOrEmpty(filter.Code))
			{
				if (filter.Code == "@@@NULL@@@")
					query.AddWhereNULL("docCODE");
				else
					query.AddWhereEQ("docCODE", filter.Code);
			}
			if (!string.IsNullOrEmpty(filter.Type))
			{
				query.AddWhereEQ("docTYPE", filter.Type);
			}
			if (printed)
			{
				query.AddWhereEQ("docPRINTED", true);
			}

			#endregion

			query.GroupBy = field;
			query.OrderBy = "data DESC";

			// Execute
			GraphData graphData;
			using (DataSet result = this.ExecuteDataSetQuery(query))
			{
				DataTable subset = result.Tables[0]; // field value, data (x)
				// The graph always has two entries, even when the query returns zero or one group.
				graphData = new GraphData(2);

				foreach (DataRow row in subset.Rows)
				{
					double sum = SqlHelper.ObjectToLong(row[1], 0L);

					// Several grouped values can land in the same slot, for example values 1 and 2
					// both add to entry 1, which is why Y is accumulated rather than assigned.
					if (SqlHelper.ObjectToLong(row[0], 0L) == 0L)
						graphData.Values[0].Y += sum;
					else
						graphData.Values[1].Y += sum;
				}

				// Only Data is set on these two entries; no Label is assigned here.
				graphData.Values[0].Data = "false";
				graphData.Values[1].Data = "true";
			}
			graphData.YMax = graphData.ComputeYMax();

			if (allowCache)
			{
				s_graphCache.Set(cacheKey, graphData, filter.CachingLifeTime);
			}
			return graphData;
		}

		#endregion

		#region GraphGetDataByRedirected...

		/// <summary>
		/// Totals printed documents by redirection target in the chosen unit; detailed gives one
		/// entry per target, otherwise three buckets: not redirected, redirected to a queue, and
		/// redirected to a virtual queue.
		/// </summary>
		public GraphData GraphGetDataByRedirected(StatUnit what, bool detailed, SearchFiltersQuery filter)
		{
			Contract.NotNull(filter, nameof(filter));

			// The language pack is loaded once since labels are needed in both modes.
			var languagePack = WmlMessages.CurrentApplication.GetLanguagePack(filter.Culture, false);

			#region Cache...

			string cacheKey = null;
			bool allowCache = filter.IsCachingAllowed && this.IsGraphCacheEnabled;
			if (allowCache)
			{
				// The detailed flag is part of the key because it changes the graph's shape, not
				// just its values.
				cacheKey = filter.GetCachingKey("graphDataByRedirected-", "-" + what.ToString() + (detailed ? "-Detailed" : "-All"));

				var cachedResult = this.GetGraphDataFromCache(cacheKey);
				if (cachedResult != null)
				{
					if (Sioux.IsProfile) Sioux.Profile("GraphGetDataByRedirected Hit  :) " + cacheKey);
					return cachedResult;
				}
				if (Sioux.IsProfile) Sioux.Profile("GraphGetDataByRedirected Miss :( " + cacheKey);
			}

			#endregion

			// Query
			SqlSelectQuery query = SQLProxy.CreateSelectQuery("docREDIRECTED as 'redirected', " + GetStatUnitQuery(what) + " as data", Tables.Documents);
			#region Build the filter

			if (!string.IsNullOrEmpty(filter.Role))
			{
				SearchFiltersQuery.AddRoleJoin(this, query, filter.Role);
			}
			if (filter.HasDateFrom)
			{
				query.AddWhereGE("docDATEOPERATION", filter.DateFrom);
			}
			if (filter.HasDateTo)
			{
				query.AddWhereLE("docDATEOPERATION", filter.DateTo);
			}
			// This method always restricts to printed documents, unlike the others where printing
			// is an option.
			query.AddWhereEQ("docPRINTED", true);
			if (!string.IsNullOrEmpty(filter.Server))
			{
				query.AddWhereEQ("docQSITE", filter.Server, true);
			}
			if (!string.IsNullOrEmpty(filter.QueueGroup))
			{
				query.AddWhereEQ("docQGROUP", filter.QueueGroup, true);
			}
			if (!string.IsNullOrEmpty(filter.Queue))
			{
				query.AddWhereEQ("docQUEUE", filter.Queue, true);
			}
			if (!string.IsNullOrEmpty(filter.Station))
			{
				query.AddWhereEQ("docSTATION", filter.Station);
			}
			if (!string.IsNullOrEmpty(filter.UserLogin))
			{
				query.AddWhereEQ("docUSER", filter.UserLogin);
			}
			if (!string.IsNullOrEmpty(filter.UserDomain))
			{
				query.AddWhereEQ("docDOMAIN", filter.UserDomain, true);
			}
			if (!string.IsNullOrEmpty(filter.Code))
			{
				if (filter.Code == "@@@NULL@@@")
					query.AddWhereNULL("docCODE");
				else
					query.AddWhereEQ("docCODE", filter.Code);
			}
			if (!string.IsNullOrEmpty(filter.Type))
			{
				query.AddWhereEQ("docTYPE", filter.Type);
			}

			#endregion

			query.GroupBy = "docREDIRECTED";
			query.OrderBy = "data DESC";

			// Execute
			GraphData graphData;
			using (DataSet result = this.ExecuteDataSetQuery(query))
			{
				DataTable subset = result.Tables[0]; // redirected (string), data (size_t)
				// In summary mode the graph has exactly three slots, indexed 0, 1 and 2 for the
				// buckets below.
				graphData = new GraphData(detailed ? subset.Rows.Count : 3);
				int pos = 0;
				foreach (DataRow row in subset.Rows)
				{
					// The "as" cast turns a NULL or non-string target into null, which the summary
					// mode treats as not redirected.
					string redirectedTo = row[0] as string;

					double sum = SqlHelper.ObjectToLong(row[1], 0);
					// In detailed mode each row fills the next slot in query order, labelled by a
					// localized lookup that falls back to the raw target.
					if (detailed)
					{
						graphData.Values[pos].Y = sum;
						graphData.Values[pos].Data = redirectedTo;
						graphData.Values[pos].Label = languagePack.GetMessage("stats/status/" + redirectedTo, redirectedTo);
					}
					else if (string.IsNullOrEmpty(redirectedTo))
					{
						// With rows (NULL, 5), (a regular queue, 3) and (a virtual queue, 2), the
						// summary becomes 5, 3 and 2 in slots 0, 1 and 2.
						graphData.Values[0].Y += sum;
					}
					else
					{
						// A target that resolves to no known queue is counted as an ordinary
						// redirection, not as a virtual one.
						PrinterQueue q = this.Context.GetQueue(redirectedTo, false);
						if (q != null && q.IsVirtualQueue)
						{
							graphData.Values[2].Y += sum;
						}
						else
						{
							graphData.Values[1].Y += sum;
						}
					}
					++pos;
				}

				// Summary labels are set once after the loop since the slots are fixed.
				if (!detailed)
				{
					graphData.Values[0].Label = languagePack.GetMessage("stats/redirect/notredirected", "Not Redirected");
					graphData.Values[1].Label = languagePack.GetMessage("stats/redirect/redirected", "Redirected");
					graphData.Values[2].Label = languagePack.GetMessage("stats/redirect/virtualredirected", "Redirected (Virtual)");
				}
			}
			// YMax is computed after either mode has filled the graph, then the result is cached
			// under the key built above.
			graphData.YMax = graphData.ComputeYMax();

			if (allowCache)
			{
				s_graphCache.Set(cacheKey, graphData, filter.CachingLifeTime);
			}
			return graphData;
		}

		#endregion
	}
}
