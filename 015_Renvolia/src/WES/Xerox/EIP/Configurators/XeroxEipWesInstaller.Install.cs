/*
 * Installs the print-release application on a Xerox device and returns a report of every recorded
 * step. The method checks the connection settings and then detects the device model. For no-auth
 * setups it only configures a push/pull print button. Otherwise it picks localized login texts and
 * hands off to an install routine for that model family. Every step writes into one shared report
 * list, which OnInstallAppEnd receives before each return that follows model detection.
 */
using System;
using System.Collections.Generic;
using System.Xml.XPath;

using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Renvolia.Globalization.Wml;
using Renvolia.Serialization.Json;
using Renvolia.Spooling;
using Renvolia.Threading.Tasks;

using Renvolia.WES.Java;
using Renvolia.WES.Models;


using Renvolia.Diagnostics.Contracts;

namespace Renvolia.WES.Xerox.EIP.Configurators
{
	public partial class XeroxEipWesInstaller : WesJavaDevice
	{
		/// <summary>
		/// Requires DeviceIp, Server, DeviceLogin, DevicePassword and either QueueId or Queue.Id.
		/// Failures inside the model-specific install are caught and turned into report entries.
		/// Failures during detection, the push/pull step or language-pack lookup propagate to the
		/// caller.
		/// </summary>
		public async Task<WesActionReport> InstallApplicationWithReportAsync(CancellationToken ct)
		{
			List<WesTaskReport> reports;
			WesActionReport r;

			// Falls back to Queue.Id only when QueueId is empty, and the contract check rejects
			// the call when both are empty.
			if (String.IsNullOrEmpty(this.QueueId))
			{ // use the old QueueId property, if any
				Contract.NotNullOrEmpty(this.Queue?.Id, "Queue.Id");
				this.QueueId = this.Queue?.Id;
			}
			Contract.NotNullOrEmpty(this.DeviceIp, "DeviceIp");
			Contract.NotNull(this.Server, "Server");
			Contract.NotNullOrEmpty(this.DeviceLogin, "DeviceLogin");
			Contract.NotNullOrEmpty(this.DevicePassword, "DevicePassword");

			this.OnBeforeInstallApp();

			// The same list instance is stored in the returned report, so entries added by later
			// steps appear in the result.
			reports = new List<WesTaskReport>();
			r = new WesActionReport
			{
				Action = WesActionType.Install,
				QueueId = this.QueueId,
				Reports = reports
			};

			// The report list is passed in so detection can record its own outcome. An Unknown
			// model ends the install as a failure without attempting any configuration.
			var model = await GetDeviceModel(reports, ct, false).ConfigureAwait(false);
			if (model == XeroxModels.Unknown)
			{
				this.OnInstallAppEnd(reports);
				r.IsSuccess = false;
				return r;
			}

			// Without authentication no login prompt is needed. Success then depends only on the
			// push/pull button setup.
			if (IsNoAuth)
			{
				bool pushPullSuccess = await PushPullPrintButton(reports, ct).ConfigureAwait(false);
				this.OnInstallAppEnd(reports);
				r.IsSuccess = pushPullSuccess;
				return r;
			}


			var lm = WmlMessages.GetResolver("wes");
			// Tries the instance culture first, then the default culture code, and fails only if
			// neither pack exists.
			var langPack = lm.GetLanguagePack(this.Culture) ?? lm.GetLanguagePack(WmlMessages.DefaultCultureCode);
			if (langPack is null) throw new InvalidOperationException("could not get langpack");

			string promptText;
			// Both flags select the combined prompt and card alone selects the card prompt. Every
			// other case, including neither flag set, falls through to the keyboard prompt.
			if (this.EnableCardLogin && this.EnableKeyboardLogin)
				promptText = langPack.GetMessage("xerox/login/prompt/both");
			else if (this.EnableCardLogin)
				promptText = langPack.GetMessage("xerox/login/prompt/card");
			else
				promptText = langPack.GetMessage("xerox/login/prompt/keyboard");

			var authTitle = langPack.GetMessage("xerox/login/title");

			// Stays false for unsupported models and for any exception thrown by an install
			// routine.
			bool isSuccess = false;
			try
			{
				switch (model)
				{
					case XeroxModels.Phaser36XX:
					{
						isSuccess = await Phaser36XXInstallAsync(
							authPrompt: promptText,
							authTitle: authTitle,
							reports,
							this.WesInstance.AuthByWatchdoc,
							ct).ConfigureAwait(false);
						break;
					}
					case XeroxModels.WC57XX:
					case XeroxModels.WC58XX:
					case XeroxModels.WC75XX:
					case XeroxModels.WC78XX:
					case XeroxModels.CQ89XX:
					case XeroxModels.CQ93XX:
					{
						isSuccess = await DiscoveryInstallAsync(
							authPrompt: promptText,
							authTitle: authTitle,
							this.m_securityConfig,
							reports,
							this.WesInstance.AuthByWatchdoc,
							this.WesInstance.CodeEnabled,
							ct).ConfigureAwait(false);
						break;
					}
					case XeroxModels.WC6400:
					{
						isSuccess = await Wc6400InstallAsync(
							authPrompt: promptText,
							authTitle: authTitle,
							this.m_securityConfig,
							reports,
							this.WesInstance.AuthByWatchdoc,
							ct).ConfigureAwait(false);
						break;
					}
					case XeroxModels.PRIMELINK:
					{
						isSuccess = await PrimeLinkInstallAsync(
							authPrompt: promptText,
							authTitle: authTitle,
							this.WesInstance.SslProtocols,
							this.m_securityConfig,
							reports,
							this.WesInstance.AuthByWatchdoc,
							this.WesInstance.CodeEnabled,
							ct).ConfigureAwait(false);
						break;
					}
					case XeroxModels.ALTALINK:
					{
						// Job retention comes from the instance configuration and defaults to 4320
						// when the key is absent.
						isSuccess = await AltaLinkInstallAsync(
							authPrompt: promptText,
							authTitle: authTitle,
							this.m_securityConfig,
							reports,
							this.WesInstance.AuthByWatchdoc,
							this.WesInstance.CodeEnabled,
							this.WesInstance.ConfigNode.GetInt("device/job-retention", 4320),
							ct).ConfigureAwait(false);
						break;
					}
					case XeroxModels.C550:
					{
						// Numeric prompt support is switched off in the queue configuration before
						// the Fuji-based install runs. This only happens when a Queue object
						// exists.
						if (this.Queue != null) this.Queue.ConfigNode.SetBoolean("netpod/wes/numericpromptsupported",false);
						isSuccess = await FujiInstallAsync(
							authPrompt: promptText,
							authTitle: authTitle,
							secureProtocols: this.WesInstance.SslProtocols,
							reports,
							ct,
							security: this.m_securityConfig,
							this.WesInstance.AuthByWatchdoc,
							model).ConfigureAwait(false);
						break;
					}
					case XeroxModels.WC53XX:
					case XeroxModels.WC71XX:
					case XeroxModels.C70:
					case XeroxModels.DC263EFI:
					{
						// Same queue setting and Fuji install as the C550 branch, applied to this
						// group of models.
						if (this.Queue != null) this.Queue.ConfigNode.SetBoolean("netpod/wes/numericpromptsupported",false);
						isSuccess = await FujiInstallAsync(
							authPrompt: promptText,
							authTitle: authTitle,
							secureProtocols: this.WesInstance.SslProtocols,
							reports,
							ct,
							security: this.m_securityConfig,
							this.WesInstance.AuthByWatchdoc,
							model).ConfigureAwait(false);
						break;
					}
					case XeroxModels.VERSALINK:
					{
						isSuccess = await VersalinkInstallAsync(
							authPrompt: promptText,
							authTitle: authTitle,
							this.WesInstance.SslProtocols,
							reports,
							this.m_securityConfig,
							this.WesInstance.AuthByWatchdoc,
							this.m_model,
							this.WesInstance.ConfigNode.GetInt("device/job-retention", 4320),
							ct).ConfigureAwait(false);
						break;
					}
					case XeroxModels.VERSALINK_NOSCAN:
					{
						isSuccess = await VersalinkNoScanInstallAsync(
							authPrompt: promptText,
							authTitle: authTitle,
							reports,
							this.m_securityConfig,
							ct).ConfigureAwait(false);
						break;
					}
					case XeroxModels.WC3615:
					case XeroxModels.WC3325:
					case XeroxModels.WC6605:
					{
						isSuccess = await XsaOnlyInstallAsync(
							authPrompt: promptText,
							authTitle: authTitle,
							this.WesInstance.SslProtocols,
							this.m_securityConfig,
							reports,
							this.WesInstance.AuthByWatchdoc,
							ct).ConfigureAwait(false);
						break;
					}
					case XeroxModels.WC4265:
					{
						// This writes to the shared security configuration object, so the services
						// locking mode persists on this instance after the call.
						this.m_securityConfig.Mode = EipSecurityConfig.LockingMode.services;
						isSuccess = await Wc4265InstallAsync(
							authPrompt: promptText,
							authTitle: authTitle,
							this.m_securityConfig,
							reports,
							this.WesInstance.AuthByWatchdoc,
							ct).ConfigureAwait(false);
						break;
					}
					default:
					{
						// Records the failure under the task name "install" and leaves isSuccess
						// false.
						reports.Add(new WesTaskReport() { Message = String.Format("Model {0} is not supported.", model), IsSuccess = false, TaskName = "install" });
						break;
					}
				}
			}
			catch (Exception ex)
			{
				// Cancellation exceptions are also caught here, so they end up as a failed report
				// entry instead of propagating. Logging happens only when error-level output is
				// enabled.
				reports.Add(new WesTaskReport { TaskName = "Unexpected error", Message = "an unexpected error occured : " + ex.Message, IsSuccess = false });
				if (Sioux.IsError)
					Sioux.Error("Error while installing on device " + this.DeviceIp + " / " + this.QueueId, ex);
			}
			finally
			{
				// Runs whether the dispatch succeeded, failed or threw, so the end hook always
				// sees the final report list for this branch.
				this.OnInstallAppEnd(reports);
			}

			r.IsSuccess = isSuccess;
			return r;
		}
	}
}
