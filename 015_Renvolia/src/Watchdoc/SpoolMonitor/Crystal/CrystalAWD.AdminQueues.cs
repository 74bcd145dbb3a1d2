using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Xml;
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Data;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Globalization.Wml;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;
using Renvolia.Watchdoc.Crystal;
using Renvolia.Watchdoc.Export;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Remoting;
using Renvolia.Watchdoc.Servers;
using Renvolia.Watchdoc.Statistics;
using Renvolia.Watchdoc.Tags;

namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{
    /// <summary>Provides methods used by the Administrative Web Site</summary>
    public sealed partial class CrystalAWD : MarshalByRefObject, IDisposable
    {

		#region AWD Admin Set of methods...

		/// <summary>Gets the list of used spooling Roles</summary>
		/// <param name="session_id">The id of the session that is currently connected to the Web Server</param>
		/// <param name="filter_queue">The id of the queue by which to filter.</param>
		/// <param name="filter_queuegroup">The id of the queue group by which to filter</param>
		/// <param name="filter_station">The name of the client station by which to filter (posible wildcard)</param>
		/// <param name="filter_domain">The name of the user's domain by which to filter (posible wildcard)</param>
		/// <param name="filter_user">The name of the user by which to filter (posible wildcard)</param>
		/// <param name="filter_title">The title of the job by which to filter (posible wildcard)</param>
		/// <param name="filter_status">The status by which to filter (Success, Failed, Aborted or Undefined)</param>
		/// <param name="filter_code">The special code by which to filter (possible wildcard)</param>
		/// <param name="filter_role">The role by which to filter (possible wildcard)</param>
		/// <param name="date_from">The begining of the calculation interval</param>
		/// <param name="date_to">The end of the calculation interval</param>
		/// <param name="start">The zero-based index of the first roles to fetch</param>
		/// <param name="count">The number of rows to fetch</param>
		/// <param name="sort">The list of columns to use to sort the roles</param>
		public string AdminStatsListRoles(
			[ParamDoc("The id of the session that is currently connected to the Web Server.", null)] string session_id,
			[ParamDoc("The start date of the range.", null)] string date_from,
			[ParamDoc("The end date of the range.", null)] string date_to,
			[ParamDoc("The id of the queue by which to filter.", null)] string filter_queue,
			[ParamDoc("The id of the queue group by which to filter", null)] string filter_queuegroup,
			[ParamDoc("The name of the client station by which to filter (possible wildcard)", null)] string filter_station,
			[ParamDoc("The name of the user's domain by which to filter (possible wildcard)", null)] string filter_domain,
			[ParamDoc("The name of the user by which to filter (possible wildcard)", null)] string filter_user,
			[ParamDoc("The title of the job by which to filter (possible wildcard)", null)] string filter_title,
			[ParamDoc("The status by which to filter.", null)] string filter_status,
			[ParamDoc("The special code by which to filter (possible wildcard)", null)] string filter_code,
			[ParamDoc("The role by which to filter (possible wildcard)", null)] string filter_role,
			[ParamDoc("The index of the item from which to start listing.", "0")] int start,
			[ParamDoc("The number of items to return.", "inf")] int count,
			[ParamDoc("Sorting order for the results.", null)] string sort)
		{
			// A group filter starting with "@" moves to queue_group1 without its prefix, and
			// filter_queuegroup is cleared. For example "@Sales" gives queue_group1 = "Sales" and
			// filter_queuegroup = null. The visibility check and the group-required test below
			// then see no group, so such a filter alone still yields GROUP_FILTER_REQUIRED for an
			// admin who cannot see everything. This runs before the try so the error text in the
			// catch can include queue_group1.
			string queue_group1 = null;
			if ( filter_queuegroup != null && filter_queuegroup.StartsWith("@", StringComparison.Ordinal) )
			{	// @group
				queue_group1 = filter_queuegroup.Substring(1);
				filter_queuegroup = null;
			}

			try
			{
				// Each admin entry point checks the session first. A refused or unknown session
				// ends in the catch, which rethrows through ReportError with the call's arguments.
				Token token = CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				if ( Sioux.IsVerbose ) Sioux.Verbose($"AdminStatsListRoles({date_from},{date_to}) by {token}");

				KTL.Date2FromTo(date_from, date_to, DateTime.Now, true, out var dateFrom, out var dateTo);

				// Runs before the response is opened, so a queue or group the admin may not see
				// fails the whole call rather than producing partial XML.
				EnsureQueueOrGroupIsVisibleByAdmin(filter_queue, filter_queuegroup, token);
				WmlLanguagePack lang = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false);

                // Every element below is appended to this buffer, which becomes the result only
                // through CloseResponse at the end.
                StringBuilder sb = s_builder.OpenResponse();

				// Session informations

				OutputSessionInfo(sb, token);
				OutputRolesInfo(sb, token);

				// Server informations

				OutputServerInfo(sb, false);

				// License Info

				OutputLicenseInfo(sb, false);

				// Queue Informations
				Queues.OutputQueuesInfo(sb, false, token, lang, CrystalQueueDetails.Compact);

				// Queue group informations
				Queues.OutputQueueGroupsInfo(sb, true, token, lang, null);

				// Job Pool informations
				Queues.OutputJobPoolsInfo(sb, lang);

				// List Filter informations
				Filters.OutputListFiltersInfo(sb, false, true, false, false, true, lang, false);

				// Stat Collector Status
				OutputStatCollectorStatus(sb, true, token.Culture);

				// An admin who cannot see everything must name a queue or a group. Otherwise the
				// stats element only holds the warning and no statistics query runs. If the
				// collector is not ready, no awd:stats element is written at all, and the response
				// still closes normally.
				if (!AdminUserCanSeeEverything(token) && string.IsNullOrWhiteSpace(filter_queuegroup) && string.IsNullOrWhiteSpace(filter_queue))
				{ // Le queue ou le groupe doit être spécifié
					s_builder.WriteLine(sb, "<awd:stats>", 1);
					s_builder.WriteLine(sb, "<awd:warning code=\"GROUP_FILTER_REQUIRED\"/>", 2);
					s_builder.WriteLine(sb, "</awd:stats>", 1);
				}
				else if (Context.Statistics.IsReady)
				{ // Stats roles
					s_builder.Write(sb, "<awd:stats", 1);
					s_builder.WriteAttribute(sb, "generated", DateTime.Now);
					s_builder.WriteAttribute(sb, "generated-utc", DateTime.UtcNow);
					s_builder.WriteLine(sb, ">", 0);

					// The same filters feed two reports below, both inside one awd:stats element.
					// The first is the row list, ordered by sort with the last-but-one flag false.
					// The second is the totals, with no sort and the flag true. Unlike the codes
					// report, this one ignores start and count.
					var stats = Context.GetConfigNode("stats");
					// The setting defaults to true when the node or attribute is missing.
					var countDistinctUsers = stats.GetBoolean("reports/count-distinct-users", true);

					// Stats list
					s_builder.WriteLine(sb,
						Context.Statistics.ReportRolesByDateAsXML(
							dateFrom,
							dateTo,
							filter_queue, filter_queuegroup, queue_group1, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role,
							sort,
							false,
							countDistinctUsers),
						0);
					// Total stats
					s_builder.WriteLine(sb,
						Context.Statistics.ReportRolesByDateAsXML(
							dateFrom,
							dateTo,
							filter_queue, filter_queuegroup, queue_group1, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role,
							null,
							true,
							countDistinctUsers),
						0);
					s_builder.WriteLine(sb, "</awd:stats>", 1);
				}

				// Cost info is written whichever branch ran above, including when statistics are
				// not ready.
				OutputCostInfo(sb, token.Instance);

                string xml = s_builder.CloseResponse(sb);
                return xml;
			}
			catch (Exception e)
			{
				throw ReportError("AdminStatsListRoles," + date_from + "," + date_to + "," + filter_queue + "," + filter_queuegroup + "," + queue_group1 + ",...", e);
			}
		}

		/// <summary>Gets the list of printing codes</summary>
		/// <param name="session_id">The id of the session that is currently connected to the Web Server</param>
		/// <param name="filter_queue">The id of the queue by which to filter.</param>
		/// <param name="filter_queuegroup">The id of the queue group by which to filter</param>
		/// <param name="filter_station">The name of the client station by which to filter (posible wildcard)</param>
		/// <param name="filter_domain">The name of the user's domain by which to filter (posible wildcard)</param>
		/// <param name="filter_user">The name of the user by which to filter (posible wildcard)</param>
		/// <param name="filter_title">The title of the job by which to filter (posible wildcard)</param>
		/// <param name="filter_status">The status by which to filter (Success, Failed, Aborted or Undefined)</param>
		/// <param name="filter_code">The special code by which to filter (possible wildcard)</param>
		/// <param name="filter_role">The role by which to filter (possible wildcard)</param>
		/// <param name="date_from">The begining of the calculation interval</param>
		/// <param name="date_to">The end of the calculation interval</param>
		/// <param name="start">The zero-based index of the first roles to fetch</param>
		/// <param name="count">The number of rows to fetch</param>
		/// <param name="sort">The list of columns to use to sort the roles</param>
		public string AdminStatsListCodes(
			[ParamDoc("The id of the session that is currently connected to the Web Server.", null)] string session_id,
			[ParamDoc("The start date of the range.", null)] string date_from,
			[ParamDoc("The end date of the range.", null)] string date_to,
			[ParamDoc("The id of the queue by which to filter.", null)] string filter_queue,
			[ParamDoc("The id of the queue group by which to filter", null)] string filter_queuegroup,
			[ParamDoc("The name of the client station by which to filter (possible wildcard)", null)] string filter_station,
			[ParamDoc("The name of the user's domain by which to filter (possible wildcard)", null)] string filter_domain,
			[ParamDoc("The name of the user by which to filter (possible wildcard)", null)] string filter_user,
			[ParamDoc("The title of the job by which to filter (possible wildcard)", null)] string filter_title,
			[ParamDoc("The status by which to filter.", null)] string filter_status,
			[ParamDoc("The special code by which to filter (possible wildcard)", null)] string filter_code,
			[ParamDoc("The role by which to filter (possible wildcard)", null)] string filter_role,
			[ParamDoc("The index of the item from which to start listing.", "0")] int start,
			[ParamDoc("The number of items to return.", "inf")] int count,
			[ParamDoc("Sorting order for the results.", null)] string sort)
		{
			// Same "@" handling as in AdminStatsListRoles: "@Sales" becomes queue_group1 = "Sales"
			// and filter_queuegroup = null, before the try so the error report can show it.
			string queue_group1 = null;
			if ( filter_queuegroup != null && filter_queuegroup.StartsWith("@", StringComparison.Ordinal) )
			{	// @group
				queue_group1 = filter_queuegroup.Substring(1);
				filter_queuegroup = null;
			}

			try
			{
				Token token = CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				if ( Sioux.IsInfo ) Sioux.Info($"AdminStatsListCodes({date_from},{date_to},...) by {token}");

				KTL.Date2FromTo(date_from, date_to, DateTime.Now, true, out var dateFrom, out var dateTo);

				EnsureQueueOrGroupIsVisibleByAdmin(filter_queue, filter_queuegroup, token);

                WmlLanguagePack lang = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false);
                StringBuilder sb = s_builder.OpenResponse();

				// Session informations

				OutputSessionInfo(sb, token);
				OutputRolesInfo(sb, token);

				// Server informations

				OutputServerInfo(sb, false);

				// License Info

				OutputLicenseInfo(sb, false);

				// Queue group informations
				Queues.OutputQueueGroupsInfo(sb, true, token, lang, null);

				// Job Pool informations
				Queues.OutputJobPoolsInfo(sb, lang);

                // Queue Informations
				Queues.OutputQueuesInfo(sb, false, token, lang, CrystalQueueDetails.Compact);

				// Stat Collector Status
				OutputStatCollectorStatus(sb, true, token.Culture);

				// Same rule as for roles: without a queue or group, a restricted admin only gets
				// the GROUP_FILTER_REQUIRED warning.
				if (!AdminUserCanSeeEverything(token) && string.IsNullOrWhiteSpace(filter_queuegroup) && string.IsNullOrWhiteSpace(filter_queue))
				{ // Le queue ou le groupe doit être spécifié
					s_builder.WriteLine(sb, "<awd:stats>", 1);
					s_builder.WriteLine(sb, "<awd:warning code=\"GROUP_FILTER_REQUIRED\"/>", 2);
					s_builder.WriteLine(sb, "</awd:stats>", 1);
				}
				else if (Context.Statistics.IsReady)
				{ // Stats codes
					// Always false here, whereas the roles report reads
					// reports/count-distinct-users from the config.
					bool countDistinctUsers = false;

					// The list call below passes start, count and sort. The totals call passes 0,
					// 0, null and true, so paging never affects the totals.
					s_builder.Write(sb, "<awd:stats", 1);
					s_builder.WriteAttribute(sb, "generated", DateTime.Now);
					s_builder.WriteAttribute(sb, "generated-utc", DateTime.UtcNow);
					s_builder.WriteLine(sb, ">", 0);

					// Stats list
					s_builder.WriteLine(sb,
						Context.Statistics.ReportCodesByDateAsXML(
							dateFrom,
							dateTo,
							filter_queue, filter_queuegroup, queue_group1, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role,
							start, count, sort, false, countDistinctUsers),
						0);
					// Total stats
					s_builder.WriteLine(sb,
						Context.Statistics.ReportCodesByDateAsXML(
							dateFrom,
							dateTo,
							filter_queue, filter_queuegroup, queue_group1, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role,
							0, 0, null, true, countDistinctUsers),
						0);
					s_builder.WriteLine(sb, "</awd:stats>", 1);
				}

				OutputCostInfo(sb, token.Instance);

				// List filters
				Filters.OutputListFiltersInfo(sb, false, true, false, false, false, lang, false);

                string xml = s_builder.CloseResponse(sb);
                return xml;
			}
			catch (Exception e)
			{
				throw ReportError("AdminStatsListCodes," + date_from + "," + date_to + "," + filter_queue + "," + filter_queuegroup + "," + queue_group1 + ",...", e);
			}

		}

		/// <summary>Gets statistics informations about a specific subject</summary>
		/// <param name="session_id">The id of the session that is currently connected to the Web Server</param>
		/// <param name="server_id">The id of the server</param>
		/// <param name="group_id">The id of the group</param>
		/// <param name="queue_id">The id of the queue</param>
		/// <param name="filter_role">The role we are interested in</param>
		/// <param name="filter_user">The user for who we want the role(s) (authorities or user with format DOMAIN_NAME:USER_LORGIN)</param>
		/// <param name="date_from">The begining of the calculation interval</param>
		/// <param name="date_to">The end of the calculation interval</param>
		/// <param name="format">The output format (default 'xml')</param>
		/// <param name="fmt_args">Additional information use by the output format.</param>
		/// <returns>The result can be an XML structure containing the list of JobPool for which
		/// each element contains the informations about the target job pool,
		/// its configuration for the current server, the deploy status
		/// and the status informations about the job pool.</returns>
		public string AdminStatsGetInfo(
			[ParamDoc("The id of the session that is currently connected to the Web Server.", null)] string session_id,
			[ParamDoc("The Id of the server. When parameter '!' is given, this server is used.", "!")] string server_id,
			[ParamDoc("The Id of the target group or '*' for no groups.", "!")] string group_id,
			[ParamDoc("The Id of the target queue or '*' for no queues.", "!")] string queue_id,
			[ParamDoc("The role we are interested in.", null)] string filter_role,
			[ParamDoc("The user (authority id, or a user entry with form DOMAIN_NAME:USER_LOGIN).", ".*")] string filter_user,
			[ParamDoc("The start date of the calculation range.", null)] string date_from,
			[ParamDoc("The end date of the calculation range.", null)] string date_to,
			[ParamDoc("The format of the output.", "xml")] string format,
			[ParamDoc("Optional parameters to pass to the output formatter.", null)] string fmt_args)
		{
			return Queues.GetStatInfo(
				session_id, server_id, group_id, queue_id, filter_role, filter_user,
				date_from, date_to,
				format, fmt_args);
		}

		/// <summary>Gets statistics informations about a specific queue</summary>
		/// <param name="session_id">The id of the session that is currently connected to the Web Server</param>
		/// <param name="queue_id">The id of the queue</param>
		/// <param name="group_id">The id of the group</param>
		/// <param name="filter_role">The role we are interested in</param>
		/// <param name="date_from">The begining of the calculation interval</param>
		/// <param name="date_to">The end of the calculation interval</param>
		/// <returns>The result is an XML structure containing the list of queues for which
		/// each element contains the informations about the target queue,
		/// its configuration, the deploy status : servers on which the target queue is present and 
		/// the status informations about the queue.</returns>
		public string AdminQueuesGetStatInfo(
			[ParamDoc("The id of the session that is currently connected to the Web Server.", null)] string session_id,
			[ParamDoc("The Id of the target queue.", null)] string queue_id,
			[ParamDoc("The Id of the target group or * for no groups.", "!")] string group_id,
			[ParamDoc("The role we are interested in.", null)] string filter_role,
			[ParamDoc("The start date of the calculation range.", null)] string date_from,
			[ParamDoc("The end date of the calculation range.", null)] string date_to)
		{
			// No server id is passed, and the output format is always "xml".
			string res = Queues.GetStatInfo(session_id, null, group_id, queue_id, filter_role, null, date_from, date_to, "xml", null);

			return res;
		}

		/// <summary>Gets the DAT file for the specified queue</summary>
		/// <param name="session_id">The id of the session that is currently connected to the Web Server</param>
		/// <param name="queue_id">The id of the queue</param>
		/// <returns>The byte-array containing the content of the DAT file.</returns>
		public byte[] AdminQueuesDownloadDat(
			[ParamDoc("The id of the session that is currently connected to the Web Server.", null)] string session_id,
			[ParamDoc("The id of the target queue.", null)] string queue_id)
		{
			return Queues.DownloadDat(session_id, queue_id);
		}

		/// <summary>Gets the current stats</summary>
		/// <param name="session_id">The id of the session that is currently connected to the Web Server</param>
		/// <param name="queue_id">The id of the queue (must be null)</param>
		/// <param name="group_id">The id of the group to export (or '*' for no groups)</param>
		/// <param name="filter_role">The role by which to filter the result</param>
		/// <param name="date_from">The begining of the calculation interval</param>
		/// <param name="date_to">The end of the calculation interval</param>
		/// <param name="format">The format of the exported content: pdf</param>
		/// <param name="args">Optional arguments specific to the format option</param>
		/// <returns>The exported content as a byte array.</returns>
		public byte[] AdminQueuesExportStatInfo(
			[ParamDoc("The id of the session that is currently connected to the Web Server.", null)] string session_id,
			[ParamDoc("The queue id (optional).", "!")] string queue_id,
			[ParamDoc("The group id (optional).", "!")] string group_id,
			[ParamDoc("The role by which to filter the result.", "$ALL")] string filter_role,
			[ParamDoc("The start date of the range.", null)] string date_from,
			[ParamDoc("The end date of the range.", null)] string date_to,
			[ParamDoc("The format of the exported content.", "pdf")] string format,
			[ParamDoc("Optional arguments specific to the format option", null)] string args
		)
		{
			try
			{
				Token token = CheckSecurityIsAdmin(session_id, CrystalProducts.All);
				if ( Sioux.IsInfo ) Sioux.Info($"Crystal.AdminQueuesExportStatInfo({queue_id}, {group_id}, {filter_role}, {date_from}, {date_to}, {format}, {args}) by {token}");

				// Passing CheckSecurityIsAdmin is not enough to export. The caller also needs
				// $ROLE_STATS or $ROLE_ADMINSYSTEM, or must be the SYSTEMAUTH authority. A refusal
				// is thrown with the localized denial message and then wrapped by ReportError in
				// the catch.
				if (!Context.Filters.CheckRole(token, "$ROLE_STATS") && !Context.Filters.CheckRole(token, "$ROLE_ADMINSYSTEM") && token.AuthorityId != "SYSTEMAUTH")
				{
					if ( Sioux.IsInfo ) Sioux.Info($"User: '{token.FullName}' does not have the role: '$ROLE_STATS' or '$ROLE_ADMINSYSTEM' in order to access: '$AdminQueuesExportStatInfo'.");
					WmlLanguagePack lang = WmlMessages.CurrentApplication.GetLanguagePack(token?.Culture, false);
					throw new InvalidOperationException(lang.GetMessage("security/access/denied"));
				}

                // Exact, case-sensitive comparison: only "pdf" is accepted, so "PDF" or null
                // raises NotSupportedException.
                if (format != "pdf") throw new NotSupportedException("Specified format is not supported");

                // The dates stay at default unless both bounds are given below, so a single bound
                // applies no date range at all.
                var query = new ExportQuery
                {
                    Source = ExportSource.Stats,
                    Format = ExportFormat.Pdf,
                    DateFrom = default,
                    DateTo = default,
                    Target = ExportTarget.Download,
                    Token = token,
                };
                query["session_id"] = session_id.ToString();
                // Null or empty filters are left out of the query rather than stored as empty
                // values.
                if (!string.IsNullOrEmpty(queue_id))
                {
                    query["queue"] = queue_id;
                }
                if (!string.IsNullOrEmpty(group_id))
                {
                    query["queuegroup"] = group_id;
                }
                if (!string.IsNullOrEmpty(filter_role))
                {
                    query["role"] = filter_role;
                }

                // Both bounds are required. Only the upper bound goes through KTL.Time2359 after
                // parsing.
                if (!string.IsNullOrEmpty(date_from) && !string.IsNullOrEmpty(date_to))
                {
                    KTL.Date2FromTo(date_from, date_to, DateTime.Now, true, out var dtFrom, out var dtTo);
                    dtTo = KTL.Time2359(dtTo);
                    query.DateFrom = dtFrom;
                    query.DateTo = dtTo;
                }

                // No cancellation: the export runs to completion once started.
                var ct = CancellationToken.None;

                var exportMgr = new ExportManager(Context);
                return ToBytes(exportMgr.Export(query, ct));
			}
			catch (Exception e)
			{
				throw ReportError("AdminQueuesExportStatInfo," + queue_id + "," + group_id + "," + filter_role + "," + date_from + "," + date_to + "," + format + "," + args, e);
			}
		}

		/// <summary>Gets the blank informations of a new queue allowing all information to be filled before creating it.</summary>
		/// <param name="session_id">The id of the session that is currently connected to the Web Server</param>
		/// <param name="shared">The shared name of the target queue</param>
		/// <param name="group">The group id where the queue should be created (if null or empty, the created queue will be defined at Server level)</param>
		public string AdminQueuesGetCreateInfo(
			[ParamDoc("The id of the session that is currently connected to the Web Server.", null)] string session_id,
			[ParamDoc("The shared name of the target queue.", null)] string shared,
			[ParamDoc("The group name where the queue should be created.", null)] string group)
		{
			return Queues.GetCreateInfo(session_id, shared, group);
		}

		/// <summary>
		/// Gets the blank informations of a new Universal Queue allowing all information to be filled before creating it.
		/// </summary>
		public string AdminQueuesGetCreateUniversalInfo(
			[ParamDoc("The id of the session that is currently connected to the Web Server.", null)] string session_id,
			[ParamDoc("The group name where the queue should be created.", null)] string group)
		{
			return Queues.GetCreateUniversalInfo(session_id, group);
		}

		/// <summary>
		/// The infos of a netmon WD job queue based on an existing win spool queue
		/// </summary>
		/// <param name="session_id">The active session id.</param>
		/// <param name="winQueueId">The win print queue id on which to base for the new netmon job queue.</param>
		/// <returns>The creation informations of the new netmon job queue.</returns>
		public string AdminQueuesGetCreateNetMonInfo(
			[ParamDoc("The id of the session that is currently connected to the Web Server.", null)] string session_id,
			[ParamDoc("The Windows print queue id on which to base for the new netmon job queue.", null)] string winQueueId)
		{
			string res = Queues.GetCreateNetMonInfo(session_id, winQueueId);

			return res;
		}

		/// <summary>
		/// Retourne les liens entre les files PrintSvr (File d'attente et file PrintServer)
		/// </summary>
		public string AdminWizardGetFIMAssociation(
			[ParamDoc("The id of the session that is currently connected to the Web Server.", null)] string session_id)
		{
			return Queues.GetFIMAssociation(session_id);
		}

		/// <summary>
		/// Create some Watchdoc queues from given PrintSvr queues
		/// </summary>
		public void AdminWizardCreateQueuesFromFIMs(
			[ParamDoc("The id of the session that is currently connected to the Web Server.", null)] string session_id,
			[ParamDoc("The list of FIMs queues pair to create.", null)] string toCreate)
		{
			Queues.CreateQueuesFromFIMs(session_id, toCreate);
		}

		/// <summary>Gets the blank informations of a new group allowing all information to be filled before creating it.</summary>
		/// <param name="session_id">The id of the session that is currently connected to the Web Server</param>
		public string AdminQueuesGetCreateGroupInfo(
			[ParamDoc("The id of the session that is currently connected to the Web Server.", null)] string session_id)
		{
			return Queues.GetCreateGroupInfo(session_id);
		}

		/// <summary>Le Path complet du groupe est celui stocker dans l'attribut AbsPath de level top</summary>
		public void AdminQueuesUpdateInfo(
			[ParamDoc("The id of the session that is currently connected to the Web Server.", null)] string session_id,
			[ParamDoc("The id of the queue to update.", null)] string id,
			[ParamDoc("The new information about the queue.", null)] string xml)
		{
			Queues.UpdateInfo(session_id, id, xml);
		}

		/// <summary>Updates an existing group</summary>
		/// <param name="session_id">The id of the session that is currently connected to the Web Server</param>
		/// <param name="id">The id (the complete absolute path) of the group to update</param>
		/// <param name="xml">The new configuration of the group</param>
		public void AdminQueuesUpdateGroupInfo(
			[ParamDoc("The id of the session that is currently connected to the Web Server.", null)] string session_id,
			[ParamDoc("The group id to update.", null)] string id,
			[ParamDoc("The new information about the group.", null)] string xml)
		{
			Queues.UpdateGroupInfo(session_id, id, xml);
		}

		/// <summary>Updates an existing server</summary>
		/// <param name="session_id">The id of the session that is currently connected to the Web Server</param>
		/// <param name="id">The id of the server to update</param>
		/// <param name="xml">The new configuration of the server</param>
		public void AdminServerUpdateInfo(
			[ParamDoc("The id of the session that is currently connected to the Web Server.", null)] string session_id,
			[ParamDoc("The server id to update.", null)] string id,
			[ParamDoc("The new informations about the server.", null)] string xml)
		{
			Queues.UpdateServerInfo(session_id, id, xml);
		}

		/// <summary>Updates the cost infos of an existing queue</summary>
		/// <param name="session_id">The id of the session that is currently connected to the Web Server</param>
		/// <param name="id">The id of the queue to update</param>
		/// <param name="xml">The new cost information about the queue</param>
		public void AdminQueuesUpdateCostInfo(
			[ParamDoc("The id of the session that is currently connected to the Web Server.", null)] string session_id,
			[ParamDoc("The queue id to update.", null)] string id,
			[ParamDoc("The new cost information about the queue.", null)] string xml)
		{
			Queues.UpdateCostInfo(session_id, id, xml);
		}

		/// <summary>Updates the cost infos of an existing group</summary>
		/// <param name="session_id">The id of the session that is currently connected to the Web Server</param>
		/// <param name="id">The id of the group to update</param>
		/// <param name="xml">The new cost informations about the group</param>
		public void AdminQueuesUpdateGroupCostInfo(
			[ParamDoc("The id of the session that is currently connected to the Web Server.", null)] string session_id,
			[ParamDoc("The group id to update.", null)] string id,
			[ParamDoc("The new cost informations about the group.", null)] string xml)
		{
			Queues.UpdateGroupCostInfo(session_id, id, xml);
		}

		/// <summary>removes an existing group</summary>
		/// <param name="session_id">The id of the session that is currently connected to the Web Server</param>
		/// <param name="id">The id (the complete absolute path) of the group that has to be deleted</param>
		public void AdminQueuesDeleteGroup(
			[ParamDoc("The id of the session that is currently connected to the Web Server.", null)] string session_id,
			[ParamDoc("The group id to delete.", null)] string id)
		{
			Queues.DeleteGroup(session_id, id);
		}

		/// <summary>removes an existing queue</summary>
		public void AdminQueuesDelete(
			[ParamDoc("The id of the session that is currently connected to the Web Server.", null)] string session_id,
			[ParamDoc("The queue id to delete.", null)] string queueId,
			[ParamDoc("Indicates if the delete action should convert the target queue to an external queue.", "no")] bool convertToExternal,
			[ParamDoc("Indicates that the target queue should also delete the queue's statistics.", "no")] bool clearStats)
		{
			Queues.Delete(session_id, queueId, convertToExternal, clearStats);
		}

		/// <summary>creates a new queue</summary>
		/// <param name="session_id">The id of the session that is currently connected to the Web Server</param>
		/// <param name="id">The id of the queue to create (all informations of the queue are set in the xml)</param>
		/// <param name="infos">The informations about the queue to create</param>
		public void AdminQueuesCreate(
			[ParamDoc("The id of the session that is currently connected to the Web Server.", null)] string session_id,
			[ParamDoc("The queue id of the Queue to create.", null)] string id,
			[ParamDoc("The informations of the Queue to create.", null)] string infos)
		{
			Queues.Create(session_id, id, infos);
		}

		/// <summary>Creates a NetMon queue</summary>
		/// <returns>An xml document containing the result of creating the queue + informations about queue plus resut of the detect operation</returns>
		public string AdminQueuesCreateNetMon(
			[ParamDoc("The id of the session that is currently connected to the Web Server.", null)] string session_id,
			[ParamDoc("The id of the Queue to create.", null)] string id,
			[ParamDoc("The informations about the queue to create", null)] string infos)
		{
			string s = Queues.CreateNetMon(session_id, id, infos);

			return s;
		}
		/// <summary>
		/// Creato a list of netmon queue from a csv file
		/// </summary>
		/// <param name="session_id">The session id</param>
		/// <param name="csv">The csv raw contents</param>
		/// <param name="csvTarget">Indicate where the csv content should be saved, "local" means local data directory, other value mean a filename</param>
		/// <param name="returnReport">Indicate if the method should return a detailled xml report about the process</param>
		/// <returns>A detailled xml report about the process</returns>
		public string AdminQueuesCreateNetMonFromCsv(
			[ParamDoc("The id of the session that is currently connected to the Web Server.", null)] string session_id,
			[ParamDoc("A byte array of the CSV content.", null)] byte[] csv,
			[ParamDoc("The upload target to use.", null)] string csvTarget,
			[ParamDoc("Specify if a report should be returned after the call.", null)] bool returnReport)
		{
			// Byte-array overload; the string overload below forwards to the matching Queues
			// overload with the same arguments.
			string res = Queues.CreateNetMonFromCsv(session_id, csv, csvTarget, returnReport);
			return res;
		}

		/// <summary>
		/// Creato a list of netmon queue from a csv file
		/// </summary>
		/// <param name="session_id">The session id</param>
		/// <param name="csv">The csv raw contents</param>
		/// <param name="csvTarget">Indicate where the csv content should be saved, "local" means local data directory, other value mean a filename</param>
		/// <param name="returnReport">Indicate if the method should return a detailed xml report about the process</param>
		/// <returns>A detailled xml report about the process</returns>
		public string AdminQueuesCreateNetMonFromCsv(
			[ParamDoc("The id of the session that is currently connected to the Web Server.", null)] string session_id,
			[ParamDoc("The CSV content.", null)] string csv,
			[ParamDoc("The upload target to use.", null)] string csvTarget,
			[ParamDoc("Specify if a report should be returned after the call.", null)] bool returnReport)
		{
			string res = Queues.CreateNetMonFromCsv(session_id, csv, csvTarget, returnReport);
			return res;
		}

		/// <summary>Create or update a SNMP queues (from SMNPv1, SNMPv2c or SNMPv3) given addresses or ip range.</summary>
		/// <returns>An xml document containing the result of the operation.</returns>
		[SuppressMessage("ReSharper", "StringLiteralTypo")]
		public string AdminQueuesCreateOrUpdateNetMonFromAddress(
			[ParamDoc("The id of the session that is currently connected to the Web Server.", null)] string session_id,
			[ParamDoc("The host address(es) (required). Support network address for SNMPv1 SNMPv2c and host addresses for SNMPv3.", null)] string address,
			[ParamDoc("The identifier to use for the created queue (optional).", "Auto-generated")] string id,
			[ParamDoc("The SNMP credential to use.", null)] string snmpKey,
			[ParamDoc("The group in which the queue should be created", null)] string group,
			[ParamDoc("The geosite in which the queue should be created", null)] string geosite)
		{
			string res = Queues.CreateOrUpdateNetMonFromAddress(session_id, address, id, snmpKey, group, geosite);
			return res;
		}

        /// <summary>Run the repair operation on a targeted queue.</summary>
        /// <param name="session_id">The id of the session that is currently connected to the Web Server</param>
        /// <param name="id">The id of the queue.</param>
        /// <returns>True if the call was successfull (no exception), false otherwise.</returns>
	    public bool AdminQueuesRepair(
            [ParamDoc("The id of the session that is currently connected to the Web Server.", null)] string session_id,
            [ParamDoc("The id of the queue to repair.", null)] string id)
	    {
	        return Queues.RepairQueue(session_id, id);
	    }

        /// <summary>Updates a NetMon queue</summary>
        /// <param name="session_id">The id of the session that is currently connected to the Web Server</param>
        /// <param name="id">The id of the queue (all informations of the queue are set in the xml)</param>
        /// <param name="target">The printer target ip address</param>
        /// <param name="command">The Data-Driven Raw printer language</param>
        /// <param name="batch">Specify if the redirection information should be set manually as netmon skip detection.</param>
        /// <returns>True if succesful, an exception is thrown if an error occured</returns>
	    public bool AdminQueuesUpdateRedirectionTargets(
            [ParamDoc("The id of the session that is currently connected to the Web Server.", null)] string session_id,
            [ParamDoc("The id of the queue to repair.", null)] string id,
            [ParamDoc("The target printer address.", "address of the target printer.")] string target,
            [ParamDoc("The Data-Driven RAW printer language to send to the printer.", "command language to send to the printer.")] string command,
            [ParamDoc("Specify if the redirection information should be set manually as netmon skip detection.", null)] bool batch)
	    {
	        return Queues.UpdateRedirectionTargets(session_id, id, target, command, batch);
	    }

		/// <summary>creates a new group</summary>
		/// <param name="session_id">The id of the session that is currently connected to the Web Server</param>
		/// <param name="infos">The informations about the group to create</param>
		/// <returns>The id of the new group</returns>
		public string AdminQueuesCreateGroup(
			[ParamDoc("The id of the session that is currently connected to the Web Server.", null)] string session_id,
			[ParamDoc("The informations about the group to create.", null)] string infos)
		{
			return Queues.CreateGroup(session_id, infos);
		}

		/// <summary>Clone proprietes from an existing group to a new one</summary>
		/// <param name="session_id">The id of the session tht is currently connected to the Web server</param>
		/// <param name="parent_group">The absolute path of the parent group where the new is created</param>
		/// <param name="group_id">The id of the group to create too clone</param>
		/// <param name="group_name">The name of the new group to create</param>
		/// <param name="group_description">The description of the new group to create</param>
		/// <returns>Nothing. An exception is thrown if an error occured</returns>
		public string AdminQueuesCloneGroup(
			[ParamDoc("The id of the session that is currently connected to the Web Server.", null)] string session_id,
			[ParamDoc("The parent's absolute path.", null)] string parent_group,
			[ParamDoc("The group id to clone.", null)] string group_id,
			[ParamDoc("The proposed group name.", null)] string group_name,
			[ParamDoc("The proposed group description.", null)] string group_description)
		{
			// The only difference from AdminQueuesDuplicateGroup is the final flag, true here and
			// false there.
			return Queues.CloneGroup(session_id, parent_group, group_id, group_name, group_description, true);
		}

		/// <summary>Duplicate an existing group</summary>
		/// <param name="session_id">session id</param>
		/// <param name="parent_group">The absolute path of the parent group</param>
		/// <param name="group_id">The id of the group to duplicate</param>
		/// <param name="group_name">The name of the new group to create</param>
		/// <param name="group_description">The description of the new group</param>
		/// <returns>Nothing. An exception is thrown if an erro is found</returns>
		public string AdminQueuesDuplicateGroup(
			[ParamDoc("The id of the session that is currently connected to the Web Server.", null)] string session_id,
			[ParamDoc("The parent's absolute path.", null)] string parent_group,
			[ParamDoc("The group id to duplicate.", null)] string group_id,
			[ParamDoc("The proposed group name.", null)] string group_name,
			[ParamDoc("The proposed group description.", null)] string group_description)
		{
			// Same call as AdminQueuesCloneGroup, with the final flag false.
			return Queues.CloneGroup(session_id, parent_group, group_id, group_name, group_description, false);
		}

		/// <summary>updates the pricing informations of a server</summary>
		/// <param name="session_id">The id of the session that is currently connected to the Web Server</param>
		/// <param name="id">The id of the server to update</param>
		/// <param name="xml">The new pricing informations of the server</param>
		public void AdminQueuesUpdateServerPricingInfo(
			[ParamDoc("The id of the session that is currently connected to the Web Server.", null)] string session_id,
			[ParamDoc("The server id to update.", null)] string id,
			[ParamDoc("The new pricing information for this server.", null)] string xml)
		{
			Queues.UpdateServerPricingInfo(session_id, id, xml);
		}

		/// <summary>Forces the reboot of the WinSpool process on the given server</summary>
		/// <param name="session_id">The id of the session that is currently connected to the Web Server</param>
		public void AdminDevicesForceReboot(
			[ParamDoc("The id of the session that is currently connected to the Web Server.", null)] string session_id)
		{
			try
			{
				Token token = CheckSecurityIsAdmin(session_id, CrystalProducts.All);
				if ( Sioux.IsInfo ) Sioux.Info($"AdminDevicesForceReboot() by {token}");

				// Envoie un 'Audit' EventLog
				try
				{
					// The audit entry is written before the reboot so the request is recorded even
					// if the reboot throws. A failure to write the event log is swallowed and does
					// not block the reboot.
					Sioux.EventLog($"The user {token} has requested a forced spooler reboot. All queues will be restarted!", EventLogEntryType.SuccessAudit);
				}
				catch
				{
				}

				// The spooler is flagged online and the audit line is written only after
				// Context.Reboot returns. An exception from the reboot leaves the flag untouched
				// and goes to ReportError.
				Context.Reboot(null);
				Context.StatusFlags.SpoolerIsOnline = true;
				Sioux.Audit($"A spooler reboot was requested by {token}", false);
			}
			catch (Exception e)
			{
				throw ReportError("AdminDevicesForceReboot", e);
			}
		}

        /// <summary>
        /// List detected and manually inserted devices.
        /// </summary>
        /// <param name="session_id">The id of the session that is currently connected to the Web Server</param>
        /// <param name="mode">Default or Smart, default if default</param>
        /// <param name="filter_smart">filter between 'online', 'offline' and 'unknown' printers. Use null to retrieve all printers</param>
        /// <param name="filter_name">The name by which to filter the result. Possible wildcard</param>
        /// <param name="filter_location">The location by which to filter the result. Possible wildcard</param>
        /// <param name="filter_description">The description by which to filter the result. Possible wildcard</param>
        /// <param name="filter_brand">The brand by which to filter the result. Possible wildcard (devices vendor)</param>
        /// <param name="filter_driver">The driver by which to filter the result. Possible wildcard</param>
        /// <param name="filter_ip">The Ip by which to filter the result. Possible wildcard</param>
        /// <param name="start">The index of the fisrt device to return</param>
        /// <param name="count">The number of device to return</param>
        /// <returns>The list of devices.</returns>
		public string AdminAllDevicesList(
			[ParamDoc("The id of the session that is currently connected to the Web Server.", null)] string session_id,
			[ParamDoc("The display mode of the list of devices ('default' or 'smart')", null)] string mode,
			[ParamDoc("The 'smart-mode' of the device: 'online', 'offline' or 'unknown", null)] string filter_smart,
			[ParamDoc("The name of the device by which to filter (possible wildcard).", null)] string filter_name,
			[ParamDoc("The location of the device by which to filter (possible wildcard).", null)] string filter_location,
			[ParamDoc("The description of the device by which to filter (possible wildcard).", null)] string filter_description,
			[ParamDoc("The brand of the device by which to filter (possible wildcard).", null)] string filter_brand,
			[ParamDoc("The driver of the device by which to filter (possible wildcard).", null)] string filter_driver,
			[ParamDoc("The IP of the device by which to filter (possible wildcard).", null)] string filter_ip,
			[ParamDoc("The index of the item from which to start listing.", "0")] int start,
			[ParamDoc("The number of items to return.", "inf")] int count)
		{
		    return Queues.DevicesList(session_id, mode, filter_smart, filter_name, filter_location, filter_description, filter_brand, filter_driver, filter_ip, start, count);
		}

		/// <summary>Exports the list of devices</summary>
		/// <param name="session_id">The id of the session that is currently connected to the Web Server</param>
		/// <param name="filter_device">The name by which to filter the result. Possible wildcard</param>
		/// <param name="filter_brand">The brand by which to filter the result. Possible wildcard (devices vendor)</param>
		/// <param name="filter_driver">The driver by which to filter the result. Possible wildcard</param>
		/// <param name="sort">The sorting order of the listed devices</param>
		/// <param name="exportTarget">The type of the export target.</param>
		/// <param name="targetParam">The parameters depending of the type of the export</param>
		/// <param name="exportFormat">The format that should be used for the export</param>
		/// <param name="formatParam">The parameters of the export format</param>
        /// <returns>The exported content as a byte array.</returns>
        public byte[] AdminDevicesExport(
            [ParamDoc("The id of the session that is currently connected to the Web Server.", null)] string session_id,
            [ParamDoc("The name of the device by which to filter (possible wildcard).", null)] string filter_device,
            [ParamDoc("The brand of the device by which to filter (possible wildcard).", null)] string filter_brand,
            [ParamDoc("The driver of the device by which to filter (possible wildcard).", null)] string filter_driver,
            [ParamDoc("The sorting order.", null)] string sort,
            [ParamDoc("The export target type.", null)] string exportTarget,
            [ParamDoc("The export target parameters (depending of the exportTarget).", null)] string targetParam,
            [ParamDoc("The export format.", null)] string exportFormat,
            [ParamDoc("The export format parameters", null)] string formatParam)
		{
		    return Queues.DevicesListExport(session_id, filter_device, filter_brand, filter_driver, sort, exportTarget, targetParam, exportFormat, formatParam);
		}

		/// <summary> Share the printer in the input parameter: 'printer', with the name in input 'sharename'</summary>
		/// <param name="session_id">The id of the session that is currently connected to the Web Server</param>
		/// <param name="printer">The name of the printer you wanna share </param>
		/// <param name="sharename">The name you wanna give to the printer when its shared</param>
		public void AdminDeviceShare(
			[ParamDoc("The id of the session that is currently connected to the Web Server.", null)] string session_id,
			[ParamDoc("The id of the printer to share.", null)] string printer,
			[ParamDoc("The sharename to use for this printer.", null)] string sharename)
		{
		    Queues.DeviceShare(session_id, printer, sharename);
		}

		/// <summary>Gets the config for the specified Job Pool</summary>
		/// <param name="session_id">The id of the session that is currently connected to the Web Server</param>
		/// <param name="id">The id of the Job Pool</param>
		/// <returns>The config associated with the specified Job Pool</returns>
		public string AdminJobPoolsGetInfo(
			[ParamDoc("The id of the session that is currently connected to the Web Server.", null)] string session_id,
			[ParamDoc("The xml name of the job pool.", null)] string id)
		{
			try
			{
				Token token = CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				if ( Sioux.IsVerbose ) Sioux.Verbose($"Crystal.AdminJobPoolsGetInfo({id}) by {token}");

				bool product = CheckProductFamily(CrystalProducts.All);
				string culture = token.Culture;
				JobPool jobPool = null;
				// A null or empty id means no pool: the response then holds an empty job-pool
				// config plus the list of all pools. An id that does not match raises
				// ArgumentException.
				if (!string.IsNullOrEmpty(id))
				{
					jobPool = Context.GetJobPool(id, false);
					if (jobPool == null)
						throw new ArgumentException("The Job Pool '" + id + "' does not exist on this server", nameof(id));
				}

				WmlLanguagePack lang = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false);

				StringBuilder sb = s_builder.OpenResponse();

				// Session informations

				OutputSessionInfo(sb, token);
				OutputRolesInfo(sb, token);

				// Server informations

				OutputServerInfo(sb, false);

				// License Info

				OutputLicenseInfo(sb, false);

				if (jobPool == null)
				{ // Job Pools
					s_builder.Write(sb, "<awd:config>", 1);
					// All jobPool infos
					sb.Append("<job-pool />");
					s_builder.WriteLine(sb, "</awd:config>", 1);

					Queues.OutputJobPoolsInfo(sb, lang);
				}
				else
				{ // Job Pool informations
					Queues.OutputJobPoolInfo(sb, jobPool, lang);

					// Config
					s_builder.Write(sb, "<awd:config>", 1);
					// The pool configuration is embedded as raw XML inside awd:config.
					sb.Append(jobPool.ConfigPool.OuterXml);
					s_builder.WriteLine(sb, "</awd:config>", 1);

					// Get the job queues
					var jobQueues = jobPool.GetMembers();
					// Get the Source job queues informations
					s_builder.WriteLine(sb, "<awd:sources>", 1);
					// Each member queue is written with CrystalQueueDetails.All, so this response
					// can grow with the number of queues in the pool.
					foreach (var jq in jobQueues)
					{
						Queues.OutputQueueInfo(
							sb,
							jq,
							true,
							false,
							null,
							lang,
							CrystalQueueDetails.All);
					}
					s_builder.WriteLine(sb, "</awd:sources>", 1);
					// Get the peers if peer-to-peer remoting is specified
					if (jobPool.RemoteQueueMode == "PEER2PEER")
					{
						// Only reached when RemoteQueueMode equals "PEER2PEER" exactly (ordinal,
						// case-sensitive). Every matching server is listed as a self-closing
						// awd:server element.
						s_builder.WriteLine(sb, "<awd:peers>", 1);
						foreach (IServerView server in jobPool.GetMatchingServers())
						{
							s_builder.Write(sb, "<awd:server", 2)
								.WriteAttribute(sb, "id", server.Id)
								.WriteAttribute(sb, "guid", server.Guid)
								.WriteAttribute(sb, "name", server.Name)
								.WriteAttribute(sb, "version", server.Version)
								.WriteAttribute(sb, "dns", server.Dns)
								.WriteAttribute(sb, "dns-alias", server.DnsAlias)
								.WriteAttribute(sb, "public-address", server.PublicAddress)
								.WriteAttribute(sb, "tags", TagEvaluator.CombineTags(server.Tags, false))
								.WriteAttribute(sb, "geosite-id", server.GeoSite)
								.WriteLine(sb, "/>");
						}
						s_builder.WriteLine(sb, "</awd:peers>", 1);
					}
				}
				// Queue group informations
				Queues.OutputQueueGroupsInfo(sb, true, token, lang, null);

				//Directories
				Directories.OutputListDirectoriesInfo(sb, false);

				string xml = s_builder.CloseResponse(sb);
				return xml;

			}
			catch (Exception e)
			{
				throw ReportError("Crystal.AdminJobPoolsGetInfo," + id, e);
			}

		}

		/// <summary>Updates an existing Job Pool</summary>
		/// <param name="session_id">The session identifier.</param>
		/// <param name="id">The id of the Job Pool to update</param>
		/// <param name="xml">The new config for the Job Pool</param>
		public void AdminJobPoolsUpdateInfo(
			[ParamDoc("The id of the session that is currently connected to the Web Server.", null)] string session_id,
			[ParamDoc("The xml name of the job pool.", null)] string id,
			[ParamDoc("The new xml configuration of the job pool.", null)] string xml)
		{
			try
			{
				// The id must not be null and the new configuration must not be null or empty,
				// both checked before the session is verified.
				Contract.NotNull(id, nameof(id));
				Contract.NotNullOrEmpty(xml, nameof(xml));

				Token token = CheckSecurityIsAdmin(session_id, CrystalProducts.All);
				if (Sioux.IsInfo) Sioux.Info($"Crystal.AdminJobPoolsUpdateInfo({id}) by {token}");

				// The id is validated before it is spliced into the XPath predicate below.
				KTL.CheckIsValidXmlId(id);

				var pool = Context.GetJobPool(id, false);
				if (pool == null)
				{
					// The pool is not loaded, so its config node is looked up and created when
					// absent. The lookup is repeated after creation so that config wraps the new
					// node.
					var config = Context.ConfigJobPools.GetConfigNode("job-pool[@id='" + id + "']");

					if (!config.Exists)
					{
						// Initialiser le document.
						XmlNode jobPoolsNode = Context.ConfigJobPools.CreateNode("job-pool");
						KTL.SetAttribute(jobPoolsNode, "id", id);
						config = Context.ConfigJobPools.GetConfigNode("job-pool[@id='" + id + "']");
					}

					pool = new JobPool(Context, config);
					// A new pool starts at item version 1 with fresh identifiers. It is added to
					// Context.JobPools only after SetConfig returns, so a throwing SetConfig
					// leaves nothing registered.
					pool.SetConfig(xml, Guid.NewGuid().ToString(), 1, null, DateTime.Now, DateTime.UtcNow, Guid.NewGuid().ToString());
					Context.JobPools[id] = pool;
				}
				else
				{
					// An existing pool keeps its first identifier (null is passed) and its version
					// goes up by one, for example ItemVersion 4 becomes 5.
					pool.SetConfig(xml, null, pool.ItemVersion + 1, null, DateTime.Now, DateTime.UtcNow, Guid.NewGuid().ToString());
				}

				// Servers are notified of the change before the configuration is saved. A failure
				// in either step is reported through the catch.
				Context.Server.ConfigHasChanged("job-pools");

				Config.Save();
			}
			catch (Exception e)
			{
				throw ReportError("Crystal.AdminJobPoolsUpdateInfo," + id + ",...", e);
			}

		}

		/// <summary>Remove a Job Pool</summary>
		/// <param name="session_id">The id of the session that is currently connected to the Web Server</param>
		/// <param name="id">The id of the Job Pool to delete</param>
		/// <param name="force">Not used.</param>
		public bool AdminJobPoolsDelete(
			[ParamDoc("The id of the session that is currently connected to the Web Server.", null)] string session_id,
			[ParamDoc("The id of the Job Pool to delete.", null)] string id,
			[ParamDoc("Indicates if the associated queues should also be deleted.", null)] bool force)
		{
			try
			{
				Contract.NotNull(id, nameof(id));
				// The id must not be null, checked before the session is verified.
				Token token = CheckSecurityIsAdmin(session_id, CrystalProducts.All);
				if (Sioux.IsInfo) Sioux.Info($"Crystal.AdminJobPoolsDelete({id},{force}) by {token}");

				KTL.CheckIsValidXmlId(id);

				JobPool pool = Context.GetJobPool(id, false);
				// Deleting a missing pool is not an error: the call returns false, so repeated
				// deletes are harmless.
				if (pool == null)
				{
					if ( Sioux.IsDebug ) Sioux.Debug($"Job pool '{id}' does not exist or has already been deleted");
					return false;
				}

				// The pool is removed from the in-memory map before its XML. If removal fails,
				// false is returned and the config node is left in place.
				if (!Context.JobPools.Remove(id))
					return false;

				// The pool's config node is detached from its parent so that the save below drops
				// it. A pool without a node is still removed from the map.
				XmlNode toRemove = pool.ConfigPool.Node;

				if (toRemove != null)
					toRemove.ParentNode.RemoveChild(toRemove);

				Context.Server.ConfigHasChanged("job-pools");

				Config.Save();
				return true;
			}
			catch (Exception e)
			{
				throw ReportError("AdminJobPoolsDelete," + id + ",...", e);
			}
		}

		/// <summary>Gets the configuration for the custom stats</summary>
		/// <param name="session_id">The id of the session that is currently connected to the Web Server</param>
		/// <returns>The xml configuration of the customer stats nodes containing each custom stat</returns>
		public string AdminStatsGetConfig(
			[ParamDoc("The id of the session that is currently connected to the Web Server.", null)] string session_id)
		{
			try
			{
				Token token = CheckSecurityIsAdmin(session_id, CrystalProducts.All);
				if ( Sioux.IsVerbose ) Sioux.Verbose($"AdminStatsGetConfig() by {token}");

				XmlNode node = Context.GetConfigNode("stats").Node;
				// Only the tool account receives the raw stats node. Every other admin gets a copy
				// with descendant passwords censored.
				XmlNode result = (token.Account == SystemAuthority.ToolAccount) ? node : Context.SecureConfig.GetDescendantsPasswordCensoredNode(node);

				StringBuilder sb = s_builder.OpenResponse();

				// The stats config comes first in the response, ahead of the status, session,
				// server and license blocks.
				sb.Append(result.OuterXml);

				// Stat Collector Status
				OutputStatCollectorStatus(sb, true, token.Culture);

				// Session informations
				OutputSessionInfo(sb, token);
				OutputRolesInfo(sb, token);

				// Server informations
				OutputServerInfo(sb, false);

				// License Info
				OutputLicenseInfo(sb, false);

				string xml = s_builder.CloseResponse(sb);
				return xml;
			}
			catch (Exception e)
			{
				throw ReportError("AdminStatsGetConfig", e);
			}
		}

		#endregion

		#region Class methods...

        /// <summary>Outputs the status of the stat collector to the specified StringBuilder</summary>
        /// <param name="sb">The StringBuilder to put the XML into.</param>
        /// <param name="extended">Flag indicating if detailed status informations must be included.</param>
        /// <param name="culture">The culture used for the localized status messages.</param>
        public void OutputStatCollectorStatus(StringBuilder sb, bool extended, string culture)
        {
			StatCollector statCollector = Context.Statistics;

			// Every element below sits inside awd:status id="stats". The extended flag adds the
			// counters, replication, migration, storage and metadata details.
			s_builder.WriteLine(sb, "<awd:status id=\"stats\">", 2);
            s_builder.WriteTextNode(sb, "stats-enabled", statCollector.IsEnabled, 3);
            s_builder.WriteTextNode(sb, "stats-active", statCollector.IsReady, 3);
			s_builder.WriteTextNode(sb, "stats-is-aggregate", statCollector.IsAggregateStats, 3);
			// The version is only written when known, as the integer value of the enum.
			if (statCollector.DatabaseVersion != StatDbVersion.VersionUnknown)
			{ // Database Version
				s_builder.WriteTextNode(sb, "database-version", (int)statCollector.DatabaseVersion, 3);
			}
			s_builder.WriteTextNode(sb, "server-type", statCollector.ServerType.ToString(), 3);

			if (statCollector.ServerVersion != null)
			{ // Server Version
				s_builder.WriteTextNode(sb, "server-version", statCollector.ServerVersion, 3);
			}

			if (statCollector.ServerEdition != null)
			{ // Database Edition
				s_builder.WriteTextNode(sb, "server-edition", statCollector.ServerEdition, 3);
			}

			if (statCollector.ServerDriver != null)
			{ // Database Driver
				s_builder.WriteTextNode(sb, "server-driver", statCollector.ServerDriver, 3);
			}

			// The last error and the flags below are only written when set, so a reader must treat
			// a missing element as false.
			if (statCollector.LastErrorMessage != null)
			{ // Error message
				s_builder.WriteTextNode(sb, "last-error", statCollector.LastErrorMessage, 3);
			}

			if (statCollector.IsReadOnly)
			{ // Read-only database
				s_builder.WriteTextNode(sb, "db-readonly", true, 3);
			}
			if (statCollector.IsServerDeprecated)
			{ // Deprecated server
				s_builder.WriteTextNode(sb, "server-deprecated", true, 3);
			}

			if (extended)
			{ // Detailed status
				s_builder.WriteTextNode(sb, "queries-count", statCollector.RequestsCount, 3);
				s_builder.WriteTextNode(sb, "failures-count", statCollector.FailuresCount, 3);
				s_builder.WriteTextNode(sb, "freezes-count", statCollector.FreezesCount, 3);
				// Durations are in seconds, rounded to three decimals with midpoints away from
				// zero, for example 12.34567 gives 12.346.
				s_builder.WriteTextNode(sb, "freezes-duration", Math.Round(statCollector.FreezesDuration.TotalSeconds, 3, MidpointRounding.AwayFromZero), 3);
				s_builder.WriteTextNode(sb, "total-duration", Math.Round(statCollector.TotalDuration.TotalSeconds, 3, MidpointRounding.AwayFromZero), 3);

				// Replication details appear only when replication is enabled. While it runs, its
				// status is shown; otherwise the next-run countdown and the last error are shown.
				if (statCollector.IsDataReplicationEnabled)
				{ // Data replication is available
					s_builder.WriteTextNode(sb, "replication-enabled", true, 3);
					if (statCollector.IsDataReplicationRunning)
					{ // Replication is running
						s_builder.WriteTextNode(sb, "replication-running", true, 3);
						s_builder.WriteTextNode(sb, "replication-status", statCollector.GetDataReplicationStatus(culture), 3);
					}
					else
					{
						DateTime tempDate = statCollector.NextDataReplicationActualDate;
						// Both limits are checked so the remaining time is only computed from a
						// real scheduled date: DateTime.MinValue and tick counts at or above the
						// literal bound are skipped. The figure is rounded to whole seconds with
						// the default to-even rule, so 90.5 s gives 90. It can be negative when
						// the scheduled date has already passed.
						if (tempDate != DateTime.MinValue && tempDate.Ticks < 3155378975990000000)
						{ // Date now "valid"
							s_builder.WriteTextNode(sb, "replication-next-remaining", Math.Round(tempDate.Subtract(DateTime.Now).TotalSeconds), 3);
						}

						// A replication error is only reported while replication is not running.
						if (!string.IsNullOrEmpty(statCollector.LastDataReplicationError))
						{
							s_builder.WriteTextNode(sb, "replication-failed", true, 3);
							s_builder.WriteTextNode(sb, "replication-last-error", statCollector.LastDataReplicationError, 3);
						}
					}
				}

				// Data migration
				if (statCollector.DatabaseVersion >= StatDbVersion.Version54
					&& statCollector.IsDataMigrationEnabled)
				{ // Data migration is available
					// This block depends on the enum order: it is written only for database
					// versions at or above Version54 with migration enabled.
					s_builder.WriteTextNode(sb, "migration-enabled", true, 3);
					s_builder.WriteTextNode(sb, "migration-required", statCollector.IsDataMigrationRequired, 3);
					s_builder.WriteTextNode(sb, "migration-auto-start", statCollector.IsDataMigrationAutoStartEnabled, 3);
					if (statCollector.IsDataMigrationRunning)
					{ // Migration is running
						s_builder.WriteTextNode(sb, "migration-running", true, 3);
						s_builder.WriteTextNode(sb, "migration-status", statCollector.GetDataMigrationStatus(culture), 3);
						statCollector.AppendMigrationStatus(s_builder, sb, 3);
					}
					else if (!string.IsNullOrEmpty(statCollector.LastDataMigrationError))
					{
						// When migration is not running, only the failure flag is written; the
						// error text is not included, unlike for replication.
						s_builder.WriteTextNode(sb, "migration-failed", true, 3);
					}
				}

				// Storage info
				if (statCollector.HasDatabaseStorageInfo)
				{
					SqlDatabaseStorageInfo info = statCollector.DatabaseStorageInfo;

					s_builder.Write(sb, "<storage", 3);
					s_builder.WriteAttribute(sb, "total", info.TotalSize);
					s_builder.WriteAttribute(sb, "unallocated", info.UnallocatedSpace);
					s_builder.WriteAttribute(sb, "used", info.UsedSize);
					s_builder.WriteAttribute(sb, "data", info.DataSize);
					s_builder.WriteAttribute(sb, "index", info.IndexSize);

					// With no table details, storage is closed as a self-closing element.
					// Otherwise it is opened with ">" and each table becomes a child element.
					if (info.Tables != null && info.Tables.Count > 0)
					{
						s_builder.WriteLine(sb, ">");// storage

						foreach (SqlTableStorageInfo tableInfo in info.Tables.Values)
						{
							s_builder.Write(sb, "<table", 4);

							s_builder.WriteAttribute(sb, "name", tableInfo.Name);
							s_builder.WriteAttribute(sb, "rowcount", tableInfo.RowCount);
							s_builder.WriteAttribute(sb, "size", tableInfo.UsedSize);
							s_builder.WriteAttribute(sb, "data", tableInfo.DataSize);
							s_builder.WriteAttribute(sb, "index", tableInfo.IndexSize);
							s_builder.WriteLine(sb, "/>");// table
						}

						s_builder.WriteLine(sb, "</storage>", 3);// storage
					}
					else
					{
						s_builder.WriteLine(sb, "/>");// storage
					}
				}

				// Database Metadata
				if (statCollector.HasDatabaseMetadata)
				{ // There is db metadata
					Dictionary<string, string> dic = statCollector.DatabaseMetadata;

					s_builder.WriteLine(sb, "<metadata-table>", 3);
					// Metadata entries are written in the dictionary's enumeration order, one
					// element per key.
					foreach (KeyValuePair<string, string> keyValuePair in dic)
					{
						s_builder.WriteTextAttributeNode(sb, "metadata", "id", keyValuePair.Key, keyValuePair.Value, 4);
					}
					s_builder.WriteLine(sb, "</metadata-table>", 3);
				}
			}

			s_builder.WriteLine(sb, "</awd:status>");
        }

		#endregion

    }
}
