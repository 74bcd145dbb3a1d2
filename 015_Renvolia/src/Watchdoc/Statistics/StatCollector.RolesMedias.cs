/*
 * Builds aggregate SQL reports over printed documents, grouped by role, by media or by page count,
 * plus transaction and transformation volumetry, and returns them either as XML strings or as open
 * data readers for export. Each public entry point calls a private builder that assembles a
 * SqlSelectQuery from Documents, applies date and text filters, and sometimes wraps it in
 * subqueries; sort keywords are turned into ORDER BY lists by small switch helpers. The XML
 * methods share s_xmlQueryCache. They key it either by an XxHash64 of the generated SQL or by the
 * filter's own caching key, check it before running a query and store the result afterwards. Paged
 * XML reports run a count query first so the total row count can be passed to ExecuteXMLQuery.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Renvolia.Collections.Caching;
using Renvolia.Data;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.IO.Hashing;
using Renvolia.Serialization;
using Renvolia.Tools;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.SpoolMonitor;

namespace Renvolia.Watchdoc.Statistics
{
    public partial class StatCollector
    {
        #region ReportRolesByDateAsXML, ReportRolesByDateExport...

        /// <summary>
        /// Returns the roles report as XML: a single total row when sum is set, otherwise one row
        /// per role, answering repeated identical queries from s_xmlQueryCache.
        /// </summary>
        public string ReportRolesByDateAsXML(
            DateTime date_from, DateTime date_to,
            string filter_queue, string filter_queuegroup,
            string filter_server, string filter_station,
            string filter_domain, string filter_user, string filter_title,
            string filter_status, string filter_code, string filter_role,
            string sort, bool sum, bool distinctUsers)
        {
            CheckIsReady();

            string cacheKey = null;
            string html;
            bool enabledCache = this.IsXmlQueryCacheEnabled;
            // The lifetime depends on date_to and on the cache flag; it is only consumed by the
            // Set calls below.
            TimeSpan cacheLifeTime = GetCacheLifeTime(enabledCache, date_to);
            SqlSelectQuery query;

            //create xml query
            query = CreateReportRolesByDateQuery(date_from, date_to, filter_queue, filter_queuegroup, filter_server,
                filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code,
                filter_role, sort, sum, distinctUsers);

            // The sum and row branches use different key prefixes and different row element names
            // ("Total" versus "Role"), so a total and a per-role result for the same filters never
            // share a cache entry.
            if (sum)
            {
                if (enabledCache)
                {
                    //recuperation en cache
                    cacheKey = string.Format("reportRolesByDate(Sum)-{0:X}-AsXml", XxHash64.FromText(query.ToString()));
                    // The key is the hexadecimal XxHash64 of the SQL text, so any change in dates
                    // or filters gives a new entry; a cached null counts as a miss and the query
                    // runs again.
                    if (s_xmlQueryCache.Check(cacheKey, out html) && html != null)
                    {
                        if (Sioux.IsProfile) Sioux.Profile($"ReportRolesByDateAsXML Hit  :) {cacheKey}");

                        return html;
                    }
                    else if (Sioux.IsProfile)
                        Sioux.Profile($"ReportRolesByDateAsXML Miss :( {cacheKey}");
                }

                // Debug output needs both the global debug level and this collector's IsDebugStats
                // flag.
                if (Sioux.IsDebug && this.IsDebugStats)
                    Sioux.Debug("ReportRolesByDate(Sum): " + query);

                //execute query
                html = ExecuteXMLQuery(query, "Roles", "Total", false);

                //put query result on cache
                if (enabledCache)
                    s_xmlQueryCache.Set(cacheKey, html, cacheLifeTime);

                return html;
            }

            if (enabledCache)
            {
                //recuperation en cache
                cacheKey = String.Format("reportRolesByDate-{0:X}-AsXml", XxHash64.FromText(query.ToString() + query.OrderBy));
                // The rows key hashes the SQL text with query.OrderBy appended, so the same report
                // sorted differently is cached under a separate key.
                if (s_xmlQueryCache.Check(cacheKey, out html) && html != null)
                {
                    if (Sioux.IsProfile) Sioux.Profile($"ReportRolesByDateAsXML Hit  :) {cacheKey}");

                    return html;
                }
                else if (Sioux.IsProfile)
                    Sioux.Profile($"ReportRolesByDateAsXML Miss :( {cacheKey}");
            }

            if (Sioux.IsDebug && IsDebugStats)
                Sioux.Debug("ReportRolesByDate(Rows): " + query);

            //execute query
            html = ExecuteXMLQuery(query, "Roles", "Role", false);

            //put query result on cache
            if (enabledCache)
                this.s_xmlQueryCache.Set(cacheKey, html, cacheLifeTime);

            return html;
        }

        /// <summary>
        /// Streams the per-role rows for export, always built with sum and distinctUsers off.
        /// CommandBehavior.CloseConnection ties the connection to the returned reader, so the
        /// caller must dispose the reader to release the connection.
        /// </summary>
        public DbDataReader ReportRolesByDateExport(DateTime date_from, DateTime date_to,
            string filter_queue, string filter_queuegroup,
            string filter_server, string filter_station,
            string filter_domain, string filter_user, string filter_title,
            string filter_status, string filter_code, string filter_role,
            string sort)
        {
            SqlSelectQuery query;
            SqlSelectQuery final_query;
            // The outer projection names the inner aliases and adds an unnamed black-and-white
            // figure, lpages minus colorpages; there is no users column because the builder is
            // called with distinctUsers false.
            string field = "sq.id, sq.filter, sq.role, sq.tag, sq.pages, sq.lpages, sq.docs, sq.simplexsheets, sq.duplexsheets, sq.opages, sq.colorpages, sq.lpages - sq.colorpages, sq.cost, sq.rcost, sq.vcost, sq.totalsize";

            //create query
            query = CreateReportRolesByDateQuery(date_from, date_to,
                filter_queue, filter_queuegroup,
                filter_server, filter_station,
                filter_domain, filter_user, filter_title,
                filter_status, filter_code, filter_role,
                sort, false, false);


            // The ORDER BY is taken off the inner query before it becomes the derived table sq and
            // is put back on the outer select. Sorting then applies to the exported rows, and the
            // subquery carries no ORDER BY, which many SQL dialects reject inside a derived table.
            var tmp_ord = query.OrderBy;
            query.OrderBy = null;

            final_query = SQLProxy.CreateSelectQuery(field, query.ToSubQuery("sq"));
            final_query.OrderBy = tmp_ord;


            if (Sioux.IsDebug && IsDebugStats)
                Sioux.Debug("ReportRolesByDate: " + final_query);

            //execute query
            return ExecuteReader(final_query, CommandBehavior.CloseConnection);
        }

        /// <summary>
        /// With sum, builds one aggregate over Documents, optionally computed per user and then
        /// summed again. Otherwise it left-joins documents to members, groups by role, wraps the
        /// result as T and left-joins Roles for id, filter, name and description.
        /// </summary>
        private SqlSelectQuery CreateReportRolesByDateQuery(DateTime date_from, DateTime date_to,
            string filter_queue, string filter_queuegroup,
            string filter_server, string filter_station,
            string filter_domain, string filter_user, string filter_title,
            string filter_status, string filter_code, string filter_role,
            string sort, bool sum, bool distinctUsers)
        {
            CheckIsReady();

            SqlSelectQuery query;
            SqlSelectQuery query_unique;
            // Only the per-role form projects members.mbrROLE as rid; the sum form has neither a
            // role column nor a members join.
            string select = (sum ? "" : "members.mbrROLE as 'rid', ");
            string SqlStatementOddSimplexPages = this.SqlStatementOddSimplexPages;
            // simplexsheets is total pages minus docDUPLEX times the duplex fragment, and
            // duplexsheets is that product alone. A document with docDUPLEX 0 therefore puts all
            // its pages into simplexsheets and nothing into duplexsheets.
            string SqlStatementDuplexPages = this.SqlStatementDuplexPages;

            // Requete de base
            query = SQLProxy.CreateSelectQuery(select + "sum(documents.docPAGES) as pages, sum(documents.docLPAGES) as lpages, count(documents.docID) as docs, sum(docPAGES)-sum(docDUPLEX*(" + SqlStatementDuplexPages + ")) as simplexsheets, sum(docDUPLEX*(" + SqlStatementDuplexPages + ")) as duplexsheets, sum(" + SqlStatementOddSimplexPages + ") as opages, sum(documents.docCPAGES) as colorpages, sum(documents.docCOST) as cost, sum(documents.docRCOST) as rcost, sum(documents.docVCOST) as vcost, sum(documents.docSIZE) as totalsize",
                Tables.Documents);

            // The code join is added only when a code filter is given.
            if (!string.IsNullOrEmpty(filter_code))
                SearchFiltersQuery.AddCodeJoin(this, query, null, filter_code);

            // AddGenericReportFilters applies the date range and the queue, queue group, server,
            // station, domain, user, title and status filters that the other reports share.
            AddGenericReportFilters(query, null,
                date_from, date_to,
                filter_queue, filter_queuegroup,
                filter_server, filter_station,
                filter_domain, filter_user, filter_title,
                filter_status);

            if (sum)
            {
                // The inner query groups by domain and user, and the outer one counts those groups
                // as users and sums the rest. For example, user A with 2 documents and user B with
                // 3 give two inner rows, so users = 2 and docs = 5. Without distinctUsers, the
                // ungrouped aggregate returns a single total row directly.
                if (distinctUsers)
                {
                    // Utilisateur unique
                    query.GroupBy = "documents.docDOMAIN, documents.docUSER";
                    query_unique = SQLProxy.CreateSelectQuery("count(*) as 'users', sum(U.pages) as 'pages', sum(U.lpages) as 'lpages', sum(U.docs) as 'docs', sum(U.simplexsheets) as 'simplexsheets', sum(U.duplexsheets) as 'duplexsheets', sum(U.opages) as 'opages', sum(U.colorpages) as 'colorpages', sum(U.cost) as 'cost', sum(U.rcost) as 'rcost', sum(U.vcost) as 'vcost', sum(U.totalsize) as 'totalsize'", query.ToSubQuery("U"));

                    query = query_unique;
                }

                if (Sioux.IsDebug && IsDebugStats)
                    Sioux.Debug("ReportRolesByDate(Sum): " + query);

                // A sum query returns before any Roles join or ORDER BY is added, so totals come
                // back unsorted.
                return query;
            }

            // Doit compter les rôles en tant qu'entité lié mais aussi compter successivement le nommbre de rôles en plus des données documents ...
            query.AddLeftJoin(Tables.Members, "documents.docID", "members.mbrDOC");

            // Because of the members left join, a document with several roles is counted once in
            // each role's group. A document with no member row falls into the group whose rid is
            // NULL.
            if (distinctUsers)
            {
                // Utilisateur unique
                // Ajout du join sur les utilisateurs pour pouvoir le distinguer
                query.Select = "documents.docDOMAIN as 'domain', documents.docUSER as 'usr', " + query.Select;
                query.GroupBy = "documents.docDOMAIN, documents.docUSER, members.mbrROLE";
                // count(U.usr) counts the inner per-user rows of each role. For example, two users
                // who both printed under role R give two inner rows, so R gets users = 2.
                query_unique = SQLProxy.CreateSelectQuery("U.rid as 'rid', count(U.usr) as 'users', sum(U.pages) as 'pages', sum(U.lpages) as 'lpages', sum(U.docs) as 'docs', sum(U.simplexsheets) as 'simplexsheets', sum(U.duplexsheets) as 'duplexsheets', sum(U.opages) as 'opages', sum(U.colorpages) as 'colorpages', sum(U.cost) as 'cost', sum(U.rcost) as 'rcost', sum(U.vcost) as 'vcost', sum(U.totalsize) as 'totalsize'", query.ToSubQuery("U"));
                query_unique.GroupBy = "U.rid";

                query = query_unique;
            }
            else
                query.GroupBy = "members.mbrROLE";

            // T.* passes every aggregate through, including users only when distinctUsers is set.
            // Because of the left join, the NULL-rid group is kept, and its id, filter, role and
            // tag come back null.
            SqlSelectQuery final_query = SQLProxy.CreateSelectQuery("roles.roleID as 'id', roles.roleFILTER as 'filter', roles.roleNAME as 'role', roles.roleDESC as 'tag', T.*",
                query.ToSubQuery("T"));

            final_query.AddLeftJoin(Tables.Roles, "T.rid", "roles.roleID");
            // The sort columns are aliases of this outer select (tag, role, id and the aggregate
            // names), so the order is set on the wrapped query, not on T.
            final_query.OrderBy = CreateReportRolesByDateSortkey(sort);

            if (Sioux.IsDebug && IsDebugStats)
                Sioux.Debug("ReportRolesByDate(Rows): " + final_query);

            return final_query;
        }

        /// <summary>
        /// Turns a case-insensitive sort keyword, optionally prefixed with '-', into an ORDER BY
        /// column list over the roles report aliases. For example, "-cpages" becomes "CPAGES" with
        /// reverse set, yields "colorpages,lpages", and then goes through SqlHelper.ReverseSortBy.
        /// </summary>
        private string CreateReportRolesByDateSortkey(string sort)
        {
            // A null or empty keyword selects the ROLE ordering.
            sort = string.IsNullOrEmpty(sort) ? "ROLE" : sort.ToUpperInvariant();

            string s = null;
            bool reverse = false;

            if (sort.StartsWith("-", StringComparison.Ordinal))
            {
                reverse = true;
                sort = sort.Substring(1);
            }

            switch (sort)
            {
                // Columns after the first break ties; ROLE ends with id as the last tie-breaker.
                case "ROLE":
                    s = "tag,role,id";
                    break;
                case "PAGES":
                    s = "lpages,pages";
                    break;
                case "CPAGES":
                    s = "colorpages,lpages";
                    break;
                case "SHEETS":
                    s = "pages,lpages,role";
                    break;
                case "DUPLEX":
                    s = "duplexsheets,pages";
                    break;
                case "DOCS":
                    s = "docs,lpages,totalsize";
                    break;
                case "COST":
                    s = "cost,pages,colorpages";
                    break;
                case "RCOST":
                    s = "rcost,lpages,colorpages";
                    break;
                case "VCOST":
                    s = "vcost,lpages,colorpages";
                    break;
                // USERS names the users column, which the roles query only produces when
                // distinctUsers is set.
                case "USERS":
                    s = "users,lpages,docs";
                    break;
                case "SIZE":
                    s = "totalsize,lpages,docs";
                    break;
                // Unknown keywords fall back to tag,role, which, unlike ROLE, has no id
                // tie-breaker.
                default:
                    s = "tag,role";
                    break;
            }

            if (reverse)
                s = SqlHelper.ReverseSortBy(s);

            return s;
        }

        #endregion

        #region ReportMediasByDateAsXML, ReportMediasByDateExport...

        /// <summary>
        /// Returns the media report as XML: one row per docMEDIA value with a paging window, or one
        /// total row when sum is set.
        /// </summary>
        public string ReportMediasByDateAsXML(
            DateTime date_from, DateTime date_to,
            string filter_queue, string filter_queuegroup,
            string filter_server, string filter_station,
            string filter_domain, string filter_user, string filter_title,
            string filter_status, string filter_code, string filter_role,
            int start, int count,
            string sort, bool sum)
        {
            CheckIsReady();

            string cacheKey = null;
            string html;
            bool enabledCache = this.IsXmlQueryCacheEnabled;
            TimeSpan cacheLifeTime = GetCacheLifeTime(enabledCache, date_to);
            SqlSelectQuery query;
            int records = 0;
            string SqlStatementOddSimplexPages = this.SqlStatementOddSimplexPages;
            string SqlStatementDuplexPages = this.SqlStatementDuplexPages;

            //create xml query
            query = CreateReportMediasByDateQuery(date_from, date_to,
                filter_queue, filter_queuegroup,
                filter_server, filter_station, filter_domain, filter_user,
                filter_title, filter_status, filter_code, filter_role);

            // In row mode, the builder's count(distinct docMEDIA) select runs first to get the
            // number of media groups for paging. A zero count returns the empty Medias document at
            // once, and nothing is cached.
            if (!sum)
            {
                records = ExecuteScalarInt32(query);
                if (records == 0)
                    return ExecuteXMLEmptyQuery("Medias", start);
            }

            // The count select is replaced by the aggregate projection on the same FROM, joins and
            // WHERE, so both statements see identical filters. largepages adds the logical pages
            // of documents whose docSURFACE divided by docLPAGES exceeds 1197.
            query.Select = (sum ? "" : "docMEDIA as 'media', ")
                + "sum(docPAGES) as pages, sum(docLPAGES) as lpages, count(*) as docs, sum(docPAGES)-sum(docDUPLEX*(" + SqlStatementDuplexPages + ")) as simplexsheets, sum(docDUPLEX*(" + SqlStatementDuplexPages + ")) as duplexsheets, sum(" + SqlStatementOddSimplexPages + ") as opages, sum(docCPAGES) as colorpages, sum(CASE WHEN docSURFACE / docLPAGES > 1197 THEN docLPAGES ELSE 0 END) as largepages, sum(docCOST) as cost, sum(docRCOST) as rcost, sum(docVCOST) as vcost, sum(docSIZE) as totalsize";

            // Grouping, the paging window (start, count), the total (records) and the sort apply
            // only to rows. In sum mode the ungrouped select yields one total row and records
            // stays 0.
            if (!sum)
            {
                query.GroupBy = "docMEDIA";
                query.Start = start;
                query.Count = count;
                query.TableCount = records;
                query.OrderBy = CreateReportMediasByDateSortkey(sort);
            }

            if (enabledCache)
            {
                //recuperation en cache
                cacheKey = string.Format("ReportMediasByDateAsXML-{0:X}-AsXml", XxHash64.FromText(query.ToString()));
                if (s_xmlQueryCache.Check(cacheKey, out html) && html != null)
                {
                    if (Sioux.IsProfile) Sioux.Profile($"ReportMediasByDateAsXML Hit  :) {cacheKey}");

                    return html;
                }
                else if (Sioux.IsProfile)
                    Sioux.Profile($"ReportMediasByDateAsXML Miss :( {cacheKey}");
            }

            if (Sioux.IsDebug && IsDebugStats)
                Sioux.Debug("ReportMediasByDateAsXML: " + query);

            //execute query
            html = ExecuteXMLQuery(query, "Medias", sum ? "Total" : "Media", start, records, false);

            //put query result on cache
            if (enabledCache)
                s_xmlQueryCache.Set(cacheKey, html, cacheLifeTime);

            return html;
        }

        /// <summary>
        /// The export variant has no count query and no paging, so it streams every media row
        /// sorted. It adds bwpages and smallpages; smallpages reuses the largepages CASE with its
        /// branches swapped, so each document's logical pages land in exactly one of the two.
        /// </summary>
        public DbDataReader ReportMediasByDateExport(DateTime date_from, DateTime date_to,
            string filter_queue, string filter_queuegroup,
            string filter_server, string filter_station,
            string filter_domain, string filter_user, string filter_title,
            string filter_status, string filter_code, string filter_role,
            string sort)
        {
            SqlSelectQuery query = CreateReportMediasByDateQuery(date_from, date_to, filter_queue, filter_queuegroup, filter_server,
                filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role);
            string SqlStatementOddSimplexPages = this.SqlStatementOddSimplexPages;
            string SqlStatementDuplexPages = this.SqlStatementDuplexPages;

            query.Select = "docMEDIA as 'media', sum(docPAGES) as pages, sum(docLPAGES) as lpages, count(*) as docs, sum(docPAGES)-sum(docDUPLEX*("+SqlStatementDuplexPages+")) as simplexsheets, sum(docDUPLEX*("+ SqlStatementDuplexPages +")) as duplexsheets, sum(" + SqlStatementOddSimplexPages + ") as opages, sum(docCPAGES) as colorpages, sum(docLPAGES-docCPAGES) as bwpages, sum(CASE WHEN docSURFACE / docLPAGES > 1197 THEN docLPAGES ELSE 0 END) as largepages, sum(CASE WHEN docSURFACE / docLPAGES > 1197 THEN 0 ELSE docLPAGES END) as smallpages, sum(docCOST) as cost, sum(docRCOST) as rcost, sum(docVCOST) as vcost, sum(docSIZE) as totalsize";
            query.GroupBy = "docMEDIA";
            query.OrderBy = CreateReportMediasByDateSortkey(sort);

            if (Sioux.IsDebug && IsDebugStats)
                Sioux.Debug("ReportMediasByDateAsXML: " + query);

            // Closing the returned reader also closes its connection.
            return ExecuteReader(query, CommandBehavior.CloseConnection);
        }

        /// <summary>
        /// Starts with count(distinct docMEDIA), so the same object serves first as the count query
        /// and callers replace Select afterwards. Unlike the roles builder, the role filter here is
        /// applied through AddRoleJoin.
        /// </summary>
        private SqlSelectQuery CreateReportMediasByDateQuery(DateTime date_from, DateTime date_to,
            string filter_queue, string filter_queuegroup,
            string filter_server, string filter_station,
            string filter_domain, string filter_user, string filter_title,
            string filter_status, string filter_code, string filter_role)
        {
            //create xml query
            SqlSelectQuery query = SQLProxy.CreateSelectQuery("count(distinct docMEDIA)", Tables.Documents);

            if (!string.IsNullOrEmpty(filter_role))
                SearchFiltersQuery.AddRoleJoin(this, query, filter_role);

            if (!string.IsNullOrEmpty(filter_code))
                SearchFiltersQuery.AddCodeJoin(this, query, null, filter_code);

            AddGenericReportFilters(query, null, date_from, date_to,
                filter_queue, filter_queuegroup,
                filter_server, filter_station,
                filter_domain, filter_user, filter_title, filter_status);

            return query;
        }

        /// <summary>
        /// Follows the same scheme as the roles sort helper, but MEDIA and the default sort on the
        /// raw docMEDIA column. There are no CPAGES or USERS keywords, so those fall to the
        /// default.
        /// </summary>
        private string CreateReportMediasByDateSortkey(string sort)
        {
            sort = string.IsNullOrEmpty(sort) ? "MEDIA" : sort.ToUpperInvariant();

            string sortened_sortkey;
            bool reverse = false;

            if (sort.StartsWith("-", StringComparison.Ordinal))
            {
                reverse = true;
                sort = sort.Substring(1);
            }

            switch (sort)
            {
                case "MEDIA":
                    sortened_sortkey = "docMEDIA";
                    break;
                case "PAGES":
                    sortened_sortkey = "lpages,pages,colorpages";
                    break;
                case "SHEETS":
                    sortened_sortkey = "pages,lpages,colorpages";
                    break;
                case "DOCS":
                    sortened_sortkey = "docs,lpages,totalsize";
                    break;
                case "COST":
                    sortened_sortkey = "cost,pages,colorpages";
                    break;
                case "RCOST":
                    sortened_sortkey = "rcost,lpages,colorpages";
                    break;
                case "VCOST":
                    sortened_sortkey = "vcost,lpages,colorpages";
                    break;
                case "SIZE":
                    sortened_sortkey = "totalsize,lpages,docs";
                    break;
                default:
                    sortened_sortkey = "docMEDIA";
                    break;
            }

            if (reverse) sortened_sortkey = SqlHelper.ReverseSortBy(sortened_sortkey);

            return sortened_sortkey;
        }

        #endregion

        #region VolumetryGetTransactionsAsXML, VolumetryGetByPagesAsXML...

        /// <summary>
        /// Runs the transaction volumetry query and returns it as XML without caching.
        /// </summary>
        public string VolumetryGetTransactionsAsXML(SearchFiltersQuery filter)
        {
            SqlSelectQuery query = CreateSelectVolumetryGetTransactionsQuery(filter);

            // Requête finale
            return ExecuteXMLQuery(query, "Transactions", "Transaction", false);
        }

        /// <summary>
        /// Sums trCOST and counts rows per trFROM for transactions whose trTO is PRINTING. A
        /// DateFrom of MinValue means no lower bound, and a DateTo of MinValue or MaxValue means no
        /// upper bound. Any other DateTo goes through Time2359 before the &lt;= comparison.
        /// </summary>
        public SqlSelectQuery CreateSelectVolumetryGetTransactionsQuery(SearchFiltersQuery filter)
        {
            // Requete de base
            SqlSelectQuery query = SQLProxy.CreateSelectQuery("trFROM as source, sum(trCOST) as cost, count(trFROM) as items",
                Tables.Transactions);

            if (filter.DateFrom != DateTime.MinValue)
                query.AddWhereGE("trDATE", filter.DateFrom);

            if ((filter.DateTo != DateTime.MinValue) && (filter.DateTo != DateTime.MaxValue))
                query.AddWhereLE("trDATE", filter.DateTo.Time2359());

            query.AddWhereEQ("trTO", "PRINTING", true);

            // Grouper par source
            query.GroupBy = "trFROM";

            if (Sioux.IsDebug && IsDebugStats)
                Sioux.Debug("VolumetryGetTransactions: " + query);

            return query;
        }

        /// <summary>
        /// Returns a page-count histogram as XML. It is cached only when both the filter and this
        /// collector allow caching, and it is kept for the filter's own CachingLifeTime.
        /// </summary>
        public string VolumetryGetByPagesAsXML(SearchFiltersQuery filter)
        {
            string key = null;
            string html;
            bool enabledCache;

            if (filter == null) throw new ArgumentNullException("filter");

            enabledCache = filter.IsCachingAllowed && this.IsXmlQueryCacheEnabled;

            if (enabledCache)
            {
                //recuperation en cache
                key = filter.GetCachingKey("volumByPages-", "-AsXml");

                if (s_xmlQueryCache.Check(key, out html) && html != null)
                {
                    if (Sioux.IsProfile) Sioux.Profile($"VolumetryGetByPagesAsXML Hit  :) {key}");

                    return html;
                }
                else if (Sioux.IsProfile)
                    Sioux.Profile($"VolumetryGetByPagesAsXML Miss :( {key}");
            }

            SqlSelectQuery query = CreateVolumetryGetByPagesQuery(filter);


            //execute query
            html = ExecuteXMLQuery(query, "Volumetry", "Page", true);

            //put query result on cache
            if (enabledCache)
                s_xmlQueryCache.Set(key, html, filter.CachingLifeTime);

            return html;
        }

        /// <summary>
        /// Yields one row per distinct docLPAGES value among printed documents matching the filter,
        /// ordered by that value. For example, documents of 1, 1 and 3 pages give the rows pages=1
        /// with out_docs=2 and out_pages=2, and pages=3 with out_docs=1 and out_pages=3.
        /// </summary>
        private SqlSelectQuery CreateVolumetryGetByPagesQuery(SearchFiltersQuery filter)
        {
            // A login without a domain gets the context's default directory, and that domain is
            // written back into the caller's filter object.
            if (!string.IsNullOrEmpty(filter.UserLogin) && string.IsNullOrEmpty(filter.UserDomain))
                filter.UserDomain = this.Context.Directories.DefaultDirectory;

            // out_sizeddocs and out_sizedpages count only documents with a nonzero size; COALESCE
            // treats a NULL docSIZE as 0.
            SqlSelectQuery query = SQLProxy.CreateSelectQuery("docLPAGES as pages, count(*) as out_docs, sum(docLPAGES) as out_pages, sum(docCPAGES) as out_cpages, sum(docSIZE) as out_size, sum(CASE WHEN COALESCE(docSIZE, 0) = 0 THEN 0 ELSE 1 END) as out_sizeddocs, sum(CASE WHEN COALESCE(docSIZE, 0) = 0 THEN 0 ELSE docLPAGES END) as out_sizedpages",
                Tables.Documents);

            query.GroupBy = "docLPAGES";

            if (!string.IsNullOrEmpty(filter.Role))
                SearchFiltersQuery.AddRoleJoin(this, query, filter.Role);

            if (filter.HasDateFrom)
                query.AddWhereGE("docDATEOPERATION", filter.DateFrom);

            if (filter.HasDateTo)
                query.AddWhereLE("docDATEOPERATION", filter.DateTo.Time2359());

            if (!string.IsNullOrEmpty(filter.Server))
                query.AddWhereEQ("docQSITE", filter.Server, true);

            if (!string.IsNullOrEmpty(filter.QueueGroup))
                query.AddWhereEQ("docQGROUP", filter.QueueGroup, true);

            if (!string.IsNullOrEmpty(filter.Queue))
                query.AddWhereEQ("docQUEUE", filter.Queue, true);

            if (!string.IsNullOrEmpty(filter.Station))
                query.AddWhereLK("docSTATION", SqlHelper.LikeMatch(filter.Station));

            if (!string.IsNullOrEmpty(filter.UserLogin))
                query.AddWhereEQ("docUSER", filter.UserLogin);

            if (!string.IsNullOrEmpty(filter.UserDomain))
                query.AddWhereEQ("docDOMAIN", filter.UserDomain, true);

            if (!string.IsNullOrEmpty(filter.Title))
                query.AddWhereLK("docTITLE", SqlHelper.LikeMatch(filter.Title));

            if (!string.IsNullOrEmpty(filter.Status))
                query.AddWhereEQ("docSTATUS", filter.Status, true);

            if (!string.IsNullOrEmpty(filter.Type))
                query.AddWhereEQ("docTYPE", filter.Type);

            if (!string.IsNullOrEmpty(filter.Code))
            {
                // The value "@@@NULL@@@" selects documents whose docCODE is NULL. Any other code
                // is passed through SqlHelper.LikeMatch and compared with LIKE.
                if (filter.Code == "@@@NULL@@@")
                    query.AddWhereNULL("docCODE");
                else
                    query.AddWhereLK("docCODE", SqlHelper.LikeMatch(filter.Code));
            }

            // Only documents with docPRINTED = 1 are counted.
            query.AddWhereEQ("docPRINTED", 1);
            query.OrderBy = "pages";

            if (Sioux.IsDebug && IsDebugStats)
                Sioux.Debug("VolumetryGetByPages: " + query);

            return query;
        }

        #endregion

        #region VolumetryGetTransformationsAsXML, VolumetryGetTransformationDocumentsCountQuery...

        /// <summary>
        /// Counts the matching documents first, then builds the row query with
        /// VolumetryGetTransformationsQuery and passes that total to ExecuteXMLQuery with start -1.
        /// </summary>
        public string VolumetryGetTransformationsAsXML(SearchFiltersQuery filter)
        {
            SqlSelectQuery query = VolumetryGetTransformationDocumentsCountQuery(filter);

            int records = SQLProxy.ExecuteScalarInt32(query);

            // Requête finale
            query = VolumetryGetTransformationsQuery(filter);
            return ExecuteXMLQuery(query, "Transformations", "Transformation", -1, records, true, string.Empty);
        }

        /// <summary>
        /// Applies the same filters as the by-pages builder, including the default-domain
        /// write-back, plus the documents-events join and evtTYPE = 1.
        /// </summary>
        private SqlSelectQuery VolumetryGetTransformationDocumentsCountQuery(SearchFiltersQuery filter)
        {
            if (!string.IsNullOrEmpty(filter.UserLogin) && string.IsNullOrEmpty(filter.UserDomain))
                filter.UserDomain = this.Context.Directories.DefaultDirectory;

            // COUNT(DISTINCT documents.docID) is used because a document joined to several events
            // appears once per event row, and a plain count would count it more than once.
            SqlSelectQuery query = SQLProxy.CreateSelectQuery("COUNT(DISTINCT documents.docID)", Tables.Documents);

            SearchFiltersQuery.AddDocumentsEventsJoin(this, query);

            if (!string.IsNullOrEmpty(filter.Role))
                SearchFiltersQuery.AddRoleJoin(this, query, filter.Role);

            if (filter.HasDateFrom)
                query.AddWhereGE("docDATEOPERATION", filter.DateFrom);

            if (filter.HasDateTo)
                query.AddWhereLE("docDATEOPERATION", filter.DateTo.Time2359());

            if (!string.IsNullOrEmpty(filter.Server))
                query.AddWhereEQ("docQSITE", filter.Server, true);

            if (!string.IsNullOrEmpty(filter.QueueGroup))
                query.AddWhereEQ("docQGROUP", filter.QueueGroup, true);

            if (!string.IsNullOrEmpty(filter.Queue))
                query.AddWhereEQ("docQUEUE", filter.Queue, true);

            if (!string.IsNullOrEmpty(filter.Station))
                query.AddWhereLK("docSTATION", SqlHelper.LikeMatch(filter.Station));

            if (!string.IsNullOrEmpty(filter.UserLogin))
                query.AddWhereEQ("docUSER", filter.UserLogin);

            if (!string.IsNullOrEmpty(filter.UserDomain))
                query.AddWhereEQ("docDOMAIN", filter.UserDomain, true);

            if (!string.IsNullOrEmpty(filter.Title))
                query.AddWhereLK("docTITLE", SqlHelper.LikeMatch(filter.Title));

            if (!string.IsNullOrEmpty(filter.Status))
                query.AddWhereEQ("docSTATUS", filter.Status, true);

            if (!string.IsNullOrEmpty(filter.Type))
                query.AddWhereEQ("docTYPE", filter.Type);

            if (!string.IsNullOrEmpty(filter.Code))
            {
                if (filter.Code == "@@@NULL@@@")
                    query.AddWhereNULL("docCODE");
                else
                    query.AddWhereLK("docCODE", SqlHelper.LikeMatch(filter.Code));
            }

            query.AddWhereEQ("docPRINTED", 1);
            query.AddWhereEQ("evtTYPE", 1);

            if (Sioux.IsDebug && IsDebugStats)
                Sioux.Debug("VolumetryGetTransformationDocumentsCountQuery: " + query);

            return query;
        }

        #endregion
    }
}
