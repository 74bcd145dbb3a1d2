/*
 * Installs, uninstalls and checks embedded device solutions on print queues. Each public entry
 * resolves the queue by id, then by IP address. A missing queue or handler, or an unsupported
 * type, comes back as a failed report; otherwise it dispatches on the handler type to a per-brand
 * routine. Each per-brand routine builds a WesActionReport with one WesTaskReport per step, and
 * turns non-fatal exceptions into failed reports. A queue with no suitable profile throws
 * ArgumentException instead. The static type sets decide what may be installed and what
 * GetRelevantInstanceTypesVm lists, together with brand labels.
 */
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Tools;
using Renvolia.Web.Hosting;
using Renvolia.WES;
using Renvolia.WES.HP;
using Renvolia.WES.Java;
using Renvolia.WES.KonicaMinolta;
using Renvolia.WES.KonicaMinolta.OpenAPI;
using Renvolia.WES.KonicaMinolta.OpenAPI.Setup;
using Renvolia.WES.Lexmark.eSF;
using Renvolia.WES.Models;
using Renvolia.WES.OpenPlatform;
using Renvolia.WES.Sharp.OSA;
using Renvolia.WES.Xerox.EIP;
using Renvolia.WES.Xerox.EIP.Configurators;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
using Renvolia.Watchdoc.Queues;
using Renvolia.Web;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static Renvolia.WES.HP.HPDeviceConfigurator;

namespace Renvolia.Watchdoc.SpoolMonitor.WES
{
	/// <summary>
	/// Holds no mutable state besides the context, so one instance can serve several workers; the
	/// worker id is used only in log lines.
	/// </summary>
	public class WesDeploymentService
	{
		/// <summary>
		/// Static logging sink shared by all instances; every Info call is guarded by IsInfo so the
		/// interpolated message is built only when that level is on.
		/// </summary>
		static readonly Renvolia.Diagnostics.SiouxSink Sioux = new Diagnostics.SiouxSink("WES", nameof(WesDeploymentService));

		/// <summary>
		/// Context used to resolve queues by id or IP address, to report the server id in not-found
		/// messages and to look up OpenPlatform session handlers.
		/// </summary>
		public WatchdocContext Watchdoc { get; }

		public WesDeploymentService(WatchdocContext watchdoc)
		{
			this.Watchdoc = watchdoc;
		}

		/// <summary>
		/// Returns one view entry per pair in RelevantInstanceTypesWithBrand, flagged IsSupported
		/// when the type is also in SupportedInstanceType. For example, (HP, "hp") gives Value
		/// "HP", IsSupported false, Brand "hp", while (WesHPOXPD, "hp") gives IsSupported true.
		/// Entries come out in HashSet enumeration order, which is not guaranteed to match the
		/// declaration order.
		/// </summary>
		public WesInstanceType[] GetRelevantInstanceTypesVm()
		{
			var types = new List<WesInstanceType>();
			foreach (var t in RelevantInstanceTypesWithBrand)
			{
				types.Add(new WesInstanceType() { Value = t.Item1.ToString(), IsSupported = SupportedInstanceType.Contains(t.Item1), Brand = t.Item2 });
			}
			return types.ToArray();
		}

		/// <summary>
		/// Types accepted by InstallWesAsync and UninstallWesAsync. A queue whose handler type is
		/// outside this set gets a WesTypeNotSupported report before the switch is reached;
		/// CheckWesAsync does not consult this set.
		/// </summary>
		public static readonly HashSet<InstanceType> SupportedInstanceType = new HashSet<InstanceType>()
		{
			InstanceType.WesLexmarkESF,
			InstanceType.XCS,
			InstanceType.WesSamsungXOA,
			InstanceType.WesXeroxEIP,
			InstanceType.WesSharpOSA,
			InstanceType.WesKyoceraHyPAS,
			InstanceType.WesHPOXPD,
			InstanceType.HP_Roam,
			InstanceType.WesKMOpenAPI
		};

		/// <summary>
		/// Pairs each relevant type with a lowercase brand label; several types share a brand
		/// (three "hp", three "lexmark"), so the set is keyed on the whole tuple.
		/// </summary>
		public static readonly HashSet<(InstanceType,string)> RelevantInstanceTypesWithBrand = new HashSet<(InstanceType,string)>()
		{
			(InstanceType.WesXeroxEIP,"xerox"),
			(InstanceType.HP, "hp"),
			(InstanceType.WesHPOXPD, "hp"),
			(InstanceType.HP_Roam, "hp"),
			(InstanceType.WesKMOpenAPI, "konica"),
			(InstanceType.NRG, "lexmark"),
			(InstanceType.NRG_GN, "lexmark"),
			(InstanceType.WesLexmarkESF, "lexmark"),
			(InstanceType.XCS, "xerox"),
			(InstanceType.WesKyoceraHyPAS, "kyocera"),
			(InstanceType.WesSharpOSA, "sharp"),
			(InstanceType.WesSamsungXOA, "samsung")
		};

		/// <summary>
		/// Type-only projection of the tuple set, computed once; it must stay declared after
		/// RelevantInstanceTypesWithBrand because static initialisers run in textual order and
		/// would otherwise read null.
		/// </summary>
		public static readonly HashSet<InstanceType> RelevantInstanceTypes = new HashSet<InstanceType>(RelevantInstanceTypesWithBrand.Select(x => x.Item1));

		/// <summary>
		/// Looks the queue up first by id, then by treating the same string as an IP address. A
		/// missing queue, a missing handler and an unsupported type all return an already-completed
		/// failed report; only a supported type with no switch case throws. useJobMgt is passed
		/// only to the Konica Minolta OpenAPI install.
		/// </summary>
		public Task<WesActionReport> InstallWesAsync(int workerId, string queueId, bool useJobMgt,  CancellationToken ct)
		{
			if (WesDeploymentService.Sioux.IsInfo) WesDeploymentService.Sioux.Info($"Worker[{workerId}] Installing WES on {queueId}");
			var queue = this.Watchdoc.GetQueue(queueId) ?? this.Watchdoc.GetQueueByIpAddress(queueId);
			// The null-conditional catches both a missing queue and a queue without a handler; the
			// error message below tells the two apart.
			if (queue?.DeviceSessionHandler == null)
			{
				var actionResult = new WesActionReport();
				actionResult.QueueId = queueId;
				actionResult.IsSuccess = false;
				actionResult.Error = "QueueNotFound";
				actionResult.Action = WesActionType.Install;
				actionResult.ErrorMessage = queue == null ? $"The queue '{queueId}' was not found. (Not visible from server '{Watchdoc.ServerId}'" : $"The DeviceSessionHandler was not found on queue '{queueId}'";
				return Task.FromResult(actionResult);
			}

			// check WES type
			if (!SupportedInstanceType.Contains(queue.DeviceSessionHandler.Type))
			{
				return Task.FromResult(new WesActionReport() { QueueId = queueId, IsSuccess = false, Error = "WesTypeNotSupported", Action = WesActionType.Install, ErrorMessage = $"The type of WES '{queue.DeviceSessionHandler.Type}' cannot be remotely installed. The WES is pre-configured in Watchdoc Queue." });
			}

			// Each case returns the per-brand task directly. Async targets surface their
			// exceptions through the task, while the non-async Sharp and Xerox routines throw a
			// missing-profile error synchronously.
			switch (queue.DeviceSessionHandler.Type)
			{
				case InstanceType.WesKyoceraHyPAS: return InstallKyoceraDevice(queue, ct);
				case InstanceType.WesHPOXPD: return InstallHpDevice(queue, ct);
				case InstanceType.WesSamsungXOA: return InstallSamsungDevice(queue, ct);
				case InstanceType.WesSharpOSA: return InstallSharpDevice(queue, ct);
				case InstanceType.WesXeroxEIP: return InstallXeroxDevice(queue, ct);
				case InstanceType.WesKMOpenAPI: return InstallKMDevice(queue, useJobMgt, ct);
				// XCS and NRG share the eSF routine, and HP_Roam and HP share the OpenPlatform
				// routine.
				case InstanceType.WesLexmarkESF: case InstanceType.XCS: case InstanceType.NRG: return InstallEsfDevice(queue, ct);
				case InstanceType.HP_Roam: case InstanceType.HP: return InstallOpDevice(queue, ct);
			}

			// Reached only for a type in SupportedInstanceType that has no case above.
			throw new NotSupportedException($"The type of WES '{queue.DeviceSessionHandler.Type}' cannot be remotely installed.");
		}

		/// <summary>
		/// Same lookup, type filter and dispatch as InstallWesAsync, but with the uninstall
		/// routines; a queue with no handler is reported as already inactive.
		/// </summary>
		public Task<WesActionReport> UninstallWesAsync(int workerId, string queueId, bool useJobMgt, CancellationToken ct)
		{
			if (WesDeploymentService.Sioux.IsInfo) WesDeploymentService.Sioux.Info($"Worker[{workerId}] Uninstalling WES on {queueId}");
			var queue = this.Watchdoc.GetQueue(queueId) ?? this.Watchdoc.GetQueueByIpAddress(queueId);
			if (queue?.DeviceSessionHandler == null)
			{
				var actionResult = new WesActionReport();
				actionResult.QueueId = queueId;
				actionResult.IsSuccess = false;
				actionResult.Error = "QueueNotFound";
				actionResult.Action = WesActionType.Install;
				actionResult.ErrorMessage = queue == null ? $"The queue '{queueId}' was not found. (Not visible from server '{this.Watchdoc.ServerId}'" : $"The WES is already inactive on queue '{queueId}'";
				return Task.FromResult(actionResult);
			}

			// check WES type
			if (!SupportedInstanceType.Contains(queue.DeviceSessionHandler.Type))
			{
				return Task.FromResult(new WesActionReport() { QueueId = queueId, IsSuccess = false, Error = "WesTypeNotSupported", Action = WesActionType.Install, ErrorMessage = $"The type of WES '{queue.DeviceSessionHandler.Type}' cannot be remotely uninstalled." });
			}

			switch (queue.DeviceSessionHandler.Type)
			{
				case InstanceType.WesKyoceraHyPAS: return UninstallKyoceraDevice(queue, ct);
				case InstanceType.WesHPOXPD: return UninstallHpDevice(queue, ct);
				case InstanceType.WesSamsungXOA: return UninstallSamsunngDevice(queue, ct);
				case InstanceType.WesSharpOSA: return UninstallSharpDevice(queue, ct);
				case InstanceType.WesXeroxEIP: return UninstallXeroxDevice(queue, ct);
				case InstanceType.WesKMOpenAPI: return UninstallKMDevice(queue, useJobMgt, ct);
				case InstanceType.WesLexmarkESF: case InstanceType.XCS: case InstanceType.NRG: return UninstallEsfDevice(queue, ct);
				case InstanceType.HP_Roam: case InstanceType.HP: return UninstallOpDevice(queue, ct);
			}

			throw new NotSupportedException($"The type of WES '{queue.DeviceSessionHandler.Type}' cannot be remotely uninstalled.");
		}

		/// <summary>
		/// Handles only three handler types, without the SupportedInstanceType filter; every other
		/// type, including ones that can be installed, throws NotSupportedException instead of
		/// returning a report. A missing queue or handler gives a failed report with no message.
		/// </summary>
		public Task<WesActionReport> CheckWesAsync(int workerId, string queueId, CancellationToken ct)
		{
			if (WesDeploymentService.Sioux.IsInfo) WesDeploymentService.Sioux.Info($"Worker[{workerId}] Checking WES status on {queueId}");
			var queue = this.Watchdoc.GetQueue(queueId) ?? this.Watchdoc.GetQueueByIpAddress(queueId);
			if (queue?.DeviceSessionHandler == null)
			{
				return Task.FromResult(new WesActionReport() { QueueId = queueId, IsSuccess = false, Error = "QueueNotFound", Action = WesActionType.Check });
			}

			switch (queue.DeviceSessionHandler.Type)
			{
				case InstanceType.WesHPOXPD: return CheckHpDevice(queue, ct);
				case InstanceType.WesLexmarkESF: return  CheckLexmarkDevice(queue, ct);
				case InstanceType.WesKyoceraHyPAS: return  CheckKyoceraDevice(queue, ct);
			}

			throw new NotSupportedException($"The type of WES '{queue.DeviceSessionHandler.Type}' cannot be remotely checked.");
		}

		#region Device specific install

		/// <summary>
		/// Samsung install runs three stages in order: install application, poll status, push
		/// config. Each stage adds task reports, and the first failure returns the report at once,
		/// so later stages never run.
		/// </summary>
		public async Task<WesActionReport> InstallSamsungDevice(PrinterQueue queue, CancellationToken ct)
		{
			Contract.NotNull(queue);

			// get profile
			var profile = queue.GetWesProfile() as WesJavaInstance;
			// The profile must be a WesJavaInstance; a profile of any other type is treated the
			// same as none.
			if (profile == null) throw ThrowHelper.ArgumentException("No profile attached to queue " + queue.Id, null);

			// get device control
			var control = new Renvolia.WES.Samsung.XOA.SamsungDevice(queue, profile);

			// setup report
			var report = new WesActionReport { Action = WesActionType.Install, QueueId = queue.Id };
			// Install App
			try
			{
				// A false result and a thrown exception both stop the install, but only the
				// exception path fills ErrorMessage and the task Message.
				bool result = await control.InstallApplicationAsync(ct);
				report.Reports = new List<WesTaskReport>()
					{
						new WesTaskReport()
						{
							TaskName="InstallApp",
							IsSuccess=result,
							Error=result ? null : "InstallError"
						}
					};

				if (!result)
				{
					report.IsSuccess = false;
					report.Error = "InstallError";
					return report;
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				report.IsSuccess = false;
				report.Error = e.GetType().Name;
				report.ErrorMessage = e.Message;
				report.Reports = new List<WesTaskReport>() { new WesTaskReport() { TaskName = "InstallApp", IsSuccess = false, Error = report.Error, Message = report.ErrorMessage } };
				return report;
			}

			// Check Status 
			WesStatusResponse status = new WesStatusResponse() { Error = "Not-Installed" };
			// The status starts with a non-empty error so the loop runs at least once. It polls
			// once per second, up to 120 times (about two minutes), and stops at the first
			// response whose Error is null or empty. The loop sits outside any try block, so
			// cancellation from Task.Delay and exceptions from CheckStatusAsync propagate to the
			// caller.
			int i = 0;
			while (!String.IsNullOrEmpty(status.Error) && i < 120)
			{
				await Task.Delay(TimeSpan.FromSeconds(1), ct);
				var check = await control.CheckStatusAsync(ct);
				status = check;
				i++;
			}
			// Still having an error here means all 120 polls failed; the last response's error
			// text becomes the report error.
			if (!String.IsNullOrEmpty(status.Error))
			{
				report.IsSuccess = false;
				report.Error = status.Error;
				report.Reports.Add(new WesTaskReport() { IsSuccess = false, Error = status.Error, TaskName = "CheckStatus" });
				return report;
			}
			// One further one-second pause, also cancellable, between a good status and the config
			// push.
			await Task.Delay(TimeSpan.FromSeconds(1), ct);
			report.Reports.Add(new WesTaskReport() { IsSuccess = true, TaskName = "CheckStatus" });

			// Update Config
			try
			{
				// The push result becomes the overall success flag, so a successful install with a
				// failed push ends as a failure.
				var updated = await control.UpdateConfigAsync(ct);
				report.IsSuccess = updated;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				report.Error = e.GetType().Name;
				report.ErrorMessage = e.Message;
				report.IsSuccess = false;
				report.Reports.Add(new WesTaskReport() { IsSuccess = false, TaskName = "PushConfig", Error = report.Error, Message = report.ErrorMessage });
				return report;
			}
			// A push that returned false without throwing gets a generic PushConfigError rather
			// than an exception name.
			if (!report.IsSuccess)
			{
				report.Reports.Add(new WesTaskReport() { IsSuccess = false, TaskName = "PushConfig" });
				report.Error = "PushConfigError";
				report.ErrorMessage = "could not push config";
				return report;
			}
			report.Reports.Add(new WesTaskReport() { IsSuccess = true, TaskName = "PushConfig" });


			return report;
		}

		/// <summary>
		/// Kyocera install lets the device build the initial report; the status and config stages
		/// then append to its Reports list, which must therefore be non-null when the install
		/// succeeds.
		/// </summary>
		public async Task<WesActionReport> InstallKyoceraDevice(PrinterQueue queue, CancellationToken ct)
		{
			Contract.NotNull(queue);

			var profile = queue.GetWesProfile();
			if (profile == null)
				throw ThrowHelper.ArgumentException("No profile attached to queue " + queue.Id, null);
			var control = new Renvolia.WES.Kyocera.HyPAS.KyoceraDevice(queue, profile);
			// Install App
			var report = await control.InstallApplicationWithReportAsync(ct);
			// A failed install returns the device's own report unchanged, with no status or config
			// entries.
			if (report.IsSuccess == false)
			{
				return report;
			}

			// Check Status 
			WesStatusResponse status = new WesStatusResponse() { Error = "Not-Installed" };
			int i = 0;
			// Same polling as the Samsung path: up to 120 one-second polls until Error is null or
			// empty, with exceptions propagating.
			while (!String.IsNullOrEmpty(status.Error) && i < 120)
			{
				await Task.Delay(TimeSpan.FromSeconds(1), ct);
				var check = await control.CheckStatusAsync(ct);
				status = check;
				i++;
			}
			if (!String.IsNullOrEmpty(status.Error))
			{
				report.IsSuccess = false;
				report.Error = status.Error;
				report.Reports.Add(new WesTaskReport() { IsSuccess = false, Error = status.Error, TaskName = "CheckStatus" });
				return report;
			}
			await Task.Delay(TimeSpan.FromSeconds(1), ct);
			report.Reports.Add(new WesTaskReport() { IsSuccess = true, TaskName = "CheckStatus" });

			// Update Config
			bool updated;
			// Here the push result is kept in a local and never written to report.IsSuccess, so
			// the overall flag stays as the install step left it.
			try
			{
				updated = await control.UpdateConfigAsync(ct);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				report.Error = e.GetType().Name;
				report.ErrorMessage = e.Message;
				report.IsSuccess = false;
				report.Reports.Add(new WesTaskReport() { IsSuccess = false, TaskName = "PushConfig", Error = report.Error, Message = report.ErrorMessage });
				return report;
			}
			if (!updated)
			{
				report.Reports.Add(new WesTaskReport() { IsSuccess = false, TaskName = "PushConfig" });
				report.Error = "PushConfigError";
				report.ErrorMessage = "could not push config";
				return report;
			}
			report.Reports.Add(new WesTaskReport() { IsSuccess = true, TaskName = "PushConfig" });

			return report;
		}

		/// <summary>
		/// Lexmark eSF install maps every module result to a task report, then pushes config. The
		/// overall report succeeds only if every module and the push succeed.
		/// </summary>
		public async Task<WesActionReport> InstallEsfDevice(PrinterQueue queue, CancellationToken ct)
		{
			Contract.NotNull(queue);

			var profile = queue.GetWesProfile() as WesJavaInstance;
			if (profile == null)
				throw ThrowHelper.ArgumentException("No profile attached to queue " + queue.Id, null);
			var control = new LexmarkDevice(queue, profile);
			var report = new WesActionReport();
			report.Action = WesActionType.Install;
			report.QueueId = queue.Id;
			bool success = true;
			try
			{
				var lexmarkReports = await control.PerformInstallationAsync(ct);
				// The selector updates success as a side effect, so ToList must run before success
				// is read. An empty module list leaves success true.
				report.Reports = lexmarkReports.Select(lr =>
				{
					success &= lr.Success;
					return new WesTaskReport()
					{
						TaskName = lr.Module,
						IsSuccess = lr.Success,
						Error = lr.Success ? lr.Message : null,
						IsWarning = lr.Status == ModuleStatus.Warning,
						Message = lr.Message
					};
				}).ToList();
				// Any failed module ends the install before config is pushed; the module reports
				// are kept in the result.
				if (!success)
				{
					report.IsSuccess = false;
					report.Error = "InstallError";
					return report;
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				report.IsSuccess = false;
				report.Error = e.GetType().Name;
				report.ErrorMessage = e.Message;
				report.Reports = new List<WesTaskReport>() { new WesTaskReport() { TaskName = "InstallApp", IsSuccess = false, Error = report.Error, Message = report.ErrorMessage } };
				return report;
			}

			// success is reused to hold the push result, so the check after the catch tests the
			// push alone.
			try
			{
				// Update Config
				var updated = await control.UpdateConfigAsync(ct);
				success = updated;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				report.Error = e.GetType().Name;
				report.ErrorMessage = e.Message;
				report.IsSuccess = false;
				report.Reports.Add(new WesTaskReport() { IsSuccess = false, TaskName = "PushConfig", Error = report.Error, Message = report.ErrorMessage });
				return report;
			}
			if (!success)
			{
				report.Reports.Add(new WesTaskReport() { IsSuccess = false, TaskName = "PushConfig" });
				report.Error = "PushConfigError";
				report.ErrorMessage = "could not push config";
				return report;
			}
			report.Reports.Add(new WesTaskReport() { IsSuccess = true, TaskName = "PushConfig" });
			// Overall success is set only here, after all modules and the push have succeeded.
			report.IsSuccess = true;


			return report;
		}

		/// <summary>
		/// Install DCA Configuration on an OpenPlatform Device
		/// </summary>
		/// <param name="queue">Target queue</param>
		public Task<WesActionReport> InstallOpDevice(PrinterQueue queue, CancellationToken ct)
		{
			Contract.NotNull(queue);
			// The lambda only picks the installer operation; session lookup, device creation and
			// error wrapping are shared in WesOpExecuteAction.
			return WesOpExecuteAction(queue, WesActionType.Install, (session, configuration, cancellation) => configuration.InstallApplicationAsync(session, cancellation), ct);
		}

		/// <summary>
		/// Runs an OpenPlatform operation for a queue. If no session handler is found, the lookup's
		/// error string becomes the report error. Otherwise it creates a local admin token and
		/// makes sure the device exists, builds an installer from the handler's context, and
		/// returns the report produced by the action. A non-fatal exception from the action becomes
		/// a failed report whose Error is the exception message.
		/// </summary>
		public async Task<WesActionReport> WesOpExecuteAction(PrinterQueue queue, WesActionType actionType, Func<OpenPlatformSessionHandler, OpenPlatformInstaller, CancellationToken, Task<WesActionReport>> action, CancellationToken ct)
		{
			Contract.NotNull(queue);

			var report = new WesActionReport { Action = actionType, QueueId = queue.Id };

			var (sessionHandler, error) = await OpenPlatformHelper.TryGetSessionHandler(Watchdoc, queue.Id, ct);
			if (sessionHandler == null)
			{
				report.IsSuccess = false;
				report.Error = error;
				return report;
			}

			// These preparation steps, including the direct cast below, run outside the try block,
			// so their exceptions reach the caller rather than the report.
			sessionHandler.CreateLocalAdminToken();
			var deviceSessionHandler = (OpenPlatformSessionHandler)sessionHandler;

			deviceSessionHandler.CreateDeviceIfMissing();


			try
			{
				var openPlatformInstaller = new OpenPlatformInstaller(sessionHandler.Context);
				return await action(deviceSessionHandler, openPlatformInstaller, ct);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				report.Error = e.Message;
				report.IsSuccess = false;
				return report;
			}
		}

		/// <summary>
		/// HP install needs the queue's handler itself to be an HPSessionHandler; otherwise it
		/// returns a NoWesEnabled report instead of throwing. The configurator returns one result
		/// per module. Overall success requires all of them, which holds for an empty list, and
		/// Error takes the first failing module's message.
		/// </summary>
		public async Task<WesActionReport> InstallHpDevice(PrinterQueue queue, CancellationToken ct)
		{
			Contract.NotNull(queue);

			var profile = queue.DeviceSessionHandler as HPSessionHandler;
			if (profile == null)
				return new WesActionReport() { Action = WesActionType.Install, Error = "NoWesEnabled", ErrorMessage = "WES not enbaled on queue", QueueId = queue.Id };
			var control = new HPDeviceConfigurator(profile);
			var reports = await control.InstallWithReportAsync(profile, ct);
			var success = reports.All(r => r.Success);
			return new WesActionReport()
			{
				Action = WesActionType.Install,
				QueueId = queue.Id,
				IsSuccess = success,
				Error = success ? null : reports.FirstOrDefault(r => !r.Success)?.ErrorMessage,
				Reports = reports.Select(r => new WesTaskReport()
				{
					Error = r.ErrorMessage,
					IsSuccess = r.Success,
					TaskName = r.Module
				}).ToList()
			};
		}

		/// <summary>
		/// Checks only that a profile exists; everything else, including building the report, is
		/// left to SharpWesInstaller.
		/// </summary>
		public Task<WesActionReport> InstallSharpDevice(PrinterQueue queue, CancellationToken ct)
		{
			Contract.NotNull(queue);

			var wesInstance = queue.GetWesProfile();
			if (wesInstance == null)
				throw ThrowHelper.ArgumentException("No profile attached to queue " + queue.Id, null);
			var installer = new SharpWesInstaller(queue, wesInstance);
			return installer.InstallApplicationWithReportAsync(ct);
		}

		/// <summary>
		/// Requires an EipWesInstance profile; the installer builds and returns the whole report.
		/// </summary>
		public Task<WesActionReport> InstallXeroxDevice(PrinterQueue queue, CancellationToken ct)
		{
			Contract.NotNull(queue);

			var profile = queue.GetWesProfile() as EipWesInstance;
			if (profile == null)
				throw ThrowHelper.ArgumentException("No profile attached to queue " + queue.Id, null);
			var installer = new XeroxEipWesInstaller(queue, profile);
			return installer.InstallApplicationWithReportAsync(ct);
		}

		/// <summary>
		/// Konica Minolta OpenAPI install registers apps in order: auth (the web variant when
		/// UiVersion is "V3"), pull print, then job management if requested and scan if the profile
		/// enables it. Each step adds a task report marked failed before its call and flips it to
		/// true after. On an exception the last entry is therefore the failing step. Overall
		/// IsSuccess turns true only when all steps finish.
		/// </summary>
		public async Task<WesActionReport> InstallKMDevice(PrinterQueue queue, bool setupJobMgt, CancellationToken ct)
		{
			Contract.NotNull(queue);
			var profile = queue.GetWesProfile();
			var instance = profile as KMWesInstance;
			if (instance == null)
				throw ThrowHelper.ArgumentException("No profile attached to queue " + queue.Id, null);
			WesActionReport report = new WesActionReport()
			{
				Action = WesActionType.Install,
				QueueId = queue.Id,
				Reports = new List<WesTaskReport>(),
				IsSuccess = false
			};
			// The setup object is disposed when the block exits, on both the success and the
			// failure path.
			using (var device = new Renvolia.WES.KonicaMinolta.OpenAPI.Setup.KmOpenApiWesSetup(queue.DeviceSessionHandler))
			{
				try
				{
					//AUTH APP
					report.Reports.Add(new WesTaskReport() { TaskName = $"Setup Auth {(instance.UiVersion == "V3" ? "Web" : "")}", IsSuccess = false });
					await device.KMOpenApiRegisterApp(queue, instance, instance.UiVersion == "V3" ? KmAppType.authWeb : KmAppType.auth, ct);
					// Fixed indexes 0 and 1 hold because these are the first two entries added;
					// the optional steps use the last index because their position depends on
					// which flags are set.
					report.Reports[0].IsSuccess = true;
					//PP APP
					report.Reports.Add(new WesTaskReport() { TaskName = $"Setup PullPrint", IsSuccess = false });
					await device.KMOpenApiRegisterApp(queue, instance, KmAppType.pullPrintWeb, ct);
					report.Reports[1].IsSuccess = true;
					if (setupJobMgt)
					{
						//JOBMGMT APP
						report.Reports.Add(new WesTaskReport() { TaskName = $"Setup JobManagement", IsSuccess = false });
						await device.KMOpenApiRegisterApp(queue, instance, KmAppType.jobManagement, ct);
						report.Reports[report.Reports.Count - 1].IsSuccess = true;
					}

					if (instance.IsWesScanEnabled)
					{
						//WESSCAN APP
						report.Reports.Add(new WesTaskReport() { TaskName = $"Setup WesScan", IsSuccess = false });
						await device.KMOpenApiRegisterApp(queue, instance, KmAppType.scan, ct);
						report.Reports[report.Reports.Count - 1].IsSuccess = true;
					}


					report.IsSuccess = true;
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					// The device connection is closed before the failing step's task report gets
					// the exception type and message. The report is returned, not rethrown, and
					// its overall IsSuccess stays false.
					await device.Device.CloseAsync(ct);
					var currReport = report.Reports[report.Reports.Count - 1];
					currReport.IsSuccess = false;
					currReport.Error = e.GetType().Name;
					currReport.Message = e.Message;
				}
			}
			return report;
		}

		#endregion

		#region Device specific uninstall

		/// <summary>
		/// Kyocera uninstall turns the device's boolean result into a single "Uninstall" task
		/// report, with UninstallFailed as the error on failure.
		/// </summary>
		public async Task<WesActionReport> UninstallKyoceraDevice(PrinterQueue queue, CancellationToken ct)
		{
			Contract.NotNull(queue);

			var wesInstance = queue.GetWesProfile();
			if (wesInstance == null)
				throw ThrowHelper.ArgumentException("No profile attached to queue " + queue.Id, null);
			var control = new Renvolia.WES.Kyocera.HyPAS.KyoceraDevice(queue, wesInstance);
			bool success = await control.UninstallApplicationAsync(ct);
			if (!success)
			{

				return new WesActionReport() { QueueId = queue.Id, Action = WesActionType.Uninstall, IsSuccess = false, Error = "UninstallFailed", Reports = new List<WesTaskReport>() { new WesTaskReport() { Error = "UninstallFailed", IsSuccess = false, TaskName = "Uninstall" } } };
			}
			return new WesActionReport() { Action = WesActionType.Uninstall, IsSuccess = true, Reports = new List<WesTaskReport>() { new WesTaskReport() { IsSuccess = true, TaskName = "Uninstall" } } };
		}

		/// <summary>
		/// Same shape as the Kyocera uninstall, but the profile must be a WesJavaInstance.
		/// </summary>
		public async Task<WesActionReport> UninstallSamsunngDevice(PrinterQueue queue, CancellationToken ct)
		{
			Contract.NotNull(queue);

			var profile = queue.GetWesProfile() as WesJavaInstance;
			if (profile == null)
				throw ThrowHelper.ArgumentException("No profile attached to queue " + queue.Id, null);
			var control = new Renvolia.WES.Samsung.XOA.SamsungDevice(queue, profile);
			bool success = await control.UninstallApplicationAsync(ct);
			if (!success)
			{
				return new WesActionReport() { QueueId = queue.Id, Action = WesActionType.Uninstall, IsSuccess = false, Error = "UninstallFailed", Reports = new List<WesTaskReport>() { new WesTaskReport() { Error = "UninstallFailed", IsSuccess = false, TaskName = "Uninstall" } } };
			}
			return new WesActionReport() { Action = WesActionType.Uninstall, IsSuccess = true, Reports = new List<WesTaskReport>() { new WesTaskReport() { IsSuccess = true, TaskName = "Uninstall" } } };
		}

		/// <summary>
		/// Lexmark eSF uninstall maps each module result to a task report, in the same way as the
		/// install. Exceptions from the uninstall are not caught here and fault the returned task.
		/// </summary>
		public async Task<WesActionReport> UninstallEsfDevice(PrinterQueue queue, CancellationToken ct)
		{
			Contract.NotNull(queue);

			var profile = queue.GetWesProfile() as WesJavaInstance;
			if (profile == null)
				throw ThrowHelper.ArgumentException("No profile attached to queue " + queue.Id, null);
			var control = new LexmarkDevice(queue, profile);
			var report = new WesActionReport();
			report.Action = WesActionType.Uninstall;
			report.IsSuccess = true;
			var lexmarkReports = await control.PerformUninstall(ct);
			report.Reports = lexmarkReports.Select(lr =>
			{
				return new WesTaskReport()
				{
					TaskName = lr.Module,
					IsSuccess = lr.Success,
					Error = lr.Success ? lr.Message : null,
					IsWarning = lr.Status == ModuleStatus.Warning,
					Message = lr.Message
				};
			}).ToList();
			return report;
		}

		/// <summary>
		/// Uses the same shared path as InstallOpDevice, with the installer's uninstall operation.
		/// </summary>
		public Task<WesActionReport> UninstallOpDevice(PrinterQueue queue, CancellationToken ct)
		{
			Contract.NotNull(queue);
			return WesOpExecuteAction(queue, WesActionType.Uninstall, (session, configuration, cancellation) => configuration.UninstallApplicationAsync(session, cancellation), ct);
		}

		/// <summary>
		/// Checks only that a profile exists; SharpWesInstaller builds the uninstall report.
		/// </summary>
		public Task<WesActionReport> UninstallSharpDevice(PrinterQueue queue, CancellationToken ct)
		{
			Contract.NotNull(queue);

			var wesInstance = queue.GetWesProfile();
			if (wesInstance == null)
				throw ThrowHelper.ArgumentException("No WES profile attached to queue " + queue.Id, null);
			var installer = new SharpWesInstaller(queue, wesInstance);
			return installer.UninstallApplicationWithReportAsync(ct);
		}

		/// <summary>
		/// Requires an EipWesInstance profile; the installer builds the uninstall report.
		/// </summary>
		public Task<WesActionReport> UninstallXeroxDevice(PrinterQueue queue, CancellationToken ct)
		{
			Contract.NotNull(queue);

			var profile = queue.GetWesProfile() as EipWesInstance;
			if (profile == null) throw ThrowHelper.ArgumentException("No profile attached to queue " + queue.Id, null);

			var installer = new XeroxEipWesInstaller(queue, profile);
			return installer.UninstallApplicationWithReportAsync(ct);
		}

		/// <summary>
		/// Mirrors InstallHpDevice: a non-HP handler gives a NoWesEnabled report, success requires
		/// every module, and Error is the first failing module's message.
		/// </summary>
		public async Task<WesActionReport> UninstallHpDevice(PrinterQueue queue, CancellationToken ct)
		{
			Contract.NotNull(queue);
			var profile = queue.DeviceSessionHandler as HPSessionHandler;
			if (profile == null)
				return new WesActionReport() { Action = WesActionType.Uninstall, Error = "NoWesEnabled", ErrorMessage = "WES not enabled on queue", QueueId = queue.Id };
			var control = new HPDeviceConfigurator(profile);
			var reports = await control.UninstallWithReportAsync(profile, ct);
			var success = reports.All(r => r.Success);
			return new WesActionReport()
			{
				Action = WesActionType.Uninstall,
				QueueId = queue.Id,
				IsSuccess = success,
				Error = success ? null : reports.FirstOrDefault(r => !r.Success)?.ErrorMessage,
				Reports = reports.Select(r => new WesTaskReport()
				{
					Error = r.ErrorMessage,
					IsSuccess = r.Success,
					TaskName = r.Module
				}).ToList()
			};
		}

		/// <summary>
		/// Deletes registrations in order: auth, pull print, then job management when requested.
		/// Each step uses the same failed-then-true task report pattern as the install. The two
		/// boolean arguments differ between the auth call and the later calls, and their meaning is
		/// defined by DeleteRegistrationAsync.
		/// </summary>
		public async Task<WesActionReport> UninstallKMDevice(PrinterQueue queue, bool uninstallJobMgt, CancellationToken ct)
		{
			Contract.NotNull(queue);
			var profile = queue.GetWesProfile();
			var instance = profile as KMWesInstance;
			if (instance == null)
				throw ThrowHelper.ArgumentException("No profile attached to queue " + queue.Id, null);

			WesActionReport report = new WesActionReport()
			{
				Action = WesActionType.Uninstall,
				QueueId = queue.Id,
				Reports = new List<WesTaskReport>(),
				IsSuccess = false
			};
			using (var device = new Renvolia.WES.KonicaMinolta.OpenAPI.Setup.KmOpenApiWesSetup(queue.DeviceSessionHandler))
			{
				try
				{
					//AUTH APP
					report.Reports.Add(new WesTaskReport() { TaskName = $"Uninstall Auth {(instance.UiVersion == "V3" ? "Web" : "")}", IsSuccess = false });
					await device.DeleteRegistrationAsync(Oem.Wes.OpenApi.AuthAppName, true, false, ct);
					report.Reports[0].IsSuccess = true;
					//PP APP
					report.Reports.Add(new WesTaskReport() { TaskName = $"Uninstall PullPrint", IsSuccess = false });
					await device.DeleteRegistrationAsync(Oem.Wes.OpenApi.PrintAppName, false, true, ct);
					report.Reports[1].IsSuccess = true;
					if (uninstallJobMgt)
					{
						//JOBMGMT APP
						report.Reports.Add(new WesTaskReport() { TaskName = $"Uninstall JobManagement", IsSuccess = false });
						await device.DeleteRegistrationAsync(OpenApiConsts.DefaultJobMgntAppName, false, true, ct);
						report.Reports[report.Reports.Count - 1].IsSuccess = true;
					}

					report.IsSuccess = true;
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					// On failure the connection is closed and the last task report, the step that
					// threw, records the exception; the report is returned with IsSuccess false.
					await device.Device.CloseAsync(ct);
					var rep = report.Reports[report.Reports.Count - 1];
					rep.IsSuccess = false;
					rep.Error = e.GetType().Name;
					rep.Message = e.Message;
				}
			}
			return report;
		}

		#endregion

		#region Device specific checkStatus

		/// <summary>
		/// Same HP pattern as install and uninstall, using the configurator's status check; overall
		/// success requires every module result to succeed.
		/// </summary>
		public async Task<WesActionReport> CheckHpDevice(PrinterQueue queue, CancellationToken ct)
		{
			Contract.NotNull(queue);

			var profile = queue.DeviceSessionHandler as HPSessionHandler;
			if (profile == null)
				return new WesActionReport() { Action = WesActionType.Check, Error = "NoWesEnabled", ErrorMessage = "WES not enabled on queue", QueueId = queue.Id };
			var control = new HPDeviceConfigurator(profile);
			var reports = await control.CheckStatusWithReportAsync(profile, ct);
			var success = reports.All(r => r.Success);
			return new WesActionReport()
			{
				Action = WesActionType.Check,
				QueueId = queue.Id,
				IsSuccess = success,
				Error = success ? null : reports.FirstOrDefault(r => !r.Success)?.ErrorMessage,
				Reports = reports.Select(r => new WesTaskReport()
				{
					Error = r.ErrorMessage,
					IsSuccess = r.Success,
					TaskName = r.Module
				}).ToList()
			};
		}

		/// <summary>
		/// A single status call; both the report and its one "Check" task count as successful when
		/// the response Error is null or empty.
		/// </summary>
		public async Task<WesActionReport> CheckKyoceraDevice(PrinterQueue queue, CancellationToken ct)
		{
			Contract.NotNull(queue);
			var wesInstance = queue.GetWesProfile();
			if (wesInstance == null)
				throw ThrowHelper.ArgumentException("No profile attached to queue " + queue.Id, null);
			var control = new Renvolia.WES.Kyocera.HyPAS.KyoceraDevice(queue, wesInstance);
			WesStatusResponse statusResponse = await control.CheckStatusAsync(ct);
			return new WesActionReport() { Action = WesActionType.Check, IsSuccess = String.IsNullOrEmpty(statusResponse.Error), Reports = new List<WesTaskReport>() { new WesTaskReport() { IsSuccess = String.IsNullOrEmpty(statusResponse.Error), TaskName = "Check" } } };
		}

		/// <summary>
		/// Lexmark check maps each module result to a task report; the overall flag is the logical
		/// AND of the module results.
		/// </summary>
		public async Task<WesActionReport> CheckLexmarkDevice(PrinterQueue queue, CancellationToken ct)
		{
			Contract.NotNull(queue);

			var profile = queue.GetWesProfile() as WesJavaInstance;
			if (profile == null)
				throw ThrowHelper.ArgumentException("No profile attached to queue " + queue.Id, null);

			var control = new LexmarkDevice(queue, profile);
			var (checkResults, statusResponse) = await control.PerformCheckStatusAsync(ct);
			bool isSuccess = true;
			// The selector updates isSuccess as a side effect, so the list must be materialised
			// before isSuccess is read; an empty result list counts as success.
			var reports = checkResults.Select(lr =>
			{
				isSuccess &= lr.Success;
				return new WesTaskReport()
				{
					TaskName = lr.Module,
					IsSuccess = lr.Success,
					Error = lr.Success ? lr.Message : null,
					IsWarning = lr.Status == ModuleStatus.Warning,
					Message = lr.Message
				};
			}).ToList();
			return new WesActionReport()
			{
				Action = WesActionType.Check,
				IsSuccess = isSuccess,
				Reports = reports
			};
		}

		#endregion
	}
}
