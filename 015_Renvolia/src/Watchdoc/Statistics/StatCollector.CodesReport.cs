/*
 * Builds and runs SQL statistics queries over the printed-documents table: ranked "top" lists (per
 * queue, queue group, user, code and format) and billing-code reports that come back as XML or as
 * a live data reader. The top lists go through ListTopStatsAsXML, which checks a shared static XML
 * cache before building the query in CreateListTopStatsQuery and stores the result afterwards. The
 * code reports start from CreateReportCodesByDateQuery, which applies the standard filters from
 * AddGenericReportFilters; each caller then replaces the select list, grouping and sort key. On
 * SQL Server databases with hierarchical billing codes, the reports join the nested-set code tree
 * so totals roll up to ancestor codes. The page-count SQL fragments used in every select list
 * change with DatabaseVersion.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Renvolia.Collections.Caching;
using Renvolia.Data;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Tools;
using Renvolia.Watchdoc.SpoolMonitor;

namespace Renvolia.Watchdoc.Statistics
{
    /// <summary>Object responsible for saving watchdoc tracking information into a queriable database</summary>
    public partial class StatCollector
    {
        #region QUERY EXECUTIONS WRAPPERS...

        /// <summary>
        /// Runs two statements through one proxy and returns the second one's scalar result. In
        /// read-only mode it returns null without touching the database.
        /// </summary>
        private object ExecuteNonQueryThenScalar(ISqlQuery query1, ISqlQuery query2)
        {
            Contract.NotNull(query1, nameof(query1));
            Contract.NotNull(query2, nameof(query2));

            // Both statements are logged before the read-only check, so they are recorded even
            // when they are skipped.
            this.LogSqlQueryToDisk(query1);
            this.LogSqlQueryToDisk(query2);

            if (this.IsReadOnly)
            {
                if (Sioux.IsDebug) Sioux.Debug("Readonly database, skipping: " + query1 + " / " + query2);
                return null;
            }

            long start = HiPerfTimer.Ticks;
            try
            {
                // The proxy is picked from the first query alone and then used for both
                // statements.
                var q = GetQueryProxy(query1);
                return q.ExecuteNonQueryThenScalar(query1, query2);
            }
            finally
            {
                // This runs in the finally block, so the duration is measured even when the call
                // throws.
                var d = HiPerfTimer.GetDuration(HiPerfTimer.Ticks - start);
                if (Sioux.IsDebug)
                {
                    // Only slow calls (five seconds or more) are logged, unless bench statistics
                    // are on, in which case every call is logged.
                    if (d.TotalSeconds >= 5d || this.IsBenchStats) Sioux.Debug("ExecuteNonQueryThenScalar() took " + d.TotalMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ms for : { " + query1 + " }, { " + query2 + " }");
                }
            }
        }

        #endregion

        #region XMLQueries...

        #region TOP 50...
        /// <summary>
        /// Returns the XML for a grouped top list. When both the filter and the instance allow
        /// caching, a non-null cached string is returned with no database access. On a miss, the
        /// query is built, run and the result is stored for the filter's caching lifetime.
        /// </summary>
        internal string ListTopStatsAsXML(string root, string row, string select, string groupBy, SearchFiltersQuery filter, bool printed)
        {
            string xmlbuf;
            string key = null;
            bool queryCacheable = filter.IsCachingAllowed && this.IsXmlQueryCacheEnabled;
            if (queryCacheable)
            {
                // The key adds the root name as a prefix, so two lists built from the same filter
                // do not share a cache entry.
                key = filter.GetCachingKey("list" + root + "-", "-AsXml");
                // A hit that holds null counts as a miss, and the query is run again.
                if (s_xmlQueryCache.Check(key, out xmlbuf) && xmlbuf != null)
                {
                    if (Sioux.IsProfile) Sioux.Profile("ListTopStatsAsXML(" + root + ") Hit  :) " + key);
                    return xmlbuf;
                }
                if (Sioux.IsProfile) Sioux.Profile("ListTopStatsAsXML(" + root + ") Miss :( " + key);
            }

            SqlSelectQuery q = this.CreateListTopStatsQuery(root, row, select, groupBy, filter, printed);

            xmlbuf = ExecuteXMLQuery(q, root, row, true);

            // The key is only set when queryCacheable is true, so Set is never called with a null
            // key.
            if (queryCacheable) s_xmlQueryCache.Set(key, xmlbuf, filter.CachingLifeTime);

            return xmlbuf;
        }

        /// <summary>
        /// Builds the grouped select for a top list. Each filter is applied only when it is set; a
        /// date equal to DateTime.MinValue or DateTime.MaxValue counts as unset. Paging and
        /// grouping come straight from the caller and the filter.
        /// </summary>
        private SqlSelectQuery CreateListTopStatsQuery(string root, string row, string select, string groupBy, SearchFiltersQuery filter, bool printed)
        {
            string sortby = filter.Sort;
            sortby = string.IsNullOrEmpty(sortby) ? "lpages" : sortby.ToLowerInvariant();
            // Any sort that is not a plain list of lower-case column names is replaced with
            // lpages, so free text from the filter never reaches ORDER BY.
            if (!IsSortColumnList(sortby)) sortby = "lpages";

            // The select text is used as given; callers pass fixed column lists.
            SqlSelectQuery q = SQLProxy.CreateSelectQuery(select, StatCollector.Tables.Documents);

            // Si ce filtre est actif on doit joindre la table XDATA
            if (!string.IsNullOrEmpty(filter.Role)) SearchFiltersQuery.AddRoleJoin(this, q, filter.Role);

            if (!string.IsNullOrEmpty(filter.Server))
                q.AddWhereEQ("docQSITE", filter.Server, true);
            if (!string.IsNullOrEmpty(filter.QueueGroup))
                q.AddWhereEQ("docQGROUP", filter.QueueGroup, true);
            if (!string.IsNullOrEmpty(filter.Queue))
                q.AddWhereEQ("docQUEUE", filter.Queue, true);
            if (filter.DateFrom != DateTime.MinValue)
                q.AddWhereGE("docDATEOPERATION", filter.DateFrom);
            if (filter.DateTo != DateTime.MaxValue)
                q.AddWhereLE("docDATEOPERATION", filter.DateTo);
            // Unlike the generic report filters, the printed flag here comes from the caller. All
            // the public top lists in this class pass true.
            q.AddWhereEQ("docPRINTED", printed);

            q.Start = filter.Start;
            q.Count = filter.Count;
            q.GroupBy = groupBy;

            // The validated sort always goes through ReverseSortBy, the same helper that the
            // report sort keys use for a leading '-'.
            q.OrderBy = SqlHelper.ReverseSortBy(sortby);

            return q;
        }

        /// <summary>Vérifie que le tri n'est composé que de noms de colonnes (éventuellement préfixés par '-' ou suivis de asc/desc)</summary>
        private static bool IsSortColumnList(string sortby)
        {
            // Accepts comma-separated entries of one or two words. Example: "-lpages desc, docs"
            // splits into "-lpages desc" (name "lpages", direction "desc") and "docs", so it
            // passes. "lpages; x" fails because "x" is neither asc nor desc.
            foreach (string part in sortby.Split(','))
            {
                string[] words = part.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // An empty entry, as in "a,,b" or a trailing comma, has no words and rejects the
                // whole list.
                if (words.Length == 0 || words.Length > 2) return false;
                if (words.Length == 2 && words[1] != "asc" && words[1] != "desc") return false;
                // One leading '-' is removed before the name is checked; a lone "-" leaves an
                // empty name and is rejected.
                string name = words[0].StartsWith("-", StringComparison.Ordinal) ? words[0].Substring(1) : words[0];
                if (name.Length == 0) return false;
                foreach (char c in name)
                {
                    // Only lower-case letters, digits, '_' and '.' are allowed. Upper-case names
                    // fail, which is why the caller lowercases the sort first.
                    if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '.')) return false;
                }
            }
            return true;
        }

        public string ListTopQueuesAsXML(SearchFiltersQuery filter)
        {
            // Groups by queue. dpages multiplies each document's duplex-sheet expression by
            // docDUPLEX, and opages adds up the odd simplex pages from the version-dependent
            // fragment.
            return ListTopStatsAsXML("TopQueues", "Queue", "docQUEUE as id, count(*) as docs, sum(docPAGES) as pages, sum(docLPAGES) as lpages, sum(docCPAGES) as cpages, " +
                            "sum(CASE WHEN docSURFACE / docLPAGES > 1197 THEN docLPAGES ELSE 0 END) as largepages, " +
                            "sum(docDUPLEX*(" + SqlStatementDuplexPages + ")) as dpages, sum(" + SqlStatementOddSimplexPages + ") as opages, sum(docCOST) as cost, sum(docRCOST) as rcost, sum(docVCOST) as vcost", "docQUEUE", filter, true);
        }

        public string ListTopQueueGroupsAsXML(SearchFiltersQuery filter)
        {
            // The same aggregates as the queue list, grouped by queue group.
            return ListTopStatsAsXML("TopQueueGroups", "Group", "docQGROUP as id, count(*) as docs, sum(docPAGES) as pages, sum(docLPAGES) as lpages, sum(docCPAGES) as cpages, " +
                            "sum(CASE WHEN docSURFACE / docLPAGES > 1197 THEN docLPAGES ELSE 0 END) as largepages, " +
                            "sum(docDUPLEX*(" + SqlStatementDuplexPages + ")) as dpages, sum(" + SqlStatementOddSimplexPages + ") as opages, sum(docCOST) as cost, sum(docRCOST) as rcost, sum(docVCOST) as vcost", "docQGROUP", filter, true);
        }

        public string ListTopUsersAsXML(SearchFiltersQuery filter)
        {
            // Correlated subquery that picks one full name for each grouped user. The alias T2
            // keeps it apart from the outer documents table.
            SqlSelectQuery fSubSelectUserFullname = SQLProxy.CreateSelectQuery("docFULLNAME", StatCollector.Tables.Documents + " as T2");
            fSubSelectUserFullname.AddWhere("T2.docUSER = documents.docUSER");
            fSubSelectUserFullname.AddWhere("T2.docDOMAIN = documents.docDOMAIN");
            // The name lookup uses the same date window as the outer list, so the name comes from
            // a document that was counted.
            if (filter.HasDateFrom)
                fSubSelectUserFullname.AddWhereGE("T2.docDATEOPERATION", filter.DateFrom);
            if (filter.HasDateTo)
                fSubSelectUserFullname.AddWhereLE("T2.docDATEOPERATION", filter.DateTo);
            fSubSelectUserFullname.AddWhereEQ("T2.docPRINTED", true);
            // Full names that start with '?' are skipped, and Count = 1 keeps the subquery to a
            // single value, as a scalar column requires.
            fSubSelectUserFullname.AddWhereNOTLK("T2.docFULLNAME", "?%");
            fSubSelectUserFullname.Count = 1;

            // Grouped by domain and user together, so the same login in two domains gives two
            // rows.
            return ListTopStatsAsXML("TopUsers", "User",
                            "docDOMAIN as 'domain', docUSER as 'user', " + fSubSelectUserFullname.ToSubQuery("fullname") +
                            ", count(*) as docs, sum(docPAGES) as pages, sum(docLPAGES) as lpages, sum(docCPAGES) as cpages, " +
                            "sum(CASE WHEN docSURFACE / docLPAGES > 1197 THEN docLPAGES ELSE 0 END) as largepages, " +
                            "sum(docDUPLEX*(" + SqlStatementDuplexPages + ")) as dpages, sum(" + SqlStatementOddSimplexPages + ") as opages, sum(docCOST) as cost, sum(docRCOST) as rcost, sum(docVCOST) as vcost", "docDOMAIN,docUSER", filter, true);
        }

        public string ListTopCodesAsXML(SearchFiltersQuery filter)
        {
            return ListTopStatsAsXML("TopCodes", "Code", "docCODE as code, count(*) as docs, sum(docPAGES) as pages, sum(docLPAGES) as lpages, sum(docCPAGES) as cpages, " +
                            "sum(CASE WHEN docSURFACE / docLPAGES > 1197 THEN docLPAGES ELSE 0 END) as largepages, " +
                            "sum(docDUPLEX*(" + SqlStatementDuplexPages + ")) as dpages, sum(" + SqlStatementOddSimplexPages + ") as opages, sum(docCOST) as cost, sum(docRCOST) as rcost, sum(docVCOST) as vcost", "docCODE", filter, true);
        }

        /// <summary>
        /// Formats only carry page, document and cost sums; the large-page, duplex and odd-page
        /// columns are not computed for them.
        /// </summary>
        public string ListTopFormatsAsXML(SearchFiltersQuery filter)
        {
            return ListTopStatsAsXML("TopFormats", "Format", "docMEDIA as media, count(*) as docs, sum(docPAGES) as pages, sum(docLPAGES) as lpages, sum(docCPAGES) as cpages, sum(docCOST) as cost, sum(docRCOST) as rcost, sum(docVCOST) as vcost", "docMEDIA", filter, true);
        }
        #endregion
        #region Code

        /// <summary>Nombre de fueilles imprimées en mode impaire en simplex (seule ou a la fin d'une série) </summary>
        private string SqlStatementInOddSimplexPages
        {
            get
            {
                // For Version42 and Version45, the logical pages are first divided by the copy
                // count and the parity is taken per copy. Any later version reads the docIN
                // columns instead.
                switch (this.DatabaseVersion)
                {
                    case StatDbVersion.Version41:
                        return "docLPAGES%2";
                    case StatDbVersion.Version42:
                    case StatDbVersion.Version45:
                        // Example: docLPAGES = 10 and docNUMCOPIES = 2 give (10 / 2) % 2 * 2 = 1 *
                        // 2 = 2. A copy count of zero or less counts as one copy.
                        return "((docLPAGES / CASE WHEN docNUMCOPIES > 0 THEN docNUMCOPIES ELSE 1 END) % 2) * CASE WHEN docNUMCOPIES > 0 THEN docNUMCOPIES ELSE 1 END";
                    default:
                        // Here only a copy count of exactly zero is replaced with one.
                        return "(docINLPAGES % 2) * CASE WHEN docINNUMCOPIES = 0 THEN 1 ELSE docINNUMCOPIES END";
                }
            }
        }

        /// <summary>Nombre de fueilles imprimées en mode impaire en simplex (seule ou a la fin d'une série) </summary>
        private string SqlStatementOddSimplexPages
        {
            // Version41 uses the raw parity of the logical pages; every other version uses the
            // per-copy form.
            get
            {
                switch (this.DatabaseVersion)
                {
                    case StatDbVersion.Version41:
                        return "docLPAGES%2";
                    default:
                        // Example: docLPAGES = 7 and docNUMCOPIES = 0 give (7 / 1) % 2 * 1 = 1.
                        return "((docLPAGES / CASE WHEN docNUMCOPIES > 0 THEN docNUMCOPIES ELSE 1 END) % 2) * CASE WHEN docNUMCOPIES > 0 THEN docNUMCOPIES ELSE 1 END";
                }
            }
        }

        /// <summary>Nombre de feuilles imprimées en mode pair duplex (a la suite d'impaires en simplex ou qui viennent en paire)</summary>
        private string SqlStatementInDuplexPages
        {
            // The sheet count is multiplied by the copy count, then the odd simplex pages from the
            // docIN-based fragment are subtracted.
            get { return "(docINSHEETS * CASE WHEN docINNUMCOPIES = 0 THEN 1 ELSE docINNUMCOPIES END) - (" + SqlStatementInOddSimplexPages + ")"; }
        }

        /// <summary>Nombre de feuilles imprimées en mode pair duplex (a la suite d'impaires en simplex ou qui viennent en paire)</summary>
        private string SqlStatementDuplexPages
        {
            // Example: docPAGES = 6 with 2 odd simplex pages gives 4. Callers multiply this by
            // docDUPLEX, so only documents with a non-zero duplex flag add to it.
            get { return "docPAGES - (" + SqlStatementOddSimplexPages + ")"; }
        }

        #endregion

        #endregion

        #region Reporting Helpers ...

        /// <summary>Ajoute les filtres standards pour un rapports (le filtre PRINTED est présent systématiquement)</summary>
        public void AddGenericReportFilters(SqlSelectQuery query, string tablePrefix,
                                         DateTime date_from, DateTime date_to,
                                         string filter_queue, string filter_queuegroup, string filter_server,
                                         string filter_station, string filter_domain, string filter_user,
                                         string filter_title, string filter_status)
        {
            // A null prefix becomes empty, which leaves bare column names when the prefix is
            // concatenated.
            if (tablePrefix == null) tablePrefix = string.Empty;

            if (!string.IsNullOrWhiteSpace(filter_queue))
                query.AddWhereEQ(tablePrefix + "docQUEUE", filter_queue, true);
            if (!string.IsNullOrWhiteSpace(filter_queuegroup))
                query.AddWhereEQ(tablePrefix + "docQGROUP", filter_queuegroup, true);
            if (!string.IsNullOrWhiteSpace(filter_server))
                query.AddWhereEQ(tablePrefix + "docQSITE", filter_server, true);
            // Blank strings and DateTime.MinValue mean "no filter" here. For the end date,
            // DateTime.MaxValue is also ignored.
            if (date_from != DateTime.MinValue)
                query.AddWhereGE(tablePrefix + "docDATEOPERATION", date_from);
            // The end bound passes through Time2359 before it is compared, so the time part of
            // date_to is not used as given.
            if (date_to != DateTime.MinValue && date_to != DateTime.MaxValue)
                query.AddWhereLE(tablePrefix + "docDATEOPERATION", date_to.Time2359());
            // Station, title and, when no domain is given, user are matched with LIKE patterns
            // from SqlHelper.LikeMatch. The other text filters use equality.
            if (!string.IsNullOrWhiteSpace(filter_station))
                query.AddWhereLK(tablePrefix + "docSTATION", SqlHelper.LikeMatch(filter_station));
            if (!string.IsNullOrWhiteSpace(filter_domain))
                query.AddWhereEQ(tablePrefix + "docDOMAIN", filter_domain, true);
            if (!string.IsNullOrWhiteSpace(filter_user))
            {
                // Without a domain, the user text may match either the login or the full name.
                // With a domain, the login must match exactly.
                if (string.IsNullOrWhiteSpace(filter_domain))
                    query.AddWhereOR(query.GetWhereLK(tablePrefix + "docUSER", SqlHelper.LikeMatch(filter_user)),
                                     query.GetWhereLK(tablePrefix + "docFULLNAME", SqlHelper.LikeMatch(filter_user)));
                else
                    query.AddWhereEQ(tablePrefix + "docUSER", filter_user);
            }
            if (!string.IsNullOrWhiteSpace(filter_title))
                query.AddWhereLK(tablePrefix + "docTITLE", SqlHelper.LikeMatch(filter_title));

            if (!string.IsNullOrWhiteSpace(filter_status))
                query.AddWhereEQ(tablePrefix + "docSTATUS", filter_status, true);

            // The printed condition is always added, so every report built from these filters only
            // counts printed documents.
            query.AddWhereEQ(tablePrefix + "docPRINTED", true);
        }

        public string ReportCodesByDateAsXML(DateTime date_from, DateTime date_to,
                                      string filter_queue, string filter_queuegroup, string filter_server,
                                      string filter_station, string filter_domain, string filter_user,
                                      string filter_title, string filter_status, string filter_code, string filter_role,
                                      int start, int count, string sort, bool sum, bool countDistinctUsers)
        {
            //ATTENTION! Changer la méthode ReportCodesByDateExport et ReportCodesByDateAsXML du StatCollector est conjoints!

            int TCOUNT = 0;
            int depthMin = 0, depthMax = 0;

            SqlSelectQuery query = this.CreateReportCodesByDateQuery(date_from, date_to, filter_queue, filter_queuegroup, filter_server, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_role);
            // The tree-based branch needs all three conditions at once: schema version 51 or
            // later, SQL Server, and a data source that has hierarchical billing codes.
            if ((this.DatabaseVersion >= StatDbVersion.Version51) && SQLProxy.IsMSSQL && this.Context.DataSources.HasHierarchicalBillingCodes)
            {
                #region Version avec les codes budgétaires hiérarchiques../

                // Tree ordering is used only for a paged list sorted on a key ending in "code" (so
                // "-code" also qualifies), and not when the sentinel filter is set.
                bool isHiearchicalSorting = !sum
                                            && !string.IsNullOrEmpty(sort)
                                            && sort.EndsWith("code", StringComparison.OrdinalIgnoreCase)
                                            //pas de tri si on sélectionne sur le code zero
                                            && (string.IsNullOrEmpty(filter_code) ||
                                                filter_code != "@@@NULL@@@");

                if (!sum)
                {
                    if (filter_code == "@@@NULL@@@")
                    {
                        // With the sentinel filter there is no tree to measure, so both depths are
                        // reported as zero and null codes count as one distinct empty code.
                        query.Select = "COUNT(DISTINCT COALESCE(docCODE, '')), 0, 0";
                    }
                    else
                    {
                        // Counts the distinct tree nodes, falling back to the raw code for
                        // documents outside the tree, and reads the depth range the XML rows will
                        // span.
                        query.Select = "COUNT(DISTINCT COALESCE(p.bcVALUE, docCODE, '')), COALESCE(MIN(p.bcDEPTH), 0), COALESCE(MAX(p.bcDEPTH), 0)";
                    }
                    SearchFiltersQuery.AddCodeJoin(this, query, string.Empty, filter_code);

                    //Note: comme il y a un group by, on récupère le total de lignes avec ce query.
                    using (var Reader = ExecuteReader(query, CommandBehavior.CloseConnection))
                    {
                        // With no rows, TCOUNT stays zero and the empty result below is returned.
                        if (Reader.HasRows)
                        {
                            Reader.Read();
                            // The three columns are cast directly to int, so they must come back
                            // as 32-bit integers.
                            TCOUNT = (int)Reader[0];
                            depthMin = (int)Reader[1];
                            depthMax = (int)Reader[2];
                        }
                    }
                    if (TCOUNT == 0)
                    {
                        return ExecuteXMLEmptyQuery("Codes", start);
                    }
                }
                else if (!string.IsNullOrEmpty(filter_code))
                {
                    SearchFiltersQuery.AddCodeJoin(this, query, string.Empty, filter_code);
                    // p is every ancestor of the document's code: only the matching node, or none
                    // for a code outside the tree, keeps the document, so the Total counts it once.
                    if (filter_code != "@@@NULL@@@") query.AddWhereOR(query.GetWhereLK("p.bcVALUE", SqlHelper.LikeMatchStrict(filter_code)), query.GetWhereNULL("p.bcVALUE"));
                }

                // The paged form puts the code columns in front of the shared aggregates; the
                // Total form has only the aggregates.
                string extractFields = string.Empty;

                if (!sum)
                {
                    if (filter_code == "@@@NULL@@@")
                    {
                        extractFields += "docCODE as code, ";
                    }
                    else
                    {
                        // The path is built from the strict ancestors of p (bounds strictly
                        // outside p's), ordered by depth. FOR XML PATH('') joins them, each
                        // followed by ' - ', and then the node's own value is added. Example:
                        // ancestors A and B of node C give "A - B - C". A document outside the
                        // tree gives just its docCODE.
                        extractFields +=
                              "COALESCE((SELECT bcVALUE + ' - ' FROM " + StatCollector.Tables.BillingCodes + " bc WHERE bcLEFT < p.bcLEFT AND p.bcRIGHT < bcRIGHT ORDER BY bcDEPTH FOR XML PATH('')), '') + COALESCE(p.bcVALUE, docCODE) AS 'path', " +
                               "COALESCE(p.bcVALUE, docCODE) AS code, " +
                               "p.bcLABEL, " +
                               "p.bcDEPTH" +
                            ", ";

                    }
                }

                // simplexsheets is the total physical pages minus the duplex sheets, so the two
                // columns always add up to sum(docPAGES).
                extractFields += "sum(docPAGES) as pages" +
                                ", sum(docLPAGES) as lpages" +
                                ", count(*) as docs" +
                                ", sum(docPAGES)-sum(docDUPLEX*(" + SqlStatementDuplexPages + ")) as simplexsheets" +
                                ", sum(docDUPLEX*(" + SqlStatementDuplexPages + ")) as duplexsheets" +
                                ", sum(" + SqlStatementOddSimplexPages + ") as opages" +
                                ", sum(docCPAGES) as colorpages" +
                                ", sum(docCOST) as cost, sum(docRCOST) as rcost, sum(docVCOST) as vcost" +
                                ", sum(docSIZE) as totalsize";

                // This replaces the count select used above; the joins and filters already added
                // to the query stay in place.
                query.Select = extractFields;

                if (!sum)
                {
                    if (filter_code == "@@@NULL@@@")
                    {
                        query.GroupBy = "docCODE";
                    }
                    else
                    {
                        // p.bcLEFT and p.bcRIGHT are grouped as well because the path subquery
                        // reads them for each group. Without them, SQL Server would reject the
                        // non-aggregated references.
                        query.GroupBy = "COALESCE(p.bcVALUE, docCODE), p.bcLABEL, p.bcLEFT, p.bcRIGHT, p.bcDEPTH";
                    }
                    query.Start = start;
                    query.Count = count;
                    // The count read earlier is passed as the table count, so paging does not need
                    // a second count.
                    query.TableCount = TCOUNT;
                    // With tree ordering, a CODE sort becomes path order and ignores '-', so
                    // parents stay above their children.
                    query.OrderBy = CreateReportCodesByDateSortkey(sort, isHiearchicalSorting);
                }

                if (Sioux.IsDebug && this.IsDebugStats) Sioux.Debug("ReportCodesByDate: " + query);

                // Only the paged form passes the depth range read from the count query; the Total
                // form gets a zero count.
                return sum ? ExecuteXMLQuery(query, "Codes", "Total", start, TCOUNT, false) : ExecuteXMLQuery(query, "Codes", "Code", start, TCOUNT, false, null, depthMin, depthMax);
                #endregion
            }
            else
            {
                #region Version normale..

                // The count select comes first so that the filters below apply to both the count
                // and the grouped query.
                query.Select = "count(distinct docCODE)";
                if (!string.IsNullOrEmpty(filter_code))
                {
                    // The sentinel value becomes an IS NULL test on docCODE; any other value
                    // becomes a LIKE pattern.
                    if (filter_code == "@@@NULL@@@")
                    {
                        query.AddWhereNULL("docCODE");
                    }
                    else
                    {
                        query.AddWhereLK("docCODE", SqlHelper.LikeMatch(filter_code));
                    }
                }

                TCOUNT = 0;
                // A Total request skips the count and always runs the aggregate query, even when
                // no documents match.
                if (!sum)
                {
                    // Zero is the fallback passed to ExecuteScalarInt32.
                    TCOUNT = ExecuteScalarInt32(query, 0);
                    if (TCOUNT == 0)
                    {
                        return ExecuteXMLEmptyQuery("Codes", start);
                    }
                }

                // The empty prefix in Total mode leaves a single row with no code column and no
                // grouping.
                query.Select = (sum ? "" : "docCODE as code, ") +
                                "sum(docPAGES) as pages, sum(docLPAGES) as lpages, count(*) as docs" +
                                ", sum(docPAGES)-sum(docDUPLEX*(" + SqlStatementDuplexPages + ")) as simplexsheets" +
                                ", sum(docDUPLEX*(" + SqlStatementDuplexPages + ")) as duplexsheets" +
                                ", sum(" + SqlStatementOddSimplexPages + ") as opages" +
                                ", sum(docCPAGES) as colorpages" +
                                ", sum(docCOST) as cost, sum(docRCOST) as rcost, sum(docVCOST) as vcost" +
                                ", sum(docSIZE) as totalsize";
                if (!sum)
                {
                    query.GroupBy = "docCODE";
                    query.Start = start;
                    query.Count = count;
                    query.TableCount = TCOUNT;
                    query.OrderBy = CreateReportCodesByDateSortkey(sort);

                    if (!string.IsNullOrEmpty(filter_code))
                    {
                        if (filter_code == "@@@NULL@@@")
                        {
                            query.AddWhereNULL("docCODE");
                        }
                        else
                        {
                            query.AddWhereLK("docCODE", SqlHelper.LikeMatch(filter_code));
                        }
                    }
                }

                if (Sioux.IsDebug && this.IsDebugStats) Sioux.Debug("ReportCodesByDate: " + query);


                // TCOUNT is still zero in Total mode, so the XML carries no table count.
                return sum ? ExecuteXMLQuery(query, "Codes", "Total", start, TCOUNT, false) : ExecuteXMLQuery(query, "Codes", "Code", start, TCOUNT, false);
                #endregion
            }
        }

        /// <summary>
        /// Returns the same per-code totals as ReportCodesByDateAsXML, without paging and with an
        /// extra bwpages column, as an open reader. CommandBehavior.CloseConnection ties the
        /// connection to the reader, so the caller must dispose the reader to release it. Unlike
        /// the XML form, tree joins here follow the sort rather than the code filter.
        /// </summary>
        public DbDataReader ReportCodesByDateExport(DateTime date_from, DateTime date_to,
                                      string filter_queue, string filter_queuegroup, string filter_server,
                                      string filter_station, string filter_domain, string filter_user,
                                      string filter_title, string filter_status, string filter_code, string filter_role, string sort)
        {
            //ATTENTION! Changer la méthode ReportCodesByDateExport et ReportCodesByDateAsXML du StatCollector est conjoints!

            SqlSelectQuery query = this.CreateReportCodesByDateQuery(date_from, date_to, filter_queue, filter_queuegroup, filter_server, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_role);
            if ((this.DatabaseVersion >= StatDbVersion.Version51) && SQLProxy.IsMSSQL && this.Context.DataSources.HasHierarchicalBillingCodes)
            {

                #region Version avec les codes budgétaires hiérarchiques../

                // An empty sort, or any sort ending in "code", switches to the roll-up join. Any
                // other sort uses a flat lookup of each code's label.
                bool hierarchicalDatabase = string.IsNullOrEmpty(sort) || sort.EndsWith("code", StringComparison.OrdinalIgnoreCase);

                string extractFields;

                if (hierarchicalDatabase)
                {
                    // c is the document's own tree node, and p is c together with every ancestor,
                    // because the bounds are inclusive. A document therefore adds to its node's
                    // row and to each ancestor's row. The left join keeps documents whose code is
                    // not in the tree, with p null.
                    query.AddLeftJoin(StatCollector.Tables.BillingCodes + " c JOIN " + StatCollector.Tables.BillingCodes + " p ON p.bcLEFT <= c.bcLEFT AND c.bcRIGHT <= p.bcRIGHT", "docCODE", "c.bcVALUE");

                    extractFields =
                          "COALESCE((SELECT bcVALUE + ' - ' FROM " + StatCollector.Tables.BillingCodes + " bc WHERE bcLEFT < p.bcLEFT AND p.bcRIGHT < bcRIGHT ORDER BY bcDEPTH FOR XML PATH('')), '') + COALESCE(p.bcVALUE, docCODE) AS 'path', " +
                           "COALESCE(p.bcVALUE, docCODE) AS code, " +
                           "p.bcLABEL, " +
                           "p.bcDEPTH";
                }
                else
                {
                    // The flat join matches each code to one node, so each document is counted
                    // once.
                    query.AddLeftJoin(StatCollector.Tables.BillingCodes + " p", "docCODE", "p.bcVALUE");

                    extractFields = "COALESCE(p.bcVALUE, docCODE) AS code, p.bcLABEL";
                }

                if (!string.IsNullOrEmpty(filter_code))
                {
                    if (filter_code == "@@@NULL@@@")
                    {
                        query.AddWhereNULL("docCODE");
                    }
                    else
                    {
                        // Checks whether any node at or above p matches the pattern, so a filtered
                        // export keeps every node under a matching code, as well as documents
                        // whose raw code matches.
                        var tree = SQLProxy.CreateSelectQuery("*", StatCollector.Tables.BillingCodes);
                        tree.AddWhere("bcLEFT<= p.bcLEFT");
                        tree.AddWhere("p.bcRIGHT <= bcRIGHT");
                        tree.AddWhereLK("bcVALUE", SqlHelper.LikeMatchStrict(filter_code));

                        // The second branch keeps documents whose code is not in the tree but does
                        // match the pattern.
                        query.AddWhereOR(
                                "EXISTS" + tree.ToSubQuery(string.Empty),
                                "docCODE LIKE " + SqlHelper.SQLEncode(SqlHelper.LikeMatchStrict(filter_code), query.Type, true)
                            );
                    }
                }

                query.Select = extractFields +
                                ", sum(docPAGES) as pages" +
                                ", sum(docLPAGES) as lpages" +
                                ", count(*) as docs" +
                                ", sum(docPAGES)-sum(docDUPLEX*(" + SqlStatementDuplexPages + ")) as simplexsheets" +
                                ", sum(docDUPLEX*(" + SqlStatementDuplexPages + ")) as duplexsheets" +
                                ", sum((" + SqlStatementOddSimplexPages + ")) as opages" +
                                ", sum(docCPAGES) as colorpages" +
                                ", sum(docLPAGES-docCPAGES) as bwpages" +
                                ", sum(docCOST) as cost" +
                                ", sum(docRCOST) as rcost" +
                                ", sum(docVCOST) as vcost" +
                                ", sum(docSIZE) as totalsize";

                // With the roll-up join, a CODE sort orders by path and ignores '-'.
                query.OrderBy = CreateReportCodesByDateSortkey(sort, hierarchicalDatabase);
                // The grouping is the same in both tree branches. In the flat branch, p.bcLEFT,
                // p.bcRIGHT and p.bcDEPTH only split rows by node.
                query.GroupBy = "COALESCE(p.bcVALUE, docCODE), p.bcLABEL, p.bcLEFT, p.bcRIGHT, p.bcDEPTH";
                #endregion
            }
            else
            {
                #region Version normale..

                // Without the tree, rows are grouped by the raw code, and a null code forms one
                // group.
                query.Select = "docCODE as code" +
                               ", sum(docPAGES) as pages" +
                                ", sum(docLPAGES) as lpages" +
                                ", count(*) as docs" +
                                ", sum(docPAGES)-sum(docDUPLEX*(" + SqlStatementDuplexPages + ")) as simplexsheets" +
                                ", sum(docDUPLEX*(" + SqlStatementDuplexPages + ")) as duplexsheets" +
                                ", sum((" + SqlStatementOddSimplexPages + ")) as opages" +
                                ", sum(docCPAGES) as colorpages" +
                                ", sum(docLPAGES-docCPAGES) as bwpages" +
                                ", sum(docCOST) as cost" +
                                ", sum(docRCOST) as rcost" +
                                ", sum(docVCOST) as vcost" +
                                ", sum(docSIZE) as totalsize";
                query.OrderBy = this.CreateReportCodesByDateSortkey(sort);
                query.GroupBy = "docCODE";
                #endregion
            }
            return ExecuteReader(query, CommandBehavior.CloseConnection);
        }

        /// <summary>
        /// Maps a sort name to an ORDER BY list with a secondary key. Example: "-cost" becomes
        /// "COST" with reverse set, maps to "cost,pages", and is then passed through ReverseSortBy.
        /// An empty or unknown name sorts by code.
        /// </summary>
        private string CreateReportCodesByDateSortkey(string sort)
        {
            string ret;
            // The name is upper-cased so that matching ignores case; the values returned are the
            // lower-case column aliases.
            sort = string.IsNullOrEmpty(sort) ? "CODE" : sort.ToUpperInvariant();

            bool reverse = false;
            if (sort.StartsWith("-", StringComparison.Ordinal))
            {
                reverse = true;
                sort = sort.Substring(1);
            }
            switch (sort)
            {
                case "CODE": ret = "code,lpages"; break;
                case "PAGES": ret = "lpages,pages"; break;
                case "CPAGES": ret = "colorpages,lpages"; break;
                case "SHEETS": ret = "pages,lpages"; break;
                case "DUPLEX": ret = "duplexsheets,pages"; break;
                case "DOCS": ret = "docs,lpages"; break;
                case "COST": ret = "cost,pages"; break;
                case "RCOST": ret = "rcost,lpages"; break;
                case "VCOST": ret = "vcost,lpages"; break;
                case "SIZE": ret = "totalsize,lpages"; break;
                default: ret = "code,lpages"; break;
            }
            // The primary and secondary keys are reversed together.
            if (reverse) ret = SqlHelper.ReverseSortBy(ret);

            return ret;
        }

        /// <summary>
        /// Like the single-argument overload, except that in hierarchical mode a CODE or unknown
        /// sort orders by path first and ignores a leading '-'. Ascending path order puts "A"
        /// before "A - B", so every parent row comes before its children.
        /// </summary>
        private string CreateReportCodesByDateSortkey(string sort, bool isHierarchical)
        {
            string ret;
            sort = string.IsNullOrEmpty(sort) ? "CODE" : sort.ToUpperInvariant();

            bool reverse = false;
            if (sort.StartsWith("-", StringComparison.Ordinal))
            {
                reverse = true;
                sort = sort.Substring(1);
            }

            // Every other sort still honours '-'; only the hierarchical code sort turns reversal
            // off.
            bool hasInvert = true;
            switch (sort)
            {
                case "CODE":
                    ret = isHierarchical ? "path,code,lpages" : "code,lpages";
                    hasInvert = !isHierarchical;
                    break;
                case "PAGES": ret = "lpages,pages"; break;
                case "CPAGES": ret = "colorpages,lpages"; break;
                case "SHEETS": ret = "pages,lpages"; break;
                case "DUPLEX": ret = "duplexsheets,pages"; break;
                case "DOCS": ret = "docs,lpages"; break;
                case "COST": ret = "cost,pages"; break;
                case "RCOST": ret = "rcost,lpages"; break;
                case "VCOST": ret = "vcost,lpages"; break;
                case "SIZE": ret = "totalsize,lpages"; break;
                default:
                    ret = isHierarchical ? "path,code,lpages" : "code,lpages";
                    hasInvert = !isHierarchical;
                    break;
            }
            // Example: "-CODE" in hierarchical mode keeps "path,code,lpages" unreversed, while
            // "-CODE" in flat mode reverses "code,lpages".
            if (reverse && hasInvert) ret = SqlHelper.ReverseSortBy(ret);

            return ret;
        }

        /// <summary>
        /// Starts the shared report query on the documents table with a distinct-code count, the
        /// optional role join and the generic filters. Both public report methods build on it and
        /// change the select list afterwards.
        /// </summary>
        private SqlSelectQuery CreateReportCodesByDateQuery(DateTime date_from, DateTime date_to,
                                      string filter_queue, string filter_queuegroup, string filter_server,
                                      string filter_station, string filter_domain, string filter_user,
                                      string filter_title, string filter_status, string filter_role)
        {
            //récupération du count effectif des lignes
            //NOTE: PERF!!!! craint à l'éxécution. Mais utilisé dans le paginated
            SqlSelectQuery query = SQLProxy.CreateSelectQuery("count(distinct docCODE)", StatCollector.Tables.Documents);

            // Si ce filtre est actif on doit joindre la table XDATA
            if (!string.IsNullOrEmpty(filter_role)) SearchFiltersQuery.AddRoleJoin(this, query, filter_role);

            // The null prefix gives unqualified column names.
            AddGenericReportFilters(query, null, date_from, date_to,
                                    filter_queue, filter_queuegroup, filter_server,
                                    filter_station, filter_domain, filter_user,
                                    filter_title, filter_status);

            return query;
        }

        #endregion
    }
}
