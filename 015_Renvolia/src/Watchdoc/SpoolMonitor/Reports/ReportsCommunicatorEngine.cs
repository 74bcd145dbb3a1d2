/*
 * Builds and emails periodic per-user printing reports from the document statistics database. Init
 * creates the mail engine that the other methods use, so it must run before scheduling, and
 * ShutdownAsync removes every scheduled task name collected here. ScheduleUserReportsAsync
 * registers one scheduler task for each enabled "UserReport" schedule in the notification config.
 * When a task fires, LaunchUserReportTask works out the reporting window, finds users who printed
 * in it, and groups them by mail address. It then builds one report model per address through
 * GetUserReportModelAsync and sends it through SendBilanUserAsync, writing a run summary back into
 * the config.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Xml;
using Renvolia.Authentication;
using Renvolia.Collections.Generic;
using Renvolia.Configuration;
using Renvolia.Data;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Globalization.Wml;
using Renvolia.Integration;
using Renvolia.Monitoring.Reporting;
using Renvolia.Scheduling;
using Renvolia.Scheduling.TaskStore;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Tools;
using Renvolia.Watchdoc.SpoolMonitor.Reports.Models;
using NodaTime;

namespace Renvolia.Watchdoc.SpoolMonitor.Reports
{
	public sealed class ReportsCommunicatorEngine
	{
		#region constants
		/// <summary>
		/// Key under which user settings for reports are read and written, holding the last period
		/// sent per schedule.
		/// </summary>
		private const string REPORTS_STRING = "REPORTS";

		/// <summary>
		/// Standard five-field cron: minute 0, hour 0, day-of-month 3, so the task runs at midnight
		/// on the 3rd of every month.
		/// </summary>
		private const string SCHEDULE_REPORTS = "0 0 3 * *";

		private const string TABLE_DOCUMENTS = "documents";

		/// <summary>
		/// Documents with docLPAGES of 1500 or more are left out by most queries here, because each
		/// filter uses a strict less-than on this value.
		/// </summary>
		private const int MAX_PAGES_PER_PRINT = 1500;

		#endregion constants

		private WatchdocContext Context { get; }
		/// <summary>
		/// Null until Init runs and again after ShutdownAsync; methods that call Engine need Init
		/// to have run first.
		/// </summary>
		private MailEngine Engine { get; set; }
		private string OemCode { get; }
		/// <summary>
		/// Scheduler task names added by ScheduleUserReportAsync, so that ShutdownAsync can delete
		/// each of them.
		/// </summary>
		private List<string> ScheduledTasks { get; }

		#region contructor

		public ReportsCommunicatorEngine(WatchdocContext context)
		{
			Contract.NotNull(context, nameof(context));
			Context = context;
			OemCode = Oem.Code;
			this.ScheduledTasks = new List<string>();
		}

		#endregion contructor

		#region life cicle

		public void Init()
		{
			this.Engine = new MailEngine(Context);
		}

		/// <summary>
		/// Deletes the tasks one after another before disposing the engine, so a task cannot still
		/// be registered once Engine is null.
		/// </summary>
		public async Task ShutdownAsync()
		{
			foreach (var scheduledTask in ScheduledTasks) {
				await Context.EventScheduler.DeleteTaskAsync(scheduledTask, false, CancellationToken.None);
			}
			this.Engine?.Dispose();
			this.Engine = null;
		}

		#endregion life cicle

		#region user reports

		/// <summary>
		/// Goes through every "UserReport" schedule node and logs a warning for each one whose task
		/// was not scheduled; an empty selection returns at once.
		/// </summary>
		public async Task ScheduleUserReportsAsync(ConfigNode configNotifications, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();
			var schedules = configNotifications.SelectNodes("schedules/schedule[template='UserReport']");

			if (schedules.Count == 0)
				return;

			bool scheduled = false;
			for (int i = 0; i < schedules.Count; i++) {
				var scheduleConfig = schedules[i];
				bool taskScheduled = await ScheduleUserReportAsync(scheduleConfig, ct);
				scheduled = taskScheduled;
				if (!scheduled) {
					var id = KTL.GetAttribute(scheduleConfig, "id", null);
					if (Sioux.IsWarning)
						Sioux.Warning("The user report: '" + id + "' task has not been started !");
				}
			}
		}

		/// <summary>
		/// Returns false without scheduling when the "enabled" tag is false or missing, or when the
		/// id attribute is not a non-empty GUID. The task payload carries the period as an int and
		/// the optional execution overrides, which LaunchUserReportTask reads back when the task
		/// fires.
		/// </summary>
		public Task<bool> ScheduleUserReportAsync(XmlNode config, CancellationToken ct)
		{
			bool enabled = KTL.GetTagBool(config, "enabled", false);
			if (!enabled)
				return Task.FromResult(false);

			var scheduleId = KTL.GetAttributeGuid(config, "id", Guid.Empty);
			if (scheduleId == Guid.Empty) {
				if (Sioux.IsWarning)
					Sioux.Warning("Invalid configuration for UserReport, id cannot be empty !");
				return Task.FromResult(false);
			}

			// A missing period tag defaults to Quarter, which also picks the default cron below.
			var period = KTL.GetTagEnum<UserBalancePeriod>(config, "period", UserBalancePeriod.Quarter);

			string cron = KTL.GetTag(config, "cron", GetDefaultCronForPeriod(period));
			JsonObject jsonData = new JsonObject {
				["scheduleId"] = scheduleId,
				["period"] = (int)period,
				["message"] = KTL.GetTag(config, "message", null),
				["users"] = KTL.GetTag(config, "execution/users"),
				["user"] = KTL.GetTag(config, "execution/user"),
				["forcedStartDate"] = KTL.GetTag(config, "execution/period"),
			};
			// The name is recorded before the scheduler call returns, so ShutdownAsync tries to
			// delete it even if scheduling did not succeed.
			this.ScheduledTasks.Add($"UserReport_{scheduleId}");
			return Context.EventScheduler.ScheduleTaskAsync($"UserReport_{scheduleId}", jsonData, true, 1, cron, LaunchUserReportTask, null, null, false, ct);
		}

		/// <summary>
		/// Every listed period gets the same monthly cron; any other enum value throws
		/// NotSupportedException.
		/// </summary>
		private string GetDefaultCronForPeriod(UserBalancePeriod period)
		{
			//https://crontab.guru/#0_0_3_*_*
			switch (period) {
				case UserBalancePeriod.Month:
					return SCHEDULE_REPORTS;
				case UserBalancePeriod.Quarter:
					return SCHEDULE_REPORTS;
				case UserBalancePeriod.Quadrimester:
					return SCHEDULE_REPORTS;
				case UserBalancePeriod.Semester:
					return SCHEDULE_REPORTS;
				case UserBalancePeriod.Year:
					return SCHEDULE_REPORTS;
				case UserBalancePeriod.Lustrum:
					return SCHEDULE_REPORTS;
				case UserBalancePeriod.Decade:
					return SCHEDULE_REPORTS;
				default:
					throw new NotSupportedException($"The period '{period}' is not supported.");
			}
		}

		/// <summary>
		/// Scheduler callback that runs one user-report execution and returns the payload, adding
		/// "error.exception" if a send failed. Processing needs the schedule GUID, taken from
		/// "scheduleId" or, failing that, from the task id; if both are empty the payload is
		/// returned untouched.
		/// </summary>
		internal async Task<JsonObject> LaunchUserReportTask(JsonObject jsonData, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			string taskId = jsonData.Get<string>("task.id");
			// ID METIER : celui dans schedule
			string scheduleId = jsonData.Get<string>("scheduleId");
			if (string.IsNullOrEmpty(taskId) && string.IsNullOrEmpty(scheduleId))
				return jsonData;

			// reprend GUID de schedule
			if (string.IsNullOrEmpty(scheduleId)) {
				// Task ids have the form "UserReport_{guid}", so cutting off the prefix leaves the
				// schedule GUID.
				scheduleId = taskId.Substring("UserReport_".Length);
			}

			UserBalancePeriod period = (UserBalancePeriod)jsonData.Get<int>("period");
			string message = jsonData.Get<string>("message");
			string forcedRecipient = jsonData.Get<string>("forcedRecipient");
			string users = jsonData.Get<string>("users");
			string specificUser = jsonData.Get<string>("user");
			string forcedStartDateStr = jsonData.Get<string>("forcedStartDate");
			DateTime? forcedStartDate = null;
			if (!string.IsNullOrEmpty(forcedStartDateStr)) {
				try {
					// If parsing fails the error is logged, forcedStartDate stays null, and the
					// window is computed from the current date instead.
					forcedStartDate = StringConverters.ParseDateTime(forcedStartDateStr);
				}
				catch (Exception ex) {
					if (Sioux.IsError)
						Sioux.Error("An error occured while trying to parse the start date: '" + forcedStartDateStr + "'", ex);
				}
			}
			DateTime now = DateTime.Now;
			DateTime startDate;
			DateTime endDateExcluded;
			// A forced start date opens a window of one period length, with an exclusive end; for
			// example, start 2 Feb with Quarter gives end 2 May.
			if (forcedStartDate != null) {
				startDate = forcedStartDate.Value;
				switch (period) {
					case UserBalancePeriod.Month:
						endDateExcluded = startDate.AddMonths(1);
						break;
					case UserBalancePeriod.Quarter:
						endDateExcluded = startDate.AddMonths(3);
						break;
					case UserBalancePeriod.Quadrimester:
						endDateExcluded = startDate.AddMonths(4);
						break;
					case UserBalancePeriod.Semester:
						endDateExcluded = startDate.AddMonths(6);
						break;
					case UserBalancePeriod.Year:
						endDateExcluded = startDate.AddYears(1);
						break;
					case UserBalancePeriod.Lustrum:
						endDateExcluded = startDate.AddYears(5);
						break;
					case UserBalancePeriod.Decade:
						endDateExcluded = startDate.AddYears(10);
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}
			}
			else {
				// Without a forced date, the window is the last complete period before today,
				// starting on the first of a month.
				switch (period) {
					case UserBalancePeriod.Month:
						var prevPeriod = now.AddMonths(-1);
						startDate = new DateTime(prevPeriod.Year, prevPeriod.Month, 1);
						endDateExcluded = startDate.AddMonths(1);
						break;
					case UserBalancePeriod.Quarter:
						// Quarter example: in May, currQuarter = (4/3)+1 = 2 and startMonth = 4,
						// so the end is 1 April and the start is 1 January, which is the previous
						// full quarter. Quadrimester and Semester use the same steps with 4 and 6.
						var currQuarter = ((now.Month - 1) / 3) + 1;
						var startMonth = (currQuarter - 1) * (3) + 1;
						endDateExcluded = new DateTime(now.Year, startMonth, 1);
						startDate = endDateExcluded.AddMonths(-3);
						break;
					case UserBalancePeriod.Quadrimester:
						var currQuadri = ((now.Month - 1) / 4) + 1;
						var startMonthQuadri = (currQuadri - 1) * (4) + 1;
						endDateExcluded = new DateTime(now.Year, startMonthQuadri, 1);
						startDate = endDateExcluded.AddMonths(-4);
						break;
					case UserBalancePeriod.Semester:
						var currSemester = ((now.Month - 1) / 6) + 1;
						var startMonthSemester = (currSemester - 1) * (6) + 1;
						endDateExcluded = new DateTime(now.Year, startMonthSemester, 1);
						startDate = endDateExcluded.AddMonths(-6);
						break;
					case UserBalancePeriod.Year:
						var prevYear = now.AddYears(-1);
						startDate = new DateTime(prevYear.Year, 1, 1);
						endDateExcluded = startDate.AddYears(1);
						break;
					case UserBalancePeriod.Lustrum:
						var oldPeriod = now.AddYears(-5);
						startDate = new DateTime(oldPeriod.Year, 1, 1);
						endDateExcluded = startDate.AddYears(5);
						break;
					case UserBalancePeriod.Decade:
						var lastPeriod = now.AddYears(-10);
						startDate = new DateTime(lastPeriod.Year, 1, 1);
						endDateExcluded = startDate.AddYears(10);
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}
			}
			// Only users with at least one printed document under the page limit in the window are
			// candidates.
			var usersToAnalyze = GetUsersWithPrintForPeriod(startDate, endDateExcluded);

			// calcul des deciles sur l'ensemble des utilisateurs
			List<int> deciles = null;
			// Deferred so the decile query runs only if at least one mail is actually sent, and at
			// most once, through the null-coalescing assignment at the send call.
			Func<List<int>> retrieveDeciles = () => {
				var topData = new List<int>();
				var sqlQueryDecile = Context.Statistics.SQLProxy.CreateSelectQuery($@"docDOMAIN, docUSER, SUM(docLPAGES) as lpages, ntile(10) over (order by SUM(docLPAGES) ASC) as tile", TABLE_DOCUMENTS)
					.AddWhereGE("docDATEOPERATION", startDate)
					.AddWhereLT("docDATEOPERATION", endDateExcluded)
					.AddWhereEQ("docPRINTED", 1)
					.GroupedBy($@"docDOMAIN, docUSER");
					// The inner query uses ntile(10) to split the per-user printed page totals
					// into ten ascending tiles, and this outer query takes the lowest total in
					// each tile. The result is up to ten thresholds in ascending order, covering
					// all users and not limited by page size.
					var sqlSQuery = Context.Statistics.SQLProxy.CreateRawQuery("SELECT MIN(lpages) FROM (" + sqlQueryDecile.RawSql + ") data GROUP BY tile ORDER BY tile ASC");
					using (DbDataReader row = Context.Statistics.SQLProxy.ExecuteReader(sqlSQuery, CommandBehavior.CloseConnection)) {
						if (row.HasRows) {
						while (row.Read()) {
							topData.Add(SqlHelper.ObjectToInt(row[0], 0));
						}
					}
				}

				return topData;
			};


			Dictionary<string, List<UserModel>> usersToExecute = new Dictionary<string, List<UserModel>>();
			foreach ((string domainUser, string userUser) in usersToAnalyze) {
				#region execution if needed
				// A specific user in the payload limits the run to that login, compared
				// case-insensitively; otherwise "LASTUNSENT" skips users whose recorded
				// MaxSentPeriod for this schedule is the same as or later than this window's
				// start.
				if (!string.IsNullOrEmpty(specificUser)) {
					if (!string.Equals(userUser, specificUser, StringComparison.OrdinalIgnoreCase))
						continue;
				}
				else if (!string.IsNullOrEmpty(users) && string.Equals(users, "LASTUNSENT", StringComparison.OrdinalIgnoreCase)) {
					var userSettings = await Context.UserSettings.GetUserSettingsAsync(domainUser, userUser, REPORTS_STRING, UserSettingOptions.Default, ct);
					if (userSettings != null) {
						DateTime maxSent = userSettings.GetPath<DateTime?>(scheduleId + ".MaxSentPeriod", false) ?? DateTime.MinValue;
						if (startDate <= maxSent)
							continue;
					}
				}
				#endregion


				// Users the mail engine cannot resolve are skipped with a warning and are not
				// counted in the report total.
				var userModel = Engine.GetUserInfos(domainUser, userUser);
				if (userModel == null) {
					if (Sioux.IsWarning)
						Sioux.Warning("Could not get any information for user " + domainUser + @"\" + userUser + ". Skipping...");
					continue;
				}
				// Accounts are grouped by mail address, so several logins sharing one address get
				// a single combined report.
				if (!usersToExecute.ContainsKey(userModel.Mail)) {
					usersToExecute.Add(userModel.Mail, new List<UserModel>());
				}
				usersToExecute[userModel.Mail].Add(userModel);
			}
			// Counts successful sends only; a failed send stores its exception message in the
			// payload, which overwrites any earlier one, and the loop goes on to the next address.
			int i = 0;
			foreach (string userMail in usersToExecute.Keys) {
				try {
					await SendBilanUserAsync(scheduleId, usersToExecute[userMail], startDate, endDateExcluded, message, forcedRecipient, deciles ?? (deciles = retrieveDeciles()), ct);
					++i;
				}
				catch (Exception ex) {
					jsonData["error.exception"] = ex.Message;
				}
			}
			var exceptionMessage = jsonData.Get<string>("error.exception");

			// Summary such as "3/4 " followed by a localized message, using the plural text only
			// when more than one mail was sent.
			string report = $@"{i}/{usersToExecute.Count} " + WmlMessages.GetResolver("service").GetLanguagePack(WmlMessages.DefaultCultureCode).GetMessage("reports/templates/" + (i > 1 ? "multipleMailsSent" : "singularMailSent"));
			if (!string.IsNullOrEmpty(exceptionMessage)) {
				report = report + System.Environment.NewLine
					+ WmlMessages.GetResolver("service").GetLanguagePack(WmlMessages.DefaultCultureCode).GetMessage("reports/templates/lastError") + System.Environment.NewLine
					+ exceptionMessage;
			}

			var data1 = await Context.EventScheduler.GetTaskDetailsAsync("UserReport_" + scheduleId, ct);
			var configNotifications = Context.ConfigNotifications;
			// The run time and summary are stored as child nodes of the matching schedule config
			// node, updating them if present and creating them otherwise, and then saved.
			var schedule = configNotifications.SelectSingleNode("schedules/schedule[@id='" + scheduleId + "']");
			var nodeLastExec = KTL.SelectSingleNode(schedule, "last-execution");
			var dt = NodaTime.SystemClock.Instance.GetCurrentInstant().InZone(NodaTime.DateTimeZoneProviders.Bcl.GetSystemDefault()).LocalDateTime.ToString();
			if (nodeLastExec != null) {
				nodeLastExec.InnerText = dt;
			}
			else {
				KTL.AddNode(schedule, "last-execution", dt);
			}
			var reportNode = KTL.SelectSingleNode(schedule, "last-execution-report");
			if (reportNode != null) {
				reportNode.InnerText = report;
			}
			else {
				KTL.AddNode(schedule, "last-execution-report", report);
			}
			Config.Save();


			return jsonData;
		}

		/// <summary>
		/// Builds the send-completion callback. It does nothing if the send reported an exception;
		/// on success it stores the report's StartDate as MaxSentPeriod under the schedule id in
		/// the user's REPORTS settings, which is the value the LASTUNSENT filter compares against.
		/// Errors while saving are logged and not rethrown.
		/// </summary>
		private Action<MailMessage, Exception, object> GetCallBackAction(ReportMailModelBase model, CancellationToken ct)
		{
			var cmd = new Action<MailMessage, Exception, object>(async (msg, e, state) => {
				if (e != null)
					return;
				try {
					var data = (await Context.UserSettings.GetUserSettingsAsync(model.User.Domain, model.User.User, REPORTS_STRING, UserSettingOptions.Default, ct))
						?? new JsonObject();
					
					data.SetPath(model.ScheduleId + ".MaxSentPeriod", model.StartDate);
					await Context.UserSettings.UpdateUserSettingsAsync(model.User.Domain, model.User.User, REPORTS_STRING, data, ct);
				}
				catch (Exception ex) {
					if (Sioux.IsError)
						Sioux.Error("An error occured while saving the report settings of user " + model.User.Domain + @"\" + model.User.User, ex);
				}
			});

			return cmd;
		}
		/// <summary>
		/// Returns each distinct (domain, user) pair with a printed document in [startDate,
		/// endDate) and docLPAGES under the limit; an empty result gives an empty list.
		/// </summary>
		public List<(string Domain, string User)> GetUsersWithPrintForPeriod(DateTime startDate, DateTime endDate)
		{
			var users = new List<(string Domain, string User)>();
			var sqlQuery = Context.Statistics.SQLProxy.CreateSelectQuery("DISTINCT docDOMAIN, docUSER", TABLE_DOCUMENTS)
				.AddWhereGE("docDATEOPERATION", startDate)
				.AddWhereLT("docDATEOPERATION", endDate)
				.AddWhereEQ("docPRINTED", 1)
				.AddWhereLT("docLPAGES", MAX_PAGES_PER_PRINT);
			using (DbDataReader dr = Context.Statistics.SQLProxy.ExecuteReader(sqlQuery, CommandBehavior.CloseConnection)) {
				if (dr.HasRows) {
					while (dr.Read()) {
						users.Add((dr.GetString(0), dr.GetString(1)));
					}
				}
			}
			return users;
		}


		/// <summary>
		/// Resolves each pair through the mail engine restricted to authorizedGroups, dropping any
		/// that return null.
		/// </summary>
		private List<UserModel> GetUserInfos(List<(string Domain, string User)> users, List<string> authorizedGroups)
		{
			var usersIfos = new List<UserModel>(users.Count);
			foreach ((string domain, string user) in users) {
				var infos = Engine.GetUserInfos(domain, user, authorizedGroups);
				if (infos != null) {
					usersIfos.Add(infos);
				}
			}
			return usersIfos;
		}

		public UserModel GetUserInfos(string domain, string user, List<string> authorizedGroups)
		{
			return Engine.GetUserInfos(domain, user, authorizedGroups);
		}

		/// <summary>
		/// Returns null when the user cannot be resolved; otherwise builds the report for that
		/// single user.
		/// </summary>
		public Task<UserReportModel> GetUserReportModelAsync(string domain, string user, DateTime startDate, DateTime endDate, CancellationToken ct)
		{
			var userInfos = Engine.GetUserInfos(domain, user);
			if (userInfos == null) {
				return Task.FromResult<UserReportModel>(null);
			}
			return GetUserReportModelAsync(new List<UserModel>() { userInfos }, startDate, endDate, ct);
		}

		// les requêtes de cette méthode sont utilisées pour apparaître dans les lignes du tableau, pour une date de fin incluse.
		public async Task<UserReportModel> GetUserReportModelAsync(List<UserModel> users, DateTime startDate, DateTime endDate, CancellationToken ct)
		{
			#region conditions
			ct.ThrowIfCancellationRequested();
			var model = new UserReportModel() {
				StartDate = startDate,
				EndDate = endDate,
			};

			// Probe query checking that any of the given users has at least one document in the
			// window, excluding queues matching "%remote%". The per-user domain-AND-user filters
			// built here are reused by the detail queries below.
			var isDataQuery = Context.Statistics.SQLProxy.CreateSelectQuery("docID", TABLE_DOCUMENTS)
				.AddWhereNOTLK("docQUEUE", "%remote%")
				.AddWhereGE("docDATEOPERATION", startDate)
				.AddWhereLT("docDATEOPERATION", endDate)
				.AddWhereLT("docLPAGES", MAX_PAGES_PER_PRINT)
				.Take(1);
			var usrFilters = new List<string>();
			foreach (var user in users) {
				var filterDomain = isDataQuery.GetWhereEQ("docDOMAIN", user.Domain);
				var filterUser = isDataQuery.GetWhereEQ("docUSER", user.User);
				usrFilters.Add(isDataQuery.GetWhereAND(filterDomain, filterUser));
			}
			isDataQuery.AddWhereOR(usrFilters);
			var hasData = SqlHelper.ObjectToInt(await Context.Statistics.SQLProxy.ExecuteScalarAsync(isDataQuery, ct), 0);
			#endregion conditions

			// When no document matches, the model is returned with only its dates set and no
			// current or previous period.
			if (hasData > 0) {
				// Gets the number of total sheets printed
				var ssSqlQuery = @"SUM(docPAGES) AS nbFeuilles";
				// These two sheet totals have no user filter, so GroupUse and GroupSaved describe
				// all users in the window: printed (docPRINTED = 1) and not printed (docPRINTED =
				// 0).
				var iSqlQuery = Context.Statistics.SQLProxy.CreateSelectQuery(ssSqlQuery, TABLE_DOCUMENTS)
				.AddWhereGE("docDATEOPERATION", startDate)
				.AddWhereLT("docDATEOPERATION", endDate)
				.AddWhereEQ("docPRINTED", 1)
				.AddWhereLT("docLPAGES", MAX_PAGES_PER_PRINT);
				var diNbSheetsFromPrints = SqlHelper.ObjectToInt(Context.Statistics.SQLProxy.ExecuteScalar(iSqlQuery), 0);

				var mSqlQuery = Context.Statistics.SQLProxy.CreateSelectQuery(ssSqlQuery, TABLE_DOCUMENTS)
				.AddWhereGE("docDATEOPERATION", startDate)
				.AddWhereLT("docDATEOPERATION", endDate)
				.AddWhereEQ("docPRINTED", 0)
				.AddWhereLT("docLPAGES", MAX_PAGES_PER_PRINT);
				var diNbSheetsNotPrinted = SqlHelper.ObjectToInt(Context.Statistics.SQLProxy.ExecuteScalar(mSqlQuery), 0);

				// Each sum is multiplied by docPRINTED so that unprinted rows add nothing. For
				// duplex, when the per-copy logical page count is odd, one sheet per copy is
				// subtracted: docLPAGES 10 with 2 copies gives 5 per copy, which is odd, so 2 is
				// taken off docPAGES.
				var sDetailsSqlQuery = @"SUM(docLPAGES*docPRINTED) as nbPages,
					SUM(docCPAGES*docPRINTED) as nbColor,
					SUM(docRCOST*docPRINTED) as costPrinted,
					SUM(docPRINTED * docDUPLEX * (docPAGES - (((docLPAGES / CASE WHEN docNUMCOPIES = 0 THEN 1 ELSE docNUMCOPIES END) % 2) * docNUMCOPIES))) as nbDuplex,
					SUM(docPAGES * docPRINTED) AS nbFeuilles";
				var subQuery1 = Context.Statistics.SQLProxy.CreateSelectQuery(sDetailsSqlQuery, TABLE_DOCUMENTS)
					.AddWhereGE("docDATEOPERATION", startDate)
					.AddWhereLT("docDATEOPERATION", endDate)
					.AddWhereLT("docLPAGES", MAX_PAGES_PER_PRINT)
					.AddWhereOR(usrFilters);

				using (DbDataReader dr = Context.Statistics.SQLProxy.ExecuteReader(subQuery1, CommandBehavior.CloseConnection)) {
					if (dr.HasRows) {
						dr.Read();
						// The environment figures are rounded up with Math.Ceiling, so any
						// non-zero sheet count gives at least 1; for example, 1200 sheets / 500 =
						// 2.4, which becomes 3 Ramettes.
						model.CurrentPeriod = new PrintDuringPeriod {
							ColorPages = SqlHelper.ObjectToInt(dr["nbColor"], 0),
							Cost = SqlHelper.ObjectToDouble(dr["costPrinted"], 0),
							DuplexPages = SqlHelper.ObjectToInt(dr["nbDuplex"], 0),
							Pages = SqlHelper.ObjectToInt(dr["nbPages"], 0),
							Sheets = SqlHelper.ObjectToInt(dr["nbFeuilles"], 0),
							GroupUse = new Models.Environment() {
								Eau = Convert.ToInt32(Math.Ceiling(diNbSheetsFromPrints / 800d)),
								Energie = Convert.ToInt32(Math.Ceiling(diNbSheetsFromPrints * 4.75d / 200000d)),
								Arbres = Convert.ToInt32(Math.Ceiling(diNbSheetsFromPrints / 10000d)),
								Ramettes = Convert.ToInt32(Math.Ceiling(diNbSheetsFromPrints / 500d)),
								CO2 = Convert.ToInt32(Math.Ceiling(diNbSheetsFromPrints / 99.166d))
							},
							GroupSaved = new Models.Environment() {
								Eau = Convert.ToInt32(Math.Ceiling(diNbSheetsNotPrinted / 800d)),
								Energie = Convert.ToInt32(Math.Ceiling(diNbSheetsNotPrinted * 4.75d / 200000d)),
								Arbres = Convert.ToInt32(Math.Ceiling(diNbSheetsNotPrinted / 10000d)),
								Ramettes = Convert.ToInt32(Math.Ceiling(diNbSheetsNotPrinted / 500d)),
								CO2 = Convert.ToInt32(Math.Ceiling(diNbSheetsNotPrinted / 99.166d))
							}
						};
					}
				}

				// The comparison window length depends on the current window length: 90 days (a
				// quarter) is over 31 but at most 93, so the previous data starts three months
				// before startDate.
				DateTime backwardStart = startDate;
				double backwardTotalDays = (endDate - startDate).TotalDays;
				if (backwardTotalDays <= 31) {
					// On sélectionne une période ~ 1 mois avant
					backwardStart = startDate.AddMonths(-1);
				}
				else if (backwardTotalDays <= 93) {
					// On sélectionne une période ~ 3 mois avant
					backwardStart = startDate.AddMonths(-3);
				}
				else {
					// On sélectionne une période ~ 1 an avant
					backwardStart = startDate.AddMonths(-12);
				}
				// The comparison window ends 3 ms before startDate, and the query uses less-than,
				// so it never overlaps the current window.
				DateTime backwardEnd = startDate.AddMilliseconds(-3);

				var backwardQuery = Context.Statistics.SQLProxy.CreateSelectQuery(sDetailsSqlQuery, TABLE_DOCUMENTS)
					.AddWhereGE("docDATEOPERATION", backwardStart)
					.AddWhereLT("docDATEOPERATION", backwardEnd)
					.AddWhereLT("docLPAGES", MAX_PAGES_PER_PRINT)
					.AddWhereOR(usrFilters);
				using (DbDataReader dr = Context.Statistics.SQLProxy.ExecuteReader(backwardQuery, CommandBehavior.CloseConnection)) {
					if (dr.HasRows) {
						dr.Read();
						model.PreviousPeriod = new PrintDuringPeriod {
							ColorPages = SqlHelper.ObjectToInt(dr["nbColor"], 0),
							Cost = SqlHelper.ObjectToDouble(dr["costPrinted"], 0),
							DuplexPages = SqlHelper.ObjectToInt(dr["nbDuplex"], 0),
							Pages = SqlHelper.ObjectToInt(dr["nbPages"], 0),
							Sheets = SqlHelper.ObjectToInt(dr["nbFeuilles"], 0)
						};
					}
				}
			}
			return model;
		}

		/// <summary>
		/// Sends one report to the address shared by the given users, which must contain at least
		/// one entry because users[0] supplies the recipient. The deciles are passed through
		/// unchanged into the model.
		/// </summary>
		public async Task SendBilanUserAsync(string scheduleId, List<UserModel> users, DateTime startDate, DateTime endDate, string message, string forcedRecipient, List<int> deciles, CancellationToken ct)
		{
			// les requêtes sous GetUserReportModelAsync sont utilisées pour apparaître dans les lignes du tableau, pour une date de fin incluse.
			var model = await GetUserReportModelAsync(users, startDate, endDate, ct);
			string userCulture = WmlMessages.DefaultCultureCode;
			// The first non-empty culture among the users decides the subject language and is
			// written onto users[0] before the mail model is built.
			foreach (var user in users) {
				if (!string.IsNullOrEmpty(user.Culture)) {
					userCulture = user.Culture;
					break;
				}
			}
			model.ScheduleId = scheduleId;
			model.Subject = WmlMessages.GetResolver("service").GetLanguagePack(userCulture).GetMessage("reports/templates/UserReport/subject");
			model.Deciles = deciles;
			model.CustomMessage = message;
			var userModel = users[0];
			userModel.Culture = userCulture;
			// Recipient, sender and branding come from the engine's generic mail model for
			// users[0], with forcedRecipient passed along, and are copied onto the report model.
			var globalModel = Engine.GetMailModel<UserReportModel>(userModel, forcedRecipient);
			model.SendTo = globalModel.SendTo;
			model.From = globalModel.From;
			model.Priority = globalModel.Priority;
			model.SubjectPrefix = globalModel.SubjectPrefix;
			model.Theme = globalModel.Theme;
			model.UrlWebClient = globalModel.UrlWebClient;
			model.UrlDspWeb = globalModel.UrlDspWeb;
			model.HasCustomLogo = globalModel.HasCustomLogo;
			model.AdminMail = globalModel.AdminMail;
			model.AdminPhone = globalModel.AdminPhone;
			model.User = globalModel.User;

			if (Sioux.IsDebug)
				Sioux.Debug("Launching SendMailAsync for the report UserReport");

			// The callback records MaxSentPeriod only after a send completes without an exception.
			await Engine.SendMailAsync<UserReportModel>(model, "UserReportMail", GetCallBackAction(model, ct), ct);
		}
		private static readonly SiouxSink Sioux = new SiouxSink("REPORTS", "ReportsCommunicatorHelper");
		#endregion user report
	}
}
