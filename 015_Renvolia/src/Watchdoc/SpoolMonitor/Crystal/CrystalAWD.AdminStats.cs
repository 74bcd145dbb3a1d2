/*
 * Implements the administrator statistics operations of CrystalAWD: replacing the statistics
 * configuration, starting or aborting data replication and migration, deleting stored failures and
 * jobs, building XML consumption and job-list responses, decoding graph arguments and rendering
 * pie-chart images. The Admin*, Stats*Consumption* and EcoEstimator* methods first call
 * CheckSecurityIsAdmin with the session id and then work through Context.Statistics. The
 * try-wrapped methods rethrow whatever ReportError returns, tagged with the method name and its
 * arguments. XML responses are built in one StringBuilder: s_builder.OpenResponse, then a sequence
 * of Output* and s_builder writes, then s_builder.CloseResponse. The StatsGraph* methods resolve
 * the culture from the session, get a graph model from Statistics, render it as a pie image and
 * encode it to bytes.
 */
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Logging;
using Renvolia.Globalization.Wml;
using Renvolia.Serialization.Json;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor.EcoEstimator;
using Renvolia.Watchdoc.Statistics;
using Renvolia.Web;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{
	public sealed partial class CrystalAWD : MarshalByRefObject, IDisposable
	{

		/// <summary>Updates the statistics configuration</summary>
		/// <remarks>The statistics component is rebooted once the new configuration has been saved</remarks>
		public bool AdminStatsSetConfig(string session_id, string xml)
		{
			// Everything, including the admin check and XML validation, runs inside this try, so
			// any failure leaves the method as the exception returned by ReportError.
			try
			{
				// Returns the session token, which is used in the log line here and in the audit
				// entry after saving.
				var token = CheckSecurityIsAdmin(session_id, CrystalProducts.All);
				if (Sioux.IsInfo) Sioux.Info($"AdminStatsSetConfig() by {token}");

				// The submitted root element goes to
				// SecureConfig.UpdateXmlNodeWithPasswordEncryptedValue before anything is stored,
				// and a failure in either step is rethrown as an ArgumentException on the xml
				// parameter.
				var doc = new XmlDocument();
				try
				{
					doc.LoadXml(xml);
					Context.SecureConfig.UpdateXmlNodeWithPasswordEncryptedValue(doc.DocumentElement);
				}
				catch (Exception ex)
				{
					throw new ArgumentException("Données xml invalides: " + ex.Message, nameof(xml), ex);
				}

				// The root element must be named "stats"; because LoadXml succeeded,
				// DocumentElement is not null here.
				if (doc.DocumentElement.Name != "stats") throw new ArgumentException("root node 'state' expected", nameof(xml));

				// This existing configuration node is the one whose children are replaced below.
				var node = Context.GetConfigNode("stats", true).Node;

				var stats = Context.Statistics;

				// The replication and migration dates and errors are captured before the node
				// content is replaced, so the values in effect before the change are the ones
				// written back afterwards.
				var prevDataReplicationStart = stats.LastDataReplicationStartDate;
				var prevDataReplicationEnd = stats.LastDataReplicationCompletionDate;
				var prevDataReplicationError = stats.LastDataReplicationError;
				var prevDataReplicationNextScheduled = stats.NextDataReplicationScheduledDate;
				var prevDataReplicationNextActual = stats.NextDataReplicationActualDate;

				var prevDataMigrationStart = stats.LastDataMigrationStartDate;
				var prevDataMigrationEnd = stats.LastDataMigrationCompletionDate;
				var prevDataMigrationError = stats.LastDataMigrationError;

				// Only the children of the submitted root are copied, so the attributes of the
				// existing stats element are left as they were.
				node.InnerXml = doc.DocumentElement.InnerXml;

				// Reapplies the saved dates.
				stats.LastDataReplicationStartDate = prevDataReplicationStart;
				stats.LastDataReplicationCompletionDate = prevDataReplicationEnd;
				stats.LastDataReplicationError = prevDataReplicationError;
				stats.NextDataReplicationScheduledDate = prevDataReplicationNextScheduled;
				stats.NextDataReplicationActualDate = prevDataReplicationNextActual;

				// Some checks.
				if (stats.IsDataReplicationEnabled)
				{
					// The next date is recomputed under the new settings from the last start date,
					// or from now when no replication has started yet (prevDataReplicationStart is
					// null); the schedule is moved only when the result differs from the
					// previously scheduled date.
					var current = stats.GetNextDataReplicationDate(prevDataReplicationStart, prevDataReplicationStart ?? DateTime.Now);
					if (current != prevDataReplicationNextScheduled)
					{ // new date calculation
						//note: we keep the random delay
						var actual = stats.IsDataReplicationDelayedRandomly ? current + stats.GetDataReplicationRandomDelay() : current;

						Sioux.Info($"Next data replication date has been moved to {actual:O} (in {LogProviders.FormatDuration(actual - DateTime.Now)}) because the schedule settings have changed");
						// The scheduled date holds the date without the random delay and the
						// actual date holds it with the delay; for example, current 02:00 plus a
						// 15-minute delay gives scheduled 02:00 and actual 02:15.
						stats.NextDataReplicationScheduledDate = current;
						stats.NextDataReplicationActualDate = actual;
					}
				}

				// The migration values are written back after the replication check; no next
				// migration date is recomputed.
				stats.LastDataMigrationStartDate = prevDataMigrationStart;
				stats.LastDataMigrationCompletionDate = prevDataMigrationEnd;
				stats.LastDataMigrationError = prevDataMigrationError;

				// The statssql content of the new configuration is copied into the sourcedb node
				// of the DS_BILLINGCODES datasource; if either node is missing, nothing is copied
				// and no error is raised.
				var source = Context.GetConfigNode("datasources", true).SelectSingleNode("datasource[@id=\"DS_BILLINGCODES\"]/sql/sourcedb");
				var confignode = node.SelectSingleNode("stats-config/statssql");

				if (source != null && confignode != null) source.InnerXml = confignode.InnerXml;

				// The configuration is saved and audited before the reboot, so a failed reboot
				// does not undo the saved changes.
				Config.Save();

				Context.AuditConfigChanged("Statistics configuration has been changed", token);

				try
				{
					// The method returns true only when the reboot succeeds; a reboot failure is
					// logged as a warning and returns false instead of throwing.
					stats.Reboot();
					return true;
				}
				catch (Exception ex)
				{
					Sioux.Warning("Failed to reconnect to the statistics database: " + ex.Message);
					return false;
				}
			}
			catch (Exception e)
			{
				throw ReportError("AdminStatsSetConfig", e);
			}
		}

		/// <summary>Start the statitics data replication process</summary>
		/// <returns>True if the replication was started, false ifthe replication is currently running or is not enabled</returns>
		public bool AdminStatsReplicationStart(string session_id)
		{
			try
			{
				var token = CheckSecurityIsAdmin(session_id, CrystalProducts.All);
				if (Sioux.IsInfo) Sioux.Info($"AdminStatsReplicationStart() by {token}");

				var stats = Context.Statistics;
				// The enabled check comes before the running check, and each refusal returns false
				// with a warning rather than throwing.
				if (false == stats.IsDataReplicationEnabled)
				{
					Sioux.Warning("Cannot start data replication because it is not enabled");
					return false;
				}
				if (stats.IsDataReplicationRunning)
				{
					Sioux.Warning($"Cannot start data replication because it is already running, asked by {token}");
					return false;
				}

				// The method returns true once DataReplicationStart returns without throwing.
				stats.DataReplicationStart(true);

				return true;
			}
			catch (Exception e)
			{
				throw ReportError("AdminStatsReplicationStart", e);
			}
		}

		/// <summary>Request the abort of the data replication process</summary>
		/// <returns>True if the abort is (will be) done, false if the replication is not even enabled or not running</returns>
		public bool AdminStatsReplicationAbort(string session_id)
		{
			try
			{
				var token = CheckSecurityIsAdmin(session_id, CrystalProducts.All);
				if (Sioux.IsInfo) Sioux.Info($"AdminStatsReplicationAbort() by {token}");

				// Refusals return false; the not-running case is logged at Info level rather than
				// Warning.
				if (false == Context.Statistics.IsDataReplicationEnabled)
				{
					Sioux.Warning("Cannot abort data replication because it is not enabled");
					return false;
				}
				if (false == Context.Statistics.IsDataReplicationRunning)
				{
					Sioux.Info($"Cannot abort data replication because it is not running");
					return false;
				}
				// True means the abort request was made; it is not a confirmation that replication
				// has stopped.
				Context.Statistics.DataReplicationAbort(false);
				return true;
			}
			catch (Exception e)
			{
				throw ReportError("AdminStatsReplicationAbort", e);
			}
		}

		/// <summary>Start the statitics data migration process</summary>
		/// <returns>True if the replication was started, false ifthe migration is currently running or is not enabled</returns>
		public bool AdminStatsMigrationStart(string session_id)
		{
			try
			{
				var token = CheckSecurityIsAdmin(session_id, CrystalProducts.All);
				if (Sioux.IsInfo) Sioux.Info($"AdminStatsMigrationStart() by {token}");

				var stats = Context.Statistics;
				// Same rules as replication start: the enabled check first, then the running
				// check, each returning false with a warning.
				if (false == stats.IsDataMigrationEnabled)
				{
					Sioux.Warning("Cannot start data migration because it is not enabled");
					return false;
				}

				if (stats.IsDataMigrationRunning)
				{
					Sioux.Warning($"Cannot start data migration because it is already running, asked by {token}");
					return false;
				}

				// The method returns true once DataMigrationStart returns without throwing.
				stats.DataMigrationStart(true);

				return true;
			}
			catch (Exception e)
			{
				throw ReportError("AdminStatsMigrationStart", e);
			}
		}

		/// <summary>Request the abort of the data migration process</summary>
		/// <returns>True if the abort is (will be) done, false if the migration is not even enabled or not running</returns>
		public bool AdminStatsMigrationAbort(string session_id)
		{
			try
			{
				var token = CheckSecurityIsAdmin(session_id, CrystalProducts.All);
				if (Sioux.IsInfo) Sioux.Info($"AdminStatsMigrationAbort() by {token}");

				// Refusals return false; not running is logged at Info, not enabled at Warning.
				if (false == Context.Statistics.IsDataMigrationEnabled)
				{
					Sioux.Warning("Cannot abort data migration because it is not enabled");
					return false;
				}
				if (false == Context.Statistics.IsDataMigrationRunning)
				{
					Sioux.Info($"Cannot abort data migration because it is not running");
					return false;
				}

				// True means the abort was requested, not that migration has ended.
				Context.Statistics.DataMigrationAbort(false);
				return true;
			}
			catch (Exception e)
			{
				throw ReportError("AdminStatsMigrationAbort", e);
			}
		}


		public void AdminStatsFailuresDelete(string session_id, string queue, string date_from, string date_to)
		{
			try
			{
				var token = CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				if (Sioux.IsInfo) Sioux.Info($"AdminStatsFailuresDelete({queue},{date_from},{date_to}) by {token}");

				DateTime d0, d1;
				// The two date strings are converted into d0 and d1 with DateTime.Now passed as
				// the reference; unlike AdminStatsListJobs, d1 does not go through KTL.Time2359.
				KTL.Date2FromTo(date_from, date_to, DateTime.Now, true, out d0, out d1);

				// The queue string is passed through as received, with no lookup or visibility
				// check in this method.
				Context.Statistics.FailureClearByDate(queue, d0, d1);
			}
			catch (Exception e)
			{
				throw ReportError("AdminStatsFailuresDelete," + queue + "," + date_from + "," + date_to, e);
			}
		}

		public void AdminStatsJobsDelete(
			string session_id,
			string filter_queue,
			string filter_queuegroup,
			string date_from,
			string date_to
			)
		{
			try
			{
				var token = CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				if (Sioux.IsInfo) Sioux.Info($"AdminStatsJobsDelete({filter_queue},{filter_queuegroup},{date_from},{date_to}) by {token}");

				DateTime d0, d1;
				// The same date conversion as AdminStatsFailuresDelete; the queue and group
				// filters are passed to DocumentClearByDate unchanged.
				KTL.Date2FromTo(date_from, date_to, DateTime.Now, true, out d0, out d1);

				Context.Statistics.DocumentClearByDate(
					filter_queue,
					filter_queuegroup,
					d0,
					d1
				);
			}
			catch (Exception e)
			{
				throw ReportError("AdminStatsJobsDelete," + filter_queue + "," + filter_queuegroup + "," + date_from + "," + date_to, e);
			}
		}

		/// <summary>
		/// There is no try/catch here, so errors reach the caller directly instead of passing
		/// through ReportError.
		/// </summary>
		public string StatsAppsConsumption(string session_id, string date_from, string date_to)
		{
			CheckSecurityIsAdmin(session_id, CrystalProducts.All);
			if (Sioux.IsVerbose) Sioux.Verbose("StatsAppsConsumption(" + date_from + "," + date_to + ") by session " + session_id);

			var consumptions = Context.Statistics.GetAppConsumptions(date_from, date_to);

			XmlSerializer mySerializer = new XmlSerializer(typeof(List<AppConsumption>));
			StringWriter sw = new StringWriter();
			// XmlSerializer writing to a StringWriter declares the encoding as utf-16 in the XML
			// header, because that is the StringWriter encoding.
			mySerializer.Serialize(sw, consumptions);
			sw.Close();

			// The buffer is still readable after Close, so the serialized text is taken from it
			// here.
			return sw.GetStringBuilder().ToString();
		}

		/// <summary>
		/// Same serialization pattern as StatsAppsConsumption, with no date range and no
		/// ReportError wrapping.
		/// </summary>
		public string StatsConsumptionsByMonth(string session_id)
		{
			CheckSecurityIsAdmin(session_id, CrystalProducts.All);
			if (Sioux.IsVerbose) Sioux.Verbose("StatsConsumptionsByMonth by session " + session_id);

			var consumptions = Context.Statistics.GetConsumptionsByMonth();

			XmlSerializer mySerializer = new XmlSerializer(typeof(List<ConsumptionByMonth>));
			StringWriter sw = new StringWriter();
			mySerializer.Serialize(sw, consumptions);
			sw.Close();

			return sw.GetStringBuilder().ToString();
		}

		public string EcoEstimatorGetDatas(string session_id, string date_from, string date_to)
		{
			var token = CheckSecurityIsAdmin(session_id, CrystalProducts.All);
			if (Sioux.IsVerbose) Sioux.Verbose("EcoEstimatorGetDatas by session " + session_id + " from " + date_from + " to " + date_to);

			// The language pack for the token culture is used only by OutputListPricingsInfo
			// below.
			var lpack = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false);

			var sb = s_builder.OpenResponse(null);

			// Session, roles, server, license, pricing and cost sections come first, in this
			// order, before any consumption data.
			OutputSessionInfo(sb, token);
			OutputRolesInfo(sb, token);

			OutputServerInfo(sb, false);
			OutputLicenseInfo(sb, false);
			OutputListPricingsInfo(sb, false, false, lpack);
			OutputCostInfo(sb, string.Empty);

			// apps
			if (!string.IsNullOrEmpty(date_from))
			{
				// The appConsumptions element is written only when date_from is non-empty and the
				// result is non-null with at least one entry; date_to is passed through even if
				// empty.
				var appConsumptions = Context.Statistics.GetAppConsumptions(date_from, date_to);
				if (appConsumptions != null && appConsumptions.Any())
				{
					s_builder.Write(sb, "<awd:appConsumptions>", 1);

					foreach (var app in appConsumptions)
					{
						// Each application entry gets an Application attribute plus
						// ProportionPercent as an extra attribute.
						AppendConsumption(sb, "awd:appConsumption", "Application", app.Application, app, ("ProportionPercent", app.ProportionPercent));
					}

					s_builder.WriteLine(sb, "</awd:appConsumptions>", 0);
				}
			}

			// data by month
			var filter = new SearchFiltersQuery() { CachingLifeTime = TimeSpan.FromHours(5) };
			// The monthly data is written whether or not a date range was given, using a filter
			// whose CachingLifeTime is five hours.
			var statsMonth = Context.Statistics.ConsumptionsGetByMonthAsXML(filter);
			s_builder.WriteLine(sb, statsMonth, 1);

			return s_builder.CloseResponse(sb);
		}

		public string EcoEstimatorLightGetDatas(string session_id, string date_from, string date_to)
		{
			var token = CheckSecurityIsAdmin(session_id, CrystalProducts.All);
			if (Sioux.IsVerbose) Sioux.Verbose("EcoEstimatorLightGetDatas by session " + session_id + " from " + date_from + " to " + date_to);

			var lpack = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false);

			var sb = s_builder.OpenResponse(null);

			OutputSessionInfo(sb, token);
			OutputRolesInfo(sb, token);

			OutputServerInfo(sb, false);
			OutputLicenseInfo(sb, false);
			OutputListPricingsInfo(sb, false, false, lpack);
			OutputCostInfo(sb, string.Empty);

			// consumptions
			if (!string.IsNullOrEmpty(date_from))
			{
				// Unlike the full version, the consumptions element is written whenever date_from
				// is non-empty, and it has four children, one each for Printing, Scan, Fax and
				// Photocopy.
				var consumptions = Context.Statistics.GetConsumptionsLight(date_from, date_to);

				s_builder.Write(sb, "<awd:consumptions>", 1);

				AppendConsumption(sb, "awd:consumption", "Type", "Printing", consumptions.Printing);
				AppendConsumption(sb, "awd:consumption", "Type", "Scan", consumptions.Scan);
				AppendConsumption(sb, "awd:consumption", "Type", "Fax", consumptions.Fax);
				AppendConsumption(sb, "awd:consumption", "Type", "Photocopy", consumptions.Photocopy);

				s_builder.WriteLine(sb, "</awd:consumptions>", 0);
			}

			// data by month
			var filter = new SearchFiltersQuery() { CachingLifeTime = TimeSpan.FromHours(5) };
			// The monthly block is built the same way as in EcoEstimatorGetDatas.
			var statsMonth = Context.Statistics.ConsumptionsGetByMonthAsXML(filter);
			s_builder.WriteLine(sb, statsMonth, 1);

			return s_builder.CloseResponse(sb);
		}

		/// <summary>
		/// Writes one element: the opening tag, the type attribute, DataError, any extra (name,
		/// float) attributes, then the A3, A4 and overall counts for colour pages, total pages,
		/// simplex sheets, simplex-could-be-duplex sheets and duplex sheets, and finally TotalCost,
		/// before CloseTag.
		/// </summary>
		private void AppendConsumption(StringBuilder sb, string tagName, string typeKey, string typeValue, ConsumptionEntry consumptionEntry, params (string, float)[] additionalAttributes)
		{
			s_builder.Write(sb, "<" + tagName, 2);

			s_builder.WriteAttribute(sb, typeKey, typeValue);

			s_builder.WriteAttribute(sb, "DataError", consumptionEntry.DataError);

			// When a call passes no extras, params gives an empty array; the null test covers an
			// explicit null argument.
			if (additionalAttributes != null && additionalAttributes.Length > 0)
			{
				foreach (var additionalAttribute in additionalAttributes)
				{
					s_builder.WriteAttribute(sb, additionalAttribute.Item1, additionalAttribute.Item2);
				}
			}

			// ColorPageCount
			s_builder.WriteAttribute(sb, "ColoredA3PageCount", consumptionEntry.ColoredA3PageCount);
			s_builder.WriteAttribute(sb, "ColoredA4PageCount", consumptionEntry.ColoredA4PageCount);
			s_builder.WriteAttribute(sb, "ColoredPageCount", consumptionEntry.ColoredPageCount);

			// Total PageCount
			s_builder.WriteAttribute(sb, "TotalA3PageCount", consumptionEntry.TotalA3PageCount);
			s_builder.WriteAttribute(sb, "TotalA4PageCount", consumptionEntry.TotalA4PageCount);
			s_builder.WriteAttribute(sb, "TotalPageCount", consumptionEntry.TotalPageCount);

			// Simplex Sheet
			s_builder.WriteAttribute(sb, "SimplexA3SheetCount", consumptionEntry.SimplexA3SheetCount);
			s_builder.WriteAttribute(sb, "SimplexA4SheetCount", consumptionEntry.SimplexA4SheetCount);
			s_builder.WriteAttribute(sb, "SimplexSheetCount", consumptionEntry.SimplexSheetCount);

			// Simplex Could Be Duplex Sheet
			s_builder.WriteAttribute(sb, "SimplexCouldBeDuplexA3SheetCount", consumptionEntry.SimplexCouldBeDuplexA3SheetCount);
			s_builder.WriteAttribute(sb, "SimplexCouldBeDuplexA4SheetCount", consumptionEntry.SimplexCouldBeDuplexA4SheetCount);
			s_builder.WriteAttribute(sb, "SimplexCouldBeDuplexSheetCount", consumptionEntry.SimplexCouldBeDuplexSheetCount);

			// Duplex Sheet
			s_builder.WriteAttribute(sb, "DuplexA3SheetCount", consumptionEntry.DuplexA3SheetCount);
			s_builder.WriteAttribute(sb, "DuplexA4SheetCount", consumptionEntry.DuplexA4SheetCount);
			s_builder.WriteAttribute(sb, "DuplexSheetCount", consumptionEntry.DuplexSheetCount);

			// Cost
			s_builder.WriteAttribute(sb, "TotalCost", consumptionEntry.TotalCost);

			s_builder.CloseTag(sb);
		}

		public string AdminStatsListJobs(
			string session_id,
			string date_from,
			string date_to,
			string filter_queueserver,
			string filter_queuegroup,
			string filter_queue,
			string filter_station,
			string filter_domain,
			string filter_user,
			string filter_fullname,
			string filter_role,
			string filter_title,
			string filter_status,
			string filter_type,
			string filter_code,
			string filter_finishing,
			long min_pages,
			long max_pages,
			int start,
			int count,
			string sort
			)
		{
			try
			{
				var token = CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				if (Sioux.IsVerbose) Sioux.Verbose($"AdminStatsListJobs({date_from},{date_to},..,{start},{count},{sort}) by {token}");

				// A count of 0 or one above 5000 becomes 5000, so 0 and 10000 both give 5000 while
				// 200 stays 200; negative values are not changed here.
				if (count == 0 || count > 5000) count = 5000;

				DateTime d0, d1;
				KTL.Date2FromTo(date_from, date_to, DateTime.Now, true, out d0, out d1);
				// Only this listing passes the end date through KTL.Time2359; the deletion methods
				// use d1 as it is.
				d1 = KTL.Time2359(d1);

				var lpack = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false);

				// Set from the selected queue's IsVirtualQueue and later copied to
				// filter.IncludeRedirectedFrom, so it stays false unless a known virtual queue was
				// given.
				bool virtualQueueShouldIncludeRedirections = false;
				var sb = s_builder.OpenResponse(null);

				if (!String.IsNullOrEmpty(filter_queue))
				{
					// An unknown queue name is ignored: no visibility check runs and no queue
					// section is written, but the name still reaches the job filter.
					var queue = Context.GetQueue(filter_queue, required: false);
					if (queue != null)
					{
						// The visibility check runs before the queue details are written into the
						// response.
						EnsureQueueIsVisibleByAdmin(queue, token);
						Queues.OutputQueueInfo(sb, queue, true, false, null, lpack, CrystalQueueDetails.All);
						virtualQueueShouldIncludeRedirections = queue.IsVirtualQueue;
					}
				}

				if (!String.IsNullOrEmpty(filter_queuegroup))
				{
					var group = Context.GetGroup(filter_queuegroup, required: false);
					if (group != null)
					{
						EnsureQueueGroupIsVisibleByAdmin(group, token);
						Queues.OutputQueueGroupInfo(sb, group, false, lpack);
					}
				}

				// The full queue, group and job-pool lists and the collector status are written
				// whatever filters are given.
				Queues.OutputQueuesInfo(sb, false, token, lpack, CrystalQueueDetails.All);
				Queues.OutputQueueGroupsInfo(sb, true, token, lpack, null);
				Queues.OutputJobPoolsInfo(sb, lpack);

				OutputStatCollectorStatus(sb, true, token.Culture);

				// An admin who cannot see everything must give a group or a queue; otherwise the
				// stats element holds only the GROUP_FILTER_REQUIRED warning and no query runs.
				// When Statistics is not ready, no stats element is written at all.
				if (!AdminUserCanSeeEverything(token) && string.IsNullOrWhiteSpace(filter_queuegroup) && string.IsNullOrWhiteSpace(filter_queue))
				{ // we must filter by group!
					s_builder.WriteLine(sb, "<awd:stats>", 1);
					s_builder.WriteLine(sb, "<awd:warning code=\"GROUP_FILTER_REQUIRED\"/>", 2);
					s_builder.WriteLine(sb, "</awd:stats>", 1);
				}
				else if (Context.Statistics.IsReady)
				{
					// The filter combines the generic and job filters, the date range d0..d1 and
					// the paging values start, count and sort.
					var filter = new SearchFiltersQuery()
						.SetGenericFilters(filter_queueserver, filter_queuegroup, filter_queue, filter_station, filter_domain, filter_user, filter_role)
						.SetJobFilters(filter_title, filter_status, filter_type, filter_code)
						.WhereDateInRange(d0, d1)
						.WithPaging(start, count, sort);

					filter.UserFullName = filter_fullname;
					filter.IncludeRedirectedFrom = virtualQueueShouldIncludeRedirections;

					// The stats element carries the generation time in both local time and UTC.
					s_builder.Write(sb, "<awd:stats", 1);
					s_builder.WriteAttribute(sb, "generated", DateTime.Now);
					s_builder.WriteAttribute(sb, "generated-utc", DateTime.UtcNow);
					s_builder.WriteLine(sb, ">", 0);

					try
					{

						// A query failure is written into the response as an awd:error text node
						// holding the full exception, so the rest of the response is still
						// produced; ThreadAbortException is rethrown rather than written out.
						var result = Context.Statistics.ListJobsByDateAsXML(filter, false);
						s_builder.WriteLine(sb, result, 0);
					}
					catch (ThreadAbortException)
					{
						throw;
					}
					catch (Exception e)
					{
						s_builder.WriteTextNode(sb, "awd:error", e.ToString(), 2);
					}

					s_builder.WriteLine(sb, "</awd:stats>", 1);

				}

				// These closing sections are written in every case, after the stats element or the
				// warning.
				OutputCostInfo(sb, token.Instance);
				OutputSessionInfo(sb, token);
				OutputRolesInfo(sb, token);
				OutputServerInfo(sb, false);
				OutputLicenseInfo(sb, false);
				Filters.OutputListFiltersInfo(sb, false, true, true, false, false, lpack, false);

				return s_builder.CloseResponse(sb);
			}
			catch (Exception e)
			{
				throw ReportError("AdminStatsListJobs," + date_from + "," + date_to + "," + filter_queue + "," + filter_queuegroup + ",...", e);
			}
		}

		public byte[] RenderGraph(string session_id, string type, string query, string layout, string display, string format, string culture)
		{
			// All three arguments are decoded before the type is checked, so a malformed query,
			// layout or display throws from DecodeGraphArgument first.
			var q = DecodeGraphArgument(query);
			var l = DecodeGraphArgument(layout);
			var d = DecodeGraphArgument(display);
			// An empty format becomes "PNG"; any other value is upper-cased, so "jpeg" becomes
			// "JPEG".
			format = string.IsNullOrEmpty(format) ? "PNG" : format.ToUpperInvariant();


			if (type == "pages")
			{
				throw new NotImplementedException("TODO: graph pages!");
			}
			else
			{
				throw new NotSupportedException("Unsupported graph type");
			}
		}

		/// <summary>Decode a graph argument that can be either a Url-Encoded string, a XML node, or a Json object</summary>
		/// <param name="value">Graph parameter ("query", "layout" or "display") that can be "key1=value1&amp;key2=value2", '&lt;xml /&gt;' or '{ "json": true }' </param>
		/// <returns>Decoded value as a Json object</returns>
		public static JsonObject DecodeGraphArgument(string value)
		{
			// Null, empty or whitespace input gives JsonObject.Empty instead of throwing.
			if (string.IsNullOrWhiteSpace(value)) return JsonObject.Empty;

			value = value.Trim();
			char first = value[0];
			char last = value[value.Length - 1];

			// The format is chosen from the first and last characters after trimming: "&a=1&b=x"
			// is read as URL-encoded, " {\"w\":1} " as JSON; "a=1" without a leading '&', or a
			// lone "{", reaches the InvalidOperationException.
			if (first == '&') return DecodeUrlEncodedGraphArgument(value);
			if (first == '{' && last == '}') return DecodeJsonEncodedGraphArgument(value);
			if (first == '<' && last == '>') return DecodeXmlEncodedGraphArgument(value);

			throw new InvalidOperationException($"Unrecognized graph argument format: does not know how to interpret string starting with '{first}' and ending with '{last}'");
		}

		private static JsonObject DecodeUrlEncodedGraphArgument(string queryString)
		{
			// An empty or whitespace value becomes JSON null; "42" and "-7" become numbers, "3.5"
			// and "-" fail long parsing and stay strings, "TRUE" and "false" become booleans in
			// any case, and everything else is a string.
			JsonValue decodeUrlValue(string text)
			{
				if (string.IsNullOrWhiteSpace(text)) return JsonNull.Null;
				if (char.IsDigit(text[0]) || text[0] == '-')
				{ // It could be an integer
					if (long.TryParse(text, out var l)) return JsonNumber.Return(l);
				}
				if (string.Equals(text, "true", StringComparison.OrdinalIgnoreCase)) return JsonBoolean.True;
				if (string.Equals(text, "false", StringComparison.OrdinalIgnoreCase)) return JsonBoolean.False;

				return JsonString.Return(text);
			}

			// A key with one value maps to a scalar, and a repeated key maps to an array, so
			// "&a=1&a=x" gives a: [1, "x"]; a key whose GetValues result is null maps to null.
			var args = UrlEncoding.ParseQueryString(queryString);
			var o = new JsonObject(args.Count);
			foreach (var k in args.AllKeys)
			{
				string[] sa = args.GetValues(k);
				if (sa == null)
				{
					o[k] = JsonNull.Null;
				}
				else if (sa.Length == 1)
				{
					o[k] = decodeUrlValue(sa[0]);
				}
				else
				{
					var arr = new JsonArray(sa.Length);
					for (int i = 0; i < sa.Length; i++)
					{
						arr.Add(decodeUrlValue(sa[i]));
					}
					o[k] = arr;
				}
			}

			return o;
		}

		private static JsonObject DecodeJsonEncodedGraphArgument(string jsonText)
		{
			// A null result from ParseObject becomes JsonObject.Empty, so callers never receive
			// null.
			return CrystalJson.ParseObject(jsonText) ?? JsonObject.Empty;
		}

		private static JsonObject DecodeXmlEncodedGraphArgument(string xmlText)
		{
			throw new NotImplementedException("XML graph argument format is not supported by this server.");
		}

		public byte[] StatsGraphQueues(string session_id, bool groups, string filter_query, string view, string date_from, string date_to, int width, int height, string background, string culture)
		{
			try
			{
				// These graph methods do not call CheckSecurityIsAdmin; the session is used here
				// only to resolve the culture.
				culture = GetCultureFromToken(session_id, culture);

				// The model from Statistics is reshaped for the requested size, and only the first
				// graph of its collection is drawn.
				var model = Context.Statistics.DataGraphQueues(groups, filter_query, date_from, date_to, culture);
				model = Renvolia.Charting.GraphCustom.StatsGraphQueues(model, groups, width, height);

				var data = model.GraphCollection[0];

				var context = new Renvolia.Monitoring.Reporting.GraphContext(width, height, background, culture);
				// The last argument depends on the entry count and height: up to 50 entries gives
				// 5 at a height of 200 or less and 2 above it; more than 50 gives 2 or 1. For
				// example, 30 entries at 150 px gives 5, and 80 entries at 300 px gives 1.
				using (var img = Renvolia.Monitoring.Reporting.GraphHelper.RenderPieGraph(data, context, data.Count <= 50 ? (height <= 200 ? 5 : 2) : (height <= 200 ? 2 : 1)))
				{
					return Renvolia.Charting.GraphCustom.EncodeImage(img, null, 128 * 1024);
				}
			}
			catch (Exception e)
			{
				throw ReportError($"StatsGraphQueues,{groups},{filter_query},{view},{date_from},{date_to},{width}x{height},{background},{culture}", e);
			}
		}
		public byte[] StatsGraphStations(string session_id, string filter_query, string view, string date_from, string date_to, int width, int height, string background, string culture)
		{
			try
			{
				culture = GetCultureFromToken(session_id, culture);

				// Unlike StatsGraphQueues, the model is drawn as returned, with the first graph
				// and a fixed value of 5.
				var model = Context.Statistics.DataGraphStations(filter_query, date_from, date_to, culture);

				var context = new Renvolia.Monitoring.Reporting.GraphContext(width, height, background, culture);
				var data = model.GraphCollection[0];
				using (var img = Renvolia.Monitoring.Reporting.GraphHelper.RenderPieGraph(data, context, 5))
				{
					return Renvolia.Charting.GraphCustom.EncodeImage(img, null, 128 * 1024);
				}
			}
			catch (Exception e)
			{
				throw ReportError($"StatsGraphStations,{filter_query},{date_from},{date_to},{width}x{height},{background},{culture}", e);
			}
		}
		public byte[] StatsGraphVersusOthers(string session_id, string item, string what, string filter_query, string view, string date_from, string date_to, int width, int height, string background, string culture)
		{
			try
			{
				culture = GetCultureFromToken(session_id, culture);

				var model = Context.Statistics.DataGraphVersusOthers(item, what, filter_query, date_from, date_to, culture);
				// The model is reshaped with its own Color and Label before the first graph is
				// taken.
				model = Renvolia.Charting.GraphCustom.StatsGraphVersusOthers(model, width, height, model.Color, model.Label);

				var data = model.GraphCollection[0];
				var context = new Renvolia.Monitoring.Reporting.GraphContext(width, height, background, culture);
				using (var img = Renvolia.Monitoring.Reporting.GraphHelper.RenderPieGraph(data, context, 0))
				{
					// A null image returns a PNG error image of the requested size instead of
					// throwing.
					if (img == null) return Renvolia.Monitoring.Reporting.GraphHelper.RenderERROR("NULL image", width, height, System.Drawing.Imaging.ImageFormat.Png);
					return Renvolia.Charting.GraphCustom.EncodeImage(img, null, 128 * 1024);
				}
			}
			catch (Exception e)
			{
				throw ReportError($"StatsGraphVersusOthers,{item},{what},{filter_query},{view},{date_from},{date_to},{width}x{height},{background},{culture}", e);
			}
		}

		public byte[] StatsGraphSavings(string session_id, string filter_query, string date_from, string date_to, int width, int height, string background, string culture)
		{
			try
			{
				culture = GetCultureFromToken(session_id, culture);

				// DataGraphSavings returns the graph data directly, with no model or
				// GraphCollection, and it is drawn with 0.5f.
				var data = Context.Statistics.DataGraphSavings(filter_query, date_from, date_to, culture);

				var context = new Renvolia.Monitoring.Reporting.GraphContext(width, height, background, culture);

				using (var img = Renvolia.Monitoring.Reporting.GraphHelper.RenderPieGraph(data, context, 0.5f))
				{
					// As in StatsGraphVersusOthers, a null image returns a PNG error image of the
					// requested size.
					if (img == null) return Renvolia.Monitoring.Reporting.GraphHelper.RenderERROR("NULL image", width, height, System.Drawing.Imaging.ImageFormat.Png);
					return Renvolia.Charting.GraphCustom.EncodeImage(img, null, 128 * 1024);
				}
			}
			catch (Exception e)
			{
				throw ReportError($"StatsGraphSavings,{filter_query},{date_from},{date_to},{width}x{height},{background},{culture}", e);
			}
		}

	}
}
