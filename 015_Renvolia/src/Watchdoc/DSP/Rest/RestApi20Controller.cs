/*
 * Defines an error payload type and a version 2.0 controller that returns read-only server
 * diagnostics as JSON. ApiError's static factories fill Code, Reason and Message, and they supply
 * a default Message when the caller passes none. The argument factories also set Param. The
 * controller reads all its state from the WatchdocContext given to its constructor. It serves
 * three GET routes: a full status snapshot, license details and the LDAP server state. Each builds
 * an anonymous object and passes it to Json. A missing license or LDAP server gives a reduced
 * object rather than an error.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Renvolia.Ldap.Server;
using Renvolia.Licensing;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Scheduling;
using Renvolia.Watchdoc.SpoolMonitor;

namespace Renvolia.Watchdoc.DSP.Rest
{
	/// <summary>
	/// Code is the broad category, Reason is a string naming the specific case, and Message is the
	/// text for humans.
	/// </summary>
	[DebuggerDisplay("Code={Code}, Reason={Reason}, Message={Message}")]
	public sealed class ApiError
	{

		public ApiErrorCode Code { get; set; }

		public string Reason { get; set; }

		public string Message { get; set; }

		/// <summary>
		/// Set only by MissingArgument and InvalidArgument, where it names the argument at fault.
		/// </summary>
		public string Param { get; set; }

		/// <summary>
		/// Value and StackTrace are not set by any factory here, so callers must fill them
		/// themselves.
		/// </summary>
		public string Value { get; set; }

		public string StackTrace { get; set; }

		public static ApiError ServerError(System.Exception error)
		{
			// Reason is the exception's short type name, for example "TimeoutException". The stack
			// trace is not copied into StackTrace.
			return new ApiError() { Code = ApiErrorCode.ServerError, Reason = error.GetType().Name, Message = error.Message };
		}

		public static ApiError MissingBody(string message = null)
		{
			return new ApiError() { Code = ApiErrorCode.InvalidRequest, Reason = "MissingBody", Message = message ?? "Request body is missing" };
		}

		public static ApiError InvalidBody(string message = null)
		{
			return new ApiError() { Code = ApiErrorCode.InvalidRequest, Reason = "InvalidBody", Message = message ?? "Request body is invalid" };
		}

		public static ApiError MissingArgument(string name, string message = null)
		{
			// With name "login" and no message, Message becomes "Argument login is missing".
			return new ApiError() { Code = ApiErrorCode.InvalidRequest, Reason = "MissingArgument", Param = name, Message = message ?? ("Argument " + name + " is missing") };
		}

		public static ApiError InvalidArgument(string name, string message = null)
		{
			// Because ?? binds more loosely than +, the whole concatenation is the default, so
			// "login" gives "Invalid value for argument login.".
			return new ApiError() { Code = ApiErrorCode.InvalidRequest, Reason = "InvalidArgument", Param = name, Message = message ?? "Invalid value for argument " + name + "." };
		}

	}
	/// <summary>
	/// Each action reads live values from the context on every call, so nothing is cached between
	/// requests.
	/// </summary>
	public sealed class RestApi20Controller : ApiController
	{

		private WatchdocContext Watchdoc { get; }

		public RestApi20Controller(WatchdocContext watchdoc)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(watchdoc, nameof(watchdoc));

			this.Watchdoc = watchdoc;
		}

		#region Server

		#region ServerStatus...

		[HttpGet("~/2.0/server/status")]
		public DspResult ServerStatus()
		{
			var watchdoc = this.Watchdoc;

			var server = watchdoc.Server;
			var statistics = watchdoc.Statistics;
			var license = watchdoc.License;
			var httpServer = watchdoc.HttpServer;
			var perfCounters = watchdoc.PerfCounters;
			// Workers are enumerated once, and each one is projected into a plain snapshot.
			// RecentJobs therefore has exactly one entry per worker, busy or idle.
			var workers = watchdoc.Scheduler.EnumWorkers();
			var jobs = new List<object>();
			foreach (Worker worker in workers)
			{
				var job = new
				{
					Id = worker.Id,
					Operation = worker.CurrentTaskOperation,
					IsBusy = worker.IsBusy,
					CurrentTask = worker.CurrentTask,
					CurrentTaskRunningSince = worker.CurrentTaskRunningSince,
					TotalDuration = worker.TotalDuration,
					FailureCount = worker.FailureCount
				};
				jobs.Add(job);
			}

			// A null license counts as invalid rather than causing an exception.
			bool isLicenseValid = license?.IsValid ?? false;

			// With no license, ErrorCode falls back to MissingLicense and ErrorMessage to "Missing
			// License", while the other license fields become null. In Replica, the replication
			// and migration status is only queried while that process is running, and is null
			// otherwise. Missing start or completion dates are reported as DateTime.MinValue
			// instead of null. The three Is*Server flags are derived from server.Type, so exactly
			// one of them is true only when Type is Master, Slave or Single.
			var result = new
			{
				ServerId = watchdoc.ServerId,
				ServerVersion = watchdoc.ServerVersion,
				IsReady = watchdoc.IsReady,
				JobCount = watchdoc.JobCount,
				PrinterQueuesCount = watchdoc.PrinterQueuesCount,
				RemoteQueueCount = watchdoc.RemoteQueueCount,
				ServerDns = watchdoc.ServerDns,
				ServerAliasDns = watchdoc.ServerAliasDns,
				ServerTags = watchdoc.ServerTags,
				ServerPublicIp = watchdoc.ServerPublicIp,
				ServerPID = AWDSpoolMonitor.ServerPID,
				Online = watchdoc.StatusFlags.Online,
				ServiceUptime = watchdoc.ServiceUptime,
				ServiceUsedMemory = AWDSpoolMonitor.ServiceUsedMemory,
				DocsDeleted = perfCounters.StatsDocsDeleted,
				JobsPrinted = perfCounters.StatsDocsPrinted,
				JobsSpooled = perfCounters.StatsDocsSpooled,
				FreeMemory = perfCounters.StatsFreeMemory,
				LoadAverage = perfCounters.StatsLoadAverage,
				LoadAverageWatchdoc = perfCounters.StatsWatchdocLoadAverage,
				LoadAverageSpooler = perfCounters.StatsSpoolerLoadAverage,
				LoadAverageSql = perfCounters.StatsSqlLoadAverage,
				LoadAverageLdap = perfCounters.StatsLdapLoadAverage,
				QueuedJobs = perfCounters.StatsQueuedJobs,
				ServerMemory = perfCounters.StatsServerMemory,
				SqlQueries = perfCounters.StatsServerSQLQueries,
				SpoolDiskFree = perfCounters.StatsSpoolDiskFree,
				PrintApiCalls = perfCounters.StatsPrintApiCalls,
				PrintApiSizeIn = perfCounters.StatsPrintApiSizeIn,
				PrintApiSizeOut = perfCounters.StatsPrintApiSizeOut,
				PrintApiDistinctUsers = perfCounters.StatsPrintApiDistinctUsers,
				PrintApiDistinctDevices = perfCounters.StatsPrintApiDistinctDevices,
				PrintApiOutdatedClients = perfCounters.StatsPrintApiOutdatedClients,
				AuthTotalSuccessPercentage = perfCounters.StatsWesAuth,
				SpoolerOnline = watchdoc.StatusFlags.SpoolerIsOnline,
				SpoolerRestarting = watchdoc.StatusFlags.SpoolerIsRestarting,
				License = new
				{
					IsValid = isLicenseValid,
					ErrorCode = (license?.ErrorCode ?? LicenseStatusCode.MissingLicense).ToString(),
					ErrorMessage = license?.ErrorMessage ?? "Missing License",
					IsExpired = license?.IsExpired,
					ExpirationDate = license?.ExpirationDate,
					IsDemoVersion = license?.IsDemoVersion,
					IsExperimentalFeaturesEnabled = license?.IsExperimentalFeaturesEnabled,
				},
				PMV = new
				{
					IsEnabled = watchdoc.Bank.IsEnabled,
					IsReady = watchdoc.Bank.IsReady,
				},
				Replica = new
				{
					IsEnabled = statistics.IsEnabled,
					IsReady = statistics.IsReady,
					LastErrorMessage = statistics.LastErrorMessage,
					IsReadOnly = statistics.IsReadOnly,
					DatabaseVersion = statistics.DatabaseVersion,
					DataReplicationEnabled = statistics.IsDataReplicationEnabled,
					DataReplicationWillBeDelayedRandomly = statistics.IsDataReplicationDelayedRandomly,
					DataReplicationRunning = statistics.IsDataReplicationRunning,
					DataReplicationStatus = statistics.IsDataReplicationRunning ? statistics.GetDataReplicationStatus(null) : null,
					DataReplicationLastError = statistics.LastDataReplicationError,
					DataReplicationLastCompleted = statistics.LastDataReplicationCompletionDate ?? System.DateTime.MinValue,
					DataReplicationLastStarted = statistics.LastDataReplicationStartDate ?? System.DateTime.MinValue,
					DataMigrationEnabled = statistics.IsDataMigrationEnabled,
					DataMigrationRequired = statistics.IsDataMigrationRequired,
					DataMigrationRunning = statistics.IsDataMigrationRunning,
					DataMigrationStatus = statistics.IsDataMigrationRunning ? statistics.GetDataMigrationStatus(null) : null,
					DataMigrationLastError = statistics.LastDataMigrationError,
					DataMigrationLastCompleted = statistics.LastDataMigrationCompletionDate ?? System.DateTime.MinValue,
					DataMigrationLastStarted = statistics.LastDataMigrationStartDate ?? System.DateTime.MinValue,
					MaxDuration = statistics.MaxDuration,
					FreezesDuration = statistics.FreezesDuration,
					FreezesCount = statistics.FreezesCount,
				},
				HttpServer = new
				{
					IsRunning = httpServer.IsRunning,
					AllowKeepAlive = httpServer.AllowKeepAlive,
					AllowRequestDecompression = httpServer.AllowRequestDecompression,
					ClientsCount = httpServer.ClientsCount,
					LogEnabled = httpServer.LogEnabled,
					OptimizeForLocalNetwork = httpServer.OptimizeForLocalNetwork,
					OptimizeForMassClients = httpServer.OptimizeForMassClients,
					PacketDumpEnabled = httpServer.PacketDumpEnabled,
					RequestsInFlight = httpServer.RequestsInFlight,
				},
				WatchdocServer = new
				{
					IsMainServer = server.Type == WatchdocServerType.Master,
					IsSlaveServer = server.Type == WatchdocServerType.Slave,
					IsStandAloneServer = server.Type == WatchdocServerType.Single,
					Type = server.Type.ToString(),
					Name = server.Name,
					AdminName = server.AdminName,
					AdminMail = server.AdminMail
				},
				RecentJobs = jobs,
			};

			// The anonymous object's property names become the keys of the JSON response.
			return Json(result);
		}

		#endregion

		#region License ...

		/// <summary>
		/// GET /2.0/server/license
		/// </summary>
		[HttpGet("~/2.0/server/license")]
		public DspResult LicenseInfos()
		{
			// The license can be null, and that case returns a smaller object instead of failing.
			var license = this.Watchdoc.License;
			if (license == null)
			{
				// This reuses the same fallback values as the status endpoint, so both routes
				// report a missing license the same way.
				return Json(new
				{
					IsValid = false,
					ErrorCode = LicenseStatusCode.MissingLicense.ToString(),
					ErrorMessage = "Missing License",
				});
			}

			// Counters and features are each fetched once and embedded in the response as
			// returned.
			var counters = license.GetCounters();
			var features = license.GetFeatures();

			var result = new
			{
				IsValid = license.IsValid,
				ErrorCode = license.ErrorCode.ToString(),
				ErrorMessage = license.ErrorMessage,
				IsExpired = license.IsExpired,
				ExpirationDate = license.ExpirationDate,

				ClientName = license.ClientName,
				Counters = counters,
				Features = features,
				FamilyCode = license.FamilyCode.ToString(),
				FriendlyText = license.FriendlyText,
				IsOem = license.IsOem,
				OemCode = license.OemCode,
				CreationDate = license.CreationDate,
				IsClusterEnabled = license.IsClusterEnabled,
				IsDemoVersion = license.IsDemoVersion,
				IsExperimentalFeaturesEnabled = license.IsExperimentalFeaturesEnabled,
				IsUnderUpgrades = license.IsUnderUpgrades,
				UpgradeEndDate = license.UpgradeEndDate,
			};
			return Json(result);
		}

		#endregion

		#endregion

		#region LDAP...

		/// <summary>
		/// GET /2.0/server/ldap
		/// </summary>
		[HttpGet("~/2.0/server/ldap")]
		public DspResult LdapServerInfos()
		{
			// A null LDAP server is reported as not running rather than as an error.
			DspLdapServer ldapServer = this.Watchdoc.LdapServer;
			if (ldapServer == null)
			{
				return Json(new
				{
					IsRunning = false
				});
			}

			// Only the running flag and the two attribute names used for card and PIN searches are
			// exposed.
			var result = new
			{
				IsRunning = ldapServer.IsRunning,
				CardSearchAttributeName = ldapServer.CardSearchAttributeName,
				PINSearchAttributeName = ldapServer.PINSearchAttributeName,
			};
			return Json(result);
		}

		#endregion

	}

}
