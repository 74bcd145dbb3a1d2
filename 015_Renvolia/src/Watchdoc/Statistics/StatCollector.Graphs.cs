/*
 * Turns statistics and document tables into arrays and series for charts. Each public method
 * builds a filtered SQL select through SQLProxy and runs it. It then folds the rows into
 * fixed-size buckets: per timeslot, per hour or quarter-hour, or per day-of-year and quarter-hour.
 * GraphGetDailyErrors and GraphGetDailyUsages first look in s_graphCache under a key derived from
 * the filter, and store their result there after a miss when the filter allows caching.
 * CreateJobsByDateQuery and AddFinishingFilters build a job query whose final shape depends on the
 * database version and engine.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Renvolia;
using Renvolia.Collections.Caching;
using Renvolia.Data;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;
using Renvolia.Watchdoc.Logging;

namespace Renvolia.Watchdoc.Statistics
{
	using Renvolia.Charting;

	partial class StatCollector
	{

		/// <summary>Construit un tableau d'état des compteurs pendant une tranche de temps donnée</summary>
		public long[,] GraphGetStatusCounters(string tableName, string[] fields, string serverId, string queueId, string groupId, Timeslot fromSlot, Timeslot toSlot, PrecisionLevel scale, bool lowpass, bool fillholes, bool computeUnique)
		{

			Contract.NotNull(fields, nameof(fields));
			if (fields.Length == 0)
			{
				throw new ArgumentException("fields cannot be empty!", nameof(fields));
			}
			// A scale of 0 is accepted alongside Crunch and Archive. It is passed unchanged as the
			// cntLEVEL filter.
			if (scale != 0 && scale != PrecisionLevel.Crunch && scale != PrecisionLevel.Archive)

			{
				throw new ArgumentException("Invalid timeslot level '" + scale + "'", nameof(scale));
			}

			// The range is inclusive, e.g. slots 10 to 13 give 4 rows; row 0 is fromSlot.
			int slotCount = toSlot.Value - fromSlot.Value + 1;
			int fieldCount = fields.Length;

			// Column 0 of each result row is the timeslot, and columns 1..fieldCount follow the
			// order of fields. The loop below relies on that order.
			SqlSelectQuery q = SQLProxy.CreateSelectQuery("cntTIMESLOT, " + string.Join(", ", fields), tableName);
			q.AddWhereGE("cntTIMESLOT", fromSlot.Value);
			q.AddWhereLE("cntTIMESLOT", toSlot.Value);
			q.AddWhereEQ("cntLEVEL", (int)scale);
			if (!string.IsNullOrEmpty(queueId))
			{
				q.AddWhereEQ("cntQUEUE", queueId, true);
			}
			if (!string.IsNullOrEmpty(groupId))
			{
				q.AddWhereEQ("cntQGROUP", groupId, true);
			}
			if (!string.IsNullOrEmpty(serverId))
			{
				q.AddWhereEQ("cntSERVER", serverId, true);
			}

			if (Sioux.IsDebug && IsDebugStats)
			{
				Sioux.Debug("GraphGetStatusCounters: " + q);
			}

			DataSet ds = ExecuteDataSetQuery(q);
			long[,] data = new long[slotCount, fieldCount];
			// Every cell starts negative. Later steps treat any negative cell as "no data", which
			// keeps missing slots apart from real zero counts.
			KTL.FillArray2(data, -1L);
			DataTable dataTable = ds.Tables[0];
			foreach (DataRow dataRow in dataTable.Rows)
			{
				int slot = SqlHelper.ObjectToInt(dataRow[0], 0);
				// The SQL already bounds the slot, but this check keeps the array index inside
				// 0..slotCount-1 even for unexpected rows.
				if (slot < fromSlot.Value || slot > toSlot.Value)
				{
					continue;
				}
				slot -= fromSlot.Value;
				for (int j = 1; j <= fieldCount; j++)
				{
					// In unique mode a cell holds the string's hash widened from uint, so it is
					// never negative unless the value was null. A later row for the same slot
					// overwrites an earlier one instead of adding to it.
					if (computeUnique)
					{
						string value = SqlHelper.ObjectToString(dataRow[j]);
						if (value == null)
						{
							data[slot, j - 1] = -1L;
							continue;
						}
						data[slot, j - 1] = (uint)value.GetHashCode();
					}
					else
					{
						long count = SqlHelper.ObjectToLong(dataRow[j], -1L);
						long previous = data[slot, j - 1];
						// Several rows can share a slot, e.g. one per queue or server when those
						// filters are empty. Their non-negative counts are summed, so 3 then 4
						// give 7, and negative or null counts leave the cell unchanged.
						if (count >= 0)
						{
							data[slot, j - 1] = ((previous >= 0) ? (previous + count) : count);
						}
					}
				}
			}
			// Adds a quarter of each slot's value into the next slot. Walking downward means
			// data[row] has not yet been changed when it is read. Example: [8, 4] becomes [8, 6].
			// A pair is skipped if either cell is missing.
			if (lowpass && !computeUnique)
			{
				// ReSharper disable LoopCanBeConvertedToQuery
				for (int row = slotCount - 2; row >= 0; row--)
				{
					for (int k = 0; k < fieldCount; k++)
					{
						if (data[row + 1, k] >= 0 && data[row, k] >= 0)
						{
							ref long reference = ref data[row + 1, k];
							reference += data[row, k] >> 2;
						}
					}
				}
				// ReSharper restore LoopCanBeConvertedToQuery
			}
			if (!fillholes)
			{
				return data;
			}

			// Carries the last known value forward into missing slots per field, e.g. [-1, 5, -1,
			// 7] becomes [-1, 5, 5, 7]. Leading holes stay negative because last starts from row
			// 0.
			for (int m = 0; m < fieldCount; m++)
			{
				long last = data[0, m];
				for (int n = 1; n < slotCount; n++)
				{
					if (data[n, m] < 0)
					{
						data[n, m] = last;
					}
					else
					{
						last = data[n, m];
					}
				}
			}
			return data;
		}

		/// <summary>
		/// Counts incidents per time of day and incident type, optionally from the cache. Each
		/// point's Data is a fixed date that carries only hour and minute, Y is the count and X is
		/// the incTYPE value.
		/// </summary>
		public GraphData GraphGetDailyErrors(bool perMinute, SearchFiltersQuery filter)
		{
			Contract.NotNull(filter, nameof(filter));

			if (filter.DateFrom > filter.DateTo)
			{
				throw new ArgumentException("DateFrom cannot be after DateTo!", nameof(filter));
			}

			// The same string is used as select columns and as GROUP BY. In quarter mode the
			// minute column is the bucket number, which is scaled back to a minute below.
			string what = (perMinute ? "incCACHEHOUR, incCACHEMINUTE" : "incCACHEHOUR, incCACHEMINUTE/15") + ", incTYPE";

			SqlSelectQuery q = SQLProxy.CreateSelectQuery("count(*), " + what, Tables.Incidents);
			if (filter.HasDateFrom)
			{
				q.AddWhereGE("incDATE", filter.DateFrom);
			}
			if (filter.HasDateTo)
			{
				q.AddWhereLT("incDATE", filter.DateTo);
			}
			if (!string.IsNullOrEmpty(filter.Server))
			{
				q.AddWhereEQ("incQSITE", filter.Server, true);
			}
			if (!string.IsNullOrEmpty(filter.QueueGroup))
			{
				q.AddWhereEQ("incQGROUP", filter.QueueGroup, true);
			}
			if (!string.IsNullOrEmpty(filter.Queue))
			{
				q.AddWhereEQ("incQUEUE", filter.Queue, true);
			}
			if (!string.IsNullOrEmpty(filter.Station))
			{
				q.AddWhereEQ("incSTATION", filter.Station);
			}
			if (!string.IsNullOrEmpty(filter.UserLogin))
			{
				// Login matches users stored as "anything\login", and the domain matches
				// "domain\anything". When both are set, both LIKE conditions are added.
				q.AddWhereLK("incUSER", "%\\" + filter.UserLogin);
			}
			if (!string.IsNullOrEmpty(filter.UserDomain))
			{
				q.AddWhereLK("incUSER", filter.UserDomain + "\\%");
			}

			q.GroupBy = what;
			GraphData graphData;

			string cacheKey = null;
			// The key combines the filter with the hour/minute suffix, so the two granularities
			// are cached apart. A hit returns the cached object itself.
			var cached = filter.IsCachingAllowed && IsGraphCacheEnabled;
			if (cached)
			{ //cache management
				cacheKey = filter.GetCachingKey("graphDailyErrors-", perMinute ? "-Minute" : "-Hour");
				graphData = GetGraphDataFromCache(cacheKey);
				if (graphData != null)
				{
					if (Sioux.IsProfile)
					{
						Sioux.Profile("GraphGetDailyErrors Hit  :) " + cacheKey);
					}
					// In cache
					return graphData;
				}
				if (Sioux.IsProfile)
				{
					Sioux.Profile("GraphGetDailyErrors Miss :( " + cacheKey);
				}
			}


			using (DataSet ds = ExecuteDataSetQuery(q))
			{
				DataTable dataTable = ds.Tables[0];
				graphData = new GraphData(dataTable.Rows.Count);
				int i = 0;
				foreach (DataRow dataRow in dataTable.Rows)
				{
					long  y = SqlHelper.ObjectToLong(dataRow[0], 0);
					int hour = SqlHelper.ObjectToInt(dataRow[1], 0);
					int minute = SqlHelper.ObjectToInt(dataRow[2], 0);
					if (!perMinute)
					{
						// Turns a quarter bucket back into its first minute, e.g. bucket 2 becomes
						// minute 30.
						minute *= 15;
					}
					long x = SqlHelper.ObjectToLong(dataRow[3], 0);
					// Only the time of day matters here. The constant date lets points from
					// different days share the same time axis.
					var date = new DateTime(1978, 9, 22, hour, minute, 0);
					graphData.Values[i].Data = date;
					graphData.Values[i].Y = y;
					graphData.Values[i].X = x;
					i++;
				}
			}
			graphData.YMax = graphData.ComputeYMax();
			if (cached)
			{
				// Stored only after the query and YMax are complete, so a later hit gets a
				// finished series.
				s_graphCache.Set(cacheKey, graphData, filter.CachingLifeTime);
			}
			return graphData;
		}

		/// <summary>
		/// Builds a 366 by 96 heat map of printed documents: day of year against quarter-hour of
		/// the day, with the chosen stat unit as the cell value. Only the "year" period is
		/// accepted; any other value throws.
		/// </summary>
		public GraphCollection GraphGetHMapUsage(StatUnit unit, string period, SearchFiltersQuery filter)
		{
			Contract.NotNull(filter, nameof(filter));

			if (filter.DateFrom > filter.DateTo)
			{
				throw new ArgumentException("date_from cannot be posterior to date_to!", nameof(filter));
			}
			if (period != "year")
			{
				throw new NotImplementedException($"Period '{period}' not implemented");
			}

			string minute = "(" + SQLProxy.KeywordMinute("docDATEOPERATION") + "/15)";
			if (SQLProxy.IsSQLite)
			{ // needed for SQLite (black magic!)
				minute = "round" + minute;
			}

			// x is the day of year, y the hour and z the quarter within the hour. They are read
			// below by position, not by alias.
			string what = SQLProxy.KeywordDayOfYear("docDATEOPERATION") + " as 'x', " + SQLProxy.KeywordHour("docDATEOPERATION") + " as 'y', " + minute + " as 'z', ";
			what += GetStatUnitQuery(unit) + " as 'data'";

			var q = SQLProxy.CreateSelectQuery(what, Tables.Documents);
			if (filter.DateFrom != DateTime.MinValue)
			{
				q.AddWhereGE("docDATEOPERATION", filter.DateFrom);
			}
			if (filter.DateTo != DateTime.MaxValue)
			{
				q.AddWhereLT("docDATEOPERATION", filter.DateTo);
			}
			if (!string.IsNullOrEmpty(filter.Server))
			{
				q.AddWhereEQ("docQSITE", filter.Server, true);
			}
			if (!string.IsNullOrEmpty(filter.QueueGroup))
			{
				q.AddWhereEQ("docQGROUP", filter.QueueGroup, true);
			}
			if (!string.IsNullOrEmpty(filter.Queue))
			{
				q.AddWhereEQ("docQUEUE", filter.Queue, true);
			}
			if (!string.IsNullOrEmpty(filter.Station))
			{
				q.AddWhereEQ("docSTATION", filter.Station);
			}
			if (!string.IsNullOrEmpty(filter.UserLogin))
			{
				q.AddWhereEQ("docUSER", filter.UserLogin);
			}
			if (!string.IsNullOrEmpty(filter.UserDomain))
			{
				q.AddWhereEQ("docDOMAIN", filter.UserDomain, true);
			}
			if (!string.IsNullOrEmpty(filter.Code))
			{
				// This special code value asks for documents with no billing code instead of an
				// equality match.
				if (filter.Code == "@@@NULL@@@")
				{
					q.AddWhereNULL("docCODE");
				}
				else
				{
					q.AddWhereEQ("docCODE", filter.Code);
				}
			}
			if (!string.IsNullOrEmpty(filter.Type))
			{
				q.AddWhereEQ("docTYPE", filter.Type, true);
			}
			// Only documents marked as printed count toward the map.
			q.AddWhereEQ("docPRINTED", 1);
			q.GroupBy = SQLProxy.KeywordDayOfYear("docDATEOPERATION") + ", " + SQLProxy.KeywordHour("docDATEOPERATION") + ", " + minute;
			using var dr = ExecuteReader(q, CommandBehavior.CloseConnection);
			const int nx = 366;
			const int ny = 96;

			var points = new long[nx, ny];
			while (dr.Read())
			{
				int xValue = SqlHelper.ObjectToInt(dr[0], 0);
				// Hour and quarter are merged into one quarter-hour index, e.g. 13 h quarter 2
				// gives 13*4+2 = 54, within 0..95.
				int yValue = SqlHelper.ObjectToInt(dr[1], 0) * 4 + SqlHelper.ObjectToInt(dr[2], 0);
				int data = SqlHelper.ObjectToInt(dr[3], 0);
				// Day of year is 1-based, so it maps to column xValue-1. Rows with a day or
				// quarter-hour outside the grid are dropped.
				if (xValue <= 0 || xValue > nx)
				{
					continue;
				}
				if (yValue < 0 || yValue >= ny)
				{
					continue;
				}
				// Adds instead of assigning, because the same day of year from different years
				// lands in the same cell when the date range spans years.
				points[xValue - 1, yValue] += data;
			}
			return new GraphCollection(points, false);
		}

		/// <summary>
		/// Returns three series on one time-of-day axis: all jobs or pages, printed ones, and color
		/// printed ones. They share one YMax so they can be drawn on the same scale.
		/// </summary>
		public (GraphData, GraphData, GraphData) GraphGetDailyUsages(SearchFiltersQuery filter, bool pages, bool perMinute)
		{

			Contract.NotNull(filter, nameof(filter));

			GraphData graphData = null;
			GraphData printedData = null;
			GraphData colorData = null;

			string cacheKeyParam = null;
			var cached = filter.IsCachingAllowed && IsGraphCacheEnabled;
			if (cached)
			{ //cache management
				// All three series are cached under one base key with a suffix each. The cache
				// counts as a hit only when all three are present, otherwise everything is
				// recomputed.
				cacheKeyParam = filter.GetCachingKey("graphDailyUsages-", (pages ? "-Pages" : "-Jobs") + (perMinute ? "-Minutes" : "-Hours"));
				graphData = GetGraphDataFromCache(cacheKeyParam + "-All");
				printedData = GetGraphDataFromCache(cacheKeyParam + "-Printed");
				colorData = GetGraphDataFromCache(cacheKeyParam + "-Color");
				if (graphData != null && printedData != null && colorData != null)
				{
					if (Sioux.IsProfile)
					{
						Sioux.Profile("GraphGetDailyUsages Hit  :) " + cacheKeyParam);
					}

					// En cache
					return (graphData, printedData, colorData);
				}
				if (Sioux.IsProfile)
				{
					Sioux.Profile("GraphGetDailyUsages Miss :( " + cacheKeyParam);
				}
			}

			// This date check runs only after a cache miss, so a cached result can be returned
			// without it.
			if (filter.DateFrom > filter.DateTo)
			{
				throw new ArgumentException("date_from cannot be posterior to date_to!", nameof(filter));
			}

			// In minute mode the first column is minutes since midnight, e.g. 13:47 gives 827. It
			// is grouped by hour and minute and bucketed into quarters below.
			string selectColumns = (perMinute ? "docCACHEHOUR*60+" + SQLProxy.KeywordMinute("docDATEOPERATION") + ", " : "docCACHEHOUR, ");
			if (pages)
			{
				// Multiplying by docPRINTED keeps only printed documents in the second and third
				// sums. The third sums docCPAGES in page mode, or counts color jobs in job mode.
				selectColumns += "sum(docLPAGES) as data1, sum(docPRINTED*docLPAGES) as data2, sum(docPRINTED*docCPAGES) as data3";
			}
			else
			{
				selectColumns += "count(*) as data1, sum(docPRINTED) as data2, sum(docCOLOR*docPRINTED) as data3";
			}

			var q = SQLProxy.CreateSelectQuery(selectColumns, Tables.Documents);
			if (filter.DateFrom != DateTime.MinValue)
			{
				q.AddWhereGE("docDATEOPERATION", filter.DateFrom);
			}
			if (filter.DateTo != DateTime.MaxValue)
			{
				q.AddWhereLT("docDATEOPERATION", filter.DateTo);
			}
			if (!string.IsNullOrEmpty(filter.Server))
			{
				q.AddWhereEQ("docQSITE", filter.Server, true);
			}
			if (!string.IsNullOrEmpty(filter.QueueGroup))
			{
				q.AddWhereEQ("docQGROUP", filter.QueueGroup, true);
			}
			if (!string.IsNullOrEmpty(filter.Queue))
			{
				q.AddWhereEQ("docQUEUE", filter.Queue, true);
			}
			if (!string.IsNullOrEmpty(filter.Station))
			{
				q.AddWhereEQ("docSTATION", filter.Station);
			}
			if (!string.IsNullOrEmpty(filter.UserLogin))
			{
				q.AddWhereEQ("docUSER", filter.UserLogin);
			}
			if (!string.IsNullOrEmpty(filter.UserDomain))
			{
				q.AddWhereEQ("docDOMAIN", filter.UserDomain, true);
			}
			if (!string.IsNullOrEmpty(filter.Type))
			{
				q.AddWhereEQ("docTYPE", filter.Type);
			}
			if (!string.IsNullOrEmpty(filter.Code))
			{
				if (filter.Code == "@@@NULL@@@")
				{
					q.AddWhereNULL("docCODE");
				}
				else
				{
					q.AddWhereEQ("docCODE", filter.Code);
				}
			}
			q.GroupBy = perMinute ? "docCACHEHOUR, " + SQLProxy.KeywordMinute("docDATEOPERATION") : "docCACHEHOUR";

			// 96 quarter-hour buckets or 24 hourly buckets. Results outside these ranges are
			// clamped below.
			graphData = new GraphData(perMinute ? 96 : 24);
			printedData = new GraphData(perMinute ? 96 : 24);
			colorData = new GraphData(perMinute ? 96 : 24);

			using (DataSet ds = ExecuteDataSetQuery(q))
			{
				DataTable dataTable = ds.Tables[0];
				long yMax = 0;
				foreach (DataRow dataRow in dataTable.Rows)
				{
					long index = SqlHelper.ObjectToLong(dataRow[0], 0);
					if (perMinute)
					{
						// Minutes since midnight become a quarter-hour index, e.g. 827/15 = 55.
						// Out-of-range indices are clamped to 0 or 95, as hourly ones are to 0 or
						// 23.
						index /= 15;
						if (index < 0)
						{
							index = 0;
						}
						else if (index > 95)
						{
							index = 95;
						}
					}
					else if (index < 0)
					{
						index = 0;
					}
					else if (index > 23)
					{
						index = 23;
					}
					long value = SqlHelper.ObjectToLong(dataRow[1], 0);
					graphData.Values[index].Y += value;
					// Up to 15 minute rows fall into one bucket. Reading back the accumulated
					// total lets yMax track the bucket sum rather than a single row.
					value = (long)graphData.Values[index].Y;
					if (value > yMax)
					{
						yMax = value;
					}
					graphData.Values[index].Y = value;
					value = SqlHelper.ObjectToLong(dataRow[2], 0);
					printedData.Values[index].Y += value;
					value = (long)printedData.Values[index].Y;
					if (value > yMax)
					{
						yMax = value;
					}
					printedData.Values[index].Y = value;
					value = SqlHelper.ObjectToLong(dataRow[3], 0);
					colorData.Values[index].Y += value;
					value = (long)colorData.Values[index].Y;
					if (value > yMax)
					{
						yMax = value;
					}
					colorData.Values[index].Y = value;
				}

				// One maximum across all three series.
				graphData.YMax = yMax;
				printedData.YMax = yMax;
				colorData.YMax = yMax;
			}
			if (cached)
			{
				s_graphCache.Set(cacheKeyParam + "-All", graphData, filter.CachingLifeTime);
				s_graphCache.Set(cacheKeyParam + "-Printed", printedData, filter.CachingLifeTime);
				s_graphCache.Set(cacheKeyParam + "-Color", colorData, filter.CachingLifeTime);
			}

			return (graphData, printedData, colorData);
		}

		/// <summary>
		/// Reads a "|"-separated list of finishing tokens, compared without case. A leading "!"
		/// asks for the flag to be false, and unknown tokens add nothing. Every recognised token
		/// adds its own condition, so "color|!color" adds both.
		/// </summary>
		private void AddFinishingFilters(SqlSelectQuery query, string filterFinishing)
		{
			if (string.IsNullOrEmpty(filterFinishing))
			{
				return;
			}
			string[] finishings = filterFinishing.Split('|');
			foreach (string finishing in finishings)
			{
				switch (finishing.ToLowerInvariant())
				{
					case "color":
						query.AddWhereEQ("docCOLOR", true);
						break;
					case "!color":
						query.AddWhereEQ("docCOLOR", false);
						break;
					case "duplex":
						query.AddWhereEQ("docDUPLEX", true);
						break;
					case "!duplex":
						query.AddWhereEQ("docDUPLEX", false);
						break;
					case "stapled":
						query.AddWhereEQ("docSTAPLED", true);
						break;
					case "!stapled":
						query.AddWhereEQ("docSTAPLED", false);
						break;
					case "economode":
						query.AddWhereEQ("docECONOMODE", true);
						break;
					case "!economode":
						query.AddWhereEQ("docECONOMODE", false);
						break;
					case "folded":
						query.AddWhereEQ("docFOLDED", true);
						break;
					case "!folded":
						query.AddWhereEQ("docFOLDED", false);
						break;
				}
			}
		}

		/// <summary>
		/// Builds the job query for a filter. It returns either the filtered select itself or, for
		/// hierarchical billing codes, an outer select over a union of two variants of it.
		/// </summary>
		private SqlSelectQuery CreateJobsByDateQuery(string what, SearchFiltersQuery filter)
		{
			var q = SQLProxy.CreateSelectQuery(what, Tables.Documents);
			if (!string.IsNullOrEmpty(filter.Queue))
			{
				// From database version 42 on, a queue filter can also match jobs redirected from
				// that queue.
				if (filter.IncludeRedirectedFrom && DatabaseVersion >= StatDbVersion.Version42)
				{
					q.AddWhereOR(
						q.GetWhereEQ("docQUEUE", filter.Queue, true),
						q.GetWhereEQ("docREDIRECTED", filter.Queue, true)
					);
				}
				else
				{
					q.AddWhereEQ("docQUEUE", filter.Queue, true);
				}
			}
			if (!string.IsNullOrEmpty(filter.Server))
			{
				q.AddWhereEQ("docQSITE", filter.Server, true);
			}
			if (!string.IsNullOrEmpty(filter.QueueGroup))
			{
				q.AddWhereEQ("docQGROUP", filter.QueueGroup, true);
			}
			if (filter.HasDateFrom)
			{
				q.AddWhereGE("docDATEOPERATION", filter.DateFrom);
			}
			if (filter.HasDateTo)
			{
				q.AddWhereLE("docDATEOPERATION", filter.DateTo);
			}
			if (!string.IsNullOrEmpty(filter.Station))
			{
				q.AddWhereLK("docSTATION", SqlHelper.LikeMatch(filter.Station));
			}
			if (!string.IsNullOrEmpty(filter.Role))
			{
				SearchFiltersQuery.AddRoleJoin(this, q, filter.Role);
			}
			if (!string.IsNullOrEmpty(filter.UserDomain))
			{
				q.AddWhereEQ("docDOMAIN", filter.UserDomain, true);
			}
			if (!string.IsNullOrEmpty(filter.UserLogin))
			{
				// Without domain or full name, the login text is matched against both the user and
				// the full name. Without a domain it is a LIKE on the user, and with a domain it
				// must match exactly.
				if (string.IsNullOrEmpty(filter.UserDomain) && string.IsNullOrEmpty(filter.UserFullName))
				{
					q.AddWhereOR(
						q.GetWhereLK("docUSER", SqlHelper.LikeMatch(filter.UserLogin)),
						q.GetWhereLK("docFULLNAME", SqlHelper.LikeMatch(filter.UserLogin))
						);
				}
				else if (string.IsNullOrEmpty(filter.UserDomain))
				{
					q.AddWhereLK("docUSER", SqlHelper.LikeMatch(filter.UserLogin));
				}
				else
				{
					q.AddWhereEQ("docUSER", filter.UserLogin);
				}
			}
			if (!string.IsNullOrEmpty(filter.UserFullName))
			{
				q.AddWhereLK("docFULLNAME", SqlHelper.LikeMatch(filter.UserFullName));
			}
			if (!string.IsNullOrEmpty(filter.Title))
			{
				q.AddWhereLK("docTITLE", SqlHelper.LikeMatch(filter.Title));
			}
			if (!string.IsNullOrEmpty(filter.Status))
			{
				q.AddWhereEQ("docSTATUS", filter.Status, true);
			}
			if (!string.IsNullOrEmpty(filter.Type))
			{
				q.AddWhereEQ("docTYPE", filter.Type);
			}
			if (!string.IsNullOrEmpty(filter.Finishing))
			{
				AddFinishingFilters(q, filter.Finishing);
			}
			// Jobs in these two statuses are always excluded, whatever the other filters.
			q.AddWhere("(docSTATUS!='NotPrinted' AND docSTATUS!='Unblocked')");
			SqlSelectQuery unionQuery = null;
			if (!string.IsNullOrEmpty(filter.Code))
			{
				if (filter.Code == "@@@NULL@@@")
				{
					q.AddWhereNULL("docCODE");
				}
				else if (DatabaseVersion < StatDbVersion.Version51 || !SQLProxy.IsMSSQL || !Context.DataSources.HasHierarchicalBillingCodes)
				{
					q.AddWhereLK("docCODE", SqlHelper.LikeMatchStrict(filter.Code));
				}
				else
				{
					// The alias is added before the copy below, so both union branches expose
					// jobCount for the outer SUM.
					if (what == "count(*)")
					{
						q.Select += " AS jobCount";
					}
					// The copy is taken before q gets its join, so the second branch stays free of
					// the parent-code condition.
					var appliedQuery = new SqlSelectQuery(q);
					// A nested-set join: parent p contains child c when c's left/right interval
					// lies inside p's. Filtering on p's value matches jobs whose code is the
					// filter code or any descendant of it.
					q.AddLeftJoin(Tables.BillingCodes + " c JOIN " + Tables.BillingCodes + " p ON p.bcLEFT <= c.bcLEFT AND c.bcRIGHT <= p.bcRIGHT", "docCODE", "c.bcVALUE");
					q.AddWhereEQ("p.bcVALUE", filter.Code);
					// The second branch keeps jobs whose code has no row in the billing code table
					// but equals the filter code exactly.
					appliedQuery.AddLeftJoin(Tables.BillingCodes + " c", "docCODE", "c.bcVALUE");
					appliedQuery.AddWhereNULL("c.bcVALUE");
					appliedQuery.AddWhereEQ("docCODE", filter.Code);
					// For a count the outer query sums the two branch counts. Otherwise it returns
					// every column of the union, exposed as subquery T.
					unionQuery = SQLProxy.CreateSelectQuery((what == "count(*)") ? "SUM(jobCount)" : "*", (string)null);
					unionQuery.AddFromSubQuery(q.BeginUnion().Add(appliedQuery), "T");
				}
			}
			return unionQuery ?? q;
		}

	}
}
