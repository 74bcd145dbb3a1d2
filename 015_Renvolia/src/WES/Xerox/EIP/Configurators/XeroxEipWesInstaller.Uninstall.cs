/*
 * Uninstalls the EIP web application from a Xerox device queue and records the outcome of each
 * step. UninstallApplicationWithReportAsync checks its required settings first. For no-auth
 * devices it deletes one custom service; otherwise it looks up the device model and dispatches to
 * a model-specific routine. The Phaser, PrimeLink, Discovery and AltaLink routines open a
 * XeroxEIPDevice and run their steps in a fixed order, appending one WesTaskReport per step to a
 * shared list. Non-fatal errors are caught per step so later steps still run. The install hooks
 * write progress and per-module results into the queue's configuration node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using static Renvolia.Oem.Wes.Xerox;
using Renvolia.Tools;
using Renvolia.WES.Models;
using Renvolia.WES.Java;
using Renvolia.WES.Xerox.EIP;
using Renvolia.Networking.Snmp.Networking.SNMP;


namespace Renvolia.WES.Xerox.EIP.Configurators
{
	public partial class XeroxEipWesInstaller : WesJavaDevice
	{
		/// <summary>
		/// Uses the scheme chosen by SecureWebApp and the port of the first server port entry whose
		/// Secure flag equals SecureWebApp. When no entry matches, FirstOrDefault supplies the port
		/// type's default value. The path is always "/dsp/Xerox/EIP/".
		/// </summary>
		protected string MakeWebAppBaseUrl()
		{
			return this.Server.Address.FormatHttpUrl(this.SecureWebApp, this.Server.Ports.Where(p => p.Secure == this.SecureWebApp).Select(p => p.Port).FirstOrDefault(), "/dsp/Xerox/EIP/");
		}

		/// <summary>
		/// Records in the queue's configuration that an install is in progress, so an interrupted
		/// run can be recognised. Does nothing when there is no queue.
		/// </summary>
		protected void OnBeforeInstallApp()
		{
			if (this.Queue == null) return;
			var queueNode = this.Queue.ConfigNode;
			// memorize the fact that the configuration is in progress
			queueNode.SetString("netpod/wes/last-action", "install");
			// DateTime.Now is local time, so the stored date carries the server's time zone rather
			// than UTC.
			queueNode.SetDate("netpod/wes/last-action-date", DateTime.Now);
			// Only requests a save through Config; the values are written to the node immediately.
			Config.SaveLater();
		}

		/// <summary>
		/// Replaces the stored per-module results with the given reports and stores whether every
		/// one of them succeeded. Does nothing when there is no queue.
		/// </summary>
		protected void OnInstallAppEnd(IList<WesTaskReport> reports)
		{
			if (this.Queue == null) return;
			var queueNode = this.Queue.ConfigNode;
			var xmlParentOldResult = queueNode.GetOrCreateNode(WES_XPATH, "modules");
			// The modules node is created if absent and then emptied, so results from an earlier
			// run never mix with this one.
			xmlParentOldResult.RemoveAll();

			// Starts true, so an empty report list stores registration-done as true.
			bool success = true;
			foreach (var report in reports)
			{
				var done = appendReport(xmlParentOldResult, report);
				// &= does not short-circuit, so appendReport still runs for every report after a
				// failure. For example, results true, false, true store all three and give false.
				success &= done;
			}

			queueNode.SetBoolean("netpod/wes/registration-done", success);
			Config.SaveLater();

		}

		/// <summary>
		/// Keeps only the overall flag; the per-step reports are discarded.
		/// </summary>
		public override async Task<bool> UninstallApplicationAsync(CancellationToken ct)
		{
			var result = await UninstallApplicationWithReportAsync(ct);
			return result.IsSuccess;
		}

		public async Task<WesActionReport> UninstallApplicationWithReportAsync(CancellationToken ct)
		{
			// QueueId falls back to Queue.Id when it is unset. The contract fails when neither is
			// available.
			if (string.IsNullOrEmpty(this.QueueId))
			{
				Contract.NotNullOrEmpty(this.Queue?.Id);
				this.QueueId = this.Queue.Id;
			}
			Contract.NotNullOrEmpty(this.DeviceIp);
			Contract.NotNull(this.Server);
			Contract.NotNullOrEmpty(this.DeviceLogin);
			Contract.NotNullOrEmpty(this.DevicePassword);

			// Called before any device traffic and before the report list exists.
			this.OnBeforeUninstallApp();

			var reports = new List<WesTaskReport>();
			// The same list instance is handed to every routine, so steps they append show up in
			// the returned action report.
			var actionReport = new WesActionReport {Action = WesActionType.Uninstall, QueueId = this.QueueId, Reports = reports};

			// The no-auth branch returns before the model lookup.
			if (this.IsNoAuth)
			{
				//if it is a noauth push device , just remove push print button
				actionReport.IsSuccess = await this.RemovePullPrintButton(reports, ct);
				// Runs only on the normal return. An InvalidOperationException thrown by
				// RemovePullPrintButton when Queue is null, or a fatal error, escapes before this
				// call.
				this.OnUninstallAppEnd(reports);
				return actionReport; 
			}
			else
			{
				// get the model through the cmdTable, and use appropriate install method
				var model = await this.GetDeviceModel(reports,  ct);
				// Stays false for the unsupported-model case and whenever a routine throws, so
				// both give IsSuccess false. GetDeviceModel is awaited before the try, so its
				// exceptions propagate to the caller.
				var res = false;
				try
				{
					// Most routines get EipSecurityConfig.AllUnlocked and the instance's
					// AuthByWatchdoc flag. The Fuji path passes null and true, and PrimeLink
					// passes true as authByWd.
					switch (model)
					{
						case XeroxModels.Phaser36XX:
							res = await this.Phaser36XXUninstallAsync(reports, ct, this.WesInstance.AuthByWatchdoc);
							break;
						case XeroxModels.WC57XX:
						case XeroxModels.WC75XX:
						case XeroxModels.CQ89XX:
						case XeroxModels.CQ93XX:
						case XeroxModels.WC58XX:
						case XeroxModels.WC78XX:
							res = await this.DiscoveryUninstallAsync(reports, ct, EipSecurityConfig.AllUnlocked, this.WesInstance.AuthByWatchdoc);
							break;
						case XeroxModels.ALTALINK:
							// job-retention is read from the instance configuration, with 4320 as
							// the fallback argument to GetInt.
							res = await this.AltaLinkUninstallAsync(reports, this.WesInstance.ConfigNode.GetInt("device/job-retention", 4320), ct, EipSecurityConfig.AllUnlocked, this.WesInstance.AuthByWatchdoc);
							break;
						case XeroxModels.WC53XX:
						case XeroxModels.WC71XX:
						case XeroxModels.C550:
						case XeroxModels.C70:
							res = await this.FujiUninstallAsync(this.WesInstance.SslProtocols, reports, ct, null, true);
							break;
						case XeroxModels.WC6400:
							res = await this.Wc6400UninstallAsync(reports, ct, EipSecurityConfig.AllUnlocked, this.WesInstance.AuthByWatchdoc);
							break;
						case XeroxModels.WC4265:
							res = await this.Wc4265UninstallAsync(reports, ct, EipSecurityConfig.AllUnlocked, this.WesInstance.AuthByWatchdoc);
							break;
						case XeroxModels.WC3615:
							res = await this.XsaOnlyUninstallAsync(this.WesInstance.SslProtocols, reports, ct, EipSecurityConfig.AllUnlocked, this.WesInstance.AuthByWatchdoc);
							break;
						case XeroxModels.VERSALINK:
							res = await this.VersalinkUninstallAsync(reports, this.WesInstance.ConfigNode.GetInt("device/job-retention", 4320), ct, EipSecurityConfig.AllUnlocked, this.WesInstance.AuthByWatchdoc);
							break;
						case XeroxModels.VERSALINK_NOSCAN:
							res = await this.VersalinkNoScanUninstallAsync(reports, ct, EipSecurityConfig.AllUnlocked);
							break;
						case XeroxModels.PRIMELINK:
							res = await this.PrimelinkUninstallAsync(reports, ct, EipSecurityConfig.AllUnlocked, true);
							break;
						default:
							// Records a failed "uninstall" report naming the model. res is left
							// false.
							reports.Add(new WesTaskReport { Message = string.Format("Model {0} is not supported.", model), IsSuccess = false, TaskName = "uninstall" });
							break;
					}
				}
				catch (Exception e)
				{
					// The catch is unfiltered, so a cancellation ends as a failed "Unexpected
					// error" report instead of propagating to the caller.
					reports.Add(new WesTaskReport {TaskName = "Unexpected error", Message = "an unexpected error occured : " + e.Message, IsSuccess = false});
					if (Sioux.IsError) Sioux.Error("Error while uninstalling on device " + this.DeviceIp + " / " + this.QueueId, e);
				}
				finally
				{
					// Runs whether the routine returned or threw, after any error report has been
					// added.
					this.OnUninstallAppEnd(reports);
				}

				actionReport.IsSuccess = res;
			}

			return actionReport;
		}
		/// <summary>
		/// Deletes the custom service named after the server. For example, ServerName "print01"
		/// gives "print01.Watchdoc". A null Queue throws before any device call. Non-fatal errors
		/// mark the report failed with the message and return false. Fatal errors propagate and add
		/// no report.
		/// </summary>
		protected async Task<bool> RemovePullPrintButton(List<WesTaskReport> reports, CancellationToken ct)
		{
			if (this.Queue == null)
			{
				throw new InvalidOperationException("Queue is null");
			}

			var report = new WesTaskReport { TaskName = "Remove pull print", IsSuccess = true};
			try
			{
				// The device is disposed by the using block once the delete call completes or
				// throws.
				using (var device = new XeroxEIPDevice(this.DeviceIp, SoapPort, this.SecureSoapCalls, this.DeviceLogin, this.DevicePassword, this.Queue.Id, Logger, this.WesInstance.SslProtocols))
				{
					await device.DeleteCustomServiceAsync(this.Context.ServerName + ".Watchdoc", ct);
					// Appended only after the delete call returns, so a throwing call takes the
					// catch path instead.
					reports.Add(report);
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				report.IsSuccess = false;
				report.Message = e.Message;
				reports.Add(report);
				return false;
			}

			return true;
		}


		/// <summary>
		/// Lists the registered services, then deletes whichever of "Watchdoc", PullPrintAppName
		/// and ScanAppName are present. Each present service gets its own subreport.
		/// </summary>
		protected async Task<WesTaskReport> CleanupTopLevelButtons(XeroxEIPDevice device, CancellationToken ct)
		{
			var report = new WesTaskReport { TaskName = "top level buttons", Subreports = new List<WesTaskReport>() };
			var current = new WesTaskReport { TaskName = "list registered" };
			Dictionary<string, XeroxEIPDevice.RegistrationItem> services = null;

			// obtaining services
			try
			{
				var list = await device.ListRegisteredServicesAsync(ct);
				// A null or empty list returns at once with a failed report, and no deletion is
				// attempted.
				if (list == null || list.Length == 0)
				{
					current.IsSuccess = false;
					current.Error = "could not list registered services";
					report.Subreports.Add(current);
					report.IsSuccess = false;
					return report;
				}
				current.IsSuccess = true;
				report.Subreports.Add(current);
				// ToDictionary throws on duplicate service names. That exception lands in the
				// catch below and leaves services null.
				services = list.ToDictionary(s => s.Name, s => s);
			}
			catch (Exception ex)
			{
				// services is still null here, so every deletion step below is skipped.
				if (Sioux.IsWarning) Sioux.Warning("Queue[" + this.QueueId + "] error while removing app : " + ex.Message);
				current.IsSuccess = false;
				report.Subreports.Add(current);
			}

			// Each deletion sits in its own try, so a failure on one service does not stop the
			// next.
			try
			{
				//1 - Remove old pull print naming
				if (services?.ContainsKey("Watchdoc") ?? false)
				{
					current = new WesTaskReport { TaskName = "old pull print app" };
					report.Subreports.Add(current);
					// The success of this step is the boolean the delete call returns.
					current.IsSuccess = await device.DeleteCustomServiceAsync("Watchdoc", ct);
				}
			}
			catch (Exception ex)
			{
				if (Sioux.IsWarning) Sioux.Warning("Queue[" + this.QueueId + "] error while removing app : " + ex.Message);
				current.IsSuccess = false;
				report.Subreports.Add(current);
			}

			try
			{
				//2 - new pull print naming & co
				if (services?.ContainsKey(PullPrintAppName) ?? false)
				{
					current = new WesTaskReport { TaskName = "pull print app" };
					report.Subreports.Add(current);
					current.IsSuccess = await device.DeleteCustomServiceAsync(PullPrintAppName, ct);
				}
			}
			catch (Exception ex)
			{
				if (Sioux.IsWarning) Sioux.Warning("Queue[" + this.QueueId + "] error while removing app : " + ex.Message);
				current.IsSuccess = false;
				report.Subreports.Add(current);
			}

			try
			{
				// The scan service is removed with the same pattern as the pull print services.
				if (services?.ContainsKey(ScanAppName) ?? false)
				{
					current = new WesTaskReport { TaskName = "scan app" };
					report.Subreports.Add(current);
					current.IsSuccess = await device.DeleteCustomServiceAsync(ScanAppName, ct);
				}
			}
			catch (Exception ex)
			{
				if (Sioux.IsWarning) Sioux.Warning("Queue[" + this.QueueId + "] error while removing app : " + ex.Message);
				current.IsSuccess = false;
				report.Subreports.Add(current);
			}

			return report;
		}

		/// <summary>
		/// A service that is not present counts as success and no delete call is made. Otherwise
		/// the result of the delete call is returned as is.
		/// </summary>
		protected async Task<bool> RemoveEipButtonAsync(string appName, XeroxEIPDevice device, CancellationToken ct)
		{
			if (!await device.HasServiceAsync(appName, ct))
			{
				if (Sioux.IsInfo) Sioux.Info("no service found to remove from device at " + this.DeviceIp);
				return true;
			}

			// Presence check and delete are separate device calls.
			var res = await device.DeleteCustomServiceAsync(appName, ct);

			if (res)
			{
				if (Sioux.IsInfo) Sioux.Info(Renvolia.Oem.Watchdoc.Name + " service successfully removed from device at " + this.DeviceIp);
			}
			else
			{
				if (Sioux.IsInfo) Sioux.Info("Service did not existed on device at " + this.DeviceIp);
			}
			return res;
		}


		/// <summary>
		/// Removes the pull print button. When authByWd is true, it also clears the XSA server
		/// setting and turns CAS off. Returns true regardless of the step reports, so the outcome
		/// is carried only in reports.
		/// </summary>
		protected async Task<bool> Phaser36XXUninstallAsync(List<WesTaskReport> reports, CancellationToken ct, bool authByWd = true, bool codesEnabled = false)
		{
			using (var device = new XeroxEIPDevice(DeviceIp, this.SoapPort, SecureSoapCalls, this.DeviceLogin, this.DevicePassword, this.QueueId, Logger, this.WesInstance.SslProtocols))
			{

				var report = new WesTaskReport { TaskName = "eip" };
				try
				{
					report.IsSuccess = await RemoveEipButtonAsync(PullPrintAppName, device, ct);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					report.IsSuccess = false;
					report.Message = e.Message;
				}
				finally
				{
					// The finally appends the report on success and on non-fatal failure alike.
					reports.Add(report);
				}

				// set the authentication to local logon if needed
				if (authByWd)
				{
					// The authentication reset goes through a configurator built from the device
					// IP and SNMP settings, not through the SOAP device.
					var configurator = new XeroxCasConfigurator(this.DeviceIp, this.SnmpConfig, Logger);
					// IsSuccess starts true and is ANDed with each subreport. For example,
					// subreports true, false give false. If the second call throws, the first
					// subreport stays and the report is marked failed with the message.
					report = new WesTaskReport { TaskName = "AuthenticationSystem(XSA)", Subreports = new List<WesTaskReport>(), IsSuccess = true };

					try
					{
						//2016 - now the XSA is configured in install
						report.Subreports.Add(await configurator.ConfigureServerAsync(null,string.Empty, ct));
						// CAS is switched off after the server configuration is cleared.
						report.Subreports.Add(await configurator.SetCasAsync(false, ct));

						foreach (var subreport in report.Subreports)
						{
							report.IsSuccess = report.IsSuccess && subreport.IsSuccess;
						}
					}
					catch (Exception ex) when (!ex.IsFatalError())
					{
						report.IsSuccess = false;
						report.Message = ex.Message;
					}
					finally
					{
						reports.Add(report);
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Runs in this order: application pathway, pull print button, panel and feature security,
		/// XSA reset, and turning job-based accounting off. Each step produces its own report.
		/// Returns true regardless of those reports.
		/// </summary>
		protected async Task<bool> PrimelinkUninstallAsync(List<WesTaskReport> reports, CancellationToken ct, EipSecurityConfig security = null, bool authByWd = true, bool codesEnabled = false)
		{
			using (var device = new XeroxEIPDevice(DeviceIp, this.SoapPort, SecureSoapCalls, this.DeviceLogin, this.DevicePassword, this.QueueId, Logger, this.WesInstance.SslProtocols))
			{
				var report = new WesTaskReport();

				try
				{
					var configurator = new XeroxEipSecurityConfigurator(this.Context, this.DeviceIp, this.QueueId, this.DeviceLogin, this.DevicePassword, this.SecureSoapCalls, this.WesInstance.SslProtocols, this.SoapPort);
					// Sets the application pathway with the values "Services", "Services Home",
					// "temp" and false before any button is removed.
					report = await configurator.SetApplicationPathway("Services", "Services Home", "temp", false, ct);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					// A non-fatal error replaces whatever report was in progress with a failed
					// "ApplicationPathway" report.
					report = new WesTaskReport { TaskName = "ApplicationPathway", IsSuccess = false, Message = e.Message };
				}
				finally
				{
					reports.Add(report);
				}

				report = new WesTaskReport { TaskName = "eip" };
				try
				{
					report.IsSuccess = await RemoveEipButtonAsync(PullPrintAppName, device, ct);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					report.IsSuccess = false;
					report.Message = e.Message;
				}
				finally
				{
					reports.Add(report);
				}

				// set the authentication to local logon
				if (authByWd)
				{
					var configurator = new XeroxCasConfigurator(DeviceIp, SnmpConfig, Logger);
					report = new WesTaskReport { TaskName = "security", Subreports = new List<WesTaskReport>(), IsSuccess = true };
					try
					{
						// Panel security is set with the device password in both branches. A
						// non-null security config adds a feature access step on the SOAP device.
						if (security == null)
						{
							report.Subreports.Add(await configurator.SetPanelSecurityAsync(this.DevicePassword, ct));
						}
						else
						{
							report.Subreports.Add(await configurator.SetPanelSecurityAsync(this.DevicePassword, ct));
							report.Subreports.Add(await device.FeaturesAccessConfigAsync(security, ct));
						}

						foreach (var subreport in report.Subreports)
						{
							report.IsSuccess = report.IsSuccess && subreport.IsSuccess;
						}
					}
					catch (Exception ex) when (!ex.IsFatalError())
					{
						report.IsSuccess = false;
						report.Message = ex.Message;
					}
					finally
					{
						reports.Add(report);
					}

					// A fresh aggregate report, so a security failure does not mark the XSA step
					// failed.
					report = new WesTaskReport { TaskName = "AuthenticationSystem(XSA)", Subreports = new List<WesTaskReport>(), IsSuccess = true };
					try
					{
						//2016 - now the XSA is configured in install
						report.Subreports.Add(await configurator.ConfigureServerAsync(null, string.Empty, ct));
						report.Subreports.Add(await configurator.SetCasAsync(false, ct));

						foreach (var subreport in report.Subreports)
						{
							report.IsSuccess = report.IsSuccess && subreport.IsSuccess;
						}
					}
					catch (Exception ex) when (!ex.IsFatalError())
					{
						report.IsSuccess = false;
						report.Message = ex.Message;
					}
					finally
					{
						reports.Add(report);
					}
				}

				try
				{
					// remove job acqu
					report = await device.ChangeJBAStatusAsync(false, ct);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					// A failure to change the job-based accounting status is recorded as a failed
					// "jba" report.
					report = new WesTaskReport { TaskName = "jba", IsSuccess = false, Message = e.Message };
				}
				finally
				{
					reports.Add(report);
				}

				// Called once every step above has appended its report.
				this.OnUninstallAppEnd(reports);
			}

			return true;
		}

		/// <summary>
		/// Follows the same sequence as the PrimeLink routine. The XSA step additionally turns
		/// local logon off before clearing the server setting and CAS. Returns true regardless of
		/// the step reports.
		/// </summary>
		protected async Task<bool> DiscoveryUninstallAsync(List<WesTaskReport> reports, CancellationToken ct, EipSecurityConfig security = null, bool authByWd = true, bool codesEnabled = false)
		{
			using (var device = new XeroxEIPDevice(DeviceIp, this.SoapPort, SecureSoapCalls, this.DeviceLogin, this.DevicePassword, this.QueueId, Logger, this.WesInstance.SslProtocols))
			{

				var report = new WesTaskReport();

				try
				{
					var configurator = new XeroxEipSecurityConfigurator(this.Context, this.DeviceIp, this.QueueId, this.DeviceLogin, this.DevicePassword, this.SecureSoapCalls, this.WesInstance.SslProtocols, this.SoapPort);
					report = await configurator.SetApplicationPathway("Services", "Services Home", "temp", false, ct);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					report = new WesTaskReport { TaskName = "ApplicationPathway", IsSuccess = false, Message = e.Message };
				}
				finally
				{
					reports.Add(report);
				}

				report = new WesTaskReport { TaskName = "eip" };
				try
				{
					report.IsSuccess = await RemoveEipButtonAsync(PullPrintAppName, device, ct);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					report.IsSuccess = false;
					report.Message = e.Message;
				}
				finally
				{
					reports.Add(report);
				}

				if (authByWd)
				{
					// set the authentication to local logon
					var configurator = new XeroxCasConfigurator(DeviceIp, SnmpConfig, Logger);
					report = new WesTaskReport { TaskName = "security", Subreports = new List<WesTaskReport>(), IsSuccess = true };
					try
					{
						if (security == null)
						{
							report.Subreports.Add(await configurator.SetPanelSecurityAsync(this.DevicePassword, ct));
						}
						else
						{
							// The uninstall dispatcher passes AllUnlocked, so this branch is the
							// one taken from there.
							report.Subreports.Add(await configurator.SetPanelSecurityAsync(this.DevicePassword, ct));
							report.Subreports.Add(await device.FeaturesAccessConfigAsync(security, ct));
						}

						foreach (var subreport in report.Subreports)
						{
							report.IsSuccess = report.IsSuccess && subreport.IsSuccess;
						}
					}
					catch (Exception ex) when (!ex.IsFatalError())
					{
						report.IsSuccess = false;
						report.Message = ex.Message;
					}
					finally
					{
						reports.Add(report);
					}

					report = new WesTaskReport { TaskName = "AuthenticationSystem(XSA)", Subreports = new List<WesTaskReport>(), IsSuccess = true };
					try
					{
						//2016 - now the XSA is configured in install
						report.Subreports.Add(await configurator.SetLocalLogonAsync(false, this.DevicePassword, ct));
						// Runs after local logon is switched off with the device password. If that
						// call throws, the server and CAS calls are skipped.
						report.Subreports.Add(await configurator.ConfigureServerAsync(null, string.Empty, ct));
						report.Subreports.Add(await configurator.SetCasAsync(false, ct));

						foreach (var subreport in report.Subreports)
						{
							report.IsSuccess = report.IsSuccess && subreport.IsSuccess;
						}
					}
					catch (Exception ex) when (!ex.IsFatalError())
					{
						report.IsSuccess = false;
						report.Message = ex.Message;
					}
					finally
					{
						reports.Add(report);
					}
				}

				try
				{
					// remove job acqu
					report = await device.ChangeJBAStatusAsync(false, ct);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					report = new WesTaskReport { TaskName = "jba", IsSuccess = false, Message = e.Message };
				}
				finally
				{
					reports.Add(report);
				}

				// Called once the job-based accounting step has appended its report.
				this.OnUninstallAppEnd(reports);
			}

			return true;
		}

		/// <summary>
		/// Unlike the other routines, this one removes every top-level service through
		/// CleanupTopLevelButtons instead of a single button. Access rules are reset with the job
		/// retention delay. Returns true regardless of the step reports.
		/// </summary>
		protected async Task<bool> AltaLinkUninstallAsync(List<WesTaskReport> reports, int jobRetentionDelay, CancellationToken ct, EipSecurityConfig security = null, bool authByWd = true, bool codesEnabled = false)
		{
			using (var device = new XeroxEIPDevice(DeviceIp, this.SoapPort, SecureSoapCalls, this.DeviceLogin, this.DevicePassword, this.QueueId, Logger, this.WesInstance.SslProtocols))
			{
				var report = new WesTaskReport();

				try
				{
					var configurator = new XeroxEipSecurityConfigurator(this.Context, this.DeviceIp, this.QueueId, this.DeviceLogin, this.DevicePassword, this.SecureSoapCalls, this.WesInstance.SslProtocols, this.SoapPort);
					report = await configurator.SetApplicationPathway("Services", "Services Home", "temp", false, ct);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					report = new WesTaskReport { TaskName = "ApplicationPathway", IsSuccess = false, Message = e.Message };
				}
				finally
				{
					reports.Add(report);
				}

				// remove ALL Dsp-based buttons
				report = await this.CleanupTopLevelButtons(device, ct);
				// CleanupTopLevelButtons catches errors from its device calls internally, so its
				// report is appended directly without a try here.
				reports.Add(report);

				if (authByWd)
				{
					var configurator = new XeroxCasConfigurator(DeviceIp, SnmpConfig, Logger);
					report = new WesTaskReport { TaskName = "security", Subreports = new List<WesTaskReport>(), IsSuccess = true };
					try
					{
						// Passes jobRetentionDelay together with the fixed access values "Open",
						// "Services", "true" and "AllUsers". The feature access step is added only
						// when a security config is given.
						report.Subreports.Add(await device.SetAccessConfigurationAsync(jobRetentionDelay, ct, "Open", "Services", "true", "AllUsers"));
						if (security != null)
						{
							report.Subreports.Add(await device.FeaturesAccessConfigAsync(security, ct));
						}

						foreach (var subreport in report.Subreports)
						{
							report.IsSuccess = report.IsSuccess && subreport.IsSuccess;
						}
					}
					catch (Exception ex) when (!ex.IsFatalError())
					{
						report.IsSuccess = false;
						report.Message = ex.Message;
					}
					finally
					{
						reports.Add(report);
					}

					// Uses the same three-call XSA reset as the Discovery routine: local logon
					// off, server cleared, CAS off.
					report = new WesTaskReport { TaskName = "AuthenticationSystem(XSA)", Subreports = new List<WesTaskReport>(), IsSuccess = true };
					try
					{
						report.Subreports.Add(await configurator.SetLocalLogonAsync(false, this.DevicePassword, ct));
						report.Subreports.Add(await configurator.ConfigureServerAsync(null, string.Empty, ct));
						report.Subreports.Add(await configurator.SetCasAsync(false, ct));

						foreach (var subreport in report.Subreports)
						{
							report.IsSuccess = report.IsSuccess && subreport.IsSuccess;
						}
					}
					catch (Exception ex) when (!ex.IsFatalError())
					{
						report.IsSuccess = false;
						report.Message = ex.Message;
					}
					finally
					{
						reports.Add(report);
					}
				}

				try
				{
					// remove job acqu
					report = await device.ChangeJBAStatusAsync(false, ct);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					report = new WesTaskReport { TaskName = "jba", IsSuccess = false, Message = e.Message };
				}
				finally
				{
					reports.Add(report);
				}

				// Runs after the job-based accounting report is appended, inside the using block,
				// so the device is still open.
				OnUninstallAppEnd(reports);
			}
			return true;
		}
	}
}
