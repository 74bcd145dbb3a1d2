/*
 * Installs, uninstalls and checks an OpenPlatform web application on a printer by running a fixed
 * sequence of device steps, each returning an ActionResult. Every public workflow first records
 * its action name and time in the queue configuration. It then collects one result per step and
 * writes them under netpod/wes/configurateur/modules before it returns, whether it stops early or
 * runs to the end. Steps whose failure is fatal end the run with a report that carries an error
 * message; the others are only logged. IsSDK4 is read by the install and uninstall branches after
 * the SDK check step has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Renvolia;
using Renvolia.Configuration;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;
using Renvolia.Tools;
using Renvolia.WES.OpenPlatform.SoapManagement;
using Renvolia.Web.Soap;

namespace Renvolia.WES.OpenPlatform
{
	/// <summary>Provides methods to install and uninstall the WES.</summary>
	public partial class OpenPlatformInstaller
	{
		private const string LDAP_ROLES_FILENAME = "WATCHDOC-Roles.xml";
		/// <summary>Path to LDAP Role list.</summary>
		private const string LDAP_ROLES_FILEPATH = "Renvolia.Watchdoc.SpoolMonitor.WES.OpenPlatform.OpenPlatformRoles.xml";

		/// <summary>
		/// Root of the WES settings in the queue configuration; SetModuleStatus and the energy-save
		/// branch write below it.
		/// </summary>
		private const string WES_XPATH = "netpod/wes";
		/// <summary>
		/// Subtree that holds the last action, its date and the per-step module results written by
		/// RegisterActionResults.
		/// </summary>
		private const string CONFIGURATEUR_XPATH = "netpod/wes/configurateur";

		/// <summary>View sioux output sections for more details.</summary>

		/// <summary>SDK4 mode activated or not.</summary>
		public bool IsSDK4 { get; set; }

		/// <summary>SOAP message parser.</summary>
		public OpenPlatformSoapMessageParser SoapMessageParser { get; }

		public Watchdoc.SpoolMonitor.WatchdocContext Context { get; }

		/// <summary>Initialize class members.</summary>
		public OpenPlatformInstaller(Watchdoc.SpoolMonitor.WatchdocContext context)
		{
			// One parser is created per installer and reused for every SOAP query, including the
			// MDS setting query in GetIsMdsDisabled.
			this.SoapMessageParser = new OpenPlatformSoapMessageParser();
			this.Context = context;
		}

		/// <summary>Installs the application to the device.</summary>
		/// <param name="session">Printer Session.</param>
		/// <param name="ct">Cancellation Token</param>
		/// <returns>Report of the installation.</returns>
		public Task<WesActionReport> InstallApplicationAsync(OpenPlatformSessionHandler session, CancellationToken ct)
		{
			// Builds the configuration from the session and delegates, so both overloads run one
			// and the same install sequence.
			var config = WesOpenPlatformConfiguration.FromSessionHandler(session);
			return this.InstallApplicationAsync(session.OpenPlatformDevice, session.Logger, session.Queue.ConfigNode, config, ct);
		}

		/// <summary>Installs the application to the device.</summary>
		/// <param name="dev">Device implementing <see cref="OpenPlatformDevice"/>.</param>
		/// <param name="queueConfig">Queue Configuration node.</param>
		/// <param name="ct">Cancellation Token</param>
		/// <param name="config">WES Open Platform configuration to install</param>
		/// <returns>Report of the installation.</returns>
		public async Task<WesActionReport> InstallApplicationAsync(OpenPlatformDevice dev, WesLogger logger, ConfigNode queueConfig, WesOpenPlatformConfiguration config, CancellationToken ct)
		{
			// Only the device and configuration are checked; logger and queueConfig are passed on
			// unchecked.
			Contract.NotNull(dev);
			Contract.NotNull(config);

			if (Sioux.IsInfo)
				Sioux.Info($"[{config.QueueId}] beginning installation of OpenPlatform WES");

			// Recorded before any device call, so a run that aborts on the first step still leaves
			// "install" and its time in the configuration.
			RegisterLastAction(queueConfig, "install");

			// Reports starts as an empty list; success and error are filled in on whichever exit
			// path is taken.
			var report = new WesActionReport
			{
				QueueId = config.QueueId,
				Reports = new System.Collections.Generic.List<WesTaskReport>(),
				Action = WesActionType.Install
			};

			// Results are appended in step order; each call to RegisterActionResults replaces the
			// stored list with the whole list so far.
			var actions = new List<ActionResult>();
			// X) [INFO] MODE
			actions.Add(new ActionResult { Name = "Mode", Status = ActionStatus.Info, MessageKey = $"Will install {(config.IsMDS ? "MDS" : "LDAP")} mode" });

			// A) [FAILED] SHOULD BE AT DISABLED
			if (!config.IsMDS)
			{
				// Only LDAP mode requires MDS to be off; GetIsMdsDisabled also reports success
				// when the device cannot answer the MDS query.
				var result = await GetIsMdsDisabled(dev, logger, ct);
				actions.Add(result);

				if (result.Success == false)
				{
					if (Sioux.IsError)
						Sioux.Error($"[{config.QueueId}] Cannot install OpenPlatform WES, MDS Mode is enabled, please disable it first: {result.MessageKey}");
					this.RegisterActionResults(queueConfig, actions);

					report.IsSuccess = false;
					report.Error = $"[{config.QueueId}] Cannot install OpenPlatform WES, MDS Mode is enabled, please disable it first: {result.MessageKey}";
					return report;
				}
			}

			// O) Ensure that the ODCA Version was set
			var res = await this.EnsureODCAVersion(dev, config.ODCAVersion, logger, ct);
			actions.Add(res);
			// A failed ODCA version step is fatal; the same version is later passed to the
			// security settings step.
			if (!res.Success)
			{
				if (Sioux.IsError)
					Sioux.Error($"[{config.QueueId}] Cannot install OpenPlatform WES, could not set ODCA version to {config.ODCAVersion}: {res.MessageKey}");
				this.RegisterActionResults(queueConfig, actions);

				report.IsSuccess = false;
				report.Error = $"[{config.QueueId}] Cannot install OpenPlatform WES, could not set ODCA version to {config.ODCAVersion}: {res.MessageKey}";
				return report;
			}

			// B) [INFO/FAILED] Checks if the device is SDK3 or SDK4, then set boolean for other actions to execute
			res = await this.CheckIsSDK4(dev, logger, ct);
			actions.Add(res);
			// An undetermined SDK version is only a warning; installation continues, and the home
			// screen steps are skipped unless IsSDK4 is true.
			if (!res.Success)
			{
				if (Sioux.IsWarning)
					Sioux.Warning($"[{config.QueueId}] Could not determin SDK version, considering < SDK4");
			}

			// C) [FAILED] SET NETWORK SETTINGS
			var network = await this.SetNetworkSettings(dev, config.LdapBindCN, config.LdapBindPassword, config.LdapPort, config.LdapSSL, config.ServerAddress, logger, ct);
			// The network step returns a pair: Key is the step result and Value is a directory id
			// used later.
			var networkRes = network.Key;
			actions.Add(networkRes);
			if (!networkRes.Success)
			{
				if (Sioux.IsError)
					Sioux.Error($"[{config.QueueId}] Cannot install OpenPlatform WES, set network settings failed: {networkRes.MessageKey}");
				this.RegisterActionResults(queueConfig, actions);

				report.IsSuccess = false;
				report.Error = $"[{config.QueueId}] Cannot install OpenPlatform WES, set network settings failed: {networkRes.MessageKey}";
				return report;
			}
			// The directory id is only read by the security settings step, so network settings
			// must run before it.
			int directoryId = network.Value;

			// D) [FAILED] SET MDS SETTINGS
			res = await this.SetMdsSettings(dev, logger, config.IsMDS, ct);
			actions.Add(res);
			// A failed MDS settings step stops the installation with an error report.
			if (!res.Success)
			{
				if (Sioux.IsError)
					Sioux.Error($"[{config.QueueId}] Cannot install OpenPlatform WES, set MDS settings failed: {res.MessageKey}");
				this.RegisterActionResults(queueConfig, actions);

				report.IsSuccess = false;
				report.Error = $"[{config.QueueId}] Cannot install OpenPlatform WES, set MDS settings failed: {res.MessageKey}";
				return report;
			}

			// E) [SOFTFAIL] REGISTER EVENTS
			res = await this.RegisterEvents(dev, logger, config.QueueId, config.Brand, config.ServerAddress, (config.SoapSSL) ? config.SoapSslPort : config.SoapPort, config.SoapSSL, config.IsMDS, ct);
			actions.Add(res);
			// Event registration is a soft failure: results are saved and logged, but there is no
			// return. The SOAP port follows SoapSSL, e.g. SoapSSL true picks SoapSslPort,
			// otherwise SoapPort.
			if (!res.Success)
			{
				if (Sioux.IsError)
					Sioux.Error($"[{config.QueueId}] Cannot install OpenPlatform WES, register events failed: {res.MessageKey}");
				this.RegisterActionResults(queueConfig, actions);
			}

			// F) [FAILED] SET APP ENVIROMENT SETTINGS
			res = await this.SetApplicationEnvSettings(dev, logger, config.QueueId, config.AppName, config.ServerAddress, (config.WebSSL) ? config.WebSslPort : config.WebPort, config.WebSSL, config.IsMDS, config.AttachedHardKey, config.WesUiVersion, ct);
			actions.Add(res);
			// Environment settings are fatal; the web port is chosen the same way, WebSslPort when
			// WebSSL is true, else WebPort.
			if (!res.Success)
			{
				if (Sioux.IsError)
					Sioux.Error($"[{config.QueueId}] Cannot install OpenPlatform WES, set application environment settings failed: {res.MessageKey}");
				this.RegisterActionResults(queueConfig, actions);

				report.IsSuccess = false;
				report.Error = $"[{config.QueueId}] Cannot install OpenPlatform WES, set application environment settings failed: {res.MessageKey}";
				return report;
			}

			// G) [SOFTFAIL] SET ENERGY SAVE SETTINGS
			if (!dev.IsOki)
			{
				// For non-OKI devices the history flag is set in the queue configuration before
				// the energy-save step; OKI devices skip both.
				queueConfig.SetBoolean(WES_XPATH + "/ewb-history-enabled", true);

				res = await this.SetEnergySaveSettings(dev, logger, config.SessionTimeoutSec, ct);
				actions.Add(res);

				// Energy-save failure is only logged; the result stays in the action list and does
				// not affect overall success.
				if (!res.Success && Sioux.IsError)
					Sioux.Error($"[{config.QueueId}] OpenPlatform WES, could not set energy save settings: {res.MessageKey}");
			}

			// Roles are only pushed in LDAP mode, after a one-second pause that the cancellation
			// token can interrupt.
			if (!config.IsMDS)
			{
				// H) SET ROLES / GROUPS CONFIG
				await Task.Delay(TimeSpan.FromSeconds(1), ct);
				// Null means no custom roles file was read; it selects the embedded fallback
				// below.
				byte[] fileBytes = null;

				// Should we take the roles map file from another location ?
				if (!string.IsNullOrEmpty(config.RolesFilePath) && File.Exists(config.RolesFilePath))
				{
					// A custom file is used only when its path is non-empty and the file exists; a
					// missing file falls back silently.
					fileBytes = File.ReadAllBytes(config.RolesFilePath);
				}

				// Fallback : take the embedded Watchdoc default roles map
				if (fileBytes == null)
				{
					// The embedded roles resource is read as a string and encoded as UTF-8 bytes
					// before being sent.
					fileBytes = System.Text.Encoding.UTF8.GetBytes(ReadResourceString(LDAP_ROLES_FILEPATH));
				}

				// A failed roles upload is fatal for LDAP installations.
				res = await this.SetRoles(dev, logger, fileBytes, ct);
				actions.Add(res);

				if (!res.Success)
				{
					if (Sioux.IsError)
						Sioux.Error($"[{config.QueueId}] OpenPlatform WES : could not set roles, {res.MessageKey}");
					this.RegisterActionResults(queueConfig, actions);

					report.IsSuccess = false;
					report.Error = $"[{config.QueueId}] OpenPlatform WES : could not set roles, {res.MessageKey}";
					return report;
				}
			}

			// Home screen steps run only on SDK4; the home button is added only when importing the
			// home screen file succeeded.
			if (this.IsSDK4)
			{
				// I) IMPORT HOME SCREEN FILE
				res = await this.ImportHomeScreenFile(dev, logger, config.AppName, ct);
				actions.Add(res);

				if (res.Success)
				{
					// J) ADD HOME BUTTON
					res = await this.AddButtonHome(dev, logger, config.QueueId, config.AppName, config.ServerAddress, (config.WebSSL) ? config.WebSslPort : config.WebPort, config.WebSSL, ct);
					actions.Add(res);

					// A failed home button is only logged and does not change the overall result.
					if (!res.Success && Sioux.IsError)
						Sioux.Error($"[{config.QueueId}] OpenPlatform WES, could not set home icon: {res.MessageKey}");
				}
				else if (Sioux.IsError)
				{
					Sioux.Error($"[{config.QueueId}] could not install OpenPlatform WES, could not import home screen file {res.MessageKey}");
				}
			}

			// K) registers ldap certificate
			res = await this.ImportCertificate(dev, logger, ct);
			// The certificate result is recorded but never checked, so it cannot stop the
			// installation.
			actions.Add(res);

			// L) [FAILED] SECURITY SETTINGS
			res = await this.SetSecuritySettings(dev, logger, config.ODCAVersion, directoryId, config.KeyboardAuthenticationMode, config.EmailDestRestriction, ct);
			actions.Add(res);
			// Overall success comes from the security settings step alone; e.g. failed event
			// registration with successful security settings still reports success.
			bool isInstallSucceed = res.Success;

			// M) [INFO] MANUAL SET DEFAULT SCREEN
			if (!config.IsMDS)
			{
				// LDAP mode adds an informational entry asking for a manual device setting, stored
				// like any other result.
				actions.Add(new ActionResult
				{
					Name = "Set default screen",
					MessageKey = "Please set Web Browser as default screen (08-9132 to 99)",
					Status = ActionStatus.Info
				});
			}

			// N) TRY TO LOGIN TO MDS TO CHECK SUPPORT
			if (config.IsMDS)
			{
				// such a warning in case MDS is honoured, but High Tolerence is not supported by the FW
				res = await AttemptLoginMdsToken(dev, logger, config.Culture, ct);

				// In MDS mode a failed token login only warns that high tolerance may be
				// unsupported; it does not change isInstallSucceed.
				if (!res.Success && Sioux.IsWarning)
				{
					Sioux.Warning($"Queue[{config.QueueId}] does not support high tolerence, if you plan to use this feature, please check availability with this device.");
				}

				actions.Add(res);
			}


			// Final write of every collected result, including soft failures.
			this.RegisterActionResults(queueConfig, actions);

			if (Sioux.IsInfo)
				Sioux.Info($"[{config.QueueId}] OpenPlatform installation, Success: {isInstallSucceed}");

			// On this path report.Error is left unset even when the security step failed.
			report.IsSuccess = isInstallSucceed;
			return report;
		}

		/// <summary>Uninstalls the application.</summary>
		/// <param name="session">Printer Session.</param>
		/// <param name="ct">CancellationToken.</param>
		public Task<WesActionReport> UninstallApplicationAsync(OpenPlatformSessionHandler session, CancellationToken ct)
		{
			// Builds the configuration from the session and delegates to the full uninstall
			// sequence.
			return this.UninstallApplicationAsync(session.OpenPlatformDevice, session.Logger, session.Queue.ConfigNode, WesOpenPlatformConfiguration.FromSessionHandler(session), ct);
		}

		/// <summary>Uninstalls the application.</summary>
		/// <param name="dev">Device implementing <see cref="OpenPlatformDevice"/>.</param>
		/// <param name="queueConfig">Queue configuration node.</param>
		/// <param name="ct">CancellationToken.</param>
		/// <param name="config">WES Open Platform configuration to uninstall</param>
		public async Task<WesActionReport> UninstallApplicationAsync(OpenPlatformDevice dev, WesLogger logger, ConfigNode queueConfig, WesOpenPlatformConfiguration config, CancellationToken ct)
		{
			Contract.NotNull(dev);
			Contract.NotNull(config);

			// Records "uninstall" before any device call.
			RegisterLastAction(queueConfig, "uninstall");

			var report = new WesActionReport
			{
				QueueId = config.QueueId,
				Action = WesActionType.Uninstall
			};

			if (Sioux.IsInfo)
				Sioux.Info($"[{config.QueueId}] beginning uninstallation of OpenPlatform WES");

			var actions = new List<ActionResult>();

			// X) [INFO] MODE
			actions.Add(new ActionResult { Name = "Mode", Status = ActionStatus.Info, MessageKey = $"Will uninstall {(config.IsMDS ? "MDS" : "LDAP")} mode" });

			// A) [INFO] CHECK SDK VERSION
			ActionResult res = await this.CheckIsSDK4(dev, logger, ct);
			actions.Add(res);

			// As in installation, an unknown SDK version is only a warning and leaves the SDK4
			// branch dependent on IsSDK4.
			if (!res.Success)
			{
				if (Sioux.IsWarning)
					Sioux.Warning($"[{config.QueueId}] Could not determine SDK version, considering < SDK4");
			}

			// B) REMOVE NETWORK SETTINGS
			res = await this.RemoveNetworkSettings(dev, logger, ct);
			actions.Add(res);

			// Removing network settings is fatal: the results so far are saved and an error report
			// is returned.
			if (!res.Success)
			{
				if (Sioux.IsError)
					Sioux.Error($"[{config.QueueId}] could not uninstall OpenPlatform WES, could not remove network settings {res.MessageKey}");
				this.RegisterActionResults(queueConfig, actions);

				report.IsSuccess = false;
				report.Error = $"[{config.QueueId}] could not uninstall OpenPlatform WES, could not remove network settings {res.MessageKey}";
				return report;
			}

			// C) REMOVE MDS SETTINGS
			res = await this.RemoveMDSSettings(dev, logger, ct);
			// A failed MDS settings removal stops the uninstallation the same way.
			actions.Add(res);

			if (!res.Success)
			{
				if (Sioux.IsError)
					Sioux.Error($"[{config.QueueId}] could not uninstall OpenPlatform WES, could not remove MDS settings {res.MessageKey}");
				this.RegisterActionResults(queueConfig, actions);

				report.IsSuccess = false;
				report.Error = $"[{config.QueueId}] could not uninstall OpenPlatform WES, could not remove MDS settings {res.MessageKey}";
				return report;
			}

			// D) UNSUBSCRIBE EVENTS
			res = await this.UnsubscribeEvents(dev, logger, config.ServerAddress, ct);
			// Event unsubscription uses only the server address and is fatal on failure.
			actions.Add(res);

			if (!res.Success)
			{
				if (Sioux.IsError)
					Sioux.Error($"[{config.QueueId}] could not uninstall OpenPlatform WES, could not unsubscribe events {res.MessageKey}");
				this.RegisterActionResults(queueConfig, actions);

				report.IsSuccess = false;
				report.Error = $"[{config.QueueId}] could not uninstall OpenPlatform WES, could not unsubscribe events {res.MessageKey}";
				return report;
			}

			// E) REMOVE APP ENVIRONMENT SETTINGS
			res = await this.RemoveApplicationEnvSettings(dev, logger, config.QueueId, config.ServerAddress, (config.WebSSL) ? config.WebSslPort : config.WebPort, config.WebSSL, config.WesUiVersion, ct);
			actions.Add(res);

			// Only a warning is logged here, yet the uninstallation still stops and reports
			// failure.
			if (!res.Success)
			{
				if (Sioux.IsWarning)
					Sioux.Warning($"[{config.QueueId}] could not uninstall OpenPlatform WES, could not remove app environment settings {res.MessageKey}");

				this.RegisterActionResults(queueConfig, actions);

				report.IsSuccess = false;
				report.Error = $"[{config.QueueId}] could not uninstall OpenPlatform WES, could not remove app environment settings {res.MessageKey}";
				return report;
			}

			// Roles are only removed in LDAP mode, after a one-second cancellable pause; failure
			// stops the uninstallation.
			if (!config.IsMDS)
			{
				// F) REMOVE ROLES
				await Task.Delay(TimeSpan.FromSeconds(1), ct);
				res = await this.RemoveRoles(dev, logger, ct);
				actions.Add(res);

				if (!res.Success)
				{
					if (Sioux.IsWarning)
						Sioux.Warning($"[{config.QueueId}] could not uninstall: could not remove roles, {res.MessageKey}");

					this.RegisterActionResults(queueConfig, actions);

					report.IsSuccess = false;
					report.Error = $"[{config.QueueId}] could not uninstall: could not remove roles, {res.MessageKey}";
					return report;
				}
			}

			if (this.IsSDK4)
			{
				// H) REMOVE HOME SCREEN FILE
				var icon = await GetIcon(dev, logger, config.AppName, ct);
				res = await DeleteHomeScreenFile(dev, logger, icon.ToString(), ct);
				// Home screen deletion is a soft failure: logged as a warning and recorded.
				if (!res.Success && Sioux.IsWarning)
					Sioux.Warning($"[{config.QueueId}] could not uninstall OpenPlatform WES, could not delete home screen file {res.MessageKey}");
				actions.Add(res);
			}

			// I) REMOVE SECURITY SETTINGS
			res = await this.RemoveSecuritySettings(dev, logger, ct);
			actions.Add(res);

			// Results are saved before logging, so the stored list already contains the security
			// step.
			this.RegisterActionResults(queueConfig, actions);

			if (!res.Success && Sioux.IsError)
				Sioux.Error($"[{config.QueueId}] could not uninstall OpenPlatform WES, could not remove security settings {res.MessageKey}");

			if (Sioux.IsInfo)
				Sioux.Info($"[{config.QueueId}] OpenPlatform uninstallation, Success: {actions[actions.Count - 1].Success}");

			// Earlier fatal steps have already returned, so success here depends only on the
			// security removal step.
			report.IsSuccess = res.Success;
			report.Error = (res.Success ? null : $"[{config.QueueId}] could not uninstall OpenPlatform WES, could not remove security settings {res.MessageKey}");
			return report;
		}

		/// <summary>Checks if the application is the required version</summary>
		/// <param name="session">Printer Session.</param>
		/// <param name="ct">CancellationToken.</param>
		public Task<bool> CheckStatusAsync(OpenPlatformSessionHandler session, CancellationToken ct)
		{
			// Builds the configuration from the session and delegates to the status check.
			var config = WesOpenPlatformConfiguration.FromSessionHandler(session);
			return this.CheckStatusAsync(session.OpenPlatformDevice, session.Logger, session.Queue.ConfigNode, config, ct);
		}

		/// <summary>Checks if the application is the required version</summary>
		/// <param name="dev">Device implementing <see cref="OpenPlatformDevice"/>.</param>
		/// <param name="queueConfig">Add queue configuration node.</param>
		/// <param name="ct">CancellationToken.</param>
		/// <param name="config">WES Open Platform configuration to install</param>
		public async Task<bool> CheckStatusAsync(OpenPlatformDevice dev, WesLogger logger, ConfigNode queueConfig, WesOpenPlatformConfiguration config, CancellationToken ct)
		{
			Contract.NotNull(dev);
			Contract.NotNull(config);

			// Records "check-status" as the last action before querying the device.
			RegisterLastAction(queueConfig, "check-status");

			if (Sioux.IsInfo)
				Sioux.Info($"[{config.QueueId}] beginning check status of OpenPlatform WES");

			var actions = new List<ActionResult>();

			// 0) CHECK ODCA VERSION
			var res = await this.EnsureODCAVersion(dev, config.ODCAVersion, logger, ct);
			actions.Add(res);
			// Each check returns false at its first failure after saving the results gathered so
			// far; failures are logged at info level.
			if (!res.Success)
			{
				if (Sioux.IsInfo)
					Sioux.Info($"[{config.QueueId}] WES Status: Invalid ODCA version, {res.MessageKey}");

				this.RegisterActionResults(queueConfig, actions);
				return false;
			}

			// A) [FAILED] CHECK NETWORK SETTINGS

			res =  await this.CheckNetworkSettings(dev, config.LdapBindCN, config.LdapBindPassword, config.LdapPort, config.LdapSSL, config.ServerAddress, logger, ct);
			// Network settings are compared with the same LDAP and server values that installation
			// sends.
			actions.Add(res);

			if (!res.Success)
			{
				if (Sioux.IsInfo)
					Sioux.Info($"[{config.QueueId}] WES Status: Invalid Network settings, {res.MessageKey}");

				this.RegisterActionResults(queueConfig, actions);
				return false;
			}

			// B) [FAILED] CHECK MDS SETTINGS
			res = await this.CheckMDSSettings(dev, logger, config.IsMDS, ct);
			actions.Add(res);

			if (!res.Success)
			{
				if (Sioux.IsInfo)
					Sioux.Info($"[{config.QueueId}] WES Status: Invalid MDS settings, {res.MessageKey}");

				this.RegisterActionResults(queueConfig, actions);
				return false;
			}

			// C) [FAILED] CHECK EVENT REGISTRATIONS
			res = await this.CheckEventRegistrations(dev, logger, config.QueueId, config.Brand, config.ServerAddress, (config.SoapSSL) ? config.SoapSslPort : config.SoapPort, config.SoapSSL, config.IsMDS, ct);
			actions.Add(res);

			if (!res.Success)
			{
				if (Sioux.IsInfo)
					Sioux.Info($"[{config.QueueId}] WES Status: Invalid event registrations, {res.MessageKey}");

				this.RegisterActionResults(queueConfig, actions);
				return false;
			}

			if (!config.IsMDS)
			{
				// In LDAP mode the role check waits one second, like the install and uninstall
				// role steps.
				await Task.Delay(TimeSpan.FromSeconds(1), ct);
				// D) CHECK ROLE ENTRIES
				// get roles file
				string rolesFileContent = null;
				// Roles content is resolved like in installation, custom file first, then the
				// embedded resource, but read as text for comparison.
				if (!string.IsNullOrEmpty(config.RolesFilePath) && File.Exists(config.RolesFilePath))
				{
					rolesFileContent = File.ReadAllText(config.RolesFilePath);
				}
				if (rolesFileContent == null)
				{
					rolesFileContent = ReadResourceString(LDAP_ROLES_FILEPATH);
				}

				res = await this.CheckRoles(dev, logger, rolesFileContent, ct);
				actions.Add(res);

				if (!res.Success)
				{
					if (Sioux.IsInfo)
						Sioux.Info($"[{config.QueueId}] WES Status: invalid roles file, {res.MessageKey}");

					this.RegisterActionResults(queueConfig, actions);
					return false;
				}
			}

			// E) CHECK SPECIFIC ENV SETTINGS
			res = await this.CheckEnvSettings(dev, logger, config.QueueId, config.AppName, config.ServerAddress, (config.WebSSL) ? config.WebSslPort : config.WebPort, config.WebSSL, config.IsMDS, config.AttachedHardKey, config.WesUiVersion, ct);
			// Environment settings are checked last; their result alone decides the return value
			// once all earlier checks passed.
			actions.Add(res);

			if (Sioux.IsInfo)
			{
				if (!res.Success)
				{
					Sioux.Info($"[{config.QueueId}] WES Status: Invalid environment settings, {res.MessageKey}");
				}
				else
				{
					Sioux.Info($"[{config.QueueId}] WES Status: app successfully configured");
				}
			}

			this.RegisterActionResults(queueConfig, actions);

			return res.Success;
		}

		/// <summary>
		/// Finds the module element with the given id under netpod/wes/modules or creates it, so
		/// repeated calls for one id overwrite the same element. The success flag and encoded
		/// message are set, saving is deferred through Config.SaveLater, and when a report list is
		/// passed a matching WesTaskReport is appended.
		/// </summary>
		protected void SetModuleStatus(ConfigNode queueConfig, string moduleId, bool success, string message = null, List<WesTaskReport> reports = null)
		{
			System.Xml.XmlNode wesConfigNode = queueConfig.GetOrCreateNode(WES_XPATH, "modules");
            System.Xml.XmlNode foundNode = wesConfigNode.SelectSingleNode("module[@id='" + moduleId + "']");
			if (foundNode == null)
			{
                foundNode = queueConfig.CreateNode(WES_XPATH + "/modules", "module");
				foundNode.SetAttribute("id", moduleId);
			}
			foundNode.SetAttribute("success", success);
			foundNode.InnerText = XmlEncoder.Encode(message);
			Config.SaveLater();

			if (reports != null)
			{
				reports.Add(new WesTaskReport
				{
					TaskName = moduleId,
					Error = message,
					IsSuccess = success
				});
			}
		}

		/// <summary>
		/// Replaces the stored module list: all children are removed, then one module element is
		/// appended per result in order. Success and Failure set success to true or false, Warn
		/// sets warning, Info sets info; an empty message leaves no text. E.g. the Mode entry
		/// becomes a module with id "Mode", info="true" and the encoded message.
		/// </summary>
		private void RegisterActionResults(ConfigNode queueConfig, List<ActionResult> results)
		{
            XmlNode wesConfigNode = queueConfig.GetOrCreateNode(CONFIGURATEUR_XPATH, "modules");
			wesConfigNode.RemoveAll();
			foreach (var result in results)
			{
				// Without an owner document no element can be created, so the method returns
				// without appending or saving.
				if (wesConfigNode.OwnerDocument == null)
					return;

				XmlElement newNode = wesConfigNode.OwnerDocument.CreateElement("module");
				newNode.SetAttribute("id", result.Name);

				if (result.Status == ActionStatus.Success || result.Status == ActionStatus.Failure)
				{
					newNode.SetAttribute("success", (result.Status == ActionStatus.Success) ? "true" : "false");
				}
				else if (result.Status == ActionStatus.Warn)
				{
					newNode.SetAttribute("warning", "true");
				}
				else if (result.Status == ActionStatus.Info)
				{
					newNode.SetAttribute("info", "true");
				}

				if (!string.IsNullOrEmpty(result.MessageKey))
				{
					newNode.InnerText = XmlEncoder.Encode(result.MessageKey);
				}

				wesConfigNode.AppendChild(newNode);
			}
			Config.SaveLater();
		}

		/// <summary>
		/// Skipped when the queue configuration node does not exist, so no node is created for it;
		/// the date uses local time.
		/// </summary>
		private void RegisterLastAction(ConfigNode queueConfig, string actionName)
		{
			if (!queueConfig.Exists)
				return;

			queueConfig.SetString(CONFIGURATEUR_XPATH + "/last-action", actionName);
			queueConfig.SetDate(CONFIGURATEUR_XPATH + "/last-action-date", DateTime.Now);
			Config.SaveLater();
		}

		/// <summary>Checks if the MDS mode is activated</summary>
		/// <param name="dev">Instance of <see cref="OpenPlatformDevice"/>.</param>
		private async Task<ActionResult> GetIsMdsDisabled(OpenPlatformDevice dev, WesLogger logger, CancellationToken ct)
		{
			Contract.NotNull(dev);

			var request = await SoapMessageParser.GetMdsSettingAsync(dev, logger, ct);

			if (request.HasFailed)
			{
				// If the device is not MDS supported, the command fails
				return new ActionResult() { Status = ActionStatus.Success, Name = "CheckMdsDisabled", MessageKey = null };
			}

			bool isEnabled = (bool?) request.ResultMessage?.Method.MDSSetting.Enable ?? false;
			return new ActionResult
			{
				Status = isEnabled ? ActionStatus.Failure : ActionStatus.Success,
				Name = "CheckMdsDisabled",
				MessageKey = isEnabled ? "openplatform/configurator/openplatformversiontesting/disablemds" : null
			};
		}
	}
}
