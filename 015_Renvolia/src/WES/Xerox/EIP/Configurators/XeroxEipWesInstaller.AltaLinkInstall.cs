/*
 * Configures a Xerox AltaLink device for the queue as a fixed sequence of steps: SSL check,
 * network accounting (job limits), browser detection, the pull-print app, an optional scan app, an
 * optional application pathway, optional authentication, and the security lock. Each step builds
 * its own WesTaskReport and appends it to the caller's reports list. A failure inside a step is
 * written into that report rather than stopping the install. The browser action name found by
 * detection is passed to every later custom-service creation. Only a disabled SSL ends the run
 * early with false; every other path reaches OnInstallAppEnd and returns true, whatever the step
 * outcomes.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Xml;
using Renvolia;
using Renvolia.Configuration;
using Renvolia.IO.Compression;
using Renvolia.Logging;
using Renvolia.Networking.Snmp;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Tools;
using Renvolia.Web;
using Renvolia.Watchdoc.Queues;
using static Renvolia.Oem.Wes;
using static Renvolia.Oem.Wes.Xerox;
using Renvolia.Watchdoc.BusinessLogic;
using Renvolia.WES.Java;

namespace Renvolia.WES.Xerox.EIP.Configurators
{
	public partial class XeroxEipWesInstaller : WesJavaDevice
	{

#pragma warning disable S1144, S3459

		protected async Task<bool> AltaLinkInstallAsync(string authPrompt, string authTitle, EipSecurityConfig security, List<WesTaskReport> reports, bool authByWd, bool codesEnabled, int jobRetentionDelay, CancellationToken ct)
		{
			// A null Queue throws here, before any device call is made. The device object is
			// disposed when the using block ends, including on the early SSL return.
			using (XeroxEIPDevice device = new XeroxEIPDevice(this.DeviceIp, this.SoapPort, this.SecureSoapCalls, this.DeviceLogin, this.DevicePassword, (this.Queue ?? throw new InvalidOperationException("Queue is null...")).Id, this.Logger, this.WesInstance.SslProtocols))
			{
				// snmp is used to check and enable device web services and the authentication
				// settings; secu is used here only for the SSL status.
				var snmp = new XeroxCasConfigurator(this.DeviceIp, this.SnmpConfig, this.Logger);
				var secu = new XeroxEipSecurityConfigurator(this.Context, this.DeviceIp, this.Queue.Id, this.DeviceLogin, this.DevicePassword, this.SecureSoapCalls, this.WesInstance.SslProtocols, this.SoapPort);

				#region check ssl

				var sslReport = new WesTaskReport
				{
					TaskName = "SSL check",
					IsSuccess = true
				};
				{
					// sslOn is three-state: null means the status could not be read, false means
					// SSL is off, and true means it is on.
					var (sslOn, rawSslStatus) = await secu.GetSslStatusAsync(ct);
					// An unreadable status is reported as a failure, but the installation still
					// goes on to the next steps.
					if (sslOn == null)
					{
						sslReport.IsSuccess = false;
						sslReport.Message = "Cannot verify SSL statut. Please check on the device admin web site.";
						reports.Add(sslReport);
					}
					else if (sslOn == false) {
						// we need to enable ssl
						sslReport.IsSuccess = false;
						sslReport.Message = "SSL is not enabled on this device.";
						reports.Add(sslReport);
						var enableSslReport = new WesTaskReport
						{
							TaskName = "Enabling SSL"
						};
						// The failed check report has already been added, so sslReport is reused
						// for the enabling attempt and added a second time below.
						sslReport = enableSslReport;
						enableSslReport.IsSuccess = await secu.SetSslStatusAsync(true, ct);

						if (sslReport.IsSuccess)
						{
							sslReport.Message =
								"Device or internal web server may restart in order to activate SSL. Please wait before clicking on Install button again.";
							sslReport.IsWarning = true;
						}
						else
							sslReport.Message =
								"Failed to activate SSL automatically. Please enable it in the admin web site and restart it before clicking on Install button again.";
						reports.Add(sslReport);
						// Returns without running the remaining steps or OnInstallAppEnd. The user
						// must run the install again once the device has restarted with SSL on.
						return false;
					}
					else
					{
						sslReport.IsSuccess = true;
						sslReport.Message = "SSL is enabled on the device.";
						reports.Add(sslReport);
					}
				}

				#endregion

				#region Job Limits

				var acsReport = new WesTaskReport()
				{
					TaskName = "Network accounting",
					Subreports = new List<WesTaskReport>(),
					IsSuccess = true,
				};

				bool jobLimitInstalled;

				try
				{
					jobLimitInstalled = await snmp.IsJobLimitsWsEnabledAsync(ct);
					if (!jobLimitInstalled)
					{
						var enableJobLimitsReport = await snmp.EnableJobLimitsWebServiceAsync(this.DevicePassword, ct);
						// If enabling fails, jobLimitInstalled stays false, which turns all four
						// right checks below off.
						jobLimitInstalled = enableJobLimitsReport.IsSuccess;
						acsReport.Subreports.Add(enableJobLimitsReport);
					}
					else
						acsReport.Subreports.Add(new WesTaskReport()
						{
							TaskName = "Job limits",
							IsSuccess = true,
							Message = "Service 'Job limits' already activated."
						});

					var baseUrl = this.MakeWebAppBaseUrl();
					var jbaUrl = baseUrl + "JbaJobLimitsController/" + QueueId;

					// Each check needs job limits plus its own flag or quota. For example, with
					// CheckPrintRight false, QuotaEnabled true and WesAccounting false, print is
					// not checked, but copy is checked because quota alone is enough there.
					var isPrintRightCheck = jobLimitInstalled && (this.WesInstance.CheckPrintRight || (this.WesInstance.QuotaEnabled && this.WesInstance.WesAccounting));
					var isCopyRightCheck = jobLimitInstalled && (this.WesInstance.CheckCopyRight || this.WesInstance.QuotaEnabled);
					var isOtherScanRightCheck = jobLimitInstalled && (this.WesInstance.CheckOtherScanRight || this.WesInstance.QuotaEnabled);
					var isEmailScanRightCheck = jobLimitInstalled && (this.WesInstance.CheckEmailScanRight || this.WesInstance.QuotaEnabled);

					// The third argument is security.MediaPrint when quota is off. When quota is
					// on, it is true only if WES accounting is also on. jbaUrl sends job-limit
					// requests to the web app controller for this queue.
					var r = await device.ChangeJBAStatusAsync(true, ct,
						(!this.WesInstance.QuotaEnabled) ? security.MediaPrint : (this.WesInstance.QuotaEnabled && this.WesInstance.WesAccounting),
						security.ScanToUsb, isPrintRightCheck, isCopyRightCheck, isOtherScanRightCheck, isEmailScanRightCheck, jbaUrl, 90);

					acsReport.Subreports.Add(r);

					if (this.Queue == null)
					{
						acsReport.Subreports.Add(new WesTaskReport
						{
							TaskName = "jba checks",
							IsSuccess = false,
							Message = "Queue object is missing."
						});
						acsReport.IsSuccess = false;
					}
					else if (!this.Queue.IsSpoolTransformationEnabled && this.WesInstance.WesAccounting && this.WesInstance.CodeEnabled)
					{
						// Spool transformation is required when codes and WES accounting are both
						// on; otherwise the step is marked failed.
						if (Sioux.IsError)
							Sioux.Error($"Analytical codes and Wes Accounting are enabled on queue {this.QueueId} but Spool Transformation is disabled.");
						acsReport.Subreports.Add(new WesTaskReport
						{
							TaskName = "jba checks",
							IsSuccess = false,
							Message = "Analytical codes and Wes Accounting are enabled but spool transformation is disabled. Please enable it and check the driver used."
						});
						acsReport.IsSuccess = false;
					}

					// Folds the subreports with AND, so one failed subreport fails the whole step.
					// A false set just above also stays false.
					foreach (var rep in acsReport.Subreports)
					{
						acsReport.IsSuccess = acsReport.IsSuccess && rep.IsSuccess;
					}
				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
					// Any non-fatal exception fails the step, and subreports added before the
					// throw are kept.
					acsReport.IsSuccess = false;
					acsReport.Message = ex.Message;
				}
				finally
				{
					// The report is added even when an exception occurred, so the caller always
					// sees this step.
					reports.Add(acsReport);
				}

				#endregion

				#region Browser detection

				// This default is kept whenever detection fails, and it is then used for every app
				// created below.
				var browserConfigActionName = "secondGenEIPBrowser";

				{
					var report = new WesTaskReport
					{
						TaskName = "detect browser type",
					};

					try
					{
						var getConfigResult = await device.GetDeviceConfigurationAsync(ct, true);

						if (getConfigResult == null)
						{
							report.IsSuccess = false;
							report.Message = "Could not detect browser type, using second gen...";
						}
						else
						{
							var nsm = new XmlNamespaceManager(new NameTable());
							nsm.AddNamespace("di", "http://schemas.xerox.com/office/cui/deviceinformation/1");

							// The "di" prefix must be bound in nsm for this XPath to match the
							// device-information namespace.
							var browserNameSupportNodes = getConfigResult.SelectNodes("di:EIP/di:EIPBrowsers/di:EIPBrowsersSupported/di:EIPBrowserNameSupport", nsm);
							// Names are sorted with the default string comparer. If no nodes
							// match, the list is empty and Last() throws; the catch then records
							// the failure and the default stays.
							var browsers = browserNameSupportNodes?.AsNodes().Select(n => n.InnerText).OrderBy(t => t).ToList();

							if (browsers != null)
							{
								// Picks the greatest name in sort order; for example,
								// firstGenEIPBrowser and secondGenEIPBrowser give
								// secondGenEIPBrowser.
								browserConfigActionName = browsers.Last();
								report.IsSuccess = true;
								report.Message = $"browser type detected to {browserConfigActionName}";
							}
							else
							{
								report.IsSuccess = false;
								report.Message = "Could not detect browser type, using second gen...";
							}
						}
					}
					catch (Exception ex)
					{
						report.IsSuccess = false;
						report.Message = ex.Message;
					}
					finally
					{
						reports.Add(report);
					}
				}

				#endregion

				#region Pull printing

				{
					var report = new WesTaskReport
					{
						TaskName = "pull print",
						Subreports = new List<WesTaskReport>()
					};

					try
					{
						// PRINT ONLY
						if (!await snmp.IsRegistrationWsEnabledAsync(ct))
							report.Subreports.Add(await snmp.EnableRegistrationWebServiceAsync(this.DevicePassword, ct));

						// put this BEFORE creating custom service to avoid app duplicate in device
						try
						{
							// Failure to delete is only logged, so installation continues even if
							// the old app could not be removed.
							await device.DeleteCustomServiceAsync("Watchdoc", ct);
						}
						catch (Exception ex)
						{
							if (Sioux.IsWarning) Sioux.Warning($"Queue[{QueueId}] exception while trying to remove old pull print app : {ex.Message}");
						}

						var customService = GetDefaultServiceInfo(PullPrintAppName, DEFAULT_PP_ACTION_NAME);
						// Set before creation, so only a creation exception or the outer catch can
						// make this step fail. Registration subreports are listed but not folded
						// into IsSuccess.
						report.IsSuccess = true;

						try
						{
							// A true result is reported as "created" and false as "updated".
							report.Message = $"{(await device.CreateOrUpdateCustomServiceAsync(customService, ct, browserConfigActionName) ? "created" : "updated")} with second gen browser";
						}
						catch (Exception ex)
						{
							if (Sioux.IsError)
								Sioux.Error($"Failed to create/update EIP app with second gen browser on device {this.QueueId}.", ex);
							report.IsSuccess = false;
							report.Message = $"Failed to create or update EIP application : {ex.Message}";
						}

						// handle special redirection
						var config = this.WesInstance.ConfigNode;
						// Runs only when the special-redirect flag is set in the WES configuration
						// and the instance uses UI v3.
						if (config.GetBoolean("special-redirect/@enabled", false) && this.WesInstance.IsUiV3)
						{
							var @base = this.MakeWebAppBaseUrl();
							var customServiceInfo = new XeroxEIPDevice.CustomServiceInfo()
							{
								Name = config.GetString("special-redirect/appName", "customRedirection"),
								VendorName = config.GetString("special-redirect/appVendor", VendorName),
								Description = $"EIP(created={DateTime.Now.ToDateTimeString()};queue={this.QueueId};)",
								Url = @base + $"3.0/{this.QueueId}/Web/SpecialRedirect",
								DescriptionUrl = @base + $"3.0/{this.QueueId}/Web/SpecialRedirectDesc",
								SmallIconUrl = @base + $"3.0/{this.QueueId}/Web/SpecialRedirectIcon",
								ToolsIconUrl = @base + $"3.0/{this.QueueId}/Web/SpecialRedirectIcon?size=16x16",
								IsNative = false,
								IsDisabled = false,
							};
							// The result is not reported. An exception here reaches the outer
							// catch and replaces the step message.
							await device.CreateOrUpdateCustomServiceAsync(customServiceInfo, ct, browserConfigActionName);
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

				#endregion

				#region wesScan 

				if (this.WesInstance.IsWesScanEnabled)
				{
					var report = new WesTaskReport
					{
						TaskName = "WeScan",
						Subreports = new List<WesTaskReport>()
					};
					// The scan app is created with the same browser action name detected earlier.
					var customService = GetScanServiceInfo(ScanAppName, DEFAULT_SCAN_ACTION_NAME);
					report.IsSuccess = true;

					try
					{
						report.Message = $"{(await device.CreateOrUpdateCustomServiceAsync(customService, ct, browserConfigActionName) ? "created" : "updated")} with second gen browser";
					}
					catch (Exception ex)
					{
						if (Sioux.IsError)
							Sioux.Error($"Failed to create/update EIP scan app with second gen browser on device {this.QueueId}.", ex);

						report.IsSuccess = false;
						report.Message = $"Failed to create or update EIP scan application : {ex.Message}";
					}
					finally
					{
						reports.Add(report);
					}

				}

				#endregion

				#region ApplicationPathway

				if (codesEnabled)
				{
					// UI v2 only triggers a warning report; the pathway is still configured.
					if (!this.WesInstance.IsUiV3)
						reports.Add(new WesTaskReport() { TaskName = "precheck", IsSuccess = true, IsWarning = true, Message = "Analytical codes on UiV2 is deprecated, please use Uiv3." });

					// Stays null only until the try or the catch assigns it, so a report is always
					// added in finally.
					WesTaskReport report = null;
					try
					{
						var customService = GetDefaultServiceInfo(PullPrintAppName, DEFAULT_PP_ACTION_NAME);
						var pathwaySecu = new XeroxEipSecurityConfigurator(this.Context, this.DeviceIp, this.QueueId, this.DeviceLogin, this.DevicePassword, this.SecureSoapCalls, this.WesInstance.SslProtocols, this.SoapPort);
						// Uses the pull-print app's name and vendor, so the pathway points at the
						// app created in the pull-printing step.
						report = await pathwaySecu.SetApplicationPathway("Services", customService.Name, customService.VendorName, false, ct);
					}
					catch (Exception ex) when (!ex.IsFatalError())
					{
						report = new WesTaskReport { TaskName = "ApplicationPathway", IsSuccess = false, Message = ex.Message };
					}
					finally
					{
						reports.Add(report);
					}
				}

				#endregion

				#region Authentication

				if (authByWd)
				{
					WesTaskReport report = new WesTaskReport
					{
						TaskName = "AuthenticationSystem(XSA)",
						Subreports = new List<WesTaskReport>(),
						IsSuccess = true
					};

					// Marks the queue as supporting numeric prompts before any device call, so the
					// setting is kept even if the SNMP steps fail.
					base.Queue?.ConfigNode.SetBoolean("netpod/wes/numericpromptsupported", true);

					try
					{
						if (!await snmp.IsXsaWebServiceEnabledAsync(ct))
							report.Subreports.Add(await snmp.EnableXsaWebServiceAsync(this.DevicePassword, ct));

						if (!await snmp.IsCardReaderWsEnabledAsync(ct))
							report.Subreports.Add(await snmp.EnableCardReaderWebServiceAsync(this.DevicePassword, ct));

						// The calls run in sequence, each adding a subreport. If one throws, the
						// subreports added so far are kept and the step is marked failed.
						report.Subreports.Add(await snmp.SetCasAsync(true, ct));

						report.Subreports.Add(await snmp.ConfigureServerAsync(Server, this.m_authPath, ct));

						report.Subreports.Add(await snmp.ConfigureLogonScrAsync(authPrompt, authTitle, ct));

						report.Subreports.Add(await snmp.SetLocalLogonAsync(EnableKeyboardLogin, this.DevicePassword, ct));
						report.Subreports.Add(await snmp.EnableAccountingCodesAsync(this.DevicePassword, ct));

						// AND of all subreports; a single failed service enable or setting fails
						// authentication.
						foreach (var rep in report.Subreports)
						{
							report.IsSuccess = report.IsSuccess && rep.IsSuccess;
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

				#endregion

				#region securité

				{
					var report = new WesTaskReport
					{
						TaskName = "security",
						Subreports = new List<WesTaskReport>(),
						IsSuccess = true
					};
					try
					{
						if (!await snmp.IsAccessConfigWsEnabledAsync(ct))
							report.Subreports.Add(await snmp.EnableAccessConfigWebServiceAsync(this.DevicePassword, ct));

						// in case codes are enabled with a kind of lock we must be FULL LOCK
						if (this.WesInstance.CodeEnabled && security.Mode != EipSecurityConfig.LockingMode.none)
						{
							if (Sioux.IsWarning)
								Sioux.Warning($"Configuration error for queue {this.QueueId}: Analytical codes require a full lock of the device.");
							// Changes the caller's security object, so the full lock is what
							// FeaturesAccessConfigAsync applies below.
							security.Mode = EipSecurityConfig.LockingMode.full;
							report.Subreports.Add(new WesTaskReport { IsSuccess = true, IsWarning = true, Message = "Analytical codes are enabled, switching to full lock.", TaskName = "billing codes check" });
						}

						// Even with no lock mode, the Services pathway is still locked for all
						// users.
						if (security.Mode == EipSecurityConfig.LockingMode.none)
						{
							// The calls are stored as delegates and awaited one at a time in list
							// order.
							var mandatoryLock = new List<Func<Task<WesTaskReport>>>() {
								() => device.SetAccessConfigurationAsync(jobRetentionDelay, ct, "Locked", "Services",  "true", "AllUsers")
							};
							foreach (var mandatory in mandatoryLock)
							{
								report.Subreports.Add(await mandatory());
							}
						}
						else
						{
							// Applies the per-feature access settings taken from the security
							// mode.
							report.Subreports.Add(await device.FeaturesAccessConfigAsync(security, ct));
						}

						// Combines the billing-code warning, the access-config enable and the lock
						// subreports with AND.
						foreach (var rep in report.Subreports)
						{
							report.IsSuccess = report.IsSuccess && rep.IsSuccess;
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

				#endregion
			}

			// Reached once every step has run, including after failed steps; the step outcomes are
			// only visible in reports.
			this.OnInstallAppEnd(reports);
			return true;
		}

#pragma warning restore S1144, S3459

	}

}
