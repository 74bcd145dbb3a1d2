/*
 * Builds the administrator statistics, failure and queue-control responses for print queues, on
 * top of the shared Context, Crystal security helpers and the statistics collector. GetStatInfoPdf
 * reuses the XML statistics report, converts it to JSON, picks a period label from the date span,
 * and then fills a graphs model with only the charts that the data and period allow. GetValue and
 * ListValues walk that loosely shaped JSON, where a node may be an object, an array or absent. The
 * remaining methods share one call order: check the admin session, check roles, resolve the queue,
 * ensure it is visible to the admin, act, then write an audit entry, wrapping any exception
 * through CrystalAWD.ReportError.
 */
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Globalization.Wml;
using Renvolia.Monitoring.Reporting.Models;
using Renvolia.Serialization.Json;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Statistics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;

namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{
	public partial class CrystalQueue
	{

		#region GetStatInfoPdf

		/// <summary>
		/// Gathers everything a statistics template needs for one filter set: the raw report as
		/// JSON plus precomputed chart models. filterUser and serverId are passed to the report
		/// call but are not used in the chart queries built below.
		/// </summary>
		public StatsModel GetStatInfoPdf(string sessionId, string serverId, string groupId, string queueId, string filterRole, string filterUser, string dateFrom, string dateTo)
		{
			// Throws if the session is not an admin session; the returned token supplies the
			// culture used for every chart and for the language pack.
			Renvolia.Authentication.Token session = this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
			StatCollector stats = this.Context.Statistics;
			var pack = WmlMessages.CurrentApplication.GetLanguagePack(session.Culture, false);

			// The same report that GetStatInfo serves is requested in "xml" form and reparsed, so
			// the template sees the same counters as the XML report.
			string xml = GetStatInfo(sessionId, serverId, groupId, queueId, filterRole, filterUser, dateFrom, dateTo, "xml", null);

			XmlDocument doc = new();
			doc.LoadXml(xml);
			// The document element is turned into JSON so the lookups below can go through
			// GetValue and ListValues instead of XPath.
			JsonObject jsonData = CrystalJsonVisitor.ConvertXmlNodeToJson(doc.DocumentElement!, false).AsObject(true);

			JsonArray volumetry = GetValue(jsonData, "Volumetry").As<JsonArray>();
			List<JsonObject> lqueues = ListValues(GetValue(volumetry, "Queue"));
			// Total of @in_docs over every Volumetry queue entry; ListValues makes a single queue
			// object count as a one-item list.
			long sumDocs = lqueues.Select(p => p["@in_docs"].As<long>()).Sum();

			//key informations for the template:
			StatsModel.GraphsModel graphsData = new();

			JsonObject statsJson = GetValue(jsonData, "awd:stats").As<JsonObject>();

			// Query-string fragment shared by most chart calls. For example, queueId "Q1", an
			// empty groupId and role "R" give "&queue=Q1&group=&role=R".
			string commonParams = "&queue=" + queueId + "&group=" + groupId + "&role=" + filterRole;

			//importants dates info for the template:
			string period = "none";
			// The period label stays "none" when either date is empty or the span is longer than
			// 365 days.
			if (!String.IsNullOrEmpty(dateFrom) && !String.IsNullOrEmpty(dateTo))
			{
				// Resolves the two date strings to DateTime bounds relative to the current time.
				KTL.Date2FromTo(dateFrom, dateTo, DateTime.Now, true, out var adateFrom, out var adateTo);
				TimeSpan ts = adateTo - adateFrom;
				// Thresholds are inclusive and checked in order: a 1-day span gives "day", 5 days
				// gives "thisweek", 20 days gives "month", 200 days gives "year", and 400 days
				// leaves "none".
				if (ts <= TimeSpan.FromDays(1)) { period = "day"; }
				else if (ts <= TimeSpan.FromDays(7)) { period = "thisweek"; }
				else if (ts <= TimeSpan.FromDays(31)) { period = "month"; }
				else if (ts <= TimeSpan.FromDays(365)) { period = "year"; }
			}
			
			// When no documents were counted, the charts in this block stay null and the template
			// gets only the QoS, versus and status graphs built further down.
			if (sumDocs > 0)
			{//Get graphs only if there is something to calculate

				graphsData.Distribution = stats.DataGraphDailyUsage(commonParams, dateFrom, dateTo, session.Culture, true);
				graphsData.TypologyFormat = stats.DataGraphFormat(commonParams, dateFrom, dateTo, true, "", session.Culture);
				graphsData.TypologyPaperFinishing = stats.DataGraphPaperFinishing("", commonParams, dateFrom, dateTo, true, session.Culture);
				graphsData.JobType = stats.DataGraphJobType(commonParams, dateFrom, dateTo, session.Culture);
				// The same device-property call is repeated with four kinds ("brands-nb",
				// "type-nb", "brands", "type"), each stored in its own graph property.
				graphsData.DevicePropertyBrandsNb = stats.DataGraphDeviceProperty(commonParams, "brands-nb", dateFrom, dateTo, session.Culture);
				graphsData.DevicePropertyTypeNb = stats.DataGraphDeviceProperty(commonParams, "type-nb", dateFrom, dateTo, session.Culture);
				graphsData.DevicePropertyBrands = stats.DataGraphDeviceProperty(commonParams, "brands", dateFrom, dateTo, session.Culture);
				graphsData.DevicePropertyType = stats.DataGraphDeviceProperty(commonParams, "type", dateFrom, dateTo, session.Culture);
				// Each top list is read with a two-step path, such as TopQueues then Queue; a
				// missing node gives an empty list, which skips its section.
				var topQueuesGroups = ListValues(GetValue(statsJson, "TopQueueGroups", "Group"));
				var topQueues = ListValues(GetValue(statsJson, "TopQueues", "Queue"));
				var topUsers = ListValues(GetValue(statsJson, "TopUsers", "User"));

				//Query statistics data: pages/ jobs/...
				//getting data for print queues:
				if (topQueues.Count > 0)
				{
					// The sparkline dictionary is created whenever top queues exist, even when the
					// period below leaves it empty.
					graphsData.ListTopQueuesSparkline = new();
					graphsData.TopQueues = stats.DataGraphQueues(false, commonParams, dateFrom, dateTo, session.Culture);
					if (period == "none" || period == "year" || period == "month")
					{
						foreach (var item in topQueues)
						{
							string id = item.Get<string>("@id", true);
							// Each top queue gets its own pages sparkline filtered on its @id
							// alone. A "none" period is charted as "year", so an unbounded range
							// still gets a yearly curve.
							graphsData.ListTopQueuesSparkline.Add(id, stats.DataGraphPages($"&queue={id}", period == "none" ? "year" : period, dateTo, session.Culture));
						}
					}
				}

				//getting data for print queues groups:
				if (topQueuesGroups.Count > 0 && String.IsNullOrEmpty(groupId) && String.IsNullOrEmpty(queueId))
				{
					// Group rankings are only built when neither a group nor a queue filter is
					// set, because a filtered report has a single group in scope.
					graphsData.ListTopGroupsSparkline = new();
					graphsData.TopGroups = stats.DataGraphQueues(true, commonParams, dateFrom, dateTo, session.Culture);
					if (period == "none" || period == "year" || period == "month")
					{
						foreach (var item in topQueuesGroups)
						{
							string id = item.Get<string>("@id", true);
							graphsData.ListTopGroupsSparkline.Add(id, stats.DataGraphPages($"&group={id}", period == "none" ? "year" : period, dateTo, session.Culture));
						}
					}
				}

				//getting data for users:
				if (topUsers.Count > 0)
				{
					graphsData.ListTopUsersSparkline = new();
					if (period == "none" || period == "year" || period == "month")
					{
						foreach (var item in topUsers)
						{
							// Users are keyed as "domain/user". The filter string is built by hand
							// here rather than from commonParams, so it carries domain and user
							// but no role.
							graphsData.ListTopUsersSparkline.Add(item["@domain"] + "/" + item["@user"], stats.DataGraphPages("&queue=" + queueId + "&group=" + groupId + "&domain=" + item["@domain"] + "&user=" + item["@user"], period == "none" ? "year" : period, dateTo, session.Culture));
						}
					}
				}

				// Given the period values set above, this runs for "none", "day" and "year" and
				// produces the yearly pages curve and the page heat map.
				if (period != "today" && period != "thisweek" && period != "month")
				{
					graphsData.GraphPagesYear = stats.DataGraphPages(commonParams, "year", dateTo, session.Culture);
					graphsData.HMapGraph = stats.DataGraphHMap(commonParams, dateFrom, dateTo, session.Culture, "lpages");
				}
				// Runs for "none", "day" and "thisweek", adding the weekly pages curve.
				if (period != "today" && period != "month" && period != "year")
				{
					graphsData.GraphPagesWeek = stats.DataGraphPages(commonParams, "week", dateTo, session.Culture);
				}
				// Runs for "none", "day" and "month", adding the monthly pages curve; "none" and
				// "day" therefore get all three pages curves.
				if (period != "today" && period != "thisweek" && period != "year")
				{
					graphsData.GraphPagesMonth = stats.DataGraphPages(commonParams, "month", dateTo, session.Culture);
				}
			}
			
			var firstPeriod = GetValue(statsJson, "Counters", "First").As<JsonObject>();
			var lastPeriod = GetValue(statsJson, "Counters", "Last").As<JsonObject>();
			// The status node of the first monitor entry; GetValue picks the first array element
			// that contains each key.
			var monitor = GetValue(jsonData, "awd:monitors", "awd:monitor", "status");

			// Because && binds tighter than ||, this holds when a monitor status exists, or when
			// either counter object exists and either one reports @cntSNMP equal to "1".
			if ((!firstPeriod.IsNullOrMissing() || !lastPeriod.IsNullOrMissing()) && (firstPeriod["@cntSNMP"].As<string>() == "1" || lastPeriod["@cntSNMP"].As<string>() == "1") || !monitor.IsNullOrMissing())
			{
				// The quality-of-service area graph is only set for week, month and year periods;
				// "day" and "none" leave it null.
				if (period == "thisweek")
				{
					graphsData.QualityOfService = stats.DataGraphArea("queues", "statuscounters", "", queueId, groupId, "week", dateFrom, dateTo, "", pack, "big");
				}
				if (period == "month")
				{
					graphsData.QualityOfService = stats.DataGraphArea("queues", "statuscounters", "", queueId, groupId, "month", dateFrom, dateTo, "", pack, "big");
				}
				if (period == "year")
				{
					graphsData.QualityOfService = stats.DataGraphArea("queues", "statuscounters", "", queueId, groupId, "year", dateFrom, dateTo, "", pack, "big");
				}
				//Supplies graph:
				if (period != "none" && period != "thisweek" && period != "day")
				{
					// Ordinal keys; Add throws on a repeated key, which is why the ink and tray
					// loops check ContainsKey first.
					graphsData.ListSupplies = new Dictionary<string, Renvolia.Charting.CountersGraphModel>(StringComparer.Ordinal);
					graphsData.ListSupplies.Add("uptime", stats.DataGraphCounters("queues", "uptime", "", queueId, groupId, period, "spark", dateFrom, dateTo));
					graphsData.ListSupplies.Add("ping", stats.DataGraphCounters("queues", "ping", "", queueId, groupId, period, "spark", dateFrom, dateTo));
					graphsData.ListSupplies.Add("pktloss", stats.DataGraphCounters("queues", "pktloss", "", queueId, groupId, period, "spark", dateFrom, dateTo));
					graphsData.ListSupplies.Add("inbound", stats.DataGraphCounters("queues", "inbound", "", queueId, groupId, period, "spark", dateFrom, dateTo));
					graphsData.ListSupplies.Add("outbound", stats.DataGraphCounters("queues", "outbound", "", queueId, groupId, period, "spark", dateFrom, dateTo));
				}

				//Supplies ink:
				foreach (var item in ListValues(GetValue(monitor, "summary", "inks", "ink")))
				{
					// A missing @index converts to whatever As<long> yields for a missing value,
					// and indices outside 0–11 leave serie empty so the entry is skipped.
					long index = GetValue(item, "@index").As<long>();
					string serie = "";
					switch (index)
					{
						case 0: serie = "inktonerb"; break;    //0	Toner blac																Genral
						case 1: serie = "inktonerc"; break;    //1	Toner cyan																Genral
						case 2: serie = "inktonerm"; break;    //2	Toner magenta															Genral
						case 3: serie = "inktonery"; break;    //3	Toner jaune																Genral
						case 4: serie = "inkdrumb"; break;    //4	Imaging unit																Genral
						case 5: serie = "inkdrumc"; break;    //5	Imaging unit																Genral
						case 6: serie = "inkdrumm"; break;    //6	Imaging unit																Genral
						case 7: serie = "inkdrumy"; break;    //7	Imaging unit																Genral
						case 8: serie = "inkfuser"; break;    //8	Fuser																			Genral
						case 9: serie = "inktransf"; break;    //9	Transfer unit																Genral
						case 10: serie = "inkwaste"; break;    //10 Waste unit																	Genral
						case 11: serie = "inkstaple"; break;    //11	Device staplers (agrafeuse) all stapler shared on a printer Panther2..

						default: break;
					}
					// Several ink entries can share an index. Only the first one adds a series,
					// and a null ListSupplies blocks additions entirely.
					if (!String.IsNullOrEmpty(serie) && graphsData.ListSupplies != null && !graphsData.ListSupplies.ContainsKey(serie))
					{
						graphsData.ListSupplies.Add(serie, stats.DataGraphCounters("queues", serie, "", queueId, groupId, period, "spark", dateFrom, dateTo));
					}
				}
				//Supplies paper:
				foreach (var item in ListValues(GetValue(monitor, "summary", "trays", "paper")))
				{
					// Tray entries use the same scheme as inks, with indices 0–5 mapped and any
					// other index ignored.
					long index = GetValue(item, "@index").As<long>();
					string serie = "";
					switch (index)
					{
						case 0: serie = "tray1"; break;        //0	Tray1																			Genral REST
						case 1: serie = "tray2"; break;        //1	Tray2																			Genral REST
						case 2: serie = "tray3"; break;        //2	Tray3																			Genral REST
						case 3: serie = "tray4"; break;        //3	Tray4																			Genral REST
						case 4: serie = "traym"; break;        //4	*Tray5 Multi-Purpose Feaders											Genral REST
						case 5: serie = "trayo"; break;        //5	*Tray6 Multi-Purpose Feaders 		Online Finisher						Genral Panther

						default: break;
					}
					if (!String.IsNullOrEmpty(serie) && graphsData.ListSupplies != null && !graphsData.ListSupplies.ContainsKey(serie))
					{
						graphsData.ListSupplies.Add(serie, stats.DataGraphCounters("queues", serie, "", queueId, groupId, period, "spark", dateFrom, dateTo));
					}
				}
			}

			// A queue filter takes precedence over a group filter; with neither, no versus-others
			// comparison is produced.
			if (!String.IsNullOrEmpty(queueId))
			{
				graphsData.VersusPages = stats.DataGraphVersusOthers("queue", "pages", commonParams, dateFrom, dateTo, session.Culture);
				graphsData.VersusCost = stats.DataGraphVersusOthers("queue", "cost", commonParams, dateFrom, dateTo, session.Culture);
			}
			else if (!String.IsNullOrEmpty(groupId))
			{
				graphsData.VersusPages = stats.DataGraphVersusOthers("queuegroup", "pages", commonParams, dateFrom, dateTo, session.Culture);
				graphsData.VersusCost = stats.DataGraphVersusOthers("queuegroup", "cost", commonParams, dateFrom, dateTo, session.Culture);
			}

			// The status graph is always computed, whatever the document count or period.
			graphsData.Status = stats.DataGraphStatus(commonParams, dateFrom, dateTo, session.Culture);
			// The period label is returned with the model so the template can choose which graphs
			// to expect.
			return new StatsModel() { DateFrom = dateFrom, DateTo = dateTo, FilterRole = filterRole, GroupId = groupId, QueueId = queueId, StatsData = jsonData, Period = period, Graphs = graphsData };

		}

		/// <summary>
		/// Walks a chain of keys through JSON that may mix objects and arrays.
		/// </summary>
		[Obsolete("Optimize Me")]
		static public JsonValue GetValue(JsonValue jsono, params string[] values)
		{
			// Once a step yields null or missing, that value is returned unchanged and the
			// remaining keys are ignored.
			var val = jsono;
			foreach (var value in values)
			{
				if (val.IsNullOrMissing())
				{
					return val;
				}
				if (val.IsArray)
				{
					// For an array, the first element that is present and has the key as an object
					// member is chosen; with none, the walk continues from JsonObject.Empty.
					var ja = val.As<JsonArray>().Where(p => !p.IsNullOrMissing() && p.As<JsonObject>().ContainsKey(value));
					val = ja.FirstOrDefault()?[value] ?? JsonObject.Empty;
				}
				else
				{
					// For an object, the key is indexed directly, which can itself produce a
					// missing value for the next step.
					val = val[value];
				}
			}
			return val;
		}

		/// <summary>
		/// Normalises a node that may be absent, an array or a single object into a list of
		/// objects.
		/// </summary>
		[Obsolete("Optimize Me")]
		static public List<JsonObject> ListValues(JsonValue json)
		{
			if (json.IsNullOrMissing() || json.IsArray)
			{
				// An absent node or an array goes through As<List<JsonObject>>, falling back to a
				// new empty list when that yields null.
				return json.As<List<JsonObject>>() ?? new();
			}
			else
			{
				// A single object, such as a one-item XML collection converted to JSON, is wrapped
				// in a one-element list.
				return new() { json.As<JsonObject>() };
			}
		}

		#endregion

		#region GetFailureInfo

		/// <summary>
		/// Returns a list of failures for user or queue areas. Supports paging and sorting.
		/// </summary>
		/// <param name="sessionId">Current session id.</param>
		/// <param name="filterQueueServer">Filter on a queue server. Can contain jokers to match patters ('*'). Exemple : *printserver*.</param>
		/// <param name="filterQueueGroup">Filter on a queue group. Can contain jokers to match patters ('*'). Exemple : *printergroup*.</param>
		/// <param name="filterQueue">Filter on a queue. Can contain jokers to match patters ('*'). Exemple : *printer*.</param>
		/// <param name="filterStation">Filter on a station. Can contain jokers to match patters ('*'). Exemple : *station*.</param>
		/// <param name="filterDomain">Filter on a user domain. Can contain jokers to match patters ('*'). Exemple : *domain*.</param>
		/// <param name="filterUser">Filter on a user. Can contain jokers to match patters ('*'). Exemple : *username*.</param>
		/// <param name="filterFullname">Filter on the full name of a user.</param>
		/// <param name="filterRole">Filter on a user role. Can contain jokers to match patters ('*'). Exemple : *AREA*ADMIN*.</param>
		/// <param name="filterTitle">Filter on a job title. Can contain jokers to match patters ('*'). Exemple : *mail*report*.</param>
		/// <param name="dateFrom">Filter on the date range. Date format : YYYY-MM-DD. Exemple : 2008-03-20.</param>
		/// <param name="dateTo">Filter on the date range. Date format : YYYY-MM-DD. Exemple : 2008-03-20.</param>
		/// <param name="start">Position in the result list to start retrieving results (for result paging).</param>
		/// <param name="count">Number of definition report to retrieve for this call (for result paging).</param>
		/// <param name="sort">Sort order of the returned results. Comma separated values.</param>
		/// <returns>The XML report.</returns>
		public string GetFailureInfo(string sessionId, string filterQueueServer, string filterQueueGroup, string filterQueue, string filterStation, string filterDomain, string filterUser, string filterFullname, string filterRole, string filterTitle, string dateFrom, string dateTo, int start, int count, string sort)
		{
			// Any failure, including security and lookup errors, goes to the catch block and is
			// rethrown as the error ReportError builds.
			try
			{
				this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);

				var session = this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);

				if (Sioux.IsVerbose)
				{
					Sioux.Verbose($"CrystalQueue.GetFailureInfo({filterQueue}, {filterQueueGroup}, {filterStation}, {filterDomain}, {filterUser}, {filterRole}, {filterTitle}, {dateFrom}, {dateTo}, {start}, {count}, {sort}) by {session}");
				}

				// Paging size is capped: 0 or anything above 1000 becomes 1000, so 5000 gives 1000
				// and 50 stays 50.
				if (count == 0 || count > 1000) count = 1000;

				var pack = WmlMessages.CurrentApplication.GetLanguagePack(session.Culture, false);

				// The range bounds are resolved before the response is opened; they are only used
				// by the failure query.
				KTL.Date2FromTo(dateFrom, dateTo, DateTime.Now, true, out var adateFrom, out var adateTo);

				// Opens the XML response; the session, roles, server and license sections are
				// written first, and CloseResponse at the end seals it.
				var builder = s_builder.OpenResponse();
				this.Crystal.OutputSessionInfo(builder, session);
				this.Crystal.OutputRolesInfo(builder, session);
				this.Crystal.OutputServerInfo(builder, false);
				this.Crystal.OutputLicenseInfo(builder, false);

				if (!String.IsNullOrEmpty(filterQueue))
				{
					// An unknown queue name is not an error here; the queue section is just
					// omitted. A known but hidden queue makes EnsureQueueIsVisibleByAdmin throw.
					PrinterQueue? queue = Context.GetQueue(filterQueue, false);
					if (queue != null)
					{
						this.Crystal.EnsureQueueIsVisibleByAdmin(queue, session);
						OutputQueueInfo(builder, queue, true, false, null, pack, CrystalQueueDetails.All);
					}
				}

				if (!String.IsNullOrEmpty(filterQueueGroup))
				{
					// Group filters follow the same rule: absent groups are skipped, and invisible
					// ones raise an error.
					PrinterQueueGroup? group = Context.GetGroup(filterQueueGroup, false);
					if (group != null)
					{
						this.Crystal.EnsureQueueGroupIsVisibleByAdmin(group, session);
						OutputQueueGroupInfo(builder, group, false, pack);
					}
				}

				OutputQueuesInfo(builder, false, session, pack, CrystalQueueDetails.All);
				OutputQueueGroupsInfo(builder, false, session, pack);
				OutputJobPoolsInfo(builder, pack);

				this.Crystal.OutputStatCollectorStatus(builder, true, session.Culture);

				// An admin limited in scope must name a queue or a group; without one, a
				// GROUP_FILTER_REQUIRED warning replaces the failure list.
				if (!this.Crystal.AdminUserCanSeeEverything(session) && String.IsNullOrWhiteSpace(filterQueueGroup) && String.IsNullOrWhiteSpace(filterQueue))
				{
					s_builder.WriteLine(builder, "<awd:failures>", 1);
					s_builder.WriteLine(builder, "<awd:warning code=\"GROUP_FILTER_REQUIRED\"/>", 2);
					s_builder.WriteLine(builder, "</awd:failures>", 1);
				}
				else if (Context.Statistics.IsReady)
				{
					var query = new SearchFiltersQuery();
					// Generic filters take the wildcard patterns described above; full name and
					// title are set separately.
					query.SetGenericFilters(filterQueueServer, filterQueueGroup, filterQueue, filterStation, filterDomain, filterUser, filterRole);
					query.WhereDateInRange(adateFrom, adateTo);
					query.UserFullName = filterFullname;
					query.Title = filterTitle;
					query.WithPaging(start, count, sort);

					s_builder.Write(builder, "<awd:failures", 1);
					s_builder.WriteAttribute(builder, "generated", DateTime.Now);
					s_builder.WriteLine(builder, ">");

					// The failure rows come back already serialised as XML and are written inside
					// the failures element.
					s_builder.WriteLine(builder, Context.Statistics.FailureGetByQueueAsXML(query));

					s_builder.WriteLine(builder, "</awd:failures>", 1);
				}

				this.Crystal.OutputCostInfo(builder, session.Instance);
				var result = s_builder.CloseResponse(builder);

				return result;
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError($"CrystalQueue.GetFailureInfo,{filterQueueServer},{filterQueue},{filterQueueGroup},{filterStation},{filterDomain},{filterUser},{filterFullname},{filterRole},{filterTitle},{dateFrom},{dateTo},{start},{count},{sort}", e);
			}
		}

		#endregion

		#region Monitoring

		/// <summary>
		/// Resets the monitors of one queue. The caller needs an admin session and either a queue
		/// or system admin role, or the SYSTEMAUTH authority.
		/// </summary>
		public void RazMonitors(String sessionId, String id)
		{
			try
			{
				// Checked before the session so a null id fails first.
				Contract.NotNull(id, nameof(id));

				var session = this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (Sioux.IsInfo)
				{
					Sioux.Info($"CrystalQueue.RazMonitors({id}) by {session}");
				}

				// SYSTEMAUTH sessions bypass the role check; everyone else needs one of the two
				// admin roles.
				if (!Context.Filters.CheckRole(session, "$ROLE_ADMINQUEUES") && !Context.Filters.CheckRole(session, "$ROLE_ADMINSYSTEM") && session.AuthorityId != "SYSTEMAUTH")
				{
					if (Sioux.IsInfo)
					{
						Sioux.Info("User: '" + session.FullName + "' does not have the role: '$ROLE_ADMINQUEUES' or '$ROLE_ADMINSYSTEM' in order to access: '$RazMonitors'.");
					}
					throw new InvalidOperationException(WmlMessages.CurrentApplication.GetLanguagePack(session?.Culture, false).GetMessage("security/access/denied"));
				}

				// A missing queue becomes an ArgumentException naming id, which the catch then
				// reports.
				PrinterQueue queue = Context.GetQueue(id, false) ?? throw new ArgumentException($"Printing queue '{id}' not found", nameof(id));
				this.Crystal.EnsureQueueIsVisibleByAdmin(queue, session);

				queue.RazMonitors();
				Context.AuditConfigChanged(
					"Monitor configuration for queue " + id + " ('" + queue.Name + "') has been RAZed",
					session
				);

				// Blocks the calling thread for three seconds after the reset and audit, so every
				// successful call takes at least that long.
				Thread.Sleep(3000);
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError($"CrystalQueue.RazMonitors,{id}", e);
			}
		}

		#endregion

		/// <summary>
		/// Resumes a paused queue. $ROLE_MANAGEQUEUES is also accepted here, unlike RazMonitors.
		/// </summary>
		public void Resume(String sessionId, string id)
		{
			try
			{
				var session = this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);

				if (Sioux.IsInfo)
				{
					Sioux.Info($"CrystalQueue.Resume({id}) by {session}");
				}

				if (!Context.Filters.CheckRole(session, "$ROLE_ADMINQUEUES") && !Context.Filters.CheckRole(session, "$ROLE_ADMINSYSTEM") && !Context.Filters.CheckRole(session, "$ROLE_MANAGEQUEUES") && session.AuthorityId != "SYSTEMAUTH")
				{
					if (Sioux.IsInfo)
					{
						Sioux.Info("User: '" + session.FullName + "' does not have the role: '$ROLE_ADMINQUEUES' or '$ROLE_ADMINSYSTEM' or '$ROLE_MANAGEQUEUES' in order to access: '$Resume'.");
					}
					throw new InvalidOperationException(WmlMessages.CurrentApplication.GetLanguagePack(session?.Culture, false).GetMessage("security/access/denied"));
				}

				PrinterQueue queue = Context.GetQueue(id, false) ?? throw new ArgumentException("The printing queue '" + id + "' does not exist!", nameof(id));
				this.Crystal.EnsureQueueIsVisibleByAdmin(queue, session);

				// A disabled queue cannot be resumed; it must be enabled first with Enable.
				if (!queue.IsEnabled)
				{
					throw new InvalidOperationException($"The queue '{id}' cannot be resumed because it is disabled ({queue.DisabledReason})");
				}
				// Resuming a queue that is not paused logs a warning and returns without auditing.
				if (!queue.IsPaused)
				{
					Sioux.Warning("Queue " + id + " ('" + queue.Name + "') is already disabled");
					return;
				}

				queue.Resume();
				Context.AuditConfigChanged("Queue " + id + " ('" + queue.Name + "') has been resumed", session);
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError($"CrystalQueue.Resume,{id}", e);
			}
		}

		/// <summary>
		/// Mirror of Resume with the same role rules: it pauses an enabled queue.
		/// </summary>
		public void Pause(String sessionId, string id)
		{
			try
			{
				var session = this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);

				if (Sioux.IsInfo)
				{
					Sioux.Info($"CrystalQueue.Pause({id}) by {session}");
				}

				if (!Context.Filters.CheckRole(session, "$ROLE_ADMINQUEUES") && !Context.Filters.CheckRole(session, "$ROLE_ADMINSYSTEM") && !Context.Filters.CheckRole(session, "$ROLE_MANAGEQUEUES") && session.AuthorityId != "SYSTEMAUTH")
				{
					if (Sioux.IsInfo)
					{
						Sioux.Info("User: '" + session.FullName + "' does not have the role: '$ROLE_ADMINQUEUES' or '$ROLE_ADMINSYSTEM' or '$ROLE_MANAGEQUEUES' in order to access: '$Pause'.");
					}
					throw new InvalidOperationException(WmlMessages.CurrentApplication.GetLanguagePack(session?.Culture, false).GetMessage("security/access/denied"));
				}

				PrinterQueue queue = Context.GetQueue(id, false) ?? throw new ArgumentException("The printing queue '" + id + "' does not exist!", nameof(id));
				this.Crystal.EnsureQueueIsVisibleByAdmin(queue, session);

				if (!queue.IsEnabled)
				{
					throw new InvalidOperationException($"The queue '{id}' cannot be paused because it is disabled ({queue.DisabledReason})");
				}
				// A queue that is already paused is left alone, with a warning and no audit entry.
				if (queue.IsPaused)
				{
					Sioux.Warning("Queue '" + id + "' is already paused");
					return;
				}
				queue.Pause();
				Context.AuditConfigChanged("Queue '" + id + "' ('" + queue.Name + "') has been paused", session);
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError($"CrystalQueue.Pause,{id}", e);
			}
		}

		/// <summary>Enables a queue, or every queue of a queue group</summary>
		public void Enable(string sessionId, string id)
		{
			SetEnabled(sessionId, id, true);
		}

		/// <summary>Disables a queue, or every queue of a queue group, as the administrator does</summary>
		public void Disable(string sessionId, string id)
		{
			SetEnabled(sessionId, id, false);
		}

		/// <summary>
		/// Shared body of Enable and Disable; the action name feeds the logs, the denied-access
		/// message and the error context.
		/// </summary>
		private void SetEnabled(string sessionId, string id, bool enable)
		{
			string action = enable ? "Enable" : "Disable";
			try
			{
				var session = this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);

				if (Sioux.IsInfo)
				{
					Sioux.Info($"CrystalQueue.{action}({id}) by {session}");
				}

				if (!Context.Filters.CheckRole(session, "$ROLE_ADMINQUEUES") && !Context.Filters.CheckRole(session, "$ROLE_ADMINSYSTEM") && !Context.Filters.CheckRole(session, "$ROLE_MANAGEQUEUES") && session.AuthorityId != "SYSTEMAUTH")
				{
					if (Sioux.IsInfo)
					{
						Sioux.Info("User: '" + session.FullName + "' does not have the role: '$ROLE_ADMINQUEUES' or '$ROLE_ADMINSYSTEM' or '$ROLE_MANAGEQUEUES' in order to access: '$" + action + "'.");
					}
					throw new InvalidOperationException(WmlMessages.CurrentApplication.GetLanguagePack(session?.Culture, false).GetMessage("security/access/denied"));
				}

				// The id is tried as a queue first and only then as a group, so a queue and a
				// group with the same id resolve to the queue.
				var queue = Context.GetQueue(id, false);
				var queues = queue != null
					? new List<PrinterQueue> { queue }
					: Context.GetGroup(id, false) != null
						? Context.EnumPrinterQueues<PrinterQueue>().Where(q => q.GroupId == id).ToList()
						: throw new ArgumentException("The printing queue or queue group '" + id + "' does not exist!", nameof(id));

				// Queues are processed one by one. If a later queue is not visible, the exception
				// stops the loop after the earlier queues have already changed.
				foreach (var q in queues)
				{
					this.Crystal.EnsureQueueIsVisibleByAdmin(q, session);
					// Queues already in the requested state are skipped and get no audit entry.
					if (q.IsEnabled == enable) continue;
					// Disabling always records ByAdmin as the reason, and Resume and Pause report
					// this reason while the queue stays disabled.
					if (enable) q.Enable(); else q.Disable(Renvolia.Watchdoc.HAL.QueueDisabledReason.ByAdmin);
					Context.AuditConfigChanged("Queue '" + q.Id + "' ('" + q.Name + "') has been " + (enable ? "enabled" : "disabled"), session);
				}
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError($"CrystalQueue.{action},{id}", e);
			}
		}

		/// <summary>
		/// Returns the raw .dat file bytes for a queue's printer. It needs $ROLE_STATS or
		/// $ROLE_ADMINSYSTEM, or the SYSTEMAUTH authority.
		/// </summary>
		public byte[] DownloadDat(string sessionId, string id)
		{
			try
			{
				var session = this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (!Context.Filters.CheckRole(session, "$ROLE_STATS") && !Context.Filters.CheckRole(session, "$ROLE_ADMINSYSTEM") && session.AuthorityId != "SYSTEMAUTH")
				{
					if (Sioux.IsInfo)
					{
						Sioux.Info("User: " + session.FullName + " does not have the role: '$ROLE_STATS' or '$ROLE_ADMINSYSTEM' in order to access $DownloadDat.");
					}
					throw new InvalidOperationException(WmlMessages.CurrentApplication.GetLanguagePack(session?.Culture, false).GetMessage("security/access/denied"));
				}

				if (Sioux.IsInfo)
				{
					Sioux.Info($"CrystalQueue.Enable({id}) by {session}");
				}

				// A missing queue raises InvalidOperationException here, where the other methods
				// raise ArgumentException.
				PrinterQueue? queue = Context.GetQueue(id, false) ?? throw new InvalidOperationException($"Queue '{id}' not found.");
				this.Crystal.EnsureQueueIsVisibleByAdmin(queue, session);
				// The asynchronous installer call is waited on synchronously with no cancellation,
				// so the caller's thread blocks until the file arrives.
				return Context.QueueInstallerService.GetDatFileFromPrinter(queue.ServerId, queue.Name, CancellationToken.None).GetAwaiter().GetResult();
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError($"CrystalQueue.DownloadDat,{id}", e);
			}
		}

	}
}
