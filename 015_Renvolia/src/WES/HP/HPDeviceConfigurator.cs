/*
 * Drives the setup, verification and teardown of a print-management integration on an HP device
 * over SOAP, one step at a time. Each public workflow (check, install, uninstall, clear
 * certificate) creates one HPConfigurationReport per step and runs a helper that either sends
 * commands through HPDevice.SendSoapCommand or reads device state through HPSoapMessageParser. Any
 * non-fatal exception in a step becomes a failure on that step's report. Install and uninstall
 * return early after certain failed steps, while the check runs every probe. The bool-returning
 * wrappers record the action name, its date and the resulting reports under the queue's
 * configuration node, then return whether every report succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Renvolia.Configuration;
using NodaTime.Text;
using Renvolia.Tools;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Integration;
using Renvolia.Globalization.Wml;
using Renvolia.Serialization.Xml;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.WES.HP.SoapManagement;
using Renvolia.Serialization.Json;
using Renvolia.Web.Soap;
using System.Reflection;

namespace Renvolia.WES.HP
{
	/// <summary>
	/// Handles the configuration of HP devices.
	/// </summary>
	public class HPDeviceConfigurator
	{
		/// <summary>
		/// Static logging sink shared by every configurator and by the nested report class; each
		/// log call tests the level flag first so the message string is only built when it will be
		/// written.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WESHP", "HPDeviceConfiguration");

		private const string WES_XPATH = "netpod/wes";
		/// <summary>
		/// Root element under which RegisterLastAction writes last-action and last-action-date, and
		/// RegisterConfigurationReports rebuilds the modules list.
		/// </summary>
		private const string CONFIGURATEUR_XPATH = "netpod/wes/configurateur";

		/// <summary>
		/// Built from the session; its default language pack supplies the failure texts, and its
		/// supported packs feed BuildLocalizedPropertyFromWML for multilingual titles and
		/// descriptions.
		/// </summary>
		public HPWmlHelper Wml { get; }

		/// <summary>
		/// Copied from the session at construction; it tags every report and log line and is the
		/// key used to look up per-queue accessory data.
		/// </summary>
		public string QueueId { get; }

		public HPDeviceConfigurator(HPSessionHandler session)
		{
			// The session must be non-null because the helper and the queue id are both taken from
			// it.
			Contract.NotNull(session, nameof(session));

			this.Wml = new HPWmlHelper(session);
			this.QueueId = session.QueueId;
		}

		/// <summary>
		/// Version simplifiée de la méthode <see cref="CheckStatusWithReportAsync"/> enregistrant le dernier rapport de check.
		/// Renvoi true si tout les tests sont passés.
		/// </summary>
		/// <param name="session"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		public async Task<bool> CheckStatusAsync(HPSessionHandler session, CancellationToken ct)
		{
			// The action name and date are written before the checks run, so they are saved even
			// if the check ends in an exception.
			Contract.NotNull(session, nameof(session));
			this.RegisterLastAction(session.Queue.ConfigNode, "check");
			var configurationReports = await this.CheckStatusWithReportAsync(session, ct);
			this.RegisterConfigurationReports(session.Queue.ConfigNode, configurationReports);

			// True only when every report succeeded; the report method always returns its seven
			// reports, so an empty list cannot make this true.
			return configurationReports.All(cr => cr.Success);
		}

		/// <summary>
		/// Returns a list of configuration reports, which explains what is failing.
		/// </summary>
		/// <param name="session"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		public async Task<List<HPConfigurationReport>> CheckStatusWithReportAsync(HPSessionHandler session, CancellationToken ct)
		{
			// Runs seven independent probes against the device, each with its own report and try
			// block; a failing probe never stops the ones after it, so the result lists every
			// problem at once.
			Contract.NotNull(session, nameof(session));

			var device = session.HPDevice;
			var reports = new List<HPConfigurationReport>();
			var config = new DeviceConfiguration();
			var configurationReport = new HPConfigurationReport("Soap testing and screen detection", this.QueueId);
			try
			{
				// Also fills config, although none of the later probes read it.
				await DetectScreenType(device, config, configurationReport, ct);
				if (config.LookAndFeel != null)
				{
					ConfigNode cn = session.Queue.ConfigNode;
					// The detected look-and-feel is persisted only when the panel id matched a
					// known model; an unknown panel leaves the stored value untouched.
					cn.SetString("netpod/hp/version", config.LookAndFeel);
				}
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				configurationReport.RegisterFailure(ex.Message);
			}
			reports.Add(configurationReport);

			configurationReport = new HPConfigurationReport("Authentication Agent", this.QueueId);
			try
			{
				await CheckAuthenticationAgent(device, configurationReport, ct);
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				configurationReport.RegisterFailure(ex.Message);
			}
			reports.Add(configurationReport);

			configurationReport = new HPConfigurationReport("Autorization Agent", this.QueueId);
			try
			{
				// GuessCulture gives the culture used to compute the guest permission set that the
				// target configuration is built from.
				await CheckAuthorizationAgent(device, session.GuessCulture(), configurationReport, ct);
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				configurationReport.RegisterFailure(ex.Message);
			}
			reports.Add(configurationReport);

			configurationReport = new HPConfigurationReport("Top Level button", this.QueueId);
			try
			{
				await CheckTopLevelButton(device, configurationReport, ct);
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				configurationReport.RegisterFailure(ex.Message);
			}
			reports.Add(configurationReport);

			configurationReport = new HPConfigurationReport("Accessories", this.QueueId);
			try
			{
				await CheckAccessories(device, configurationReport, ct);
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				configurationReport.RegisterFailure(ex.Message);
			}
			reports.Add(configurationReport);

			configurationReport = new HPConfigurationReport("Accounting Service", this.QueueId);
			try
			{
				await CheckJobAccounting(device, configurationReport, ct);
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				configurationReport.RegisterFailure(ex.Message);
			}
			reports.Add(configurationReport);

			configurationReport = new HPConfigurationReport("Accounting Events", this.QueueId);
			try
			{
				await this.CheckAccountingSubscriptions(device, configurationReport, ct);
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				configurationReport.RegisterFailure(ex.Message);
			}
			reports.Add(configurationReport);
			return reports;
		}

		/// <summary>
		/// Version simplifiée de la méthode <see cref="InstallWithReportAsync"/> enregistrant le dernier rapport d'installation.
		/// Renvoi true si tout c'est bien installé.
		/// </summary>
		/// <param name="session"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		public async Task<bool> InstallAsync(HPSessionHandler session, CancellationToken ct)
		{
			// Same wrapper pattern as CheckStatusAsync: last action recorded first, reports
			// persisted after the workflow completes.
			Contract.NotNull(session, nameof(session));
			this.RegisterLastAction(session.Queue.ConfigNode, "install");
			var configurationReports = await this.InstallWithReportAsync(session, ct);
			this.RegisterConfigurationReports(session.Queue.ConfigNode, configurationReports);

			return configurationReports.All(cr => cr.Success);
		}

		/// <summary>
		/// Installs the integration in a fixed order: screen detection, certificate replacement,
		/// authentication agent, authorization agent, pull-print button, optional default app and
		/// scan button, accessories, job accounting, then the accounting subscription. Steps after
		/// screen detection return the reports collected so far when they fail, except the two
		/// certificate steps and the default-app step, whose failure is recorded but does not stop
		/// the run.
		/// </summary>
		public async Task<List<HPConfigurationReport>> InstallWithReportAsync(HPSessionHandler session, CancellationToken ct)
		{
			Contract.NotNull(session, nameof(session));

			var device = session.HPDevice;
			var reports = new List<HPConfigurationReport>();
			var config = new DeviceConfiguration();
			// Unlike the other workflows, a missing device is not turned into a report: it is
			// logged and thrown, so InstallAsync records the last action but no module reports.
			if (device == null)
			{
				if (Sioux.IsError)
				{
					Sioux.Error($"Queue[{this.QueueId}] cannot install, HPDevice is null...");
				}
				throw new InvalidOperationException($"Queue[{this.QueueId}] cannot install, HPDevice is null...");
			}

			var configurationReport = new HPConfigurationReport("SOAP testing and screen detection", this.QueueId);
			try
			{
				await DetectScreenType(device, config, configurationReport, ct);

				if (config.LookAndFeel != null)
				{
					// The session keeps the look-and-feel for later use; an unrecognised panel
					// leaves ScreenResolution unchanged.
					session.ScreenResolution = config.LookAndFeel;
				}
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				configurationReport.RegisterFailure(ex.Message);
			}

			reports.Add(configurationReport);
			// The icon height and formats gathered in config are only valid after a successful
			// detection, and the button steps below depend on them.
			if (!configurationReport.Success)
			{
				//Can't use result info!
				return reports;
			}

			//Certificates
			configurationReport = new HPConfigurationReport("Export certificates", this.QueueId);
			try
			{
				// Without a subject, every device certificate whose Subject equals the server
				// certificate's Subject is removed so the import that follows does not pile up
				// copies.
				await RemoveExistingServerCertificates(device, configurationReport, ct);
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				configurationReport.RegisterFailure(ex.Message);
			}

			reports.Add(configurationReport);

			configurationReport = new HPConfigurationReport("Import certificate", this.QueueId);
			try
			{
				// Sends the public part of the server certificate so the device can reach the
				// server's HTTPS endpoints that the following registrations point to.
				await ImportCertificate(device, configurationReport, ct);
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				configurationReport.RegisterFailure(ex.Message);
			}

			reports.Add(configurationReport);

			//Authentification agent
			configurationReport = new HPConfigurationReport("Authentication Agent", this.QueueId);
			try
			{
				// The authorization agent below names this agent as its default sign-in method, so
				// a failure here stops the run.
				await RegisterAuthenticationAgent(device, configurationReport, ct);
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				configurationReport.RegisterFailure(ex.Message);
			}

			reports.Add(configurationReport);
			if (!configurationReport.Success)
			{
				return reports;
			}

			//Authorization agent
			configurationReport = new HPConfigurationReport("Autorization Agent", this.QueueId);
			try
			{
				// The culture must be non-empty; SetupAuthorizationAgent rejects it otherwise.
				await SetupAuthorizationAgent(device, session.GuessCulture(), configurationReport, ct);
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				configurationReport.RegisterFailure(ex.Message);
			}

			reports.Add(configurationReport);
			if (!configurationReport.Success)
			{
				return reports;
			}

			//Top level button
			configurationReport = new HPConfigurationReport("Top Level PullPrint button", this.QueueId);
			try
			{
				// Registers the pull-print button with an icon chosen from config, then clears the
				// device permissions.
				await RegisterTopLevelButton(device, config, configurationReport, ct);
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				configurationReport.RegisterFailure(ex.Message);
			}

			reports.Add(configurationReport);
			if (!configurationReport.Success)
				return reports;

			// The logout button is set as the device's default application only when the locking
			// configuration is full; its failure is reported but does not stop the install.
			if (session.LockingConfiguration.IsFull())
			{
				configurationReport = new HPConfigurationReport("Default application",this.QueueId);
				try
				{
					await RegisterDefaultApp(device, config, configurationReport, ct);
				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
					configurationReport.RegisterFailure(ex.Message);
				}

				reports.Add(configurationReport);
			}

			// Mise a jour du TopLevelButton pour le scan:
			if (session.WesInstance.IsWesScanEnabled)
			{
				configurationReport = new HPConfigurationReport("Top Level WeScan button", this.QueueId);
				try
				{
					await RegisterScanTopLevelButton(device, config, configurationReport, ct);
				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
					configurationReport.RegisterFailure(ex.Message);
				}

				reports.Add(configurationReport);
				if (!configurationReport.Success)
					return reports;
			}

			configurationReport = new HPConfigurationReport("Accessories", this.QueueId);
			//Accessories
			try
			{
				// Registers each supported card reader with a callback to the event notification
				// endpoint.
				await RegisterAccessories(device, configurationReport, ct);
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				configurationReport.RegisterFailure(ex.Message);
			}

			reports.Add(configurationReport);
			if (!configurationReport.Success)
			{
				return reports;
			}

			configurationReport = new HPConfigurationReport("Accounting Service", this.QueueId);
			//Job Accounting
			try
			{
				// Sets the accounting level and page-level integrity that CheckJobAccounting later
				// expects.
				await SetJobAccounting(device, configurationReport, ct);
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				configurationReport.RegisterFailure(ex.Message);
			}

			reports.Add(configurationReport);
			if (!configurationReport.Success)
			{
				return reports;
			}

			configurationReport = new HPConfigurationReport("Accounting Events", this.QueueId);
			//Proxy account subscription
			try
			{
				// Removes any existing subscriptions before subscribing, so the check finds
				// exactly one.
				await SubscribeToAccounting(device, configurationReport, ct);
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				configurationReport.RegisterFailure(ex.Message);
			}

			reports.Add(configurationReport);

			return reports;
		}

		/// <summary>
		/// Version simplifiée de la méthode <see cref="UninstallWithReportAsync"/> enregistrant le dernier rapport d'installation.
		/// Renvoi true si tout c'est bien désinstallé.
		/// </summary>
		/// <param name="session"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		public async Task<bool> UninstallAsync(HPSessionHandler session, CancellationToken ct)
		{
			Contract.NotNull(session, nameof(session));
			// Same wrapper pattern as CheckStatusAsync, recording "uninstall" as the last action.
			this.RegisterLastAction(session.Queue.ConfigNode, "uninstall");
			var configurationReports = await this.UninstallWithReportAsync(session, ct);
			this.RegisterConfigurationReports(session.Queue.ConfigNode, configurationReports);

			return configurationReports.All(cr => cr.Success);
		}

		/// <summary>
		/// Reverses the install: screen detection, default application, authentication agent,
		/// authorization agent, pull-print, scan and logout buttons, accessories, job accounting,
		/// accounting subscription, then the server certificate. Failed steps return early except
		/// the default-application, logout-button and job-accounting steps.
		/// </summary>
		public async Task<List<HPConfigurationReport>> UninstallWithReportAsync(HPSessionHandler session, CancellationToken ct)
		{
			Contract.NotNull(session, nameof(session));

			HPDevice device = session.HPDevice;
			var reports = new List<HPConfigurationReport>();
			var config = new DeviceConfiguration();

			var configurationReport = new HPConfigurationReport("SOAP testing and screen detection", this.QueueId);
			try
			{
				// Used here only as a reachability and credentials test; the detected values are
				// not used afterwards.
				await DetectScreenType(device, config, configurationReport, ct);
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				configurationReport.RegisterFailure(ex.Message);
			}

			reports.Add(configurationReport);
			if (!configurationReport.Success)
			{
				return reports;
			}

			configurationReport = new HPConfigurationReport("Remove default application", this.QueueId);
			try
			{
				// Passing null clears the default application, undoing the SetDefaultApplication
				// call made by RegisterDefaultApp.
				var setDefaultApplicationResponse = await device.SendSoapCommand(() => HPSoapMessageBuilder.SetDefaultApplication(null), ct);
				configurationReport.RegisterResultFromSoapRequest(setDefaultApplicationResponse);
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				configurationReport.RegisterFailure(ex.Message);
			}

			reports.Add(configurationReport);
			configurationReport = new HPConfigurationReport("Authentication Agent", this.QueueId);
			try
			{
				await UnregisterAuthenticationAgent(device, configurationReport, ct);

			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				configurationReport.RegisterFailure(ex.Message);
			}

			reports.Add(configurationReport);
			if (!configurationReport.Success)
			{
				return reports;
			}

			configurationReport = new HPConfigurationReport("Autorization Agent", this.QueueId);
			try
			{
				await UnregisterAuthorizationAgent(device, configurationReport, ct);
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				configurationReport.RegisterFailure(ex.Message);
			}

			reports.Add(configurationReport);
			if (!configurationReport.Success)
			{
				return reports;
			}
			configurationReport = new HPConfigurationReport("Pull print top level button", this.QueueId);
			try
			{
				await UnregisterPullPrintTopLevelButton(device, configurationReport, ct);

			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				configurationReport.RegisterFailure(ex.Message);
			}

			reports.Add(configurationReport);
			if (!configurationReport.Success)
			{
				return reports;
			}

			configurationReport = new HPConfigurationReport("Top Level button", this.QueueId);
			try
			{
				// Runs even when scanning was never enabled, so its outcome depends on how the
				// device answers for an unknown button id.
				await UnregisterScanTopLevelButton(device, configurationReport, ct);

			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				configurationReport.RegisterFailure(ex.Message);
			}

			reports.Add(configurationReport);
			if (!configurationReport.Success)
			{
				return reports;
			}

			configurationReport = new HPConfigurationReport("Authentication top level button", this.QueueId);
			try
			{
				// This id is the logout button that RegisterDefaultApp registers.
				await UnregisterTopLevelButton(HPConstantes.WatchdocAuthTopLevelButtonId, device, configurationReport, ct);

			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				configurationReport.RegisterFailure(ex.Message);
			}

			reports.Add(configurationReport);
			//Accessories
			configurationReport = new HPConfigurationReport("Accessories", this.QueueId);
			try
			{
				await UnregisterAccessories(device, configurationReport, ct);
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				configurationReport.RegisterFailure(ex.Message);
			}

			reports.Add(configurationReport);
			if (!configurationReport.Success)
			{
				return reports;
			}

			//Job Accounting
			configurationReport = new HPConfigurationReport("Accounting Service", this.QueueId);
			try
			{
				// Restores level 1 and job-level integrity.
				await UnsetJobAccounting(device, configurationReport, ct);
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				configurationReport.RegisterFailure(ex.Message);
			}

			reports.Add(configurationReport);

			//Proxy account subscription
			configurationReport = new HPConfigurationReport("Accounting Events", this.QueueId);
			try
			{
				await UnsubscribeFromAccounting(device, configurationReport, ct);
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				configurationReport.RegisterFailure(ex.Message);
			}

			reports.Add(configurationReport);

			if (!configurationReport.Success)
			{
				return reports;
			}

			//Certificat
			configurationReport = new HPConfigurationReport("Remove certificate", this.QueueId);
			try
			{
				// Removes only the certificate matching the current server certificate, unlike the
				// subject-based removal used during install.
				await RemoveCertificate(device, configurationReport, ct);
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				configurationReport.RegisterFailure(ex.Message);
			}

			reports.Add(configurationReport);
			return reports;
		}

		/// <summary>
		/// Remove Certificate(s)
		/// Saves result in configuration
		/// </summary>
		public async Task<bool> ClearServerCertificateAsync(HPSessionHandler session, CancellationToken ct, string certSubject)
		{
			// Parameter order differs from the report method: the cancellation token comes before
			// the subject.
			Contract.NotNull(session, nameof(session));
			this.RegisterLastAction(session.Queue.ConfigNode, "clear server certificate");
			var configurationReports = await this.ClearServerCertificateWithReportAsync(session, ct, certSubject);
			this.RegisterConfigurationReports(session.Queue.ConfigNode, configurationReports);

			return configurationReports.All(cr => cr.Success);
		}

		/// <summary>
		/// Remove Certificate(s)
		/// </summary>
		public async Task<List<HPConfigurationReport>> ClearServerCertificateWithReportAsync(HPSessionHandler session, CancellationToken ct, string certSubject = null)
		{
			// A null or empty subject falls back to the current server certificate's subject
			// inside RemoveExistingServerCertificates.
			var device = session.HPDevice;
			var reports = new List<HPConfigurationReport>();

			var configurationReport = new HPConfigurationReport("Clear certificate", this.QueueId);
			try
			{
				await RemoveExistingServerCertificates(device, configurationReport, ct, certSubject);
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				configurationReport.RegisterFailure(ex.Message);
			}
			reports.Add(configurationReport);
			return reports;
		}

		/// <summary>
		/// Detects the screen type of the device and stores it, with the icon settings, in the device configuration
		/// </summary>
		/// <param name="device"></param>
		/// <param name="config"></param>
		/// <param name="report"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		protected async Task DetectScreenType(HPDevice device, DeviceConfiguration config, HPConfigurationReport report, CancellationToken ct)
		{
			// Reads the device's UI attributes; on any non-Ok status it records a localized
			// failure and returns without touching config, so the report keeps its initial failed
			// state.
			Contract.NotNull(device, nameof(device));

			var (parsedAttrs, status) = await device.TryGetUiAttributes(ct);
			if (status != HPSoapCommunicationStatus.Ok)
			{
				switch (status)
				{
					case HPSoapCommunicationStatus.WrongPort:
					{
						// The wrong-port message is formatted with the protocol and port in use,
						// for example "ssl" and the configured SOAP port.
						var protocol = device.UseSsl ? "ssl" : "http";
						var httpPort = device.SoapPort;
						var wrongPortMessage = string.Format(this.Wml.DefaultLanguagePack.GetMessage("hp/configurator/soaptesting/wrongport"), protocol, httpPort);
						report?.RegisterFailure(wrongPortMessage);
						break;
					}
					// The credential failure message is formatted with the admin login only; the
					// password is not included.
					case HPSoapCommunicationStatus.WrongAdminLoginAndOrAdminPassword:
					{
						var wrongLoginPasswordMessage = string.Format(this.Wml.DefaultLanguagePack.GetMessage("hp/configurator/soaptesting/wrongadminloginoradminpassword"), device.AdminLogin);
						report?.RegisterFailure(wrongLoginPasswordMessage);
						break;
					}
					// Any other non-Ok status gets the generic unknown-failure message.
					default:
						var unknownMessage = this.Wml.DefaultLanguagePack.GetMessage("hp/configurator/soaptesting/unknown");
						report?.RegisterFailure(unknownMessage);
						break;
				}
				return;

			}

			string panelId;
			// A missing key leaves panelId null, which matches no case below, so LookAndFeel stays
			// null while detection still counts as a success.
			if (!parsedAttrs.KeyValuePairs.TryGetValue("controlPanelId", out panelId))
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"Queue[{this.QueueId}] Could not extract panelId from UIAttributes....");
				}
			}

			// TryGetValue writes straight into the config fields; a missing key sets them to null,
			// which makes every icon selection fall back to its default.
			if (!parsedAttrs.KeyValuePairs.TryGetValue("buttonIconHeight", out config.ButtonIconHeight))
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"Queue[{this.QueueId}] Could not extract buttonIconHeight from UIAttributes...");
				}
			}
			if (!parsedAttrs.KeyValuePairs.TryGetValue("iconFormatsSupported", out config.IconFormats))
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"Queue[{this.QueueId}] Could not extract icon supported formats from UIAttributes...");
				}
			}
			// The panel id is lowercased before matching, so "PhotonRKB" becomes "photonrkb" and
			// maps to "wj15"; ids outside this list leave LookAndFeel null.
			switch (panelId?.ToLowerInvariant())
			{
				case "orianikb":
				case "photonr":
				case "photonrkb":
				case "pharos":
				case "pharoskb":
				case "pulsar":
				case "pulsarkb":
					config.LookAndFeel = "wj15";
					break;
				case "equinox":
					config.LookAndFeel = "wj26";
					break;
				case "stp":
				case "quasar":
				case "quantum":
					config.LookAndFeel = "wj27";
					break;
				case "ccpi":
					config.LookAndFeel = "wj40";
					break;
				case "ccpi27":
					config.LookAndFeel = "CCPI27";
					break;
				case "eaglekb":
				case "eagle":
				case "phantom":
				case "phantomkb":
					config.LookAndFeel = "phantom";
					break;
				case "aurorakb":
				case "aurora":
					config.LookAndFeel = "aurora";

					break;
			}
			// Success only means the device answered with its UI attributes; missing keys are just
			// logged as warnings.
			report?.RegisterSuccess();
		}

		private async Task RegisterAuthenticationAgent(HPDevice device, HPConfigurationReport report, CancellationToken ct)
		{
			Contract.NotNull(device, nameof(device));

			// The agent record is built inside the factory lambda passed to SendSoapCommand, from
			// the same builder the check compares against.
			var registerAuthenticationAgentResponse = await device.SendSoapCommand(() => HPSoapMessageBuilder.RegisterAuthenticationAgent(BuildAuthenticationAgentRecord(device)), ct);
			report?.RegisterResultFromSoapRequest(registerAuthenticationAgentResponse);
		}

		private async Task UnregisterAuthenticationAgent(HPDevice device, HPConfigurationReport report, CancellationToken ct)
		{
			Contract.NotNull(device, nameof(device));

			// Unregistering uses only the fixed agent id, so a record registered under another id
			// is left in place.
			var unregisterAuthenticationAgentResponse = await device.SendSoapCommand(() => HPSoapMessageBuilder.UnregisterAuthenticationAgent(HPConstantes.WatchdocAuthenticationAgentId), ct);
			report?.RegisterResultFromSoapRequest(unregisterAuthenticationAgentResponse);
		}

		/// <summary>
		/// Looks for existing records that share the target's id or its service URI. Zero matches
		/// means not registered; two or more is reported as ambiguous using the first two ids. The
		/// single match is then compared on URI, binding, pre-prompt check and server context id,
		/// and the first difference ends the check.
		/// </summary>
		private async Task CheckAuthenticationAgent(HPDevice device, HPConfigurationReport report, CancellationToken ct)
		{
			var allAuthRecordList = await HPSoapMessageParser.GetAuthenticationAgentRecords(device, ct);
			if (allAuthRecordList == null || allAuthRecordList.Count == 0)
			{
				report?.RegisterFailure(Wml.DefaultLanguagePack.GetMessage("hp/configurator/authenticationagent/noauthenticationagent"));
				return;
			}

			var targetAuthRecord = BuildAuthenticationAgentRecord(device);
			var shouldBeRegistered = allAuthRecordList.Where(aar =>
			{
				if (aar.Id == targetAuthRecord.Id)
				{
					return true;
				}

				// This lets a record registered under a different id still count as the agent when
				// it points to the same service, which the URI comparison below then accepts.
				if (aar.AuthenticationAgent != null && targetAuthRecord.AuthenticationAgent != null &&
				    aar.AuthenticationAgent.Uri == targetAuthRecord.AuthenticationAgent.Uri)
				{
					return true;
				}

				return false;
			}).ToList();

			if (shouldBeRegistered.Count == 0)
			{
				report?.RegisterFailure(Wml.DefaultLanguagePack.GetMessage("hp/configurator/authenticationagent/noauthenticationagent"));
				return;
			}

			if (shouldBeRegistered.Count > 1)
			{
				report?.RegisterFailure(string.Format(Wml.DefaultLanguagePack.GetMessage("hp/configurator/authenticationagent/multiplematchingauthenticationagent"), shouldBeRegistered[0].Id, shouldBeRegistered[1].Id));
				return;
			}

			var currentConfig = shouldBeRegistered.FirstOrDefault();
			// System.Uri equality compares values, so two separately built URIs for the same
			// address are equal.
			if (targetAuthRecord.AuthenticationAgent.Uri != currentConfig.AuthenticationAgent.Uri)
			{
				report?.RegisterFailure(string.Format(Wml.DefaultLanguagePack.GetMessage("hp/configurator/authenticationagent/mismatchuri"), targetAuthRecord.AuthenticationAgent.Uri, currentConfig.AuthenticationAgent.Uri));
				return;
			}

			if (targetAuthRecord.AuthenticationAgent.Binding != currentConfig.AuthenticationAgent.Binding)
			{
				var message = string.Format(this.Wml.DefaultLanguagePack.GetMessage("hp/configurator/authenticationagent/mismatchbinding"), targetAuthRecord.AuthenticationAgent.Binding, currentConfig.AuthenticationAgent.Binding);
				report?.RegisterFailure(message);
				return;
			}

			if (targetAuthRecord.EnablePrePromptCheck != currentConfig.EnablePrePromptCheck)
			{
				var message = string.Format(this.Wml.DefaultLanguagePack.GetMessage("hp/configurator/authenticationagent/mismatchprepromptcheck"), targetAuthRecord.EnablePrePromptCheck, currentConfig.EnablePrePromptCheck);
				report?.RegisterFailure(message);
				return;
			}

			if (targetAuthRecord.ServerContextId != currentConfig.ServerContextId)
			{
				var message = string.Format(this.Wml.DefaultLanguagePack.GetMessage("hp/configurator/authenticationagent/mismatchservercontextid"), targetAuthRecord.ServerContextId, currentConfig.ServerContextId);
				report?.RegisterFailure(message);
				return;
			}
			report?.RegisterSuccess();
		}

		private HPSoapMessageBuilder.AuthenticationAgentRecord BuildAuthenticationAgentRecord(HPDevice device)
		{
			Contract.NotNull(device, nameof(device));
			
			var authPath = device.HPSession.WesInstance.IsUiV3 ? HPHelper.App.GenerateActionUrl("LandingBeforeLogin", "HPWeb30", new { queueId = this.QueueId })
				                       : HPHelper.App.GenerateActionUrl("LandingBeforeLogin", "HPWeb20", new { queueId = this.QueueId });

			// Every field the check compares comes from here: fixed id, SOAP 1.2 binding,
			// pre-prompt check on and server context "WATCHDOC". The localized name reuses the
			// pull-print button title key.
			return new HPSoapMessageBuilder.AuthenticationAgentRecord()
			{
				Id = HPConstantes.WatchdocAuthenticationAgentId,
				Name = Oem.Watchdoc.Name.ToUpperInvariant() + " - Authentication Agent", //Optionnal
				NameLocalized = this.BuildLocalizedPropertyFromWML(this.Wml, "hp/toplevelbutton/title"),
				Description = this.BuildLocalizedPropertyFromWML(this.Wml, "hp/authenticationagent/description"),
				AuthenticationAgent = new HPSoapMessageBuilder.WebResourceWithTimeout()
				{
					Uri = new Uri(device.BuildUriForAuthAgentService()),
					Binding = HPSoapMessageBuilder.WebApplicationBinding.Soap12,
					ConnectionTimeout = 10,
					ResponseTimeout = 10
				},
				EnablePrePromptCheck = true,
				UserPromptTarget = new HPSoapMessageBuilder.BrowserTarget()
				{
					InitialPostQueryFormatString = null, //Facultatif
					WebApplication = new HPSoapMessageBuilder.WebResource()
					{
						Binding = HPSoapMessageBuilder.WebApplicationBinding.Plain,
						Uri = new Uri(device.BuildUriForLoginLanding())
					},
				},
				EnableSignoutNotification = true, //Requis pour l'utilisateur puisse se déloguer du lecteur, a mettre à true par deafult
				SignoutNotificationMaxRetries = 1,
				SignoutNotificationRetryInterval = 3,
				ServerContextId = "WATCHDOC",
			};
		}

		/// <summary>
		/// Computes the guest permission set for the culture, then pushes it as part of the proxy
		/// configuration that makes the device ask the server for authorization.
		/// </summary>
		private async Task SetupAuthorizationAgent(HPDevice device, string culture, HPConfigurationReport report, CancellationToken ct)
		{
			Contract.NotNull(device, nameof(device));
			Contract.NotNullOrEmpty(culture, nameof(culture));

			var guestPermissionSet = await HPPermissionSetBuilder.ComputeGuestPermissionSet(device, culture, ct);
			var setconfigResponse = await device.SendSoapCommand(() => HPSoapMessageBuilder.SetConfiguration(BuildProxyConfiguration(device, guestPermissionSet)), ct);
			report?.RegisterResultFromSoapRequest(setconfigResponse);
		}

		private async Task UnregisterAuthorizationAgent(HPDevice device, HPConfigurationReport report, CancellationToken ct)
		{
			Contract.NotNull(device, nameof(device));

			// SetConfiguration with null clears the proxy configuration instead of writing one.
			var unregisterproxyResponse = await device.SendSoapCommand(() => HPSoapMessageBuilder.SetConfiguration(null), ct);
			report?.RegisterResultFromSoapRequest(unregisterproxyResponse);
		}

		/// <summary>
		/// Rebuilds the target proxy configuration and compares it to the device's on URI, binding,
		/// default sign-in method and server context id, stopping at the first difference; guest
		/// permissions and notification settings are not compared.
		/// </summary>
		private async Task CheckAuthorizationAgent(HPDevice device, string culture, HPConfigurationReport report, CancellationToken ct)
		{
			Contract.NotNull(device, nameof(device));
			Contract.NotNull(culture, nameof(culture));

			var currentConfig = await HPSoapMessageParser.GetProxyConfiguration(device, ct);
			var guestPermissionSet = await HPPermissionSetBuilder.ComputeGuestPermissionSet(device, culture, ct);
			var targetConfig = BuildProxyConfiguration(device, guestPermissionSet);
			if (targetConfig.AuthorizationAgent.Uri != currentConfig.AuthorizationAgent.Uri)
			{
				report?.RegisterFailure(string.Format(Wml.DefaultLanguagePack.GetMessage("hp/configurator/authorizationagent/mismatchuri"), targetConfig.AuthorizationAgent.Uri, currentConfig.AuthorizationAgent.Uri));
				return;
			}

			if (targetConfig.AuthorizationAgent.Binding != currentConfig.AuthorizationAgent.Binding)
			{
				report?.RegisterFailure(string.Format(Wml.DefaultLanguagePack.GetMessage("hp/configurator/authorizationagent/mismatchbinding"), targetConfig.AuthorizationAgent.Binding, currentConfig.AuthorizationAgent.Binding));
				return;
			}

			if (targetConfig.DefaultSignInMethod != currentConfig.DefaultSignInMethod)
			{
				report?.RegisterFailure(string.Format(Wml.DefaultLanguagePack.GetMessage("hp/configurator/authorizationagent/mismatchdefaultsigninmethod"), targetConfig.DefaultSignInMethod, currentConfig.DefaultSignInMethod));
				return;
			}

			if (targetConfig.ServerContextId != currentConfig.ServerContextId)
			{
				report?.RegisterFailure(string.Format(Wml.DefaultLanguagePack.GetMessage("hp/configurator/authorizationagent/mismatchservercontextid"), targetConfig.ServerContextId, currentConfig.ServerContextId));
				return;
			}

			report?.RegisterSuccess();
		}

		private HPSoapMessageBuilder.ProxyConfiguration BuildProxyConfiguration(HPDevice device, HashSet<string> guestPermissions)
		{
			Contract.NotNull(device, nameof(device));

			// DefaultSignInMethod holds the authentication agent id, tying sign-in to the agent
			// from RegisterAuthenticationAgent; sign-in choice stays enabled and new permissions
			// are not added to the guest set.
			return new HPSoapMessageBuilder.ProxyConfiguration()
			{
				Id = HPConstantes.WatchdocProxyConfigurationId,
				Name = Oem.Watchdoc.Name.ToUpperInvariant() + " - Authorization Agent", //Optionnal
				NameLocalized = this.BuildLocalizedPropertyFromWML(this.Wml, "hp/authorizationagent/name"),
				Description = this.BuildLocalizedPropertyFromWML(this.Wml, "hp/authorizationagent/description"),
				AuthorizationAgent = new HPSoapMessageBuilder.WebResourceWithTimeout()
				{
					Uri = new Uri(device.BuildUriForAuthorizationAgent()),
					Binding = HPSoapMessageBuilder.WebApplicationBinding.Soap12,
					ConnectionTimeout = 10,
					ResponseTimeout = 10
				},
				GuestPermissionSet = guestPermissions,
				AddNewPermissionToGuestPermissionSet = false,
				DefaultSignInMethod = HPConstantes.WatchdocAuthenticationAgentId,
				EnableSignInChoice = true, //Permettre à l'utilisateur de se signin en tant qu'invité
				EnableChangeNotification = false,
				ChangeNotificationMaxRetries = 1,
				ChangeNotificationRetryInterval = 4,
				ServerContextId = "WATCHDOC",
			};
		}

		/// <summary>
		/// Registers the logout button and makes it the default application. An icon is chosen only
		/// when the device lists png among its formats (case-insensitive) and reports a height;
		/// otherwise the button has no icon. Heights 16, 46, 66 and 90 pick matching images, and
		/// any other value, such as "120", picks the 140 image.
		/// </summary>
		private async Task RegisterDefaultApp(HPDevice device, DeviceConfiguration config, HPConfigurationReport report, CancellationToken ct)
		{
			string resourceName = null;
			if (!string.IsNullOrEmpty(config?.IconFormats) && config.IconFormats.ToLowerInvariant().Contains("png") && !string.IsNullOrEmpty(config.ButtonIconHeight))
			{
				switch (config.ButtonIconHeight)
				{
					case "16":
						resourceName = "Renvolia.Watchdoc.SpoolMonitor.WES.HP.SiteRoot.Content.V20.Images.toplevelbutton_logout_16.png";
						break;
					case "46":
						resourceName = "Renvolia.Watchdoc.SpoolMonitor.WES.HP.SiteRoot.Content.V20.Images.toplevelbutton_logout_46.png";
						break;
					case "66":
						resourceName = "Renvolia.Watchdoc.SpoolMonitor.WES.HP.SiteRoot.Content.V20.Images.toplevelbutton_logout_66.png";
						break;
					case "90":
						resourceName = "Renvolia.Watchdoc.SpoolMonitor.WES.HP.SiteRoot.Content.V20.Images.toplevelbutton_logout_90.png";
						break;
					default:
						// arbitrary value where the intermediate files we can add more resources buttonIconHeight and use them as resourceName
						resourceName = "Renvolia.Watchdoc.SpoolMonitor.WES.HP.SiteRoot.Content.V20.Images.toplevelbutton_logout_140.png";
						break;
				}
			}

			var button = new HPSoapMessageBuilder.TopLevelButton
			{
				Id = HPConstantes.WatchdocAuthTopLevelButtonId,
				Title = this.BuildLocalizedPropertyFromWML(Wml, "common/logout"),
				Description = BuildLocalizedPropertyFromWML(Wml, "hp/logoutbutton/description"),
				RequestedPosition = 1,
				BrowserTarget = new HPSoapMessageBuilder.BrowserTarget
				{
					InitialPostQueryFormatString = null,
					WebApplication = new HPSoapMessageBuilder.WebResource()
					{
						Binding = HPSoapMessageBuilder.WebApplicationBinding.Plain,
						Uri = new Uri(device.BuildUriForAuth(isDefaultPage: true))
					}
				},
				Icon = !string.IsNullOrEmpty(resourceName) ? ReadResource(resourceName) : null,
			};
			// The report is used without a null check here, so callers must pass one.
			var registerTopLevelButtonResponse = await device.SendSoapCommand(() => HPSoapMessageBuilder.RegisterTopLevelButton(button), ct);
			// When registration fails or faults, the default application is not set and the report
			// shows the registration result.
			if (registerTopLevelButtonResponse.HasFailed || registerTopLevelButtonResponse.HasFaulted)
			{
				report.RegisterResultFromSoapRequest(registerTopLevelButtonResponse);
				return;
			}

			// The report ends with the result of setting the default application, which overwrites
			// the successful registration result.
			var setDefaultApplicationResponse = await device.SendSoapCommand(() => HPSoapMessageBuilder.SetDefaultApplication(HPConstantes.WatchdocAuthTopLevelButtonId.ToString()), ct);
			report.RegisterResultFromSoapRequest(setDefaultApplicationResponse);
		}

		/// <summary>
		/// Registers the scan button with the same icon-selection rule as the pull-print and logout
		/// buttons, using gif images; height 66 uses the 140 image.
		/// </summary>
		private async Task RegisterScanTopLevelButton(HPDevice device, DeviceConfiguration config, HPConfigurationReport report, CancellationToken ct)
		{
			Contract.NotNull(config, nameof(config));
			Contract.NotNull(device, nameof(device));

			string resourceName = null;
			if (!string.IsNullOrEmpty(config?.IconFormats) && config.IconFormats.ToLowerInvariant().Contains("png") && !string.IsNullOrEmpty(config.ButtonIconHeight))
			{
				switch (config.ButtonIconHeight)
				{
					case "16":
						resourceName = "Renvolia.Watchdoc.SpoolMonitor.WES.HP.SiteRoot.Content.V20.Images.toplevelbuttonwescan_logo16.gif";
						break;
					case "46":
						resourceName = "Renvolia.Watchdoc.SpoolMonitor.WES.HP.SiteRoot.Content.V20.Images.toplevelbuttonwescan_logo46.gif";
						break;
					case "66":
						resourceName = "Renvolia.Watchdoc.SpoolMonitor.WES.HP.SiteRoot.Content.V20.Images.toplevelbuttonwescan_logo140.gif"; //Image 140x140
						break;
					case "90":
						resourceName = "Renvolia.Watchdoc.SpoolMonitor.WES.HP.SiteRoot.Content.V20.Images.toplevelbuttonwescan_logo90.gif";
						break;
					default:
						// arbitrary value where the intermediate files we can add more resources buttonIconHeight and use them as resourceName
						resourceName = "Renvolia.Watchdoc.SpoolMonitor.WES.HP.SiteRoot.Content.V20.Images.toplevelbuttonwescan_logo140.gif";
						break;
				}
			}

			var button = new HPSoapMessageBuilder.TopLevelButton
			{
				Id = HPConstantes.WatchdocScanTopLevelButtonId,
				Title = this.BuildLocalizedPropertyFromWML(Wml, "hp/wescanbutton/title"),
				Description = BuildLocalizedPropertyFromWML(Wml, "hp/wescanbutton/description"),
				RequestedPosition = 1,
				BrowserTarget = new HPSoapMessageBuilder.BrowserTarget
				{
					InitialPostQueryFormatString = null,
					WebApplication = new HPSoapMessageBuilder.WebResource()
					{
						Binding = HPSoapMessageBuilder.WebApplicationBinding.Plain,
						Uri = new Uri(device.BuildUriForScan())
					}
				},
				Icon = ReadResource(resourceName),
			};
			var registerTopLevelButtonResponse = await device.SendSoapCommand(() => HPSoapMessageBuilder.RegisterTopLevelButton(button), ct);
			report?.RegisterResultFromSoapRequest(registerTopLevelButtonResponse);
		}

		private async Task RegisterTopLevelButton(HPDevice device, DeviceConfiguration config, HPConfigurationReport report, CancellationToken ct)
		{
			Contract.NotNull(config, nameof(config));
			Contract.NotNull(device, nameof(device));

			// Built from config, so the icon follows the detected height and formats.
			var button = BuildWatchdocTopLevelButton(device, config);

			var registerTopLevelButtonResponse = await device.SendSoapCommand(() => HPSoapMessageBuilder.RegisterTopLevelButton(button), ct);
			// Permissions are cleared after registration whatever its result; an exception there
			// reaches the caller's catch and turns this step's report into a failure.
			report?.RegisterResultFromSoapRequest(registerTopLevelButtonResponse);

			await device.ClearPermissions(ct);
		}

		public Task UnregisterPullPrintTopLevelButton(HPDevice device, HPConfigurationReport report, CancellationToken ct) => this.UnregisterTopLevelButton(HPConstantes.WatchdocPullPrintTopLevelButtonId, device, report, ct);

		public Task UnregisterScanTopLevelButton(HPDevice device, HPConfigurationReport report, CancellationToken ct) => this.UnregisterTopLevelButton(HPConstantes.WatchdocScanTopLevelButtonId, device, report, ct);
		
		/// <summary>
		/// Removes the button with the given id, records the response, then clears the device
		/// permissions like RegisterTopLevelButton.
		/// </summary>
		public async Task UnregisterTopLevelButton(Guid buttonId, HPDevice device, HPConfigurationReport report, CancellationToken ct)
		{
			Contract.NotNull(device, nameof(device));
			
			var deleteTopLevelButtonResponse = await device.SendSoapCommand(() => HPSoapMessageBuilder.UnregisterTopLevelButton(buttonId), ct);
			report?.RegisterResultFromSoapRequest(deleteTopLevelButtonResponse);

			await device.ClearPermissions(ct);
		}

		/// <summary>
		/// Verifies only the pull-print button. Existing buttons match by the same id or the same
		/// web application URI; zero matches means missing, several are reported as ambiguous, and
		/// a single match must have the same URI, binding and initial post query string.
		/// </summary>
		public async Task CheckTopLevelButton(HPDevice device, HPConfigurationReport report, CancellationToken ct)
		{
			var allTopLevelButtonList = await HPSoapMessageParser.GetTopLevelButtonRecords(device, ct);
			if (allTopLevelButtonList == null || allTopLevelButtonList.Count == 0)
			{
				report?.RegisterFailure(Wml.DefaultLanguagePack.GetMessage("hp/configurator/toplevelbutton/notoplevelbutton"));
				return;
			}
			// No config is passed because the icon is not compared; the target then carries the
			// default gif icon.
			var targetButton = BuildWatchdocTopLevelButton(device, null);
			var isPresentTopLevelButtons = allTopLevelButtonList.Where(tlb =>
			{
				if (tlb.Id == targetButton.Id)
				{
					return true;
				}

				if (tlb.BrowserTarget != null && targetButton.BrowserTarget != null &&
				    tlb.BrowserTarget.WebApplication != null && targetButton.BrowserTarget.WebApplication != null &&
				    tlb.BrowserTarget.WebApplication.Uri == targetButton.BrowserTarget.WebApplication.Uri)
				{
					return true;
				}

				return false;
			}).ToList();
			var matchTopLevelButton = isPresentTopLevelButtons.FirstOrDefault();
			if (matchTopLevelButton == null)
			{
				report?.RegisterFailure(Wml.DefaultLanguagePack.GetMessage("hp/configurator/toplevelbutton/notoplevelbutton"));
				return;
			}

			if (isPresentTopLevelButtons.Count > 1)
			{
				report?.RegisterFailure(string.Format(Wml.DefaultLanguagePack.GetMessage("hp/configurator/toplevelbutton/multiplematchingtoplevelbutton"), matchTopLevelButton.Id, isPresentTopLevelButtons[1].Id));
				return;
			}

			if (targetButton.BrowserTarget.WebApplication.Uri != matchTopLevelButton.BrowserTarget.WebApplication.Uri)
			{
				report?.RegisterFailure(string.Format(Wml.DefaultLanguagePack.GetMessage("hp/configurator/toplevelbutton/mismatchuri"), targetButton.BrowserTarget.WebApplication.Uri, matchTopLevelButton.BrowserTarget.WebApplication.Uri));
				return;
			}

			if (targetButton.BrowserTarget.WebApplication.Binding != matchTopLevelButton.BrowserTarget.WebApplication.Binding)
			{
				report?.RegisterFailure(string.Format(Wml.DefaultLanguagePack.GetMessage("hp/configurator/toplevelbutton/mismatchbinding"), targetButton.BrowserTarget.WebApplication.Binding, matchTopLevelButton.BrowserTarget.WebApplication.Binding));
				return;
			}

			// Compared with invariant-culture equality; both values null counts as equal, which is
			// the expected case since the target sets null.
			if (!string.Equals(targetButton.BrowserTarget.InitialPostQueryFormatString, matchTopLevelButton.BrowserTarget.InitialPostQueryFormatString, StringComparison.InvariantCulture))
			{
				report?.RegisterFailure(string.Format(Wml.DefaultLanguagePack.GetMessage("hp/configurator/toplevelbutton/mismatchinitialpostqueryformatstring"), targetButton.BrowserTarget.InitialPostQueryFormatString, matchTopLevelButton.BrowserTarget.InitialPostQueryFormatString));
				return;
			}
			report?.RegisterSuccess();
		}

		/// <summary>
		/// Builds the pull-print button that both registration and checking use. Without png
		/// support or a known height, the default gif logo is used; otherwise the height picks the
		/// image, so "46" gives logo46.png and "66" or any unlisted height gives the 140 image.
		/// </summary>
		private HPSoapMessageBuilder.TopLevelButton BuildWatchdocTopLevelButton(HPDevice device, DeviceConfiguration config)
		{
			Contract.NotNull(device, nameof(device));

			var resourceName = "Renvolia.Watchdoc.SpoolMonitor.WES.HP.SiteRoot.Content.V20.Images.toplevelbutton_logo.gif";
			if (!string.IsNullOrEmpty(config?.IconFormats) && config.IconFormats.ToLowerInvariant().Contains("png") && !string.IsNullOrEmpty(config.ButtonIconHeight))
			{
				switch (config.ButtonIconHeight)
				{
					case "16":
						resourceName = "Renvolia.Watchdoc.SpoolMonitor.WES.HP.SiteRoot.Content.V20.Images.toplevelbutton_logo16.png";
						break;
					case "46":
						resourceName = "Renvolia.Watchdoc.SpoolMonitor.WES.HP.SiteRoot.Content.V20.Images.toplevelbutton_logo46.png";
						break;
					case "66":
						resourceName = "Renvolia.Watchdoc.SpoolMonitor.WES.HP.SiteRoot.Content.V20.Images.toplevelbutton_logo140.png"; //Image 140x140
						break;
					case "90":
						resourceName = "Renvolia.Watchdoc.SpoolMonitor.WES.HP.SiteRoot.Content.V20.Images.toplevelbutton_logo90.png";
						break;
					default:
						// arbitrary value where the intermediate files we can add more resources buttonIconHeight and use them as resourceName
						resourceName = "Renvolia.Watchdoc.SpoolMonitor.WES.HP.SiteRoot.Content.V20.Images.toplevelbutton_logo140.png";
						break;
				}
			}

			// A missing resource gives null bytes, and the button is then built without an icon.
			var pullPrintResourceBytes = ReadResource(resourceName);

			var pullprintButton = new HPSoapMessageBuilder.TopLevelButton
			{
				Id = HPConstantes.WatchdocPullPrintTopLevelButtonId,
				Title = BuildLocalizedPropertyFromWML(Wml, "hp/toplevelbutton/title"),
				Description = BuildLocalizedPropertyFromWML(this.Wml, "hp/toplevelbutton/description"),
				RequestedPosition = 1,
				BrowserTarget = new HPSoapMessageBuilder.BrowserTarget
				{
					InitialPostQueryFormatString = null,
					WebApplication = new HPSoapMessageBuilder.WebResource()
					{
						Binding = HPSoapMessageBuilder.WebApplicationBinding.Plain,
						Uri = new Uri(device.BuildUriForJobs())
					}
				},
				Icon = pullPrintResourceBytes,
			};

			return pullprintButton;
		}

		/// <summary>
		/// Registers every supported reader as an owned accessory whose callback is the event
		/// notification endpoint. Each response overwrites the report and the loop stops at the
		/// first failure or fault, so the report keeps that failure. An empty list leaves the
		/// report in its initial failed state with an empty message.
		/// </summary>
		private async Task RegisterAccessories(HPDevice device, HPConfigurationReport report, CancellationToken ct)
		{
			Contract.NotNull(device, nameof(device));

			// ConfigureAwait(false) means the rest of this method may continue on a thread-pool
			// thread.
			var supportedAccessories = await GetSupportedAccesoriesAsync(device.HPSession.Context, this.QueueId, ct).ConfigureAwait(false);
			if (supportedAccessories == null)
			{
				report?.RegisterFailure("Could not find supported accessories...");
				return;
			}
			foreach (var accessory in supportedAccessories)
			{
				var registerOwnedAccessoryResponse = await device.SendSoapCommand(() => HPSoapMessageBuilder.RegisterOwnedAccessory(new HPSoapMessageBuilder.OwnedAccessoryRecord()
				{
					VendorId = accessory.VendorId,
					ProductId = accessory.ProductId,
					SerialNumber = accessory.SerialNumber,
					ServerContextId = "WATCHDOC",
					Callback = new HPSoapMessageBuilder.WebResourceWithTimeout()
					{
						Uri = new Uri(device.BuildUriForEventNotification()),
						Binding = HPSoapMessageBuilder.WebApplicationBinding.Soap12,
						ConnectionTimeout = 10,
						ResponseTimeout = 10
					},
				}), ct);
				report?.RegisterResultFromSoapRequest(registerOwnedAccessoryResponse);
				if (registerOwnedAccessoryResponse.HasFailed || registerOwnedAccessoryResponse.HasFaulted)
				{
					break; //On Sort au premier probleme...
				}
			}
		}

		/// <summary>
		/// Mirror of RegisterAccessories: same source list, one unregister call per reader,
		/// stopping at the first failure or fault; an empty list also leaves the report failed.
		/// </summary>
		private async Task UnregisterAccessories(HPDevice device, HPConfigurationReport report, CancellationToken ct)
		{
			Contract.NotNull(device, nameof(device));

			var supportedAccessories = await GetSupportedAccesoriesAsync(device.HPSession.Context, this.QueueId, ct).ConfigureAwait(false);
			if (supportedAccessories == null)
			{
				report?.RegisterFailure("Could not find supported accessories...");
				return;
			}
			foreach (var accessory in supportedAccessories)
			{
				var unregisterOwnedAccessoryResponse = await device.SendSoapCommand(() => HPSoapMessageBuilder.UnregisterAccessory(accessory), ct);
				report?.RegisterResultFromSoapRequest(unregisterOwnedAccessoryResponse);
				if (unregisterOwnedAccessoryResponse.HasFailed || unregisterOwnedAccessoryResponse.HasFaulted)
				{
					break; //On Sort au premier probleme...
				}
			}
		}

		/// <summary>
		/// Checks only counts, not which readers are registered: owning fewer records than
		/// supported readers fails, for example "(2/3)" with three supported and two owned, while
		/// owning more passes. Then every owned record must call back to the event notification
		/// URI.
		/// </summary>
		private async Task CheckAccessories(HPDevice device, HPConfigurationReport report, CancellationToken ct)
		{
			Contract.NotNull(device, nameof(device));

			var currentConfigOwnedAccessories = await HPSoapMessageParser.EnumerateOwnedAccessoryRecords(device, ct);
			if (currentConfigOwnedAccessories == null || currentConfigOwnedAccessories.Count == 0)
			{
				report?.RegisterFailure("No owned accessory record found.");
				return;
			}

			var supportedAccessories = await GetSupportedAccesoriesAsync(device.HPSession.Context, this.QueueId, ct).ConfigureAwait(false);
			if (supportedAccessories.Count > currentConfigOwnedAccessories.Count)
			{
				report?.RegisterFailure($"Not all readers are registered as owned accessories ({currentConfigOwnedAccessories.Count}/{supportedAccessories.Count})");
				return;
			}

			var targetCallback = new Uri(device.BuildUriForEventNotification());
			foreach (var ar in currentConfigOwnedAccessories)
			{
				if (ar.Callback.Uri != targetCallback)
				{
					report?.RegisterFailure($"Reader {ar.VendorId}/{ar.ProductId} does not use correct callback URI : uses {ar.Callback.Uri}, should be {targetCallback}");
					return;
				}
			}

			report?.RegisterSuccess();
		}

		/// <summary>
		/// A per-queue list stored in the JSON queue database under
		/// "&lt;queueId&gt;:AccessoriesSupported" takes precedence; without a database or an entry,
		/// the list embedded in the assembly is used. Only the dictionary values are kept, and a
		/// null deserialization result gives null.
		/// </summary>
		private async Task<List<HPSoapMessageBuilder.Accessory>> GetSupportedAccesoriesAsync(WatchdocContext context, string queueId, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(queueId, nameof(queueId));

			if (context.JsonDbQueues != null)
			{
				var dbData = await context.JsonDbQueues
					.GetAsync<Dictionary<string, HPSoapMessageBuilder.Accessory>>($"{queueId}:AccessoriesSupported", ct)
					.ConfigureAwait(false);

				if (dbData != null) return dbData.Values.ToList();
			}

			var jsonData = ReadResource("Renvolia.Watchdoc.SpoolMonitor.WES.HP.HPAccessoriesSupported.json");
			var acc = CrystalJson.Deserialize<Dictionary<string, HPSoapMessageBuilder.Accessory>>(jsonData);
			return acc?.Values.ToList();
		}

		/// <summary>
		/// Level 2 with page-level data integrity is exactly what CheckJobAccounting requires.
		/// </summary>
		public async Task SetJobAccounting(HPDevice device, HPConfigurationReport report, CancellationToken ct)
		{
			Contract.NotNull(device, nameof(device));

			var jobAccountingSetServiceDefaults = await device.SendSoapCommand(() => HPSoapMessageBuilder.JobAccountingSetServiceDefaults(new HPSoapMessageBuilder.JobAccountingServiceDefaults()
			{
				Level = HPSoapMessageBuilder.JobAccountingLevel.Level2,
				DataIntegrityLevel = HPSoapMessageBuilder.JobAccountingDataIntegrityLevel.Page //Build a new job with multiple copies for each page
			}), ct);
			report?.RegisterResultFromSoapRequest(jobAccountingSetServiceDefaults);
		}
		
		/// <summary>
		/// Writes level 1 with job-level integrity, which the check would report as a wrong level.
		/// </summary>
		public async Task UnsetJobAccounting(HPDevice device, HPConfigurationReport report, CancellationToken ct)
		{
			Contract.NotNull(device, nameof(device));

			var jobAccountingSetServiceDefaults = await device.SendSoapCommand(() => HPSoapMessageBuilder.JobAccountingSetServiceDefaults(new HPSoapMessageBuilder.JobAccountingServiceDefaults()
			{
				Level = HPSoapMessageBuilder.JobAccountingLevel.Level1,
				DataIntegrityLevel = HPSoapMessageBuilder.JobAccountingDataIntegrityLevel.Job
			}), ct);
			report?.RegisterResultFromSoapRequest(jobAccountingSetServiceDefaults);
		}

		public async Task CheckJobAccounting(HPDevice device, HPConfigurationReport report, CancellationToken ct)
		{
			Contract.NotNull(device, nameof(device));

			// Level is tested before data integrity, so a device wrong on both reports only the
			// level.
			var currentServiceDefaults = await HPSoapMessageParser.JobAccountingGetServiceDefaults(device, ct);
			if (currentServiceDefaults.Level != HPSoapMessageBuilder.JobAccountingLevel.Level2)
			{
				var wrongJobAccountingLevelMessage = $"Wrong job accounting level : expected {HPSoapMessageBuilder.JobAccountingLevel.Level2}, found {currentServiceDefaults.Level}";
				report?.RegisterFailure(wrongJobAccountingLevelMessage);
				return;
			}

			if (currentServiceDefaults.DataIntegrityLevel != HPSoapMessageBuilder.JobAccountingDataIntegrityLevel.Page)
			{
				report?.RegisterFailure($"Wrong job accounting data integrity level : expected {HPSoapMessageBuilder.JobAccountingDataIntegrityLevel.Page}, found {currentServiceDefaults.DataIntegrityLevel}");
				return;
			}

			report?.RegisterSuccess();
		}

		private async Task SubscribeToAccounting(HPDevice device, HPConfigurationReport report, CancellationToken ct)
		{
			Contract.NotNull(device, nameof(device));

			//Je supprime les anciennes pour ne pas accumuler...
			await JobAccountingUnsubscribeAll(device, ct);
			
			// The callback is the same event notification URI used by the accessories, and
			// CheckAccountingSubscriptions compares against it; the cookie value is fixed.
			var subscribeResult = await device.SendSoapCommand(() => HPSoapMessageBuilder.JobAccountingSubscribe(new HPSoapMessageBuilder.JobAccountingSubscription
			{
				Callback = new Uri(device.BuildUriForEventNotification()),
				EventCookie = "WATCHDOC",
				DeliveryMode = HPSoapMessageBuilder.WseDeliveryMode.Push,
			}), ct);

			report?.RegisterResultFromSoapRequest(subscribeResult);
		}

		private async Task UnsubscribeFromAccounting(HPDevice device, HPConfigurationReport report, CancellationToken ct)
		{
			Contract.NotNull(device, nameof(device));

			// Succeeds when no unsubscribe call reported failure, including when there were no
			// subscriptions at all.
			var subscriptionRemoved = await this.JobAccountingUnsubscribeAll(device, ct);
			if (subscriptionRemoved)
			{
				report?.RegisterSuccess();
				return;
			}

			report?.RegisterFailure("Unsbuscribe all failed!");
		}

		/// <summary>
		/// Passes only when exactly one subscription exists and its callback equals the event
		/// notification URI; two or more fail with their count.
		/// </summary>
		private async Task CheckAccountingSubscriptions(HPDevice device, HPConfigurationReport report, CancellationToken ct)
		{
			var subscriptionsList = await HPSoapMessageParser.JobAccountingSubscriptionList(device, ct);
			if (subscriptionsList.Count == 0)
			{
				report?.RegisterFailure("No accounting subscription found.");
				return;
			}

			if (subscriptionsList.Count > 1)
			{
				report?.RegisterFailure("More than one accounting subscription found : " + subscriptionsList.Count);
				return;
			}

			var subscription = subscriptionsList[0];
			var targetCallback = new Uri(device.BuildUriForEventNotification());
			if (subscription.Callback != targetCallback)
			{
				report?.RegisterFailure($"JobAccounting does not use correct callback URI : uses {subscription.Callback}, should be {targetCallback}");
				return;
			}

			report?.RegisterSuccess();
		}

		/// <summary>
		/// Lists the current subscriptions and sends one unsubscribe per identifier, continuing
		/// after failures. The result turns false only when a response has HasFailed set; an empty
		/// or null list returns true.
		/// </summary>
		private async Task<bool> JobAccountingUnsubscribeAll(HPDevice device, CancellationToken ct)
		{
			Contract.NotNull(device, nameof(device));

			var currentSubs = await HPSoapMessageParser.JobAccountingSubscriptionList(device, ct);
			bool result = true;
			if (currentSubs != null && currentSubs.Count > 0)
			{
				foreach (var jobAccountingSubscription in currentSubs)
				{
					var unsubscribeResult = await device.SendSoapCommand(() => HPSoapMessageBuilder.JobAccountingUnsubscribe(jobAccountingSubscription.Identifier), ct);

					if (unsubscribeResult.HasFailed)
						result = false;
				}
			}
			return result;
		}

		/// <summary>
		/// Remove certificate with the expected subject.
		/// If certSubject is empty we will use the expected watchdoc certificate
		/// </summary>
		public async Task<HPConfigurationReport> RemoveExistingServerCertificates(HPDevice device, HPConfigurationReport report, CancellationToken ct, string certSubject = null)
		{
			Contract.NotNull(device, nameof(device));
			Contract.NotNull(report, nameof(report));

			// The server certificate is loaded only when no subject is given; an exception while
			// loading it ends the method with a failed report.
			if (string.IsNullOrEmpty(certSubject))
			{
				try
				{
					var cert = GetServerCertificate(device.Context);
					certSubject = cert.Subject;
				}
				catch (Exception ex)
				{
					report?.RegisterFailure("Failed to get server certificate : " + ex.Message);
					return report;
				}
			}

			// A failed export, or one with no result message, yields an empty list, so the method
			// then returns a successful report without removing anything.
			var currentCertificates = await ExportCertificates(device, ct);
			report.RegisterSuccess();
			// Every exported certificate whose Subject equals the subject exactly (ordinal) is
			// removed, and each removal overwrites the report. With no match, the report is
			// returned as a success.
			foreach (var x509cert in currentCertificates)
			{
				if (x509cert.Subject == certSubject)
				{
					await this.RemoveCertificate(device, report, x509cert, ct);
				}
			}

			return report;
		}

		/// <summary>
		/// Asks the device for its installed certificates and decodes each Certificate node of the
		/// response from base64; a node that is not valid base64 or not a certificate throws out of
		/// the method.
		/// </summary>
		public async Task<List<X509Certificate2>> ExportCertificates(HPDevice device, CancellationToken ct)
		{
			Contract.NotNull(device, nameof(device));

			var exportCertResponse = await device.SendSoapCommand(HPSoapMessageBuilder.ExportCertificates, ct);

			if (exportCertResponse.HasFailed || exportCertResponse.ResultMessage == null)
				return new List<X509Certificate2>();

			var certificates = new List<X509Certificate2>();
			var certificateNodes = exportCertResponse.ResultMessage.BodyNode.SelectNodes("cert:ExportCertificatesResponse/cert:ExportCertificatesResult/cert:Certificate", HPSoapMessageBuilder.OXPdNamespaces);
			if (certificateNodes != null)
			{
				foreach (XmlNode certificateNode in certificateNodes)
				{
					var certBytes = Convert.FromBase64String(certificateNode.InnerText);
					certificates.Add(new X509Certificate2(certBytes));
				}
			}

			return certificates;
		}

		/// <summary>
		/// Exports the server certificate as X509ContentType.Cert, which holds the public
		/// certificate only, and sends it as base64 broken into 76-character lines. Failure to load
		/// or export the certificate is logged and returned as a failed report without contacting
		/// the device.
		/// </summary>
		public async Task<HPConfigurationReport> ImportCertificate(HPDevice device, HPConfigurationReport report, CancellationToken ct)
		{
			Contract.NotNull(device, nameof(device));
			Contract.NotNull(report, nameof(report));

			byte[] certBytes;
			try
			{
				var certificate = this.GetServerCertificate(device.HPSession.Context);
				certBytes = certificate.Export(X509ContentType.Cert);
			}
			catch (Exception ex)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("error while exporting web certificate...", ex);
				}
				report.RegisterFailure(ex.Message);
				return report;
			}

			var importCertResponse = await device.SendSoapCommand(() => HPSoapMessageBuilder.ImportCertificate(Convert.ToBase64String(certBytes, Base64FormattingOptions.InsertLineBreaks)), ct);
			report.RegisterResultFromSoapRequest(importCertResponse);
			return report;
		}

		/// <summary>
		/// Reads the certificate id from "web/ssl-certificate", finds the certificate element with
		/// that id, and loads its base64 content with the password held in its "key" attribute. Any
		/// missing piece (id, element, password or content) returns null.
		/// </summary>
		private X509Certificate2 GetServerCertificate(WatchdocContext context)
		{
			Contract.NotNull(context, nameof(context));

			var certificateId = context.ConfigDsp.GetString("web/ssl-certificate", null);
			if (certificateId == null)
			{
				return null;
			}

			var certificateNode = context.ConfigCertificates.SelectSingleNode($"certificate[@id=\"{certificateId}\"]");
			if (certificateNode == null)
			{
				return null;
			}

			var keystorePassword = KTL.GetAttribute(certificateNode, "key");
			var certificateAsString = certificateNode.InnerText;
			if (string.IsNullOrEmpty(keystorePassword) || string.IsNullOrEmpty(certificateAsString))
			{
				return null;
			}

			var certBytes = Convert.FromBase64String(certificateAsString);
			return new X509Certificate2(certBytes, keystorePassword);
		}

		/// <summary>
		/// Loads the current server certificate and delegates to the removal overload; an exception
		/// while loading becomes a failure returned as an already completed task.
		/// </summary>
		public Task<HPConfigurationReport> RemoveCertificate(HPDevice device, HPConfigurationReport report, CancellationToken ct)
		{
			Contract.NotNull(device, nameof(device));
			Contract.NotNull(report, nameof(report));

			X509Certificate2 cert = null;
			try
			{
				cert = GetServerCertificate(device.HPSession.Context);
			}
			catch (Exception ex)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("error while exporting web certificate...", ex);
				}
				report.RegisterFailure(ex.Message);
				return Task.FromResult(report);
			}
			return this.RemoveCertificate(device, report, cert, ct);
		}

		public async Task<HPConfigurationReport> RemoveCertificate(HPDevice device, HPConfigurationReport report, X509Certificate2 cert, CancellationToken ct)
		{
			Contract.NotNull(device, nameof(device));
			Contract.NotNull(report, nameof(report));
			Contract.NotNull(cert, nameof(cert));
			
			// Only the public certificate is exported; the device is asked to remove the
			// certificate matching this encoding.
			var certBytes = cert.Export(X509ContentType.Cert);
			var removeCertificateResponse = await device.SendSoapCommand(() => HPSoapMessageBuilder.RemoveCertificate(Convert.ToBase64String(certBytes, Base64FormattingOptions.InsertLineBreaks)), ct);
			report.RegisterResultFromSoapRequest(removeCertificateResponse);
			return report;
		}

		private void RegisterLastAction(ConfigNode configNode, string lastActionName)
		{
			// Stores the action name with the local time; SaveLater defers writing the
			// configuration.
			configNode.SetString($"{CONFIGURATEUR_XPATH}/last-action", lastActionName);
			configNode.SetDate($"{CONFIGURATEUR_XPATH}/last-action-date", DateTime.Now);
			Config.SaveLater();
		}

		private void RegisterConfigurationReports(ConfigNode configNode, List<HPConfigurationReport> configurationReports)
		{
			// The modules node is emptied first, so only the reports of the latest run are kept.
			var modulesNode = configNode.GetOrCreateNode($"{CONFIGURATEUR_XPATH}", "modules");
			modulesNode.RemoveAll();
			foreach (var cr in configurationReports)
			{
				// Each report becomes a module element with its name as id and a "true" or "false"
				// success attribute; the error text is added only on failure.
				var moduleElmt = modulesNode.OwnerDocument?.CreateElement("module");
				moduleElmt?.SetAttribute("id", cr.Module);
				moduleElmt?.SetAttribute("success", cr.Success ? "true" : "false");

				if (!cr.Success && moduleElmt != null)
				{
					moduleElmt.InnerText = XmlEncoder.Encode(cr.ErrorMessage);
				}
				if (moduleElmt != null)
				{
					modulesNode.AppendChild(moduleElmt);
				}
			}
			Config.SaveLater();
		}
		
		private HPSoapMessageBuilder.LocalizedProperty BuildLocalizedPropertyFromWML(HPWmlHelper wmlHelper, string key)
		{
			// Adds one localized string for each supported language pack that defines the key;
			// packs without it are skipped, so the value list can be empty.
			var localizedProperty = new HPSoapMessageBuilder.LocalizedProperty()
			{
				Values = new List<HPSoapMessageBuilder.LocalizedString>()
			};
			foreach (var languagePack in wmlHelper.SupportedLanguagePacks)
			{
				if (languagePack.WmlDictionary.ContainsKey(key))
				{
					var locPackName = new HPSoapMessageBuilder.LocalizedString()
					{
						Code = languagePack.CurrentCultureInfo,
						Value = languagePack.GetMessage(key),
					};
					localizedProperty.Values.Add(locPackName);
				}
			}
			return localizedProperty;
		}

		private byte[] ReadResource(string resourceName)
		{
			try
			{
				// Resources are looked up in the assembly that contains this class, by their full
				// manifest name.
				var assembly = Assembly.GetAssembly(typeof(HPDeviceConfigurator));
				using (System.IO.Stream ressourceStream = assembly.GetManifestResourceStream(resourceName))
				{
					if (ressourceStream == null)
					{
						return null;
					}

					// A missing resource returns null, and any exception while reading is
					// swallowed and also returns null, so callers only ever see bytes or null.
					var byteStream = new byte[ressourceStream.Length];
					ressourceStream.Read(byteStream, 0, (int) ressourceStream.Length);
					return byteStream;
				}
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Filled by DetectScreenType and read by the icon selection of the button builders; these
		/// are fields rather than properties because TryGetValue writes to them as out arguments.
		/// </summary>
		protected class DeviceConfiguration
		{
			public string LookAndFeel;
			public string ButtonIconHeight;
			public string IconFormats;
		}

		/// <summary>
		/// Result of one configuration step. A new report counts as failed with an empty message,
		/// and every Register call overwrites Success and ErrorMessage, so the last call decides
		/// the outcome.
		/// </summary>
		public class HPConfigurationReport
		{
			public HPConfigurationReport(string moduleName, string queueId)
			{
				this.Module = moduleName;
				this.Success = false;
				this.ErrorMessage = string.Empty;
				this.ConfigurationDetails = new StringBuilder(256);
				this.QueueId = queueId;
			}

			public string Module { get; private set; }
			public bool Success { get; private set; }
			public string ErrorMessage { get; private set; }
			public string QueueId { get; }
			public StringBuilder ConfigurationDetails { get; private set; }

			public void RegisterSuccess()
			{
				this.Success = true;
				this.ErrorMessage = string.Empty;
				if (Sioux.IsDebug)
				{
					Sioux.Debug($"Queue[{this.QueueId}] install module {this.Module} success!");
				}
			}

			/// <summary>
			/// A null message is stored as an empty string, so RegisterConfigurationReports never
			/// writes a null text.
			/// </summary>
			public void RegisterFailure(string errorMessage)
			{
				this.Success = false;
				this.ErrorMessage = errorMessage ?? string.Empty;
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"Queue[{this.QueueId}] install module {this.Module} has failed with : {this.ErrorMessage}");
				}
			}

			/// <summary>
			/// A SOAP fault takes precedence over HasFailed; a fault gives a message built from its
			/// code, subcode and reason text, and a response with neither counts as a success.
			/// </summary>
			public void RegisterResultFromSoapRequest(SoapRequest soapRequest)
			{
				if (soapRequest.ResultFault != null)
				{
					this.Success = false;
					this.ErrorMessage = $"Code={soapRequest.ResultFault.FaultCode} / SubCode={soapRequest.ResultFault.Subcode} / Reason={soapRequest.ResultFault.ReasonText}";
					if (Sioux.IsWarning)
					{
						Sioux.Warning($"Queue[{this.QueueId}] install module {this.Module} has failed with : {this.ErrorMessage}");
					}
				}
				else if (soapRequest.HasFailed)
				{
					this.Success = false;
					this.ErrorMessage = "HasFailed TODO: Why?";
					if (Sioux.IsWarning)
					{
						Sioux.Warning($"Queue[{this.QueueId}] install module {this.Module} has failed with : {this.ErrorMessage}");
					}

				}
				else
				{
					this.Success = true;
					if (Sioux.IsDebug)
					{
						Sioux.Debug($"Queue[{this.QueueId}] install module {this.Module} success!");
					}

				}
			}
		}
	}
}
