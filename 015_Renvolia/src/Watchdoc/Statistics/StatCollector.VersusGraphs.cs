/*
 * Builds chart and list data for print-job statistics by turning a SearchFiltersQuery into SQL
 * selects over the documents table. Each graph method follows the same path: build a cache key
 * from the filter plus its own flags, return a cached GraphData on a hit, otherwise add the
 * filter's WHERE criteria, run the query, copy rows into GraphData values, compute YMax and store
 * the result in s_graphCache. The two versus methods mutate one query between two scalar runs,
 * first for a total and then for a single item, and chart the item against the remainder. The
 * duplex method reads one aggregate row and derives savings figures, and the XML listing methods
 * build queries and hand them to the XML executors.
 */
namespace Renvolia.Watchdoc.Statistics
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.Common;
	using System.Data.SqlClient;
	using System.Linq;
	using System.Text.RegularExpressions;
	using Renvolia;
	using Renvolia.Web;
	using Renvolia.IO;
	using Renvolia.Collections.Caching;
	using Renvolia.Authentication;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Globalization.Wml;
	using Renvolia.Data;
	using Renvolia.Diagnostics;
	using Renvolia.Integration;
	using Renvolia.Charting;
	using Renvolia.Serialization.Xml;
	using Renvolia.ExpertSystem;
	using Renvolia.Monitoring.Reporting;
	using Renvolia.Serialization.Json;
	using Renvolia.Watchdoc;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Events;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Monitoring.ExpertSystem;

	public partial class StatCollector
	{

		#region GRAPHS data ---------------------------------------------------

		/// <summary>Returns the distribution of jobs by type</summary>
		/// <param name="pages">If true, computes per page, otherwise document count</param>
		/// <param name="printed">If true, only documents actually sent to the printer are set, false means include all jobs</param>
		/// <param name="filter">Filters container</param>
		/// <return>A GraphData structure containing the list of jobtypes (Application, User, Queue) sorted in descending order, the total at the end</return>
		public GraphData GraphGetDataByJobType(bool pages, bool printed, SearchFiltersQuery filter)
		{
			// A null filter fails here, before any cache lookup or query is built.
			Contract.NotNull(filter, nameof(filter));

			string cachingKey = null;
			// Caching needs both the filter's consent and the collector-wide switch; when false no
			// key is built and the result is neither read from nor written to the cache.
			bool useCaching = filter.IsCachingAllowed && this.IsGraphCacheEnabled;
			if (useCaching)
			{	// Use Caching
				// The suffix carries both flags, so pages=true with printed=false gives
				// "-Pages-All" and each variant gets its own entry next to the filter's own
				// criteria.
				cachingKey = filter.GetCachingKey("graphDataByJobType-", (pages ? "-Pages" : "-Jobs") + (printed ? "-Printed" : "-All"));
				// A hit returns at once; its YMax was already computed before it was stored.
				var cached = GetGraphDataFromCache(cachingKey);
				if (cached != null)
				{
					if (Sioux.IsProfile) Sioux.Profile("GraphGetDataByJobType Hit  :) " + cachingKey);
					return cached;
				}
				if (Sioux.IsProfile) Sioux.Profile("GraphGetDataByJobType Miss :( " + cachingKey);
			}

			// The aggregate is either the sum of logical pages or the row count, aliased "data" so
			// the OrderBy below can sort on it.
			string statement = "docTYPE as 'type', " + (pages ? "sum(docLPAGES)" : "count(*)") + " as data";

			var query = SQLProxy.CreateSelectQuery(statement, StatCollector.Tables.Documents);

			// The role join is added only when a role is given.
			if (!String.IsNullOrEmpty(filter.Role))
				SearchFiltersQuery.AddRoleJoin(this, query, filter.Role);
			// Both date bounds are inclusive: greater-or-equal and less-or-equal.
			if (filter.HasDateFrom) query.AddWhereGE("docDATEOPERATION", filter.DateFrom);
			if (filter.HasDateTo) query.AddWhereLE("docDATEOPERATION", filter.DateTo);
			// Site, group, queue and domain pass a third argument of true while station and user
			// do not; keep that split when adding criteria here or in the sibling methods.
			if (!String.IsNullOrEmpty(filter.Server)) query.AddWhereEQ("docQSITE", filter.Server, true);
			if (!String.IsNullOrEmpty(filter.QueueGroup)) query.AddWhereEQ("docQGROUP", filter.QueueGroup, true);
			if (!String.IsNullOrEmpty(filter.Queue)) query.AddWhereEQ("docQUEUE", filter.Queue, true);
			if (!String.IsNullOrEmpty(filter.Station)) query.AddWhereEQ("docSTATION", filter.Station);
			if (!String.IsNullOrEmpty(filter.UserLogin)) query.AddWhereEQ("docUSER", filter.UserLogin);
			if (!String.IsNullOrEmpty(filter.UserDomain)) query.AddWhereEQ("docDOMAIN", filter.UserDomain, true);
			if (!string.IsNullOrEmpty(filter.Code))
			{
				// This marker value selects rows whose docCODE is NULL instead of matching the
				// literal text.
				if (filter.Code == "@@@NULL@@@")
				{
					query.AddWhereNULL("docCODE");
				}
				else
				{
					query.AddWhereEQ("docCODE", filter.Code);
				}
			}

			// With printed false no docPRINTED criterion is added, so all jobs count.
			if (printed) query.AddWhereEQ("docPRINTED", true);
			// One row per document type, largest first, so Values[0] ends up holding the biggest
			// slice.
			query.GroupBy = "docTYPE";
			query.OrderBy = "data DESC";

			GraphData result;

			using (var ds = ExecuteDataSetQuery(query))
			{
				DataTable dt = ds.Tables[0];

				// The GraphData is sized to the row count and cnt fills its slots in query order.
				result = new GraphData(dt.Rows.Count);

				int cnt = 0;
				foreach (DataRow dr in dt.Rows)
				{
					// A NULL type becomes "unknown", which is then also the key used to look up
					// its label.
					string type = (dr.IsNull(0) ? "unknown" : (string)dr[0]);
					long data = SqlHelper.ObjectToLong(dr[1], 0);

					result.Values[cnt].Y = data;
					result.Values[cnt].Data = type;
					// The label comes from the language pack for the filter's culture under
					// "stats/types/" plus the type, with the raw type as fallback text.
					result.Values[cnt].Label = WmlMessages.CurrentApplication.GetLanguagePack(filter.Culture, false).GetMessage("stats/types/" + type, type);
					cnt++;
				}
			}

			result.YMax = result.ComputeYMax(); // compute the optimal Max value now, it will be cached in the graph!

			if (useCaching)
			{	// Cache results
				// Stored under the same key checked above, for the lifetime the filter asks for.
				s_graphCache.Set(cachingKey, result, filter.CachingLifeTime);
			}

			return result;
		}

		/// <summary>Returns the distribution of jobs by spool queue</summary>
		/// <param name="pages">If true, computes per page, otherwise document count</param>
		/// <param name="printed">If true, only documents actually sent to the printer are set, false means include all jobs</param>
		/// <param name="filter">Filters container</param>
		/// <return>A GraphData structure containing the list of spool queues sorted in descending order, the total at the end</return>
		public GraphData GraphGetDataByQueue(bool groups, bool pages, bool printed, SearchFiltersQuery filter)
		{
			Contract.NotNull(filter, nameof(filter));

			string cachingKey = null;
			bool useCaching = filter.IsCachingAllowed && this.IsGraphCacheEnabled;

			if (useCaching)
			{	// Use Caching
				// The groups flag is part of the key so group graphs and queue graphs never share
				// an entry.
				cachingKey = filter.GetCachingKey("graphDataByQueue-"
					, (groups ? "-Groups" : "-Queues")
					+ (pages ? "-Pages" : "-Jobs")
					+ (printed ? "-Printed" : "-All"));
				var cached = GetGraphDataFromCache(cachingKey);
				if (cached != null)
				{
					if (Sioux.IsProfile) Sioux.Profile("GraphGetDataByQueue Hit  :) " + cachingKey);
					return cached;
				}
				if (Sioux.IsProfile) Sioux.Profile("GraphGetDataByQueue Miss :( " + cachingKey);
			}

			// Whichever column groups chooses, it is the first one, so the row loop can read the
			// id by index 0.
			string statement = (groups ? "docQGROUP as gqoup, " : "docQUEUE as queue, ") + (pages ? "sum(docLPAGES)" : "count(*)") + " as data";

			SqlSelectQuery query = SQLProxy.CreateSelectQuery(statement, StatCollector.Tables.Documents);

			if (!String.IsNullOrEmpty(filter.Role))
				SearchFiltersQuery.AddRoleJoin(this, query, filter.Role);
			if (filter.HasDateFrom) query.AddWhereGE("docDATEOPERATION", filter.DateFrom);
			if (filter.HasDateTo) query.AddWhereLE("docDATEOPERATION", filter.DateTo);
			if (!String.IsNullOrEmpty(filter.Server)) query.AddWhereEQ("docQSITE", filter.Server, true);
			if (!String.IsNullOrEmpty(filter.QueueGroup)) query.AddWhereEQ("docQGROUP", filter.QueueGroup, true);
			if (!String.IsNullOrEmpty(filter.Queue)) query.AddWhereEQ("docQUEUE", filter.Queue, true);
			if (!String.IsNullOrEmpty(filter.Station)) query.AddWhereEQ("docSTATION", filter.Station);
			if (!String.IsNullOrEmpty(filter.UserLogin)) query.AddWhereEQ("docUSER", filter.UserLogin);
			if (!String.IsNullOrEmpty(filter.UserDomain)) query.AddWhereEQ("docDOMAIN", filter.UserDomain);
			if (!string.IsNullOrEmpty(filter.Code))
			{
				if (filter.Code == "@@@NULL@@@")
				{
					query.AddWhereNULL("docCODE");
				}
				else
				{
					query.AddWhereEQ("docCODE", filter.Code);
				}
			}
			// Unlike the by-type graph, this one also narrows by document type when one is given.
			if (!String.IsNullOrEmpty(filter.Type)) query.AddWhereEQ("docTYPE", filter.Type);
			if (printed) query.AddWhereEQ("docPRINTED", true);

			// The grouping column must match the first column chosen in the statement above.
			query.GroupBy = (groups ? "docQGROUP" : "docQUEUE");
			query.OrderBy = "data DESC";

			GraphData result;
			using (var ds = ExecuteDataSetQuery(query))
			{
				DataTable dt = ds.Tables[0];

				result = new GraphData(dt.Rows.Count);

				int cnt = 0;
				foreach (DataRow dr in dt.Rows)
				{
					// A NULL id becomes an empty string rather than a placeholder.
					string queue = dr.IsNull(0) ? String.Empty : (string)dr[0];
					long data = SqlHelper.ObjectToLong(dr[1], 0);

					result.Values[cnt].Y = data;
					// Data keeps the raw id; the label switches to the group or queue name when
					// Context finds it, otherwise the id itself is shown.
					result.Values[cnt].Data = queue;
					if (groups)
					{
						PrinterQueueGroup group = Context.GetGroup(queue, false);
						if (group != null)
							queue = group.Name;
					}
					else
					{
						IPrinterQueue q = Context.GetQueue(queue, false);
						if (q != null)
							queue = q.Name;
					}
					result.Values[cnt].Label = queue;
					cnt++;
				}
			}

			result.YMax = result.ComputeYMax(); // compute the optimal Max value now, it will be cached in the graph!

			if (useCaching)
			{	// Cache results
				s_graphCache.Set(cachingKey, result, filter.CachingLifeTime);
			}

			return result;
		}

		/// <summary>Returns the distribution of jobs matched by the filters</summary>
		/// <param name="pages">If true, computes per page, otherwise document count</param>
		/// <param name="deletedOnly">If true, only documents deleted from the printer queue are counted.</param>
		/// <param name="redirectedOnly">If true, only documents redirected to another queue are counted.</param>
		/// <param name="filter">Filters container</param>
		/// <return>A GraphData structure containing the list of filters, the total at the end</return>
		public GraphData GraphGetDataByFilter(bool pages, bool deletedOnly, bool redirectedOnly, SearchFiltersQuery filter)
		{
			Contract.NotNull(filter, nameof(filter));

			string cachingKey = null;
			bool useCaching = filter.IsCachingAllowed && this.IsGraphCacheEnabled;

			if (useCaching)
			{	// Use Caching
				// The deleted and redirected suffixes are added only when set, so with both false
				// the suffix is just "-Pages" or "-Jobs".
				cachingKey = filter.GetCachingKey(
					  "graphDataByFilter-"
					, (pages ? "-Pages" : "-Jobs")
					+ (deletedOnly ? "-Deleted" : string.Empty)
					+ (redirectedOnly ? "-Redirected" : string.Empty)
				);
				var cached = GetGraphDataFromCache(cachingKey);
				if (cached != null)
				{
					if (Sioux.IsProfile) Sioux.Profile("GraphGetDataByFilter Hit  :) " + cachingKey);
					return cached;
				}
				if (Sioux.IsProfile) Sioux.Profile("GraphGetDataByFilter Miss :( " + cachingKey);
			}

			string fieldDataOperation = "docFILTER";

			string statement = fieldDataOperation + " as 'filter', " + (pages ? "sum(docLPAGES)" : "count(*)") + " as data";

			var query = SQLProxy.CreateSelectQuery(statement, StatCollector.Tables.Documents);

			if (!String.IsNullOrEmpty(filter.Role))
				SearchFiltersQuery.AddRoleJoin(this, query, filter.Role);
			if (filter.HasDateFrom) query.AddWhereGE("docDATEOPERATION", filter.DateFrom);
			if (filter.HasDateTo) query.AddWhereLE("docDATEOPERATION", filter.DateTo);
			if (!String.IsNullOrEmpty(filter.Server)) query.AddWhereEQ("docQSITE", filter.Server, true);
			if (!String.IsNullOrEmpty(filter.QueueGroup)) query.AddWhereEQ("docQGROUP", filter.QueueGroup, true);
			if (!String.IsNullOrEmpty(filter.Queue)) query.AddWhereEQ("docQUEUE", filter.Queue, true);
			if (!String.IsNullOrEmpty(filter.Station)) query.AddWhereEQ("docSTATION", filter.Station);
			if (!String.IsNullOrEmpty(filter.UserLogin)) query.AddWhereEQ("docUSER", filter.UserLogin);
			if (!String.IsNullOrEmpty(filter.UserDomain)) query.AddWhereEQ("docDOMAIN", filter.UserDomain, true);
			if (!string.IsNullOrEmpty(filter.Code))
			{
				if (filter.Code == "@@@NULL@@@")
				{
					query.AddWhereNULL("docCODE");
				}
				else
				{
					query.AddWhereEQ("docCODE", filter.Code);
				}
			}
			if (!String.IsNullOrEmpty(filter.Type)) query.AddWhereEQ("docTYPE", filter.Type);
			// deletedOnly keeps only rows whose docPRINTED is false.
			if (deletedOnly) query.AddWhereEQ("docPRINTED", false);
			// redirectedOnly keeps rows with a non-null docREDIRECTED; both flags can apply at
			// once.
			if (redirectedOnly) query.AddWhereNOTNULL("docREDIRECTED");
			query.GroupBy = "docFILTER";
			query.OrderBy = "data DESC";

			GraphData result;

			using (var ds = ExecuteDataSetQuery(query))
			{
				DataTable dt = ds.Tables[0];

				result = new GraphData(dt.Rows.Count);

				int cnt = 0;
				foreach (DataRow dr in dt.Rows)
				{
					// The as-cast yields null for a database NULL, so such a row gets a null Data
					// and Label instead of substituted text.
					string filterName = dr[0] as string;
					long data = SqlHelper.ObjectToLong(dr[1], 0);

					result.Values[cnt].Y = data;
					result.Values[cnt].Data = filterName;
					result.Values[cnt].Label = filterName;
					cnt++;
				}
			}

			result.YMax = result.ComputeYMax(); // compute the optimal Max value now, it will be cached in the graph!

			if (useCaching)
			{	// Cache results
				s_graphCache.Set(cachingKey, result, filter.CachingLifeTime);
			}

			return result;
		}

		/// <summary>
		/// Compares the sheets used by printed documents with the fewest sheets duplex printing
		/// would allow; no cache is involved here.
		/// </summary>
		public DataDuplexPotential ComputeDuplexPotential(SearchFiltersQuery filter)
		{
			//this function count the minimum number of sheets possible and compare this number with the actual number of used sheets
			var query = SQLProxy.CreateSelectQuery("SUM(docLPAGES) as 'pages', SUM(docPAGES) as 'sheets', SUM(" + this.SqlStatementOddSimplexPages + ") as 'odd', SUM(docDUPLEX*(" + this.SqlStatementDuplexPages + ")) as 'duplex'", StatCollector.Tables.Documents);

			// Applies the same filter criteria as the graph methods, including document type.
			if (!String.IsNullOrEmpty(filter.Role))
				SearchFiltersQuery.AddRoleJoin(this, query, filter.Role);
			if (filter.HasDateFrom) query.AddWhereGE("docDATEOPERATION", filter.DateFrom);
			if (filter.HasDateTo) query.AddWhereLE("docDATEOPERATION", filter.DateTo);
			if (!String.IsNullOrEmpty(filter.Server)) query.AddWhereEQ("docQSITE", filter.Server, true);
			if (!String.IsNullOrEmpty(filter.QueueGroup)) query.AddWhereEQ("docQGROUP", filter.QueueGroup, true);
			if (!String.IsNullOrEmpty(filter.Queue)) query.AddWhereEQ("docQUEUE", filter.Queue, true);
			if (!String.IsNullOrEmpty(filter.Station)) query.AddWhereEQ("docSTATION", filter.Station);
			if (!String.IsNullOrEmpty(filter.UserLogin)) query.AddWhereEQ("docUSER", filter.UserLogin);
			if (!String.IsNullOrEmpty(filter.UserDomain)) query.AddWhereEQ("docDOMAIN", filter.UserDomain, true);
			if (!string.IsNullOrEmpty(filter.Code))
			{
				if (filter.Code == "@@@NULL@@@")
				{
					query.AddWhereNULL("docCODE");
				}
				else
				{
					query.AddWhereEQ("docCODE", filter.Code);
				}
			}
			if (!String.IsNullOrEmpty(filter.Type)) query.AddWhereEQ("docTYPE", filter.Type);
			// Only documents actually printed are counted.
			query.AddWhereEQ("docPRINTED", true);

			// CloseConnection makes disposing the reader close its connection too.
			using (var reader = ExecuteReader(query, CommandBehavior.CloseConnection))
			{
				// With no row the result is a fresh DataDuplexPotential with default values.
				if (!reader.Read())
					return new DataDuplexPotential();

				DataDuplexPotential result = new DataDuplexPotential();
				// Each sum is read with a default of 0, so a NULL aggregate over no rows reads as
				// 0.
				result.TotalPages = SqlHelper.GetFieldLong(reader, 0, 0);
				result.TotalSheets = SqlHelper.GetFieldLong(reader, 1, 0);
				result.OddPages = SqlHelper.GetFieldLong(reader, 2, 0);
				result.DuplexedSheets = SqlHelper.GetFieldLong(reader, 3, 0);
				// Simplex sheets are whatever sheets were not duplexed.
				result.SimplexedSheets = result.TotalSheets - result.DuplexedSheets;

				// Integer division halves pages plus odd pages, e.g. 10 pages with 2 odd gives (10
				// + 2) / 2 = 6 sheets.
				result.OptimumSheets = (result.TotalPages + result.OddPages) / 2;
				// The optimum is never allowed below the sheets already duplexed.
				if (result.DuplexedSheets > result.OptimumSheets)
					result.OptimumSheets = result.DuplexedSheets;

				// Gain is optimum minus odd pages minus duplexed sheets, e.g. 6 - 2 - 3 = 1;
				// PotentialDuplex then doubles it to 2.
				result.PotentialGain = result.OptimumSheets - result.OddPages - result.DuplexedSheets;
				result.PotentialDuplex = result.PotentialGain * 2;
				return result;
			}
		}

		/// <summary>
		/// Returns a two-slice graph: slot 0 is the selected queue or group, slot 1 is everything
		/// else within the total.
		/// </summary>
		public GraphData GraphGetDataByQueueVersusOther(StatUnit unit, bool printedOnly, SearchFiltersQuery filter)
		{
			Contract.NotNull(filter, nameof(filter));

			// At least one of queue or group is required; everything below relies on it.
			if (String.IsNullOrEmpty(filter.Queue) && String.IsNullOrEmpty(filter.QueueGroup))
				throw new ArgumentException("You must specify at least a queue or group id in the filters", nameof(filter));

			string cachingKey = null;
			bool useCaching = filter.IsCachingAllowed && this.IsGraphCacheEnabled;

			if (useCaching)
			{	// Use Caching
				// The key carries the unit name and the printed flag, so each unit is cached
				// apart.
				cachingKey = filter.GetCachingKey("graphDataByQueueVsOther-", "-" + unit + (printedOnly ? "-Printed" : String.Empty));
				var cached = GetGraphDataFromCache(cachingKey);
				if (cached != null)
				{
					if (Sioux.IsProfile) Sioux.Profile("GraphGetDataByQueueVersusOther Hit  :) " + cachingKey);
					return cached;
				}
				if (Sioux.IsProfile) Sioux.Profile("GraphGetDataByQueueVersusOther Miss :( " + cachingKey);
			}

			var result = new GraphData(2);

			string statement;
			// The unit picks the single aggregate column; LargePages counts the logical pages of
			// documents whose surface per logical page exceeds 1197.
			switch (unit)
			{
				case StatUnit.Jobs:			{ statement = "count(*)"; break; }
				case StatUnit.Sheets:		{ statement = "sum(docPAGES)"; break; }
				case StatUnit.LogicalPages:	{ statement = "sum(docLPAGES)"; break; }
				case StatUnit.ColorPages:	{ statement = "sum(docCPAGES)"; break; }
				case StatUnit.LargePages:	{ statement = "sum(CASE WHEN docSURFACE / docLPAGES > 1197 THEN docLPAGES ELSE 0 END)"; break; }
				case StatUnit.RealCost:		{ statement = "sum(docRCOST)"; break; }
				case StatUnit.Price:		{ statement = "sum(docCOST)"; break; }
				// Any unit not listed throws before a query is built.
				default:					throw new NotSupportedException(String.Format("Unsupported stat unit '{0}'", unit));
			}

			SqlSelectQuery query = SQLProxy.CreateSelectQuery(statement, StatCollector.Tables.Documents);

			// Only the dates and the printed flag constrain the total; role, station, user, type
			// and code criteria are not applied.
			if (filter.HasDateFrom) query.AddWhereGE("docDATEOPERATION", filter.DateFrom);
			if (filter.HasDateTo) query.AddWhereLE("docDATEOPERATION", filter.DateTo);
			if (printedOnly) query.AddWhereEQ("docPRINTED", true);

			// With both queue and group set, the total covers only that group and slot 1 is
			// labeled with it; with only one set, the total covers all queues and slot 1 gets no
			// label.
			if (!String.IsNullOrEmpty(filter.Queue) && !String.IsNullOrEmpty(filter.QueueGroup))
			{
				query.AddWhereEQ("docQGROUP", filter.QueueGroup, true);

				result.Values[1].Label = filter.QueueGroup;
			}

			// The total must run before the item criteria below are added, because the same query
			// object is narrowed afterwards.
			double total = ExecuteScalarDouble(query, 0.0);

			// The queue takes precedence over the group when choosing what slot 0 represents.
			if (!String.IsNullOrEmpty(filter.Queue))
			{
				query.AddWhereEQ("docQUEUE", filter.Queue, true);
				result.Values[0].Label = filter.Queue;
			}
			else if (!String.IsNullOrEmpty(filter.QueueGroup))
			{
				query.AddWhereEQ("docQGROUP", filter.QueueGroup, true);
				result.Values[0].Label = filter.QueueGroup;
			}
			else if (!String.IsNullOrEmpty(filter.Server))
			{
				query.AddWhereEQ("docQSITE", filter.Server, true);
				result.Values[0].Label = filter.Server;
			}
			else
			{
				throw new InvalidOperationException("Internal error: queue and queuegroup should not be both null!");
			}

			double item = ExecuteScalarDouble(query, 0.0);

			// If the item exceeds the total, e.g. because rows changed between the two queries,
			// total 90 and item 100 becomes total 100, so slot 1 is 0 rather than negative.
			if (total < item)
			{
				Sioux.Warning(String.Format("GraphGetDataByQueueVersusOther({0},{1}) returned inconsistent results (total {2} < item {3})", unit, filter.GetCachingKey("", ""), total, item));
				total = item;
			}

			// Slot 1 is the remainder, so the two slices always add up to the total.
			result.Values[0].Y = item;
			result.Values[1].Y = total - item;

			result.YMax = result.ComputeYMax(); // compute the optimal Max value now, it will be cached in the graph!

			if (useCaching)
			{	// Cache results
				s_graphCache.Set(cachingKey, result, filter.CachingLifeTime);
			}

			return result;
		}

		/// <summary>
		/// Returns a two-slice graph of one user, in slot 0, against all other matching users, in
		/// slot 1.
		/// </summary>
		public GraphData GraphGetDataByUserVersusOther(StatUnit unit, bool printedOnly, SearchFiltersQuery filter)
		{
			Contract.NotNull(filter, nameof(filter));

			// A user login is required; the domain is optional.
			if (String.IsNullOrEmpty(filter.UserLogin))
				throw new ArgumentException("You must specify at least a user id in the filters", nameof(filter));

			string cachingKey = null;
			bool useCaching = filter.IsCachingAllowed && this.IsGraphCacheEnabled;

			if (useCaching)
			{	// Use Caching
				cachingKey = filter.GetCachingKey("graphDataByUserVsOther-", "-" + unit + (printedOnly ? "-Printed" : String.Empty));
				var cached = GetGraphDataFromCache(cachingKey);
				if (cached != null)
				{
					if (Sioux.IsProfile) Sioux.Profile("GraphGetDataByUserVersusOther Hit  :) " + cachingKey);
					return cached;
				}
				if (Sioux.IsProfile) Sioux.Profile("GraphGetDataByUserVersusOther Miss :( " + cachingKey);
			}

			var result = new GraphData(2);

			string statement;
			switch (unit)
			{
				case StatUnit.Jobs: { statement = "count(*)"; break; }
				case StatUnit.Sheets: { statement = "sum(docPAGES)"; break; }
				case StatUnit.LogicalPages: { statement = "sum(docLPAGES)"; break; }
				case StatUnit.ColorPages: { statement = "sum(docCPAGES)"; break; }
				case StatUnit.LargePages: { statement = "sum(CASE WHEN docSURFACE / docLPAGES > 1197 THEN docLPAGES ELSE 0 END)"; break; }
				case StatUnit.RealCost: { statement = "sum(docRCOST)"; break; }
				case StatUnit.Price: { statement = "sum(docCOST)"; break; }
				default: throw new NotSupportedException(String.Format("Unsupported stat unit '{0}'", unit));
			}

			SqlSelectQuery query = SQLProxy.CreateSelectQuery(statement, StatCollector.Tables.Documents);

			// The total uses every filter criterion except role, station, user and domain, so it
			// spans all users within that scope.
			if (filter.HasDateFrom) query.AddWhereGE("docDATEOPERATION", filter.DateFrom);
			if (filter.HasDateTo) query.AddWhereLE("docDATEOPERATION", filter.DateTo);

			if (!string.IsNullOrEmpty(filter.Server)) query.AddWhereEQ("docQSITE", filter.Server, true);
			if (!string.IsNullOrEmpty(filter.QueueGroup)) query.AddWhereEQ("docQGROUP", filter.QueueGroup, true);
			if (!string.IsNullOrEmpty(filter.Queue)) query.AddWhereEQ("docQUEUE", filter.Queue, true);
			if (!string.IsNullOrEmpty(filter.Type)) query.AddWhereEQ("docTYPE", filter.Type);
			if (!string.IsNullOrEmpty(filter.Code))
			{
				if (filter.Code == "@@@NULL@@@")
				{
					query.AddWhereNULL("docCODE");
				}
				else
				{
					query.AddWhereEQ("docCODE", filter.Code);
				}
			}

			if (printedOnly) query.AddWhereEQ("docPRINTED", true);

			// The total runs before the user criteria are added to the same query object.
			double total = ExecuteScalarDouble(query, 0.0);

			if (!string.IsNullOrEmpty(filter.UserLogin))
			{
				// The domain is matched whenever it is not null, so an empty string still adds a
				// domain criterion.
				if (filter.UserDomain != null)
					query.AddWhereEQ("docDOMAIN", filter.UserDomain, true);
				query.AddWhereEQ("docUSER", filter.UserLogin);
				// Only slot 0 is labeled; slot 1 keeps no label.
				result.Values[0].Label = filter.UserLogin;
			}
			else
			{
				throw new InvalidOperationException("Internal error: filter.UserLogin should not be null!");
			}
			double item = ExecuteScalarDouble(query, 0.0);

			// Same clamp as the queue version: the remainder slot never goes negative.
			if (total < item)
			{
				Sioux.Warning(String.Format("GraphGetDataByUserVersusOther({0},{1}) returned inconsistent results (total {2} < item {3})", unit, filter.GetCachingKey("", ""), total, item));
				total = item;
			}

			result.Values[0].Y = item;
			result.Values[1].Y = total - item;

			result.YMax = result.ComputeYMax(); // compute the optimal Max value now, it will be cached in the graph!

			if (useCaching)
			{	// Cache results
				s_graphCache.Set(cachingKey, result, filter.CachingLifeTime);
			}

			return result;
		}

		public string ListUserLastDocumentsAsXML(Renvolia.Authentication.Token token, int start, int count, string sort = null)
		{
			// Builds the paged query for the token's user and renders it as XML under the
			// "LastJobs" and "Job" names.
			var query = CreateListUserLastDocumentsQuery(token, start, count, sort);
			return ExecuteXMLQuery(query, "LastJobs", "Job", false, "doc");
		}

		/// <summary>
		/// Selects every column of the token user's documents, matched on domain and name,
		/// excluding those whose status is "NotPrinted".
		/// </summary>
		private SqlSelectQuery CreateListUserLastDocumentsQuery(Renvolia.Authentication.Token token, int start, int count, string sort = null)
		{
			string statement = "*";
			SqlSelectQuery query = SQLProxy.CreateSelectQuery(statement, StatCollector.Tables.Documents);

			query.AddWhereEQ("docDOMAIN", token.Domain, true);
			query.AddWhereEQ("docUSER", token.Name);
			query.AddWhereNE("docSTATUS", "NotPrinted", true);
			// A sort is kept only if it is a plain identifier, so "docCOST" gives "docCOST DESC"
			// while "docCOST; x" falls back to "docDATEOPERATION DESC"; the order is always
			// descending.
			if (sort != null && !Regex.IsMatch(sort, "^[A-Za-z_][A-Za-z0-9_]*$")) sort = null;
			query.OrderBy = (sort ?? "docDATEOPERATION") + " DESC";
			// Start and count page the result in the query itself.
			query.Start = start;
			query.Count = count;

			return query;
		}

		/// <summary>
		/// Per-station totals for documents, pages, logical, color, large and duplex pages, cost
		/// and last use, rendered as XML.
		/// </summary>
		public string ListUserTopStationsAsXML(SearchFiltersQuery filter)
		{
			string statement = "docSTATION as 'Name'"
				+ ", count(*) as 'Docs'"
				+ ", sum(docPAGES) as 'Pages'"
				+ ", sum(docLPAGES) as 'LogicalPages'"
				+ ", sum(docCPAGES) as 'ColorPages'"
				+ ", sum(CASE WHEN docSURFACE / docLPAGES > 1197 THEN docLPAGES ELSE 0 END) as 'LargePages'"
				+ ", sum(docPAGES*docDUPLEX) as 'DuplexPages'"
				+ ", sum(docCOST) as 'Cost'"
				+ ", max(docDATEOPERATION) as 'Last'"
				;

			SqlSelectQuery query = SQLProxy.CreateSelectQuery(statement, StatCollector.Tables.Documents);

			// The WHERE criteria come from the shared helper, so the station and queue lists
			// filter the same way.
			AddListUserTopFiltersToQuery(query, filter);

			query.GroupBy = "docSTATION";
			// Stations are ordered by the LogicalPages alias, largest first.
			query.OrderBy = "'LogicalPages' DESC";

			// The XML result is cached through the filter under the "userTopStations" prefix.
			return ExecuteCachedXMLQuery(filter, "userTopStations", query, "TopStations", "Station", true);
		}

		/// <summary>
		/// Same totals as the station list, grouped by queue id and cached under "userTopQueues".
		/// </summary>
		public string ListUserTopQueuesAsXML(SearchFiltersQuery filter)
		{
			string statement = "docQUEUE as 'Id'"
				+ ", count(*) as 'Docs'"
				+ ", sum(docPAGES) as 'Pages'"
				+ ", sum(docLPAGES) as 'LogicalPages'"
				+ ", sum(docCPAGES) as 'ColorPages'"
				+ ", sum(CASE WHEN docSURFACE / docLPAGES > 1197 THEN docLPAGES ELSE 0 END) as 'LargePages'"
				+ ", sum(docPAGES*docDUPLEX) as 'DuplexPages'"
				+ ", sum(docCOST) as 'Cost'"
				+ ", max(docDATEOPERATION) as 'Last'"
				;

			SqlSelectQuery query = SQLProxy.CreateSelectQuery(statement, StatCollector.Tables.Documents);

			AddListUserTopFiltersToQuery(query, filter);

			// The grouping column must match the first selected column, docQUEUE.
			query.GroupBy = "docQUEUE";
			query.OrderBy = "'LogicalPages' DESC";

			return ExecuteCachedXMLQuery(filter, "userTopQueues", query, "TopQueues", "Queue", true);
		}

		#endregion

	}

}
