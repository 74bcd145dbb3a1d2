/*
 * Checks and edits how an Open Platform device is set up to reach this server, using SOAP commands
 * sent through the device. One method reads the device's user-event subscriptions and checks that
 * the required events are sent to this server's dispatch URL. Other methods read the device's
 * application environment settings, build the expected settings, and either write them and read
 * them back to confirm, or only compare them. The last method writes back the current settings
 * minus any trusted server or application entry that points at this server. Every method returns
 * an ActionResult rather than throwing on a device-side failure.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Tools;
using Renvolia.Web.Soap;
using Renvolia.WES.OpenPlatform.SoapManagement;
using Renvolia.Web;
using JetBrains.Annotations;

namespace Renvolia.WES.OpenPlatform
{

	public partial class OpenPlatformInstaller
	{

		private async Task<ActionResult> CheckEventRegistrations(OpenPlatformDevice dev, [NotNull] WesLogger logger, string queueId, string brand, string serverAddress, int port, bool isSecure, bool isMds, CancellationToken ct)
		{
			// These events must all be found on a subscription aimed at this server. Each match
			// removes its event, so whatever is left at the end is missing.
			var events = new HashSet<UserEventNames>()
			{
				UserEventNames.LogIn,
				UserEventNames.LogOut,
				UserEventNames.AuthenticationError,
			};
			
			// With isMds set there are four required events instead of three.
			if (isMds)
				events.Add(UserEventNames.CardReading);

			// The brand picks the dispatch controller. It has to match exactly, and any other
			// value falls back to the second controller.
			var controller = brand == "Toshiba" ? "ToshibaV1UserEventDispatch" : "OkiV1UserEventDispatch";
			var url = KTL.FormatHttpUrl(serverAddress, isSecure, port, OpenPlatformHelper.MvcApp.GenerateActionUrl(controller, "OPEvtCtrlWithId", new {queueId, controller}));
			
			var soapRequest = await dev.SendSoapCommand(logger, (osmb, t) => osmb.GetAllUserEventSubscriptionInfo(t), ct);

			// A failed call and an empty reply are reported the same way, using the SOAP error
			// text if there is one.
			if (!soapRequest.HasResult || soapRequest.HasFailed || soapRequest.ResultMessage == null)
			{
				return new ActionResult()
				{
					Name = "Check event subscriptions",
					MessageKey = soapRequest.Error?.Message ?? "Could not retrieve event subscriptions",
					Status = ActionStatus.Failure
				};
			}
			
			// The reply is read through dynamic binding, so a missing element shows up only at run
			// time, when the member is accessed.
			dynamic subs = soapRequest.ResultMessage.Method;

			if (subs.EventListSubscriptionInfo != null)
			{
				foreach (var subscription in subs.EventListSubscriptionInfo)
				{
					var exists = false;
					// A subscription counts only if one of its delivery addresses is exactly the
					// URL built above. Entries aimed at other servers are skipped.
					foreach (string address in subscription.SubscriptionInfo.AddressList.Address)
					{
						if (address == url)
						{
							exists = true;
							break;
						}
					}

					if (exists)
					{
						foreach (string eventName in subscription.EventNameList.EventName)
						{
							// Event names that do not parse into the enum are ignored. For
							// example, with isMds set and one matching subscription listing LogIn
							// and LogOut, AuthenticationError and CardReading remain and the
							// result is Failure.
							if (Enum.TryParse(eventName, out UserEventNames name) && events.Contains(name))
							{
								events.Remove(name);
							}

							if (events.Count == 0)
								break;
						}

						if (events.Count == 0)
							break;
					}
				}
			}
			
			return new ActionResult()
			{
				Name = "Check event subscriptions",
				MessageKey = events.Count == 0 ? null : "Missing subscriptions for events " + string.Join(" ,", events),
				Status = events.Count == 0 ? ActionStatus.Success : ActionStatus.Failure
			};
		}

		private async Task<ActionResult> SetApplicationEnvSettings(OpenPlatformDevice dev, [NotNull] WesLogger logger, string queueId, string appName, string serverAddress, int port, bool ssl, bool isMds, HardKeys hardKey, string wesUIVersion, CancellationToken ct)
		{
			Contract.NotNull(dev, nameof(dev));
			Contract.NotNullOrEmpty(queueId, nameof(queueId));
			Contract.NotNullOrEmpty(serverAddress, nameof(serverAddress));

			// Cancellation is checked before anything is sent to the device.
			if (ct.IsCancellationRequested)
				ct.ThrowIfCancellationRequested();

			var envSettings = await SoapMessageParser.GetApplicationEnvironmentSetting(dev, logger, ct);

			// This drops empty entries and entries whose path or query contains another scheme, so
			// the merged list passed on does not carry them.
			if (envSettings?.TrustedServerList != null)
				envSettings.TrustedServerList = envSettings.TrustedServerList.Where(url => !string.IsNullOrEmpty(url) && new Uri(url).PathAndQuery.IndexOf("://", StringComparison.Ordinal) < 0).ToList();

			// The expected settings are built on top of the current ones. A non-empty consequences
			// string stops the install before anything is written.
			var commandEnvSettings = GetInstallEnvironmentSettings(serverAddress, port, ssl, queueId, appName, hardKey, isMds, wesUIVersion, out string consequences, envSettings);

			if (!string.IsNullOrEmpty(consequences))
			{
				return new ActionResult()
				{
					MessageKey = consequences,
					Status = ActionStatus.Failure,
					Name = "Set environment settings"
				};
			}
			
			var soapRequest = await dev.SendSoapCommand(logger, (osmb, t) => osmb.SetApplicationEnvironmentSetting(t, commandEnvSettings), ct);

			if (soapRequest.HasFailed || soapRequest.HasFaulted)
			{
				return new ActionResult()
				{
					MessageKey = soapRequest.Error?.Message,
					Status = ActionStatus.Failure,
					Name = "Set environment settings"
				};
			}

			// The settings are read back after writing, so success means the device actually kept
			// the values and not just that the call was accepted.
			envSettings = await SoapMessageParser.GetApplicationEnvironmentSetting(dev, logger, ct);
			bool isValid = CheckEnvSettings(commandEnvSettings, envSettings, out string message);

			return new ActionResult()
			{
				Status = isValid ? ActionStatus.Success : ActionStatus.Failure,
				MessageKey = message,
				Name = "Set environment settings"
			};
		}

		private async Task<ActionResult> CheckEnvSettings([NotNull] OpenPlatformDevice dev, WesLogger logger, string queueId, string appName, string serverAddress, int port, bool ssl, bool isMds, HardKeys hardKey, string wesUIVersion, CancellationToken ct)
		{
			Contract.NotNull(dev, nameof(dev));
			Contract.NotNullOrEmpty(queueId, nameof(queueId));
			Contract.NotNullOrEmpty(serverAddress, nameof(serverAddress));

			if (ct.IsCancellationRequested)
				ct.ThrowIfCancellationRequested();

			var curEnv = await SoapMessageParser.GetApplicationEnvironmentSetting(dev, logger, ct);
			// Passing null builds the expected settings alone, with nothing merged from the
			// device.
			var expectedEnv = GetInstallEnvironmentSettings(serverAddress, port, ssl, queueId, appName, hardKey, isMds, wesUIVersion, out string _, null);
			var isValid = CheckEnvSettings(expectedEnv, curEnv, out string message);

			return new ActionResult()
			{
				Status = isValid ? ActionStatus.Success : ActionStatus.Failure,
				MessageKey = message,
				Name = "Set environment settings"
			};
		}

		// report missing settings if any
		private bool CheckEnvSettings(ApplicationEnvironmentSetting target, ApplicationEnvironmentSetting current, out string message)
		{
			// Checks run in a fixed order: home page, EWB history, trusted servers, then
			// applications. The first mismatch sets the message and returns false.
			Contract.NotNull(target, nameof(target));
			Contract.NotNull(current, nameof(current));

			message = null;
			if (target.HomePage != current.HomePage)
			{
				message = "Wrong home page";
				return false;
			}

			if (target.EnableEWBHistory != current.EnableEWBHistory)
			{
				message = "Invalid EWB history status";
				return false;
			}

			// Only presence matters here, so extra servers on the device are allowed. For example,
			// target {a, b} against current {a} gives "Missing b in trusted server list".
			var curSrvUrls = current.TrustedServerList?.ToHashSet() ?? new HashSet<string>();
			foreach (string srvUrl in target.TrustedServerList)
			{
				if (!curSrvUrls.Contains(srvUrl))
				{
					message = "Missing " + srvUrl + " in trusted server list";
					return false;
				}
			}

			var curApps = new Dictionary<string, ApplicationNameAddress>();
			// make sure url addresses and reachable urls exist
			if (current.URLList != null && current.URLList.Count > 0)
			{
				foreach (ApplicationNameAddress app in current.URLList)
				{
					// Device applications are indexed by address, and a later duplicate address
					// overwrites an earlier one.
					curApps[app.Address] = app;
				}
			}

			foreach (ApplicationNameAddress app in target.URLList)
			{
				if (!curApps.TryGetValue(app.Address, out ApplicationNameAddress currentApp))
				{
					message = "Missing " + app.Name + " from applications";
					return false;
				}

				if (app.Address != currentApp.Address)
				{
					message = "Addresses dont match for app " + app.Name;
					return false;
				}
			}

			// On success the message reports the device's bootup URL instead of staying null.
			message = "Device will athenticate at " + current.BootupURL;
			return true;
		}

		private async Task<ActionResult> RemoveApplicationEnvSettings(OpenPlatformDevice dev, [NotNull] WesLogger logger, string queueId, string serverAddress, int port, bool ssl, string wesUIVersion, CancellationToken ct)
		{
			Contract.NotNull(dev, nameof(dev));
			
			var envSettings = await SoapMessageParser.GetApplicationEnvironmentSetting(dev, logger, ct);
			var urls = new List<string>();
			var apps = new List<ApplicationNameAddress>();

			if (envSettings != null)
			{
				if (envSettings.TrustedServerList != null)
				{
					// This server's base URL is built with no action path, and only exact string
					// matches are removed.
					string currentSrvUri = KTL.FormatHttpUrl(serverAddress, ssl, port, null);
					urls.AddRange(envSettings.TrustedServerList.Where(uri => uri != currentSrvUri));
				}

				if (envSettings.URLList != null)
				{
					// The V3 UI uses a different action and passes the queue id as deviceId. Any
					// other version uses the older action keyed by queueId.
					string controllerAction = wesUIVersion == "V3" ? OpenPlatformHelper.MvcApp.GenerateActionUrl("Choice", "OpenPlatformWeb30", new { deviceId = queueId }) : OpenPlatformHelper.MvcApp.GenerateActionUrl("Choice", "OpenPlatformWeb20", new { queueId });
					var currentAppUri = KTL.FormatHttpUrl(serverAddress, ssl, port, controllerAction);
					apps.AddRange(envSettings.URLList.Where(app => app.Address != currentAppUri));
				}
			}
			
			// All remaining entries are written back together with a blank home page and history
			// and proxy PAC turned off. If the settings could not be read, both lists are empty.
			var commandEnvSettings = new ApplicationEnvironmentSetting()
			{
				HomePage = "", 
				EnableEWBHistory = false,
				ProxyPacEnable = false,
				URLList = apps,
				TrustedServerList = urls
			};

			var soapRequest = await dev.SendSoapCommand(logger, (osmb, t) => osmb.SetApplicationEnvironmentSetting(t, commandEnvSettings), ct);

			return new ActionResult()
			{
				Name = "Application environment settings",
				Status = soapRequest.HasFailed || soapRequest.HasFaulted ? ActionStatus.Failure : ActionStatus.Success,
				MessageKey = soapRequest.Error?.Message
			};
		}
	}
}
