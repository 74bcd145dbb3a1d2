/*
 * Turns printer-queue and server counter tables into chart data, and keeps the SQL-logging and
 * data-replication schedule state of the stats collector. The area and band methods check the
 * table and field names, turn a view name into a time window and precision, and pass both to
 * GraphGetStatusCounters. The area method also builds a per-slot map of slots in the future, on
 * weekends or outside working hours. The monthly report overloads build a filter query with
 * whole-day bounds and a cache lifetime, then ask for the data per month. The replication members
 * read and write their settings and timestamps under the "export/replication" branch of
 * ConfigStats and work out the next run from the configured interval.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Renvolia.Charting;
using Renvolia.Configuration;
using Renvolia.Data;
using Renvolia.Globalization.Wml;
using Renvolia.Logging;
using Renvolia.Monitoring.Reporting;
using Renvolia.Serialization;
using Renvolia.Tools;
using Renvolia.Watchdoc.Logging;

namespace Renvolia.Watchdoc.Statistics
{

	/// <summary>Logique métier de WatchDoc. Alimente la base de données de log.</summary>
	public partial class StatCollector
	{

		#region public / internal

		#region Data Graph

		/// <summary>
		/// Runs in four steps: map the table name to a storage table, pick the counter columns for
		/// the chart type, turn the view into a from/to window with a precision and axis labels,
		/// then query the counters and mark the special slots. Invalid table, type or view names
		/// throw ArgumentException before any query runs.
		/// </summary>
		internal AreaGraphModel DataGraphArea(string table, string type, string filter_server, string filter_queue, string filter_queuegroup, string view, string date_from, string date_to, string background, WmlLanguagePack wmlPack, string size)
		{
			DataGraphAreaModel m_data = new StatCollector.DataGraphAreaModel();
			if (string.IsNullOrEmpty(table)) throw new System.ArgumentNullException("table");
			string logTable; // Map les données de log vers un type de stockage.
			string[] fields;
			DateTime date_max;
			DateTime from, to;
			Timeslot to_time;
			GraphCollection graphs;
			bool[] specialDays;
			// The table name is matched after lower-casing. The "supply" and "status" names are
			// refused with their own message instead of the generic invalid-name error.
			switch (table.ToLowerInvariant())
			{
				case "server":
					logTable = Tables.ServerCounters;
					break;
				case "supply":
					throw new System.ArgumentException("The table 'supply' is deprecated! Please use the 'queues' table", "table");
				case "status":
					throw new System.ArgumentException("The table 'status' is deprecated! Please use the 'queues' table", "table");
				case TABLE_QUEUES:
					logTable = Tables.QueuesCounters;
					break;
				default:
					throw new System.ArgumentException("Invalid table name '" + table + "' !!!", "table");
			}
			// Unlike the table name, the type is matched case-sensitively. Both accepted types
			// need the queue counters table, so any other table throws here.
			switch (type)
			{
				case "statuscounters":
					if (logTable != Tables.QueuesCounters) throw new ArgumentException("Table name and type parameters do not match", nameof(table));
					// c'est des champs de type int
					fields = new string[]
						{
							"dltSTATUSPROCESSING",
							"dltSTATUSWARMINGUP",
							"dltSTATUSREADY",
							"dltSTATUSPOWERSAVE",
							"dltSTATUSPAUSED",
							"dltSTATUSOFFLINE",
							"dltSTATUSERROR",
							"dltSTATUSUNREACHABLE"
						};
					break;
				case "inktoners":
					if (logTable == Tables.QueuesCounters)
					{ // c'est des champs de type real
						fields = new string[] { "cntINKTONERBLACK", "cntINKTONERCYAN", "cntINKTONERMAGENTA", "cntINKTONERYELLOW" };
					}
					else
					{
						throw new System.ArgumentException("Table name and type parameters do not match", "table");
					}
					break;
				default:
					throw new System.ArgumentException("Unknown fields '" + type + "'", "type");
			}

			if ((logTable == Tables.ServerCounters) && !string.IsNullOrEmpty(filter_queue)) filter_queue = null; // on ignore le filtre par queue

			// The call time is kept apart from `to`. It is the fallback end of the window and,
			// further down, the line after which slots count as future.
			date_max = DateTime.Now;
			if (string.IsNullOrEmpty(view)) view = "day"; else view = view.ToLowerInvariant();
			to = StringConverters.ParseDateTime(date_to, date_max);
			// Relative views go back a fixed number of hours from `to`. Day-aligned views
			// ("oneday", "twodays", "threedays", "week", "month") start at a midnight and stretch
			// `to` to 23:59. For example, "twodays" with `to` on a Wednesday at 15:40 gives from =
			// Thursday 00:00 minus 48h = Tuesday 00:00, to = Wednesday 23:59, and labels Tuesday
			// and Wednesday. An explicit date_from always overrides the computed start.
			switch (view)
			{

				case "day":
					m_data.Scale = PrecisionLevel.Store;
					// Size is only read by the "day" view. "small" gives the same 12.5h window and
					// labels as "12h30", "medium" the 20h window, and any other value 24h.
					if (size == "small")
					{
						from = StringConverters.ParseDateTime(date_from, to.Subtract(TimeSpan.FromHours(12.5)));
						m_data.Labels = new string[] { "-12h", "-10h", "-8h", "-6h", "-4h", "-2h", "0" };
					}
					else if (size == "medium")
					{
						from = StringConverters.ParseDateTime(date_from, to.Subtract(TimeSpan.FromHours(20)));
						m_data.Labels = new string[] { "-20h", "-16h", "-12h", "-8h", "-4h", "0" };
					}
					else
					{
						from = StringConverters.ParseDateTime(date_from, to.Subtract(TimeSpan.FromHours(24)));
						m_data.Labels = new string[] { "-24h", "-18h", "-12h", "-6h", "0" };
					}
					break;

				case "4h":
					m_data.Scale = PrecisionLevel.Store;
					from = StringConverters.ParseDateTime(date_from, to.Subtract(TimeSpan.FromHours(4)));
					m_data.Labels = new string[] { "~4h", "~3h", "~2h", "~1h" };
					break;

				case "8h":
					m_data.Scale = PrecisionLevel.Store;
					from = StringConverters.ParseDateTime(date_from, to.Subtract(TimeSpan.FromHours(8)));
					m_data.Labels = new string[] { "~8h", "~6h", "~4h", "~2h" };
					break;

				case "12h":
					m_data.Scale = PrecisionLevel.Store;
					from = StringConverters.ParseDateTime(date_from, to.Subtract(TimeSpan.FromHours(12)));
					m_data.Labels = new string[] { "~12h", "~10h", "~8h", "~6h", "~4h", "~2h" };
					break;

				case "12h30":
					m_data.Scale = PrecisionLevel.Store;
					from = StringConverters.ParseDateTime(date_from, to.Subtract(TimeSpan.FromHours(12.5)));
					m_data.Labels = new string[] { "-12h", "-10h", "-8h", "-6h", "-4h", "-2h", "0" };
					break;

				case "20h":
					m_data.Scale = PrecisionLevel.Store;
					from = StringConverters.ParseDateTime(date_from, to.Subtract(TimeSpan.FromHours(20)));
					m_data.Labels = new string[] { "~20h", "~16h", "~12h", "~8h", "~4h" };
					break;

				case "oneday":
					m_data.Scale = PrecisionLevel.Store;
					// to.Date plus one day minus 24h is midnight at the start of `to`'s own day,
					// so this view shows exactly one calendar day.
					from = StringConverters.ParseDateTime(date_from, to.Date.AddDays(1).Subtract(TimeSpan.FromHours(24)));
					to = to.Time2359();
					m_data.Labels = new string[]{GraphHelper.GetDayOfWeekName(wmlPack, (from.AddDays(0)), "full")};
					break;

				case "24h":
					m_data.Scale = PrecisionLevel.Store;
					from = StringConverters.ParseDateTime(date_from, to.Subtract(TimeSpan.FromHours(24)));
					m_data.Labels = new string[] { "~24h", "~20h", "~16h", "~12h", "~8h", "~4h" };
					break;

				case "36h":
					m_data.Scale = PrecisionLevel.Store;
					from = StringConverters.ParseDateTime(date_from, to.Subtract(TimeSpan.FromHours(36)));
					m_data.Labels = new string[] { "~36h", "~30h", "~24h", "~18h", "~12h", "~6h" };
					break;

				case "twodays":
					m_data.Scale = PrecisionLevel.Store;
					from = StringConverters.ParseDateTime(date_from, to.Date.AddDays(1).Subtract(TimeSpan.FromHours(48)));
					to = to.Time2359();
					m_data.Labels = new string[]{GraphHelper.GetDayOfWeekName(wmlPack, (from.AddDays(0)), "full"), GraphHelper.GetDayOfWeekName(wmlPack, (from.AddDays(1)), "full")};
					break;

				case "48h":
					m_data.Scale = PrecisionLevel.Store;
					from = StringConverters.ParseDateTime(date_from, to.Subtract(TimeSpan.FromHours(48)));
					m_data.Labels = new string[] { "~48h", "~36h", "~24h", "~12h" };
					break;

				case "threedays":
					m_data.Scale = PrecisionLevel.Store;
					from = StringConverters.ParseDateTime(date_from, to.Date.AddDays(1).Subtract(TimeSpan.FromHours(72)));
					to = to.Time2359();
					m_data.Labels = new string[]{GraphHelper.GetDayOfWeekName(wmlPack, (from.AddDays(0)), "full"), GraphHelper.GetDayOfWeekName(wmlPack, (from.AddDays(1)), "full"), GraphHelper.GetDayOfWeekName(wmlPack, (from.AddDays(2)), "full")};
					break;

				case "72h":
					m_data.Scale = PrecisionLevel.Store;
					from = StringConverters.ParseDateTime(date_from, to.Subtract(TimeSpan.FromHours(72)));
					m_data.Labels = new string[] { "~72h", "~60h", "~48h", "~36h", "~24h", "~12h" };
					break;

				case "168h":
					m_data.Scale = PrecisionLevel.Store;
					from = StringConverters.ParseDateTime(date_from, to.Subtract(TimeSpan.FromHours(168)));
					m_data.Labels = new string[] { "~7d", "~6d", "~5d", "~4d", "~3d", "~2d", "~1d" };
					break;

			    // From here on the scale switches to the crunched precision, and labels are
			    // day-of-week names, one per day starting at `from`.
			    case "7d":
					m_data.Scale = PrecisionLevel.Crunch;
					from = StringConverters.ParseDateTime(date_from, to.AddDays(-7));
					m_data.Labels = new string[7];
					for (int i = 0; i < m_data.Labels.Length; i++)
					{
						m_data.Labels[i] = GraphHelper.GetDayOfWeekName(wmlPack, (from.AddDays(i)), "small");
					}
					break;

				// Moves the end back one day and spans six days before it, so the current day is
				// left out and six labels are needed.
				case "7dx":
					m_data.Scale = PrecisionLevel.Crunch;
					to = to.AddDays(-1);
					from = StringConverters.ParseDateTime(date_from, to.AddDays(-6));
					m_data.Labels = new string[6];
					for (int i = 0; i < m_data.Labels.Length; i++)
					{
						m_data.Labels[i] = GraphHelper.GetDayOfWeekName(wmlPack, (from.AddDays(i)), "small");
					}
					break;

				case "week":
					m_data.Scale = PrecisionLevel.Crunch;
					to = to.Date;
					// Starts six days before the day of `to`, so the seven labels run up to and
					// include that day.
					from = StringConverters.ParseDateTime(date_from, to.Date.AddDays(1).AddDays(-7));
					to = to.Time2359();
					m_data.Labels = new string[7];
					for (int i = 0; i < m_data.Labels.Length; i++)
					{
						m_data.Labels[i] = GraphHelper.GetDayOfWeekName(wmlPack, (from.AddDays(i)), "small");
					}
					break;

				case "weekx":
					m_data.Scale = PrecisionLevel.Crunch;
					from = StringConverters.ParseDateTime(date_from, to.Date.AddDays(1).AddDays(-7));
					// Same start as "week", but the end is the day before `to` at 23:59, so only
					// six days are labelled.
					to = to.AddDays(-1).Time2359();
					m_data.Labels = new string[6];
					for (int i = 0; i < m_data.Labels.Length; i++)
					{
						m_data.Labels[i] = GraphHelper.GetDayOfWeekName(wmlPack, (from.AddDays(i)), "small");
					}
					break;

				case "month":
					m_data.Scale = PrecisionLevel.Crunch;
					from = StringConverters.ParseDateTime(date_from, to.Date.AddDays(1).AddMonths(-1));
					to = to.Time2359();
					// One label per calendar day in the range. For example, `to` on the 15th of
					// March at 10:00 in a non-leap year gives from = 16 February 00:00 and to = 15
					// March 23:59. That is just under 28 days, so 1 + 27 = 28 labels, matching 13
					// February days plus 15 March days.
					m_data.Labels = new string[1 + (int)to.Subtract(from).TotalDays];
					for (int i = 0; i < m_data.Labels.Length; i++)
					{
						m_data.Labels[i] = GraphHelper.GetDayOfMonthName(wmlPack, i, m_data.Labels.Length, (from.AddDays(i)), "number");
					}
					break;

				case "monthx":
					m_data.Scale = PrecisionLevel.Crunch;
					from = StringConverters.ParseDateTime(date_from, to.Date.AddDays(1).AddMonths(-1));
					// The end is pulled back seven days, so the label count here is seven less
					// than for "month" with the same `to`.
					to = to.AddDays(-7).Time2359();
					m_data.Labels = new string[1 + (int)to.Subtract(from).TotalDays];
					for (int i = 0; i < m_data.Labels.Length; i++)
					{
						m_data.Labels[i] = GraphHelper.GetDayOfMonthName(wmlPack, i, m_data.Labels.Length, (from.AddDays(i)), "number");
					}
					break;

				case "year":
					m_data.Scale = PrecisionLevel.Archive;
					// `to` is moved to 23:59 before `from` is derived, so the default start is the
					// same day and time one year earlier. The twelve month labels start at the
					// month of `from`.
					to = to.Time2359();
					from = StringConverters.ParseDateTime(date_from, to.AddYears(-1));
					m_data.Labels = new string[12];
					for (int i = 0; i < m_data.Labels.Length; i++)
					{
						m_data.Labels[i] = GraphHelper.GetMonthName(wmlPack, from.AddMonths(i), "small");
					}
					break;

				case "yearx":
					m_data.Scale = PrecisionLevel.Archive;
					from = StringConverters.ParseDateTime(date_from, to.Date.AddDays(1).AddYears(-1));
					// Starts at midnight after the day a year back, ends a month before `to`, and
					// labels only eleven months.
					to = to.AddMonths(-1).Time2359();
					m_data.Labels = new string[11];
					for (int i = 0; i < m_data.Labels.Length; i++)
					{
						m_data.Labels[i] = GraphHelper.GetMonthName(wmlPack, from.AddMonths(i), "small");
					}
					break;

				default:
					throw new System.ArgumentException("Invalid view mode '" + view + "'", "view");
			}
			// requête sql
			to_time = new Timeslot(to, m_data.Scale);
			// Both ends are turned into time slots at the chosen precision. FromSlot is kept on
			// the model because the special-day loop counts slot offsets from it.
			m_data.FromSlot = new Timeslot(from, m_data.Scale);
			m_data.Result = this.GraphGetStatusCounters(logTable, fields, filter_server, filter_queue, filter_queuegroup, m_data.FromSlot, to_time, m_data.Scale, true, false, false);
			graphs = new GraphCollection(m_data.Result, true);
			// build les weekends
			specialDays = new bool[m_data.Result.GetLength(0)];
			for (int i = 0; i < specialDays.Length; i++)
			{
				Timeslot time = m_data.FromSlot.Add(i);
				DateTime date = time.Date;
				// Slots after the call time are flagged whatever the day, so the chart can tell
				// slots with no data yet from real zeros.
				if (date > date_max)
				{
					specialDays[i] = true;
				}
				else if (m_data.Scale == PrecisionLevel.Archive)
				{ // année -> uniquement les weekends
					specialDays[i] = this.Context.IsWeekEndDay(date.DayOfWeek);
				}
				else
				{ // sinon -> weekends + heures de non-travail
					specialDays[i] = this.Context.IsWeekEndDay(date.DayOfWeek) || !this.Context.IsWorkingHours(date);
				}
			}
			// The name is built from the raw table and type arguments and the lower-cased view,
			// e.g. "Area:queues:inktoners:week" for those inputs.
			return new AreaGraphModel
			{
				Name = "Area:" + table + ":" + type + ":" + view,
				GraphCollection = graphs,
				Map = specialDays,
				Labels = m_data.Labels,
				View = view
			};
		}

		/// <summary>
		/// Builds band chart data over a fixed window that ends at date_to, or now when that is
		/// missing. Unlike the area method, the fields come straight from the type argument split
		/// on '|', with no check against a known list.
		/// </summary>
		internal GraphCollection DataGraphBands(string table, string type, string filter_server, string filter_queue, string filter_queuegroup, string view, string date_to)
		{
			if (string.IsNullOrEmpty(table)) throw new System.ArgumentNullException("table");
			string logTable; // Map les données de log vers un type de stockage.
			switch (table.ToLowerInvariant())
			{
				case "server":
					logTable = Tables.ServerCounters;
					break;
				case "supply":
					throw new System.ArgumentException("The table 'supply' is deprecated! Please use the 'queues' table", "table");
				case "status":
					throw new System.ArgumentException("The table 'status' is deprecated! Please use the 'queues' table", "table");
				case TABLE_QUEUES:
					logTable = Tables.QueuesCounters;
					break;
				default:
					throw new System.ArgumentException("Invalid table name '" + table + "' !!!", "table");
			}

			if ((logTable == Tables.ServerCounters) && !string.IsNullOrEmpty(filter_queue)) filter_queue = null; // on ignore le filtre par queue
			if (string.IsNullOrEmpty(view)) view = "day"; else view = view.ToLowerInvariant();
			DateTime date_max = StringConverters.ParseDateTime(date_to, DateTime.Now);
			// Only "day" uses the store precision over one day. Every other view, even an unknown
			// one, falls back to seven days at the crunched precision.
			PrecisionLevel precision = view == "day" ? PrecisionLevel.Store : PrecisionLevel.Crunch;
			TimeSpan duration = view == "day" ? TimeSpan.FromDays(1) : TimeSpan.FromDays(7);

			Timeslot slot_max = new Timeslot(date_max, precision);
			// The start slot is found by moving back the number of slots the window holds at that
			// precision, not by subtracting a TimeSpan from a date.
			Timeslot slot_min = slot_max.Subtract(DataLoggingService.GetTimeSlotsInInterval(duration, precision));
			var resultSet = this.GraphGetStatusCounters(logTable, type.Split('|'), filter_server, filter_queue, filter_queuegroup, slot_min, slot_max, precision, false, true, false);
			return new GraphCollection(resultSet, true);
		}

		#endregion

		#region Report Graph



		/// <summary>Retourne les données <i>globale</i> d'un rapport (Impressions, Pages,...) d'un serveur pour les X derniers mois</summary>
		/// <returns>Réponse, Ne peut être null</returns>
		internal GraphModel GraphGetModelByMonth(GraphContentType contentType, SearchFiltersQuery filterQuery)
		{
			// Returns a model for the given content type. Its name is the enum member name and its
			// culture comes from the filter query.
			var data = GraphGetDataByMonth(contentType, true, false, filterQuery);

			// Build the answer to the caller
			var model = new GraphModel
			{
				Name = Enum.GetName(typeof(GraphContentType), contentType),
				GraphCollection = new GraphCollection(data),
				GraphParameters = new GraphParameters { Culture = filterQuery.Culture }
			};
			return model;
		}

		/// <summary>
		/// Builds the filter from strings and sets Count to the number of calendar months touched,
		/// counting both ends. For example, November of one year to February of the next gives 12 +
		/// 2 - 11 + 1 = 4.
		/// </summary>
		internal GraphModel GraphGetModelByMonth(GraphContentType contentType, string filter_query, string date_from, string date_to, string culture)
		{
			var filterQuery = this.GetSearchFilterQuery(filter_query, date_from, date_to, culture);
			// Month count is taken from the years and month numbers of the two dates.
			filterQuery.Count = ((filterQuery.DateTo.Year - filterQuery.DateFrom.Year) * 12 + filterQuery.DateTo.Month - filterQuery.DateFrom.Month + 1);
			return this.GraphGetModelByMonth(contentType, filterQuery);
		}
		#endregion

		#endregion

		private SearchFiltersQuery GetSearchFilterQuery(string filter_query, string date_from, string date_to, string culture)
		{
			DateTime dfrom, dto;
			// The two strings are resolved against the current time into a from/to pair, which is
			// then widened to whole days.
			KTL.Date2FromTo(date_from, date_to, DateTime.Now, replaceEvenEmpty: true, out dfrom, out dto);
			dfrom = dfrom.Time0000();
			dto = dto.Time2359();

			var query = new SearchFiltersQuery();
			query.AddQueryFilters(filter_query);
			query.WhereDateInRange(dfrom, dto);
			// Results whose range ends before now can be cached for 4 hours. An open-ended range
			// (DateTime.MaxValue) gets 1 hour, and a range reaching into the present gets 15
			// minutes because its last day is still filling.
			query.CachingLifeTime = dto < DateTime.Now ? TimeSpan.FromHours(4) :
				(dto == DateTime.MaxValue ? TimeSpan.FromHours(1) : TimeSpan.FromMinutes(15));
			query.Culture = culture;

			return query;
		}

		/// <summary>
		/// Reloads every stats flag from configuration, each defaulting to off. It also sets the
		/// SQL log path, mapping the "%logs%" placeholder through PathEnv.
		/// </summary>
		private void UpdateIsFlags()
		{
			IsDebugStats = ConfigStatsConfig.GetBoolean("stats-debug-sql", defaultValue: false);
			IsBenchStats = ConfigStatsConfig.GetBoolean("stats-bench-sql", defaultValue: false);
			IsAggregateStats = ConfigStatsConfig.GetBoolean("stats-is-aggregate", defaultValue: false);
			IsLogSqlToDisk = ConfigStatsConfig.GetBoolean("stats-log-sql-to-disk", defaultValue: false);
			LogSqlPath = PathEnv.MapPath(ConfigStatsConfig.GetString("stats-log-sql-path", "%logs%/sql_queries.log"));
			IsDebugLogger = ConfigStatsConfig.GetBoolean("logger-debug-sql", defaultValue: false);
			IsReadOnly = ConfigStatsConfig.GetBoolean("stats-readonly", defaultValue: false);
		}

		internal bool IsDebugStats { get; private set; }

		internal bool IsAggregateStats { get; private set; }

		internal bool IsBenchStats { get; private set; }

		private bool IsLogSqlToDisk { get; set; }

		private string LogSqlPath { get; set; }

		private bool IsDebugLogger { get; set; }

		/// <summary>
		/// Shared by both SQL-logging methods. It starts at DateTime.MinValue, which they read as
		/// "no query logged yet".
		/// </summary>
		private DateTime LastLogQueryToDisk { get; set; }

		/// <summary>
		/// Does nothing unless disk logging is on. It writes through Log rather than to LogSqlPath,
		/// and puts a timestamp line before a query only when the previous one was more than 10
		/// seconds earlier. The very first query gets no header.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private void LogSqlQueryToDisk(ISqlQuery query)
		{
			if (IsLogSqlToDisk)
			{
				var now = DateTime.Now;
				var last = this.LastLogQueryToDisk;
				var msg = query.ToString();
				if (last != DateTime.MinValue)
				{ // pas le premier message ?
					if (now.Subtract(last).TotalSeconds > 10)
					{ // plus de 10sec -> nouvelle session
						msg = "-- " + now.ToDateTimeString() + Environment.NewLine + msg;
					}
				}
				Log.WriteLine(msg);
				this.LastLogQueryToDisk = now;
			}
		}

		/// <summary>
		/// Appends straight to LogSqlPath under a lock taken on the path string. The first query of
		/// the process gets a session banner, and later gaps over 10 seconds get a timestamp line.
		/// Non-fatal I/O errors are swallowed, so a failed write drops that query without notice
		/// but still moves the timestamp forward.
		/// </summary>
		private void LogSqlQueryToDiskInternal(ISqlQuery query)
		{
			var msg = query.ToString() + Environment.NewLine;
			lock (this.LogSqlPath)
			{
				try
				{
					var now = DateTime.Now;
					var last = this.LastLogQueryToDisk;
					if (last == DateTime.MinValue)
					{ // première query ?
						msg = "-- ###### NEW SESSION START " + now.ToDateTimeString() + " ######" + Environment.NewLine + msg;
					}
					else
					{
						var delta = now.Subtract(last);
						if (delta.TotalSeconds > 10)
						{ // plus de 10sec -> nouvelle session
							msg = "-- " + now.ToDateTimeString() + Environment.NewLine + msg;
						}
					}
					this.LastLogQueryToDisk = now;

					File.AppendAllText(this.LogSqlPath, msg);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
				}
			}
		}

		#region Replication

		public bool IsDataReplicationEnabled { get { return this.ConfigStats.GetBoolean("export/replication-enabled", false); } }
		/// <summary>
		/// The monitor is a static field, so this reports on the process-wide replication run; with
		/// no monitor it reports false.
		/// </summary>
		public bool IsDataReplicationRunning { get { return s_dataReplicationMonitor?.IsRunning ?? false; } }
		public string GetDataReplicationStatus(string culture)
		{
			return s_dataReplicationMonitor?.GetCurrentStatus(culture);
		}
		public bool DataReplicationDirty { get { return s_dataReplicationDirty; } internal set { s_dataReplicationDirty = value; } }
		public bool IsDataReplicationDelayedRandomly { get { return this.ConfigStats.GetBoolean("export/replication/random-delay", false); } }
		public DateTime NextDataReplicationScheduledDate
		{
			get { return this.ConfigStats.GetDate("export/replication/@next-scheduled-date", DateTime.MinValue); }
			set { this.ConfigStats.SetDate("export/replication/@next-scheduled-date", value); }
		}
		public DateTime NextDataReplicationActualDate
		{
			// Falls back to the scheduled date when no actual date has been stored, so with random
			// delay off both read the same.
			get { return this.ConfigStats.GetDate("export/replication/@next-actual-date") ?? this.NextDataReplicationScheduledDate; }
			set { this.ConfigStats.SetDate("export/replication/@next-actual-date", value); }
		}
		public DateTime? LastDataReplicationStartDate
		{
			get { return this.ConfigStats.GetDate("export/replication/@last-start-date"); }
			set { this.ConfigStats.SetDate("export/replication/@last-start-date", value); }
		}
		public DateTime? LastDataReplicationCompletionDate
		{
			get { return this.ConfigStats.GetDate("export/replication/@last-completion-date"); }
			set { this.ConfigStats.SetDate("export/replication/@last-completion-date", value); }
		}
		public string LastDataReplicationError
		{
			get { return this.ConfigStats.GetString("export/replication/@last-error", default(string)); }
			set { this.ConfigStats.SetString("export/replication/@last-error", value); }
		}

		/// <summary>
		/// Clears both stored dates and the reset request flag, then schedules again from the last
		/// start date, or from now when none exists. Nothing is stored when replication is disabled
		/// or manual, because the next date then comes back as MaxValue.
		/// </summary>
		public void ResetNextScheduledDate()
		{
			this.NextDataReplicationScheduledDate = DateTime.MinValue;
			this.NextDataReplicationActualDate = DateTime.MinValue;
			this.ConfigStats.SetBoolean("export/replication/@reset-next-schedule", false);

			var scheduled = this.GetNextDataReplicationDate(this.LastDataReplicationStartDate, this.LastDataReplicationStartDate ?? DateTime.Now);
			if (scheduled != DateTime.MinValue && scheduled != DateTime.MaxValue)
			{
				var actual = this.IsDataReplicationDelayedRandomly ? scheduled + GetDataReplicationRandomDelay() : scheduled;
				this.NextDataReplicationScheduledDate = scheduled;
				this.NextDataReplicationActualDate = actual;
			}
		}

		/// <summary>
		/// The first run, or a last run older than seven intervals, starts from the next slot after
		/// the current time. That staleness test uses the clock, not the now argument; for example,
		/// with a 6h interval it is 42 hours. Otherwise the candidate is last plus one interval. If
		/// it falls less than a twentieth of an interval after now, it is swapped for the ceiling
		/// variant, and if it is still in the past it becomes the slot after now.
		/// </summary>
		public DateTime GetNextScheduledDate(DateTime? last, DateTime now, TimeSpan interval)
		{
			if (last == null || last == DateTime.MinValue)
			{ // première fois, on prends la date courante
				return now.CeilTime(interval);
			}

			if (last < DateTime.Now.AddDays(-7*interval.TotalDays))
			{ // trop vieux: cela veut dire qu'une ou plusieurs tentatives ont été loupées récemment
				return DateTime.Now.CeilTime(interval);
			}

			// on ajoute l'interval
			DateTime next = last.Value.Add(interval).RoundTime(interval);
			// The margin is interval.Ticks / 20. That is 3 minutes for a 1h interval, 72 minutes
			// for a day, and 15 seconds for 5 minutes.
			if (next < (now.AddTicks(interval.Ticks / 20)))
			{ // on en prends un autre
				next = last.Value.Add(interval).CeilTime(interval);
			}

			// arrondi au prochain créneau
			if (next < now)
			{ // ou maintenant
				next = now.CeilTime(interval);
			}

			return next;

		}

		/// <summary>
		/// Matches the configured code exactly, case-sensitive. TimeSpan.MaxValue stands for manual
		/// (never scheduled) and TimeSpan.Zero for real time, and callers test for these two values
		/// before doing any date arithmetic. An unknown code throws.
		/// </summary>
		public TimeSpan GetDataReplicationScheduleInterval()
		{
			var type = this.ConfigStats.GetString("export/replication/schedule-type", "MANUAL");
			switch (type)
			{
				case "MANUAL":
					return TimeSpan.MaxValue;
				case "D7":
					return TimeSpan.FromDays(7);
				case "H24":
					return TimeSpan.FromDays(1);
				case "H6":
					return TimeSpan.FromHours(6);
				case "H4":
					return TimeSpan.FromHours(4);
				case "H1":
					return TimeSpan.FromHours(1);
				case "M5":
					return TimeSpan.FromMinutes(5);
				case "M15":
					return TimeSpan.FromMinutes(15);
				case "REALTIME":
					return TimeSpan.Zero;
				default:
					throw new InvalidOperationException("Unknown schedule type '" + type + "'. Check the configuration!");
			}
		}

		/// <summary>
		/// The delay grows with the interval so that spreading runs never uses up much of one
		/// period. For example, H1 (60 minutes) takes the "≤ 60" branch and gives 30 + Next(270),
		/// i.e. 30 to 299 seconds. Manual and real-time schedules never get a delay. A new Random
		/// is made on each call.
		/// </summary>
		public TimeSpan GetDataReplicationRandomDelay()
		{
			TimeSpan interval = GetDataReplicationScheduleInterval();
			if (interval == TimeSpan.Zero || interval == System.TimeSpan.MaxValue)
				return TimeSpan.Zero;

			var minutes = interval.TotalMinutes;

			// rnd
			Random rnd = new Random();

			if (minutes < 1) return TimeSpan.Zero; // 0s

			if (minutes < 2) return TimeSpan.FromSeconds(2 + rnd.Next(8)); // [2s..10s[

			if (minutes <= 5) return TimeSpan.FromSeconds(5 + rnd.Next(15)); // [5s..20s[

			if (minutes <= 15) return TimeSpan.FromSeconds(10 + rnd.Next(50)); // [10s..1mn[

			if (minutes <= 60) return TimeSpan.FromSeconds(30 + rnd.Next(270)); // [30s..5mn[

			if (minutes <= 4 * 60) return TimeSpan.FromSeconds(60 + rnd.Next(1740)); // [1mn..30mn[

			if (minutes <= 6 * 60) return TimeSpan.FromSeconds(2 * 60 + rnd.Next(3480)); // [2mn..60mn[

			// > 6 heures
			return TimeSpan.FromSeconds(5 * 60 + rnd.Next(14100)); // [5mn..4h[
		}

		/// <summary>
		/// Returns MaxValue when replication is disabled or manual, now when real time, and
		/// otherwise the slot from GetNextScheduledDate.
		/// </summary>
		public DateTime GetNextDataReplicationDate(DateTime? last, DateTime now)
		{
			if (!this.IsDataReplicationEnabled) return DateTime.MaxValue;
			var interval = this.GetDataReplicationScheduleInterval();

			return interval == TimeSpan.MaxValue ? DateTime.MaxValue : (interval == TimeSpan.Zero ? now : GetNextScheduledDate(last, now, interval));
		}

		/// <summary>
		/// Returns null for a manual schedule and now for real time. Otherwise it returns one
		/// interval back, raised to a slot boundary; for example, with H6 it is six hours before
		/// now, moved up to the next 6-hour slot. Unlike the next-date method, it does not check
		/// whether replication is enabled.
		/// </summary>
		public DateTime? GetDataReplicationCutoffDate(DateTime now)
		{
			var interval = this.GetDataReplicationScheduleInterval();
			return interval == TimeSpan.MaxValue ? default(DateTime?) : (interval == TimeSpan.Zero ? now : now.Subtract(interval).CeilTime(interval));
		}
		#endregion
	}
}
