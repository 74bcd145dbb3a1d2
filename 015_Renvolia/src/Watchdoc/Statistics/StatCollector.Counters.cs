/*
 * Condenses, reloads, queries and reports printer counter statistics kept in the server and queue
 * counter tables. LevelsSum reads rows of the next lower precision level in one time window,
 * combines each column with CrunchHelper, then replaces the row at the target slot with one
 * positional insert. Replicated rows are left alone. LevelsLoadPreviousValues copies a queue's
 * latest stored counters back onto the PrinterQueue. The Create* methods build select queries, and
 * the Report* methods pair the first and last archived SNMP rows per queue to produce XML
 * fragments or a reader.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Data;
using Renvolia.Logging;
using Renvolia.Tools;
using Renvolia.Watchdoc.Logging;
using Renvolia.Watchdoc.Queues;
using Renvolia.Data.Replication;

namespace Renvolia.Watchdoc.Statistics
{
	public partial class StatCollector
	{

		#region Crunch Statistics (advanced)...

		/// <summary>
		/// Returns true only when exactly one combined row is inserted at the slot's level. It
		/// returns false when the collector is not ready or is read-only, when there is nothing to
		/// combine, when the existing row is protected by its moved flag, or when the insert does
		/// not affect exactly one row.
		/// </summary>
		private bool LevelsSum(string tableName, string serverId, string queueId, string queueGroupId, Timeslot slot)
		{
			if (!this.IsReady || this.IsReadOnly) return false;

			#region Validate parameters...

			tableName.NotNull("tableName");
			serverId.NotNull("serverId");
			// The insert writes queue and group together, so a queue id without a group id is
			// rejected.
			if (queueId != null && queueGroupId == null) throw new ArgumentNullException("queueGroupId");

			#endregion

			// Counts the leading key columns skipped when copying values: date, timeslot, level
			// and server (4), plus queue and group (6) when filtering on a queue.
			int firstColumnIndex = 4;

			// The source window is every lower-level row from the previous slot's lower bound up
			// to, but not including, this slot's lower bound.
			Timeslot previous = slot.Previous.GetLevelBelow();
			Timeslot target = slot.GetLevelBelow();

			// sum all the levels below ...

			var sumQuery = SQLProxy.CreateSelectQuery("*", tableName);
			sumQuery.AddWhereGE("cntTIMESLOT", previous.Value);
			sumQuery.AddWhereLT("cntTIMESLOT", target.Value);
			sumQuery.AddWhereEQ("cntLEVEL", (int)target.Level);
			sumQuery.AddWhereEQ("cntSERVER", serverId, true);
			if (queueId != null)
			{
				sumQuery.AddWhereEQ("cntQUEUE", queueId, true);
				firstColumnIndex = 6;
			}
			sumQuery.OrderBy = "cntTIMESLOT";

			int rows;
			int cols;
			int movedColumnIndex = -1;
			object[] results;

			#region fetch values...

			if (Sioux.IsDebug && IsDebugLogger)
			{
				Sioux.Debug(String.Format("LevelsSum({0}) fetching values: {1}", slot, sumQuery));
			}

			DataTable table;
			using (var ds = this.ExecuteDataSetQuery(sumQuery))
			{
				table = ds.Tables[0];
				table.TableName = tableName;

				rows = table.Rows.Count;
				// An empty window leaves any existing row at the slot untouched.
				if (rows == 0) return false;// no rows to summarize

				cols = table.Columns.Count;

				// Newer schemas have a cntMOVED column inside the value columns, at absolute
				// position 64 for queues or 18 for servers. It is rebased here to an index among
				// the value columns so the copy loops can step over it.
				if (this.DatabaseVersion >= StatDbVersion.DS35NETSTANDARD)
				{
					switch (tableName)
					{
						case TABLE_QUEUESCOUNTERS: movedColumnIndex = 64 - firstColumnIndex; break;
						case TABLE_SERVERCOUNTERS: movedColumnIndex = 18 - firstColumnIndex; break;
						default: throw new NotSupportedException("Table '" + tableName + "' is not supported for crunch operations");
					}
				}

				// Holds one array per value column, each with one entry per fetched row, so every
				// column can be crunched on its own.
				object[][] values = new object[cols - firstColumnIndex - (movedColumnIndex > 0 ? 1 : 0)][];
				for (int col = 0; col < values.Length; col++)
				{
					values[col] = new object[rows];
				}
				for (int row = 0; row < rows; row++)
				{
					DataRow r = table.Rows[row];
					for (int col = 0; col < cols - firstColumnIndex - (movedColumnIndex > 0 ? 1 : 0); col++)
					{
						// Value columns at or past the moved index read one column further right.
						// For server counters (first index 4, moved index 14), value 13 reads
						// column 17 and value 14 reads column 19, skipping column 18.
						values[col][row] = r[col + firstColumnIndex + (movedColumnIndex > 0 && col >= movedColumnIndex ? 1 : 0)];
					}
				}

				results = new object[cols - firstColumnIndex - (movedColumnIndex > 0 ? 1 : 0)];
				for (int col = 0; col < cols - firstColumnIndex - (movedColumnIndex > 0 ? 1 : 0); col++)
				{
					DataColumn column = table.Columns[col + firstColumnIndex + (movedColumnIndex > 0 && col >= movedColumnIndex ? 1 : 0)];
					// The DataColumn is passed alongside its values so the crunch can depend on
					// the column.
					results[col] = CrunchHelper.Crunch(column, values[col]);
				}
			}
			#endregion


			#region check existence, delete lower levels

			// Looks for a row already stored at this exact slot, level, server and queue, which
			// the new result will replace.
			var duplicateQuery = SQLProxy.CreateSelectQuery("cntTIMESLOT", tableName);
			duplicateQuery.AddWhereEQ("cntTIMESLOT", slot.Value);
			duplicateQuery.AddWhereEQ("cntLEVEL", (int)slot.Level);
			duplicateQuery.AddWhereEQ("cntSERVER", serverId, true);
			if (!String.IsNullOrEmpty(queueId))
			{
				duplicateQuery.AddWhereEQ("cntQUEUE", queueId, true);
			}

			if (Sioux.IsDebug && IsDebugLogger)
			{
				Sioux.Debug(String.Format("LevelsSum({0}): checking duplicate {1}", slot, duplicateQuery));
			}

			if (this.ExecuteCountRows(duplicateQuery) > 0)
			{
				if (this.DatabaseVersion >= StatDbVersion.DS35NETSTANDARD)
				{
					duplicateQuery.Select = "cntMOVED";
					// The flag falls back to 0 when the query returns no value.
					int moved = this.ExecuteScalarInt32(duplicateQuery, 0);
					// A flag below 0 or at 254 and above makes the whole crunch stop without
					// touching the existing row.
					if (moved < 0 || moved >= 254)
					{
						if (Sioux.IsWarning)
						{
							Sioux.Warning(String.Format(
								"Skipping crunch on {0} / {1} / {2} at {3} because an existing entry was already replicated to another database!", tableName, serverId, queueId ?? "*", slot));
						}
						return false;
					}
				}

				// The old row is deleted before the insert, so a later failure in this method
				// leaves the slot with no row.
				var deleteQuery = SQLProxy.CreateDeleteQuery(tableName);
				deleteQuery.AddWhereEQ("cntTIMESLOT", slot.Value);
				deleteQuery.AddWhereEQ("cntLEVEL", (int)slot.Level);
				deleteQuery.AddWhereEQ("cntSERVER", serverId, true);
				if (!String.IsNullOrEmpty(queueId))
				{
					deleteQuery.AddWhereEQ("cntQUEUE", queueId, true);
				}

				if (Sioux.IsDebug && IsDebugLogger)
				{
					Sioux.Debug(String.Format("LevelsSum({0}): removing duplicate {1}", slot, deleteQuery));
				}

				this.ExecuteNonQuery(deleteQuery);
			}
			#endregion

			#region insert new value

			// Values are added in table column order: date, timeslot, level, server, then queue
			// and group when present, then the crunched values.
			var insertQuery = SQLProxy.CreateInsertQuery(tableName);
			insertQuery.AddValue(slot.Date);
			insertQuery.AddValue(slot.Value);
			insertQuery.AddValue((int)slot.Level);
			insertQuery.AddValue(serverId);
			if (!String.IsNullOrEmpty(queueId))
			{
				insertQuery.AddValue(queueId);
				insertQuery.AddValue(queueGroupId);
			}
			for (int cell = 0; cell < results.Length; cell++)
			{
				// The insert is positional, so the moved flag goes in just before the value that
				// follows it. Slots below Archive (a day) are written StillAlive and Archive gets NULL.
				if (movedColumnIndex > 0 && cell == movedColumnIndex)
				{
					if (slot.Level < PrecisionLevel.Archive) insertQuery.AddValue(DataReplicationManager.MovedFlags.StillAlive); else insertQuery.AddNULL();
				}
				// A column that crunched to null is written as NULL without going through the type
				// switch.
				if (results[cell] == null)
				{
					insertQuery.AddNULL();
					continue;
				}
				// The switch is on the lowercased type name, so Int64, Double and String match.
				// Any other type throws before the insert runs, which is after the delete has
				// already happened.
				switch (results[cell].GetType().Name.ToLowerInvariant())
				{
					case "int64":
						// -1 is given to AddValueOrNULL as the marker value for this column type,
						// and null is used for strings.
						insertQuery.AddValueOrNULL((long)results[cell], -1L);
						break;
					case "double":
						insertQuery.AddValueOrNULL((double)results[cell], -1D);
						break;
					case "string":
						insertQuery.AddValueOrNULL((string)results[cell], null);
						break;
					default:
						throw new NotSupportedException("Type '" + results[cell].GetType().Name + "' is not supported when setting value for crunch");
				}
			}
			// When the moved column is the last column, the loop never reaches its index, so the
			// flag is appended here. The count check confirms that exactly one column is still
			// missing: 4 key columns plus 14 values equals 19 - 1 for a 19-column server table.
			if (movedColumnIndex == results.Length && insertQuery.Values.Count == cols - 1)
			{
				if (slot.Level < PrecisionLevel.Archive) insertQuery.AddValue(DataReplicationManager.MovedFlags.StillAlive); else insertQuery.AddNULL();
			}

			if (Sioux.IsDebug && IsDebugLogger)
			{
				Sioux.Debug(String.Format("LevelsSum({0}): updating values {1}", slot, insertQuery));
			}
			// The write counts as successful only when exactly one row was affected.
			int n = this.ExecuteNonQuery(insertQuery);
			if (n != 1)
			{
				StatCollector.Sioux.Warning(string.Format("Failed to insert rows into {0} ({1} : {2}", tableName, n, insertQuery));
				return false;
			}
			else
			{
				return true;
			}
			#endregion
		}

		/// <summary>
		/// Maps 0 and negative readings to -1: 0 becomes -1 and 125 stays 125.
		/// </summary>
		private static long LevelsZeroMeansUnknown(long value)
		{
			return (value <= 0) ? -1 : value;
		}

		/// <summary>
		/// Only the slot's level is used to filter, together with server and queue; the newest row
		/// at that level wins. It returns true when nothing is stored and false on any exception,
		/// which is swallowed.
		/// </summary>
		public bool LevelsLoadPreviousValues(string serverId, PrinterQueue queue, Timeslot slot)
		{
			try
			{
				// The reader below reads by position, so this column order must match the indexes
				// r[0] to r[14].
				var query = SQLProxy.CreateSelectQuery("cntSHEETSTOTAL, cntSHEETSBLACK, cntSHEETSCOLOR, cntSHEETSDUPLEX, cntSHEETSA4, cntSHEETSA3, cntSHEETSPRINT, cntSHEETSCOPY,  cntSHEETSSCAN,  cntSHEETSFAX, cntSHEETSBLACKPRINT, cntSHEETSCOLORPRINT, cntSHEETSSESSION, cntSHEETSBLACKCOPY, cntSHEETSCOLORCOPY", StatCollector.Tables.QueuesCounters);
				query.AddWhereEQ("cntLEVEL", (int)slot.Level);
				query.AddWhereEQ("cntSERVER", serverId, true);
				query.AddWhereEQ("cntQUEUE", queue.Id, true);
				query.OrderBy = "cntTIMESLOT DESC";
				// Descending timeslot order with a limit of one row returns only the latest entry.
				query.Count = 1;
				if (Sioux.IsDebug && IsDebugLogger)
				{
					Sioux.Debug("LevelsLoadPreviousValues(" + slot.ToString() + "): " + query);
				}
				// CloseConnection ties the connection's lifetime to the reader, which the using
				// block disposes.
				using (var r = this.ExecuteReader(query, CommandBehavior.CloseConnection))
				{
					// No stored row leaves the queue's counters as they were and still reports
					// success.
					if (!r.Read()) return true;

					// A NULL cell converts to -1, and a stored 0 is also turned into -1.
					queue.SetCounterLevel("SHEETSTOTAL", LevelsZeroMeansUnknown(SqlHelper.ObjectToLong(r[0], -1)));
					queue.SetCounterLevel("SHEETSBLACK", LevelsZeroMeansUnknown(SqlHelper.ObjectToLong(r[1], -1)));
					queue.SetCounterLevel("SHEETSCOLOR", LevelsZeroMeansUnknown(SqlHelper.ObjectToLong(r[2], -1)));
					queue.SetCounterLevel("SHEETSDUPLEX", LevelsZeroMeansUnknown(SqlHelper.ObjectToLong(r[3], -1)));
					queue.SetCounterLevel("SHEETSA4", LevelsZeroMeansUnknown(SqlHelper.ObjectToLong(r[4], -1)));
					queue.SetCounterLevel("SHEETSA3", LevelsZeroMeansUnknown(SqlHelper.ObjectToLong(r[5], -1)));
					queue.SetCounterLevel("SHEETSPRINT", LevelsZeroMeansUnknown(SqlHelper.ObjectToLong(r[6], -1)));
					queue.SetCounterLevel("SHEETSCOPY", LevelsZeroMeansUnknown(SqlHelper.ObjectToLong(r[7], -1)));
					queue.SetCounterLevel("SHEETSSCAN", LevelsZeroMeansUnknown(SqlHelper.ObjectToLong(r[8], -1)));
					queue.SetCounterLevel("SHEETSFAX", LevelsZeroMeansUnknown(SqlHelper.ObjectToLong(r[9], -1)));
					queue.SetCounterLevel("SHEETSBLACKPRINT", LevelsZeroMeansUnknown(SqlHelper.ObjectToLong(r[10], -1)));
					queue.SetCounterLevel("SHEETSCOLORPRINT", LevelsZeroMeansUnknown(SqlHelper.ObjectToLong(r[11], -1)));
					// The session counter goes through its own setter, unlike the other fourteen
					// counters.
					queue.SetSessionCounterLevel("SHEETSSESSION", LevelsZeroMeansUnknown(SqlHelper.ObjectToLong(r[12], -1)));
					queue.SetCounterLevel("SHEETSBLACKCOPY", LevelsZeroMeansUnknown(SqlHelper.ObjectToLong(r[13], -1)));
					queue.SetCounterLevel("SHEETSCOLORCOPY", LevelsZeroMeansUnknown(SqlHelper.ObjectToLong(r[14], -1)));
				}
				return true;
			}
			catch 
			{
				// Any database or conversion error is reported only as a false result.
				return false;
			}
		}

		/// <summary>
		/// A negative span yields null.
		/// </summary>
		private static double? LevelsGetAsMilliseconds(TimeSpan value, bool rounded)
		{
			if (value < TimeSpan.Zero) return null;
			double v = value.TotalMilliseconds;
			if (!rounded) return v;
			// Rounded values below one millisecond go up, so 0.3 gives 1 and 0 stays 0. Larger
			// values round half away from zero, so 2.5 gives 3.
			return v < 1 ? Math.Ceiling(v) : Math.Round(v, MidpointRounding.AwayFromZero);
		}

		#endregion

		#region Counters query creation....

		public SqlSelectQuery CreateCountersServerQuery(string[] columnNames, string serverId, System.DateTime startDate, TimeSpan duration, PrecisionLevel currentScale, string sort)
		{
			// Passes null queue and group, so server rows are filtered by server and level only.
			return this.CreateCountersQuery(StatCollector.Tables.ServerCounters, columnNames, serverId, null, null, startDate, duration, currentScale, sort);
		}

		public SqlSelectQuery CreateCountersQueuesQuery(string[] columnNames, string serverId, string queueId, string queueGroupId, System.DateTime startDate, TimeSpan duration, PrecisionLevel currentScale, string sort)
		{
			return this.CreateCountersQuery(StatCollector.Tables.QueuesCounters, columnNames, serverId, queueId, queueGroupId, startDate, duration, currentScale, sort);
		}

		/// <summary>
		/// The date range is inclusive at both ends. DateTime.MinValue as the start, or an end
		/// equal to DateTime.MaxValue, drops that bound. Empty queue, group or server ids add no
		/// filter, and null column names select every column.
		/// </summary>
		public SqlSelectQuery CreateCountersQuery(string tableName, string[] columnNames, string serverId, string queueId, string queueGroupId, System.DateTime startDate, TimeSpan duration, PrecisionLevel currentScale, string sort)
		{
			DateTime endDate = startDate + duration;
			String orderBy = "cntDATE";
			if (!String.IsNullOrEmpty(sort))
			{
				// Only a leading "-" matters: it reverses the cntDATE order, and any other sort
				// text keeps it ascending.
				bool reversed = sort.StartsWith("-", StringComparison.Ordinal);
				if (reversed) orderBy = SqlHelper.ReverseSortBy(orderBy);
			}

			var sqlSelect = SQLProxy.CreateSelectQuery(
					columnNames == null ? "*" : String.Join(", ", columnNames),
					tableName
					);
			if (startDate != DateTime.MinValue) sqlSelect.AddWhereGE("cntDATE", startDate);
			if (endDate != DateTime.MaxValue) sqlSelect.AddWhereLE("cntDATE", endDate);
			sqlSelect.AddWhereEQ("cntLEVEL", (int)currentScale);
			if (!String.IsNullOrEmpty(queueId)) sqlSelect.AddWhereEQ("cntQUEUE", queueId, true);
			if (!String.IsNullOrEmpty(queueGroupId)) sqlSelect.AddWhereEQ("cntQGROUP", queueGroupId, true);
			if (!String.IsNullOrEmpty(serverId)) sqlSelect.AddWhereEQ("cntSERVER", serverId, true);
			sqlSelect.OrderBy = orderBy;

			if (Sioux.IsDebug && IsDebugLogger)
			{
				Sioux.Debug("CreateStatusSelectQuery : " + sqlSelect);
			}

			return sqlSelect;
		}

		#endregion

		#region Counters report...

		/// <summary>
		/// Returns two concatenated fragments, First and Last. They hold the earliest and latest
		/// archive-level SNMP rows for one queue within the optional date range.
		/// </summary>
		public string ReportCountersByQueueAsXml(SearchFiltersQuery filter)
		{
			Contract.NotNull(filter, "filter");
			if (string.IsNullOrEmpty(filter.Queue)) throw new ArgumentException("Must provider a filtering queue", "filter");

			var q = SQLProxy.CreateSelectQuery("*", StatCollector.Tables.QueuesCounters);
			q.AddWhereEQ("cntLEVEL", (int) PrecisionLevel.Archive);
			q.AddWhereEQ("cntQUEUE", filter.Queue);
			if (filter.HasDateFrom) q.AddWhereGE("cntDATE", filter.DateFrom.Time0000());
			// The upper bound is midnight after DateTo, and it is inclusive.
			if (filter.HasDateTo) q.AddWhereLE("cntDATE", filter.DateTo.AddDays(1).Time0000());
			q.AddWhereEQ("cntSNMP", true);
			// The same query object serves both lookups; only OrderBy changes between the two
			// executions.
			q.Count = 1;
			q.OrderBy = "cntDATE";
			var firstResult = this.ExecuteXMLQuery(q, "Counters", "First", true, "cnt");
			q.OrderBy = "cntDATE DESC";
			var lastResult = this.ExecuteXMLQuery(q, "Counters", "Last", true, "cnt");

			// The Last element gets DateTo in place of the stored date.
			if (filter.HasDateTo)
			{ // fix last date
				// <Last cntDATE="2016-07-16T23:59:59+03:00"></Last>
				int n = lastResult.IndexOf("<Last cntDATE=", StringComparison.Ordinal);
				if (n > 0)
				{

					n += "<Last cntDATE=\"".Length;
					int end = lastResult.IndexOf("\"", n, StringComparison.Ordinal);
					string lastDate = lastResult.Substring(n, end - n);
					// Replace substitutes every occurrence of that date text in the fragment, not
					// only the attribute.
					lastResult = lastResult.Replace(lastDate, filter.DateTo.ToString("yyyy-MM-ddTHH:mm:sszzz"));
				}
			}

			return firstResult + lastResult;
		}

		#region Counters By Date...

		/// <summary>
		/// Subquery D finds, per server and queue, the first and last archive-level SNMP timeslot
		/// in range. F and L are joined back on those timeslots so each counter gets first, last
		/// and delta values.
		/// </summary>
		private SqlSelectQuery CreateReportCountersByDateQuery(SearchFiltersQuery filter, bool forExport)
		{
			// report counters by date for all queues

			var rangeQuery = SQLProxy.CreateSelectQuery(
					"cntQUEUE, max(cntQGROUP) as 'qgroup', cntSERVER as 'server', min(cntTIMESLOT) as 'first', max(cntTIMESLOT) as 'last'",
					StatCollector.Tables.QueuesCounters
				)
				.AddWhereGE(filter.HasDateFrom, "cntDATE", filter.DateFrom.Time0000())
				.AddWhereLE(filter.HasDateTo, "cntDATE", filter.DateTo.AddDays(1).Time0000())
				.AddWhereEQ(!String.IsNullOrEmpty(filter.Server), "cntSERVER", filter.Server, true)
				.AddWhereEQ(!String.IsNullOrEmpty(filter.QueueGroup), "cntQGROUP", filter.QueueGroup, true)
				.AddWhereEQ("cntLEVEL", (int)PrecisionLevel.Archive)
				.AddWhereEQ("cntSNMP", true)
				.GroupedBy("cntSERVER, cntQUEUE")
				.Done()
				;

			// Every appended column line ends with a comma except the final supplies line, so new
			// counters must be added before it.
			var sb = new StringBuilder();
			sb.Append("\tD.cntQUEUE as 'queue', D.qgroup as 'qgroup', D.server as 'server', \r\n");
			if (forExport)
			{ // duplicate for export with standard column names
				sb.Append("\tD.cntQUEUE as 'name', D.cntQUEUE as 'location', D.cntQUEUE as 'serial_number', D.cntQUEUE as 'brand', D.cntQUEUE as 'color', D.cntQUEUE as 'kind', D.cntQUEUE as 'driver', D.cntQUEUE as 'ip', \r\n");
			}
			sb.Append("\tF.cntDATE as 'date_first', L.cntDATE as 'date_last', \r\n");
			// avg_per_day divides the total page delta by the day difference between the first and
			// last dates.
			sb.Append("\t" + SQLProxy.KeywordDiffDays("F.cntDATE", "L.cntDATE") + " as 'num_days', (L.cntSHEETSTOTAL-F.cntSHEETSTOTAL) / " + SQLProxy.KeywordDiffDays("F.cntDATE", "L.cntDATE") + " as 'avg_per_day', \r\n");

			ReportSupplyCountersAddCounter(sb, "cntSHEETSTOTAL", "total");
			ReportSupplyCountersAddCounter(sb, "cntSHEETSPRINT", "print");
			ReportSupplyCountersAddCounter(sb, "cntSHEETSCOPY",  "copy");

			ReportSupplyCountersAddCounter(sb, "cntSHEETSBLACK", "black");
			ReportSupplyCountersAddCounter(sb, "cntSHEETSBLACKPRINT", "black_print");
			ReportSupplyCountersAddCounter(sb, "cntSHEETSBLACKCOPY", "black_copy");

			ReportSupplyCountersAddCounter(sb, "cntSHEETSCOLOR", "color");
			ReportSupplyCountersAddCounter(sb, "cntSHEETSCOLORPRINT", "color_print");
			ReportSupplyCountersAddCounter(sb, "cntSHEETSCOLORCOPY", "color_copy");

			ReportSupplyCountersAddCounter(sb, "cntSHEETSSCAN", "scan");
			ReportSupplyCountersAddCounter(sb, "cntSHEETSFAX", "fax");
			ReportSupplyCountersAddCounter(sb, "cntSHEETSDUPLEX", "duplex");
			ReportSupplyCountersAddCounter(sb, "cntSHEETSA4", "a4");
			ReportSupplyCountersAddCounter(sb, "cntSHEETSA3", "a3");
			ReportSupplyCountersAddCounter(sb, "cntSHEETSLARGEIMPRESSIONBLACK", "impression_large_black");
			ReportSupplyCountersAddCounter(sb, "cntSHEETSLARGEIMPRESSIONCOLOR", "impression_large_color");

			// Supply levels come only from the last row, L.
			sb.Append("\tL.cntINKTONERBLACK as 'toner_black_level', L.cntINKTONERCYAN as 'toner_cyan_level', L.cntINKTONERMAGENTA as 'toner_magenta_level', L.cntINKTONERYELLOW as 'toner_yellow_level', \r\n");
			sb.Append("\tL.cntINKDRUMBLACK as 'drum_black_level', L.cntINKDRUMCYAN as 'drum_cyan_level', L.cntINKDRUMMAGENTA as 'drum_magenta_level', L.cntINKDRUMYELLOW as 'drum_yellow_level', \r\n");
			sb.Append("\tL.cntINKFUSER as 'fuser_level', L.cntINKTRANSFER as 'transfer_level', L.cntINKWASTE as 'waste_level', L.cntINKSTAPLES as 'staples_level'\r\n");

			// The D.first != D.last condition drops queues that have a single archived row in
			// range.
			var q = SQLProxy.CreateSelectQuery(
				sb.ToString(),
				"\r\n\t" + rangeQuery.ToSubQuery("D") + ",\r\n\t" + StatCollector.Tables.QueuesCounters + " as F,\r\n\t" + StatCollector.Tables.QueuesCounters + " as L\r\n"
				)
				.AddWhere("D.first != D.last")
				.AddWhereEQ("F.cntLEVEL", (int)PrecisionLevel.Archive)
				.AddWhere("F.cntQUEUE=D.cntQUEUE")
				.AddWhere("F.cntSERVER=D.server")
				.AddWhere("F.cntTIMESLOT=D.first")
				.AddWhereEQ("L.cntLEVEL", (int)PrecisionLevel.Archive)
				.AddWhere("L.cntQUEUE=D.cntQUEUE")
				.AddWhere("L.cntSERVER=D.server")
				.AddWhere("L.cntTIMESLOT=D.last")
				.OrderedBy(GetReportCountersByDateSortKey(filter.Sort))
				.Done()
				;
			return q;
		}

		/// <summary>
		/// Sort keys refer to aliases produced by ReportSupplyCountersAddCounter. Null or unknown
		/// keys fall to the default order, group then queue.
		/// </summary>
		private static string GetReportCountersByDateSortKey(string sort)
		{
			switch (sort)
			{
				case "PAGES":
					return "total_delta, D.cntQUEUE";
				case "-PAGES":
					return "total_delta DESC, D.cntQUEUE";
				case "COLOR":
					return "color_delta, color_print_delta, color_copy_delta, total_delta";
				case "-COLOR":
					return "color_delta DESC, color_print_delta DESC, color_copy_delta DESC, total_delta DESC";
				case "DUPLEX":
					return "duplex_delta, total_delta, total_last";
				case "-DUPLEX":
					return "duplex_delta DESC, total_delta DESC, total_last DESC";
				case "QUEUE":
					return "D.cntQUEUE";
				case "-QUEUE":
					return "D.cntQUEUE DESC";
				case "DATE":
					return "date_first, date_last";
				case "-DATE":
					return "date_last DESC, date_first DESC";
				default:
					return "D.qgroup, D.cntQUEUE";
			}
		}
		#endregion

		#region Supplies Alert By date...
		/// <summary>
		/// Subquery T takes the latest cntDATE per server and queue at any level. Q then returns
		/// every stored row sharing that date, so a queue can appear once per level.
		/// </summary>
		private SqlSelectQuery CreateReportAlertSuppliesByDateQuery(SearchFiltersQuery filter, bool forExport)
		{

			var sub = SQLProxy.CreateSelectQuery(
					"cntQUEUE, max(cntQGROUP) as 'qgroup', cntSERVER as 'server', max(cntDATE) as 'cntdate'",
					StatCollector.Tables.QueuesCounters
				);
			if (filter.HasDateFrom) sub.AddWhereGE("cntDATE", filter.DateFrom.Time0000());
			// Unlike the counters report, the upper bound here is midnight of DateTo itself.
			if (filter.HasDateTo) sub.AddWhereLE("cntDATE", filter.DateTo.Time0000());
			if (!String.IsNullOrEmpty(filter.Server)) sub.AddWhereEQ("cntSERVER", filter.Server, true);
			if (!String.IsNullOrEmpty(filter.QueueGroup)) sub.AddWhereEQ("cntQGROUP", filter.QueueGroup, true);
			sub.GroupBy = "cntSERVER, cntQUEUE";

			string filter_queue = "cntQUEUE";

			var sb = new StringBuilder();
			sb.Append("\tQ." + filter_queue + " as 'queue', Q.cntQGROUP as 'group', Q.cntSERVER as 'server', Q.cntDATE as 'date'\r\n");
			if (forExport)
			{ // duplicate for export with standard column names
				sb.Append("\t, Q." + filter_queue + " as 'name', Q." + filter_queue + " as 'location', Q." + filter_queue + " as 'serial_number', Q." + filter_queue + " as 'brand', Q." + filter_queue + " as 'color', Q." + filter_queue + " as 'kind', Q." + filter_queue + " as 'driver', Q." + filter_queue + " as 'ip'\r\n");
			}
			sb.Append("\t, Q.cntINKTONERBLACK as 'tonerK', Q.CntINKTONERCYAN as 'tonerC', Q.CntINKTONERMAGENTA as 'tonerM', Q.CntINKTONERYELLOW as 'tonerY'\r\n");
			sb.Append("\t, Q.cntINKDRUMBLACK as 'drumK', Q.CntINKDRUMCYAN as 'drumC', Q.CntINKDRUMMAGENTA as 'drumM', Q.CntINKDRUMYELLOW as 'drumY'\r\n");
			sb.Append("\t, Q.cntINKFUSER as 'fuser', Q.cntINKTRANSFER as 'transfer', Q.cntINKWASTE as 'waste', Q.cntSHEETSTOTAL as 'pages'\r\n");

			var q = SQLProxy.CreateSelectQuery(
				sb.ToString(),
				"\r\n\t" + sub.ToSubQuery("T") + ",\r\n\t" + StatCollector.Tables.QueuesCounters + " as Q\r\n"
				)
				.AddWhere("Q.cntDATE = T.cntDATE")
				.AddWhere("Q.cntQUEUE = T.cntQUEUE")
				.AddWhere("Q.cntSERVER = T.server");

			// Rows are sorted by queue, then level, so a queue's rows at different levels stay
			// together.
			q.OrderBy = "Q." + filter_queue + ", cntLevel";
			return q;
		}

		#endregion

		#region Report helpers...

		/// <summary>
		/// For example, ("cntSHEETSA4", "a4") appends a4_first from F, a4_last from L and a4_delta
		/// as L minus F, followed by a trailing comma.
		/// </summary>
		private static void ReportSupplyCountersAddCounter(StringBuilder sb, string fieldName, string asName)
		{
			sb.Append("\tF.").Append(fieldName).Append(" as '").Append(asName).Append("_first', L.").Append(fieldName).Append(" as '").Append(asName).Append("_last', L.").Append(fieldName).Append("-F.").Append(fieldName).Append(" as '").Append(asName).Append("_delta', \r\n");

		}

		/// <summary>
		/// Uses the report query without the export alias columns and renders each result row as a
		/// Queue element.
		/// </summary>
		public string ReportCountersByDateAsXml(SearchFiltersQuery filter)
		{
			Contract.NotNull(filter, "filter");


			var q = CreateReportCountersByDateQuery(filter, false);
			return this.ExecuteXMLQuery(q, "Counters", "Queue", true, "cnt");
		}


		/// <summary>
		/// Empty server or group arguments add no filter.
		/// </summary>
		public DbDataReader ReportCountersByDateExport(DateTime from, DateTime to, string filter_server, string filter_queuegroup)
		{

			var filter = new SearchFiltersQuery();
			filter.WhereDateInRange(from, to);

			if (!String.IsNullOrEmpty(filter_server)) filter.Server = filter_server; 
			if (!String.IsNullOrEmpty(filter_queuegroup)) filter.QueueGroup = filter_queuegroup;
			var q = CreateReportCountersByDateQuery(filter, true);
			// The caller owns the returned reader, and closing it also closes its connection.
			return this.ExecuteReader(q, CommandBehavior.CloseConnection);
		}

		#endregion
		#endregion

	}

}
