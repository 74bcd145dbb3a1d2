/*
 * Builds report exports and chart models from the statistics database. The export methods turn
 * optional server, group and queue arguments into filters, build SQL select queries from them and
 * return data readers. The supply alert export also expands each queue's first row into one row
 * per supply at or below a threshold. The chart methods parse a filter query and date range into a
 * SearchFiltersQuery, choose a cache lifetime from how recent the end date is, and call the
 * GraphGetData helpers. They then relabel or recolor values from queue or filter state before
 * wrapping the series in a graph model. GetLastTimeslot compares the newest timeslots of the
 * server and queue counter tables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Renvolia;
using Renvolia.Ldap.Server;
using Renvolia.Data;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Globalization.Wml;
using Renvolia.Monitoring.Reporting;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.Logging;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Reporting;
using Renvolia.Web.Hosting;
using Renvolia.Charting;
using Renvolia.Tools;
using System.Data.Common;
using Renvolia.Integration;
using Renvolia.Watchdoc.Filters;

namespace Renvolia.Watchdoc.Statistics
{
	public partial class StatCollector
	{

		#region Report exports

		/// <summary>
		/// Returns a reader over an in-memory table with one row per (queue, supply) pair whose
		/// level is at or below thresold. Only the first row read for each queue is examined, so
		/// which row's levels count depends on the order of rows from
		/// CreateReportAlertSuppliesByDateQuery. The date range is always applied; server and group
		/// filters are applied only when non-empty.
		/// </summary>
		public DbDataReader ReportAlertSuppliesByDateExport(int thresold, DateTime from, DateTime to,
			string filter_server,
			string filter_queuegroup)
		{
			SearchFiltersQuery filter = new SearchFiltersQuery();
			filter.WhereDateInRange(from, to);

			if (!string.IsNullOrEmpty(filter_server))
			{
				filter.Server = filter_server;
			}

			if (!string.IsNullOrEmpty(filter_queuegroup))
			{
				filter.QueueGroup = filter_queuegroup;
			}

			// on récupère les resultat "bruts" depuis la base de statistiques
			SqlSelectQuery query = CreateReportAlertSuppliesByDateQuery(filter, true);
			// The whole raw result is loaded into a DataSet so each row can be checked in code
			// before anything is returned.
			DataSet ds = ExecuteDataSetQuery(query);

			// Each name must exist as a column in the raw query result, and it is copied as text
			// into the "supply" column of every alert it raises.
			string[] columns = new string[] { "tonerK", "tonerC", "tonerM", "tonerY", "drumK", "drumC", "drumM", "drumY", "fuser", "transfer" };
			// table des résultats
			var result = new DataSet("result");
			var table = result.Tables.Add("alerts");

			// Column order here must match the order of the object array passed to Rows.Add below,
			// which fills the row by position.
			table.Columns.Add("queue", typeof(string));
			table.Columns.Add("group", typeof(string));
			table.Columns.Add("server", typeof(string));
			table.Columns.Add("name", typeof(string));
			table.Columns.Add("location", typeof(string));
			table.Columns.Add("serial_number", typeof(string));
			table.Columns.Add("brand", typeof(string));
			table.Columns.Add("color", typeof(string));
			table.Columns.Add("kind", typeof(string));
			table.Columns.Add("driver", typeof(string));
			table.Columns.Add("ip", typeof(string));
			table.Columns.Add("supply", typeof(string));
			table.Columns.Add("level", typeof(int));
			table.Columns.Add("pages", typeof(int));
			table.Columns.Add("date", typeof(DateTime));
			//on garde trace des queues que l'on a déjà traité
			List<string> queueAlreadyDone = new List<string>();
			// lire les résultats "à la main" pour vérifier si il y a une alerte ou non
			table.BeginLoadData();
			int num;
			// BeginLoadData, just above, turns off notifications, index upkeep and constraints
			// until EndLoadData, so rows are added in bulk.
			foreach (DataRow sqlRow in ds.Tables[0].Rows)
			{
				string queue = Renvolia.Data.SqlHelper.ObjectToString(sqlRow["queue"], string.Empty);
				// A queue seen on an earlier row is skipped entirely, even when its later rows
				// hold lower levels.
				if (queueAlreadyDone.Contains(queue) == false)
				{
					foreach (string column in columns)
					{
						// ObjectToInt is given 100 as its fallback, so a value it cannot turn into
						// a number only raises an alert when thresold is 100 or more.
						num = Renvolia.Data.SqlHelper.ObjectToInt(sqlRow[column], 100);
						// Example: with thresold 10, tonerK 8 and drumK 15 give one row with
						// supply "tonerK" and level 8; a level equal to thresold also counts.
						if (num <= thresold)
						{
							table.Rows.Add(new object[] {
								sqlRow["queue"],
								sqlRow["group"],
								sqlRow["server"],
								sqlRow["name"],
								sqlRow["location"],
								sqlRow["serial_number"],
								sqlRow["brand"],
								sqlRow["color"],
								sqlRow["kind"],
								sqlRow["driver"],
								sqlRow["ip"],
								column, // supply
								num, // depletion
								sqlRow["pages"],
								sqlRow["date"],
							});
						}
					}
					// The queue is marked done whether or not it raised any alert, so its later
					// rows are never considered.
					queueAlreadyDone.Add(queue);
				}
			}
			// Re-enables constraints and indexes; the reader returned next reads the in-memory
			// DataSet, so no database connection stays open.
			table.EndLoadData();
			// retourner les résultats
			return result.CreateDataReader();
		}

		/// <summary>
		/// Streams server counter rows ordered by date, then server. A filter_level of -1 picks the
		/// precision level from the range. Example: yesterday 00:00 to now spans about one day and
		/// ends now, so Store is used. Five days ending three days ago gives Crunch. Anything
		/// longer or older gives Archive.
		/// </summary>
		public DbDataReader ReportServerCountersExport(DateTime from, DateTime to, int filter_level, string filter_server)
		{
			if (filter_level == -1)
			{
				// Auto-level
				TimeSpan span = to.Subtract(from);
				// Distance from the current local time to the end of the range; a range ending in
				// the future gives a negative span and so passes both tests.
				TimeSpan farFromPresent = DateTime.Now.Subtract(to);

				// On regarde si on est dans une période de type "today" ou "yesterday"
				if (span.TotalDays <= 1.1 && farFromPresent.TotalDays <= 1.1)
				{
					filter_level = (int)PrecisionLevel.Store;
				}
				else if (to.Subtract(from).TotalDays < 7.1 && DateTime.Now.Subtract(to).TotalDays <= 7.1)
				{
					filter_level = (int)PrecisionLevel.Crunch;
				}
				else
				{
					filter_level = (int)PrecisionLevel.Archive;
				}
			}
			// The aliases become the column names of the returned reader.
			SqlSelectQuery query = this.SQLProxy.CreateSelectQuery(
				"cntDATE as 'date', cntLEVEL as 'level', cntSERVER as 'server', cntSRVUPTIME as 'uptime', " +
				"cntSRVMEMORY as 'used_memory', cntSRVFREEMEMORY as 'free_memory', " +
				"cntSRVLOADAVERAGE as 'load_average', cntSRVSPOOLDISKFREE as 'disk_free', " +
				"dltSRVSQLQUERIES as 'sql_queries', cntSRVQUEUEDJOBS as 'queued_jobs', cntSRVSTATIONS as 'stations', " +
				"dltSRVDOCSSPOOLED as 'doc_spooled', dltSRVPAGESSPOOLED as 'pages_spooled', " +
				"dltSRVDOCSPRINTED as 'doc_printed', dltSRVPAGESPRINTED as 'pages_printed', " +
				"dltSRVDOCSDELETED as 'doc_deleted', dltSRVPAGESDELETED as 'pages_deleted'",
				StatCollector.Tables.ServerCounters
			);
			// No queue filter is passed, because server counters are filtered only by date, level
			// and server.
			BuildCountersFilters(query, from, to, filter_level, filter_server, null);
			query.OrderBy = "cntDATE, cntSERVER";

			// With CloseConnection, disposing the reader also closes its connection, so the caller
			// must dispose it.
			return ExecuteReader(query, CommandBehavior.CloseConnection);
		}

		/// <summary>
		/// Adds WHERE clauses for counter queries. DateTime.MinValue for from and DateTime.MaxValue
		/// for to mean an open bound. The level test is &gt;=, so the chosen level and every higher
		/// one are included. A queue starting with "$" filters by group: "$Sales" becomes cntQGROUP
		/// = 'Sales'.
		/// </summary>
		private static void BuildCountersFilters(SqlSelectQuery query, DateTime from, DateTime to, int filter_level, string filter_server, string filter_queue)
		{
			if (from != DateTime.MinValue)
			{
				query.AddWhereGE("cntDATE", from);
			}
			if (to != DateTime.MaxValue)
			{
				query.AddWhereLE("cntDATE", to);
			}

			query.AddWhereGE("cntLEVEL", filter_level);
			if (!string.IsNullOrEmpty(filter_server))
			{
				query.AddWhereEQ("cntSERVER", filter_server, true);
			}
			if (!string.IsNullOrEmpty(filter_queue))
			{ // si queue == '$xxx' alors on autorise le QGROUP='xxx'
				if (filter_queue.StartsWith("$", StringComparison.Ordinal))
				{
					query.AddWhereEQ("cntQGROUP", filter_queue.Substring(1), true);
				}
				else if (!string.IsNullOrEmpty(filter_queue))
				{
					query.AddWhereEQ("cntQUEUE", filter_queue, true);
				}
			}
		}

		/// <summary>
		/// Unlike the supply export, rows are streamed straight from SQL with no post-processing;
		/// each filter is applied only when non-empty.
		/// </summary>
		public DbDataReader ReportAvailabilityByDateExport(DateTime from, DateTime to, string filter_server, string filter_queue, string filter_queuegroup)
		{
			SearchFiltersQuery filter = new SearchFiltersQuery();
			filter.WhereDateInRange(from, to);

			if (!string.IsNullOrEmpty(filter_server)) filter.Server = filter_server;
			if (!string.IsNullOrEmpty(filter_queuegroup)) filter.QueueGroup = filter_queuegroup;
			if (!string.IsNullOrEmpty(filter_queue)) filter.Queue = filter_queue;

			// on récupère les resultat "bruts" depuis la base de statistiques
			return ExecuteReader(CreateReportAvailabilityByDateQuery(filter, true), CommandBehavior.CloseConnection);
		}

		#endregion

		#region Helpers...

		/// <summary>
		/// Subquery D groups archive-level SNMP queue counters by server and queue. It sums the
		/// seconds spent in each status and keeps the first and last timeslot. The queue counters
		/// table is joined twice, as F at D.first and as L at D.last, to read sheet totals.
		/// Example: F sheets 1000 and L sheets 1600 over 6 days give delta_pages 600 and
		/// avg_per_day 100.
		/// </summary>
		private SqlSelectQuery CreateReportAvailabilityByDateQuery(SearchFiltersQuery filter, bool forExport)
		{
			SqlSelectQuery subQuery = this.SQLProxy.CreateSelectQuery(
				"cntQUEUE, max(cntQGROUP) as 'qgroup', cntSERVER as 'server', " +
				"min(cntTIMESLOT) as 'first', max(cntTIMESLOT) as 'last', " +
				"sum(dltSTATUSUNREACHABLE) as 'sec_unreachable', " +
				"sum(dltSTATUSERROR) as 'sec_error', " +
				"sum(dltSTATUSOFFLINE) as 'sec_offline', " +
				"sum(dltSTATUSPAUSED) as 'sec_paused', " +
				"sum(dltSTATUSPOWERSAVE) as 'sec_powersave', " +
				"sum(dltSTATUSREADY) as 'sec_ready', " +
				"sum(dltSTATUSWARMINGUP) as 'sec_warmingup', " +
				"sum(dltSTATUSPROCESSING) as 'sec_processing'",
				StatCollector.Tables.QueuesCounters
			);

			if (filter.HasDateFrom)
			{
				// The lower bound is taken from DateFrom through KTL.Time0000.
				subQuery.AddWhereGE("cntDATE", KTL.Time0000(filter.DateFrom));
			}
			if (filter.HasDateTo)
			{
				// The upper bound uses the day after DateTo, passed through KTL.Time0000, not
				// DateTo itself.
				subQuery.AddWhereLE("cntDATE", KTL.Time0000(filter.DateTo.AddDays(1)));
			}
			if (!string.IsNullOrEmpty(filter.Server))
			{
				subQuery.AddWhereEQ("cntSERVER", filter.Server, true);
			}
			if (!string.IsNullOrEmpty(filter.QueueGroup))
			{
				subQuery.AddWhereEQ("cntQGROUP", filter.QueueGroup, true);
			}
			// Only archive-level rows with cntSNMP set count toward the status durations.
			subQuery.AddWhereEQ("cntLEVEL", (int)PrecisionLevel.Archive);
			subQuery.AddWhereEQ("cntSNMP", true);

			// A queue reported by two servers yields two D rows, while the F and L joins below
			// match on queue and timeslot only, not server.
			subQuery.GroupBy = "cntSERVER, cntQUEUE";

			// Comma-separated sources make an inner join whose conditions are the AddWhere clauses
			// below.
			string sqlFrom =
				"\r\n\t" + subQuery.ToSubQuery("D") + ",\r\n" +
				"\t" + StatCollector.Tables.QueuesCounters + " as F,\r\n" +
				"\t" + StatCollector.Tables.QueuesCounters + " as L\r\n";

			StringBuilder sqlSelect = new StringBuilder();
			sqlSelect.Append("\tD.cntQUEUE as 'queue', D.qgroup as 'qgroup', D.server as 'server'\r\n");
			if (forExport)
			{
				// These aliases match the name to ip columns of the supply alert export, each
				// filled with the queue name.
				sqlSelect.Append("\t, D.cntQUEUE as 'name', D.cntQUEUE as 'location', D.cntQUEUE as 'serial_number', D.cntQUEUE as 'brand', D.cntQUEUE as 'color', D.cntQUEUE as 'kind', D.cntQUEUE as 'driver', D.cntQUEUE as 'ip'\r\n");
			}
			sqlSelect.Append("\t, F.cntDATE as 'date_from', L.cntDATE as 'date_to'\r\n");
			// sec_total is the sum of the eight status durations listed on the next line.
			sqlSelect.Append("\t, (D.sec_unreachable + D.sec_error + D.sec_offline + D.sec_paused + D.sec_powersave + D.sec_ready + D.sec_warmingup + D.sec_processing) as 'sec_total'\r\n");
			sqlSelect.Append("\t, D.sec_unreachable, D.sec_error, D.sec_offline, D.sec_paused, D.sec_powersave, D.sec_ready, D.sec_warmingup, D.sec_processing\r\n");
			sqlSelect.Append("\t, F.cntSHEETSTOTAL as 'pages_first', L.cntSHEETSTOTAL as 'pages_last', (L.cntSHEETSTOTAL-F.cntSHEETSTOTAL) as 'delta_pages', ")
				.Append(this.SQLProxy.KeywordDiffDays("F.cntDATE", "L.cntDATE")).Append(" as 'num_days', (L.cntSHEETSTOTAL-F.cntSHEETSTOTAL) / ")
				.Append(this.SQLProxy.KeywordDiffDays("F.cntDATE", "L.cntDATE")).Append(" as 'avg_per_day'\r\n");

			// F and L are pinned to archive rows of the same queue at D's first and last timeslot,
			// so delta_pages is the sheet counter growth between them.
			SqlSelectQuery query = this.SQLProxy.CreateSelectQuery(sqlSelect.ToString(), sqlFrom)
				.AddWhereEQ("F.cntLEVEL", (int)PrecisionLevel.Archive)
				.AddWhere("F.cntQUEUE=D.cntQUEUE")
				.AddWhere("F.cntTIMESLOT=D.first")
				.AddWhereEQ("L.cntLEVEL", (int)PrecisionLevel.Archive)
				.AddWhere("L.cntQUEUE=D.cntQUEUE")
				.AddWhere("L.cntTIMESLOT=D.last")
				.OrderedBy(CreateReportAvailabilityByDateSortKey(filter.Sort))
				.Done();

			return query;
		}

		/// <summary>
		/// A leading "-" selects descending order, and D.cntQUEUE breaks ties. Any other key, null
		/// included, falls to the default of group, then queue.
		/// </summary>
		private static string CreateReportAvailabilityByDateSortKey(string sort)
		{
			switch (sort)
			{
				case "PAGES": return "delta_pages, D.cntQUEUE";
				case "-PAGES": return "delta_pages DESC, D.cntQUEUE";
				case "QUEUE": return "D.cntQUEUE";
				case "-QUEUE": return "D.cntQUEUE DESC";
				case "ERROR": return "sec_error, sec_offline, D.cntQUEUE";
				case "-ERROR": return "sec_error DESC, sec_offline DESC, D.cntQUEUE";
				case "POWERSAVE": return "sec_powersave, sec_ready, D.cntQUEUE";
				case "-POWERSAVE": return "sec_powersave DESC, sec_ready DESC, D.cntQUEUE";
				case "PROCESSING": return "sec_processing, D.cntQUEUE";
				case "-PROCESSING": return "sec_processing DESC, D.cntQUEUE";
				default: return "D.qgroup, D.cntQUEUE";
			}
		}

		#endregion

		/// <summary>
		/// When both slots compare equal, the queue table's slot is returned.
		/// </summary>
		public Timeslot GetLastTimeslot(PrecisionLevel scale)
		{
			Timeslot lastServerSlot = GetRealCrunchTimeSlot(StatCollector.Tables.ServerCounters, scale);
			Timeslot lastQueueSlot = GetRealCrunchTimeSlot(StatCollector.Tables.QueuesCounters, scale);

			// find out which timeslot is the last one
			return lastServerSlot > lastQueueSlot ? lastServerSlot : lastQueueSlot;
		}

		/// <summary>
		/// Reads the highest cntTIMESLOT stored at the given level; ExecuteScalarInt32 is given 0
		/// as its fallback value.
		/// </summary>
		private Timeslot GetRealCrunchTimeSlot(string tableName, PrecisionLevel scale)
		{
			//NOTE: Oracle cannot convert a date to a number, so we have to directly query the underlying value
			SqlSelectQuery query = this.SQLProxy.CreateSelectQuery("MAX(cntTIMESLOT)", tableName)
				.AddWhereEQ("cntLEVEL", (int)scale); //Oracle ne converti pas la date en Int32 donc il faut faire directement sur l'élément SQL

			// Any non-fatal failure is logged as a warning and yields timeslot 0 instead of
			// throwing, so GetLastTimeslot still returns a value.
			try
			{
				int result = this.ExecuteScalarInt32(query, 0);
				return new Timeslot(result, scale);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				Sioux.Warning("Failed to read the last timeslot for table '" + tableName + "' : " + e.Message);
				return new Timeslot(0, scale);
			}
		}

		#region Charting

		internal GraphModel DataGraphQueues(bool groups, string filter_query, string date_from, string date_to, string culture)
		{
			// The end date is replaced by KTL.Time2359 of itself before the filter is built.
			KTL.Date2FromTo(date_from, date_to, DateTime.Now, true, out DateTime dateFrom, out DateTime dateTo);
			dateTo = KTL.Time2359(dateTo);
			var model = new SearchFiltersQuery();
			// Filters from the query string are parsed first, then WhereDateInRange sets the date
			// range from the arguments.
			model.AddQueryFilters(filter_query);
			model.WhereDateInRange(dateFrom, dateTo);
			// Cache lifetime: a range that ended before now is cached 4 hours, a range ending at
			// DateTime.MaxValue 1 hour, and any other 15 minutes. Example: a range ending
			// yesterday gives 4 hours.
			model.CachingLifeTime = (dateTo < DateTime.Now ? TimeSpan.FromHours(4) : dateTo == DateTime.MaxValue ? TimeSpan.FromHours(1) : TimeSpan.FromMinutes(15));
			model.Culture = culture;

			// In per-queue mode each value's Data holds the queue name and drives its color. A
			// queue Context no longer knows gets a color derived from its name's hash. A
			// RemoteQueue gets light gray, a disabled queue dark gray, and otherwise the brand
			// color is used.
			GraphData series = GraphGetDataByQueue(groups, true, true, model);
			if (!groups)
			{
				for (int i = 0; i < series.Count; i++)
				{
					string name = (string)series.Values[i].Data;
					PrinterQueue queue = Context.GetQueue(name, false);
					if (queue == null)
					{ // si aucune queue n'est trouvée c'est qu'elle a été supprimée
						GraphHelper.SetPenValueColor(series.Values, i, GraphHelper.GetRandomColor(name.GetHashCode()));
					}
					else if (queue is RemoteQueue)
					{ // Afficher une couleur spéciale pour les queues avec Server-Only (pas de ScanSpool)
						GraphHelper.SetPenValueColor(series.Values, i, GraphColor.LightGray);
					}
					else if (!queue.IsEnabled)
					{ // Afficher une couleur spéciale pour les queues qui ne sont plus actives
						GraphHelper.SetPenValueColor(series.Values, i, GraphColor.DarkGray);
					}
					else
					{ // Affiche la couleur de la queue
						GraphHelper.SetPenValueColor(series.Values, i, GraphHelper.GetQueueBrandColor(queue.Brand));
					}
				}
			}
			else
			{
				// In group mode, labels starting with "$WML" are translated. The color comes from
				// the hash of the label read before translation, so it does not change with the
				// culture.
				WmlLanguagePack lang = Renvolia.Globalization.Wml.WmlMessages.CurrentApplication.GetLanguagePack(culture, false);
				for (int i = 0; i < series.Count; i++)
				{
					string name = series.Values[i].Label;
					if (name.StartsWith("$WML", StringComparison.Ordinal))
					{ // Si le nom commence par $WML, prend le message localisé
						series.Values[i].Label = lang.Translate(name);
					}
					GraphHelper.SetPenValueColor(series.Values, i, GraphHelper.GetRandomColor(name.GetHashCode()));
				}
			}

			return new GraphModel
			{
				Name = "Queues",
				GraphCollection = new GraphCollection(series)
			};
		}

		/// <summary>
		/// Station is cleared after parsing the filters, so the graph covers every station even
		/// when filter_query names one.
		/// </summary>
		internal GraphModel DataGraphStations(string filter_query, string date_from, string date_to, string culture)
		{
			KTL.Date2FromTo(date_from, date_to, DateTime.Now, true, out DateTime dateFrom, out DateTime dateTo);
			dateTo = KTL.Time2359(dateTo);
			var model = new SearchFiltersQuery();
			model.AddQueryFilters(filter_query);
			model.Station = null;
			model.WhereDateInRange(dateFrom, dateTo);
			model.CachingLifeTime = (dateTo < DateTime.Now ? TimeSpan.FromHours(4) : dateTo == DateTime.MaxValue ? TimeSpan.FromHours(1) : TimeSpan.FromMinutes(15));
			model.Culture = culture;

			return new GraphModel
			{
				Name = "Stations",
				GraphCollection = new GraphCollection(GraphGetDataByStations(true, true, model))
			};
		}

		/// <summary>
		/// Builds one series compared against the others for a queue, a queue group or a user,
		/// measured in the unit named by what. The unit is checked before item, so a bad what
		/// throws even when item is also invalid. Colors default to dark blue, with dark red for
		/// cost and price and dark green for color pages.
		/// </summary>
		internal VersusGraphModel DataGraphVersusOthers(string item, string what, string filter_query, string date_from, string date_to, string culture)
		{
			// item: "queue", "queuegroup", "user"... détermine qu'esque l'on regarde comme courbe
			// what: "pages", "cost", "price", "color", "sheets"... qu'esque l'on compare contre les autres (et donc aussi l'unité utiliser 
			// filter_query: query complète de filtrage sur la DB 

			if (String.IsNullOrEmpty(item)) { throw new ArgumentNullException(nameof(item)); }
			item = item.ToLowerInvariant();

			// A null what means "pages"; the case fold makes "PAGES" and "pages" match alike.
			what = (what ?? "pages").ToLowerInvariant();

			KTL.Date2FromTo(date_from, date_to, DateTime.Now, true, out DateTime dateFrom, out DateTime dateTo);
			dateTo = KTL.Time2359(dateTo);
			var lang = WmlMessages.CurrentApplication.GetLanguagePack(culture, false);

			var model = new SearchFiltersQuery();
			model.AddQueryFilters(filter_query);
			model.WhereDateInRange(dateFrom, dateTo);
			model.CachingLifeTime = (dateTo < DateTime.Now ? TimeSpan.FromHours(4) : dateTo == DateTime.MaxValue ? TimeSpan.FromHours(1) : TimeSpan.FromMinutes(15));
			model.Culture = culture;

			GraphData series;
			StatUnit unit;
			string unitText;
			GraphColor color = GraphColor.DarkBlue;
			switch (what)
			{
				case "jobs":
					{
						unit = StatUnit.Jobs;
						unitText = lang.GetMessage("GRAPHS/LABELS/JOBS", "Jobs");
						break;
					}
				case "pages":
					{
						unit = StatUnit.LogicalPages;
						unitText = lang.GetMessage("GRAPHS/LABELS/PAGES", "Pages");
						break;
					}
				case "sheets":
					{
						unit = StatUnit.Sheets;
						unitText = lang.GetMessage("GRAPHS/LABELS/SHEETS", "Sheets");
						break;
					}
				case "cost":
					{
						unit = StatUnit.RealCost;
						color = GraphColor.DarkRed;
						unitText = lang.GetMessage("GRAPHS/LABELS/COST", "Cost");
						break;
					}
				case "price":
					{
						unit = StatUnit.Price;
						color = GraphColor.DarkRed;
						unitText = lang.GetMessage("GRAPHS/LABELS/PRICE", "Price");
						break;
					}
				case "color":
					{
						unit = StatUnit.ColorPages;
						color = GraphColor.DarkGreen;
						unitText = lang.GetMessage("GRAPHS/LABELS/COLOR", "Color");
						break;
					}
				default:
					{ // spécification d'unité invalide
						throw new ArgumentException("Invalid data keyword", nameof(what));
					}
			}

			// The item needs a queue filter and forbids a role filter.
			if (item == "queue")
			{
				if (string.IsNullOrEmpty(model.Queue))
				{
					throw new ArgumentException("Missing queue filter", nameof(filter_query));
				}
				if (!string.IsNullOrEmpty(model.Role))
				{
					throw new ArgumentException("You cannot specifiy a role filter when item equals 'queue'", nameof(filter_query));
				}
				series = GraphGetDataByQueueVersusOther(unit, true, model);
			}
			else if (item == "group" || item == "queuegroup")
			{
				if (string.IsNullOrEmpty(model.QueueGroup))
				{
					throw new ArgumentException("Missing queue group filter", nameof(filter_query));
				}
				if (!string.IsNullOrEmpty(model.Queue))
				{
					throw new ArgumentException("You cannot specify a queue filter when item equals 'queuegroup'", nameof(filter_query));
				}
				if (!string.IsNullOrEmpty(model.Role))
				{
					throw new ArgumentException("You cannot specifiy a role filter when item equals 'queuegroup'", nameof(filter_query));
				}
				series = GraphGetDataByQueueVersusOther(unit, true, model);
			}
			else if (item == "user")
			{
				if (string.IsNullOrEmpty(model.UserLogin))
				{
					throw new ArgumentException("Missing user filter", nameof(filter_query));
				}
				series = GraphGetDataByUserVersusOther(unit, true, model);
			}
			else
			{
				throw new ArgumentException($"Unknown item '{item}'", nameof(item));
			}

			return new VersusGraphModel
			{
				Name = "Versus",
				Color = color,
				GraphCollection = new GraphCollection(series),
				Label = unitText,
				GraphParameters = new GraphParameters
				{
					Culture = model.Culture
				}
			};
		}

		/// <summary>
		/// Returns the raw status series in real cost rather than a graph model.
		/// </summary>
		internal GraphData DataGraphSavings(string filter_query, string date_from, string date_to, string culture)
		{
			KTL.Date2FromTo(date_from, date_to, DateTime.Now, true, out DateTime dateFrom, out DateTime dateTo);
			dateTo = KTL.Time2359(dateTo);
			var model = new SearchFiltersQuery();
			model.AddQueryFilters(filter_query);
			model.WhereDateInRange(dateFrom, dateTo);
			model.CachingLifeTime = (dateTo < DateTime.Now ? TimeSpan.FromHours(4) : dateTo == DateTime.MaxValue ? TimeSpan.FromHours(1) : TimeSpan.FromMinutes(15));
			model.Culture = culture;

			return GraphGetDataByStatus(StatUnit.RealCost, false, model);
		}

		/// <summary>
		/// Builds the page counts by status. When IsAggregateStats is set, no redirected series is
		/// read and null is passed as the second series of the collection.
		/// </summary>
		internal GraphModel DataGraphStatus(string filter_query, string date_from, string date_to, string culture)
		{
			KTL.Date2FromTo(date_from, date_to, DateTime.Now, true, out DateTime dateFrom, out DateTime dateTo);
			dateTo = KTL.Time2359(dateTo);
			var model = new SearchFiltersQuery();
			model.AddQueryFilters(filter_query);
			model.WhereDateInRange(dateFrom, dateTo);
			model.CachingLifeTime = (dateTo < DateTime.Now ? TimeSpan.FromHours(4) : dateTo == DateTime.MaxValue ? TimeSpan.FromHours(1) : TimeSpan.FromMinutes(15));
			model.Culture = culture;

			GraphData labelled = GraphGetDataByStatus(StatUnit.LogicalPages, false, model);
			GraphData redirected = null;
			if (!IsAggregateStats)
			{
				redirected = GraphGetDataByRedirected(StatUnit.LogicalPages, false, model);
			}

			return new GraphModel
			{
				Name = "Status",
				GraphCollection = new GraphCollection(labelled, redirected),
				GraphParameters = new GraphParameters
				{
					IsAggregateStats = this.IsAggregateStats,
					Culture = model.Culture
				}
			};
		}

		/// <summary>
		/// Builds the job type series, with the dates, filters and cache lifetime set as in the
		/// other chart methods.
		/// </summary>
		internal GraphModel DataGraphJobType(string filter_query, string date_from, string date_to, string culture)
		{
			KTL.Date2FromTo(date_from, date_to, DateTime.Now, true, out DateTime dateFrom, out DateTime dateTo);
			dateTo = KTL.Time2359(dateTo);
			var model = new SearchFiltersQuery();
			model.AddQueryFilters(filter_query);
			model.WhereDateInRange(dateFrom, dateTo);
			model.CachingLifeTime = (dateTo < DateTime.Now ? TimeSpan.FromHours(4) : dateTo == DateTime.MaxValue ? TimeSpan.FromHours(1) : TimeSpan.FromMinutes(15));
			model.Culture = culture;

			return new GraphModel
			{
				Name = "JobTypes",
				GraphCollection = new GraphCollection(GraphGetDataByJobType(true, true, model)),
				GraphParameters = new GraphParameters
				{
					Culture = model.Culture
				}
			};
		}

		/// <summary>
		/// Each value's Data holds a filter name. Its label becomes the filter's localized name and
		/// its color shows the filter type: dark yellow for user on queue, dark green for user
		/// only, dark blue for queue only and dark red for neither. A name Context no longer knows
		/// is shown gray.
		/// </summary>
		internal GraphModel DataGraphFilter(string filter_query, string date_from, string date_to, string culture)
		{
			KTL.Date2FromTo(date_from, date_to, DateTime.Now, true, out DateTime dateFrom, out DateTime dateTo);
			dateTo = KTL.Time2359(dateTo);
			var model = new SearchFiltersQuery();
			model.AddQueryFilters(filter_query);
			model.WhereDateInRange(dateFrom, dateTo);
			model.CachingLifeTime = (dateTo < DateTime.Now ? TimeSpan.FromHours(4) : dateTo == DateTime.MaxValue ? TimeSpan.FromHours(1) : TimeSpan.FromMinutes(15));
			model.Culture = culture;

			WmlLanguagePack lang = Renvolia.Globalization.Wml.WmlMessages.CurrentApplication.GetLanguagePack(culture, false);
			GraphData data = GraphGetDataByFilter(true, false, false, model);
			for (int i = 0; i < data.Count; i++)
			{
				// The "as" cast makes any non-string Data count as no filter, like null or empty.
				string filterName = data.Values[i].Data as string;
				if (!string.IsNullOrEmpty(filterName))
				{
					Filter filter = Context.Filters[filterName];
					if (filter != null)
					{
						data.Values[i].Label = filter.GetLocalizedName(lang);
						if (filter.IsUserType)
						{ // utilisateur
							if (filter.IsQueueType)
							{ // utilisateur sur queue
								GraphHelper.SetPenValueColor(data.Values, i, GraphColor.DarkYellow);
							}
							else
							{ // utilisateur seul
								GraphHelper.SetPenValueColor(data.Values, i, GraphColor.DarkGreen);
							}
						}
						else if (filter.IsQueueType)
						{ // uniquement filtre sur la queue
							GraphHelper.SetPenValueColor(data.Values, i, GraphColor.DarkBlue);
						}
						else
						{ // filtre "pas de rôle"...
							GraphHelper.SetPenValueColor(data.Values, i, GraphColor.DarkRed);
						}
					}
					else
					{ // filtre non existant (peut-être supprimé)
						GraphHelper.SetPenValueColor(data.Values, i, GraphColor.Gray);
					}
				}
				else
				{ // aucun filtre
					data.Values[i].Label = "(no filter)";
					GraphHelper.SetPenValueColor(data.Values, i, GraphColor.DarkGray);
				}
			}
			return new GraphModel
			{
				Name ="Filters",
				GraphCollection = new GraphCollection(data),
				GraphParameters = new GraphParameters
				{
					Culture = model.Culture
				}
			};
		}

		/// <summary>
		/// The model comes from GetSearchFilterQuery rather than the inline setup of the other
		/// methods. With show_color, the color series is added second after the format series.
		/// </summary>
		internal GraphModel DataGraphFormat(string filter_query, string date_from, string date_to, bool show_color, string filters, string culture)
		{
			var model = GetSearchFilterQuery(filter_query, date_from, date_to, culture);
			if (show_color)
			{
				var graphFormats = GraphGetDataByFormat(true, true, model);
				var graphColor = GraphGetDataByColor(true, true, model);
				return new GraphModel
				{
					Name ="Formats",
					GraphCollection = new GraphCollection(graphFormats, graphColor),
					GraphParameters = new GraphParameters
					{
						Culture = model.Culture
					}
				};
			}
			else
			{
				GraphData formats = GraphGetDataByFormat(true, true, model);
				return new GraphModel
				{
					Name ="Formats",
					GraphCollection = new GraphCollection(formats),
					GraphParameters = new GraphParameters
					{
						Culture = model.Culture
					}
				};
			}
		}

		#endregion
	}

}
