/*
 * Handles admin-only requests on the notification schedules held under the schedules node of
 * Context.ConfigNotifications: reading one or all, creating or replacing, deleting, and running
 * one on demand. Reads build XML through the shared CrystalXmlWriter. Writes change the config
 * node, save it, and keep the scheduler task named 'UserReport_' plus the schedule id in step,
 * through ReportsCommunicator and EventScheduler. Each public method first checks admin rights on
 * the session, and errors leave wrapped by CrystalAWD.ReportError tagged with the operation and
 * the schedule id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Data;
using Renvolia.Serialization.Json;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;
using Renvolia.Watchdoc.SpoolMonitor.Reports;
using Renvolia.Watchdoc.SpoolMonitor.Reports.Models;
using NodaTime;
using Renvolia.Diagnostics;

namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{
	[ PublicAPI ]
	public class CrystalNotificationsSchedule
	{

		/// <summary>
		/// Level-gated log sink shared by all instances of this class.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WEB", "CrystalNotificationsSchedule");

		/// <summary>
		/// Same static writer as the other Crystal request handlers, taken from CrystalAWD.Builder.
		/// </summary>
		private static readonly CrystalXmlWriter s_builder = CrystalAWD.Builder;

		#region Public Properties...

		public CrystalAWD Crystal { get; }

		public WatchdocContext Context { get; }

		#endregion

		#region Constructor(s)...

		public CrystalNotificationsSchedule(CrystalAWD crystal)
		{
			this.Crystal = crystal;
			// The context comes from the CrystalAWD once at construction; every request reads
			// configuration and the scheduler through it.
			this.Context = crystal.Context;
		}

		#endregion

		#region Public Methods...

		/// <summary>Get info about an existing notification schedule</summary>
		public string GetInfo(string session_id, string scheduleId)
		{
			try
			{
				var token = this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				if (Sioux.IsVerbose) Sioux.Verbose($"CrystalNotificationsSchedule.GetInfo({scheduleId}) by {token}");

				// The id is placed inside double quotes in the XPath. A missing schedule surfaces
				// as InvalidOperationException.
				var node = this.Context.ConfigNotifications.SelectSingleNode("schedules/schedule[@id=\"" + scheduleId + "\"]");
				if (node == null) throw new System.InvalidOperationException("Failed to read the configuration of the schedule '" + scheduleId + "' !");

				StringBuilder sb = s_builder.OpenResponse(null);
				// Only the tool account sees stored password values; every other admin gets a
				// censored copy.
				sb.Append(token.Account == SystemAuthority.ToolAccount ? node.OuterXml : this.Context.SecureConfig.GetDescendantsPasswordCensoredNode(node).OuterXml);

				// roles
				this.Crystal.OutputRolesInfo(sb, token);

				// Finds the oldest period present in documents. Rows are grouped by year and
				// month, sorted ascending, and only the first is taken.
				var query = this.Context.Statistics.SQLProxy
					.CreateSelectQuery("docCACHEYEAR, docCACHEMONTH", "documents")
					.GroupedBy("docCACHEYEAR, docCACHEMONTH")
					.OrderedBy("docCACHEYEAR ASC, docCACHEMONTH ASC")
					.Take(1);
				// doc's first date
				using (var rdr = this.Context.Statistics.SQLProxy.ExecuteReader(query, System.Data.CommandBehavior.CloseConnection))
				{
					// Defaults to the current year and month, so when the table has no rows the
					// min pair equals the current pair.
					int minYear = System.DateTime.Now.Year;
					int minMonth = System.DateTime.Now.Month;
					if (rdr.HasRows)
					{
						while (rdr.Read())
						{
							// The getters fix the expected column types: year is read as Int16 and
							// month as a byte.
							minYear = rdr.GetInt16(0);
							minMonth = rdr.GetByte(1);
						}
					}

					// Gives the client the span of months, from the oldest with documents up to
					// now, that a report period can cover.
					sb.AppendLine("<documents>");
					sb.AppendLine("<min-year>" + minYear + "</min-year>");
					sb.AppendLine("<min-month>" + minMonth + "</min-month>");
					sb.AppendLine("<current-year>" + System.DateTime.Now.Year + "</current-year>");
					sb.AppendLine("<current-month>" + System.DateTime.Now.Month + "</current-month>");
					sb.AppendLine("</documents>");
				}
				OutputListScheduleInfo(sb, token.Culture);
				Crystal.OutputServerInfo(sb, false);
				Crystal.OutputSessionInfo(sb, token);
				Crystal.OutputLicenseInfo(sb, false);

				string result = s_builder.CloseResponse(sb);
				return result;
			}
			catch (System.Exception e)
			{
				throw CrystalAWD.ReportError("CrystalNotificationsSchedule.GetInfo," + scheduleId, e);
			}
		}

		/// <summary>List notification schedules</summary>
		public string List(string session_id)
		{
			try
			{
				var token = this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				if (Sioux.IsVerbose) Sioux.Verbose($"CrystalNotificationsSchedule.List() by {token}");

				StringBuilder sb = s_builder.OpenResponse(null);
				// Unlike GetInfo, the list response carries no documents block.
				OutputListScheduleInfo(sb, token.Culture);
				Crystal.OutputSessionInfo(sb, token);
				Crystal.OutputRolesInfo(sb, token);
				Crystal.OutputServerInfo(sb, false);
				Crystal.OutputLicenseInfo(sb, false);

				string result = s_builder.CloseResponse(sb);
				return result;
			}
			catch (System.Exception e)
			{
				throw CrystalAWD.ReportError("CrystalNotificationsSchedule.List", e);
			}
		}

		/// <summary>Update a notification schedule</summary>
		public string UpdateInfo(string sessionId, string scheduleId, string xml)
		{
			try
			{
				var token = this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);

				if (Sioux.IsInfo) Sioux.Info($"CrystalNotificationsSchedule.UpdateInfo({scheduleId}) by {token}");

				var engine = this.Context.ReportsCommunicator;
				// Fails before any config change when this server has no reports engine.
				if (engine == null) throw new NotSupportedException("Server " + this.Context.ServerId + " (" + this.Context.ServerName + ") does not support this feature!");

				var doc = new XmlDocument();
				try
				{
					doc.LoadXml(xml);
				}
				catch (XmlException e)
				{
					throw new ArgumentException("Invalid Notification Schedule XML configuration: " + e.Message, e);
				}
				// Tracks whether an existing schedule is replaced; it picks the scheduler calls
				// and the audit message below.
				bool update = false;

				var nodeSchedules = this.Context.ConfigNotifications.GetOrCreateConfigNode("schedules");

				XmlNode nodeSchedule;
				// A null or empty id means a new schedule. A fresh GUID is drawn, and drawn again
				// while a schedule with that id already exists.
				if (string.IsNullOrEmpty(scheduleId))
				{ // creating a new schedule
					scheduleId = Guid.NewGuid().ToString();
					nodeSchedule = nodeSchedules.SelectSingleNode("schedule[@id=\"" + scheduleId + "\"]");
					while (nodeSchedule != null)
					{ // guid already exist (I know, uber case, but ...)
						scheduleId = Guid.NewGuid().ToString();
						nodeSchedule = nodeSchedules.SelectSingleNode("schedule[@id=\"" + scheduleId + "\"]");
					}

					nodeSchedule = nodeSchedules.CreateNode("schedule");
					nodeSchedule.SetAttribute("id", scheduleId);
				}
				else
				{ // replacing an existing
					update = true;

					// The id is validated before it enters the XPath. An unknown id is an argument
					// error, not a silent create.
					nodeSchedule = nodeSchedules.SelectSingleNode("schedule[@id=\"" + scheduleId.CheckIsValidXmlId() + "\"]");
					if (nodeSchedule == null) throw new ArgumentException("Notification schedule '" + scheduleId + "' is unknown", nameof(scheduleId));
					if (doc.DocumentElement == null) throw new ArgumentException("root XML node is missing", nameof(xml));
					if (doc.DocumentElement.Name != "schedule") throw new ArgumentException("root node 'schedule' expected", nameof(xml));
				}

				// XML -> uncrypted password
				this.Context.SecureConfig.UpdateXmlNodeWithPasswordEncryptedValue(doc.DocumentElement);

				// Only the children of the posted root are copied. The stored node keeps its own
				// attributes, id included, so an id in the posted XML changes nothing.
				nodeSchedule.InnerXml = doc.DocumentElement.InnerXml;
				// metadonnees
				nodeSchedule.SetAttribute("item-version", nodeSchedule.GetAttributeInt("item-version", 0) + 1);
				// The version on the line above is read from the stored node, with 0 when absent,
				// so a new schedule gets 1. The timestamps and a fresh etag then mark this save as
				// a new revision.
				nodeSchedule.SetAttribute("item-modified", System.DateTime.Now);
				nodeSchedule.SetAttribute("item-modified-utc", System.DateTime.UtcNow);
				nodeSchedule.SetAttribute("item-etag", Guid.NewGuid().ToString());
				bool scheduled;
				// On update the existing 'UserReport_' task is deleted before scheduling again; a
				// new schedule has no task to delete.
				if (update)
				{
					// reschedule the task
					this.Context.EventScheduler.DeleteTaskAsync("UserReport_" + scheduleId, true, CancellationToken.None).GetAwaiter().GetResult();
					scheduled = engine.ScheduleUserReportAsync(nodeSchedule, CancellationToken.None).GetAwaiter().GetResult();
				}
				else
				{
					// schedule the report
					scheduled = engine.ScheduleUserReportAsync(nodeSchedule, CancellationToken.None).GetAwaiter().GetResult();
				}

				// A false result only logs a warning. The configuration is still saved and audited
				// below.
				if (!scheduled && Sioux.IsWarning) Sioux.Warning("The user report: '" + scheduleId + "' has not been scheduled !");

				// Saved after scheduling, so a scheduling exception leaves the in-memory edit
				// unsaved.
				Renvolia.Configuration.Config.Save();
				this.Context.AuditConfigChanged(update ? "Configuration of Notification Schedule '" + scheduleId + "' changed" : "Added Notification Schedule " + scheduleId, token);
			}
			catch (System.Exception e)
			{
				throw CrystalAWD.ReportError("CrystalNotificationsSchedule.UpdateInfo," + scheduleId, e);
			}

			// For a new schedule this is the generated GUID, which the caller needs for later
			// updates, deletes and runs.
			return scheduleId;
		}

		/// <summary>Delete a notification schedule</summary>
		public void Delete(string sessionId, string scheduleId)
		{
			try
			{
				var token = this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);

				if (Sioux.IsInfo) Sioux.Info($"CrystalNotificationsSchedule.Delete({scheduleId}) by {token}");

				// The id is validated before it is placed in the XPath.
				string sPath = "schedules/schedule[@id='" + scheduleId.CheckIsValidXmlId() + "']";

				// Deleting an absent schedule is not an error: it only logs a warning, so repeated
				// deletes succeed.
				if (this.Context.ConfigNotifications.NodeExists(sPath))
				{
					this.Context.ConfigNotifications.RemoveNode(sPath);

					// The removal is saved before the scheduler task is deleted, so if task
					// deletion throws, the saved config already lacks the schedule.
					Config.Save();
					this.Context.EventScheduler.DeleteTaskAsync("UserReport_" + scheduleId, true, CancellationToken.None).GetAwaiter().GetResult();
					this.Context.AuditConfigChanged("Notification schedule '" + scheduleId + "' deleted", token);
				}
				else
				{
					// This warning is written without an IsWarning check, unlike the other log
					// calls.
					Sioux.Warning("Notification schedule '" + scheduleId + "' either did not exist or was already deleted previously.");
				}
			}
			catch (System.Exception e)
			{
				throw CrystalAWD.ReportError("CrystalNotificationsSchedule.Delete," + scheduleId, e);
			}
		}

		/// <summary> execute a notifications schedule with specific options.</summary>
		public string Execute(string sessionId, string scheduleId, string xml)
		{
			// Runs a stored schedule once with overrides from the posted XML. The stored
			// configuration is not changed.
			try
			{
				var token = this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);

				if (Sioux.IsInfo) Sioux.Info($"CrystalNotificationsSchedule.Execute({scheduleId}) by {token}");

				var engine = this.Context.ReportsCommunicator;
				if (engine == null) 
					throw new NotSupportedException("Server " + this.Context.ServerId + " (" + this.Context.ServerName + ") does not support this feature!");

				var doc = new XmlDocument();
				try
				{
					doc.LoadXml(xml);
				}
				catch (XmlException e)
				{
					throw new ArgumentException("Invalid Notification Schedule XML configuration: " + e.Message, e);
				}

				var nodeSchedules = this.Context.ConfigNotifications.GetOrCreateConfigNode("schedules");

				var nodeSchedule = nodeSchedules.SelectSingleNode("schedule[@id=\"" + scheduleId + "\"]");
				if (nodeSchedule == null) throw new ArgumentException("Notification schedule '" + scheduleId + "' is unknown", nameof(scheduleId));
				if (doc.DocumentElement == null) throw new ArgumentException("root XML node is missing", nameof(xml));
				if (doc.DocumentElement.Name != "schedule") throw new ArgumentException("root node 'schedule' expected", nameof(xml));

				// Period, group and default message come from the stored schedule; the period is
				// Quarter when its tag is absent.
				var periodStyle = nodeSchedule.GetTagEnum("period", UserBalancePeriod.Quarter);
				var userGroup = nodeSchedule.GetTag("userGroup", null);
				var message = nodeSchedule.GetTag("message", null);
				// Overrides are read from the posted execution element. Absent tags give null, or
				// false for the flags.
				var executionUser = doc.GetTag("execution/user", null);
				var executionUsers = doc.GetTag("execution/users", null);
				var isForceRecipient = doc.GetTagBool("execution/force-recipient", false);
				var executionRecipient = doc.GetTag("execution/recipient", null);
				var isOverrideMessage = doc.GetTagBool("execution/override-message", false);
				// The posted message defaults to the stored one, so an override without a message
				// tag still sends the stored text.
				var executionMessage = doc.GetTag("execution/message", message);
				var executionPeriodStr = doc.GetTag("execution/period", null);

				// The message is replaced only when override-message is true. For example, with
				// stored 'A' and posted 'B', false sends 'A' and true sends 'B'.
				var json = new JsonObject
				{
					["scheduleId"] = scheduleId,
					["period"] = (int) periodStyle,
					["userGroup"] = userGroup,
					["message"] = isOverrideMessage ? executionMessage : message,
					["users"] = executionUsers,
					["user"] = executionUser,
					["forcedStartDate"] = executionPeriodStr
				};
				// forcedRecipient is added only when force-recipient is true; otherwise the key is
				// absent rather than null.
				if (isForceRecipient)
				{ // override default report recipient
					json["forcedRecipient"] = executionRecipient;
				}
				// Blocks until the engine has accepted the launch, so launch errors reach the
				// catch below.
				engine.LaunchUserReportTask(json, CancellationToken.None).GetAwaiter().GetResult();
			}
			catch (System.Exception e)
			{
				throw CrystalAWD.ReportError("CrystalNotificationsSchedule.Execute," + scheduleId, e);
			}

			return scheduleId;
		}

		#endregion

		#region Internal Methods...

		/// <summary>
		/// Writes awd:schedules with enabled set to the lowercase text of config/schedules-enabled
		/// ("false" when absent), followed by each stored schedule's XML. First, each node's
		/// next-execution child is added or overwritten from the scheduler's task.next instant.
		/// That instant is shown as local time in the system default zone, and the change is made
		/// to the in-memory config node without saving it.
		/// </summary>
		internal void OutputListScheduleInfo(StringBuilder sb, string culture)
		{
			s_builder
				.BeginNodeAttribute(sb, "awd:schedules", "enabled", this.Context.ConfigNotifications.GetBoolean("config/schedules-enabled", false).ToString().ToLowerInvariant(), 0)
				.WriteLine(sb, ">", 0);

			// nodes
			foreach (XmlNode node in (this.Context.ConfigNotifications.SelectNodes("schedules/schedule").AsNodes() ?? new List<XmlNode>()))
			{
				// on met a jour la date de prochaine execution
				var taskId = node.GetAttributeGuid("id", Guid.Empty);
				// The id is parsed as a GUID with Guid.Empty as fallback, so a schedule whose id
				// isn't a GUID is looked up under 'UserReport_' plus the empty GUID.
				var scheduleTaskInfo = this.Context.EventScheduler.GetTaskDetailsAsync($"UserReport_{taskId}", CancellationToken.None).GetAwaiter().GetResult();
				var nextRun = scheduleTaskInfo?.Get<Instant>("task.next");
				// When the task is missing or has no next run, the stored next-execution value is
				// written unchanged.
				if (nextRun != null)
				{
					var xmlNextRun = node.SelectSingleNode("next-execution");
					var sNextRun = nextRun.Value.InZone(DateTimeZoneProviders.Bcl.GetSystemDefault()).LocalDateTime.ToString();
					if (xmlNextRun == null)
					{
						node.AddNode("next-execution", sNextRun);
					}
					else
					{
						xmlNextRun.InnerText = sNextRun;
					}
				}
				// The node is written after the update above, so the response carries the
				// refreshed next-execution.
				s_builder.WriteLine(sb, node.OuterXml, 0);
			}

			s_builder.WriteLine(sb, "</awd:schedules>", 0);
		}

		#endregion
	}
}
