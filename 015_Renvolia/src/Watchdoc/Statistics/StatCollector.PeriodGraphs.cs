/*
 * Builds chart series from the Documents table, bucketed by hour, day, week or month, and turns
 * string date ranges into eco consumption lookups. Each graph method first looks in the shared
 * static graph cache, but only when both the filter and the collector allow caching. On a miss it
 * builds a grouped SQL select, adds every non-empty filter field as a WHERE clause and runs it. It
 * then maps each grouped row to a slot in a GraphData sized from filter.Count. After that it
 * labels every slot, sets YMax and stores the result in the cache under the same key that was
 * looked up. In every method a DateTo of DateTime.MaxValue means the range ends at the current
 * local time.
 */
namespace Renvolia.Watchdoc.Statistics
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Linq;
	using Renvolia.Charting;
	using Renvolia.Collections.Caching;
	using Renvolia.Data;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.SpoolMonitor;
	using NodaTime;
	using DB = Renvolia.Watchdoc.Statistics.StatCollector.Fields;

	public partial class StatCollector
	{

		/// <summary>
		/// Hourly series ending at filter.DateTo and covering filter.Count hours; pages, colorOnly
		/// and printed choose what is summed and which rows count.
		/// </summary>
		public GraphData GraphGetDataByHour(bool pages, bool printed, bool colorOnly, SearchFiltersQuery filter)
		{
			Contract.NotNull(filter, nameof(filter));

			string cache_key = null;
			// Both switches must be on, or the method neither reads from nor writes to
			// s_graphCache.
			bool allowCache = filter.IsCachingAllowed && IsGraphCacheEnabled;
			if (allowCache)
			{
				// The suffix encodes the pages, colorOnly and printed flags, so each combination
				// of flags gets its own cache entry for the same filter.
				cache_key = filter.GetCachingKey("graphDataByHour-", (pages ? "-Pages" : "-Jobs") + (colorOnly ? "-Color" : String.Empty) + (printed ? "-Printed" : "-All"));
				var graph = GetGraphDataFromCache(cache_key);
				if (graph != null)
				{
					if (Sioux.IsProfile) Sioux.Profile("GraphGetDataByHour Hit  :) " + cache_key);
					return graph;
				}
				if (Sioux.IsProfile) Sioux.Profile("GraphGetDataByHour Miss :( " + cache_key);
			}

			int doc_count;
			DateTime doc_to;
			DateTime displayed_from;
			doc_count = filter.Count;
			doc_to = filter.DateTo;
			if (doc_to == DateTime.MaxValue)
				doc_to = DateTime.Now;
			// The window is exactly doc_count hours long and ends at doc_to, so Count 24 with
			// doc_to at 14:30 starts the window at 14:30 the previous day.
			displayed_from = doc_to.AddHours(-doc_count);

			// The value column is chosen in a fixed order: colorOnly wins and sums color pages,
			// otherwise pages sums logical pages, otherwise rows are counted.
			// min(docDATEOPERATION) gives each hour group a real timestamp for placing the row.
			SqlSelectQuery query = SQLProxy
					.CreateSelectQuery("docCACHEYEAR, docCACHEMONTH, docCACHEDAY, docCACHEHOUR, min(docDATEOPERATION), " + (colorOnly ? "sum(docCPAGES)" : (pages ? "sum(docLPAGES)" : "count(*)")) + " as data"
					                   , Tables.Documents);

			// Filters
			if (!String.IsNullOrEmpty(filter.Role))
			{
				SearchFiltersQuery.AddRoleJoin(this, query, filter.Role);
			}
			if (!String.IsNullOrEmpty(filter.Server))
			{
				query.AddWhereEQ(DB.docQSITE, filter.Server, true);
			}
			if (!String.IsNullOrEmpty(filter.QueueGroup))
			{
				query.AddWhereEQ(DB.docQGROUP, filter.QueueGroup, true);
			}
			if (!String.IsNullOrEmpty(filter.Queue))
			{
				query.AddWhereEQ(DB.docQUEUE, filter.Queue, true);
			}
			if (!String.IsNullOrEmpty(filter.Station))
			{
				query.AddWhereEQ(DB.docSTATION, filter.Station);
			}
			if (!String.IsNullOrEmpty(filter.UserLogin))
			{
				query.AddWhereEQ(DB.docUSER, filter.UserLogin);
			}
			if (!String.IsNullOrEmpty(filter.UserDomain))
			{
				query.AddWhereEQ(DB.docDOMAIN, filter.UserDomain, true);
			}
			if (!String.IsNullOrEmpty(filter.Code))
			{
				// This marker value selects documents whose code is NULL instead of comparing
				// against the literal text.
				if (filter.Code == "@@@NULL@@@")
				{
					query.AddWhereNULL(DB.docCODE);
				}
				else
				{
					query.AddWhereEQ(DB.docCODE, filter.Code);
				}
			}
			if (!String.IsNullOrEmpty(filter.Type))
			{
				query.AddWhereEQ(DB.docTYPE, filter.Type);
			}
			if (!String.IsNullOrEmpty(filter.Finishing))
			{
				AddFinishingFilters(query, filter.Finishing);
			}
			// The hourly window is half-open, from displayed_from inclusive to doc_to exclusive,
			// while the day, week and month queries exclude the start and include the end.
			query.AddWhereGE(DB.docDATEOPERATION, displayed_from);
			query.AddWhereLT(DB.docDATEOPERATION, doc_to);
			if (colorOnly)
			{
				query.AddWhereEQ(DB.docCOLOR, true);
			}
			if (printed) //jobs
			{
				query.AddWhereEQ(DB.docPRINTED, true);
			}

			query.GroupBy = "docCACHEYEAR, docCACHEMONTH, docCACHEDAY, docCACHEHOUR";

			GraphData result = new GraphData(doc_count);
			double max = 0;

			using (DataSet set = ExecuteDataSetQuery(query))
			{
				DataTable table = set.Tables[0];
				foreach (DataRow row in table.Rows)
				{
					DateTime date = SqlHelper.ObjectToDateTime(row[4], doc_to);
					double value = SqlHelper.ObjectToLong(row[5]);

					TimeSpan delta = doc_to.Subtract(date);

					// Slots count back from the last one by whole hours before doc_to. With Count
					// 24 and doc_to 14:30, a group whose first document is at 12:10 is 2h20m back,
					// floors to 2 and lands in slot 21, and one at 14:10 lands in slot 23.
					long index = doc_count - (int)Math.Floor(delta.TotalHours) - 1;
					// The clip keeps indices within the array when a timestamp lies outside the
					// computed window.
					index = KTL.Clip(index, 0, doc_count - 1);
					result.Values[index].Y = value;

					if (value > max)
					{
						max = value;
					}
				}
			}

			for (int i = 0; i < doc_count; i++)
			{
				// Slot i is labelled with the start of its hour, displayed_from plus i hours.
				result.Values[i].Data = displayed_from.AddHours(i);
			}
			result.YMax = max;

			if (allowCache)
			{
				s_graphCache.Set(cache_key, result, filter.CachingLifeTime);
			}

			return result;
		}

		/// <summary>
		/// Daily series over filter.Count days ending at filter.DateTo, built like the hourly one
		/// but grouped on the cached year, month and day columns.
		/// </summary>
		public GraphData GraphGetDataByDay(bool pages, bool printed, bool colorOnly, SearchFiltersQuery filter)
		{
			Contract.NotNull(filter, nameof(filter));

			string cache_key = null;
			bool allowCache = filter.IsCachingAllowed && IsGraphCacheEnabled;
			if (allowCache)
			{
				cache_key = filter.GetCachingKey("graphDataByDay-", (pages ? "-Pages" : "-Jobs") + (colorOnly ? "-Color" : String.Empty) + (printed ? "-Printed" : "-All"));
				var graph = GetGraphDataFromCache(cache_key);
				if (graph != null)
				{
					if (Sioux.IsProfile) Sioux.Profile("GraphGetDataByDay Hit  :) " + cache_key);
					return graph;
				}
				if (Sioux.IsProfile) Sioux.Profile("GraphGetDataByDay Miss :( " + cache_key);
			}

			int doc_count;
			DateTime doc_from, doc_to;
			doc_count = filter.Count;
			doc_to = filter.DateTo;
			if (doc_to == DateTime.MaxValue)
				doc_to = DateTime.Now;
			doc_from = doc_to.AddDays(-doc_count);

			SqlSelectQuery query = SQLProxy
					.CreateSelectQuery("docCACHEYEAR, docCACHEMONTH, docCACHEDAY, " + (colorOnly ? "sum(docCPAGES)" : (pages ? "sum(docLPAGES)" : "count(*)")) + " as data"
					                   , Tables.Documents);

			// Filters
			if (!String.IsNullOrEmpty(filter.Role))
			{
				SearchFiltersQuery.AddRoleJoin(this, query, filter.Role);
			}
			if (!String.IsNullOrEmpty(filter.Server))
			{
				query.AddWhereEQ(DB.docQSITE, filter.Server, true);
			}
			if (!String.IsNullOrEmpty(filter.QueueGroup))
			{
				query.AddWhereEQ(DB.docQGROUP, filter.QueueGroup, true);
			}
			if (!String.IsNullOrEmpty(filter.Queue))
			{
				query.AddWhereEQ(DB.docQUEUE, filter.Queue, true);
			}
			if (!String.IsNullOrEmpty(filter.Station))
			{
				query.AddWhereEQ(DB.docSTATION, filter.Station);
			}
			if (!String.IsNullOrEmpty(filter.UserLogin))
			{
				query.AddWhereEQ(DB.docUSER, filter.UserLogin);
			}
			if (!String.IsNullOrEmpty(filter.UserDomain))
			{
				query.AddWhereEQ(DB.docDOMAIN, filter.UserDomain, true);
			}
			if (!String.IsNullOrEmpty(filter.Type))
			{
				query.AddWhereEQ(DB.docTYPE, filter.Type);
			}
			if (!String.IsNullOrEmpty(filter.Finishing))
			{
				AddFinishingFilters(query, filter.Finishing);
			}

			if (!String.IsNullOrEmpty(filter.Code))
			{
				if (filter.Code == "@@@NULL@@@")
				{
					query.AddWhereNULL(DB.docCODE);
				}
				else
				{
					query.AddWhereEQ(DB.docCODE, filter.Code);
				}
			}
			query.AddWhereGT(DB.docDATEOPERATION, doc_from);
			query.AddWhereLE(DB.docDATEOPERATION, doc_to);
			if (colorOnly)
			{
				query.AddWhereEQ(DB.docCOLOR, true);
			}

			if (printed) //jobs
			{
				query.AddWhereEQ(DB.docPRINTED, true);
			}

			query.GroupBy = "docCACHEYEAR, docCACHEMONTH, docCACHEDAY";

			GraphData result = new GraphData(doc_count);
			GraphValue[] values = result.Values; //OPTIM
			double max = 0;

			using (DataSet set = ExecuteDataSetQuery(query))
			{
				DataTable table = set.Tables[0];
				foreach (DataRow row in table.Rows)
				{
					// A group is dated at midnight of its day, built from the cached date columns,
					// with doc_to's parts passed alongside each column read.
					DateTime date = new DateTime(
						SqlHelper.ObjectToInt(row[0], doc_to.Year),
						SqlHelper.ObjectToInt(row[1], doc_to.Month),
						SqlHelper.ObjectToInt(row[2], doc_to.Day)
					);
					double value = SqlHelper.ObjectToLong(row[3]);

					TimeSpan delta = doc_to.Subtract(date);
					// Ceiling counts partial days as whole ones. With Count 7 and doc_to at 15:00
					// on June 10, a June 10 row is 0.625 days back and lands in slot 6, and a June
					// 4 row is 6.625 days back and lands in slot 0. A June 3 row is still inside
					// the window, because it starts at 15:00 on June 3, but it gives -1 and is
					// clipped to slot 0.
					long index = doc_count - (int)Math.Ceiling(delta.TotalDays);
					index = KTL.Clip(index, 0, doc_count - 1);
					values[index].Y = value;

					if (value > max) max = value;
				}
			}

			for (int i = 0; i < doc_count; i++)
			{
				// Each label is one second past the start of its day step from doc_from, so it
				// falls inside the matching 24-hour span.
				values[i].Data = doc_from.AddSeconds(86400 * i + 1);
			}
			result.YMax = max;

			if (allowCache)
			{
				s_graphCache.Set(cache_key, result, filter.CachingLifeTime);
			}

			return result;
		}

		/// <summary>
		/// Weekly series; the query window is filter.Count times 7 days ending at filter.DateTo.
		/// </summary>
		public GraphData GraphGetDataByWeek(bool pages, bool printed, bool colorOnly, SearchFiltersQuery filter)
		{
			Contract.NotNull(filter, nameof(filter));

			string cache_key = null;
			bool allowCache = filter.IsCachingAllowed && IsGraphCacheEnabled;
			if (allowCache)
			{
				cache_key = filter.GetCachingKey("graphDataByWeek-", (pages ? "-Pages" : "-Jobs") + (colorOnly ? "-Color" : String.Empty) + (printed ? "-Printed" : "-All"));
				var graph = GetGraphDataFromCache(cache_key);
				if (graph != null)
				{
					if (Sioux.IsProfile) Sioux.Profile("GraphGetDataByWeek Hit  :) " + cache_key);
					return graph;
				}
				if (Sioux.IsProfile) Sioux.Profile("GraphGetDataByWeek Miss :( " + cache_key);
			}

			int doc_count;
			DateTime doc_from, doc_to;
			doc_count = filter.Count;
			doc_to = filter.DateTo;
			if (doc_to == DateTime.MaxValue)
				doc_to = DateTime.Now;
			doc_from = doc_to.AddDays(-(doc_count * 7));

			// The week number comes from a database-specific expression supplied by
			// SQLProxy.KeywordWeek, and the same expression is repeated in GroupBy so that the
			// select and the grouping agree.
			SqlSelectQuery query = SQLProxy
					.CreateSelectQuery("docCACHEYEAR, " + SQLProxy.KeywordWeek(DB.docDATEOPERATION) + ", " + (colorOnly ? "sum(docCPAGES)" : (pages ? "sum(docLPAGES)" : "count(*)")) + " as data"
					                   , Tables.Documents);

			// Filters
			if (!String.IsNullOrEmpty(filter.Role))
			{
				SearchFiltersQuery.AddRoleJoin(this, query, filter.Role);
			}
			if (!String.IsNullOrEmpty(filter.Server))
			{
				query.AddWhereEQ(DB.docQSITE, filter.Server, true);
			}
			if (!String.IsNullOrEmpty(filter.QueueGroup))
			{
				query.AddWhereEQ(DB.docQGROUP, filter.QueueGroup, true);
			}
			if (!String.IsNullOrEmpty(filter.Queue))
			{
				query.AddWhereEQ(DB.docQUEUE, filter.Queue, true);
			}
			if (!String.IsNullOrEmpty(filter.Station))
			{
				query.AddWhereEQ(DB.docSTATION, filter.Station);
			}
			if (!String.IsNullOrEmpty(filter.UserLogin))
			{
				query.AddWhereEQ(DB.docUSER, filter.UserLogin);
			}
			if (!String.IsNullOrEmpty(filter.UserDomain))
			{
				query.AddWhereEQ(DB.docDOMAIN, filter.UserDomain, true);
			}
			if (!String.IsNullOrEmpty(filter.Type))
			{
				query.AddWhereEQ(DB.docTYPE, filter.Type);
			}
			if (!String.IsNullOrEmpty(filter.Finishing))
			{
				AddFinishingFilters(query, filter.Finishing);
			}
			if (!String.IsNullOrEmpty(filter.Code))
			{
				if (filter.Code == "@@@NULL@@@")
				{
					query.AddWhereNULL(DB.docCODE);
				}
				else
				{
					query.AddWhereEQ(DB.docCODE, filter.Code);
				}
			}
			query.AddWhereGT(DB.docDATEOPERATION, doc_from);
			query.AddWhereLE(DB.docDATEOPERATION, doc_to);
			if (colorOnly)
			{
				query.AddWhereEQ(DB.docCOLOR, true);
			}
			if (printed) //jobs
			{
				query.AddWhereEQ(DB.docPRINTED, true);
			}

			query.GroupBy = "docCACHEYEAR, " + SQLProxy.KeywordWeek(DB.docDATEOPERATION);

			GraphData result = new GraphData(doc_count);
			GraphValue[] values = result.Values; //OPTIM
			double max = 0;

			using (DataSet set = ExecuteDataSetQuery(query))
			{
				DataTable table = set.Tables[0];
				foreach (DataRow row in table.Rows)
				{
					// Slots here are indexed by the week number the database returns, not by
					// distance from doc_to: week 1 goes to slot 0. Week numbers above the slot
					// count are clipped into the last slot.
					int index = SqlHelper.ObjectToInt(row[1]) - 1;
					index = KTL.Clip(index, 0, values.Length - 1);

					double value = SqlHelper.ObjectToLong(row[2]);
					values[index].Y = value;
					if (value > max)
					{
						max = value;
					}
				}
			}

			for (int i = 0; i < doc_count; i++)
			{
				// Labels are the week numbers 1 to doc_count, which matches the indexing above.
				values[i].Data = i + 1;
			}
			result.YMax = max;

			if (allowCache)
			{
				s_graphCache.Set(cache_key, result, filter.CachingLifeTime);
			}

			return result;
		}

		/// <summary>
		/// Monthly series whose value column depends on contentType: page sum, cost sum, row count
		/// or distinct user count. colorOnly still overrides it with the color page sum.
		/// </summary>
		public GraphData GraphGetDataByMonth(GraphContentType contentType, bool printed, bool colorOnly, SearchFiltersQuery filter)
		{
			Contract.NotNull(filter, nameof(filter));

			//Restore from cache
			string cache_key = null;
			bool allowCache = filter.IsCachingAllowed && IsGraphCacheEnabled;
			if (allowCache)
			{
				// Any contentType other than Cost, Documents or Pages is tagged -Users, which
				// matches the distinct-user fallback in valueSql.
				cache_key = filter.GetCachingKey("graphDataByMonth-", ((contentType == GraphContentType.Cost)
						? "-Cost"
						: ((contentType == GraphContentType.Documents) ? "-Jobs" : ((contentType == GraphContentType.Pages) ? "-Pages" : "-Users")))
				                                                      + (colorOnly ? "-Color" : String.Empty) + (printed ? "-Printed" : "-All"));
				var graph = GetGraphDataFromCache(cache_key);
				if (graph != null)
				{
					if (Sioux.IsProfile) Sioux.Profile("GraphGetDataByMonth Hit  :) " + cache_key);
					return graph;
				}
				if (Sioux.IsProfile) Sioux.Profile("GraphGetDataByMonth Miss :( " + cache_key);
			}

			string logon = filter.UserLogin;
			string server = filter.Server;
			string queueGroup = filter.QueueGroup;
			string queue = filter.Queue;
			string station = filter.Station;
			string type = filter.Type;
			string code = filter.Code;

			DateTime currentTime = filter.DateTo;
			if (currentTime == DateTime.MaxValue)
			{
				currentTime = DateTime.Now;
			}


			int graphCount = filter.Count;
			DateTime minDate = filter.DateFrom;
			// With a non-zero Count the window runs back that many months from currentTime, and
			// DateFrom is ignored.
			if (graphCount != 0)
			{
				minDate = currentTime.AddMonths(-graphCount);
			}
			else
			{
				// A Count of 0 means the range starts at DateFrom, and the months are counted
				// across years. DateFrom in February and currentTime in June of the same year give
				// 6 - 2 + 1 = 5 slots.
				graphCount = (currentTime.Year - minDate.Year) * 12 + currentTime.Month - minDate.Month + 1;
			}


			// The value column is picked in this order: colorOnly, Pages, Cost, Documents, and
			// otherwise the number of distinct users.
			string valueSql = colorOnly ? "sum(docCPAGES)" : (contentType == GraphContentType.Pages ? "sum(docLPAGES)" : (contentType == GraphContentType.Cost ? "SUM(docRCOST)" : (contentType == GraphContentType.Documents ? "count(*)" : "COUNT(DISTINCT docUSER)")));

			var query = SQLProxy.CreateSelectQuery("docCACHEYEAR, docCACHEMONTH, " + valueSql + " as data", Tables.Documents);

			// Filters
			if (!String.IsNullOrEmpty(filter.Role))
			{
				SearchFiltersQuery.AddRoleJoin(this, query, filter.Role);
			}
			if (!String.IsNullOrEmpty(server))
			{
				query.AddWhereEQ(DB.docQSITE, server, true);
			}
			if (!String.IsNullOrEmpty(queueGroup))
			{
				query.AddWhereEQ(DB.docQGROUP, queueGroup, true);
			}
			if (!String.IsNullOrEmpty(queue))
			{
				query.AddWhereEQ(DB.docQUEUE, queue, true);
			}
			if (!String.IsNullOrEmpty(station))
			{
				query.AddWhereEQ(DB.docSTATION, station);
			}
			if (!String.IsNullOrEmpty(logon))
			{
				query.AddWhereEQ(DB.docUSER, logon);
			}
			if (!String.IsNullOrEmpty(filter.UserDomain))
			{
				query.AddWhereEQ(DB.docDOMAIN, filter.UserDomain, true);
			}

			if (!String.IsNullOrEmpty(code))
			{
				if (code == "@@@NULL@@@")
				{
					query.AddWhereNULL(DB.docCODE);
				}
				else
				{
					query.AddWhereEQ(DB.docCODE, code);
				}
			}

			if (!String.IsNullOrEmpty(type))
			{
				query.AddWhereEQ(DB.docTYPE, type);
			}

			if (!String.IsNullOrEmpty(filter.Finishing))
			{
				AddFinishingFilters(query, filter.Finishing);
			}
			query.AddWhereGT(DB.docDATEOPERATION, minDate);
			query.AddWhereLE(DB.docDATEOPERATION, currentTime);
			if (colorOnly)
			{
				query.AddWhereEQ(DB.docCOLOR, true);
			}
			if (printed) //jobs
			{
				query.AddWhereEQ(DB.docPRINTED, true);
			}

			query.GroupBy = "docCACHEYEAR, docCACHEMONTH";

			using (DataSet set = ExecuteDataSetQuery(query))
			{
				GraphData graph = new GraphData(graphCount);
				GraphValue[] values = graph.Values;

				DataTable table = set.Tables[0];
				foreach (DataRow row in table.Rows)
				{
					// Each group is dated on the first of its cached month, with currentTime's
					// year and month 1 passed alongside the column reads.
					var date = new DateTime(SqlHelper.ObjectToInt(row[0], currentTime.Year),
					                        SqlHelper.ObjectToInt(row[1], 1), 1);
					double value = SqlHelper.ObjectToLong(row[2]);
					// Months back from currentTime, counting the year difference.
					// With currentTime in June and 12 slots, a November row of the previous year
					// gives 12 - 5 = 7 and lands in slot 4, and a June row lands in slot 11. Values
					// outside the slot range are clamped to the ends.
					int index = (currentTime.Year - date.Year) * 12 + currentTime.Month - date.Month;
					// A negative distance, from a month later than currentTime's month, is shifted
					// by a year. With currentTime in June, an August row gives -2, becomes 10, and
					// then counts as 10 months back.
					if (index < 0)
					{
						index += 12;
					}
					index = graphCount - index - 1;
					if (index < 0)
					{
						index = 0;
					}
					if (index >= graphCount)
					{
						index = (graphCount - 1);
					}
					values[index].Y = value;
				}

				for (int idx = 0; idx < graphCount; idx++)
				{
					// Each label is the day after KTL.LastDayInMonth of minDate advanced by idx
					// months.
					values[idx].Data = KTL.LastDayInMonth(minDate.AddMonths(idx)).AddDays(1);
				}
				// YMax is computed from the filled values by GraphData, not tracked while rows are
				// read as in the other methods.
				graph.YMax = graph.ComputeYMax();

				if (allowCache)
				{
					s_graphCache.Set(cache_key, graph, filter.CachingLifeTime);
				}

				return graph;
			}
		}

		#region Eco Consumptions methods

		/// <summary>
		/// Fetch all the consumption infos from a selected period of time
		/// </summary>
		/// <param name="date_from">start time</param>
		/// <param name="date_to">end time</param>
		/// <returns>List of app + consumption (KWh, CO2)</returns>
		internal List<SpoolMonitor.EcoEstimator.AppConsumption> GetAppConsumptions(string date_from, string date_to)
		{
			Contract.NotNullOrEmpty(date_from, nameof(date_from));
			DateTime dateFrom = StringConverters.ParseDateTime(date_from);
			DateTime dateTo = string.IsNullOrEmpty(date_to) ? DateTime.Now : StringConverters.ParseDateTime(date_to);
			return GetAppsConsumption(dateFrom, dateTo);
		}

		/// <summary>
		/// Same parsing rules as GetAppConsumptions, then the call goes to the DateTime overload of
		/// the same name.
		/// </summary>
		internal SpoolMonitor.EcoEstimator.Consumptions GetConsumptionsLight(string date_from, string date_to)
		{
			Contract.NotNullOrEmpty(date_from, nameof(date_from));
			DateTime dateFrom = StringConverters.ParseDateTime(date_from);
			DateTime dateTo = string.IsNullOrEmpty(date_to) ? DateTime.Now : StringConverters.ParseDateTime(date_to);
			return GetConsumptionsLight(dateFrom, dateTo);
		}

		#endregion
	}
}
