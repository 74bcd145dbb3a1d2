/*
 * Installs a pull-print setup on two families of EIP-capable devices and records one or more
 * WesTaskReport entries per step into the caller's list. Both methods open an XeroxEIPDevice for
 * SOAP service calls and an XeroxCasConfigurator for web-service, authentication and reboot steps,
 * then run the steps in a fixed order. Most steps catch non-fatal exceptions into their own
 * report, so one failed step does not stop the ones after it. FujiInstallAsync registers the
 * pull-print service, can configure authentication, panel security and application pathway, and
 * reports network accounting as unavailable. VersalinkInstallAsync first checks SSL and can return
 * early, detects the EIP browser type, then configures services, job-limits accounting, codes,
 * authentication and access. A reboot request closes each run that gets past its checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Renvolia;
using Renvolia.Diagnostics;
using Renvolia.Networking.Snmp.Networking.SNMP;
using static Renvolia.Oem.Wes;
using Renvolia.Serialization;
using Renvolia.Tools;
using Renvolia.WES.Java;
using Renvolia.WES.Models;

namespace Renvolia.WES.Xerox.EIP.Configurators
{
	public partial class XeroxEipWesInstaller : WesJavaDevice
{
	/// <summary>
	/// Returns true on every path that completes; step outcomes are reported only through reports,
	/// and a null Queue throws before any device call. security and model matter only on the
	/// authentication path, and only the pair of a C70 model with a locking mode changes what is
	/// sent. secureProtocols is used only for the final reboot request.
	/// </summary>
	protected async Task<bool> FujiInstallAsync(string authPrompt, string authTitle, System.Security.Authentication.SslProtocols secureProtocols, List<WesTaskReport> reports, CancellationToken ct, EipSecurityConfig security = null, bool authByWd = true, XeroxModels model = XeroxModels.WC53XX, bool codesEnabled = false)
	{
		if (this.Queue == null)
		{
			throw new InvalidOperationException("Queue is null");
		}
		// The device object is disposed when the using block ends, after the reboot call, so every
		// SOAP step must run inside it.
		using (XeroxEIPDevice device = new XeroxEIPDevice(base.DeviceIp, this.SoapPort, this.SecureSoapCalls, this.DeviceLogin, this.DevicePassword, this.Queue.Id, this.Logger, this.WesInstance.SslProtocols))
		{
			XeroxCasConfigurator configurator = new XeroxCasConfigurator(base.DeviceIp, this.SnmpConfig, this.Logger);
			WesTaskReport report = new WesTaskReport
			{
				TaskName = "eip",
				Subreports = new List<WesTaskReport>()
			};
			try
			{
				// This path only reports a disabled registration web service and does not try to
				// enable it. The service creation below still runs.
				if (!(await configurator.IsRegistrationWsEnabledAsync(ct)))
				{
					report.Subreports.Add(new WesTaskReport
					{
						TaskName = "registrationws",
						IsSuccess = false,
						Message = "Can't activate Presentation web service. Please activate it on the device web site."
					});
				}
				XeroxEIPDevice.CustomServiceInfo customServiceInfo = this.GetDefaultServiceInfo(Renvolia.Oem.Wes.Xerox.PullPrintAppName, XeroxEipWesInstaller.DEFAULT_PP_ACTION_NAME);
				// IsSuccess is set before the call so that a throw from it leaves the catch block
				// to turn it back to false.
				report.IsSuccess = true;
				// A null browser type is passed here, unlike the Versalink path, which passes the
				// detected one; true means a new service, false an update.
				bool created = (await device.CreateOrUpdateCustomServiceAsync(customServiceInfo, ct, null));
				report.Message = (created ? "created" : "updated");
			}
			catch (Exception ex) when (!ExceptionExtensions.IsFatalError(ex))
			{
				report.IsSuccess = false;
				report.Message = ex.Message;
			}
			finally
			{
				// Adding in finally puts the report in the list whether the step succeeded or
				// threw.
				reports.Add(report);
			}
			// authByWd gates the authentication, security and application pathway steps; when it
			// is false only the pull-print, jba and reboot reports are produced.
			if (authByWd)
			{
				report = new WesTaskReport
				{
					TaskName = "AuthenticationSystem(XSA)",
					Subreports = new List<WesTaskReport>(),
					IsSuccess = true
				};
				try
				{
					// These calls run in sequence, so if one throws the later ones are skipped and
					// only the earlier subreports remain.
					report.Subreports.Add(await configurator.SetCasAsync(true, ct));
					report.Subreports.Add(await configurator.ConfigureServerAsync(this.Server, this.m_authPath, ct));
					report.Subreports.Add(await configurator.ConfigureLogonScrAsync(authPrompt, authTitle, ct));
					// The parent result is the AND of its subreports; for example true, false,
					// true gives false.
					foreach (WesTaskReport subreport in report.Subreports)
					{
						report.IsSuccess = report.IsSuccess && subreport.IsSuccess;
					}
				}
				catch (Exception ex) when (!ExceptionExtensions.IsFatalError(ex))
				{
					report.IsSuccess = false;
					report.Message = ex.Message;
				}
				finally
				{
					reports.Add(report);
				}
				report = new WesTaskReport
				{
					TaskName = "security",
					Subreports = new List<WesTaskReport>(),
					IsSuccess = true
				};
				try
				{
					// The first branch is taken unless the model is C70 and a locking mode other
					// than none is given; a WC53XX with full lock still takes the first branch
					// because the model test alone makes the condition true.
					if (security == null || security.Mode == EipSecurityConfig.LockingMode.none || model != XeroxModels.C70)
					{
						report.Subreports.Add(await configurator.SetPanelSecurityAsync(this.DevicePassword, ct, true, false, false));
					}
					else
					{
						// In the locked case panel security is called with its first flag false,
						// and feature access is then set from the security configuration.
						report.Subreports.Add(await configurator.SetPanelSecurityAsync(this.DevicePassword, ct, false, false, false));
						report.Subreports.Add(await device.FeaturesAccessConfigAsync(security, ct));
					}
					foreach (WesTaskReport subreport in report.Subreports)
					{
						report.IsSuccess = report.IsSuccess && subreport.IsSuccess;
					}
				}
				catch (Exception ex) when (!ExceptionExtensions.IsFatalError(ex))
				{
					report.IsSuccess = false;
					report.Message = ex.Message;
				}
				finally
				{
					reports.Add(report);
				}
				// codesEnabled is only looked at when authByWd is true, since this block sits
				// inside it.
				if (codesEnabled)
				{
					try
					{
						XeroxEIPDevice.CustomServiceInfo defaultServiceInfo = this.GetDefaultServiceInfo(Renvolia.Oem.Wes.Xerox.PullPrintAppName, XeroxEipWesInstaller.DEFAULT_PP_ACTION_NAME);
						XeroxEipSecurityConfigurator xeroxEipSecurityConfigurator = new XeroxEipSecurityConfigurator(base.Context, base.DeviceIp, this.QueueId, this.DeviceLogin, this.DevicePassword, this.SecureSoapCalls, this.WesInstance.SslProtocols, this.SoapPort);
						// The report returned by the configurator replaces the local one, so its
						// task name and result are whatever that call sets.
						report = (await xeroxEipSecurityConfigurator.SetApplicationPathway("Services", defaultServiceInfo.Name, defaultServiceInfo.VendorName, false, ct));
					}
					catch (Exception ex) when (!ExceptionExtensions.IsFatalError(ex))
					{
						report = new WesTaskReport
						{
							TaskName = "ApplicationPathway",
							IsSuccess = false,
							Message = ex.Message
						};
					}
					finally
					{
						reports.Add(report);
					}
				}
			}
			// The jba entry is a fixed warning with IsSuccess true; no accounting call is made for
			// this device family.
			report = new WesTaskReport
			{
				TaskName = "jba",
				IsSuccess = true,
				IsWarning = true,
				Message = "Cannot configure network accounting on this device. Please check its configuration in the device web admin."
			};
			reports.Add(report);
			// The reboot runs after all the steps above whatever their results, and its report is
			// the last entry added.
			reports.Add(await configurator.RebootFujiDeviceWithHttp(secureProtocols, ct, this.DevicePassword, this.SoapPort));
		}
		return true;
	}
	/// <summary>
	/// Returns false when the SSL check fails authentication or finds SSL disabled, so the caller
	/// can stop before any device change; otherwise true. security is read without a null test in
	/// the accounting and security steps.
	/// </summary>
	protected async Task<bool> VersalinkInstallAsync(string authPrompt, string authTitle, System.Security.Authentication.SslProtocols secureProtocols, List<WesTaskReport> reports, EipSecurityConfig security, bool authByWd, XeroxModels model, int jobRetentionDelay, CancellationToken ct)
	{
		if (this.Queue == null)
		{
			throw new InvalidOperationException("Queue is null");
		}
		using (XeroxEIPDevice device = new XeroxEIPDevice(base.DeviceIp, this.SoapPort, this.SecureSoapCalls, this.DeviceLogin, this.DevicePassword, this.Queue.Id, this.Logger, this.WesInstance.SslProtocols))
		{
			XeroxCasConfigurator configurator = new XeroxCasConfigurator(base.DeviceIp, this.SnmpConfig, this.Logger);
			XeroxEipSecurityConfigurator securityConfig = new XeroxEipSecurityConfigurator(base.Context, base.DeviceIp, this.Queue.Id, this.DeviceLogin, this.DevicePassword, this.SecureSoapCalls, this.WesInstance.SslProtocols, this.SoapPort);
			WesTaskReport report = new WesTaskReport
			{
				TaskName = "SSL check",
				IsSuccess = true
			};
			bool? sslEnabled;
			string sslStatusError;
			// A null SSL state means the status could not be read, and the string then carries the
			// reason.
			Task<(bool?, string)> sslStatusTask = securityConfig.GetSslStatusAsync(ct);
			(sslEnabled, sslStatusError) = await sslStatusTask;
			if (!sslEnabled.HasValue)
			{
				// A failed authentication ends the whole install at once, before any configuration
				// and without a reboot.
				if (sslStatusError == "FailedAuthentication")
				{
					report.IsSuccess = false;
					report.Message = "Cannot authenticate user, please check credentials in profile or queue settings...";
					reports.Add(report);
					return false;
				}
				// Any other unreadable status is recorded as a failure, and the install carries
				// on.
				report.IsSuccess = false;
				report.Message = "Cannot verify SSL statut. Please check on the device admin web site.";
				reports.Add(report);
			}
			else if (sslEnabled == false)
			{
				// With SSL off the method reports it, tries to enable SSL, and returns false
				// either way, so the install must be run again after the device restarts.
				report.IsSuccess = false;
				report.Message = "SSL is not enabled on this device.";
				reports.Add(report);
				report = new WesTaskReport
				{
					TaskName = "Enabling SSL"
				};
				report.IsSuccess = await securityConfig.SetSslStatusAsync(true, ct);
				if (report.IsSuccess)
				{
					report.Message = "Device or internal web server may restart in order to activate SSL. Please wait before clicking on Install button again.";
					report.IsWarning = true;
				}
				else
				{
					report.Message = "Failed to activate SSL automatically. Please enable it in the admin web site and restart it before clicking on Install button again.";
				}
				reports.Add(report);
				return false;
			}
			else
			{
				report.IsSuccess = true;
				report.Message = "SSL is enabled on the device.";
				reports.Add(report);
			}
			report = new WesTaskReport
			{
				TaskName = "detect browser type"
			};
			// This value is kept whenever detection fails, throws or finds no configuration.
			string browserType = "secondGenEIPBrowser";
			try
			{
				XmlNode deviceConfig = await device.GetDeviceConfigurationAsync(ct, true);
				if (deviceConfig == null)
				{
					report.IsSuccess = false;
					report.Message = "Could not detect browser type, using second gen...";
				}
				else
				{
					// The XPath below uses the di prefix, which must be mapped to the
					// device-information namespace before SelectNodes is called.
					XmlNamespaceManager namespaceManager = new XmlNamespaceManager(new NameTable());
					namespaceManager.AddNamespace("di", "http://schemas.xerox.com/office/cui/deviceinformation/1");
					XmlNodeList browserNodes = deviceConfig.SelectNodes("di:EIP/di:EIPBrowsers/di:EIPBrowsersSupported/di:EIPBrowserNameSupport", namespaceManager);
					// Names are sorted with the default string ordering and the last one is taken,
					// so "firstGenEIPBrowser" and "secondGenEIPBrowser" give
					// "secondGenEIPBrowser". An empty list makes the index -1, which throws and is
					// caught below, leaving the default in place.
					List<string> browserNames = browserNodes?.AsNodes().Select(n => n.InnerText).OrderBy(t => t).ToList();
					if (browserNames != null)
					{
						browserType = browserNames[browserNames.Count - 1];
						report.IsSuccess = true;
						report.Message = "browser type detected to " + browserType;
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
			report = new WesTaskReport
			{
				TaskName = "pull print",
				Subreports = new List<WesTaskReport>()
			};
			try
			{
				// Unlike the Fuji path, a disabled registration service is enabled here with the
				// device password, and that result is kept as a subreport.
				if (!(await configurator.IsRegistrationWsEnabledAsync(ct)))
				{
					WesTaskReport registrationReport = await configurator.EnableRegistrationWebServiceAsync(this.DevicePassword, ct);
					report.Subreports.Add(registrationReport);
				}
				try
				{
					// An existing service under this name is removed first; a failure here is only
					// logged and does not affect the pull-print report.
					await device.DeleteCustomServiceAsync("Watchdoc", ct);
				}
				catch (Exception ex)
				{
					if (XeroxEipWesInstaller.Sioux.IsWarning)
					{
						XeroxEipWesInstaller.Sioux.Warning("Queue[" + this.QueueId + "] exception while trying to remove old pull print app : " + ex.Message);
					}
				}
				XeroxEIPDevice.CustomServiceInfo defaultServiceInfo = this.GetDefaultServiceInfo(Renvolia.Oem.Wes.Xerox.PullPrintAppName, XeroxEipWesInstaller.DEFAULT_PP_ACTION_NAME);
				report.IsSuccess = true;
				// The detected browser type is passed so the service is registered for that
				// browser.
				bool created = (await device.CreateOrUpdateCustomServiceAsync(defaultServiceInfo, ct, browserType));
				report.Message = (created ? "created" : "updated");
			}
			catch (Exception ex) when (!ExceptionExtensions.IsFatalError(ex))
			{
				report.IsSuccess = false;
				report.Message = ex.Message;
			}
			finally
			{
				reports.Add(report);
			}
			// The scan service is only created when scanning is enabled on the instance, and its
			// failure is both logged and reported.
			if (this.WesInstance.IsWesScanEnabled)
			{
				report = new WesTaskReport
				{
					TaskName = "WeScan",
					Subreports = new List<WesTaskReport>()
				};
				XeroxEIPDevice.CustomServiceInfo scanParams = this.GetScanServiceInfo(Renvolia.Oem.Wes.Xerox.ScanAppName, XeroxEipWesInstaller.DEFAULT_SCAN_ACTION_NAME);
				report.IsSuccess = true;
				try
				{
					bool created = (await device.CreateOrUpdateCustomServiceAsync(scanParams, ct, browserType));
					report.Message = (created ? "created" : "updated");
				}
				catch (Exception ex)
				{
					if (XeroxEipWesInstaller.Sioux.IsError)
					{
						XeroxEipWesInstaller.Sioux.Error("Failed to create/update EIP scan app on device " + this.QueueId + ".", ex);
					}
					report.IsSuccess = false;
					report.Message = "Failed to create or update EIP scan application : " + ex.Message;
				}
				finally
				{
					reports.Add(report);
				}
			}
			// This step needs both the configuration flag and UiV3, and it adds no report. It is
			// not wrapped in a try, so an exception here leaves the method, and the steps after
			// it, the reboot included, do not run.
			if (this.WesInstance.ConfigNode.GetBoolean("special-redirect/@enabled", defaultValue: false) && this.WesInstance.IsUiV3)
			{
				string webAppBaseUrl = this.MakeWebAppBaseUrl();
				// Every URL is built from the web app base plus "3.0/" and the queue id, so the
				// same queue id selects the redirect target on the server.
				XeroxEIPDevice.CustomServiceInfo customServiceInfo = new XeroxEIPDevice.CustomServiceInfo
				{
					Name = this.WesInstance.ConfigNode.GetString("special-redirect/appName", "customRedirection"),
					VendorName = this.WesInstance.ConfigNode.GetString("special-redirect/appVendor", Renvolia.Oem.Wes.Xerox.VendorName),
					Description = "EIP(created=" + StringConverters.ToDateTimeString(DateTime.Now) + ";queue=" + this.QueueId + ";)",
					Url = webAppBaseUrl + "3.0/" + this.QueueId + "/Web/SpecialRedirect",
					DescriptionUrl = webAppBaseUrl + "3.0/" + this.QueueId + "/Web/SpecialRedirectDesc",
					SmallIconUrl = webAppBaseUrl + "3.0/" + this.QueueId + "/Web/SpecialRedirectIcon",
					ToolsIconUrl = webAppBaseUrl + "3.0/" + this.QueueId + "/Web/SpecialRedirectIcon?size=16x16",
					IsNative = false,
					IsDisabled = false
				};
				await device.CreateOrUpdateCustomServiceAsync(customServiceInfo, ct, browserType);
			}
			report = new WesTaskReport
			{
				TaskName = "Network accounting",
				Subreports = new List<WesTaskReport>(),
				IsSuccess = true
			};
			try
			{
				bool jobLimitsSupported = true;
				// If the job-limits web service is off it is enabled, and that result decides
				// jobLimitsSupported for all the check flags below.
				if (!(await configurator.IsJobLimitsWsEnabledAsync(ct)))
				{
					WesTaskReport jobLimitsReport = await configurator.EnableJobLimitsWebServiceAsync(this.DevicePassword, ct);
					jobLimitsSupported = jobLimitsReport.IsSuccess;
					report.Subreports.Add(jobLimitsReport);
					report.IsSuccess = jobLimitsReport.IsSuccess;
				}
				else
				{
					report.Subreports.Add(new WesTaskReport
					{
						TaskName = "Job limits",
						IsSuccess = true,
						Message = "Service 'Job limits' already activated."
					});
				}
				string endpointUrl = this.MakeWebAppBaseUrl() + "JbaJobLimitsController/" + this.QueueId;
				// Each check is on only when job limits are supported and either its own right or
				// quotas are enabled; print also counts the billing code flag. With job limits
				// unsupported all four are false.
				bool checkCopyRightSupported = jobLimitsSupported && (this.WesInstance.CheckCopyRight || this.WesInstance.QuotaEnabled);
				bool checkEmailScanRightSupported = jobLimitsSupported && (this.WesInstance.CheckEmailScanRight || this.WesInstance.QuotaEnabled);
				bool checkOtherScanRightSupported = jobLimitsSupported && (this.WesInstance.CheckOtherScanRight || this.WesInstance.QuotaEnabled);
				bool checkPrintRightSupported = jobLimitsSupported && (this.WesInstance.CheckPrintRight || this.WesInstance.QuotaEnabled || this.WesInstance.ConfigNode.GetBoolean("billingcode/@enabled", defaultValue: false));
				// With quotas off this follows security.MediaPrint, with quotas on it follows
				// WesAccounting; it does not depend on jobLimitsSupported.
				bool writeCustomerIdSupported = (!this.WesInstance.QuotaEnabled && security.MediaPrint) || (this.WesInstance.QuotaEnabled && this.WesInstance.WesAccounting);
				WesTaskReport jbaStatusReport = await device.ChangeJBAStatusAsync(true, ct, writeCustomerIdSupported, security.ScanToUsb, checkPrintRightSupported, checkCopyRightSupported, checkOtherScanRightSupported, checkEmailScanRightSupported, endpointUrl, 90);
				report.Subreports.Add(jbaStatusReport);
				// A failing "jba checks" subreport is added when Queue is missing, or when
				// accounting and codes are on while spool transformation is off.
				if (this.Queue == null)
				{
					report.Subreports.Add(new WesTaskReport
					{
						TaskName = "jba checks",
						IsSuccess = false,
						Message = "Queue object is missing."
					});
					report.IsSuccess = false;
				}
				else if (!this.Queue.IsSpoolTransformationEnabled && this.WesInstance.WesAccounting && this.WesInstance.CodeEnabled)
				{
					if (XeroxEipWesInstaller.Sioux.IsError)
					{
						XeroxEipWesInstaller.Sioux.Error("Analytical codes and Wes Accounting are enabled on queue " + this.QueueId + " but Spool Transformation is disabled.");
					}
					report.Subreports.Add(new WesTaskReport
					{
						TaskName = "jba checks",
						IsSuccess = false,
						Message = "Analytical codes and Wes Accounting are enabled but spool transformation is disabled. Please enable it and check the driver used."
					});
					report.IsSuccess = false;
				}
				// Folding the subreports here also picks up a failed enable or JBA status call,
				// even when IsSuccess was not set from them directly.
				foreach (WesTaskReport subreport in report.Subreports)
				{
					report.IsSuccess = report.IsSuccess && subreport.IsSuccess;
				}
			}
			catch (Exception ex) when (!ExceptionExtensions.IsFatalError(ex))
			{
				report.IsSuccess = false;
				report.Message = ex.Message;
			}
			finally
			{
				reports.Add(report);
			}
			// Analytical codes set the application pathway the same way as the Fuji path; on UiV2
			// a warning entry is added first, but the pathway is still set.
			if (this.WesInstance.CodeEnabled)
			{
				if (!this.WesInstance.IsUiV3)
				{
					reports.Add(new WesTaskReport
					{
						TaskName = "precheck",
						IsSuccess = true,
						IsWarning = true,
						Message = "Analytical codes on UiV2 is deprecated, please use Uiv3."
					});
				}
				try
				{
					XeroxEIPDevice.CustomServiceInfo defaultServiceInfo = this.GetDefaultServiceInfo(Renvolia.Oem.Wes.Xerox.PullPrintAppName, XeroxEipWesInstaller.DEFAULT_PP_ACTION_NAME);
					XeroxEipSecurityConfigurator xeroxEipSecurityConfigurator = new XeroxEipSecurityConfigurator(base.Context, base.DeviceIp, this.QueueId, this.DeviceLogin, this.DevicePassword, this.SecureSoapCalls, this.WesInstance.SslProtocols, this.SoapPort);
					report = (await xeroxEipSecurityConfigurator.SetApplicationPathway("Services", defaultServiceInfo.Name, defaultServiceInfo.VendorName, false, ct));
				}
				catch (Exception ex) when (!ExceptionExtensions.IsFatalError(ex))
				{
					report = new WesTaskReport
					{
						TaskName = "ApplicationPathway",
						IsSuccess = false,
						Message = ex.Message
					};
				}
				finally
				{
					reports.Add(report);
				}
			}
			if (authByWd)
			{
				report = new WesTaskReport
				{
					TaskName = "AuthenticationSystem(XSA)",
					Subreports = new List<WesTaskReport>(),
					IsSuccess = true
				};
				// The queue configuration is marked as supporting numeric prompts before the
				// authentication steps, and this stays set even if they fail.
				this.Queue.ConfigNode.SetBoolean("netpod/wes/numericpromptsupported", value: true);
				try
				{
					// The XSA and card reader services are enabled only when off, so their
					// subreports appear only when an enable was tried.
					if (!(await configurator.IsXsaWebServiceEnabledAsync(ct)))
					{
						WesTaskReport xsaServiceReport = await configurator.EnableXsaWebServiceAsync(this.DevicePassword, ct);
						report.Subreports.Add(xsaServiceReport);
					}
					if (!(await configurator.IsCardReaderWsEnabledAsync(ct)))
					{
						WesTaskReport cardReaderServiceReport = await configurator.EnableCardReaderWebServiceAsync(this.DevicePassword, ct);
						report.Subreports.Add(cardReaderServiceReport);
					}
					// Server, logon screen, CAS, local logon and account code are set in this
					// order; a throw skips the rest of the list.
					report.Subreports.Add(await configurator.ConfigureServerAsync(this.Server, this.m_authPath, ct));
					report.Subreports.Add(await configurator.ConfigureLogonScrAsync(authPrompt, authTitle, ct));
					report.Subreports.Add(await configurator.SetCasAsync(true, ct));
					report.Subreports.Add(await configurator.SetLocalLogonVersalinkAsync(this.EnableKeyboardLogin, this.DevicePassword, ct));
					report.Subreports.Add(await configurator.SetAcctCodeVersalinkAsync(true, this.DevicePassword, ct));
					foreach (WesTaskReport subreport in report.Subreports)
					{
						report.IsSuccess = report.IsSuccess && subreport.IsSuccess;
					}
					// The inserted warning goes to the top of the subreports after the fold has
					// run, so its IsSuccess of true does not change the overall failure.
					if (!report.IsSuccess)
					{
						report.Subreports.Insert(0, new WesTaskReport
						{
							Message = "Could not enable CAS, Please try to install again after reboot",
							IsSuccess = true,
							IsWarning = true,
							TaskName = "Enable authentication"
						});
					}
				}
				catch (Exception ex) when (!ExceptionExtensions.IsFatalError(ex))
				{
					report.IsSuccess = false;
					report.Message = ex.Message;
				}
				finally
				{
					reports.Add(report);
				}
				report = new WesTaskReport
				{
					TaskName = "security",
					Subreports = new List<WesTaskReport>(),
					IsSuccess = true
				};
				try
				{
					// Codes with any locking mode other than none force full lock; this changes
					// the caller's security object, so later reads see full.
					if (this.WesInstance.CodeEnabled && security.Mode != EipSecurityConfig.LockingMode.none)
					{
						if (XeroxEipWesInstaller.Sioux.IsWarning)
						{
							XeroxEipWesInstaller.Sioux.Warning("Configuration error for queue " + this.QueueId + ": Analytical codes require a full lock of the device.");
						}
						security.Mode = EipSecurityConfig.LockingMode.full;
						report.Subreports.Add(new WesTaskReport
						{
							IsSuccess = true,
							IsWarning = true,
							Message = "Analytical codes are enabled, switching to full lock.",
							TaskName = "billing codes check"
						});
					}
					// Mode none sends "Locked" and nothing else; any other mode sends "Open" and
					// then applies the per-feature settings from security.
					if (security.Mode == EipSecurityConfig.LockingMode.none)
					{
						report.Subreports.Add(await device.SetAccessConfigurationAsync(jobRetentionDelay, ct, "Locked", "Services", "true", "AllUsers"));
					}
					else
					{
						report.Subreports.Add(await device.SetAccessConfigurationAsync(jobRetentionDelay, ct, "Open", "Services", "true", "AllUsers"));
						report.Subreports.Add(await device.FeaturesAccessConfigAsync(security, ct));
					}
					foreach (WesTaskReport subreport in report.Subreports)
					{
						report.IsSuccess = report.IsSuccess && subreport.IsSuccess;
					}
				}
				catch (Exception ex) when (!ExceptionExtensions.IsFatalError(ex))
				{
					report.IsSuccess = false;
					report.Message = ex.Message;
				}
				finally
				{
					reports.Add(report);
				}
			}
			// The reboot runs last and always, even after failed steps, so everything set above is
			// applied in one restart. It is sent over https.
			reports.Add(await configurator.RebootVersalinkDeviceWithHttp(this.Logger, this.WesInstance.SslProtocols, ct, this.DevicePassword, sslEnabled: true));
		}
		// Reached only after the reboot call; the early SSL exits return false before this point.
		return true;
	}
}

}
