/*
 * Installs and configures a pull-print setup on a Xerox device as a fixed sequence of steps: SSL
 * check, network accounting, EIP app registration, an optional application pathway for analytical
 * codes, and, when authentication goes through the server, the authentication system and panel
 * locking. One device SOAP client, one CAS configurator built from the SNMP settings and one
 * security configurator are created up front and shared by the steps. Each step appends a
 * WesTaskReport to the caller's list, and a step with subreports succeeds only if all of them
 * succeed. A failing step does not stop the next one, except the SSL step.
 */
namespace Renvolia.WES.Xerox.EIP.Configurators
{
	using System;
	using System.Collections.Generic;
	using System.Threading;
	using System.Threading.Tasks;
	using static Renvolia.Oem.Wes;
	using Renvolia.Serialization.Json;
	using Renvolia.Tools;
	using Renvolia.WES.Java;
	using Renvolia.Watchdoc.Queues;

#pragma warning disable IDE1006 // Naming Styles

	public partial class XeroxEipWesInstaller : WesJavaDevice
	{
		/// <summary>
		/// Requires a non-null Queue and fills the caller's reports list. Returns false only when
		/// SSL was found disabled; in every other path it calls OnInstallAppEnd and returns true.
		/// It may change security.Mode on the caller's object.
		/// </summary>
		public virtual async Task<bool> DiscoveryInstallAsync(string authPrompt, string authTitle, EipSecurityConfig security, List<WesTaskReport> reports, Boolean authByWd, bool codesEnabled, CancellationToken ct)
		{
			if (this.Queue == null)
			{
				throw new InvalidOperationException("Queue is null...");
			}

			// The device client is disposed when this block ends, so OnInstallAppEnd runs after it
			// is gone.
			using (var xeroxEipDevice = new XeroxEIPDevice(this.DeviceIp, this.SoapPort, this.SecureSoapCalls, this.DeviceLogin, this.DevicePassword, this.Queue.Id, this.Logger, WesInstance.SslProtocols))
			{
				var xeroxCasSnmp = new XeroxCasConfigurator(this.DeviceIp, this.SnmpConfig, this.Logger);

				var configurator = new XeroxEipSecurityConfigurator(this.Context, this.DeviceIp, this.Queue.Id, this.DeviceLogin, this.DevicePassword, this.SecureSoapCalls, this.WesInstance.SslProtocols, this.SoapPort);

				// check ssl statut
				var task = new WesTaskReport { TaskName = "SSL check", IsSuccess = true };
				var sslStatus = await configurator.GetSslStatusAsync(ct);
				// Item1 is a nullable bool: null means the status could not be read. That case
				// only records a failed report, and installation goes on.
				if (sslStatus.Item1 == null)
				{
					task.IsSuccess = false;
					task.Message = "Cannot verify SSL statut. Please check on the device admin web site.";
					reports.Add(task);
				}
				else if (sslStatus.Item1 == false)
				{
					task.IsSuccess = false;
					task.Message = "SSL is not enabled on this device.";
					reports.Add(task);
					// The failed "SSL check" report is already in the list. Reassigning task makes
					// the enable attempt a second, separate report.
					var sslReport = new WesTaskReport { TaskName = "Enabling SSL" };
					task = sslReport;
					task.IsSuccess = await configurator.SetSslStatusAsync(true, ct);
					if (task.IsSuccess)
					{
						task.Message = "Device or internal web server may restart in order to activate SSL. Please wait before clicking on Install button again.";
						task.IsWarning = true;
					}
					else
					{
						task.Message = "Failed to activate SSL automatically. Please enable it in the admin web site and restart it before clicking on Install button again.";
					}
					reports.Add(task);
					// The device may restart to apply SSL, so installation stops here without
					// calling OnInstallAppEnd. The user must run the install again.
					return false;
				}
				else
				{
					task.IsSuccess = true;
					task.Message = "SSL is enabled on the device.";
					reports.Add(task);
				}

				// network accounting
				task = new WesTaskReport { TaskName = "Network accounting", Subreports = [], IsSuccess = true };
				try
				{
					// Gates all four activation flags below. If enabling the job limits service
					// fails, copy, email scan, other scan and untracked print are all passed as
					// false.
					var joblimitsStatus = true;
					if (!(await xeroxCasSnmp.IsJobLimitsWsEnabledAsync(ct)))
					{
						var report = await xeroxCasSnmp.EnableJobLimitsWebServiceAsync(this.DevicePassword, ct);
						joblimitsStatus = report.IsSuccess;
						task.Subreports.Add(report);
					}
					else
					{
						task.Subreports.Add(new WesTaskReport { TaskName = "Job limits", IsSuccess = true, Message = "Service 'Job limits' already activated." });
					}

					// With QueueId 7 this gives the web app base URL followed by
					// "JbaJobLimitsController/7".
					var callBackUrl = this.MakeWebAppBaseUrl() + "JbaJobLimitsController" + "/" + this.QueueId;
					bool activateCopy = joblimitsStatus && (this.WesInstance.CheckCopyRight || this.WesInstance.QuotaEnabled),
						activateEmailScan = joblimitsStatus && (this.WesInstance.CheckEmailScanRight || this.WesInstance.QuotaEnabled),
						activateOtherScationisRights = joblimitsStatus && (this.WesInstance.CheckOtherScanRight || this.WesInstance.QuotaEnabled),
						activatePrintUntracked = joblimitsStatus && (this.WesInstance.CheckPrintRight || (this.WesInstance.QuotaEnabled && this.WesInstance.WesAccounting));
					// The first flag is true when quotas are off and media print is requested, or
					// when quotas are on together with Wes accounting.
					var jbaReport = await xeroxEipDevice.ChangeJBAStatusAsync(true, ct, (!WesInstance.QuotaEnabled && security.MediaPrint) || (this.WesInstance.QuotaEnabled && this.WesInstance.WesAccounting),
						security.ScanToUsb, activatePrintUntracked, activateCopy, activateOtherScationisRights, activateEmailScan, callBackUrl, 90);
					task.Subreports.Add(jbaReport);
					if (this.Queue == null)
					{
						task.Subreports.Add(new WesTaskReport { TaskName = "jba checks", IsSuccess = false, Message = "Queue object is missing." });
						task.IsSuccess = false;
					}
					else if (!this.Queue.IsSpoolTransformationEnabled && this.WesInstance.WesAccounting && this.WesInstance.CodeEnabled)
					{
						if (Sioux.IsError) Sioux.Error($"Analytical codes and Wes Accounting are enabled on queue {this.QueueId} but Spool Transformation is disabled.");
						task.Subreports.Add(new WesTaskReport { TaskName = "jba checks", IsSuccess = false, Message = "Analytical codes and Wes Accounting are enabled but spool transformation is disabled. Please enable it and check the driver used." });
						task.IsSuccess = false;
					}

					// task.IsSuccess starts true, so any failing subreport fails the whole step;
					// an empty list leaves it true.
					foreach (var subreport in task.Subreports)
					{
						task.IsSuccess = task.IsSuccess && subreport.IsSuccess;
					}

				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
					task.IsSuccess = false;
					task.Message = ex.Message;
				}
				finally
				{
					reports.Add(task);
				}

				// enableRegWs
				task = new WesTaskReport { TaskName = "eip", Subreports = [] };
				try
				{
					// The registration web service is enabled before the app is created. The
					// step's IsSuccess is reset to true just below, so it reflects only the app
					// creation outcome.
					if (!(await xeroxCasSnmp.IsRegistrationWsEnabledAsync(ct)))
					{
						task.Subreports.Add(await xeroxCasSnmp.EnableRegistrationWebServiceAsync(this.DevicePassword, ct));
					}

					// Set only when the second-gen browser attempt fails on a non-UiV3 instance;
					// it triggers the first-gen fallback.
					var activatePP = false;
					var serviceInfo = this.GetDefaultServiceInfo(Oem.Wes.Xerox.PullPrintAppName, XeroxEipWesInstaller.DEFAULT_PP_ACTION_NAME);
					task.IsSuccess = true;
					try
					{
						var info = await xeroxEipDevice.CreateOrUpdateCustomServiceAsync(serviceInfo, ct, "secondGenEIPBrowser");
						// A true result means the service was created; false means an existing one
						// was updated.
						task.Message = (info ? "created" : "updated") + " with second gen browser";
					}
					catch (Exception ex)
					{
						if (Sioux.IsWarning) Sioux.Warning($"Failed to create/update EIP app with second gen browser on device {this.QueueId}, please update the device firmware.", ex);
						// UiV3 needs the second-gen browser, so there is no fallback and the step
						// fails.
						if (this.WesInstance.IsUiV3)
						{
							task.IsSuccess = false;
							task.Message = "Failed to create or update application with second gen browser as required for UiV3. Please update the device firmware or use an UIv2 instance with this device.";
						}
						else
						{
							activatePP = true;
						}
					}

					if (activatePP)
					{
						try
						{
							var info = await xeroxEipDevice.CreateOrUpdateCustomServiceAsync(serviceInfo, ct, null);
							task.Message = (info ? "created" : "updated") + " with first gen browser";
							// A first-gen success counts as success but is flagged as a warning.
							task.IsWarning = true;
						}
						catch (Exception ex)
						{
							if (Sioux.IsError) Sioux.Error($"Failed to create EIP app on device {this.QueueId}", ex);
							task.IsSuccess = false;
							task.Message = "Failed to create or update application with first gen browser.";
						}
					}
				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
					task.IsSuccess = false;
					task.Message = ex.Message;
				}
				finally
				{
					reports.Add(task);
				}

				if (this.WesInstance.CodeEnabled)
				{
					if (!this.WesInstance.IsUiV3)
					{
						reports.Add(new WesTaskReport { TaskName = "precheck", IsSuccess = true, IsWarning = true, Message = "Analytical codes on UiV2 is deprecated, please use Uiv3." });
					}

					try
					{
						var serviceInfo = this.GetDefaultServiceInfo(Oem.Wes.Xerox.PullPrintAppName, XeroxEipWesInstaller.DEFAULT_PP_ACTION_NAME);
						var securityConfigurator = new XeroxEipSecurityConfigurator(this.Context, this.DeviceIp, this.QueueId, this.DeviceLogin, this.DevicePassword, this.SecureSoapCalls, this.WesInstance.SslProtocols, this.SoapPort);
						// The returned report replaces task and is what gets added to reports.
						task = await securityConfigurator.SetApplicationPathway("Services", serviceInfo.Name, serviceInfo.VendorName, false, ct);
					}
					catch (Exception ex) when (!ex.IsFatalError())
					{
						task = new WesTaskReport { TaskName = "ApplicationPathway", IsSuccess = false, Message = ex.Message };
					}
					finally
					{
						reports.Add(task);
					}
				}

				if (authByWd)
				{
					task = new WesTaskReport { TaskName = "AuthenticationSystem(XSA)", Subreports = [], IsSuccess = true };
					if (this.Queue != null)
					{
						// Set on the queue configuration before any device call, so it stays set
						// even if the steps below fail.
						this.Queue.ConfigNode.SetBoolean("netpod/wes/numericpromptsupported", true);
					}
					try
					{
						if (!(await xeroxCasSnmp.IsXsaWebServiceEnabledAsync(ct)))
						{
							task.Subreports.Add(await xeroxCasSnmp.EnableXsaWebServiceAsync(this.DevicePassword, ct));
						}

						if (!(await xeroxCasSnmp.IsCardReaderWsEnabledAsync(ct)))
						{
							task.Subreports.Add(await xeroxCasSnmp.EnableCardReaderWebServiceAsync(this.DevicePassword, ct));
						}

						// enable cas
						task.Subreports.Add(await xeroxCasSnmp.SetCasAsync(true, ct));
						task.Subreports.Add(await xeroxCasSnmp.ConfigureServerAsync(this.Server, this.m_authPath, ct));
						task.Subreports.Add(await xeroxCasSnmp.ConfigureLogonScrAsync(authPrompt, authTitle, ct));
						task.Subreports.Add(await xeroxCasSnmp.SetLocalLogonAsync(this.EnableKeyboardLogin, this.DevicePassword, ct));
						task.Subreports.Add(await xeroxCasSnmp.EnableAccountingCodesAsync(this.DevicePassword, ct));

						foreach (var subreport in task.Subreports)
						{
							task.IsSuccess = task.IsSuccess && subreport.IsSuccess;
						}
					}
					catch (Exception ex) when (!ex.IsFatalError())
					{
						task.IsSuccess = false;
						task.Message = ex.Message;
					}
					finally
					{
						reports.Add(task);
					}

					task = new WesTaskReport { TaskName = "security", Subreports = [], IsSuccess = true };
					try
					{
						if (!(await xeroxCasSnmp.IsAccessConfigWsEnabledAsync(ct)))
						{
							task.Subreports.Add(await xeroxCasSnmp.EnableAccessConfigWebServiceAsync(this.DevicePassword, ct));
						}

						// Analytical codes need a full lock. The caller's security object is
						// switched to full, and that change remains visible after return.
						if (this.WesInstance.CodeEnabled && security.Mode != EipSecurityConfig.LockingMode.full)
						{
							if (Sioux.IsWarning) Sioux.Warning($"Configuration error for queue {this.QueueId}: Analytical codes require a full lock of the device.");
							security.Mode = EipSecurityConfig.LockingMode.full;
							task.Subreports.Add(new WesTaskReport { IsSuccess = true, IsWarning = true, Message = "Analytical codes are enabled, switching to full lock.", TaskName = "billing codes check" });
						}

						// Full lock uses panel security alone. Otherwise panel security is turned
						// off and per-feature access is set from the security settings.
						if (security.Mode == EipSecurityConfig.LockingMode.full)
						{
							task.Subreports.Add(await xeroxCasSnmp.SetPanelSecurityAsync(this.DevicePassword, ct, true, false, false));
						}
						else
						{
							task.Subreports.Add(await xeroxCasSnmp.SetPanelSecurityAsync(this.DevicePassword, ct, false, false, false));
							task.Subreports.Add(await xeroxEipDevice.FeaturesAccessConfigAsync(security, ct));
						}

						foreach (var subreport in task.Subreports)
						{
							task.IsSuccess = task.IsSuccess && subreport.IsSuccess;
						}
					}
					catch (Exception ex) when (!ex.IsFatalError())
					{
						task.IsSuccess = false;
						task.Message = ex.Message;
					}
					finally
					{
						reports.Add(task);
					}
				}
			}

			// Receives every report added above, whether its step succeeded or failed.
			this.OnInstallAppEnd(reports);

			return true;
		}
	}
}
