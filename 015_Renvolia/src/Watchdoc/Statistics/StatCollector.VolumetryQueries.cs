// ReSharper disable MethodOverloadWithOptionalParameter
namespace Renvolia.Watchdoc.Statistics
{
#region Usings

using System;

using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Timers;
using System.Collections.Concurrent;
using System.Collections.Immutable;

using Renvolia.Diagnostics;

using Microsoft.Win32;
using System.Reactive.Linq;
using System.Reactive.Subjects;

using Renvolia.Data;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Spooling;
using Renvolia.Serialization.Json;
using Renvolia.Tools;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Integration;

using Diagnostics = System.Diagnostics;
using Collections = System.Collections;
using Contract = Renvolia.Diagnostics.Contracts.Contract;

#endregion

	#region -- StatCollector --

	public partial class StatCollector
	{

		/// <summary>
		/// Builds the per-queue query when decomposed is false, or the per-month query when it is
		/// true. All filter fields that are empty are ignored.
		/// </summary>
		private SqlSelectQuery CreateVolumetryGetByQueuesQuery(bool decomposed, SearchFiltersQuery filter)
		{
			// Checked before anything else because the filter is read throughout and, in the next
			// step, may also be written to.
			Contract.NotNull(filter, nameof(filter));

			// This writes to the caller's filter object, so the default directory stays in
			// UserDomain after the call. Once set, the docDOMAIN condition further down also
			// applies.
			if (!string.IsNullOrEmpty(filter.UserLogin) && string.IsNullOrEmpty(filter.UserDomain))
			{
				// With only a login given, the match is narrowed to that login in the default
				// directory, so the same login under another directory is not counted.
				filter.UserDomain = Context.Directories.DefaultDirectory;
			}

			// Both branches below assign a full column list, so this empty value never reaches the
			// SELECT list.
			string fields = string.Empty;
			// Older schemas lack the docIN* and docINNUMCOPIES columns, so input totals are read
			// from the printed-document columns instead.
			if (DatabaseVersion < StatDbVersion.Version51)
			{
				// Here the in_ and out_ totals come from the same columns, and each out_ term is
				// weighted by docPRINTED. A row with docLPAGES 5 adds 5 to in_lpages, and it adds
				// 5 to out_lpages only when docPRINTED is 1. With 0 it adds nothing there. This
				// list has no r_, out_deleted or out_sized columns, so results from an older
				// database carry none of them.
				fields = "sum(docPAGES) as in_pages, " +
				         "sum(docLPAGES) as in_lpages, " +
				         "sum(docCPAGES) as in_cpages, " +
				         "sum(CASE WHEN docSURFACE / docLPAGES > 1197 THEN docLPAGES ELSE 0 END) as in_largepages, " +
				         "sum(docDUPLEX*(" + SqlStatementDuplexPages + ")) as in_dpages, " +
				         "sum(" + SqlStatementOddSimplexPages + ") as in_opages, " +
				         "count(*) as in_docs, " +
				         "sum(docRCOST) as in_cost, " +
				         "sum(docVCOST) as in_vcost, " +
				         "sum(docSIZE) as in_size, " +
				         "sum(docPRINTED*docPAGES) as out_pages, " +
				         "sum(docPRINTED*docLPAGES) as out_lpages, " +
				         "sum(docPRINTED*docCPAGES) as out_cpages, " +
				         "sum(CASE WHEN docSURFACE / docLPAGES > 1197 THEN docPRINTED * docLPAGES ELSE 0 END) as out_largepages, " +
				         "sum(docPRINTED*docDUPLEX*(" + SqlStatementDuplexPages + ")) as out_dpages, " +
				         "sum(docPRINTED*(" + SqlStatementOddSimplexPages + ")) as out_opages, " +
				         "sum(docPRINTED) as out_docs, " +
				         "sum(docPRINTED*docRCOST) as out_cost, " +
				         "sum(docPRINTED*docVCOST) as out_vcost, " +
				         "sum(docPRINTED*docSIZE) as out_size, " +
				         "max(docDATEOPERATION) as last_used";
			}
			else
			{
				// From Version51 on, input totals are multiplied by docINNUMCOPIES, with 0 counted
				// as 1. For example, 3 sheets with 0 copies gives 3, and 3 sheets with 4 copies
				// gives 12.
				fields = "sum(docINSHEETS * CASE WHEN docINNUMCOPIES = 0 THEN 1 ELSE docINNUMCOPIES END) as in_pages, " +
				         "sum(docINLPAGES * CASE WHEN docINNUMCOPIES = 0 THEN 1 ELSE docINNUMCOPIES END) as in_lpages, " +
				         "sum(docINCPAGES * CASE WHEN docINNUMCOPIES = 0 THEN 1 ELSE docINNUMCOPIES END) as in_cpages, " +
				         "sum(CASE WHEN docSURFACE / docLPAGES > 1197 THEN docINLPAGES * CASE WHEN docINNUMCOPIES = 0 THEN 1 ELSE docINNUMCOPIES END ELSE 0 END) as in_largepages, " +
				         "sum(docINDUPLEX * (" + SqlStatementInDuplexPages + ")) as in_dpages, " +
				         "sum(" + SqlStatementInOddSimplexPages + ") as in_opages, " +

				         "count(*) as in_docs, " +
				         "sum(docRCOST) as in_cost, " +
				         "sum(docVCOST) as in_vcost, " +
				         "sum(docSIZE) as in_size, " +

				         "sum(CASE WHEN docREDIRECTED IS NOT NULL THEN docPRINTED * docRCOST ELSE 0 END) as r_cost, " +
				         "sum(CASE WHEN docREDIRECTED IS NOT NULL THEN docPRINTED * docPAGES ELSE 0 END) as r_pages, " +
				         "sum(CASE WHEN docREDIRECTED IS NOT NULL THEN docPRINTED * docLPAGES ELSE 0 END) as r_lpages, " +
				         "sum(CASE WHEN docREDIRECTED IS NOT NULL THEN docPRINTED * docCPAGES ELSE 0 END) as r_cpages, " +
				         "sum(CASE WHEN docREDIRECTED IS NOT NULL THEN docPRINTED * docDUPLEX * (" + SqlStatementDuplexPages + ") ELSE 0 END) as r_dpages, " +
				         "sum(CASE WHEN docREDIRECTED IS NOT NULL THEN docPRINTED ELSE 0 END) as r_docs, " +
				         "sum(CASE WHEN docREDIRECTED IS NOT NULL THEN docSIZE ELSE 0 END) as r_size, " +

				         "sum(docPRINTED * docPAGES) as out_pages, " +
				         "sum(docPRINTED * docLPAGES) as out_lpages, " +
				         "sum(CASE WHEN docPRINTED = 0 THEN docCPAGES ELSE 0 END) as out_deleteddoccpages, " +
				         "sum(docCUTCPAGES) as out_cutcpages, " +
				         "sum(docPRINTED * docCPAGES) as out_cpages, " +
				         "sum(CASE WHEN docSURFACE / docLPAGES > 1197 THEN docPRINTED * docLPAGES ELSE 0 END) as out_largepages, " +
				         "sum(docPRINTED * docDUPLEX * (" + SqlStatementDuplexPages + ")) as out_dpages, " +
				         "sum(docPRINTED * (" + SqlStatementOddSimplexPages + ")) as out_opages, " +

				         "sum(docPRINTED) as out_docs, " +
				         "sum(docPRINTED * docRCOST) as out_cost, " +
				         "sum(docPRINTED * docVCOST) as out_vcost, " +
				         "sum(docPRINTED * docSIZE) as out_size, " +
				         "sum(CASE WHEN docPRINTED = 0 AND docDUPLEX = 1 THEN 1 ELSE 0 END) as out_deletedduplex, " +
				         "sum(CASE WHEN docPRINTED = 0 THEN docVCOST ELSE 0 END) as out_deletedvcost, " +

				         "sum(CASE WHEN COALESCE(docSIZE, 0) = 0 THEN 0 ELSE docPRINTED END) as out_sizeddocs, " +
				         "sum(CASE WHEN COALESCE(docSIZE, 0) = 0 THEN 0 ELSE docPRINTED * docLPAGES END) as out_sizedlpages, " +

				         "max(docDATEOPERATION) as last_used";
			}
			// The grouping column is prefixed here so that it matches GroupBy and always comes
			// before the aggregates. Year comes before month.
			fields = (decomposed ? "docCACHEYEAR as 'year', docCACHEMONTH as 'month', " : "docQUEUE as queue, ") + fields;

			// The finished column list, with the grouping columns first, becomes the SELECT list
			// over the documents table.
			var query = SQLProxy.CreateSelectQuery(fields, Tables.Documents);
			// GroupBy names exactly the columns put at the front of the list. A change to one must
			// be made to the other, or the non-aggregated columns no longer match the grouping.
			// With decomposed true, documents from March and April of one year give two rows.
			query.GroupBy = decomposed ? "docCACHEYEAR, docCACHEMONTH" : "docQUEUE";
			// Per-queue results are sorted on the out_lpages alias, which both field lists define.
			// Renaming that alias breaks the ordering.
			query.OrderBy = decomposed ? "docCACHEYEAR, docCACHEMONTH" : "out_lpages DESC";

			// The role join is added before any WHERE condition.
			if (!string.IsNullOrEmpty(filter.Role))
			{
				// The join is added only for a non-empty role, so without a role every document in
				// the table is a candidate.
				SearchFiltersQuery.AddRoleJoin(this, query, filter.Role);
			}

			if (filter.HasDateFrom)
			{
				// The lower date bound is inclusive.
				query.AddWhereGE("docDATEOPERATION", filter.DateFrom);
			}

			if (filter.HasDateTo)
			{
				// The upper bound is also inclusive, and it is compared against DateTo.Time2359()
				// rather than the raw DateTo.
				query.AddWhereLE("docDATEOPERATION", filter.DateTo.Time2359());
			}

			if (!string.IsNullOrEmpty(filter.Server))
			{
				// Site, queue group, queue, domain and status pass true as a third argument, while
				// the login and type conditions below do not.
				query.AddWhereEQ("docQSITE", filter.Server, true);
			}

			if (!string.IsNullOrEmpty(filter.QueueGroup))
			{
				query.AddWhereEQ("docQGROUP", filter.QueueGroup, true);
			}

			if (!string.IsNullOrEmpty(filter.Queue))
			{
				// With a queue given and decomposed false, grouping on docQUEUE leaves at most one
				// row.
				query.AddWhereEQ("docQUEUE", filter.Queue, true);
			}

			if (!string.IsNullOrEmpty(filter.Station))
			{
				// Station, title and code are matched by pattern through SqlHelper.LikeMatch,
				// while the other text filters need an exact value.
				query.AddWhereLK("docSTATION", SqlHelper.LikeMatch(filter.Station));
			}

			if (!string.IsNullOrEmpty(filter.UserLogin))
			{
				// When UserDomain was filled in above, this condition and the docDOMAIN one both
				// apply, so the login and the directory must match together.
				query.AddWhereEQ("docUSER", filter.UserLogin);
			}

			if (!string.IsNullOrEmpty(filter.UserDomain))
			{
				query.AddWhereEQ("docDOMAIN", filter.UserDomain, true);
			}

			if (!string.IsNullOrEmpty(filter.Title))
			{
				query.AddWhereLK("docTITLE", SqlHelper.LikeMatch(filter.Title));
			}

			if (!string.IsNullOrEmpty(filter.Status))
			{
				// A status filter removes rows before summing, so every total then describes
				// documents of that one status only.
				query.AddWhereEQ("docSTATUS", filter.Status, true);
			}

			if (!string.IsNullOrEmpty(filter.Type))
			{
				// docType is compared with plain equality and no third argument.
				query.AddWhereEQ("docTYPE", filter.Type);
			}

			if (!string.IsNullOrEmpty(filter.Code))
			{
				// This sentinel selects documents whose docCODE is NULL. Any other value is
				// matched with LIKE.
				if (filter.Code == "@@@NULL@@@")
				{
					query.AddWhereNULL("docCODE");
				}
				else
				{
					// Any non-empty code other than the sentinel goes through LikeMatch, so the
					// sentinel text itself can never be looked up as a literal code.
					query.AddWhereLK("docCODE", SqlHelper.LikeMatch(filter.Code));
				}
			}

			// Rows with no positive docLPAGES are dropped before any sum, so count(*) never counts
			// them. The WHERE also runs before the aggregates, which keeps the docSURFACE /
			// docLPAGES divisions above from ever dividing by zero.
			query.AddWhereGT("docLPAGES", 0);

			// The generated SQL is logged only when both debug flags are on.
			if (Sioux.IsDebug && IsDebugStats)
			{
				// The query is concatenated into the message, so what gets logged is its string
				// form.
				Sioux.Debug("VolumetryGetByQueues: " + query);
			}

			// A filter field left empty or null adds no condition. An all-empty filter with no
			// dates therefore yields totals over every document with positive docLPAGES.
			return query;
		}

		/// <summary>
		/// The filter handling mirrors CreateVolumetryGetByQueuesQuery step for step. Changes to
		/// one should be made in both so that the two result sets cover the same documents.
		/// </summary>
		private SqlSelectQuery CreateVolumetryGetPagesDeletionByQueuesQuery(bool decomposed, SearchFiltersQuery filter)
		{
			// This method reads the filter in the same way as the volumetry builder and makes the
			// same null check first.
			Contract.NotNull(filter, nameof(filter));

			if (!string.IsNullOrEmpty(filter.UserLogin) && string.IsNullOrEmpty(filter.UserDomain))
			{
				// If the same filter object was already passed to CreateVolumetryGetByQueuesQuery,
				// UserDomain is set by then and this branch is skipped. Both queries still end up
				// with the same domain condition.
				filter.UserDomain = Context.Directories.DefaultDirectory;
			}

			// Unlike the volumetry query, this list is the same for every DatabaseVersion and
			// never multiplies by docINNUMCOPIES. COALESCE turns a NULL docFILTER into an empty
			// string, so NULL and empty both land in the pages_del_wd totals and any other value
			// lands in pages_del_filter. Status buckets and type buckets overlap: a deleted copy
			// of 4 pages adds 4 to pages_del_wd and 4 to pages_copy. Each *_jobs column adds 1 per
			// matching row.
			string fields =
						// WATCHDOC
						"sum(CASE WHEN (docSTATUS = 'Deleted' OR docSTATUS = 'Failed') AND COALESCE(docFILTER, '') = '' THEN docLPAGES ELSE 0 END) as pages_del_wd, " +
						"sum(CASE WHEN (docSTATUS = 'Deleted' OR docSTATUS = 'Failed') AND COALESCE(docFILTER, '') = '' THEN docVCOST ELSE 0 END) as pages_del_wd_cost, " +

						// FILTERS
						"sum(CASE WHEN (docSTATUS = 'Deleted' OR docSTATUS = 'Failed') AND COALESCE(docFILTER, '') <> '' THEN docLPAGES ELSE 0 END) as pages_del_filter, " +
						"sum(CASE WHEN (docSTATUS = 'Deleted' OR docSTATUS = 'Failed') AND COALESCE(docFILTER, '') <> '' THEN docVCOST ELSE 0 END) as pages_del_filter_cost, " +

						// CANCELED
						"sum(CASE WHEN docSTATUS = 'Cancelled' THEN docLPAGES ELSE 0 END) as pages_canceled, " +
						"sum(CASE WHEN docSTATUS = 'Cancelled' THEN docVCOST ELSE 0 END) as pages_canceled_cost, " +

						// SAVED
						"sum(CASE WHEN docSTATUS = 'Saved' THEN docLPAGES ELSE 0 END) as pages_saved, " +
						"sum(CASE WHEN docSTATUS = 'Saved' THEN docVCOST ELSE 0 END) as pages_saved_cost, " +

						// EMAILED
						"sum(CASE WHEN docSTATUS = 'Emailed' THEN docLPAGES ELSE 0 END) as pages_emailed, " +
						"sum(CASE WHEN docSTATUS = 'Emailed' THEN docVCOST ELSE 0 END) as pages_emailed_cost, " +

						// TIMEOUT
						"sum(CASE WHEN docSTATUS = 'Timeout' THEN docLPAGES ELSE 0 END) as pages_timeout, " +
						"sum(CASE WHEN docSTATUS = 'Timeout' THEN docVCOST ELSE 0 END) as pages_timeout_cost, " +

						// COPY
						"sum(CASE WHEN docTYPE = 'copy' THEN docLPAGES ELSE 0 END) as pages_copy, " +
						"sum(CASE WHEN docTYPE = 'copy' THEN docPRINTED * docLPAGES ELSE 0 END) as pages_copy_printed, " +
						"sum(CASE WHEN docTYPE = 'copy' THEN docPAGES ELSE 0 END) as pages_copy_sheets, " +
						"sum(CASE WHEN docTYPE = 'copy' THEN docPRINTED * docPAGES ELSE 0 END) as pages_copy_sheets_printed, " +
						"sum(CASE WHEN docTYPE = 'copy' THEN docCPAGES ELSE 0 END) as pages_copy_color, " +
						"sum(CASE WHEN docTYPE = 'copy' THEN docPRINTED * docCPAGES ELSE 0 END) as pages_copy_color_printed, " +
						"sum(CASE WHEN docTYPE = 'copy' THEN docVCOST ELSE 0 END) as pages_copy_cost, " +
						"sum(CASE WHEN docTYPE = 'copy' THEN docPRINTED * docVCOST ELSE 0 END) as pages_copy_cost_printed, " +
						"sum(CASE WHEN docTYPE = 'copy' THEN 1 ELSE 0 END) as pages_copy_jobs, " +
						"sum(CASE WHEN docTYPE = 'copy' THEN docPRINTED ELSE 0 END) as pages_copy_jobs_printed, " +

						// SCAN
						"sum(CASE WHEN docTYPE = 'scan' THEN docLPAGES ELSE 0 END) as pages_scans, " +
						"sum(CASE WHEN docTYPE = 'scan' THEN docPRINTED * docLPAGES ELSE 0 END) as pages_scans_printed, " +
						"sum(CASE WHEN docTYPE = 'scan' THEN docPAGES ELSE 0 END) as pages_scans_sheets, " +
						"sum(CASE WHEN docTYPE = 'scan' THEN docPRINTED * docPAGES ELSE 0 END) as pages_scans_sheets_printed, " +
						"sum(CASE WHEN docTYPE = 'scan' THEN docCPAGES ELSE 0 END) as pages_scans_color, " +
						"sum(CASE WHEN docTYPE = 'scan' THEN docPRINTED * docCPAGES ELSE 0 END) as pages_scans_color_printed, " +
						"sum(CASE WHEN docTYPE = 'scan' THEN docVCOST ELSE 0 END) as pages_scans_cost, " +
						"sum(CASE WHEN docTYPE = 'scan' THEN docPRINTED * docVCOST ELSE 0 END) as pages_scans_cost_printed, " +
						"sum(CASE WHEN docTYPE = 'scan' THEN 1 ELSE 0 END) as pages_scans_jobs, " +
						"sum(CASE WHEN docTYPE = 'scan' THEN docPRINTED ELSE 0 END) as pages_scans_jobs_printed, " +

						// FAX
						"sum(CASE WHEN docTYPE = 'fax' THEN docLPAGES ELSE 0 END) as pages_fax, " +
						"sum(CASE WHEN docTYPE = 'fax' THEN docPRINTED * docLPAGES ELSE 0 END) as pages_fax_printed, " +
						"sum(CASE WHEN docTYPE = 'fax' THEN docPAGES ELSE 0 END) as pages_fax_sheets, " +
						"sum(CASE WHEN docTYPE = 'fax' THEN docPRINTED * docPAGES ELSE 0 END) as pages_fax_sheets_printed, " +
						"sum(CASE WHEN docTYPE = 'fax' THEN docCPAGES ELSE 0 END) as pages_fax_color, " +
						"sum(CASE WHEN docTYPE = 'fax' THEN docPRINTED * docCPAGES ELSE 0 END) as pages_fax_color_printed, " +
						"sum(CASE WHEN docTYPE = 'fax' THEN docVCOST ELSE 0 END) as pages_fax_cost, " +
						"sum(CASE WHEN docTYPE = 'fax' THEN docPRINTED * docVCOST ELSE 0 END) as pages_fax_cost_printed, " +
						"sum(CASE WHEN docTYPE = 'fax' THEN 1 ELSE 0 END) as pages_fax_jobs, " +
						"sum(CASE WHEN docTYPE = 'fax' THEN docPRINTED ELSE 0 END) as pages_fax_jobs_printed";

			// This uses the same grouping prefix as the volumetry query, so rows from the two
			// queries share the same keys.
			fields = (decomposed ? "docCACHEYEAR as 'year', docCACHEMONTH as 'month', " : "docQUEUE as queue, ") + fields;

			// It uses the same documents table and the same grouping column order as the volumetry
			// query.
			var query = SQLProxy.CreateSelectQuery(fields, Tables.Documents);
			// There is one row per docQUEUE value. Because the per-queue view has no ORDER BY,
			// rows can be paired with the volumetry result only by their queue key, not by
			// position.
			query.GroupBy = decomposed ? "docCACHEYEAR, docCACHEMONTH" : "docQUEUE";
			// Only the monthly view is ordered. Per-queue rows come back in whatever order the
			// database returns them.
			query.OrderBy = decomposed ? "docCACHEYEAR, docCACHEMONTH" : string.Empty;

			if (!string.IsNullOrEmpty(filter.Role))
			{
				// The role join is added before any condition, as in the volumetry builder.
				SearchFiltersQuery.AddRoleJoin(this, query, filter.Role);
			}

			if (filter.HasDateFrom)
			{
				query.AddWhereGE("docDATEOPERATION", filter.DateFrom);
			}

			if (filter.HasDateTo)
			{
				// This is the same inclusive range as the volumetry query. A change to either
				// bound must be copied there for the two results to cover the same period.
				query.AddWhereLE("docDATEOPERATION", filter.DateTo.Time2359());
			}

			if (!string.IsNullOrEmpty(filter.Server))
			{
				query.AddWhereEQ("docQSITE", filter.Server, true);
			}

			if (!string.IsNullOrEmpty(filter.QueueGroup))
			{
				query.AddWhereEQ("docQGROUP", filter.QueueGroup, true);
			}

			if (!string.IsNullOrEmpty(filter.Queue))
			{
				query.AddWhereEQ("docQUEUE", filter.Queue, true);
			}

			if (!string.IsNullOrEmpty(filter.Station))
			{
				query.AddWhereLK("docSTATION", SqlHelper.LikeMatch(filter.Station));
			}

			if (!string.IsNullOrEmpty(filter.UserLogin))
			{
				// The login is matched exactly, without the third argument that the other exact
				// filters pass.
				query.AddWhereEQ("docUSER", filter.UserLogin);
			}

			if (!string.IsNullOrEmpty(filter.UserDomain))
			{
				query.AddWhereEQ("docDOMAIN", filter.UserDomain, true);
			}

			if (!string.IsNullOrEmpty(filter.Title))
			{
				query.AddWhereLK("docTITLE", SqlHelper.LikeMatch(filter.Title));
			}

			if (!string.IsNullOrEmpty(filter.Status))
			{
				// A status filter interacts with the status buckets. With Status set to Saved,
				// only pages_saved and pages_saved_cost can be non-zero among them, while the
				// copy, scan and fax totals still count saved documents of those types.
				query.AddWhereEQ("docSTATUS", filter.Status, true);
			}

			if (!string.IsNullOrEmpty(filter.Type))
			{
				// In the same way, Type set to scan leaves every copy and fax total at zero.
				query.AddWhereEQ("docTYPE", filter.Type);
			}

			if (!string.IsNullOrEmpty(filter.Code))
			{
				if (filter.Code == "@@@NULL@@@")
				{
					// The NULL sentinel is handled exactly as in the volumetry builder.
					query.AddWhereNULL("docCODE");
				}
				else
				{
					query.AddWhereLK("docCODE", SqlHelper.LikeMatch(filter.Code));
				}
			}

			// This also excludes documents with no logical pages from every deletion, copy, scan
			// and fax total.
			query.AddWhereGT("docLPAGES", 0);

			if (Sioux.IsDebug && IsDebugStats)
			{
				// A log prefix different from the volumetry query's tells the two statements apart
				// in the debug output.
				Sioux.Debug("VolumetryGetPagesDeletionByQueues: " + query);
			}

			// As with the volumetry query, the caller receives a built query that groups into one
			// row per queue or one row per year and month.
			return query;
		}

	}

#endregion
}
