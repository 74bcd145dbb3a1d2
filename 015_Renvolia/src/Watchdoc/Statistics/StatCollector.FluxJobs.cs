/*
 * Builds SQL select queries over the documents statistics table and runs them to produce XML, JSON
 * or a data reader. The volumetry methods sum pages, documents and costs under a shared set of
 * optional filters (date range, queue or group, station, domain, user, title, status, type, code).
 * The job listings first count the matching rows and then fetch one page of them. Each method
 * creates a new query through SQLProxy and adds a WHERE clause only for each non-empty filter. It
 * logs the SQL when both debug flags are on, then hands the query to ExecuteXMLQuery,
 * ExecuteJsonQueryAsync or ExecuteReader.
 */
using Renvolia;
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Serialization.Json;
using Renvolia.Tools;
using Data = Renvolia.Data;

namespace Renvolia.Watchdoc.Statistics
{
	public partial class StatCollector
	{

		/// <summary>
		/// Retourne les volumétries sous forme XML selon les filtres.
		/// </summary>
		public string VolumetryGetFluxAsXML(DateTime date_from, DateTime date_to, string filter_queue, string filter_queuegroup, string filter_station, string filter_domain, string filter_user, string filter_type, string filter_code, string filter_title, string filter_status)
		{
			// A user filter without a domain is narrowed to the default directory. For example,
			// filter_user "u1" with filter_domain "" yields docDOMAIN = DefaultDirectory AND
			// docUSER = "u1". A domain given without a user is applied as is.
			if (!string.IsNullOrEmpty(filter_user))
			{
				if (string.IsNullOrEmpty(filter_domain))
				{
					filter_domain = Context.Directories.DefaultDirectory;
				}
			}

			Data.SqlSelectQuery select;

			// This query has no GROUP BY, so it returns one row summing all matching documents:
			// page counts, document count and the three cost columns.
			select = SQLProxy.CreateSelectQuery("sum(docPAGES) as pages, sum(docLPAGES) as lpages, sum(docCPAGES) as cpages, count(*) as docs, sum(docCOST) as cost, sum(docRCOST) as rcost, sum(docVCOST) as vcost", StatCollector.Tables.Documents);

			// DateTime.MinValue stands for "no start date", so no lower bound is added.
			if (date_from != DateTime.MinValue)
			{
				select.AddWhereGE("docDATEOPERATION", date_from);
			}

			// Both MinValue and MaxValue mean "no end date". Any other value goes through
			// KTL.Time2359 before it is used as the inclusive upper bound.
			if (date_to != DateTime.MinValue && date_to != DateTime.MaxValue)
			{
				select.AddWhereLE("docDATEOPERATION", KTL.Time2359(date_to));
			}

			if (!string.IsNullOrEmpty(filter_queuegroup))
			{
				select.AddWhereEQ("docQGROUP", filter_queuegroup, true);
			}

			if (!string.IsNullOrEmpty(filter_queue))
			{
				// In the totals, a queue filter matches a document if either docQUEUE or
				// docREDIRECTED equals it. The Status and Format queries below match docQUEUE
				// only.
				select.AddWhereOR(select.GetWhereEQ("docQUEUE", filter_queue, true), select.GetWhereEQ("docREDIRECTED", filter_queue, true));
			}

			if (!string.IsNullOrEmpty(filter_station))
			{
				// Station, title and code are matched with LIKE, using the pattern built by
				// SqlHelper.LikeMatch. Queue, group, domain, user, status and type use equality.
				select.AddWhereLK("docSTATION", Data.SqlHelper.LikeMatch(filter_station));
			}

			if (!string.IsNullOrEmpty(filter_domain))
			{
				select.AddWhereEQ("docDOMAIN", filter_domain, true);
			}

			if (!string.IsNullOrEmpty(filter_user))
			{
				select.AddWhereEQ("docUSER", filter_user);
			}

			if (!string.IsNullOrEmpty(filter_title))
			{
				select.AddWhereLK("docTITLE", Data.SqlHelper.LikeMatch(filter_title));
			}

			if (!string.IsNullOrEmpty(filter_status))
			{
				select.AddWhereEQ("docSTATUS", filter_status, true);
			}

			if (!string.IsNullOrEmpty(filter_type))
			{
				select.AddWhereEQ("docTYPE", filter_type);
			}
			if (!string.IsNullOrEmpty(filter_code))
			{
				select.AddWhereLK("docCODE", Data.SqlHelper.LikeMatch(filter_code));
			}

			// Logging needs both Sioux.IsDebug and IsDebugStats. The query's string form is what
			// gets written.
			if (Sioux.IsDebug && IsDebugStats)
			{
				Sioux.Debug("VolumetryGetFlux1: " + select);
			}

			// The builder starts with the Total fragment, and the later fragments are appended, so
			// their order in the output follows the order of these calls.
			StringBuilder result = new StringBuilder(ExecuteXMLQuery(select, "Volumetry", "Total", false));

			if (!IsAggregateStats)
			{
				// Rows are grouped by each (docREDIRECTED, docQUEUE) pair and exposed as input and
				// output.
				select = SQLProxy.CreateSelectQuery("docREDIRECTED as input, docQUEUE as output, sum(docPAGES) as pages, sum(docLPAGES) as lpages, sum(docCPAGES) as cpages, count(*) as docs, sum(docCOST) as cost, sum(docRCOST) as rcost, sum(docVCOST) as vcost", StatCollector.Tables.Documents);
				select.GroupBy = "docREDIRECTED, docQUEUE";

				if (date_from != DateTime.MinValue)
				{
					select.AddWhereGE("docDATEOPERATION", date_from);
				}

				if (date_to != DateTime.MinValue && date_to != DateTime.MaxValue)
				{
					select.AddWhereLE("docDATEOPERATION", KTL.Time2359(date_to));
				}

				// Here the queue filter checks docREDIRECTED only. Without a queue filter, rows
				// with a null docREDIRECTED are dropped, so only redirected documents are counted.
				// filter_queuegroup is not applied in this query.
				if (!string.IsNullOrEmpty(filter_queue))
				{
					select.AddWhereEQ("docREDIRECTED", filter_queue, true);
				}
				else
				{
					select.AddWhereNOTNULL("docREDIRECTED");
				}

				if (!string.IsNullOrEmpty(filter_station))
				{
					select.AddWhereLK("docSTATION", Data.SqlHelper.LikeMatch(filter_station));
				}

				if (!string.IsNullOrEmpty(filter_domain))
				{
					select.AddWhereEQ("docDOMAIN", filter_domain, true);
				}

				if (!string.IsNullOrEmpty(filter_user))
				{
					select.AddWhereEQ("docUSER", filter_user);
				}

				if (!string.IsNullOrEmpty(filter_title))
				{
					select.AddWhereLK("docTITLE", Data.SqlHelper.LikeMatch(filter_title));
				}

				if (!string.IsNullOrEmpty(filter_status))
				{
					select.AddWhereEQ("docSTATUS", filter_status, true);
				}

				if (!string.IsNullOrEmpty(filter_type))
				{
					select.AddWhereEQ("docTYPE", filter_type);
				}

				if (!string.IsNullOrEmpty(filter_code))
				{
					select.AddWhereLK("docCODE", Data.SqlHelper.LikeMatch(filter_code));
				}

				if (Sioux.IsDebug && IsDebugStats)
				{
					Sioux.Debug("VolumetryGetFlux2: " + select);
				}

				result.Append(ExecuteXMLQuery(select, "Volumetry", "Redirected", false));
			}

			// Breakdown by docSTATUS, one row per distinct status.
			select = SQLProxy.CreateSelectQuery("docSTATUS as status, sum(docPAGES) as pages, sum(docLPAGES) as lpages, sum(docCPAGES) as cpages, count(*) as docs, sum(docCOST) as cost, sum(docRCOST) as rcost, sum(docVCOST) as vcost", StatCollector.Tables.Documents);
			select.GroupBy = "docSTATUS";

			if (date_from != DateTime.MinValue)
			{
				select.AddWhereGE("docDATEOPERATION", date_from);
			}

			if (date_to != DateTime.MinValue && date_to != DateTime.MaxValue)
			{
				select.AddWhereLE("docDATEOPERATION", KTL.Time2359(date_to));
			}

			if (!string.IsNullOrEmpty(filter_queue))
			{
				select.AddWhereEQ("docQUEUE", filter_queue, true);
			}

			if (!string.IsNullOrEmpty(filter_queuegroup))
			{
				select.AddWhereEQ("docQGROUP", filter_queuegroup, true);
			}

			if (!string.IsNullOrEmpty(filter_station))
			{
				select.AddWhereLK("docSTATION", Data.SqlHelper.LikeMatch(filter_station));
			}

			if (!string.IsNullOrEmpty(filter_domain))
			{
				select.AddWhereEQ("docDOMAIN", filter_domain, true);
			}

			if (!string.IsNullOrEmpty(filter_user))
			{
				select.AddWhereEQ("docUSER", filter_user);
			}

			if (!string.IsNullOrEmpty(filter_title))
			{
				select.AddWhereLK("docTITLE", Data.SqlHelper.LikeMatch(filter_title));
			}

			if (!string.IsNullOrEmpty(filter_status))
			{
				select.AddWhereEQ("docSTATUS", filter_status, true);
			}

			if (!string.IsNullOrEmpty(filter_type))
			{
				select.AddWhereEQ("docTYPE", filter_type);
			}
			if (!string.IsNullOrEmpty(filter_code))
			{
				select.AddWhereLK("docCODE", Data.SqlHelper.LikeMatch(filter_code));
			}

			// The statuses NotPrinted, Unblocked and Printing are always left out of this
			// breakdown. A filter_status equal to one of them therefore yields no rows.
			select.AddWhereNOTIN("docSTATUS", new string[] { "NotPrinted", "Unblocked", "Printing" }, false);

			if (Sioux.IsDebug && IsDebugStats)
			{
				Sioux.Debug("VolumetryGetFlux3: " + select);
			}

			result.Append(ExecuteXMLQuery(select, "Volumetry", "Status", false));

			// Breakdown by docTYPE. The alias is quoted as 'type'.
			select = SQLProxy.CreateSelectQuery("docTYPE as 'type', sum(docPAGES) as pages, sum(docLPAGES) as lpages, sum(docCPAGES) as cpages, count(*) as docs, sum(docCOST) as cost, sum(docRCOST) as rcost, sum(docVCOST) as vcost", StatCollector.Tables.Documents);
			select.GroupBy = "docTYPE";

			if (date_from != DateTime.MinValue)
			{
				select.AddWhereGE("docDATEOPERATION", date_from);
			}

			if (date_to != DateTime.MinValue && date_to != DateTime.MaxValue)
			{
				select.AddWhereLE("docDATEOPERATION", KTL.Time2359(date_to));
			}

			if (!string.IsNullOrEmpty(filter_queue))
			{
				select.AddWhereEQ("docQUEUE", filter_queue, true);
			}

			if (!string.IsNullOrEmpty(filter_queuegroup))
			{
				select.AddWhereEQ("docQGROUP", filter_queuegroup, true);
			}

			if (!string.IsNullOrEmpty(filter_station))
			{
				select.AddWhereLK("docSTATION", Data.SqlHelper.LikeMatch(filter_station));
			}

			if (!string.IsNullOrEmpty(filter_domain))
			{
				select.AddWhereEQ("docDOMAIN", filter_domain, true);
			}

			if (!string.IsNullOrEmpty(filter_user))
			{
				select.AddWhereEQ("docUSER", filter_user);
			}

			if (!string.IsNullOrEmpty(filter_title))
			{
				select.AddWhereLK("docTITLE", Data.SqlHelper.LikeMatch(filter_title));
			}

			if (!string.IsNullOrEmpty(filter_status))
			{
				select.AddWhereEQ("docSTATUS", filter_status, true);
			}

			if (!string.IsNullOrEmpty(filter_type))
			{
				select.AddWhereEQ("docTYPE", filter_type);
			}
			if (!string.IsNullOrEmpty(filter_code))
			{
				select.AddWhereLK("docCODE", Data.SqlHelper.LikeMatch(filter_code));
			}

			// Only documents with docPRINTED true are counted in the Format breakdown.
			select.AddWhereEQ("docPRINTED", true);

			if (Sioux.IsDebug && IsDebugStats)
			{
				Sioux.Debug("VolumetryGetFlux4: " + select);
			}

			result.Append(ExecuteXMLQuery(select, "Volumetry", "Format", false));

			return result.ToString();
		}

        public string VolumetryGetByQueueGroupsAsXML( DateTime date_from, DateTime date_to, string filter_group, string filter_station, string filter_domain, string filter_user, string filter_type, string filter_code, string filter_title, string filter_status )
        {
            // Builds the grouped query and runs it with "Volumetry" as the outer name and "Queue"
            // as the row name.
            Data.SqlSelectQuery select = CreateVolumetryGetByQueueGroupsQuery(date_from, date_to, filter_group, filter_station, filter_domain, filter_user, filter_type, filter_code, filter_title, filter_status);

            return ExecuteXMLQuery(select, "Volumetry", "Queue", true);
        }

        private Data.SqlSelectQuery CreateVolumetryGetByQueueGroupsQuery( DateTime date_from, DateTime date_to, string filter_group, string filter_station, string filter_domain, string filter_user, string filter_type, string filter_code, string filter_title, string filter_status )
        {
            // Same rule as in the flux method: a user filter with no domain uses
            // Context.Directories.DefaultDirectory.
            if (!string.IsNullOrEmpty(filter_user))
            {
                if (string.IsNullOrEmpty(filter_domain))
                {
                    filter_domain = Context.Directories.DefaultDirectory;
                }
            }
            Data.SqlSelectQuery select;
            // The in_ columns count every matching document. The out_ columns multiply by
            // docPRINTED, so only printed rows add to them. For example, a 10-page printed job
            // adds 10 to in_pages and 10 to out_pages, while an unprinted one adds 10 to in_pages
            // and 0 to out_pages. sum(docPRINTED) counts the printed documents.
            select = SQLProxy.CreateSelectQuery("docQGROUP as qgroup, sum(docPAGES) as in_pages, sum(docLPAGES) as in_lpages, count(*) as in_docs, sum(docPAGES*docPRINTED) as out_pages, sum(docLPAGES*docPRINTED) as out_lpages, sum(docPRINTED) as out_docs", StatCollector.Tables.Documents);
            select.GroupBy = "docQGROUP";
            if (date_from != DateTime.MinValue)
            {
                select.AddWhereGE("docDATEOPERATION", date_from);
            }
            if (date_to != DateTime.MinValue && date_to != DateTime.MaxValue)
            {
                select.AddWhereLE("docDATEOPERATION", KTL.Time2359(date_to));
            }
            // The group filter is an equality on docQGROUP, the same column the rows are grouped
            // on, so at most one group row comes back.
            if (!string.IsNullOrEmpty(filter_group))
            {
                select.AddWhereEQ("docQGROUP", filter_group, true);
            }
            if (!string.IsNullOrEmpty(filter_station))
            {
                select.AddWhereLK("docSTATION", Data.SqlHelper.LikeMatch(filter_station));
            }
            if (!string.IsNullOrEmpty(filter_domain))
            {
                select.AddWhereEQ("docDOMAIN", filter_domain, true);
            }
            if (!string.IsNullOrEmpty(filter_user))
            {
                select.AddWhereEQ("docUSER", filter_user);
            }
            if (!string.IsNullOrEmpty(filter_title))
            {
                select.AddWhereLK("docTITLE", Data.SqlHelper.LikeMatch(filter_title));
            }
            if (!string.IsNullOrEmpty(filter_status))
            {
                select.AddWhereEQ("docSTATUS", filter_status, true);
            }
            if (!string.IsNullOrEmpty(filter_type))
            {
                select.AddWhereEQ("docTYPE", filter_type);
            }
            if (!string.IsNullOrEmpty(filter_code))
            {
                select.AddWhereLK("docCODE", Data.SqlHelper.LikeMatch(filter_code));
            }
            if (Sioux.IsDebug && IsDebugStats)
            {
                Sioux.Debug("VolumetryGetByQueueGroups: " + select);
            }
            return select;
        }

        public string VolumetryGetByHoursAsXML(DateTime date_from, DateTime date_to, string filter_queue, string filter_station, string filter_domain, string filter_user, string filter_type, string filter_code, string filter_title, string filter_status)
        {
            // Builds the per-hour query and runs it with "Hour" as the row name.
            Data.SqlSelectQuery select = CreateVolumetryGetByHoursQuery(date_from, date_to, filter_queue, filter_station, filter_domain, filter_user, filter_type, filter_code, filter_title, filter_status);

            return ExecuteXMLQuery(select, "Volumetry", "Hour", false);
        }

        private Data.SqlSelectQuery CreateVolumetryGetByHoursQuery(DateTime date_from, DateTime date_to, string filter_queue, string filter_station, string filter_domain, string filter_user, string filter_type, string filter_code, string filter_title, string filter_status)
		{
			if (!string.IsNullOrEmpty(filter_user))
			{
				if (string.IsNullOrEmpty(filter_domain))
				{
					filter_domain = Context.Directories.DefaultDirectory;
				}
			}

			Data.SqlSelectQuery select;

			// Rows are grouped by docCACHEHOUR, with the same in/out split as the queue group
			// query but no lpages columns. Only hours that have matching documents produce a row.
			select = SQLProxy.CreateSelectQuery("docCACHEHOUR as 'hour', count(*) as in_docs, sum(docPAGES) as in_pages, sum(docPRINTED) as out_docs, sum(docPAGES*docPRINTED) as out_pages", StatCollector.Tables.Documents);
			select.GroupBy = "docCACHEHOUR";

			if (date_from != DateTime.MinValue)
			{
				select.AddWhereGE("docDATEOPERATION", date_from);
			}

			if (date_to != DateTime.MinValue && date_to != DateTime.MaxValue)
			{
				select.AddWhereLE("docDATEOPERATION", KTL.Time2359(date_to));
			}

			// The queue filter here matches docQUEUE only, not docREDIRECTED.
			if (!string.IsNullOrEmpty(filter_queue))
			{
				select.AddWhereEQ("docQUEUE", filter_queue, true);
			}

			if (!string.IsNullOrEmpty(filter_station))
			{
				select.AddWhereLK("docSTATION", Data.SqlHelper.LikeMatch(filter_station));
			}

			if (!string.IsNullOrEmpty(filter_domain))
			{
				select.AddWhereEQ("docDOMAIN", filter_domain, true);
			}

			if (!string.IsNullOrEmpty(filter_user))
			{
				select.AddWhereEQ("docUSER", filter_user);
			}

			if (!string.IsNullOrEmpty(filter_title))
			{
				select.AddWhereLK("docTITLE", Data.SqlHelper.LikeMatch(filter_title));
			}

			if (!string.IsNullOrEmpty(filter_status))
			{
				select.AddWhereEQ("docSTATUS", filter_status, true);
			}

			if (!string.IsNullOrEmpty(filter_type))
			{
				select.AddWhereEQ("docTYPE", filter_type);
			}
			if (!string.IsNullOrEmpty(filter_code))
			{
				select.AddWhereLK("docCODE", Data.SqlHelper.LikeMatch(filter_code));
			}

			if (Sioux.IsDebug && IsDebugStats)
			{
				Sioux.Debug("VolumetryGetByHours: " + select);
			}

			return select;
		}

        #region ListJobsByTransactionAsXML

        /// <summary>
        /// Retourne les jobs d'une transaction
        /// </summary>
        public string ListJobsByTransactionAsXML(long id)
        {
            // Zero and negative ids are rejected before any query is built.
            if ( id <= 0 )
            {
                throw new ArgumentException("Transaction Id is invalid", nameof(id));
            }

            // Selects all columns for every document of the transaction, oldest docDATEOPERATION
            // first.
            Data.SqlSelectQuery select = SQLProxy.CreateSelectQuery("*", Tables.Documents );
            select.AddWhereEQ("docTRANSACTION", id );
            select.OrderBy = "docDATEOPERATION";

            if (Sioux.IsDebug && IsDebugStats)
            {
                Sioux.Debug("ListJobsByTransactionAsXML: " + select);
            }

            return ExecuteXMLQuery(select, "Jobs", "Job", false, "doc");
        }

		#endregion ListJobsByTransactionAsXML

		#region ListJobsByDateAsXML

		/// <summary>
		/// Retourne les jobs compris entre deux dates.
		/// </summary>
        public string ListJobsByDateAsXML(SearchFiltersQuery filter, bool asAttributes)
		{
            // A count(*) query with the same filters runs first, so that the total is known for
            // paging and for the early exit.
            Data.SqlSelectQuery select = CreateJobsByDateQuery("count(*)", filter);

			if (Sioux.IsDebug && IsDebugStats)
			{
				Sioux.Debug("ListJobsByDateAsXML (counter): " + select );
			}

			int total = ExecuteScalarInt32(select, 0);

			// With no matching rows, the main query is skipped and an empty Jobs result carrying
			// filter.Start is returned.
			if (total == 0)
			{ // Il n'y a pas de jobs: requête inutile à faire
				return ExecuteXMLEmptyQuery("Jobs", filter.Start);
			}
			else
			{ // Il y a des jobs

				// With a real code filter, the "@@@NULL@@@" marker excluded, the query is rebuilt
				// with documents.* so that only the documents table's columns are selected.
				// Otherwise the count query is reused by swapping its select list to "*".
				if (( ! string.IsNullOrEmpty(filter.Code) && filter.Code != "@@@NULL@@@"))
				{
					select = CreateJobsByDateQuery("documents.*", filter);
				}
				else
				{
                    select.Select = "*";
				}

				// Start and Count are set only when positive. Zero or negative values leave the
				// query's own defaults in place.
				if (filter.Start > 0)
				{
					select.Start = filter.Start;
				}

				if (filter.Count > 0)
				{
					select.Count = filter.Count;
				}

				// At this point total is non-zero. The check still keeps a negative value out of
				// TableCount.
				if (total > 0)
				{
					select.TableCount = total;
				}

				// The sort string from the filter is turned into column names; see
				// CreateJobsByDateSortKey.
				select.OrderBy = CreateJobsByDateSortKey(filter.Sort);

				if (Sioux.IsDebug && IsDebugStats)
				{
					Sioux.Debug("ListJobsByDateAsXML (main request): " + select);
				}

                // filter.Start and total are passed along with the rows, so the output can
                // describe the page within the full result. asAttributes is passed through
                // unchanged.
                return ExecuteXMLQuery(select, "Jobs", "Job", filter.Start, total, asAttributes, "doc");
			}
		}

        /// <summary>
        /// Async JSON twin of ListJobsByDateAsXML. It follows the same count-then-page steps and
        /// passes ct to both queries.
        /// </summary>
        public async Task<JsonObject> ListJobsByDateJsonAsync(SearchFiltersQuery filter, CancellationToken ct)
        {
            Data.SqlSelectQuery select = CreateJobsByDateQuery("count(*)", filter);

            if (Sioux.IsDebug && IsDebugStats)
            {
                Sioux.Debug("ListJobsByDateAsJson (counter): " + select);
            }

            int total = await ExecuteScalarInt32Async(select, 0, ct);

            if (total == 0)
            { // Il n'y a pas de jobs: requête inutile à faire
                // The empty result is a JSON object holding only Start (echoed from the filter)
                // and Count 0.
                return JsonObject.Create("Start", filter.Start, "Count", 0);
            }
            else
            { // Il y a des jobs

                // Same rebuild rule as the XML version: a code filter other than "@@@NULL@@@"
                // selects documents.*.
                if ((!string.IsNullOrEmpty(filter.Code) && filter.Code != "@@@NULL@@@"))
                {
                    select = CreateJobsByDateQuery("documents.*", filter);
                }
                else
                {
                    select.Select = "*";
                }

                if (filter.Start > 0)
                {
                    select.Start = filter.Start;
                }

                if (filter.Count > 0)
                {
                    select.Count = filter.Count;
                }

                if (total > 0)
                {
                    select.TableCount = total;
                }

                select.OrderBy = CreateJobsByDateSortKey(filter.Sort);

                if (Sioux.IsDebug && IsDebugStats)
                {
                    Sioux.Debug("ListJobsByDateAsJson (main request): " + select);
                }

                // The page is returned together with filter.Start and total. "doc" and false are
                // passed through to ExecuteJsonQueryAsync.
                return await ExecuteJsonQueryAsync(select, filter.Start, total, "doc", false, ct);
            }
        }

        public DbDataReader ListJobsByDateExport(SearchFiltersQuery filter)
        {
            // The export uses a fixed column list. docQUEUE and docPRINTER appear twice, once
            // under their own names and once aliased as queue and printer. Start and Count are not
            // set here, so no paging is applied.
            Data.SqlSelectQuery select = CreateJobsByDateQuery("docID, docDATEOPERATION, docQUEUE, docQUEUE as 'queue', docQGROUP, docTITLE, docTYPE, docCOLOR, docDOMAIN, docUSER, docFULLNAME, docCODE, docPAGES, docLPAGES, docCPAGES, docSIZE, docMEDIA, docDUPLEX, docSTAPLED, docFOLDED, docECONOMODE, docPAPER, docSTATION, docSTATIONIP, docSTATUS, docPRINTED, docDATESPOOLED, docDATEUNBLOCKED, docJOBID, docUID, docPRINTER, docPRINTER as 'printer', docCOST, docRCOST, docVCOST,docTRANSACTION, docREDIRECTED, docFILTER, docSURFACE, docDENSITY, docTRAY, docFEATURES, docNUMCOPIES", filter);

            // Uses the same sort keys as the paged listings.
            select.OrderBy = CreateJobsByDateSortKey(filter.Sort);

            if (Sioux.IsDebug && IsDebugStats)
            {
                Sioux.Debug("ListJobsByDateExport: " + select);
            }

            // note: head of document with column names emited by method caller; let the method caller close the reader
            return ExecuteReader(select, CommandBehavior.CloseConnection);
        }

        private string CreateJobsByDateSortKey(string sort)
        {
            // An empty or null sort means "-DATE", which is newest first. Any other value is
            // uppercased, so "cost" and "COST" behave the same.
            sort = string.IsNullOrEmpty(sort) ? "-DATE" : sort.ToUpperInvariant();
            string orderBy;
            bool desc = false;
            // A leading "-" asks for descending order and is stripped before the switch. For
            // example, "-rcost" becomes RCOST with desc true.
            if (sort.StartsWith("-", StringComparison.Ordinal))
            {
                desc = true;
                sort = sort.Substring(1);
            }
            // Keys not listed fall to the default docDATEOPERATION, still honouring a leading "-".
            switch (sort)
            {
                case "QUEUE":
                    orderBy = "docQUEUE,docDATEOPERATION";
                    break;
                // PAGES sorts by docLPAGES, while SHEETS below sorts by docPAGES. The key names do
                // not map one-to-one onto the column names.
                case "PAGES":
					orderBy = "docLPAGES,docDATEOPERATION";
					break;
				// Jobs with equal docCPAGES are ordered next by docLPAGES and only then by date.
				case "CPAGES":
					orderBy = "docCPAGES,docLPAGES,docDATEOPERATION";
					break;
				case "SHEETS":
					orderBy = "docPAGES,docDATEOPERATION";
					break;
                case "COST":
                    orderBy = "docCOST,docDATEOPERATION";
                    break;
                case "RCOST":
                    orderBy = "docRCOST,docDATEOPERATION";
                    break;
                case "VCOST":
                    orderBy = "docVCOST,docDATEOPERATION";
                    break;
                // FULLNAME and USER break ties by user and domain rather than by date.
                case "FULLNAME":
                    orderBy = "docFULLNAME,docUSER,docDOMAIN";
                    break;
                case "USER":
                    orderBy = "docUSER,docDOMAIN";
                    break;
                case "STATION":
                    orderBy = "docSTATION,docDATEOPERATION";
                    break;
                case "DATE":
                    orderBy = "docDATEOPERATION";
                    break;
                case "STATUS":
                    orderBy = "docSTATUS,docDATEOPERATION";
                    break;
                case "TYPE":
                    orderBy = "docTYPE,docDATEOPERATION";
                    break;
                case "TITLE":
                    orderBy = "docTITLE,docDATEOPERATION";
                    break;
                case "CODE":
                    orderBy = "docCODE,docDATEOPERATION";
                    break;
                // ID sorts by docID alone.
                case "ID":
                    orderBy = "docID";
                    break;
				// SIZE breaks ties by docLPAGES rather than by date.
				case "SIZE":
					orderBy = "docSIZE,docLPAGES";
					break;
                default:
                    orderBy = "docDATEOPERATION";
                    break;
            }
            if (desc)
            {
                // Descending order is produced by passing the whole comma list to
                // SqlHelper.ReverseSortBy. For example, "-COST" yields
                // ReverseSortBy("docCOST,docDATEOPERATION").
                orderBy = Data.SqlHelper.ReverseSortBy( orderBy );
            }
            return orderBy;
        }
        #endregion ListJobsByDateAsXML

    }
}
