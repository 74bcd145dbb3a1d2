/*
 * Exposes the statistics export and listing web methods of CrystalAWD. Most AdminStatsExport*
 * methods pick a source name and lay their filters into the shared AdminStatsExport argument list.
 * The counter exports build an ExportQuery themselves: they parse the format and target names,
 * attach format and filter settings, run it through an ExportManager built on Context and return
 * ToBytes of the result. The AdminStatsList* methods return an XML response string. Each one
 * writes session, role, server, licence, queue and collector blocks into one builder from
 * s_builder, then either a GROUP_FILTER_REQUIRED warning or two Statistics report fragments, then
 * cost and filter blocks, before closing the response. Failures from each public method with a try
 * block end in ReportError, which gets a comma-joined context string, and whatever it returns is
 * thrown.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{
	using System;
	using System.Diagnostics;
	using System.Linq;
	using System.Text;
	using Renvolia.Authentication;
	using Renvolia.Diagnostics;
	using Renvolia.Globalization.Wml;
	using Renvolia.Security;
	using Renvolia.Tools;
	using Renvolia.Tools.Crystal;
	using Renvolia.Watchdoc;
	using Renvolia.Watchdoc.Export;
	using Renvolia.Watchdoc.Statistics;
	using Collections = System.Collections;

	/// <summary>Classe regroupant des services Web (via CrystalWeb) exportés par le Serveur AWD.</summary>
	public sealed partial class CrystalAWD : MarshalByRefObject, IDisposable
	{
		#region Various Web Services...

		/// <summary>
		/// Exports the Users statistics by passing the twelve shared filters through unchanged and
		/// null for the three trailing filter slots of AdminStatsExport, which only the
		/// Transactions export fills.
		/// </summary>
		public byte[] AdminStatsExportUsers(
			string session_id, string date_from, string date_to,
			string filter_queue, string filter_queuegroup, string filter_station, string filter_domain, string filter_user, string filter_title, string filter_status, string filter_code, string filter_role,
			string sort,
			string export_format, string format_param, string export_target, string target_param)
		{
			return AdminStatsExport("Users", session_id, date_from, date_to,
				filter_queue, filter_queuegroup, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role,
				null, null, null,
				sort,
				export_format, format_param, export_target, target_param);
		}

		/// <summary>
		/// Transactions take only domain, user, pmv code and pmv id filters. The queue, queue
		/// group, station, title, status, code and role slots get null, and the two pmv filters go
		/// into the first two trailing slots, with the third left null.
		/// </summary>
		public byte[] AdminStatsExportTransactions(
			string session_id, string date_from, string date_to,
			string filter_domain, string filter_user, string filter_pmvcode, string filter_pmvid,
			string sort,
			string export_format, string format_param, string export_target, string target_param)
		{
			return AdminStatsExport("Transactions", session_id, date_from, date_to,
				null, null, null, filter_domain, filter_user, null, null, null, null,
				filter_pmvcode, filter_pmvid, null,
				sort,
				export_format, format_param, export_target, target_param);
		}

		/// <summary>
		/// Among the wrappers that take the full filter set, the source string is the only argument
		/// that differs. Every other value is forwarded in the same positions as in the Users
		/// export.
		/// </summary>
		public byte[] AdminStatsExportCodes(
			string session_id, string date_from, string date_to,
			string filter_queue, string filter_queuegroup, string filter_station, string filter_domain, string filter_user, string filter_title, string filter_status, string filter_code, string filter_role,
			string sort,
			string export_format, string format_param, string export_target, string target_param)
		{
			return AdminStatsExport("Codes", session_id, date_from, date_to,
				filter_queue, filter_queuegroup, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role,
				null, null, null,
				sort,
				export_format, format_param, export_target, target_param);
		}

		public byte[] AdminStatsExportStations(
			string session_id, string date_from, string date_to,
			string filter_queue, string filter_queuegroup, string filter_station, string filter_domain, string filter_user, string filter_title, string filter_status, string filter_code, string filter_role,
			string sort,
			string export_format, string format_param, string export_target, string target_param)
		{
			return AdminStatsExport("Stations", session_id, date_from, date_to,
				filter_queue, filter_queuegroup, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role,
				null, null, null,
				sort,
				export_format, format_param, export_target, target_param);
		}

		public byte[] AdminStatsExportQueues(
			string session_id, string date_from, string date_to,
			string filter_queue, string filter_queuegroup, string filter_station, string filter_domain, string filter_user, string filter_title, string filter_status, string filter_code, string filter_role,
			string sort,
			string export_format, string format_param, string export_target, string target_param)
		{
			return AdminStatsExport("Queues", session_id, date_from, date_to,
				filter_queue, filter_queuegroup, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role,
				null, null, null,
				sort,
				export_format, format_param, export_target, target_param);
		}

		public byte[] AdminStatsExportFormats(
			string session_id, string date_from, string date_to,
			string filter_queue, string filter_queuegroup, string filter_station, string filter_domain, string filter_user, string filter_title, string filter_status, string filter_code, string filter_role,
			string sort,
			string export_format, string format_param, string export_target, string target_param)
		{
			return AdminStatsExport("Formats", session_id, date_from, date_to,
				filter_queue, filter_queuegroup, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role,
				null, null, null,
				sort,
				export_format, format_param, export_target, target_param);
		}

		public byte[] AdminStatsExportMedias(
			string session_id, string date_from, string date_to,
			string filter_queue, string filter_queuegroup, string filter_station, string filter_domain, string filter_user, string filter_title, string filter_status, string filter_code, string filter_role,
			string sort,
			string export_format, string format_param, string export_target, string target_param)
		{
			return AdminStatsExport("Medias", session_id, date_from, date_to,
				filter_queue, filter_queuegroup, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role,
				null, null, null,
				sort,
				export_format, format_param, export_target, target_param);
		}

		public byte[] AdminStatsExportFailures(
			string session_id, string date_from, string date_to,
			string filter_queue, string filter_queuegroup, string filter_station, string filter_domain, string filter_user, string filter_title, string filter_status, string filter_code, string filter_role,
			string sort,
			string export_format, string format_param, string export_target, string target_param)
		{
			return AdminStatsExport("Failures", session_id, date_from, date_to,
				filter_queue, filter_queuegroup, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role,
				null, null, null,
				sort,
				export_format, format_param, export_target, target_param);
		}

		public byte[] AdminStatsExportSupplies(
			string session_id, string date_from, string date_to,
			string filter_queue, string filter_queuegroup, string filter_station, string filter_domain, string filter_user, string filter_title, string filter_status, string filter_code, string filter_role,
			string sort,
			string export_format, string format_param, string export_target, string target_param)
		{
			return AdminStatsExport("Supplies", session_id, date_from, date_to,
				filter_queue, filter_queuegroup, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role,
				null, null, null,
				sort,
				export_format, format_param, export_target, target_param);
		}

		public byte[] AdminStatsExportStatus(
			string session_id, string date_from, string date_to,
			string filter_queue, string filter_queuegroup, string filter_station, string filter_domain, string filter_user, string filter_title, string filter_status, string filter_code, string filter_role,
			string sort,
			string export_format, string format_param, string export_target, string target_param)
		{
			return AdminStatsExport("Status", session_id, date_from, date_to,
				filter_queue, filter_queuegroup, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role,
				null, null, null,
				sort,
				export_format, format_param, export_target, target_param);
		}

		public byte[] AdminStatsExportServer(
			string session_id, string date_from, string date_to,
			string filter_queue, string filter_queuegroup, string filter_station, string filter_domain, string filter_user, string filter_title, string filter_status, string filter_code, string filter_role,
			string sort,
			string export_format, string format_param, string export_target, string target_param)
		{
			return AdminStatsExport("Server", session_id, date_from, date_to,
				filter_queue, filter_queuegroup, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role,
				null, null, null,
				sort,
				export_format, format_param, export_target, target_param);
		}

		/// <summary>
		/// Server counters have no queue filter, so null is passed in its place. filter_level is
		/// forwarded and ends up as the query's Level.
		/// </summary>
		public byte[] AdminStatsExportServerCounters(
			string session_id, string date_from, string date_to, int filter_level,
			string filter_server,
			string export_format, string format_param, string export_target, string target_param)
		{
			return AdminStatsExportCounters("Server", session_id, date_from, date_to, filter_level, filter_server, null, export_format, format_param, export_target, target_param);
		}

		/// <summary>
		/// The supply and status counter exports differ from the server one only by the source name
		/// and by forwarding a queue filter.
		/// </summary>
		public byte[] AdminStatsExportSupplyCounters(
			string session_id, string date_from, string date_to, int filter_level,
			string filter_server, string filter_queue,
			string export_format, string format_param, string export_target, string target_param)
		{
			return AdminStatsExportCounters("Supply", session_id, date_from, date_to, filter_level, filter_server, filter_queue, export_format, format_param, export_target, target_param);
		}

		public byte[] AdminStatsExportStatusCounters(
			string session_id, string date_from, string date_to, int filter_level,
			string filter_server, string filter_queue,
			string export_format, string format_param, string export_target, string target_param)
		{
			return AdminStatsExportCounters("Status", session_id, date_from, date_to, filter_level, filter_server, filter_queue, export_format, format_param, export_target, target_param);
		}

		/// <summary>
		/// Builds and runs one counter export from the source, format and target names plus
		/// filters, and returns the export as bytes.
		/// </summary>
		private byte[] AdminStatsExportCounters(string export_source, string session_id, string date_from, string date_to, int filter_level,
			string filter_server, string filter_queue,
			string export_format, string format_param, string export_target, string target_param)
		{
			try
			{
				// The security check comes before any parsing. The token it returns is used here
				// only in the log line.
				Token token = CheckSecurityIsAdmin(session_id, CrystalProducts.All);
				Sioux.InfoC(() => "AdminStatsExportCounters(*{0}*,{1},{2},{3},{4},{5}) by {6}", export_source, date_from, date_to, filter_level, filter_server, filter_queue, token);
				var query = new ExportQuery();
				// Enum.Parse is called with ignoreCase true, so "csv" and "CSV" select the same
				// member. An unknown or null name makes it throw, and that exception ends in the
				// catch below.
				query.Source = (ExportSource)Enum.Parse(typeof(ExportSource), export_source, true);
				query.Format = (ExportFormat)Enum.Parse(typeof(ExportFormat), export_format, true);
				query.Target = (ExportTarget)Enum.Parse(typeof(ExportTarget), export_target, true);
				// The raw date strings are handed to SetRange unchanged; no parsing happens in
				// this method.
				query.SetRange(date_from, date_to);
				// format_param is stored under a key chosen by the format: csv-target for Csv,
				// encoding for Xml, excel-format for Excel. Any other format leaves format_param
				// out of the query entirely.
				switch (query.Format)
				{
					case ExportFormat.Csv:
						query["csv-target"] = format_param;
						break;
					case ExportFormat.Xml:
						query["encoding"] = format_param;
						break;
					case ExportFormat.Excel:
						query["excel-format"] = format_param;
						break;
				}
				// The session id is also copied into the query's string settings, next to the
				// optional server and queue keys.
				query["session_id"] = session_id.ToString();
				// A null or empty server or queue filter adds no key at all, rather than a key
				// with an empty value.
				if (!string.IsNullOrEmpty(filter_server)) query["server"] = filter_server;
				if (!string.IsNullOrEmpty(filter_queue)) query["queue"] = filter_queue;
				// The level is set last and unconditionally, so a level of 0 is still sent.
				query.Level = filter_level;
				// CancellationToken.None means the export cannot be cancelled from this call.
				var ct = System.Threading.CancellationToken.None;
				ExportManager manager = new ExportManager(Context);
				// A new ExportManager is created per call on the shared Context, and ToBytes turns
				// its export result into the returned array.
				return ToBytes(manager.Export(query, ct));
			}
			catch (Exception ex)
			{
				// The context string holds the method name and every argument except session_id,
				// comma-joined. Null arguments show up as empty fields.
				throw ReportError("AdminStatsExportCounters," + date_from + "," + date_to + "," + filter_level + "," + filter_server + "," + filter_queue + "," + export_format + "," + format_param + "," + export_target + "," + target_param, ex);
			}
		}

		/// <summary>
		/// Hardware counter export. It builds the query the same way as AdminStatsExportCounters,
		/// but the source is fixed. Its second filter is a queue group stored under the queuegroup
		/// key, no Level is set, and nothing is logged on entry.
		/// </summary>
		public byte[] AdminStatsExportHardwareCounters(
			string session_id, string date_from, string date_to, 
			string filter_server, string filter_queuegroup,
			string export_format, string format_param, string export_target, string target_param)
		{
			try
			{
				// The returned token is discarded; only the check itself is needed here.
				CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				var query = new ExportQuery();
				query.Source = ExportSource.HardwareCounters;
				query.Format = (ExportFormat)Enum.Parse(typeof(ExportFormat), export_format, true);
				query.Target = (ExportTarget)Enum.Parse(typeof(ExportTarget), export_target, true);
				query.SetRange(date_from, date_to);
				switch (query.Format)
				{
					case ExportFormat.Csv:
						query["csv-target"] = format_param;
						break;
					case ExportFormat.Xml:
						query["encoding"] = format_param;
						break;
					case ExportFormat.Excel:
						query["excel-format"] = format_param;
						break;
				}
				query["session_id"] = session_id.ToString();
				if (!string.IsNullOrEmpty(filter_server)) query["server"] = filter_server;
				// As with server, a null or empty queue group adds no key.
				if (!string.IsNullOrEmpty(filter_queuegroup)) query["queuegroup"] = filter_queuegroup;
				
				var ct = System.Threading.CancellationToken.None;

				ExportManager manager = new ExportManager(Context);
				return ToBytes(manager.Export(query, ct));
			}
			catch (Exception ex)
			{
				// The context string omits session_id, like the other counter export.
				throw ReportError("AdminStatsExportHardwareCounters," + date_from + "," + date_to + "," + filter_server + "," + filter_queuegroup + "," + export_format + "," + format_param + "," + export_target + "," + target_param, ex);
			}
		}

		/// <summary>
		/// Appends an awd:duration element at the given indent. total-ms is the stopwatch's elapsed
		/// time in milliseconds and completed is the local time at writing. Elapsed is read without
		/// stopping the watch, so callers stop it first to freeze the value, as
		/// AdminStatsListQueues does.
		/// </summary>
		public void OutputDurationReport(StringBuilder sb, Stopwatch sw, int indent = 2)
		{
			s_builder.Write(sb, @"<awd:duration", indent);
			s_builder.WriteAttribute(sb, "total-ms", sw.Elapsed.TotalMilliseconds);
			s_builder.WriteAttribute(sb, "completed", System.DateTime.Now);
			s_builder.CloseTag(sb);
		}

		/// <summary>
		/// Builds the queue statistics XML page. start, count and sort apply only to the first
		/// report call; the second call gets zero paging, no sort and the trailing flag true. This
		/// is the only list method that catches report errors inside the stats element, times the
		/// reports and passes a distinct-user setting.
		/// </summary>
		public string AdminStatsListQueues(
			string session_id, string date_from, string date_to,
			string filter_queue, string filter_queuegroup, string filter_station, string filter_domain, string filter_user, string filter_title, string filter_status, string filter_code, string filter_role,
			int start, int count, string sort)
		{
			// A queue-group filter starting with @ names a job pool instead: "@night" gives
			// job_pool "night" and clears filter_queuegroup, while "@" alone gives an empty
			// job_pool. Because this runs before the try, job_pool is already set when the error
			// context is built.
			string job_pool = null;
			if (filter_queuegroup != null && filter_queuegroup.StartsWith("@", StringComparison.Ordinal))
			{
				job_pool = filter_queuegroup.Substring(1);
				filter_queuegroup = null;
			}
			try
			{
				Token token = CheckSecurityIsAdmin(session_id, CrystalProducts.All);
				// This method logs at info level; the other list methods log at verbose level.
				Sioux.InfoC(() => "AdminStatsListQueues({0},{1},{2},{3},{4},...) by {5}", date_from, date_to, filter_queue, filter_queuegroup, job_pool, token);
				// The visibility check receives the group filter after the @ rewrite, so a
				// job-pool filter reaches it as a null group.
				EnsureQueueOrGroupIsVisibleByAdmin(filter_queue, filter_queuegroup, token);
				System.DateTime from;
				System.DateTime to;
				// Resolves the two date strings into from and to, passing the current local time.
				KTL.Date2FromTo(date_from, date_to, System.DateTime.Now, true, out from, out to);
				// The language pack follows the token's culture and feeds the queue, group, pool
				// and filter-list blocks.
				WmlLanguagePack languagePack = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false);
				// Every block below appends to this one builder in order, and CloseResponse at the
				// end produces the returned string. Any new block must therefore be written before
				// that call.
				StringBuilder sb = s_builder.OpenResponse(null);

				this.OutputSessionInfo(sb, token);
				this.OutputRolesInfo(sb, token);
				this.OutputServerInfo(sb, false);
				this.OutputLicenseInfo(sb, false);
				// Queues are written with full details here; the other list methods use
				// CrystalQueueDetails.Compact.
				this.Queues.OutputQueuesInfo(sb, false, token, languagePack, CrystalQueueDetails.All);
				this.Queues.OutputQueueGroupsInfo(sb, true, token, languagePack);
				this.Queues.OutputJobPoolsInfo(sb, languagePack);
				this.OutputStatCollectorStatus(sb, true, token.Culture);
				// When AdminUserCanSeeEverything is false and both the queue and group filters are
				// null, empty or whitespace, the report is replaced by a GROUP_FILTER_REQUIRED
				// warning. A job-pool filter alone does not lift this, because its group value was
				// cleared above.
				if (!this.AdminUserCanSeeEverything(token) && String.IsNullOrWhiteSpace(filter_queuegroup) && String.IsNullOrWhiteSpace(filter_queue))
				{ // si le limiteur est actif, et si aucun group n'a été spécifié, alors on retourne un rapport vide avec juste un message
					s_builder.WriteLine(sb, @"<awd:stats>", 1);
					s_builder.WriteLine(sb, @"<awd:warning code=""GROUP_FILTER_REQUIRED""/>", 2);
					s_builder.WriteLine(sb, @"</awd:stats>", 1);
				}
				else if (this.Context.Statistics.IsReady)
				{
					bool countDistinctUsers;
					// count-distinct-users is read from the stats configuration node once and
					// passed to both report calls.
					var cfg = this.Context.GetConfigNode("stats", true);
					countDistinctUsers = cfg.GetBoolean("reports/count-distinct-users", true);
					s_builder.Write(sb, @"<awd:stats", 1);
					// generated holds local time and generated-utc holds UTC, each from its own
					// clock read.
					s_builder.WriteAttribute(sb, "generated", System.DateTime.Now);
					s_builder.WriteAttribute(sb, "generated-utc", System.DateTime.UtcNow);
					s_builder.WriteLine(sb, ">", 0);
					try
					{
						// One stopwatch covers both report calls, and its reading is written as
						// awd:duration after the second fragment.
						var rolex = Stopwatch.StartNew();
						s_builder.WriteLine(sb, this.Context.Statistics.ReportQueuesByDateAsXML(from, to, filter_queue, filter_queuegroup, job_pool, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role, start, count, sort, false, countDistinctUsers), 0);
						// Second call: same filters, start and count 0, sort null and trailing
						// flag true. Its fragment is written after the paged one.
						s_builder.WriteLine(sb, this.Context.Statistics.ReportQueuesByDateAsXML(from, to, filter_queue, filter_queuegroup, job_pool, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role, 0, 0, null, true, countDistinctUsers), 0);
						rolex.Stop();
						this.OutputDurationReport(sb, rolex);
					}
					catch (Exception ex) when (!ex.IsFatalError())
					{
						s_builder.WriteTextAttributeNode(sb, "awd:error", "code", ex.GetType().Name, Data.SqlHelper.GetErrorMessage(ex), 2);
					}
					s_builder.WriteLine(sb, "</awd:stats>", 1);
				}
				// Cost information and the filter list are written whichever branch ran above,
				// including when statistics are not ready.
				this.OutputCostInfo(sb, token.Instance);
				this.Filters.OutputListFiltersInfo(sb, false, true, false, false, false, languagePack, false);
				string response = s_builder.CloseResponse(sb);
				return response;
			}
			catch (Exception ex)
			{
				// The context string includes job_pool, which holds the pool name only when the
				// group filter started with @.
				throw ReportError("AdminStatsListQueues," + date_from + "," + date_to + "," + filter_queue + "," + filter_queuegroup + "," + job_pool + ",...", ex);
			}
		}

		/// <summary>
		/// Station report page with the same response layout as AdminStatsListQueues, using compact
		/// queue details. It has no inner error handling, timing or distinct-user setting, so an
		/// exception from a report call ends in the outer catch and no response is returned.
		/// </summary>
		public string AdminStatsListStations(
			string session_id, string date_from, string date_to,
			string filter_queue, string filter_queuegroup, string filter_station, string filter_domain, string filter_user, string filter_title, string filter_status, string filter_code, string filter_role,
			int start, int count, string sort)
		{
			string job_pool = null;
			if (filter_queuegroup != null && filter_queuegroup.StartsWith("@", StringComparison.Ordinal))
			{
				job_pool = filter_queuegroup.Substring(1);
				filter_queuegroup = null;
			}
			try
			{
				Token token = CheckSecurityIsAdmin(session_id, CrystalProducts.All);
				Sioux.VerboseC(() => "AdminStatsListStations({0},{1}) by {2}", date_from, date_to, token);
				System.DateTime from;
				System.DateTime to;

				KTL.Date2FromTo(date_from, date_to, System.DateTime.Now, true, out from, out to);

				// The visibility check runs after date resolution here, still on the group filter
				// as rewritten for @ job pools.
				EnsureQueueOrGroupIsVisibleByAdmin(filter_queue, filter_queuegroup, token);

				WmlLanguagePack languagePack = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false);
				StringBuilder sb = s_builder.OpenResponse(null);

				this.OutputSessionInfo(sb, token);
				this.OutputRolesInfo(sb, token);
				this.OutputServerInfo(sb, false);
				this.OutputLicenseInfo(sb, false);
				this.Queues.OutputQueuesInfo(sb, false, token, languagePack, CrystalQueueDetails.Compact);
				this.Queues.OutputQueueGroupsInfo(sb, true, token, languagePack);
				this.Queues.OutputJobPoolsInfo(sb, languagePack);
				this.OutputStatCollectorStatus(sb, true, token.Culture);
				
				// Same limiter rule as in the queue listing: blank queue and group filters give
				// only the warning for users who cannot see everything.
				if (!this.AdminUserCanSeeEverything(token) && String.IsNullOrWhiteSpace(filter_queuegroup) && String.IsNullOrWhiteSpace(filter_queue))
				{ // si le limiteur est actif, et si aucun group n'a été spécifié, alors on retourne un rapport vide avec juste un message
					// The builder methods return the builder, so the three warning lines are
					// chained. The output matches the separate calls in the other list methods.
					s_builder.WriteLine(sb, @"<awd:stats>", 1).WriteLine(sb, @"<awd:warning code=""GROUP_FILTER_REQUIRED""/>", 2).WriteLine(sb, @"</awd:stats>", 1);
				}
				else if (this.Context.Statistics.IsReady)
				{
					// One chained expression writes the opening tag with both timestamps, the
					// paged report, the unpaged report with trailing flag true, and the closing
					// tag. If a report call throws, the partly written sb is dropped as the
					// exception reaches the outer catch.
					s_builder.Write(sb, @"<awd:stats", 1).WriteAttribute(sb, "generated", System.DateTime.Now).WriteAttribute(sb, "generated-utc", System.DateTime.UtcNow).WriteLine(sb, ">", 0)
						.WriteLine(sb, this.Context.Statistics.ReportStationsByDateAsXML(from, to, filter_queue, filter_queuegroup, job_pool, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role, start, count, sort, false), 0)
						.WriteLine(sb, this.Context.Statistics.ReportStationsByDateAsXML(from, to, filter_queue, filter_queuegroup, job_pool, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role, 0, 0, null, true), 0)
						.WriteLine(sb, "</awd:stats>", 1);
				}
				this.OutputCostInfo(sb, token.Instance);
				this.Filters.OutputListFiltersInfo(sb, false, true, false, false, false, languagePack, false);
				string response = s_builder.CloseResponse(sb);
				return response;
			}
			catch (Exception ex)
			{
				// Unlike the queue, format and media variants, job_pool is not part of this
				// context string.
				throw ReportError("AdminStatsListStations," + date_from + "," + date_to + "," + filter_queue + "," + filter_queuegroup + ",...", ex);
			}
		}

		/// <summary>
		/// User report page. Queue groups and job pools are written before the compact queue list,
		/// then the same limiter and readiness branches choose what goes inside the stats element.
		/// </summary>
		public string AdminStatsListUsers(
			string session_id, string date_from, string date_to,
			string filter_queue, string filter_queuegroup, string filter_station, string filter_domain, string filter_user, string filter_title, string filter_status, string filter_code, string filter_role,
			int start, int count, string sort)
		{
			// The same @ rewrite as in the other list methods applies before the try.
			string job_pool = null;
			if (filter_queuegroup != null && filter_queuegroup.StartsWith("@", StringComparison.Ordinal))
			{
				job_pool = filter_queuegroup.Substring(1);
				filter_queuegroup = null;
			}

			try
			{
				Token token = CheckSecurityIsAdmin(session_id, CrystalProducts.All);
				Sioux.VerboseC(() => "AdminStatsListUsers({0},{1}) by {2}", date_from, date_to, token);
				System.DateTime from;
				System.DateTime to;

				KTL.Date2FromTo(date_from, date_to, System.DateTime.Now, true, out from, out to);

				EnsureQueueOrGroupIsVisibleByAdmin(filter_queue, filter_queuegroup, token);

				WmlLanguagePack languagePack = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false);
				StringBuilder sb = s_builder.OpenResponse(null);

				this.OutputSessionInfo(sb, token);
				this.OutputRolesInfo(sb, token);
				this.OutputServerInfo(sb, false);
				this.OutputLicenseInfo(sb, false);
				this.Queues.OutputQueueGroupsInfo(sb, true, token, languagePack);
				this.Queues.OutputJobPoolsInfo(sb, languagePack);
				this.Queues.OutputQueuesInfo(sb, false, token, languagePack, CrystalQueueDetails.Compact);
				this.OutputStatCollectorStatus(sb, true, token.Culture);
				if (!this.AdminUserCanSeeEverything(token) && string.IsNullOrWhiteSpace(filter_queuegroup) && string.IsNullOrWhiteSpace(filter_queue))
				{ // si le limiteur est actif, et si aucun group n'a été spécifié, alors on retourne un rapport vide avec juste un message
					s_builder.WriteLine(sb, @"<awd:stats>", 1);
					s_builder.WriteLine(sb, @"<awd:warning code=""GROUP_FILTER_REQUIRED""/>", 2);
					s_builder.WriteLine(sb, @"</awd:stats>", 1);
				}
				else if (this.Context.Statistics.IsReady)
				{
					s_builder.Write(sb, @"<awd:stats", 1);
					s_builder.WriteAttribute(sb, "generated", System.DateTime.Now);
					s_builder.WriteAttribute(sb, "generated-utc", System.DateTime.UtcNow);
					s_builder.WriteLine(sb, ">", 0);
					// Paged user report followed by the unpaged one with trailing flag true.
					// Report errors are not caught here, so they fail the whole call.
					s_builder.WriteLine(sb, this.Context.Statistics.ReportUsersByDateAsXML(from, to, filter_queue, filter_queuegroup, job_pool, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role, start, count, sort, false), 0);
					s_builder.WriteLine(sb, this.Context.Statistics.ReportUsersByDateAsXML(from, to, filter_queue, filter_queuegroup, job_pool, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role, 0, 0, null, true), 0);
					s_builder.WriteLine(sb, "</awd:stats>", 1);
				}
				this.OutputCostInfo(sb, token.Instance);
				this.Filters.OutputListFiltersInfo(sb, false, true, false, false, false, languagePack, false);
				string response = s_builder.CloseResponse(sb);
				return response;
			}
			catch (Exception ex)
			{
				// job_pool is omitted from this context string even when it was set.
				throw ReportError("AdminStatsListUsers," + date_from + "," + date_to + "," + filter_queue + "," + filter_queuegroup + ",...", ex);
			}
		}

		/// <summary>
		/// Format report page, laid out like AdminStatsListUsers: groups and pools before compact
		/// queues, with no inner error handling around the reports.
		/// </summary>
		public string AdminStatsListFormats(
			string session_id, string date_from, string date_to,
			string filter_queue, string filter_queuegroup, string filter_station, string filter_domain, string filter_user, string filter_title, string filter_status, string filter_code, string filter_role,
			int start, int count, string sort)
		{
			string job_pool = null;
			if (filter_queuegroup != null && filter_queuegroup.StartsWith("@", StringComparison.Ordinal))
			{
				job_pool = filter_queuegroup.Substring(1);
				filter_queuegroup = null;
			}

			try
			{
				Token token = CheckSecurityIsAdmin(session_id, CrystalProducts.All);
				Sioux.VerboseC(() => "AdminStatsListFormats({0},{1}) by {2}", date_from, date_to, token);
				System.DateTime from;
				System.DateTime to;

				KTL.Date2FromTo(date_from, date_to, System.DateTime.Now, true, out from, out to);

				// The visibility check sees a null group when the filter named a job pool with @.
				EnsureQueueOrGroupIsVisibleByAdmin(filter_queue, filter_queuegroup, token);

				WmlLanguagePack languagePack = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false);
				StringBuilder sb = s_builder.OpenResponse(null);

				this.OutputSessionInfo(sb, token);
				this.OutputRolesInfo(sb, token);
				this.OutputServerInfo(sb, false);
				this.OutputLicenseInfo(sb, false);
				this.Queues.OutputQueueGroupsInfo(sb, true, token, languagePack);
				this.Queues.OutputJobPoolsInfo(sb, languagePack);
				this.Queues.OutputQueuesInfo(sb, false, token, languagePack, CrystalQueueDetails.Compact);
				this.OutputStatCollectorStatus(sb, true, token.Culture);
				if (!this.AdminUserCanSeeEverything(token) && string.IsNullOrWhiteSpace(filter_queuegroup) && string.IsNullOrWhiteSpace(filter_queue))
				{ // si le limiteur est actif, et si aucun group n'a été spécifié, alors on retourne un rapport vide avec juste un message
					s_builder.WriteLine(sb, @"<awd:stats>", 1);
					s_builder.WriteLine(sb, @"<awd:warning code=""GROUP_FILTER_REQUIRED""/>", 2);
					s_builder.WriteLine(sb, @"</awd:stats>", 1);
				}
				else if (this.Context.Statistics.IsReady)
				{
					s_builder.Write(sb, @"<awd:stats", 1);
					s_builder.WriteAttribute(sb, "generated", System.DateTime.Now);
					s_builder.WriteAttribute(sb, "generated-utc", System.DateTime.UtcNow);
					s_builder.WriteLine(sb, ">", 0);
					// The paged call uses the caller's start, count and sort; the following call
					// passes 0, 0, null and true.
					s_builder.WriteLine(sb, this.Context.Statistics.ReportFormatsByDateAsXML(from, to, filter_queue, filter_queuegroup, job_pool, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role, start, count, sort, false), 0);
					s_builder.WriteLine(sb, this.Context.Statistics.ReportFormatsByDateAsXML(from, to, filter_queue, filter_queuegroup, job_pool, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role, 0, 0, null, true), 0);
					s_builder.WriteLine(sb, "</awd:stats>", 1);
				}
				this.OutputCostInfo(sb, token.Instance);
				this.Filters.OutputListFiltersInfo(sb, false, true, false, false, false, languagePack, false);
				string response = s_builder.CloseResponse(sb);
				return response;
			}
			catch (Exception ex)
			{
				// The context string includes job_pool, empty of value unless an @ filter was
				// given.
				throw ReportError("AdminStatsListFormats," + date_from + "," + date_to + "," + filter_queue + "," + filter_queuegroup + "," + job_pool + ",...", ex);
			}
		}

		/// <summary>
		/// Media report page, built exactly like the format listing except for the report method
		/// called inside the stats element.
		/// </summary>
		public string AdminStatsListMedias(
			string session_id, string date_from, string date_to,
			string filter_queue, string filter_queuegroup, string filter_station, string filter_domain, string filter_user, string filter_title, string filter_status, string filter_code, string filter_role,
			int start, int count, string sort)
		{
			string job_pool = null;
			if (filter_queuegroup != null && filter_queuegroup.StartsWith("@", StringComparison.Ordinal))
			{
				job_pool = filter_queuegroup.Substring(1);
				filter_queuegroup = null;
			}

			try
			{
				Token token = CheckSecurityIsAdmin(session_id, CrystalProducts.All);
				Sioux.VerboseC(() => "AdminStatsListMedias({0},{1}) by {2}", date_from, date_to, token);
				System.DateTime from;
				System.DateTime to;

				KTL.Date2FromTo(date_from, date_to, System.DateTime.Now, true, out from, out to);

				EnsureQueueOrGroupIsVisibleByAdmin(filter_queue, filter_queuegroup, token);

				WmlLanguagePack languagePack = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false);
				StringBuilder sb = s_builder.OpenResponse(null);

				this.OutputSessionInfo(sb, token);
				this.OutputRolesInfo(sb, token);
				this.OutputServerInfo(sb, false);
				this.OutputLicenseInfo(sb, false);
				this.Queues.OutputQueueGroupsInfo(sb, true, token, languagePack);
				this.Queues.OutputJobPoolsInfo(sb, languagePack);
				this.Queues.OutputQueuesInfo(sb, false, token, languagePack, CrystalQueueDetails.Compact);
				this.OutputStatCollectorStatus(sb, true, token.Culture);
				// Blank queue and group filters yield only the warning for users whose view is
				// limited, even if a job pool was named.
				if (!this.AdminUserCanSeeEverything(token) && string.IsNullOrWhiteSpace(filter_queuegroup) && string.IsNullOrWhiteSpace(filter_queue))
				{ // si le limiteur est actif, et si aucun group n'a été spécifié, alors on retourne un rapport vide avec juste un message
					s_builder.WriteLine(sb, @"<awd:stats>", 1);
					s_builder.WriteLine(sb, @"<awd:warning code=""GROUP_FILTER_REQUIRED""/>", 2);
					s_builder.WriteLine(sb, @"</awd:stats>", 1);
				}
				else if (this.Context.Statistics.IsReady)
				{
					s_builder.Write(sb, @"<awd:stats", 1);
					s_builder.WriteAttribute(sb, "generated", System.DateTime.Now);
					s_builder.WriteAttribute(sb, "generated-utc", System.DateTime.UtcNow);
					s_builder.WriteLine(sb, ">", 0);
					// Paged media report followed by the unpaged one with trailing flag true. An
					// exception from either call ends in the outer catch below.
					s_builder.WriteLine(sb, this.Context.Statistics.ReportMediasByDateAsXML(from, to, filter_queue, filter_queuegroup, job_pool, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role, start, count, sort, false), 0);
					s_builder.WriteLine(sb, this.Context.Statistics.ReportMediasByDateAsXML(from, to, filter_queue, filter_queuegroup, job_pool, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role, 0, 0, null, true), 0);
					s_builder.WriteLine(sb, "</awd:stats>", 1);
				}
				this.OutputCostInfo(sb, token.Instance);
				this.Filters.OutputListFiltersInfo(sb, false, true, false, false, false, languagePack, false);
				string response = s_builder.CloseResponse(sb);
				return response;
			}
			catch (Exception ex)
			{
				// The context string carries the method name, dates, queue and group filters and
				// job_pool, but not the session id.
				throw ReportError("AdminStatsListMedias," + date_from + "," + date_to + "," + filter_queue + "," + filter_queuegroup + "," + job_pool + ",...", ex);
			}
		}

		#endregion
	}

}
