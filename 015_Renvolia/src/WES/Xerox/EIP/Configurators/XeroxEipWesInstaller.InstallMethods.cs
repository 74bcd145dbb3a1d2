/*
 * Pushes a print-release app, authentication and access-lock settings onto Xerox devices for one
 * queue, with one install routine per device family and helpers that build the custom-service
 * descriptors. Each routine creates an XeroxEIPDevice (SOAP calls) and/or an XeroxCasConfigurator
 * from instance fields, then runs its steps in a fixed order and appends WesTaskReport entries to
 * the caller's list. Most step failures are caught and recorded as failed reports, so the returned
 * bool only tells the caller whether to stop early. Some routines also write the
 * netpod/wes/numericpromptsupported flag into the queue's configuration node, and the Versalink
 * routine may change the caller's EipSecurityConfig.
 */
namespace Renvolia.WES.Xerox.EIP.Configurators
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using System.Security.Authentication;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Xml;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Diagnostics.Logging;
	using Renvolia.Networking.Snmp.Networking.SNMP;
	using Renvolia.Serialization;
	using Renvolia.Tools;
	using Renvolia.Diagnostics;
	using Renvolia.WES;
	using Renvolia.WES.Java;
	using Renvolia.WES.Models;

	public partial class XeroxEipWesInstaller : WesJavaDevice
	{
		#region Public Install Methods

		/// <summary>
		/// Steps run in this order: SSL check, browser detection, EIP app, optional redirection
		/// app, network accounting, accounting-code pathway, then authentication and security (only
		/// when AuthByWatchdoc), and finally a reboot. It returns false only when the SSL check
		/// hits a failed authentication, or when SSL was off (whether enabling it worked or not).
		/// Otherwise it returns true even if some steps failed, because those failures are only in
		/// the reports.
		/// </summary>
		protected async Task<bool> VersalinkNoScanInstallAsync(string authPrompt, string authTitle, List<WesTaskReport> reports, EipSecurityConfig security, CancellationToken ct)
		{
			// Queue.Id is read by the device and configurator constructors below; this throws
			// before any report is added.
			if (this.Queue == null) throw new InvalidOperationException("Queue is null");

			// The device object is disposed when the using block ends, after the reboot request.
			using (var device = new XeroxEIPDevice(this.DeviceIp, this.SoapPort, this.SecureSoapCalls, this.DeviceLogin, this.DevicePassword, this.Queue.Id, this.Logger, this.WesInstance.SslProtocols))
			{
				var configurator = new XeroxCasConfigurator(this.DeviceIp, this.SnmpConfig, this.Logger);
				var securityConfig = new XeroxEipSecurityConfigurator(this.Context, this.DeviceIp, this.Queue.Id, this.DeviceLogin, this.DevicePassword, this.SecureSoapCalls, this.WesInstance.SslProtocols, this.SoapPort);

				var report = new WesTaskReport { TaskName = "SSL check", IsSuccess = true };
				// A null status means the state could not be read; the error string then says why.
				var (status, error) = await securityConfig.GetSslStatusAsync(ct);
				if (status == null)
				{
					// Exact string match: any other error only records a failed report, and
					// installation goes on.
					if (error == "FailedAuthentication") // credentials must be OK
					{
						report.IsSuccess = false;
						report.Message = "Cannot authenticate user, please check credentials in profile or queue settings...";
						reports.Add(report);
						return false; //stop everything
					}

					report.IsSuccess = false;
					report.Message = "Cannot verify SSL statut. Please check on the device admin web site.";
					reports.Add(report);
					//continue anyway
				}
				else if (!status.Value)
				{
					report.IsSuccess = false;
					report.Message = "SSL is not enabled on this device.";
					reports.Add(report);

					// The variable is reassigned, but the "not enabled" report is already in the
					// list, so two reports are added on this path.
					report = new WesTaskReport { TaskName = "Enabling SSL" };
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
					// Stops whether or not enabling worked, since the device may restart and later
					// calls could fail against it.
					return false; //we need to wait after activating ssl
				}
				else
				{
					report.IsSuccess = true;
					report.Message = "SSL is enabled on the device.";
					reports.Add(report);
				}


				report = new WesTaskReport { TaskName = "detect browser type" };
				// Fallback value used when the configuration is missing, lists no browsers, or
				// reading it throws.
				string browserType = "secondGenEIPBrowser";

				try
				{
					var xml = await device.GetDeviceConfigurationAsync(ct, force: true);
					if (xml == null)
					{
						report.IsSuccess = false;
						report.Message = "Could not detect browser type, using second gen...";
					}
					else
					{
						var nsMgr = new XmlNamespaceManager(new NameTable());
						nsMgr.AddNamespace("di", "http://schemas.xerox.com/office/cui/deviceinformation/1");
						// The XPath is relative to the returned node, and the di prefix is bound
						// to the namespace registered just above.
						var nodes = xml.SelectNodes("di:EIP/di:EIPBrowsers/di:EIPBrowsersSupported/di:EIPBrowserNameSupport", nsMgr);
						var browsers = nodes?.AsNodes().Select(n => n.InnerText).OrderBy(t => t).ToList();

						if (browsers != null && browsers.Count > 0)
						{
							// The names are sorted with the default string comparer and the last
							// one is taken; for example ["firstGenEIPBrowser",
							// "secondGenEIPBrowser"] gives "secondGenEIPBrowser".
							browserType = browsers[browsers.Count - 1];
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
				catch (Exception e)
				{
					// This catch has no IsFatalError filter, unlike the later blocks, so every
					// exception becomes a failed report here.
					report.IsSuccess = false;
					report.Message = e.Message;
				}
				finally
				{
					// The report is added exactly once, whichever branch ran or whether an
					// exception was thrown.
					reports.Add(report);
				}


				// IsSuccess is set only once the custom service call returns; results of the
				// registration-enabling subreport are not combined into it.
				report = new WesTaskReport { TaskName = "eip", Subreports = new List<WesTaskReport>() };
				try
				{
					//reg service
					bool enabled = await configurator.IsRegistrationWsEnabledAsync(ct);
					if (!enabled)
					{
						report.Subreports.Add(await configurator.EnableRegistrationWebServiceAsync(this.DevicePassword, ct));
					}

					//delete old pullprint
					try
					{
						// A failed deletion is only logged as a warning, so creating the new app
						// still goes ahead.
						await device.DeleteCustomServiceAsync("Watchdoc", ct);
					}
					catch (Exception x)
					{
						if (Sioux.IsWarning) Sioux.Warning("Queue[" + this.QueueId + "] exception while trying to remove old pull print app : " + x.Message);
					}

					//create pull print
					var serviceInfo = this.GetDefaultServiceInfo(Oem.Wes.Xerox.PullPrintAppName, DEFAULT_PP_ACTION_NAME);

					report.IsSuccess = true;
					// A true result from the call becomes "created" and false becomes "updated";
					// the detected browserType is passed so the app matches the device's browser.
					report.Message = await device.CreateOrUpdateCustomServiceAsync(serviceInfo, ct, browserType) ? "created" : "updated";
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

				//custom redirection config
				if (WesInstance.ConfigNode.GetBoolean("special-redirect/@enabled", false) && WesInstance.IsUiV3)
				{
					string baseAppUrl = MakeWebAppBaseUrl();
					// Each URL has the form {base}3.0/{queue}/Web/…; with queue Q1 the main URL is
					// {base}3.0/Q1/Web/SpecialRedirect.
					var redirectionConfig = new XeroxEIPDevice.CustomServiceInfo
					{
						Name = WesInstance.ConfigNode.GetString("special-redirect/appName", "customRedirection"),
						VendorName = WesInstance.ConfigNode.GetString("special-redirect/appVendor", Oem.Wes.Xerox.VendorName),
						Description = "EIP(created=" + DateTime.Now.ToDateTimeString() + ";queue=" + QueueId + ";)",
						Url = baseAppUrl + "3.0/" + QueueId + "/Web/SpecialRedirect",
						DescriptionUrl = baseAppUrl + "3.0/" + QueueId + "/Web/SpecialRedirectDesc",
						SmallIconUrl = baseAppUrl + "3.0/" + QueueId + "/Web/SpecialRedirectIcon",
						ToolsIconUrl = baseAppUrl + "3.0/" + QueueId + "/Web/SpecialRedirectIcon?size=16x16",
						IsNative = false,
						IsDisabled = false
					};
					await device.CreateOrUpdateCustomServiceAsync(redirectionConfig, ct, browserType);
				}

				//network accounting
				report = new WesTaskReport { TaskName = "Network accounting", Subreports = new List<WesTaskReport>(), IsSuccess = true };
				try
				{
					// Stays true when the Job limits service is already active, and becomes false
					// only if enabling it fails; it then limits allowPrint.
					bool jobLimitsSupported = true; // Xerox AltaLink device with V4 FW don't support nor need the web service for network accounting.
					if (!await configurator.IsJobLimitsWsEnabledAsync(ct))
					{
						var jobLimitsReport = await configurator.EnableJobLimitsWebServiceAsync(this.DevicePassword, ct);
						jobLimitsSupported = jobLimitsReport.IsSuccess;
						report.Subreports.Add(jobLimitsReport);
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
					string callbackUrl = this.MakeWebAppBaseUrl() + "JbaJobLimitsController/" + QueueId;
					// Example: service active, CheckPrintRight false, QuotaEnabled true and
					// WesAccounting true gives true; if the service could not be enabled the
					// result is false whatever the settings.
					var allowPrint = jobLimitsSupported && (WesInstance.CheckPrintRight || (WesInstance.QuotaEnabled && WesInstance.WesAccounting));
					// The third argument is true when quotas are off and media print security is
					// on, or when quotas are on together with WES accounting.
					report.Subreports.Add(await device.ChangeJBAStatusNoScannerAsync(true, ct, ((!WesInstance.QuotaEnabled && security.MediaPrint) || (WesInstance.QuotaEnabled && WesInstance.WesAccounting)), allowPrint, callbackUrl, 90));

					if (Queue == null)
					{
						report.Subreports.Add(new WesTaskReport { TaskName = "jba checks", IsSuccess = false, Message = "Queue object is missing." }); ;
						report.IsSuccess = false;
					}
					else if (!Queue.IsSpoolTransformationEnabled && WesInstance.WesAccounting && WesInstance.CodeEnabled)
					{
						// The mismatch is logged and reported as a failed check, but the remaining
						// steps still run.
						if (Sioux.IsError) Sioux.Error("Analytical codes and Wes Accounting are enabled on queue " + QueueId + " but Spool Transformation is disabled.");
						report.Subreports.Add(new WesTaskReport { TaskName = "jba checks", IsSuccess = false, Message = "Analytical codes and Wes Accounting are enabled but spool transformation is disabled. Please enable it and check the driver used." }); ;

						report.IsSuccess = false;
					}

					// The parent starts as true and stays true only if every subreport, including
					// any failed jba check added above, succeeded.
					foreach (var r in report.Subreports)
					{
						report.IsSuccess = report.IsSuccess && r.IsSuccess;
					}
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

				//accounting codes
				if (WesInstance.CodeEnabled)
				{
					// UiV2 only adds a warning report; the pathway is still configured below.
					if (!WesInstance.IsUiV3)
					{
						reports.Add(new WesTaskReport { TaskName = "precheck", IsSuccess = true, IsWarning = true, Message = "Analytical codes on UiV2 is deprecated, please use Uiv3." });
					}
					try
					{
						var serviceInfo = this.GetDefaultServiceInfo(Oem.Wes.Xerox.PullPrintAppName, DEFAULT_PP_ACTION_NAME);

						// A second security configurator with the same parameters as
						// securityConfig; its returned report replaces the local report variable.
						var pathway = new XeroxEipSecurityConfigurator(this.Context, this.DeviceIp, QueueId, this.DeviceLogin, this.DevicePassword, this.SecureSoapCalls, this.WesInstance.SslProtocols, this.SoapPort);
						report = await pathway.SetApplicationPathway("Services", serviceInfo.Name, serviceInfo.VendorName, false, ct);
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						// A failure is recorded under the ApplicationPathway task name, in place
						// of the report the call would have returned.
						report = new WesTaskReport { TaskName = "ApplicationPathway", IsSuccess = false, Message = e.Message };
					}
					finally
					{
						reports.Add(report);
					}
				}

				//Authentication
				if (WesInstance.AuthByWatchdoc)
				{
					report = new WesTaskReport { TaskName = "AuthenticationSystem(XSA)", Subreports = new List<WesTaskReport>(), IsSuccess = true };

					// Written before any device call, so the queue keeps this flag even if the
					// authentication steps below fail; the WC4265 routine writes false instead.
					this.Queue.ConfigNode.SetBoolean("netpod/wes/numericpromptsupported", true);

					try
					{
						#region Xerox SSL config

						//enable service
						if (!await configurator.IsXsaWebServiceEnabledAsync(ct))
						{
							// The XSA and card-reader services are enabled only when found
							// disabled, so a subreport for them appears only when enabling was
							// tried.
							report.Subreports.Add(await configurator.EnableXsaWebServiceAsync(this.DevicePassword, ct));
						}

						if (!await configurator.IsCardReaderWsEnabledAsync(ct))
						{
							report.Subreports.Add(await configurator.EnableCardReaderWebServiceAsync(this.DevicePassword, ct));
						}


						// Here the server is configured before CAS is switched on; the WC routines
						// call SetCasAsync first. This routine also uses the Versalink variants
						// for local logon and account codes.
						report.Subreports.Add(await configurator.ConfigureServerAsync(this.Server, this.m_authPath, ct));

						report.Subreports.Add(await configurator.SetCasAsync(true, ct));

						//keyboard login may apply to all authenticated users even on authprint mode
						report.Subreports.Add(await configurator.SetLocalLogonVersalinkAsync(this.EnableKeyboardLogin, this.DevicePassword, ct));

						report.Subreports.Add(await configurator.ConfigureLogonScrAsync(authPrompt, authTitle, ct));

						report.Subreports.Add(await configurator.SetAcctCodeVersalinkAsync(true, DevicePassword, ct));
						#endregion

						foreach (var r in report.Subreports)
						{
							report.IsSuccess = report.IsSuccess && r.IsSuccess;
						}
						// When any step failed, a warning entry is put first among the subreports
						// suggesting a reinstall after reboot; the parent report itself stays
						// failed.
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
					catch (Exception e) when (!e.IsFatalError())
					{
						report.IsSuccess = false;
						report.Message = e.Message;
					}
					finally
					{
						reports.Add(report);
					}

					report = new WesTaskReport { TaskName = "security", Subreports = new List<WesTaskReport>(), IsSuccess = true };
					try
					{
						// With analytical codes on, any lock mode other than none is raised to
						// full. This changes the caller's security object, so the feature-access
						// call below and any later use see full.
						if (this.WesInstance.CodeEnabled && security.Mode != EipSecurityConfig.LockingMode.none)
						{
							if (Sioux.IsWarning) Sioux.Warning("Configuration error for queue " + this.QueueId + ": Analytical codes require a full lock of the device.");

							security.Mode = EipSecurityConfig.LockingMode.full;
							report.Subreports.Add(new WesTaskReport { IsSuccess = true, IsWarning = true, Message = "Analytical codes are enabled, switching to full lock.", TaskName = "billing codes check" });
						}

						// Mode none sends "Locked" and nothing else; any other mode sends "Open"
						// and then applies the per-feature access settings from the security
						// object.
						if (security.Mode == EipSecurityConfig.LockingMode.none)
						{
							report.Subreports.Add(await device.SetAccessConfigurationNoScannerAsync(ct, "Locked", "Services", "4320", "AllUsers"));
						}
						else
						{
							report.Subreports.Add(await device.SetAccessConfigurationNoScannerAsync(ct, "Open", "Services", "4320", "AllUsers"));
							report.Subreports.Add(await device.FeaturesAccessConfigAsync(security, ct));
						}

						foreach (var r in report.Subreports)
						{
							report.IsSuccess = report.IsSuccess && r.IsSuccess;
						}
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
				}

				//it is the last action that will occur
				reports.Add(await configurator.RebootVersalinkDeviceWithHttp(this.Logger, this.WesInstance.SslProtocols, ct, this.DevicePassword));
			}

			// Reached whenever no early return happened; the reboot above runs whether or not the
			// authentication block ran.
			return true;
		}

		/// <summary>
		/// Compared with the Versalink routine, there is no SSL check, no browser detection and no
		/// removal of an old app. Authentication and security depend on the authByWd argument, not
		/// on the instance setting. It returns true whenever it runs to the end.
		/// </summary>
		protected async Task<bool> Wc6400InstallAsync(string authPrompt, string authTitle, EipSecurityConfig security, List<WesTaskReport> reports, bool authByWd, CancellationToken ct)
		{
			if (this.Queue == null) throw new InvalidOperationException("Queue is null");

			var device = new XeroxEIPDevice(this.DeviceIp, this.SoapPort, this.SecureSoapCalls, this.DeviceLogin, this.DevicePassword, this.Queue.Id, this.Logger, this.WesInstance.SslProtocols);
			var configurator = new XeroxCasConfigurator(this.DeviceIp, this.SnmpConfig, this.Logger);

			var report = new WesTaskReport { TaskName = "eip", Subreports = new List<WesTaskReport>() };
			try
			{
				//reg service
				bool enabled = await configurator.IsRegistrationWsEnabledAsync(ct);
				if (!enabled)
				{
					// This subreport is recorded but, as in the Versalink routine, not combined
					// into the eip report's result.
					report.Subreports.Add(await configurator.EnableRegistrationWebServiceAsync(this.DevicePassword, ct));
				}

				//create pull print
				var serviceInfo = this.GetDefaultServiceInfo(Oem.Wes.Xerox.PullPrintAppName, DEFAULT_PP_ACTION_NAME);

				report.IsSuccess = true;
				// No browser type is passed here, unlike the Versalink call.
				report.Message = await device.CreateOrUpdateCustomServiceAsync(serviceInfo, ct) ? "created" : "updated";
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

			//Authentication
			if (authByWd)
			{
				report = new WesTaskReport { TaskName = "AuthenticationSystem(XSA)", Subreports = new List<WesTaskReport>(), IsSuccess = true };

				try
				{
					#region Xerox SSL config

					//enable service
					if (!await configurator.IsXsaWebServiceEnabledAsync(ct))
					{
						report.Subreports.Add(await configurator.EnableXsaWebServiceAsync(this.DevicePassword, ct));
					}

					if (!await configurator.IsCardReaderWsEnabledAsync(ct))
					{
						report.Subreports.Add(await configurator.EnableCardReaderWebServiceAsync(this.DevicePassword, ct));
					}

					// CAS is enabled before the server address and logon screen are configured;
					// local logon and accounting codes use the non-Versalink calls.
					report.Subreports.Add(await configurator.SetCasAsync(true, ct));

					report.Subreports.Add(await configurator.ConfigureServerAsync(this.Server, this.m_authPath, ct));

					report.Subreports.Add(await configurator.ConfigureLogonScrAsync(authPrompt, authTitle, ct));

					//keyboard login may apply to all authenticated users even on authprint mode
					report.Subreports.Add(await configurator.SetLocalLogonAsync(this.EnableKeyboardLogin, this.DevicePassword, ct));

					report.Subreports.Add(await configurator.EnableAccountingCodesAsync(this.DevicePassword, ct));
					#endregion

					foreach (var r in report.Subreports)
					{
						report.IsSuccess = report.IsSuccess && r.IsSuccess;
					}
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

				report = new WesTaskReport { TaskName = "security", Subreports = new List<WesTaskReport>(), IsSuccess = true };
				try
				{
					//"AccessConfig" service may not be enabled
					if (!await configurator.IsAccessConfigWsEnabledAsync(ct))
					{
						// The enabling result is a subreport, so a failure here fails the whole
						// security report through the combining loop.
						report.Subreports.Add(await configurator.EnableAccessConfigWebServiceAsync(this.DevicePassword, ct));
					}

					// The lock mode chooses the flag passed to SetPanelSecurityAsync: true for
					// none; otherwise false, followed by the per-feature access settings.
					if (security.Mode == EipSecurityConfig.LockingMode.none)
					{
						report.Subreports.Add(await configurator.SetPanelSecurityAsync(this.DevicePassword, ct, true));
					}
					else
					{
						report.Subreports.Add(await configurator.SetPanelSecurityAsync(this.DevicePassword, ct, false));
						report.Subreports.Add(await device.FeaturesAccessConfigAsync(security, ct));
					}

					foreach (var r in report.Subreports)
					{
						report.IsSuccess = report.IsSuccess && r.IsSuccess;
					}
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
			}

			return true;
		}

		/// <summary>
		/// Does nothing on the device unless authByWd is true; it creates no pull-print app. The
		/// security step always applies panel security with false and the feature settings,
		/// whatever the lock mode. It returns true whenever it runs to the end.
		/// </summary>
		protected async Task<bool> Wc4265InstallAsync(string authPrompt, string authTitle, EipSecurityConfig security, List<WesTaskReport> reports, bool authByWd, CancellationToken ct)
		{
			if (this.Queue == null) throw new InvalidOperationException("Queue is null");


			using (var device = new XeroxEIPDevice(this.DeviceIp, this.SoapPort, this.SecureSoapCalls, this.DeviceLogin, this.DevicePassword, this.Queue.Id, this.Logger, this.WesInstance.SslProtocols))
			{
				var configurator = new XeroxCasConfigurator(this.DeviceIp, this.SnmpConfig, this.Logger);

				//Authentication
				if (authByWd)
				{
					var report = new WesTaskReport { TaskName = "AuthenticationSystem(XSA)", Subreports = new List<WesTaskReport>(), IsSuccess = true };

					// Marks numeric prompts as unsupported for this queue, the opposite of what
					// the Versalink routine writes.
					this.Queue.ConfigNode.SetBoolean("netpod/wes/numericpromptsupported", false);

					try
					{
						#region Xerox SSL config

						//enable service
						if (!await configurator.IsXsaWebServiceEnabledAsync(ct))
						{
							report.Subreports.Add(await configurator.EnableXsaWebServiceAsync(this.DevicePassword, ct));
						}
						if (!await configurator.IsCardReaderWsEnabledAsync(ct))
						{
							report.Subreports.Add(await configurator.EnableCardReaderWebServiceAsync(this.DevicePassword, ct));
						}

						report.Subreports.Add(await configurator.SetCasAsync(true, ct));

						report.Subreports.Add(await configurator.ConfigureServerAsync(this.Server, this.m_authPath, ct));

						report.Subreports.Add(await configurator.ConfigureLogonScrAsync(authPrompt, authTitle, ct));

						//keyboard login may apply to all authenticated users even on authprint mode
						report.Subreports.Add(await configurator.SetLocalLogonAsync(this.EnableKeyboardLogin, this.DevicePassword, ct));

						report.Subreports.Add(await configurator.EnableAccountingCodesAsync(this.DevicePassword, ct));

						#endregion

						foreach (var r in report.Subreports)
						{
							report.IsSuccess = report.IsSuccess && r.IsSuccess;
						}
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

					report = new WesTaskReport { TaskName = "security", Subreports = new List<WesTaskReport>(), IsSuccess = true };
					try
					{
						//"AccessConfig" service may not be enabled
						if (!await configurator.IsAccessConfigWsEnabledAsync(ct))
						{
							report.Subreports.Add(await configurator.EnableAccessConfigWebServiceAsync(this.DevicePassword, ct));
						}

						// Unlike the WC6400 routine, the lock mode is not checked, so a mode of
						// none still gets the feature-access call below.
						report.Subreports.Add(await configurator.SetPanelSecurityAsync(this.DevicePassword, ct, false));

						report.Subreports.Add(await device.FeaturesAccessConfigAsync(security, ct));

						foreach (var r in report.Subreports)
						{
							report.IsSuccess = report.IsSuccess && r.IsSuccess;
						}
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
				}
			}

			return true;
		}

		/// <summary>
		/// Creates or updates a service named ServerName + "." + Oem.Watchdoc.Name with the
		/// LoginUser action; for server "SRV" the name starts with "SRV.". It returns false and
		/// records the error if that fails.
		/// </summary>
		protected async Task<bool> PushPullPrintButton(List<WesTaskReport> reports, CancellationToken ct)
		{
			if (this.Queue == null) throw new InvalidOperationException("Queue is null");

			var report = new WesTaskReport { TaskName = "Push pull print", IsSuccess = true };
			try
			{
				using (var device = new XeroxEIPDevice(this.DeviceIp, this.SoapPort, this.SecureSoapCalls, this.DeviceLogin, this.DevicePassword, this.Queue.Id, this.Logger, this.WesInstance.SslProtocols))
				{
					var name = Context.ServerName + "." + Oem.Watchdoc.Name;
					var serviceInfo = this.GetDefaultServiceInfo(name, "LoginUser");//user login app is on XCSDK
					await device.CreateOrUpdateCustomServiceAsync(serviceInfo, ct);
					// The report is added only after the call succeeds; on an exception the catch
					// adds it instead, so it is never added twice.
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
		/// All authentication setup is done in one SetCasWithHttp call, using the secureProtocols
		/// argument rather than the instance's SslProtocols. Nothing is done when authByWd is
		/// false, and the method returns true in every case that does not throw.
		/// </summary>
		protected async Task<bool> XsaOnlyInstallAsync(string authPrompt, string authTitle, SslProtocols secureProtocols, EipSecurityConfig security, List<WesTaskReport> reports, bool authByWd, CancellationToken ct)
		{
			if (this.Queue == null) throw new InvalidOperationException("Queue is null");

			var configurator = new XeroxCasConfigurator(this.DeviceIp, this.SnmpConfig, this.Logger);

			//Authentication
			if (authByWd)
			{
				try
				{
					var ssl = await configurator.SetCasWithHttp(secureProtocols, security, this.DevicePassword, this.Server, this.m_authPath, authTitle, authPrompt, ct);
					reports.Add(ssl);
				}
				catch (Exception e)
				{
					// This catch has no fatal-error filter, so every exception is turned into a
					// failed SecureSettings report.
					reports.Add(new WesTaskReport { TaskName = "SecureSettings", IsSuccess = false, Message = e.Message });
				}

			}

			return true;
		}

		#endregion

		#region Private methods

		/// <summary>
		/// Throws through the contract checks if either name is null or empty. The UI version picks
		/// the path segment: with base B, queue Q and action Print, v3 gives B3.0/Q/Web/Print and a
		/// tools icon at B3.0/Q/Web/Icon?size=16x16. v2 gives B2.0/Q/Web/Print and
		/// BContent/V20/Images/icon16x16.png. The description embeds the current local time, so it
		/// differs on each call.
		/// </summary>
		protected XeroxEIPDevice.CustomServiceInfo GetDefaultServiceInfo(string appName, string actionName)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNullOrEmpty(appName, "appName");
			Renvolia.Diagnostics.Contracts.Contract.NotNullOrEmpty(actionName, "actionName");

			var vendorName = Oem.Wes.Xerox.VendorName;
			var iconPath = "icon16x16.png";
			string baseAppUrl = this.MakeWebAppBaseUrl();

			//http://192.168.0.1:9000/Watchdoc/eipWES/myQueueId/2.0/Web/Print
			var serviceInfo = new XeroxEIPDevice.CustomServiceInfo
			{
				Name = appName,
				VendorName = vendorName,
				Description = "EIP(created=" + DateTime.Now.ToDateTimeString() + ";queue=" + this.QueueId + ";)",
				Url = baseAppUrl + (this.WesInstance.IsUiV3 ? "3.0/" : "2.0/") + QueueId + "/Web/" + actionName,
				DescriptionUrl = baseAppUrl + (this.WesInstance.IsUiV3 ? "3.0" : "2.0") + "/" + QueueId + "/Web/Desc",
				SmallIconUrl = baseAppUrl + (this.WesInstance.IsUiV3 ? "3.0/" : "2.0/") + QueueId + "/Web/Icon",
				ToolsIconUrl = baseAppUrl + (this.WesInstance.IsUiV3 ? "3.0/" + QueueId + "/Web/Icon?size=16x16" : "Content/V20/Images/" + iconPath),
				IsNative = false,
				IsDisabled = false
			};

			return serviceInfo;
		}

		/// <summary>
		/// Always builds v3 URLs, whatever the UI version, with the scanCare icon key. The tools
		/// icon URL has no queue segment, unlike the other URLs; with base B and queue Q the small
		/// icon is B3.0/Q/Web/Icon?key=scanCare.
		/// </summary>
		protected XeroxEIPDevice.CustomServiceInfo GetScanServiceInfo(string appName, string actionName)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNullOrEmpty(appName, "appName");
			Renvolia.Diagnostics.Contracts.Contract.NotNullOrEmpty(actionName, "actionName");

			var vendorName = Oem.Wes.Xerox.VendorName;

			//http://192.168.0.1:9000/Watchdoc/eipWES/myQueueId/2.0/Web/Print
			string baseAppUrl = this.MakeWebAppBaseUrl();
			var serviceInfo = new XeroxEIPDevice.CustomServiceInfo
			{
				Name = appName,
				VendorName = vendorName,
				Description = "EIP(created=" + DateTime.Now.ToDateTimeString() + ";queue=" + this.QueueId + ";)",
				Url = baseAppUrl + "3.0/" + QueueId + "/Web/" + actionName,
				DescriptionUrl = baseAppUrl + "3.0/" + QueueId + "/Web/ScanDesc",
				SmallIconUrl = baseAppUrl + "3.0/" + QueueId + "/Web/Icon?key=scanCare",
				ToolsIconUrl = baseAppUrl + "3.0/Web/Icon?key=scanCare&size=16x16",
				IsNative = false,
				IsDisabled = false
			};

			return serviceInfo;
		}
		#endregion
	}
}
