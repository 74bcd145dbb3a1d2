/*
 * Builds per-date print statistics reports over the documents table, grouped by queue, station,
 * user or document type. Each report has an XML form, which is paged and may be cached, and an
 * export form, which returns an open data reader over every group. For each dimension a private
 * builder creates a base query that carries the role, code and generic filters, and a sort-key
 * helper turns a sort name into an ORDER BY list. The XML methods first use the builder's select
 * to count the groups for paging. They then swap in the aggregate columns, hash the final SQL text
 * into a cache key, and run the query only on a cache miss.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Reactive.Disposables;
using Renvolia.Collections.Caching;
using Renvolia.Data;
using Renvolia.Diagnostics;
using Renvolia.IO.Hashing;
using Renvolia.Serialization.Json;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;
using Renvolia.Watchdoc;

using static Renvolia.Watchdoc.Statistics.ReportManager;

namespace Renvolia.Watchdoc.Statistics
{
	/// <summary>Classe permettant de compiler les statistiques utilisées dans les rapports</summary>
	public partial class StatCollector
	{

		#region Reports...

		/// <summary>Rapport sur les files d'impression en XML</summary>
		/// <param name="date_from">Date de collecte, début</param>
		/// <param name="date_to">Date de collecte, fin</param>
		/// <param name="filter_queue">Filtre imprimantes</param>
		/// <param name="filter_queuegroup">Filtre groupe d'imprimantes</param>
		/// <param name="filter_server">Filtre serveur d'impression</param>
		/// <param name="filter_station">Filtre postes</param>
		/// <param name="filter_domain">Filtre domaine</param>
		/// <param name="filter_user">Filtre abonné</param>
		/// <param name="filter_title">Filtre titre</param>
		/// <param name="filter_status">Filtre état (imprimé, annulé, réservé...)</param>
		/// <param name="filter_code">Filtre code</param>
		/// <param name="filter_role">Filtre rôle</param>
		/// <param name="start">Index de départ de la page</param>
		/// <param name="count">Nombre d'éléments retournés dans la page</param>
		/// <param name="sort">Tri ("QUEUE","PAGES","CPAGES","SHEETS","DUPLEX","DOCS","USERS","COST","RCOST","VCOST","SIZE")</param>
		/// <param name="sum">Somme (true) sur toutes les files, ou détail par file (false)</param>
		/// <param name="countDistinctUsers">Comptabiliser les abonnés uniques (true) ou non (false)</param>
		/// <returns>Flux XML</returns>
		public string ReportQueuesByDateAsXML(DateTime date_from, DateTime date_to, string filter_queue, string filter_queuegroup, string filter_server, string filter_station, string filter_domain, string filter_user, string filter_title, string filter_status, string filter_code, string filter_role, int start, int count, string sort, bool sum, bool countDistinctUsers)
		{
			this.CheckIsReady();

			// cache
			string cacheKey = null;
			// Receives the cached text on a lookup and later holds the freshly built XML, so one
			// variable serves as both cache output and return value.
			string cacheValue;
			bool cacheEnabled = this.IsXmlQueryCacheEnabled;
			// Worked out up front from the cache switch and the end date of the range; it is only
			// used when a result is stored at the end.
			var cacheLifeTime = GetCacheLifeTime(cacheEnabled, date_to);

			// result
			SqlSelectQuery query = this.CreateReportQueuesByDateQuery(date_from, date_to, filter_queue, filter_queuegroup, filter_server, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role);

			// Stays 0 in sum mode, where no group count is needed, and is passed as is to the XML
			// builder.
			int total = 0;
			if (!sum)
			{
				// Reuses the filtered base query as an inner query that lists each distinct
				// group/site/queue triple once.
				query.Select = "DISTINCT docQGROUP, docQSITE, docQUEUE";
				// Counting the rows of that inner query gives the number of queue groups; for rows
				// on queues A, A and B in one group and site, the inner query yields two rows and
				// total becomes 2.
				SqlSelectQuery queryTotal = SQLProxy.CreateSelectQuery("count(*)", query.ToSubQuery("T"));
				total = ExecuteScalarInt32(queryTotal, 0);
				// With no matching groups, an empty XML page is returned at once, skipping both
				// the cache and the main query.
				if (total == 0) return ExecuteXMLEmptyQuery("Queues", start);
			}
			// Replaces the counting select with the aggregates; in sum mode the key columns are
			// left out, so the filtered rows collapse into a single total row.
			query.Select =
				(sum ? "" : "docQUEUE as 'queue', docQGROUP as 'group', docQSITE as 'site', ") +
				"sum(docPAGES) as pages, sum(docLPAGES) as lpages, count(*) as docs, sum(docCPAGES) as colorpages, sum(CASE WHEN docSURFACE / docLPAGES > 1197 THEN docLPAGES ELSE 0 END) as largepages," +
				" sum(docPAGES)-sum(docDUPLEX*(" + this.SqlStatementDuplexPages + ")) as simplexsheets, sum(docDUPLEX*(" + this.SqlStatementDuplexPages + ")) as duplexsheets, sum(" + this.SqlStatementOddSimplexPages + ") as opages," +
				" sum(docCOST) as cost, sum(docRCOST) as rcost, sum(docVCOST) as vcost, sum(docSIZE) as totalsize";

			if (!sum)
			{
				// Groups on the same three columns that were counted above, so the paging total
				// matches the number of rows this query can return.
				query.GroupBy = "docQGROUP, docQSITE, docQUEUE";
				query.Start = start;
				query.Count = count;
				query.TableCount = total;
				// Without the distinct user count there is no 'users' column to order by, so the
				// USERS sort falls back to the queue order.
				if (!countDistinctUsers && sort != null && sort.TrimStart('-').Equals("USERS", StringComparison.OrdinalIgnoreCase)) sort = null;
				// Ordering is applied only in detail mode, since a single total row needs none.
				query.OrderBy = this.CreateReportQueuesByDateSortkey(sort);
			}

			// users?
			if (countDistinctUsers)
			{
				// Sub-select on a second alias of the documents table, so it can be filtered apart
				// from the outer query.
				SqlSelectQuery usrq = SQLProxy.CreateSelectQuery("T.docUSER", Tables.Documents + " as T");
				// In detail mode the sub-select is tied to the outer row's queue name, giving one
				// user count per queue row; in sum mode it spans all filtered rows.
				if (!sum) usrq.AddWhere("T.docQUEUE=documents.docQUEUE");
				if (!string.IsNullOrEmpty(filter_code)) SearchFiltersQuery.AddCodeJoin(this, usrq, "T.", filter_code);
				// The "T." prefix makes the shared filters refer to the aliased table instead of
				// the outer one.
				this.AddGenericReportFilters(usrq, "T.", date_from, date_to, filter_queue, filter_queuegroup, filter_server, filter_station, filter_domain, filter_user, filter_title, filter_status);
				// Grouping by user and then counting the groups gives the number of distinct
				// users; three documents by two users produce two groups and a count of 2.
				usrq.GroupBy = "T.docUSER";
				usrq = SQLProxy.CreateSelectQuery("count(*)", usrq.ToSubQuery("U"));
				// Added after the sort is set, but it is still part of the query text, so it also
				// changes the cache key.
				query.Select += ", " + usrq.ToSubQuery("'users'");
			}

			// cache
			if (cacheEnabled)
			{
				// The key is a 64-bit hash of the full SQL text in hex, so any change in filters,
				// columns, grouping or order that shows in that text leads to a different entry.
				cacheKey = $"ReportQueuesByDateAsXML-{XxHash64.FromText(query.ToString()):X}-AsXml";

				// A hit counts only when the stored value is not null; otherwise the query runs
				// again.
				if (this.s_xmlQueryCache.Check(cacheKey, out cacheValue) && cacheValue != null)
				{
					if (Sioux.IsProfile) Sioux.Profile("ReportQueuesByDateAsXML Hit  :) " + cacheKey);
					return cacheValue;
				}
				if (Sioux.IsProfile) Sioux.Profile("ReportQueuesByDateAsXML Miss :( " + cacheKey);
			}

			if (Sioux.IsDebug && this.IsDebugStats) Sioux.Debug("ReportQueuesByDateAsXML: " + query);

			// result
			cacheValue = ExecuteXMLQuery(query, "Queues", sum ? "Total" : "Queue", start, total, false, null);

			// Stored under the key computed before the query ran, with the lifetime worked out at
			// the start.
			if (cacheEnabled) this.s_xmlQueryCache.Set(cacheKey, cacheValue, cacheLifeTime);
			return cacheValue;
		}

		/// <summary>
		/// Export form of the queue report: the same filters, no paging and no cache, and extra
		/// columns such as black-and-white and small pages that the XML form lacks.
		/// </summary>
		public DbDataReader ReportQueuesByDateExport(DateTime date_from, DateTime date_to, string filter_queue, string filter_queuegroup, string filter_server, string filter_station, string filter_domain, string filter_user, string filter_title, string filter_status, string filter_code, string filter_role, string sort)
		{
			SqlSelectQuery query = this.CreateReportQueuesByDateQuery(date_from, date_to, filter_queue, filter_queuegroup, filter_server, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role);
			// The name, location, vendor, color, kind, driver and ip columns each repeat docQUEUE,
			// so the export has a fixed column layout filled from the queue name.
			query.Select =
				"docQUEUE as 'queue', docQGROUP as 'group', docQSITE as 'site', " +
				"docQUEUE as 'name', docQUEUE as 'location', docQUEUE as 'vendor', docQUEUE as 'color', docQUEUE as 'kind', docQUEUE as 'driver', docQUEUE as 'ip', " +
				"sum(docPAGES) as pages, sum(docLPAGES) as lpages, count(*) as docs, " +
				"sum(docPAGES)-sum(docDUPLEX*(" + this.SqlStatementDuplexPages + ")) as simplexsheets, sum(docDUPLEX*(" + this.SqlStatementDuplexPages + ")) as duplexsheets, sum(" + this.SqlStatementOddSimplexPages + ") as opages, " +
				"sum(docCPAGES) as colorpages, sum(docLPAGES-docCPAGES) as bwpages, sum(CASE WHEN docSURFACE / docLPAGES > 1197 THEN docLPAGES ELSE 0 END) as largepages," +
				" sum(CASE WHEN docSURFACE / docLPAGES > 1197 THEN 0 ELSE docLPAGES END) as smallpages, sum(docCOST) as cost, sum(docRCOST) as rcost, sum(docVCOST) as vcost, sum(docSIZE) as totalsize";
			// The export has no 'users' column, so the USERS sort falls back to the queue order.
			if (sort != null && sort.TrimStart('-').Equals("USERS", StringComparison.OrdinalIgnoreCase)) sort = null;
			// Uses the same sort helper as the XML report, so a sort name orders both outputs
			// alike.
			query.OrderBy = this.CreateReportQueuesByDateSortkey(sort);
			query.GroupBy = "docQUEUE, docQGROUP, docQSITE";
			// With CommandBehavior.CloseConnection, disposing the returned reader also closes its
			// connection, so the caller owns the reader and must dispose it.
			return ExecuteReader(query, CommandBehavior.CloseConnection);
		}

		/// <summary>
		/// Maps a sort name to an ORDER BY list of result aliases. For example, "-pages" becomes
		/// "-PAGES", is marked reversed, matches PAGES as "lpages,pages", and that list is then
		/// passed through the reverse helper.
		/// </summary>
		private string CreateReportQueuesByDateSortkey(string sort)
		{
			// Null or empty means queue order, and upper-casing makes matching case-insensitive.
			sort = string.IsNullOrEmpty(sort) ? "QUEUE" : sort.ToUpperInvariant();
			bool reversed = false;
			// Only one leading minus is stripped, so "--PAGES" leaves "-PAGES", which matches no
			// case and falls back to queue order.
			if (sort.StartsWith("-", StringComparison.Ordinal))
			{
				reversed = true;
				sort = sort.Substring(1);
			}
			string orderBy;
			switch (sort)
			{
				case "QUEUE":
					// group is quoted here, matching the quoted 'group' alias in the select.
					orderBy = "queue,'group',site";
					break;
				case "PAGES":
					orderBy = "lpages,pages";
					break;
				case "CPAGES":
					orderBy = "colorpages,lpages";
					break;
				case "SHEETS":
					orderBy = "pages,lpages";
					break;
				case "DUPLEX":
					orderBy = "duplexsheets,pages";
					break;
				case "DOCS":
					orderBy = "docs,lpages";
					break;
				case "USERS":
					// The users alias exists only when the distinct-user sub-select was added;
					// both callers clear a USERS sort when it is absent.
					orderBy = "users,lpages";
					break;
				case "COST":
					orderBy = "cost,pages";
					break;
				case "RCOST":
					orderBy = "rcost,lpages";
					break;
				case "VCOST":
					orderBy = "vcost,lpages";
					break;
				case "SIZE":
					orderBy = "totalsize,lpages";
					break;
				default:
					orderBy = "queue,'group',site";
					break;
			}

			// The whole list, tie-breakers included, goes to the reverse helper, not just the
			// first key.
			if (reversed) orderBy = SqlHelper.ReverseSortBy(orderBy);
			return orderBy;
		}

		/// <summary>
		/// Base query shared by the queue XML and export reports. Its count(*) select is a
		/// placeholder that callers always replace, and the role and code joins are added only when
		/// their filters are not empty.
		/// </summary>
		private SqlSelectQuery CreateReportQueuesByDateQuery(DateTime date_from, DateTime date_to, string filter_queue, string filter_queuegroup, string filter_server, string filter_station, string filter_domain, string filter_user, string filter_title, string filter_status, string filter_code, string filter_role)
		{
			SqlSelectQuery query = SQLProxy.CreateSelectQuery("count(*)", Tables.Documents);
			if (!string.IsNullOrEmpty(filter_role)) SearchFiltersQuery.AddRoleJoin(this, query, filter_role);
			if (!string.IsNullOrEmpty(filter_code)) SearchFiltersQuery.AddCodeJoin(this, query, null, filter_code);
			this.AddGenericReportFilters(query, null, date_from, date_to, filter_queue, filter_queuegroup, filter_server, filter_station, filter_domain, filter_user, filter_title, filter_status);
			return query;
		}

		/// <summary>Rapport sur les postes en XML</summary>
		/// <param name="date_from">Date de collecte, début</param>
		/// <param name="date_to">Date de collecte, fin</param>
		/// <param name="filter_queue">Filtre imprimantes</param>
		/// <param name="filter_queuegroup">Filtre groupe d'imprimantes</param>
		/// <param name="filter_server">Filtre serveur d'impression</param>
		/// <param name="filter_station">Filtre postes</param>
		/// <param name="filter_domain">Filtre domaine</param>
		/// <param name="filter_user">Filtre abonné</param>
		/// <param name="filter_title">Filtre titre</param>
		/// <param name="filter_status">Filtre état (imprimé, annulé, réservé...)</param>
		/// <param name="filter_code">Filtre code</param>
		/// <param name="filter_role">Filtre rôle</param>
		/// <param name="start">Index de départ de la page</param>
		/// <param name="count">Nombre d'éléments retournés dans la page</param>
		/// <param name="sort">Tri ("STATION","PAGES","CPAGES","SHEETS","DUPLEX","DOCS","COST","RCOST","VCOST","SIZE")</param>
		/// <param name="sum">Somme (true) sur tous les postes, ou détail par poste (false)</param>
		/// <returns>Flux XML</returns>
		public string ReportStationsByDateAsXML(DateTime date_from, DateTime date_to, string filter_queue, string filter_queuegroup, string filter_server, string filter_station, string filter_domain, string filter_user, string filter_title, string filter_status, string filter_code, string filter_role, int start, int count, string sort, bool sum)
		{
			this.CheckIsReady();

			// cache
			string cacheKey = null;
			string cacheValue;
			bool cacheEnabled = this.IsXmlQueryCacheEnabled;
			// Computed as in the queue report, from the cache switch and the end of the date
			// range.
			var cacheLifeTime = GetCacheLifeTime(cacheEnabled, date_to);


			SqlSelectQuery query = this.CreateReportStationsByDateQuery(date_from, date_to, filter_queue, filter_queuegroup, filter_server, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role, start, count, sort);

			int total = 0;
			if (!sum)
			{
				// The builder already selects count(distinct docSTATION), so the base query itself
				// returns the number of stations with no sub-query.
				total = ExecuteScalarInt32(query, 0);
				// An empty page is returned straight away when no station matches, and nothing is
				// cached.
				if (total == 0) return this.ExecuteXMLEmptyQuery("Stations", start);
			}
			// In sum mode the station column is left out and no grouping is set, which yields one
			// total row.
			query.Select =
				(sum ? "" : "docSTATION as 'station', ") +
				"sum(docPAGES) as pages, sum(docLPAGES) as lpages, count(*) as docs, sum(docPAGES)-sum(docDUPLEX*(" + this.SqlStatementDuplexPages + ")) as simplexsheets," +
				" sum(docDUPLEX*(" + this.SqlStatementDuplexPages + ")) as duplexsheets, sum(" + this.SqlStatementOddSimplexPages + ") as opages, sum(docCPAGES) as colorpages, sum(CASE WHEN docSURFACE / docLPAGES > 1197 THEN docLPAGES ELSE 0 END) as largepages," +
				" sum(docCOST) as cost, sum(docRCOST) as rcost, sum(docVCOST) as vcost, sum(docSIZE) as totalsize";
			if (!sum)
			{
				// One row per station, matching the distinct station count used as the paging
				// total.
				query.GroupBy = "docSTATION";
				query.Start = start;
				query.Count = count;
				query.TableCount = total;
				query.OrderBy = this.CreateReportStationsByDateSortkey(sort);
			}

			// cache
			if (cacheEnabled)
			{
				// Same hashing scheme as the queue report, with its own prefix so keys from
				// different reports stay apart.
				cacheKey = $"ReportStationsByDateAsXML-{XxHash64.FromText(query.ToString()):X}-AsXml";

				// A stored null is treated as a miss.
				if (this.s_xmlQueryCache.Check(cacheKey, out cacheValue) && cacheValue != null)
				{
					if (Sioux.IsProfile) Sioux.Profile("ReportStationsByDateAsXML Hit  :) " + cacheKey);
					return cacheValue;
				}
				if (Sioux.IsProfile) Sioux.Profile("ReportStationsByDateAsXML Miss :( " + cacheKey);
			}

			if (Sioux.IsDebug && this.IsDebugStats) Sioux.Debug("ReportQueuesByDateAsXML: " + query);

			// result
			cacheValue = ExecuteXMLQuery(query, "Stations", sum ? "Total" : "Station", start, total, false, null);

			// Saved only when caching was on at the start of the call.
			if (cacheEnabled) this.s_xmlQueryCache.Set(cacheKey, cacheValue, cacheLifeTime);
			return cacheValue;
		}

		public DbDataReader ReportStationsByDateExport(DateTime date_from, DateTime date_to, string filter_queue, string filter_queuegroup, string filter_server, string filter_station, string filter_domain, string filter_user, string filter_title, string filter_status, string filter_code, string filter_role, string sort)
		{
			// The start, count and sort passed here go to the builder, whose query is then given a
			// full select, grouping and order below.
			SqlSelectQuery query = this.CreateReportStationsByDateQuery(date_from, date_to, filter_queue, filter_queuegroup, filter_server, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role, 0, int.MaxValue, sort);
			query.Select =
				"docSTATION as 'station', " +
				"sum(docPAGES) as pages, sum(docLPAGES) as lpages, count(*) as docs, sum(docPAGES)-sum(docDUPLEX*(" + this.SqlStatementDuplexPages + ")) as simplexsheets, " +
				"sum(docDUPLEX*(" + this.SqlStatementDuplexPages + ")) as duplexsheets, sum(" + this.SqlStatementOddSimplexPages + ") as opages, " +
				"sum(docCPAGES) as colorpages, sum(docLPAGES-docCPAGES) as bwpages, sum(CASE WHEN docSURFACE / docLPAGES > 1197 THEN docLPAGES ELSE 0 END) as largepages," +
				" sum(CASE WHEN docSURFACE / docLPAGES > 1197 THEN 0 ELSE docLPAGES END) as smallpages, sum(docCOST) as cost, sum(docRCOST) as rcost, sum(docVCOST) as vcost, sum(docSIZE) as totalsize";
			// Grouping is set after the select so the export lists one aggregated row per station.
			query.GroupBy = "docSTATION";
			query.OrderBy = this.CreateReportStationsByDateSortkey(sort);
			return ExecuteReader(query, CommandBehavior.CloseConnection);
		}

		private string CreateReportStationsByDateSortkey(string sort)
		{
			// Null or empty becomes "", which matches no case and so falls to the station default.
			sort = string.IsNullOrEmpty(sort) ? "" : sort.ToUpperInvariant();
			bool reversed = false;
			if (sort.StartsWith("-", StringComparison.Ordinal))
			{
				reversed = true;
				sort = sort.Substring(1);
			}
			string orderBy;
			switch (sort)
			{
				case "STATION":
					orderBy = "station";
					break;
				case "PAGES":
					orderBy = "lpages,pages";
					break;
				case "CPAGES":
					orderBy = "colorpages,lpages,pages";
					break;
				case "SHEETS":
					orderBy = "pages,lpages";
					break;
				case "DUPLEX":
					orderBy = "duplexsheets,pages,lpages";
					break;
				case "DOCS":
					orderBy = "docs,lpages";
					break;
				case "COST":
					orderBy = "cost,pages";
					break;
				case "RCOST":
					orderBy = "rcost,lpages";
					break;
				case "VCOST":
					orderBy = "vcost,lpages";
					break;
				case "SIZE":
					orderBy = "totalsize,lpages";
					break;
				default:
					orderBy = "station";
					break;
			}

			// Reversal applies to every key in the list, as in the other sort helpers.
			if (reversed) orderBy = SqlHelper.ReverseSortBy(orderBy);
			return orderBy;
		}

		/// <summary>
		/// Builds the filtered base query for station reports, starting from a distinct-station
		/// count that the XML report uses directly as its total.
		/// </summary>
		private SqlSelectQuery CreateReportStationsByDateQuery(DateTime date_from, DateTime date_to, string filter_queue, string filter_queuegroup, string filter_server, string filter_station, string filter_domain, string filter_user, string filter_title, string filter_status, string filter_code, string filter_role, int start, int count, string sort)
		{
			SqlSelectQuery query = SQLProxy.CreateSelectQuery("count(distinct docSTATION)", Tables.Documents);
			if (!string.IsNullOrEmpty(filter_role)) SearchFiltersQuery.AddRoleJoin(this, query, filter_role);
			if (!string.IsNullOrEmpty(filter_code)) SearchFiltersQuery.AddCodeJoin(this, query, null, filter_code);
			this.AddGenericReportFilters(query, null, date_from, date_to, filter_queue, filter_queuegroup, filter_server, filter_station, filter_domain, filter_user, filter_title, filter_status);
			return query;
		}


		/// <summary>Rapport sur les abonnés Watchdoc en XML</summary>
		/// <param name="date_from">Date de collecte, début</param>
		/// <param name="date_to">Date de collecte, fin</param>
		/// <param name="filter_queue">Filtre imprimantes</param>
		/// <param name="filter_queuegroup">Filtre groupe d'imprimantes</param>
		/// <param name="filter_server">Filtre serveur d'impression</param>
		/// <param name="filter_station">Filtre postes</param>
		/// <param name="filter_domain">Filtre domaine</param>
		/// <param name="filter_user">Filtre abonné</param>
		/// <param name="filter_title">Filtre titre</param>
		/// <param name="filter_status">Filtre état (imprimé, annulé, réservé...)</param>
		/// <param name="filter_code">Filtre code</param>
		/// <param name="filter_role">Filtre rôle</param>
		/// <param name="start">Index de départ de la page</param>
		/// <param name="count">Nombre d'éléments retournés dans la page</param>
		/// <param name="sort">Tri ("USER","PAGES","CPAGES","SHEETS","DUPLEX","DOCS","COST","RCOST","VCOST","SIZE")</param>
		/// <param name="sum">Somme (true) sur tous les abonnés, ou détail par abonné (false)</param>
		/// <returns>Flux XML</returns>
		public string ReportUsersByDateAsXML(DateTime date_from, DateTime date_to, string filter_queue, string filter_queuegroup, string filter_server, string filter_station, string filter_domain, string filter_user, string filter_title, string filter_status, string filter_code, string filter_role, int start, int count, string sort, bool sum)
		{
			this.CheckIsReady();

			// cache
			string cacheKey = null;
			string cacheValue;
			bool cacheEnabled = this.IsXmlQueryCacheEnabled;
			// Lifetime taken from the cache switch and the end date, used only when a result is
			// stored.
			var cacheLifeTime = GetCacheLifeTime(cacheEnabled, date_to);

			SqlSelectQuery query = this.CreateReportUsersByDateQuery(date_from, date_to, filter_queue, filter_queuegroup, filter_server, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role);

			int total = 0;
			if (!sum)
			{
				// The builder already groups by domain and user, so this select yields one row per
				// pair; the same user name in two domains counts twice.
				query.Select = "docDOMAIN, docUSER";
				// Wrapping the grouped rows in a count gives the number of users for paging.
				SqlSelectQuery queryTotal = SQLProxy.CreateSelectQuery("count(*)", query.ToSubQuery("T"));
				total = ExecuteScalarInt32(queryTotal, 0);
				// No users means an immediate empty page and no cache entry.
				if (total == 0) return ExecuteXMLEmptyQuery("Users", start);
			}

			// Aggregate columns shared by the total and detail forms of this report.
			string selectProduction =
				"sum(docPAGES) as pages, sum(docLPAGES) as lpages, count(*) as docs, sum(docPAGES)-sum(docDUPLEX*(" + this.SqlStatementDuplexPages + ")) as simplexsheets," +
				" sum(docDUPLEX*(" + this.SqlStatementDuplexPages + ")) as duplexsheets, sum(" + this.SqlStatementOddSimplexPages + ") as opages, sum(docCPAGES) as colorpages, sum(CASE WHEN docSURFACE / docLPAGES > 1197 THEN docLPAGES ELSE 0 END) as largepages," +
				" sum(docCOST) as cost, sum(docRCOST) as rcost, sum(docVCOST) as vcost, sum(docSIZE) as totalsize";
			// In sum mode the builder's grouping must be cleared; otherwise one row per user would
			// come back instead of a single total.
			if (sum)
			{
				query.Select = selectProduction;
				query.GroupBy = null;
			}
			else
			{
				// Sub-select that looks up one printed full name for the outer row's user and
				// domain.
				SqlSelectQuery subQuery = SQLProxy.CreateSelectQuery("T2.docFULLNAME", Tables.Documents + " as T2");
				subQuery.AddWhere("T2.docUSER = documents.docUSER");
				subQuery.AddWhere("T2.docDOMAIN = documents.docDOMAIN");
				// DateTime.MinValue as the start means no lower bound.
				if (date_from != DateTime.MinValue) subQuery.AddWhereGE("T2.docDATEOPERATION", date_from);
				// MinValue or MaxValue as the end means no upper bound; otherwise the end date is
				// passed through Time2359 before the comparison.
				if (date_to != DateTime.MinValue && date_to != DateTime.MaxValue) subQuery.AddWhereLE("T2.docDATEOPERATION", date_to.Time2359());
				// Only printed documents are used for the name lookup.
				subQuery.AddWhereEQ("T2.docPRINTED", true);
				// Names that start with a question mark are skipped.
				subQuery.AddWhereNOTLK("T2.docFULLNAME", "?%");
				// Limits the sub-select to one row so it yields a single value per user.
				subQuery.Count = 1;
				// The builder's grouping on domain and user stays in place, so this select returns
				// one row per user.
				query.Select = "docDOMAIN as 'domain', docUSER as 'user', " + subQuery.ToSubQuery("fullname") + ", " + selectProduction;
				query.Start = start;
				query.Count = count;
				query.TableCount = total;
				// The USER sort orders by the fullname alias produced by the sub-select above.
				query.OrderBy = this.CreateReportUsersByDateSortkey(sort);
			}

			// cache
			if (cacheEnabled)
			{
				// The hash covers the full text, including the name sub-select, so a change in the
				// date bounds gives a new key.
				cacheKey = $"ReportUsersByDateAsXML-{XxHash64.FromText(query.ToString()):X}-AsXml";

				if (this.s_xmlQueryCache.Check(cacheKey, out cacheValue) && cacheValue != null)
				{
					if (Sioux.IsProfile) Sioux.Profile("ReportUsersByDateAsXML Hit  :) " + cacheKey);
					return cacheValue;
				}
				if (Sioux.IsProfile) Sioux.Profile("ReportUsersByDateAsXML Miss :( " + cacheKey);
			}

			if (Sioux.IsDebug && this.IsDebugStats) Sioux.Debug("ReportUsersByDateAsXML: " + query);

			// result
			cacheValue = ExecuteXMLQuery(query, "Users", sum ? "Total" : "User", start, total, false, null);

			// Saved under the key built before the query ran.
			if (cacheEnabled) this.s_xmlQueryCache.Set(cacheKey, cacheValue, cacheLifeTime);
			return cacheValue;
		}

		/// <summary>
		/// Export form of the user report: the builder's grouping is kept and max(docFULLNAME)
		/// picks one name per user, unlike the sub-select in the XML form.
		/// </summary>
		public DbDataReader ReportUsersByDateExport(DateTime date_from, DateTime date_to, string filter_queue, string filter_queuegroup, string filter_server, string filter_station, string filter_domain, string filter_user, string filter_title, string filter_status, string filter_code, string filter_role, string sort)
		{
			SqlSelectQuery query = this.CreateReportUsersByDateQuery(date_from, date_to, filter_queue, filter_queuegroup, filter_server, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role);
			query.Select =
				"docDOMAIN as 'domain', docUSER as 'user', max(docFULLNAME) as fullname, " +
				"sum(docPAGES) as pages, sum(docLPAGES) as lpages, count(*) as docs, sum(docPAGES)-sum(docDUPLEX*(" + this.SqlStatementDuplexPages + ")) as simplexsheets, sum(docDUPLEX*(" + this.SqlStatementDuplexPages + ")) as duplexsheets, sum(" + this.SqlStatementOddSimplexPages + ") as opages," +
				" sum(docCPAGES) as colorpages, sum(docLPAGES-docCPAGES) as bwpages, sum(CASE WHEN docSURFACE / docLPAGES > 1197 THEN docLPAGES ELSE 0 END) as largepages," +
				" sum(CASE WHEN docSURFACE / docLPAGES > 1197 THEN 0 ELSE docLPAGES END) as smallpages, sum(docCOST) as cost, sum(docRCOST) as rcost, sum(docVCOST) as vcost, sum(docSIZE) as totalsize";
			// Same sort helper as the XML form, so fullname and user are the default keys.
			query.OrderBy = this.CreateReportUsersByDateSortkey(sort);
			if (Sioux.IsDebug && this.IsDebugStats) Sioux.Debug("ReportUsersByDate: " + query);
			// Disposing the returned reader closes its connection, so the caller must dispose it.
			return ExecuteReader(query, CommandBehavior.CloseConnection);
		}

		/// <summary>
		/// Unlike the other builders, this one also sets the domain-and-user grouping, which the
		/// counting and detail queries both rely on.
		/// </summary>
		private SqlSelectQuery CreateReportUsersByDateQuery(DateTime date_from, DateTime date_to, string filter_queue, string filter_queuegroup, string filter_server, string filter_station, string filter_domain, string filter_user, string filter_title, string filter_status, string filter_code, string filter_role)
		{
			SqlSelectQuery query = SQLProxy.CreateSelectQuery("count(*)", Tables.Documents);
			if (!string.IsNullOrEmpty(filter_role)) SearchFiltersQuery.AddRoleJoin(this, query, filter_role);
			if (!string.IsNullOrEmpty(filter_code)) SearchFiltersQuery.AddCodeJoin(this, query, null, filter_code);
			this.AddGenericReportFilters(query, null, date_from, date_to, filter_queue, filter_queuegroup, filter_server, filter_station, filter_domain, filter_user, filter_title, filter_status);
			query.GroupBy = "docDOMAIN, docUSER";
			return query;
		}

		private string CreateReportUsersByDateSortkey(string sort)
		{
			// An empty sort means ordering by full name, and upper-casing makes "pages" match
			// PAGES.
			sort = string.IsNullOrEmpty(sort) ? "USER" : sort.ToUpperInvariant();
			bool reversed = false;
			if (sort.StartsWith("-", StringComparison.Ordinal))
			{
				reversed = true;
				sort = sort.Substring(1);
			}
			string orderBy;
			switch (sort)
			{
				case "USER":
					// Ties on full name, such as users with the same name, are broken by the user
					// login.
					orderBy = "fullname,user";
					break;
				case "PAGES":
					orderBy = "lpages,pages,totalsize";
					break;
				case "CPAGES":
					orderBy = "colorpages,lpages,pages";
					break;
				case "SHEETS":
					orderBy = "pages,lpages,totalsize";
					break;
				case "DUPLEX":
					orderBy = "duplexsheets,pages,lpages";
					break;
				case "DOCS":
					orderBy = "docs,lpages,pages";
					break;
				case "COST":
					orderBy = "cost,pages,lpages,colorpages";
					break;
				case "RCOST":
					orderBy = "rcost,lpages,colorpages";
					break;
				case "VCOST":
					orderBy = "vcost,lpages,colorpages";
					break;
				case "SIZE":
					orderBy = "totalsize,lpages";
					break;
				default:
					orderBy = "fullname,user";
					break;
			}

			// A leading minus reverses the full list of keys.
			if (reversed) orderBy = SqlHelper.ReverseSortBy(orderBy);
			return orderBy;
		}


		/// <summary>Rapport sur les formats Watchdoc en XML</summary>
		/// <param name="date_from">Date de collecte, début</param>
		/// <param name="date_to">Date de collecte, fin</param>
		/// <param name="filter_queue">Filtre imprimantes</param>
		/// <param name="filter_queuegroup">Filtre groupe d'imprimantes</param>
		/// <param name="filter_server">Filtre serveur d'impression</param>
		/// <param name="filter_station">Filtre postes</param>
		/// <param name="filter_domain">Filtre domaine</param>
		/// <param name="filter_user">Filtre abonné</param>
		/// <param name="filter_title">Filtre titre</param>
		/// <param name="filter_status">Filtre état (imprimé, annulé, réservé...)</param>
		/// <param name="filter_code">Filtre code</param>
		/// <param name="filter_role">Filtre rôle</param>
		/// <param name="start">Index de départ de la page</param>
		/// <param name="count">Nombre d'éléments retournés dans la page</param>
		/// <param name="sort">Tri ("FORMAT","PAGES","SHEETS","DOCS","COST","RCOST","VCOST","SIZE")</param>
		/// <param name="sum">Somme (true) sur tous les formats, ou détail par format (false)</param>
		/// <returns>Flux XML</returns>
		public string ReportFormatsByDateAsXML(DateTime date_from, DateTime date_to, string filter_queue, string filter_queuegroup, string filter_server, string filter_station, string filter_domain, string filter_user, string filter_title, string filter_status, string filter_code, string filter_role, int start, int count, string sort, bool sum)
		{
			this.CheckIsReady();

			// cache
			string cacheKey = null;
			string cacheValue;
			bool cacheEnabled = this.IsXmlQueryCacheEnabled;
			// Same lifetime rule as the other reports.
			var cacheLifeTime = GetCacheLifeTime(cacheEnabled, date_to);

			SqlSelectQuery query = this.CreateReportFormatsByDateQuery(date_from, date_to, filter_queue, filter_queuegroup, filter_server, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role);

			int total = 0;
			if (!sum)
			{
				// The builder selects count(distinct docTYPE), so this is the number of formats
				// directly.
				total = ExecuteScalarInt32(query, 0);
				// An empty page is returned at once when no format matches.
				if (total == 0) return this.ExecuteXMLEmptyQuery("Formats", start);
			}
			// The type column is present only in detail mode; in sum mode all formats merge into
			// one total row.
			query.Select =
				(sum ? "" : "docTYPE as 'type', ") +
				"sum(docPAGES) as pages, sum(docLPAGES) as lpages, count(*) as docs, " +
				"sum(docPAGES)-sum(docDUPLEX*(" + this.SqlStatementDuplexPages + ")) as simplexsheets, sum(docDUPLEX*(" + this.SqlStatementDuplexPages + ")) as duplexsheets, sum(" + this.SqlStatementOddSimplexPages + ") as opages, " +
				"sum(docCPAGES) as colorpages, sum(CASE WHEN docSURFACE / docLPAGES > 1197 THEN docLPAGES ELSE 0 END) as largepages," +
				" sum(docCOST) as cost, sum(docRCOST) as rcost, sum(docVCOST) as vcost, sum(docSIZE) as totalsize";
			if (!sum)
			{
				// One row per document type, matching the distinct type count used as the total.
				query.GroupBy = "docTYPE";
				query.Start = start;
				query.Count = count;
				query.TableCount = total;
				query.OrderBy = this.CreateReportFormatsByDateSortkey(sort);
			}

			// cache
			if (cacheEnabled)
			{
				// The format report's own key prefix keeps its entries apart from the other
				// reports.
				cacheKey = $"ReportFormatsByDateAsXML-{XxHash64.FromText(query.ToString()):X}-AsXml";

				if (this.s_xmlQueryCache.Check(cacheKey, out cacheValue) && cacheValue != null)
				{
					if (Sioux.IsProfile) Sioux.Profile("ReportFormatsByDateAsXML Hit  :) " + cacheKey);
					return cacheValue;
				}
				if (Sioux.IsProfile) Sioux.Profile("ReportFormatsByDateAsXML Miss :( " + cacheKey);
			}

			if (Sioux.IsDebug && this.IsDebugStats) Sioux.Debug("ReportFormatsByDateAsXML: " + query);

			// result
			cacheValue = ExecuteXMLQuery(query, "Formats", sum ? "Total" : "Format", start, total, false, null);

			// Stored only when caching was enabled for this call.
			if (cacheEnabled) this.s_xmlQueryCache.Set(cacheKey, cacheValue, cacheLifeTime);
			return cacheValue;
		}

		/// <summary>
		/// Export form of the format report: unpaged and uncached, with the black-and-white and
		/// small-page columns added.
		/// </summary>
		public DbDataReader ReportFormatsByDateExport(DateTime date_from, DateTime date_to, string filter_queue, string filter_queuegroup, string filter_server, string filter_station, string filter_domain, string filter_user, string filter_title, string filter_status, string filter_code, string filter_role, string sort)
		{
			SqlSelectQuery query = this.CreateReportFormatsByDateQuery(date_from, date_to, filter_queue, filter_queuegroup, filter_server, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role);
			query.Select =
				"docTYPE as 'type', sum(docPAGES) as pages, sum(docLPAGES) as lpages, count(*) as docs, " +
				"sum(docPAGES)-sum(docDUPLEX*(" + this.SqlStatementDuplexPages + ")) as simplexsheets, sum(docDUPLEX*(" + this.SqlStatementDuplexPages + ")) as duplexsheets, sum(" + this.SqlStatementOddSimplexPages + ") as opages, " +
				"sum(docCPAGES) as colorpages, sum(docLPAGES-docCPAGES) as bwpages, sum(CASE WHEN docSURFACE / docLPAGES > 1197 THEN docLPAGES ELSE 0 END) as largepages," +
				" sum(CASE WHEN docSURFACE / docLPAGES > 1197 THEN 0 ELSE docLPAGES END) as smallpages, sum(docCOST) as cost, sum(docRCOST) as rcost, sum(docVCOST) as vcost, sum(docSIZE) as totalsize";
			// Grouping by type gives one exported row per format.
			query.GroupBy = "docTYPE";
			query.OrderBy = this.CreateReportFormatsByDateSortkey(sort);
			if (Sioux.IsDebug && this.IsDebugStats) Sioux.Debug("ReportFormatsByDateAsXML: " + query);
			// The reader closes its connection when it is disposed, so the caller must dispose it.
			return ExecuteReader(query, CommandBehavior.CloseConnection);
		}

		private SqlSelectQuery CreateReportFormatsByDateQuery(DateTime date_from, DateTime date_to, string filter_queue, string filter_queuegroup, string filter_server, string filter_station, string filter_domain, string filter_user, string filter_title, string filter_status, string filter_code, string filter_role)
		{
			// The distinct type count is the default select; the XML report runs it for paging
			// before replacing it.
			SqlSelectQuery query = SQLProxy.CreateSelectQuery("count(distinct docTYPE)", Tables.Documents);
			if (!string.IsNullOrEmpty(filter_role)) SearchFiltersQuery.AddRoleJoin(this, query, filter_role);
			if (!string.IsNullOrEmpty(filter_code)) SearchFiltersQuery.AddCodeJoin(this, query, null, filter_code);
			this.AddGenericReportFilters(query, null, date_from, date_to, filter_queue, filter_queuegroup, filter_server, filter_station, filter_domain, filter_user, filter_title, filter_status);
			return query;
		}

		private string CreateReportFormatsByDateSortkey(string sort)
		{
			// Null or empty selects FORMAT, which orders by the raw docTYPE column rather than an
			// alias.
			sort = string.IsNullOrEmpty(sort) ? "FORMAT" : sort.ToUpperInvariant();
			bool reversed = false;
			if (sort.StartsWith("-", StringComparison.Ordinal))
			{
				reversed = true;
				sort = sort.Substring(1);
			}
			string orderBy;
			switch (sort)
			{
				case "FORMAT":
					orderBy = "docTYPE";
					break;
				case "PAGES":
					orderBy = "lpages,pages,colorpages";
					break;
				case "SHEETS":
					orderBy = "pages,lpages,colorpages";
					break;
				case "DOCS":
					orderBy = "docs,lpages,totalsize";
					break;
				case "COST":
					orderBy = "cost,pages,colorpages";
					break;
				case "RCOST":
					orderBy = "rcost,lpages,colorpages";
					break;
				case "VCOST":
					orderBy = "vcost,lpages,colorpages";
					break;
				case "SIZE":
					orderBy = "totalsize,lpages,docs";
					break;
				default:
					orderBy = "docTYPE";
					break;
			}

			// Reversal covers the primary key and its tie-breakers alike.
			if (reversed) orderBy = SqlHelper.ReverseSortBy(orderBy);
			return orderBy;
		}

		#endregion

	}
}
