/*
 * Builds the XML responses a web admin uses to view and edit access control for a printer queue, a
 * queue group or the server, and the statistics page. Each method resolves the admin from the
 * session through Crystal.CheckSecurityIsAdmin before looking anything up. It then checks that the
 * admin may see the target and opens a response on the shared s_builder. Next it appends session,
 * roles, server and license blocks, configuration snippets, ACL chain nodes and lists of profiles,
 * directories, groups, pools, queues and filters, and closes the response. The order of the writes
 * is the order of the XML elements. Failures are rethrown through CrystalAWD.ReportError, except
 * out-of-memory in some methods, which is logged as fatal and rethrown unchanged.
 */
using System;
using System.Collections.Generic;

using Renvolia;
using Renvolia.Authentication;
using Renvolia.Data;
using Renvolia.Diagnostics;
using Renvolia.Configuration;
using Renvolia.Globalization.Wml;
using Renvolia.Monitoring.Reporting;
using Renvolia.Runtime;
using Renvolia.Security;
using Renvolia.Security.Cryptography;
using Renvolia.Threading;
using Renvolia.Tools;
using Renvolia.Web.Soap;
using Renvolia.Watchdoc.Logging;
using Renvolia.Watchdoc.Printing;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Quotas;
using Renvolia.Watchdoc.Servers;
using Renvolia.Watchdoc.Statistics;
using Renvolia.Tools.Crystal;

namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{
	public partial class CrystalQueue
	{

		/// <summary>
		/// Returns the data for editing one queue's ACL under one profile template. When a login is
		/// given, it also returns that user's computed rights on the queue. templateId and id are
		/// required, and an empty domain falls back to the default directory.
		/// </summary>
		public string GetAclInfo(string sessionId, string templateId, string id, string domain, string login)
		{
			try
			{
				// These checks run before the session check, so missing arguments fail even with a
				// bad session. The ArgumentException is caught below and rethrown through
				// ReportError.
				if (string.IsNullOrEmpty(templateId)) throw new ArgumentException("Template is missing", nameof(templateId));
				if (string.IsNullOrEmpty(id)) throw new ArgumentException("Queue id is missing", nameof(id));

				// The admin returned here supplies the Culture, the Account and the visibility
				// rights used by every later step.
				var admin = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.TAKEAWAY);
				if (Sioux.IsVerbose) Sioux.Verbose($"CrystalQueue.GetAclInfo({templateId}, {id}, {domain}, {login}) by {admin}");

				// The template object is not used afterwards. The lookup only turns an unknown
				// template id into an ArgumentException instead of a null.
				var template = Context.Profiles.GetTemplate(templateId, required: false) ?? throw new ArgumentException($"Template '{templateId}' is unknown", nameof(templateId));
				var queue = Context.GetQueue(id, required: false) ?? throw new ArgumentException($"The printing queue '{id}' does not exist on this server", nameof(id));
				// Runs before any output is built, so a queue the admin may not see yields an
				// error rather than a partial response.
				Crystal.EnsureQueueIsVisibleByAdmin(queue, admin);

				// failIfNotFound is false, so an unknown admin culture does not abort the request
				// here.
				var lp = WmlMessages.CurrentApplication.GetLanguagePack(admin.Culture, failIfNotFound: false);

				// Every later write appends to this buffer, and CloseResponse turns it into the
				// returned string. If an exception is thrown in between, the buffer is abandoned.
				var xml = s_builder.OpenResponse();
				Crystal.OutputSessionInfo(xml, admin);
				Crystal.OutputRolesInfo(xml, admin);
				Crystal.OutputServerInfo(xml, false);
				Crystal.OutputLicenseInfo(xml, false);

				OutputQueueInfo(xml, queue, true, false, null, lp, CrystalQueueDetails.All);

				s_builder.Write(xml, "<awd:config>", 1);
				var configNode = Config.SelectSingleNode(queue.XPath);
				// Only the tool account gets the raw configuration node. Every other account gets
				// the node through GetDescendantsPasswordCensoredNode, so passwords below it are
				// censored.
				s_builder.WriteLine(xml, (admin.Account == SystemAuthority.ToolAccount ? configNode : Context.SecureConfig.GetDescendantsPasswordCensoredNode(configNode)).OuterXml, 3);
				s_builder.WriteLine(xml, "</awd:config>", 1);

				// Group configuration is written only when the queue belongs to a group, using the
				// same tool-account-or-censored choice as the queue configuration.
				if (queue.Group != null)
				{
					s_builder.Write(xml, "<awd:group-config>", 1);
					xml.Append((admin.Account == SystemAuthority.ToolAccount ? Config.SelectSingleNode(queue.Group.XPath) : Context.SecureConfig.GetDescendantsPasswordCensoredNode(Config.SelectSingleNode(queue.Group.XPath))).OuterXml);
					s_builder.WriteLine(xml, "</awd:group-config>", 1);
				}

				// Server configuration is written only when the queue has a server attached.
				if (queue.Server != null)
				{
					s_builder.Write(xml, "<awd:server-config>", 1);
					xml.Append(queue.Server.Settings.ConfigNode.OuterXml);
					s_builder.WriteLine(xml, "</awd:server-config>", 1);
				}

				// The opening tag is left unterminated so the optional template attribute can be
				// added before the ">" written below.
				s_builder.Write(xml, "<awd:acl-nodes", 1);
				if (Context.Profiles.UseWebAdminSecurity)
				{
					s_builder.WriteAttribute(xml, "template", templateId);
				}
				s_builder.WriteLine(xml, ">", 0);
				// Nodes are written in the order GetAclChain returns them for this template.
				foreach (ProfileAclNode node in queue.GetAclChain(templateId, null))
				{
					Crystal.Profiles.OutputAclNodeInfo(xml, node);
				}
				s_builder.WriteLine(xml, "</awd:acl-nodes>", 1);
				Crystal.Profiles.OutputListProfileTemplates(xml);
				Crystal.Profiles.OutputListProfiles(xml, templateId, true);
				Crystal.Directories.OutputListDirectoriesInfo(xml, false);

				// The user-rights section is produced only when a login is supplied. Without one,
				// the response carries the ACL data alone.
				if (!string.IsNullOrEmpty(login))
				{
					if (string.IsNullOrEmpty(domain)) domain = Context.Directories.DefaultDirectory;

					// TestUser writes its own result into the response and reports a failure
					// through exx. The privacy flag comes from the admin's roles.
					var user = Crystal.Directories.TestUser(xml, admin.Culture, domain, login, false, Crystal.RolesIsAdminVisualisationUserPrivacy(admin), out var exx);
					// Rights are computed only when the test raised no error and found a user.
					// Otherwise only TestUser's own output remains.
					if (exx == null && user != null)
					{
						// Rights come from the queue's security profile chain for this template,
						// evaluated for the resolved user on this queue.
						var chain = queue.GetSecurityProfileChain(templateId);
						var rights = chain.ComputeUserRights(Context, user, queue);
						if (Sioux.IsInfo) Sioux.Info($"Computed {templateId} rights for {domain}\\{login} on queue '{id}' are: {rights}");

						// Written as a single self-closing element whose attributes are the
						// serialized rights.
						s_builder.Write(xml, "<awd:rights ", 1);
						rights.SerializeAsAttributes(s_builder, xml);
						s_builder.WriteLine(xml, "/>", 0);
					}
				}

				// liste de toutes les groupes de queues (avec les flags ?)
				OutputQueueGroupsInfo(xml, true, admin, lp, null);

				// liste de tous les pools de jobs
				OutputJobPoolsInfo(xml, lp);

				// The full queue list uses the Compact detail level, while the queue being edited
				// was written above with All.
				OutputQueuesInfo(xml, false, admin, lp, CrystalQueueDetails.Compact);

				Crystal.Filters.OutputListFiltersInfo(xml, true, true, true, false, true, lp, false);

				string res = s_builder.CloseResponse(xml);
				return res;
			}
			catch (Exception ex)
			{
				// The context string carries the method name and every argument, so a logged
				// failure can be traced back to the request.
				throw CrystalAWD.ReportError($"CrystalQueue.GetAclInfo,{templateId},{id},{domain},{login}", ex);
			}
		}

		/// <summary>
		/// Same layout as GetAclInfo but for a queue group. Here the session is checked before the
		/// arguments, there is no user-rights section, and the server configuration always comes
		/// from Context.Server.
		/// </summary>
		public string GetGroupAclInfo(string sessionId, string templateId, string id)
		{
			try
			{
				var admin = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.TAKEAWAY);
				if (Sioux.IsVerbose) Sioux.Verbose($"CrystalQueue.GetGroupAclInfo({templateId}, {id}) by {admin}");

				if (string.IsNullOrEmpty(templateId)) throw new ArgumentException("Template is missing", nameof(templateId));
				if (string.IsNullOrEmpty(id)) throw new ArgumentException("Queue id is missing", nameof(id));

				// The template is looked up only to reject unknown ids. The tpl value itself is
				// not used later.
				var tpl = Context.Profiles.GetTemplate(templateId, required: false) ?? throw new ArgumentException($"Template {templateId} is unknown", nameof(templateId));
				var group = Context.GetGroup(id, required: false) ?? throw new ArgumentException($"Printer queue group '{id}' is unknown", nameof(id));
				Crystal.EnsureQueueGroupIsVisibleByAdmin(group, admin);

				var lp = WmlMessages.CurrentApplication.GetLanguagePack(admin.Culture, failIfNotFound: false);

				var xml = s_builder.OpenResponse();
				Crystal.OutputSessionInfo(xml, admin);
				Crystal.OutputRolesInfo(xml, admin);
				Crystal.OutputServerInfo(xml, false);
				Crystal.OutputLicenseInfo(xml, false);

				OutputQueueGroupInfo(xml, group, true, lp);
				s_builder.Write(xml, "<awd:group-config>", 1);
				// The tool account sees the group node as stored, and any other account sees it
				// with descendant passwords censored.
				xml.Append((admin.Account == SystemAuthority.ToolAccount ? Config.SelectSingleNode(group.XPath) : Context.SecureConfig.GetDescendantsPasswordCensoredNode(Config.SelectSingleNode(group.XPath))).OuterXml);
				s_builder.WriteLine(xml, "</awd:group-config>", 1);

				s_builder.Write(xml, "<awd:server-config>", 1);
				xml.Append(Context.Server.Settings.ConfigNode.OuterXml);
				s_builder.WriteLine(xml, "</awd:server-config>", 1);

				s_builder.Write(xml, "<awd:acl-nodes", 1);
				if (Context.Profiles.UseWebAdminSecurity)
				{
					s_builder.WriteAttribute(xml, "template", templateId);
				}
				s_builder.WriteLine(xml, ">", 0);
				// The ACL chain is read from the group for the requested template, not from any of
				// its queues.
				foreach (ProfileAclNode node in group.GetAclChain(templateId, null))
				{
					Crystal.Profiles.OutputAclNodeInfo(xml, node);
				}
				s_builder.WriteLine(xml, "</awd:acl-nodes>", 1);
				Crystal.Profiles.OutputListProfileTemplates(xml);
				Crystal.Profiles.OutputListProfiles(xml, templateId, true);

				Crystal.Directories.OutputListDirectoriesInfo(xml, false);

				// liste de toutes les groupes de queues (avec les flags ?)
				OutputQueueGroupsInfo(xml, true, admin, lp, null);
				// liste de tous les pools de jobs
				OutputJobPoolsInfo(xml, lp);

				OutputQueuesInfo(xml, false, admin, lp, CrystalQueueDetails.Compact);

				Crystal.Filters.OutputListFiltersInfo(xml, true, true, true, false, true, lp, false);

				string res = s_builder.CloseResponse(xml);
				return res;
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError($"CrystalQueue.GetGroupAclInfo,{templateId},{id}", ex);
			}
		}

		/// <summary>Return all the data that the Wb Admin needs when it is configuring the security for a group (any role). Output is in XML</summary>
		public string GetGroupSecurityInfo(string sessionId, string id)
		{
			// This method uses the fixed template PT_QUEUE_USAGE instead of a caller-supplied one.
			// The profile list is requested with a null template, and print system information is
			// appended at the end.
			try
			{
				var admin = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.TAKEAWAY);

				// The id is not checked for emptiness first. An empty or unknown id reaches
				// GetGroup and ends as this ArgumentException.
				var group = Context.GetGroup(id, required: false) ?? throw new ArgumentException($"The queue group {id} is unknown", nameof(id));
				Crystal.EnsureQueueGroupIsVisibleByAdmin(group, admin);

				var lp = WmlMessages.CurrentApplication.GetLanguagePack(admin.Culture, failIfNotFound: false);

				var xml = s_builder.OpenResponse();
				Crystal.OutputSessionInfo(xml, admin);
				Crystal.OutputRolesInfo(xml, admin);
				Crystal.OutputServerInfo(xml, false);
				Crystal.OutputLicenseInfo(xml, false);

				OutputQueueGroupInfo(xml, group, true, lp);
				s_builder.Write(xml, "<awd:config>", 1);
				// The group configuration goes into an awd:config element here, whereas
				// GetGroupAclInfo uses awd:group-config.
				xml.Append((admin.Account == SystemAuthority.ToolAccount ? Config.SelectSingleNode(group.XPath) : Context.SecureConfig.GetDescendantsPasswordCensoredNode(Config.SelectSingleNode(group.XPath))).OuterXml);
				s_builder.WriteLine(xml, "</awd:config>", 1);

				s_builder.Write(xml, "<awd:server-config>", 1);
				xml.Append(Context.Server.Settings.ConfigNode.OuterXml);
				s_builder.WriteLine(xml, "</awd:server-config>", 1);

				OutputQueuesInfo(xml, false, admin, lp, CrystalQueueDetails.Compact);

				// The fourth filter flag is true here, unlike the ACL methods, which pass false.
				Crystal.Filters.OutputListFiltersInfo(xml, true, true, true, true, true, lp, false);

				s_builder.Write(xml, "<awd:acl-nodes", 1);
				if (Context.Profiles.UseWebAdminSecurity)
				{
					s_builder.WriteAttribute(xml, "template", "PT_QUEUE_USAGE");
				}
				s_builder.WriteLine(xml, ">", 0);
				// The ACL nodes shown are always those of the PT_QUEUE_USAGE template.
				foreach (ProfileAclNode node in group.GetAclChain("PT_QUEUE_USAGE", null))
				{
					Crystal.Profiles.OutputAclNodeInfo(xml, node);
				}
				s_builder.WriteLine(xml, "</awd:acl-nodes>", 1);
				Crystal.Profiles.OutputListProfileTemplates(xml);
				Crystal.Profiles.OutputListProfiles(xml, null, true);

				Crystal.Directories.OutputListDirectoriesInfo(xml, false);

				OutputPrintSystemInfo(xml, Context.PrintSystem);

				string res = s_builder.CloseResponse(xml);
				return res;
			}
			catch (OutOfMemoryException ooe)
			{ // non recoverable...
				Sioux.Fatal("Ran out of memory for CrystalQueue.GetGroupSecurityInfo(" + id + ")", ooe);
				throw;
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError($"CrystalQueue.GetGroupSecurityInfo,{id}", ex);
			}
		}

		/// <summary>Return all the data that the Wb Admin needs when it is configuring the security for a server (any role). Output is in XML</summary>
		public string GetServerAclInfo(string sessionId, string templateId, string id)
		{
			// The id is only required to be non-empty and is used in messages. The server itself
			// is always Context.Server, so any non-empty id refers to the current server when it
			// exists.
			try
			{
				var admin = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.TAKEAWAY);
				if (Sioux.IsVerbose) Sioux.Verbose($"CrystalQueue.GetServerAclInfo({templateId}, {id}) by {admin}");

				if (string.IsNullOrEmpty(templateId)) throw new ArgumentException("Template is missing", nameof(templateId));
				if (string.IsNullOrEmpty(id)) throw new ArgumentException("Server id is missing", nameof(id));

				var tpl = Context.Profiles.GetTemplate(templateId, required: false) ?? throw new ArgumentException($"Template {templateId} is unknown", nameof(templateId));
				var server = Context.Server ?? throw new ArgumentException($"{Oem.Watchdoc.Name} Server '{id}' is unknown", nameof(id));

				var lp = WmlMessages.CurrentApplication.GetLanguagePack(admin.Culture, failIfNotFound: false);

				var xml = s_builder.OpenResponse();
				Crystal.OutputSessionInfo(xml, admin);
				Crystal.OutputRolesInfo(xml, admin);
				Crystal.OutputServerInfo(xml, false);
				Crystal.OutputLicenseInfo(xml, false);

				s_builder.Write(xml, "<awd:server-config>", 1);
				// The server configuration comes from Context.ConfigServer, not from
				// Server.Settings as in the queue and group methods.
				xml.Append(Context.ConfigServer.OuterXml);
				s_builder.WriteLine(xml, "</awd:server-config>", 1);

				s_builder.Write(xml, "<awd:acl-nodes", 1);
				if (Context.Profiles.UseWebAdminSecurity)
				{
					s_builder.WriteAttribute(xml, "template", templateId);
				}
				s_builder.WriteLine(xml, ">", 0);
				// The ACL chain is taken from the current server for the requested template.
				foreach (ProfileAclNode node in server.GetAclChain(templateId, null))
				{
					Crystal.Profiles.OutputAclNodeInfo(xml, node);
				}
				s_builder.WriteLine(xml, "</awd:acl-nodes>", 1);
				Crystal.Profiles.OutputListProfileTemplates(xml);
				Crystal.Profiles.OutputListProfiles(xml, templateId, true);

				Crystal.Directories.OutputListDirectoriesInfo(xml, false);

				// liste de toutes les groupes de queues (avec les flags ?)
				OutputQueueGroupsInfo(xml, true, admin, lp, null);

				// liste de tous les pools de jobs
				OutputJobPoolsInfo(xml, lp);

				OutputQueuesInfo(xml, false, admin, lp, CrystalQueueDetails.Compact);

				Crystal.Filters.OutputListFiltersInfo(xml, true, true, true, false, true, lp, false);

				string res = s_builder.CloseResponse(xml);
				return res;
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError($"CrystalQueue.GetServerAclInfo,{templateId},{id}", ex);
			}
		}

		/// <summary>Return all the data that the Wb Admin needs when it is displaying the server page for Monitoring (Admins only !)</summary>
		public string AdminServerGetInfo(string sessionId, string id)
		{
			// Returns a smaller monitoring view: session, roles, detailed server information (true
			// flag), configuration and directories. It has no ACL or queue lists.
			try
			{
				var admin = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.TAKEAWAY);

				var server = Context.Server ?? throw new ArgumentException($"The server {id} is unknown", nameof(id));

				var xml = s_builder.OpenResponse();
				Crystal.OutputSessionInfo(xml, admin);
				Crystal.OutputRolesInfo(xml, admin);
				// This is the only method here that passes true to OutputServerInfo.
				Crystal.OutputServerInfo(xml, true);
				Crystal.OutputLicenseInfo(xml, false);

				s_builder.Write(xml, "<awd:config>", 1);
				xml.Append(Context.ConfigServer.OuterXml);
				s_builder.WriteLine(xml, "</awd:config>", 1);

				Crystal.Directories.OutputListDirectoriesInfo(xml, false);

				string res = s_builder.CloseResponse(xml);
				return res;
			}
			catch (OutOfMemoryException ooe)
			{ // non recoverable...
				Sioux.Fatal("Ran out of memory for CrystalQueue.GetServerInfo(" + id + ")", ooe);
				throw;
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError("CrystalQueue.GetServerSecurityInfo," + id, ex);
			}
		}

		/// <summary>Return all the data that the Wb Admin needs when it is configuring the security for a server (any role). Output is in XML</summary>
		public string GetServerSecurityInfo(string sessionId, string id)
		{
			// The server counterpart of GetGroupSecurityInfo. It uses the fixed PT_QUEUE_USAGE
			// template and appends print system information.
			try
			{
				var admin = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.TAKEAWAY);

				var server = Context.Server ?? throw new ArgumentException($"The server {id} is unknown", nameof(id));

				var lp = WmlMessages.CurrentApplication.GetLanguagePack(admin.Culture, failIfNotFound: false);

				var xml = s_builder.OpenResponse();
				Crystal.OutputSessionInfo(xml, admin);
				Crystal.OutputRolesInfo(xml, admin);
				Crystal.OutputServerInfo(xml, false);
				Crystal.OutputLicenseInfo(xml, false);

				s_builder.Write(xml, "<awd:config>", 1);
				xml.Append(Context.ConfigServer.OuterXml);
				s_builder.WriteLine(xml, "</awd:config>", 1);

				OutputQueuesInfo(xml, false, admin, lp, CrystalQueueDetails.Compact);
				// The queue group list is written with a null language pack here, unlike the other
				// methods, which pass lp.
				OutputQueueGroupsInfo(xml, true, admin, null, null);
				OutputJobPoolsInfo(xml, lp);

				Crystal.Filters.OutputListFiltersInfo(xml, true, true, true, true, true, lp, false);

				s_builder.Write(xml, "<awd:acl-nodes", 1);
				if (Context.Profiles.UseWebAdminSecurity)
				{
					s_builder.WriteAttribute(xml, "template", "PT_QUEUE_USAGE");
				}
				s_builder.WriteLine(xml, ">", 0);
				foreach (ProfileAclNode node in server.GetAclChain("PT_QUEUE_USAGE", null))
				{
					Crystal.Profiles.OutputAclNodeInfo(xml, node);
				}
				s_builder.WriteLine(xml, "</awd:acl-nodes>", 1);
				Crystal.Profiles.OutputListProfileTemplates(xml);
				Crystal.Profiles.OutputListProfiles(xml, null, true);

				Crystal.Directories.OutputListDirectoriesInfo(xml, false);

				OutputPrintSystemInfo(xml, Context.PrintSystem);

				string res = s_builder.CloseResponse(xml);
				return res;
			}
			catch (OutOfMemoryException ooe)
			{ // non recoverable...
				Sioux.Fatal("Ran out of memory for CrystalQueue.GetServerSecurityInfo(" + id + ")", ooe);
				throw;
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError("CrystalQueue.GetServerSecurityInfo," + id, ex);
			}
		}

		/// <summary>Return all the data for the Statistics / Reporting page in the web admin</summary>
		public string GetStatInfo(string sessionId, string serverId, string groupId, string queueId, string filterRole, string filterUser, string dateFrom, string dateTo, string format, string formatArgs)
		{
			// Returns the statistics page for an optional queue, group, server and role filter
			// over a date range. A resolved queue takes precedence over a group.
			try
			{
				// The start tick is kept so that a request taking more than 10 seconds is logged
				// as a warning before returning.
				long tick0 = HiPerfTimer.Ticks;

				// Accepts CrystalProducts.All, whereas the security methods above require
				// TAKEAWAY.
				var admin = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (Sioux.IsVerbose) Sioux.Verbose($"CrystalQueue.GetStatInfo({serverId}, {groupId}, {queueId}, {filterRole}, {filterUser}, {dateFrom}, {dateTo}, {format}, {formatArgs}) by {admin}");

				string culture = admin.Culture;

				// Only an empty format or "xml" in any letter case is accepted. For example, "XML"
				// passes and "csv" throws. formatArgs is only logged.
				if (!string.IsNullOrEmpty(format) && !string.Equals(format, "xml", StringComparison.OrdinalIgnoreCase))
				{
					throw new ArgumentException("Unsupported data format");
				}

				PrinterQueue queue = null;
				PrinterQueueGroup group = null;

				// For the SENTINEL family with no queueId, the first queue enumerated is chosen
				// and the loop breaks at once.
				if (Context.License.FamilyCode == WatchdocFamilyCode.SENTINEL && string.IsNullOrEmpty(queueId))
				{ // pas besoin de filtre pour Sentinel (il n'y a qu'une seule queue)
					foreach (PrinterQueue q in Context.EnumPrinterQueues<PrinterQueue>(false))
					{
						queue = q;
						break;
					}
				}

				if (!string.IsNullOrEmpty(queueId))
				{
					// A given queueId overrides the queue picked above, and its group comes from
					// the queue; groupId is used only when the queue is unknown on this server.
					queue = Context.GetQueue(queueId, required: false);
					group = queue?.Group;
				}
				// The group lookup runs when no queueId was given or it matched no queue. For
				// example, unknown queueId "Q1" with groupId "G1" leaves queue null and group G1.
				// An unknown groupId throws.
				if ((string.IsNullOrEmpty(queueId) || queue == null) && !string.IsNullOrEmpty(groupId))
				{
					queue = null; // car sinon le SELECT sur les queues ne fonctionnerait pas!
					group = Context.GetGroup(groupId, required: false) ?? throw new ArgumentException($"The printer queue group '{groupId}' does not exist on this server", nameof(groupId));
				}

				// Only one visibility check runs: the queue check when a queue was resolved,
				// otherwise the group check.
				if (queue != null)
				{
					Crystal.EnsureQueueIsVisibleByAdmin(queue, admin);
				}
				else if (group != null)
				{
					Crystal.EnsureQueueGroupIsVisibleByAdmin(group, admin);
				}

				var lp = WmlMessages.CurrentApplication.GetLanguagePack(admin.Culture, failIfNotFound: false);

				// New Dates - must be converted on Server because SQLiteConnection do not support dates < 1 jan 1753
				Renvolia.Tools.KTL.Date2FromTo(dateFrom, dateTo, DateTime.Now, true, out DateTime dFrom, out DateTime dTo);
				// The range comes from the raw date strings with DateTime.Now as reference, and
				// the end date is then passed through KTL.Time2359.
				dTo = KTL.Time2359(dTo);

				var xml = s_builder.OpenResponse();
				Crystal.OutputSessionInfo(xml, admin);
				Crystal.OutputRolesInfo(xml, admin);

				// Queue details are written only when queueId was passed and resolved, so the
				// SENTINEL fallback queue gets no detail block here.
				if (!string.IsNullOrEmpty(queueId) && queue != null)
				{ // liste des monitors, avec les infos quand on connait ces queues!
					OutputQueueInfo(xml, queue, true, false, null, lp, CrystalQueueDetails.All);
					OutputMonitorsInfo(xml, queue, lp);
					OutputSpeedInfo(xml, queue);
					OutputPowerUsageInfo(xml, queue);
				}
				// Group details need both a groupId argument and a resolved group. A group taken
				// from a resolved queue is not written unless groupId was also passed.
				if (!string.IsNullOrEmpty(groupId) && group != null)
				{
					OutputQueueGroupInfo(xml, group, false, lp);
				}

				// The query is filtered by the raw id strings, not the resolved objects. A range
				// ending more than a day ago is cached for 4 hours, and anything more recent for
				// 15 minutes. For example, dTo two days back gives 4 hours.
				var query = new SearchFiltersQuery
				{
					Queue = queueId,
					QueueGroup = groupId,
					Server = serverId,
					Role = filterRole,
					CachingLifeTime = dTo < DateTime.Now.AddDays(-1.0) ? TimeSpan.FromHours(4.0) : TimeSpan.FromMinutes(15.0)
				};
				query.WhereDateInRange(dFrom, dTo);

				// False only when a queue was resolved and is a WindowsRemoteSpooler. That case
				// skips the volumetry and top lists.
				bool isPrintServer = queue == null || queue.Type != QueueType.WindowsRemoteSpooler;

				Crystal.OutputStatCollectorStatus(xml, true, admin.Culture);

				// An admin who cannot see everything must pass a group or queue id. Otherwise only
				// a GROUP_FILTER_REQUIRED warning is written and no statistics are queried.
				if (!Crystal.AdminUserCanSeeEverything(admin) && string.IsNullOrWhiteSpace(groupId) && string.IsNullOrWhiteSpace(queueId))
				{
					s_builder.WriteLine(xml, "<awd:stats>", 1);
					s_builder.WriteLine(xml, "<awd:warning code=\"GROUP_FILTER_REQUIRED\"/>", 2);
					s_builder.WriteLine(xml, "</awd:stats>", 1);
				}
				else if (Context.Statistics.IsReady)
				{
					// Tracks whether awd:stats is currently open, so the catch can close it before
					// writing the error and keep the XML well-formed.
					bool bInSTATS = false;
					try
					{
						if (isPrintServer)
						{
							s_builder.WriteLine(xml, Context.Statistics.VolumetryGetByQueuesAsXML(query, true), 1);
							s_builder.WriteLine(xml, Context.Statistics.VolumetryGetByPagesAsXML(query), 1);
							s_builder.WriteLine(xml, Context.Statistics.VolumetryGetPagesDeletionByQueuesAsXML(query, true), 1);
							// Transformation volumes are requested only from a statistics database
							// at version V1_27 or later.
							if (Context.Statistics.DatabaseVersion >= StatDbVersion.V1_27)
							{
								s_builder.WriteLine(xml, Context.Statistics.VolumetryGetTransformationsAsXML(query), 1);
							}
						}

						// Availability is added only for non-aggregate statistics, for the All
						// product family, and when a queue or group was resolved.
						if (!Context.Statistics.IsAggregateStats && Crystal.CheckProductFamily(CrystalProducts.All))
						{
							if (queue != null || group != null)
							{
								// HACK: on a trop d'intervals pour fabriquer un graph. On flag en years.
								var now = DateTime.Now;
								// Years is chosen when dTo is in the past or dFrom is no more than
								// a month ahead. For example, dFrom two months ahead with dTo
								// later still gives Days.
								PrecisionLevel level = (dTo < now || dFrom <= now.AddMonths(1)) ? PrecisionLevel.Years : PrecisionLevel.Days;

								s_builder.WriteLine(xml, Context.Statistics.AvailabilityGetByQueuesAsXML(query, false, level), 1);
							}
						}

						s_builder.Write(xml, "<awd:stats", 1);
						s_builder.WriteAttribute(xml, "generated", DateTime.Now);
						s_builder.WriteAttribute(xml, "generated-utc", DateTime.UtcNow);
						s_builder.WriteLine(xml, ">", 0);
						bInSTATS = true;

						if (isPrintServer)
						{
							// The same query object is reused with a changing Count: 15 top users,
							// then 20 top queues when no queue is given, then 15 top groups when
							// neither a queue nor a group is given.
							query.Count = 15;
							s_builder.WriteLine(xml, Context.Statistics.ListTopUsersAsXML(query), 0);

							query.Count = 20;
							if (string.IsNullOrEmpty(queueId))
							{
								s_builder.WriteLine(xml, Context.Statistics.ListTopQueuesAsXML(query), 0);
							}

							query.Count = 15;
							if (string.IsNullOrEmpty(queueId) && string.IsNullOrEmpty(groupId))
							{
								s_builder.WriteLine(xml, Context.Statistics.ListTopQueueGroupsAsXML(query), 0);
							}
						}

						s_builder.WriteLine(xml, "</awd:stats>", 1);
						bInSTATS = false;

						// Queue counters are written after awd:stats closes, and only when queueId
						// was passed.
						if (!string.IsNullOrEmpty(queueId) && Crystal.CheckProductFamily(CrystalProducts.All))
						{
							s_builder.WriteLine(xml, Context.Statistics.ReportCountersByQueueAsXml(query), 0);
						}
					}
					catch (Exception x) when (!x.IsFatalError())
					{
						if (bInSTATS) s_builder.WriteLine(xml, "</awd:stats>", 1);
						s_builder.WriteTextAttributeNode(xml, "awd:error", "code", x.GetType().Name, SqlHelper.GetErrorMessage(x), 1);
					}
				}

				// These lists are written whatever the outcome of the statistics section,
				// including the warning and error cases.
				OutputQueueGroupsInfo(xml, true, admin, lp, null);
				OutputJobPoolsInfo(xml, lp);
				OutputQueuesInfo(xml, false, admin, lp, CrystalQueueDetails.All);
				Crystal.OutputServerInfo(xml, false);
				Crystal.OutputLicenseInfo(xml, false);
				Crystal.Filters.OutputListFiltersInfo(xml, false, true, false, false, false, lp, false);

				Crystal.OutputCostInfo(xml, admin.Instance); // générateur de PDF

				string res = s_builder.CloseResponse(xml);

				// tick0 is reused to hold the elapsed ticks, which are checked against the
				// 10-second threshold and formatted for the warning.
				tick0 = HiPerfTimer.Ticks - tick0;
				if (HiPerfTimer.GetDuration(tick0).TotalSeconds > 10.0)
				{
					Sioux.Warning("CrystalQueue.GetStatInfo(" + serverId + "," + groupId + "," + queueId + "," + filterRole + "," + dateFrom + "," + dateTo + ") took " + HiPerfTimer.FormatDurationSec(tick0, 1));
				}
				return res;
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError("CrystalQueue.GetStatInfo," + serverId + "," + groupId + "," + queueId + "," + filterRole + "," + dateFrom + "," + dateTo, ex);
			}
		}
	}
}
