/*
 * Drives installation, removal and status checks of a web sign-in application on one printer
 * queue. It combines SOAP calls through the injected soap processor, raw PJL bytes sent over TCP
 * port 9100, and one SNMP read of the serial number. Each public entry point first records its
 * action name and time in the queue's configuration node. It then runs its steps in a fixed order
 * and collects one report per step. When a required step fails, it stores the reports gathered so
 * far and returns false. Reports are rewritten under the configurateur modules node and then
 * Config.SaveLater is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Globalization.Wml;
using Renvolia.Networking.Snmp;
using Renvolia.Networking.Snmp.Networking.SNMP;
using Renvolia.Serialization.Xml;
using Renvolia.Tools;
using Renvolia.Watchdoc;
using Renvolia.Web;
using Renvolia.Web.Client;
using Renvolia.Web.Soap;
using Renvolia.Web.Views;

namespace Renvolia.WES.Oki.sXP2
{
	/// <summary>
	/// Holds only the soap processor and its queue id; per-session data comes in through the
	/// session handler argument of each method.
	/// </summary>
	public class OkiSXP2Configurator
	{
		/// <summary>
		/// Shared logger; every call below is guarded by IsInfo or IsWarning, so the interpolated
		/// message is built only when that level is enabled.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WES", nameof(OkiSXP2Configurator));

		private const string WES_XPATH = "netpod/wes";
		/// <summary>
		/// Parent path for last-action, last-action-date and the modules list of reports, all
		/// relative to the queue's config node.
		/// </summary>
		private const string CONFIGURATEUR_XPATH = "netpod/wes/configurateur";

		/// <summary>
		/// PJL job framed by universal exit sequences that switches access control on and sets the
		/// listed defaults; encoded once as ASCII and sent unchanged by EnableAccessControl.
		/// </summary>
		public static readonly byte[] ENABLE_ACCESS_CTRL_PJL = Encoding.ASCII.GetBytes("\u001B%-12345X@PJL\r\n@PJL DEFAULT OKIACCESSCONTROL = ON\r\n@PJL DEFAULT OKIGUESTUSERABLE = ENABLE\r\n@PJL DEFAULT OKILOCALNAMEPASSWORDABLE = ENABLE\r\n@PJL DEFAULT OKILOCALPINABLE = ENABLE\r\n@PJL DEFAULT OKILOCALICCARDABLE = ENABLE\r\n@PJL DEFAULT OKILDAPNAMEPASSWORDABLE = DISABLE\r\n@PJL DEFAULT OKILDAPPINABLE = DISABLE\r\n@PJL DEFAULT OKILDAPICCARDABLE = DISABLE\r\n@PJL DEFAULT OKIKERBEROSNAMEPASSWORDABLE = DISABLE\r\n@PJL DEFAULT OKIDEFAULTAUTHENTICATION = LOCALPIN\r\n@PJL DEFAULT OKIICCARDREGISTRATIONABLE = ENABLE\r\n\u001B%-12345X");
		/// <summary>
		/// Counterpart sent by DisableAccessControl; it changes only the access-control setting and
		/// sends none of the other defaults set by the enable job.
		/// </summary>
		public static readonly byte[] DISABLE_ACCESS_CTRL_PJL = Encoding.ASCII.GetBytes("\u001B%-12345X@PJL\r\n@PJL DEFAULT OKIACCESSCONTROL = OFF\r\n\u001B%-12345X");

		/// <summary>
		/// Used by both PJL methods when the caller passes no connect timeout: 500 ms.
		/// </summary>
		public static readonly TimeSpan DEFAULT_CONNECT_TIMEOUT = TimeSpan.FromMilliseconds(500d);
		/// <summary>
		/// Used by both PJL methods when the caller passes no send timeout: 1000 ms.
		/// </summary>
		public static readonly TimeSpan DEFAULT_SEND_PJL_TIMEOUT = TimeSpan.FromMilliseconds(1000d);

		public OkisXP2SoapProcessor SoapProcessor { get; }

		public string QueueId { get; }

		/// <summary>
		/// The soap processor's QueueId is read here, so a null argument throws at construction
		/// rather than on first use.
		/// </summary>
		public OkiSXP2Configurator(OkisXP2SoapProcessor soapProcessor)
		{
			SoapProcessor = soapProcessor;
			QueueId = soapProcessor.QueueId;
		}

		/// <summary>
		/// Runs the lock screen, role and subscription checks one after another without stopping on
		/// a failure, so all three reports are stored; the result is true only when all three
		/// succeeded.
		/// </summary>
		public async Task<bool> CheckStatusAsync(OkisXP2SessionHandler sessionHandler, CancellationToken ct)
		{
			Contract.NotNull(sessionHandler, nameof(sessionHandler));

			// Recorded before any device call, so the configuration shows the attempt even if a
			// later step throws.
			RegisterLastAction(sessionHandler, "check");

			var reports = new List<OkiConfigurationReport>();
			OkiConfigurationReport configurationReport;
			configurationReport = await CheckLockScreen(sessionHandler, ct);
			reports.Add(configurationReport);
			configurationReport = await CheckRoles(ct);
			reports.Add(configurationReport);
			configurationReport = await CheckSubscriptions(sessionHandler, ct);
			reports.Add(configurationReport);

			RegisterConfigurationReports(sessionHandler, reports);

			return reports.All(cr => cr.Success);
		}

		/// <summary>
		/// Order matters: serial number first (optional), then access control through PJL, then
		/// roles, then the lock screen, then the event subscription. The first failing required
		/// step ends the sequence, and later steps are not attempted.
		/// </summary>
		public async Task<bool> InstallApplicationAsync(OkisXP2SessionHandler sessionHandler, CancellationToken ct)
		{
			Contract.NotNull(sessionHandler, nameof(sessionHandler));
			// The IP address is used both for the SNMP read and for the raw TCP connection that
			// carries the PJL job.
			Contract.NotNull(sessionHandler.Queue.IpAddress, "sessionHandler.Queue.IpAddress");

			RegisterLastAction(sessionHandler, "install");

			if (Sioux.IsInfo) Sioux.Info($"Queue[{QueueId}] installing WES");

			var reports = new List<OkiConfigurationReport>();
			OkiConfigurationReport configurationReport;

			//We try to get the serial number of the device by SNMP, and set it on the queue if it succeeds.
			//If it fails, we only log a warning and continue to install.
			configurationReport = await GetDeviceSerialNumber(sessionHandler, ct);
			// A failed serial report is still kept, so it appears in the stored modules with
			// success=false even when the install as a whole succeeds.
			reports.Add(configurationReport);
			if (!configurationReport.Success && Sioux.IsWarning)
			{
				Sioux.Warning($"Queue[{QueueId}] could not retrieve serial number...");
			}

			// Activate access control to get rights to install
			configurationReport = await EnableAccessControl(sessionHandler.Queue.IpAddress, ct);
			reports.Add(configurationReport);
			// Returning here means no SOAP configuration has been sent to the device yet.
			if (!configurationReport.Success)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{QueueId}] install failed!");

				RegisterConfigurationReports(sessionHandler, reports);
				return false;
			}

			// Set the security role globaly (assign the usage right we needed)
			configurationReport = await ConfigureDefaultRoles(ct);
			reports.Add(configurationReport);
			if (!configurationReport.Success)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{QueueId}] install failed!");

				RegisterConfigurationReports(sessionHandler, reports);
				return false;
			}

			// Set the login screen to the correct url to open the wes
			var login = await ConfigureLoginScreen(sessionHandler, true, ct);
			// On install ConfigureLoginScreen returns two reports, jobs screen then login screen;
			// both are stored, and the step fails if either one failed.
			reports.AddRange(login);
			if (login.Any(rep => !rep.Success))
			{
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{QueueId}] install failed!");

				RegisterConfigurationReports(sessionHandler, reports);
				return false;
			}

			// subscribe to the event to be notify when a job appear on the device
			configurationReport = await SubscribeEvents(sessionHandler, ct);
			reports.Add(configurationReport);
			if (!configurationReport.Success)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{QueueId}] install failed!");

				RegisterConfigurationReports(sessionHandler, reports);
				return false;
			}

			// The success path stores every report, including a serial number report that may have
			// failed.
			RegisterConfigurationReports(sessionHandler, reports);
			return true;
		}

		/// <summary>
		/// Undoes the install in reverse: roles, lock screen, event subscription, and access
		/// control last. It stops at the first failure, so access control stays on if any earlier
		/// step fails.
		/// </summary>
		public async Task<bool> UninstallApplicationAsync(OkisXP2SessionHandler sessionHandler, CancellationToken ct)
		{
			Contract.NotNull(sessionHandler, nameof(sessionHandler));
			Contract.NotNull(sessionHandler.Queue.IpAddress, "sessionHandler.Queue.IpAddress");

			RegisterLastAction(sessionHandler, "uninstall");

			var reports = new List<OkiConfigurationReport>();
			OkiConfigurationReport configurationReport;

			//delete all the role specific to Watchdoc
			configurationReport = await DeleteDefaultRoles(ct);
			reports.Add(configurationReport);
			if (!configurationReport.Success)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{QueueId}] uninstall failed!");

				RegisterConfigurationReports(sessionHandler, reports);
				return false;
			}

			// remove the wes url from the login screen
			var login = await ConfigureLoginScreen(sessionHandler, false, ct);
			reports.AddRange(login);
			if (login.Any(rep => !rep.Success))
			{
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{QueueId}] install failed!");

				RegisterConfigurationReports(sessionHandler, reports);
				return false;
			}

			// unsubscribe from the event
			configurationReport = await UnsubscribeEvents(sessionHandler, ct);
			reports.Add(configurationReport);
			if (!configurationReport.Success)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{QueueId}] uninstall failed!");

				RegisterConfigurationReports(sessionHandler, reports);
				return false;
			}

			//Desactivate access control to restrict usage
			configurationReport = await DisableAccessControl(sessionHandler.Queue.IpAddress, ct);
			reports.Add(configurationReport);
			if (!configurationReport.Success)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{QueueId}] uninstall failed!");

				RegisterConfigurationReports(sessionHandler, reports);
				return false;
			}

			RegisterConfigurationReports(sessionHandler, reports);
			return true;
		}

		/// <summary>
		/// Configure La page de connection de l'appareil
		/// </summary>
		/// <param name="sessionHandler"></param>
		/// <param name="install">True: install l'adresse du wes sur la page de connection, False: Remet a vide</param>
		/// <param name="ct"></param>
		/// <returns></returns>
		public async Task<List<OkiConfigurationReport>> ConfigureLoginScreen(OkisXP2SessionHandler sessionHandler, bool install, CancellationToken ct)
		{
			Contract.NotNull(sessionHandler, nameof(sessionHandler));

			var configurationReportList = new List<OkiConfigurationReport>();

			// Without a WES instance the default culture is used; the same choice is repeated in
			// CheckLockScreen so that both compute the same name.
			var languageCode = sessionHandler.WesInstance == null ? WmlMessages.DefaultCultureCode : sessionHandler.WesInstance.LanguageCode;
			var languagePack = WmlMessages.CurrentApplication.GetLanguagePack(languageCode, false);
			var wmlHelper = new WmlHelper(languageCode, languagePack);
			// Both application names are built from this localised message: the jobs entry uses it
			// as is, and the login entry prefixes it with "Login-".
			var jobsAppName = wmlHelper.GetMessageRaw("wes/common/myprints");

			//the job page must been configured, we can logout with the default configuration
			if (install)
			{
				// The jobs page is sent first and the login page second, so on install the login
				// settings are the last ones sent. The login name is the one CheckLockScreen
				// expects to find.
				var jobsUrl = sessionHandler.BuildJobsUrl();
				var setLockScreenSettingsRequest = await SoapProcessor.SetScreenLockSettings(jobsAppName, jobsUrl, (int) LockScreenSettingsType.DisplaySignInButtonAndLogoutPreviousUser, ct);
				var configJobsScreenReport = new OkiConfigurationReport("ConfigureJobsScreen");
				configJobsScreenReport.RegisterResultFromSoapRequest(setLockScreenSettingsRequest);
				configurationReportList.Add(configJobsScreenReport);
			}

			var loginAppName = "Login-" + jobsAppName;
			string loginUrl = sessionHandler.BuildLoginUrl();
			SoapRequest blsRequest;
			if (install)
			{
				blsRequest = await SoapProcessor.SetScreenLockSettings(loginAppName, loginUrl, (int) LockScreenSettingsType.DisplaySignInButtonAndLogoutPreviousUser, ct);
			}
			else
			{
				// Uninstall removes the lock screen settings as a whole rather than sending an
				// empty name or URL.
				blsRequest = await SoapProcessor.RemoveScreenLockSettings(ct);
			}
			var configLoginScreenReport = new OkiConfigurationReport("ConfigureLoginScreen");
			configLoginScreenReport.RegisterResultFromSoapRequest(blsRequest);
			configurationReportList.Add(configLoginScreenReport);

			// Holds one report after uninstall and two after install.
			return configurationReportList;
		}

		/// <summary>
		/// Passes only when the device reports lockScreen as "WebBrowser" and the web browser entry
		/// name as "Login-" plus the localised my-prints text. If the WES language changes after
		/// install, the expected name changes and this check fails until the login screen is
		/// configured again.
		/// </summary>
		public async Task<OkiConfigurationReport> CheckLockScreen(OkisXP2SessionHandler sessionHandler, CancellationToken ct)
		{
			var configurationReport = new OkiConfigurationReport("CheckLockScreen");

			// Checking the lockscreen setting
			var r = await SoapProcessor.GetScreenLockSettings(ct);
			// A null result message skips all parsing and falls through to the request-failed
			// report at the end of the method.
			var soapr = r.ResultMessage;
			if (soapr != null)
			{
				// Binds the sxp prefix to the response namespace so the namespaced XPath queries
				// below can match.
				var nsmgr = new XmlNamespaceManager(new NameTable());
				nsmgr.AddNamespace("sxp", "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement");
				var methodNode = soapr.MethodNode;
				if (methodNode == null)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Queue[{QueueId}] Subscription status response has no method node.");

					configurationReport.RegisterFailure("Subscription status response has no method node.");
					return configurationReport;
				}
				var resultNode = methodNode.SelectSingleNode("sxp:screenLockSettings/sxp:lockScreen", nsmgr);
				var nameNode = methodNode.SelectSingleNode("sxp:screenLockSettings/sxp:webBrowserSettings/sxp:name", nsmgr);

				if (resultNode == null || nameNode == null)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Queue[{QueueId}] LockScreen Nodes are empty.");
					configurationReport.RegisterFailure("LockScreen Nodes are empty.");
					return configurationReport;
				}

				var languageCode = sessionHandler.WesInstance == null ? WmlMessages.DefaultCultureCode : sessionHandler.WesInstance.LanguageCode;
				var languagePack = WmlMessages.CurrentApplication.GetLanguagePack(languageCode, false);
				var wmlHelper = new WmlHelper(languageCode, languagePack);
				var loginAppName = "Login-" + wmlHelper.GetMessageRaw("wes/common/myprints");

				// Both comparisons are exact and case-sensitive.
				if (resultNode.InnerText != "WebBrowser" || nameNode.InnerText != loginAppName)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Queue[{QueueId}] Lock screen is not correctly configured");
					configurationReport.RegisterFailure("Lock screen is not correctly configured");
					return configurationReport;
				}

				if (Sioux.IsInfo) Sioux.Info($"Queue[{QueueId}] CheckLockScreen success.");

				configurationReport.RegisterSuccess();
				return configurationReport;
			}

			if (Sioux.IsWarning) Sioux.Warning($"Queue[{QueueId}] GetLockScreen Request has failled.");
			configurationReport.RegisterFailure("GetLockScreen Request has failled.");
			return configurationReport;
		}

		/// <summary>
		/// Collects the device's role names that start with "WD" (ordinal, case-sensitive). Success
		/// requires every key of OkiSXP2Constants.DefaultRoles to be among them; extra roles on the
		/// device do not cause a failure.
		/// </summary>
		public async Task<OkiConfigurationReport> CheckRoles(CancellationToken ct)
		{
			var configurationReport = new OkiConfigurationReport("CheckRoles");

			//Checking the role list has been configured
			var r = await SoapProcessor.GetRoleInfoList(ct);
			var soapr = r.ResultMessage;
			if (soapr != null)
			{
				var nsmgr = new XmlNamespaceManager(new NameTable());
				nsmgr.AddNamespace("sxp", "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement");
				var methodNode = soapr.MethodNode;

				if (methodNode == null)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Queue[{QueueId}] Role list info response has no method node.");

					configurationReport.RegisterFailure("Role list info response has no method node.");
					return configurationReport;
				}
				// When nothing matches, the list is empty, the set stays empty, and every default
				// role is reported missing.
				var roleNodes = methodNode.SelectNodes("sxp:roleInfoList/sxp:roles/sxp:roleName", nsmgr);

				if (roleNodes != null)
				{
					// The set removes duplicate names and gives direct lookups for the comparison
					// with the default roles.
					var currentRoles = new HashSet<string>();
					foreach (XmlNode role in roleNodes)
					{
						//we only need to check the Watchdoc role
						if (role.InnerText.StartsWith("WD", StringComparison.Ordinal))
						{
							currentRoles.Add(role.InnerText);
						}
					}

					var missingRoles = new List<string>();
					foreach (var role in OkiSXP2Constants.DefaultRoles)
					{
						// For example, if two default keys exist and the device lists only the
						// first, the second is named in the failure; several missing names are
						// joined with " | ".
						if (!currentRoles.Contains(role.Key)) missingRoles.Add(role.Key);
					}

					if (missingRoles.Count == 0)
					{
						configurationReport.RegisterSuccess();
					}
					else
					{
						if (Sioux.IsWarning) Sioux.Warning($"Queue[{QueueId}] Roles on the mfp are not OK, missing " + string.Join(" | ", missingRoles));

						configurationReport.RegisterFailure("Roles on the mfp are not OK, missing " + string.Join(" | ", missingRoles));
					}

					return configurationReport;
				}

				if (Sioux.IsWarning) Sioux.Warning($"Queue[{QueueId}] No roles found.");

				configurationReport.RegisterFailure("No roles found.");
				return configurationReport;
			}

			if (Sioux.IsWarning) Sioux.Warning($"Queue[{QueueId}] GetRolesRequest has failled.");
			configurationReport.RegisterFailure("GetRolesRequest has failled.");
			return configurationReport;
		}

		/// <summary>
		/// Relies on the subscription id held by the session's subscription manager. The check
		/// fails with the same message when there is no id, no reply, no sxp:result node, or a
		/// result that is false.
		/// </summary>
		public async Task<OkiConfigurationReport> CheckSubscriptions(OkisXP2SessionHandler sessionHandler, CancellationToken ct)
		{
			var configurationReport = new OkiConfigurationReport("CheckSubscription");


			// Checking the subscription is done
			if (sessionHandler.EventSubscriptionManager.LastSubscriptionId.HasValue)
			{
				var subscriptionId = sessionHandler.EventSubscriptionManager.LastSubscriptionId.Value;
				var r = await SoapProcessor.GetSubscriptionStatus(subscriptionId, ct);
				var soapr = r.ResultMessage;
				if (soapr != null)
				{
					var nsmgr = new XmlNamespaceManager(new NameTable());
					nsmgr.AddNamespace("sxp", "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement");
					var methodNode = soapr.MethodNode;
					if (methodNode == null)
					{
						if (Sioux.IsWarning) Sioux.Warning($"Queue[{QueueId}] Subscription status response has no method node.");

						configurationReport.RegisterFailure("Subscription status response has no method node.");
						return configurationReport;
					}
					var resultNode = methodNode.SelectSingleNode("sxp:result", nsmgr);

					// Convert.ToBoolean accepts "true" or "false" in any case with surrounding
					// whitespace; any other text throws a FormatException, which is not caught in
					// this method.
					if (resultNode != null && Convert.ToBoolean(resultNode.InnerText))
					{
						configurationReport.RegisterSuccess();
						return configurationReport;
					}
				}
			}

			if (Sioux.IsWarning) Sioux.Warning($"Queue[{QueueId}] There are no subscription record.");

			configurationReport.RegisterFailure("There are no subscription record.");
			return configurationReport;
		}

		/// <summary>
		/// Used in order to set the serial number in the queue 
		/// This step is necessary as we will lock the device in the next steps
		/// </summary>
		/// <param name="sessionHandler"></param>
		/// <param name="ct">Cancellation token</param>
		/// <returns></returns>
		public async Task<OkiConfigurationReport> GetDeviceSerialNumber(OkisXP2SessionHandler sessionHandler, CancellationToken ct)
		{
			Contract.NotNull(sessionHandler, nameof(sessionHandler));

			var report = new OkiConfigurationReport("get serial number");
			try
			{
				// Version 1 (0), the one that SnmpConnection.Create sends.
				var snmpVersion = 0; // 1 = SNMP version 2
				// The connection is disposed when the block ends, whether the read succeeds,
				// returns early or throws.
				using (var conn = SnmpConnection.Create(sessionHandler.Queue.IpAddress))
				{
					var result = await conn.GetAsync(new Networking.Snmp.Oid[] { Networking.Snmp.Oid.FromName("printmib.prtGeneral.1.1.prtGeneralSerialNumber.1"), Networking.Snmp.Oid.FromName("okidata.peripheral.printer.nip.niptype1.cfg2.cfg2General.cfg2PrinterInformation.45.0") }, ct);

					// An invalid or empty result fails without changing NetPodBoxId.
					if (!result.IsValid || result.IsEmpty)
					{
						report.RegisterFailure("No SNMP result");
						return report;
					}

					string serial0 = null, serial1 = null;
					// A value that cannot be read as a string counts as absent.
					if (!result[0].TryGetValueAsString(out serial0)) serial0 = null;
					if (!result[1].TryGetValueAsString(out serial1)) serial1 = null;

					// Both empty fails; equal values are used; if one is empty the other is used;
					// two different non-empty values fail and NetPodBoxId is left as it was. For
					// example, serial0 "" and serial1 "ABC" are not equal and serial0 is empty, so
					// "ABC" is stored.
					if (string.IsNullOrEmpty(serial0) && string.IsNullOrEmpty(serial1))
					{
						report.RegisterFailure("No serial in MIB");
					}
					//Normaly we have only one way where a serial is set, in this case the other is empty
					else if (serial0 == serial1)
					{
						sessionHandler.Queue.NetPodBoxId = serial0;
						report.RegisterSuccess();
					}
					else if (string.IsNullOrEmpty(serial0))
					{
						sessionHandler.Queue.NetPodBoxId = serial1;
						report.RegisterSuccess();
					}
					else if (string.IsNullOrEmpty(serial1))
					{
						sessionHandler.Queue.NetPodBoxId = serial0;
						report.RegisterSuccess();
					}
					else
					{
						report.RegisterFailure("two possibilities, cannot decide...");

					}
				}

			}
			catch (Exception e)
			{
				report.RegisterFailure(e.Message);
			}
			return report;
		}

		/// <summary>
		/// Send a PJL command to activate the access control.
		/// </summary>
		/// <param name="host"></param>
		/// <param name="ct"></param>
		/// <param name="connectTimeout"></param>
		/// <param name="sendTimeout"></param>
		/// <returns></returns>
		public async Task<OkiConfigurationReport> EnableAccessControl(string host, CancellationToken ct, TimeSpan? connectTimeout = null, TimeSpan? sendTimeout = null)
		{
			Contract.NotNull(host, nameof(host));

			var report = new OkiConfigurationReport("Enable access control");
			try
			{
				using (var cnx = new DspClientConnection("tcp", host, 9100))
				{
					// Null timeouts fall back to the class defaults of 500 ms to connect and 1000
					// ms to send.
					await cnx.ConnectAsync(connectTimeout ?? DEFAULT_CONNECT_TIMEOUT, ct);
					await cnx.SendAsync(ENABLE_ACCESS_CTRL_PJL, 0, ENABLE_ACCESS_CTRL_PJL.Length, sendTimeout ?? DEFAULT_SEND_PJL_TIMEOUT, ct);
				}

				if (Sioux.IsInfo) Sioux.Info("Access control lock request send.");

				report.RegisterSuccess();
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				var message = $"{e.GetType().Name} : {e.Message}";
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{QueueId}] could not enable AccessControl on device...");

				report.RegisterFailure(message);
			}

			return report;
		}

		/// <summary>
		/// Configure the default role, all the user have the role Watchdoc and the permissions
		/// </summary>
		/// <param name="ct"></param>
		/// <returns></returns>
		public async Task<OkiConfigurationReport> ConfigureDefaultRoles(CancellationToken ct)
		{
			var succes = true;
			var configurationReport = new OkiConfigurationReport("ConfigureRole");
			foreach (var element in OkiSXP2Constants.DefaultRoles)
			{
				var roleName = element.Key;
				var permissionName = element.Value;

				// Before creating a new role we need to delete the permission that role could have if already exist (fix exception cause of the security role setting)
				var defaultRoleRequest = await SoapProcessor.RemovePermission(".DefaultRole", permissionName, ct);

				// Now we can create our new role
				var roleRequest = await SoapProcessor.CreateRole(roleName, permissionName, sXP2PermissionValue.Permit, ct);

				// Once a failure has been recorded, later entries are still sent, but their
				// results are neither checked nor logged.
				if (!succes) continue;
				if (defaultRoleRequest.HasFailed || roleRequest.HasFailed)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Queue[{QueueId}] could not set role {roleName} to the device");

					succes = false;
				}
			}

			if (succes)
			{
				if (Sioux.IsInfo) Sioux.Info($"Configure role succes");

				configurationReport.RegisterSuccess();
			}
			else
			{
				if (Sioux.IsWarning) Sioux.Warning($"Configure role has failed");

				configurationReport.RegisterFailure("Configure role has failed for one or more role, please see the log for more information.");
			}

			return configurationReport;
		}


		/// <summary>
		/// Passes the session handler on to its own subscription manager; a false return becomes a
		/// failed report, with no detail beyond the fixed message.
		/// </summary>
		public async Task<OkiConfigurationReport> SubscribeEvents(OkisXP2SessionHandler sessionHandler, CancellationToken ct)
		{
			Contract.NotNull(sessionHandler, nameof(sessionHandler));

			var configurationReport = new OkiConfigurationReport("SubscribeEvent");

			if (await sessionHandler.EventSubscriptionManager.Subscribe(sessionHandler, ct))
			{
				configurationReport.RegisterSuccess();
			}
			else
			{
				configurationReport.RegisterFailure("Install subscription event have no ResultMessage.");
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{QueueId}] Event subscription fail");
			}

			return configurationReport;
		}

		/// <summary>
		/// Mirrors ConfigureDefaultRoles: for every entry it first gives the permission back to
		/// .DefaultRole, then deletes the role. Only the first failure is logged, and any failure
		/// fails the report.
		/// </summary>
		public async Task<OkiConfigurationReport> DeleteDefaultRoles(CancellationToken ct)
		{
			var succes = true;
			var configurationReport = new OkiConfigurationReport("DeleteRoles");
			foreach (var element in OkiSXP2Constants.DefaultRoles)
			{
				// add back the permission
				var defaultRoleRequest = await SoapProcessor.AddPermission(".DefaultRole", element.Value, ct);
				var roleRequest = await SoapProcessor.DeleteRole(element.Key, ct);
				// As in ConfigureDefaultRoles, results after the first failure are not checked.
				if (!succes) continue;

				if (defaultRoleRequest.HasFailed || roleRequest.HasFailed)
				{
					if (Sioux.IsWarning) Sioux.Warning("Delete role " + element.Key + " has failed");

					succes = false;
				}
			}

			if (succes)
			{
				configurationReport.RegisterSuccess();
				if (Sioux.IsInfo) Sioux.Info($"Queue[{QueueId}] Delete role default done.");
			}
			else
			{
				configurationReport.RegisterFailure("Delete role has failed for one or more role, please go see the log.");
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{QueueId}] Delete role default faild.");
			}


			return configurationReport;
		}

		/// <summary>
		/// Without a stored subscription id it fails without contacting the device.
		/// </summary>
		public async Task<OkiConfigurationReport> UnsubscribeEvents(OkisXP2SessionHandler sessionHandler, CancellationToken ct)
		{
			var configurationReport = new OkiConfigurationReport("UnsubscribeEvent");

			// This means the device hasn't been initialized so we can't do anything, it has no lastsubscription saved anyway.
			if (!sessionHandler.EventSubscriptionManager.LastSubscriptionId.HasValue)
			{
				configurationReport.RegisterFailure("No Subscription found.");
				if (Sioux.IsInfo) Sioux.Info($"Queue[{QueueId}] didn't unsubscribe to events, no subscriptionId available");

				return configurationReport;
			}

			if (await sessionHandler.EventSubscriptionManager.Unsubscribe(ct))
			{
				configurationReport.RegisterSuccess();
			}
			else
			{
				configurationReport.RegisterFailure("failed to unsubscribe");
			}

			// Logged whether the unsubscribe succeeded or not.
			if (Sioux.IsInfo) Sioux.Info($"Queue[{QueueId}] Unsubscribe event done.");

			return configurationReport;
		}

		/// <summary>
		/// Send a PJL command to deactivate the access control.
		/// </summary>
		/// <param name="host"></param>
		/// <param name="ct"></param>
		/// <param name="connectTimeout"></param>
		/// <param name="sendTimeout"></param>
		/// <returns></returns>
		public async Task<OkiConfigurationReport> DisableAccessControl(string host, CancellationToken ct, TimeSpan? connectTimeout = null, TimeSpan? sendTimeout = null)
		{
			Contract.NotNull(host, nameof(host));

			var report = new OkiConfigurationReport("Enable access control");
			try
			{
				using (var cnx = new DspClientConnection("tcp", host, 9100))
				{
					await cnx.ConnectAsync(connectTimeout ?? DEFAULT_CONNECT_TIMEOUT, ct);
					await cnx.SendAsync(DISABLE_ACCESS_CTRL_PJL, 0, DISABLE_ACCESS_CTRL_PJL.Length, sendTimeout ?? DEFAULT_SEND_PJL_TIMEOUT, ct);
				}

				report.RegisterSuccess();

				if (Sioux.IsInfo) Sioux.Info("Access control unlock request send.");
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				var message = $"{e.GetType().Name} : {e.Message}";
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{QueueId}] could not disable access control : {message}");

				report.RegisterFailure(message);
			}

			return report;
		}

		/// <summary>
		/// Writes the action name and the local time under the configurateur path of the queue's
		/// node, then calls Config.SaveLater rather than saving here.
		/// </summary>
		private void RegisterLastAction(OkisXP2SessionHandler session, string lastActionName)
		{
			var confNode = session.Queue.ConfigNode;

			confNode.SetString(CONFIGURATEUR_XPATH + "/last-action", lastActionName);
			confNode.SetDate(CONFIGURATEUR_XPATH + "/last-action-date", DateTime.Now);

			Config.SaveLater();
		}

		private void RegisterConfigurationReports(OkisXP2SessionHandler session, List<OkiConfigurationReport> configurationReports)
		{
			var confNode = session.Queue.ConfigNode;

			// RemoveAll drops the node's earlier children and attributes, so the stored modules
			// reflect only the latest run. A run that stopped early keeps only the reports
			// gathered up to that point.
			var modulesNode = confNode.GetOrCreateNode(CONFIGURATEUR_XPATH, "modules");
			modulesNode.RemoveAll();

			foreach (var report in configurationReports)
			{
				// Elements can only be created through an owner document; without one, no modules
				// are written, but the save is still requested.
				if (modulesNode.OwnerDocument == null) continue;

				XmlElement moduleNode = modulesNode.OwnerDocument.CreateElement("module");
				moduleNode.SetAttribute("id", report.Module);
				moduleNode.SetAttribute("success", report.Success ? "true" : "false");
				if (!report.Success)
				{
					// The error text is encoded before being stored as inner text; successful
					// modules carry no text.
					moduleNode.InnerText = XmlEncoder.Encode(report.ErrorMessage);
				}
				modulesNode.AppendChild(moduleNode);
			}

			Config.SaveLater();
		}

		/// <summary>
		/// Outcome of one step. It starts as failed with an empty message, so a step that never
		/// records a result counts as failed.
		/// </summary>
		public class OkiConfigurationReport
		{
			public OkiConfigurationReport(string moduleName)
			{
				Module = moduleName;
				Success = false;
				ErrorMessage = string.Empty;
				ConfigurationDetails = new StringBuilder(256);
			}


			public string Module { get; }

			public bool Success { get; private set; }

			public string ErrorMessage { get; private set; }
			public StringBuilder ConfigurationDetails { get; }

			/// <summary>
			/// Clears any earlier error, so a failure followed by a success ends as a success.
			/// </summary>
			public void RegisterSuccess()
			{
				Success = true;
				ErrorMessage = string.Empty;
			}

			public void RegisterFailure(string errorMessage)
			{
				Success = false;
				// A null message is stored as an empty string, so ErrorMessage is never null.
				ErrorMessage = errorMessage ?? string.Empty;
			}

			/// <summary>
			/// Register the value on the soapRequest, it use the ResultFault and the HasFailed to determine if the install has succeed
			/// </summary>
			/// <param name="soapRequest"></param>
			public void RegisterResultFromSoapRequest(SoapRequest soapRequest)
			{
				if (soapRequest.ResultFault != null)
				{
					Success = false;
					ErrorMessage = string.Format("Code={0} / SubCode={1} / Reason={2}", soapRequest.ResultFault.FaultCode, soapRequest.ResultFault.Subcode, soapRequest.ResultFault.ReasonText);
				}
				else if (soapRequest.HasFailed)
				{
					Success = false;
					ErrorMessage = "HasFailed TODO: Why?";
				}
				else
				{
					Success = true;
				}
			}
		}
	}
}
