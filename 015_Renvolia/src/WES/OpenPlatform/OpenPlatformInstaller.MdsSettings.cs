/*
 * Partial installer methods that switch MDS on or off on an OpenPlatform device over SOAP, check
 * its current state and subscribe the device's user and workflow events to this server. Every
 * method returns an ActionResult whose Name labels the step and whose Status and MessageKey report
 * the outcome, so a caller can run these as steps in order. OKI devices bypass the SOAP calls for
 * MDS changes, while other devices go through SoapMessageParser. Setting MDS can retry once after
 * changing energy-save settings when the device reports it is busy.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Configuration;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;
using Renvolia.Web.Hosting;
using Renvolia.Web.Soap;
using Renvolia.WES.OpenPlatform.SoapManagement;
using System.Net.Http;

namespace Renvolia.WES.OpenPlatform
{
	public partial class OpenPlatformInstaller
	{
		#region Private Methods Device Management...

		/// <summary>
		/// Set the MDS Settings of the Device
		/// </summary>
		/// <param name="dev"></param>
		/// <param name="logger"></param>
		/// <param name="enable">True if you need to set the MDS Settings. False otherwise</param>
		/// <param name="ct"></param>
		/// <returns></returns>
		private async Task<ActionResult> SetMdsSettings(OpenPlatformDevice dev, WesLogger logger, bool enable, CancellationToken ct)
		{
			Contract.NotNull(dev, nameof(dev));

			// OKI devices get no SOAP call here: asking to disable is reported as done, while
			// asking to enable is a failure.
			if (dev.IsOki)
			{
				if (enable)
				{
					return new ActionResult
					{
						Name = "MDS Settings",
						Status = ActionStatus.Failure,
						MessageKey = "trying to push MDS configuration on OKI device, probably brand configuration error..."
					};
				}

				return new ActionResult
				{
					Name = "MDS Settings",
					Status = ActionStatus.Success
				};
			}

			// The final boolean argument is passed as true on every call to this method in this
			// file.
			var response = await SoapMessageParser.SetMdsSettingAsync(dev, logger, enable, true, ct);
			if (response.HasFailed || response.HasFaulted)
			{
				// The fault code is null when the response has no fault body, which takes the
				// plain failure branch below.
				string code = response.ResultFault?.Detail.eBridgeServiceException.FaultType;
				// Only the busy fault is retried: the energy-save call passes 15 as its first
				// value with the other settings null, then a 20-second cancellable wait gives the
				// device time before the single retry.
				if (code == "ERR_EBS_DEVICE_BUSY")
				{ // the device is busy
					// we must disable Automatic Wake-Up delai at 15 seconds before retry the action
					await SoapMessageParser.SetEnergySaveSettings(
						dev,
						logger,
						15,
						null,
						null,
						null,
						ct);
					// waiting the effect of SetEnergySaveSettings actions
					await Task.Delay(TimeSpan.FromSeconds(20), ct);
				}
				else return new ActionResult
				{
					Name = "MDS Settings",
					Status = ActionStatus.Failure,
					MessageKey = response.Error?.Message
				};
				// retry the action
				response = await SoapMessageParser.SetMdsSettingAsync(dev, logger, enable, true, ct);
				// A retry that faults with a fault body fails the step, and a still-busy device
				// maps to the "openplatform/configurator/mds/busy" message key instead of the raw
				// error text.
				if (response.HasFaulted && response.ResultFault != null)
				{
					code = response.ResultFault.Detail.eBridgeServiceException.FaultType;
					string message = code == "ERR_EBS_DEVICE_BUSY" ? "openplatform/configurator/mds/busy" : response.Error?.Message;
					return new ActionResult
					{
						Name = "MDS Settings",
						Status = ActionStatus.Failure,
						MessageKey = message
					};
				}
			}

			// After enabling, the setting is read back, and the step fails without a message key
			// when the device does not confirm it as enabled.
			if (enable)
			{
				// Check result
				var getResponse = await SoapMessageParser.GetMdsSettingAsync(dev, logger, ct);
				if (!getResponse.ResultMessage?.Method.MDSSetting.Enable)
				{
					return new ActionResult
					{
						Name = "MDS Settings",
						Status = ActionStatus.Failure,
					};
				}
			}

			return new ActionResult
			{
				Name = "MDS Settings",
				Status = ActionStatus.Success
			};
		}

		/// <summary>
		/// Disables MDS with the same SOAP call as SetMdsSettings but without the busy retry or a
		/// read-back.
		/// </summary>
		private async Task<ActionResult> RemoveMDSSettings(OpenPlatformDevice dev, WesLogger logger, CancellationToken ct)
		{
			Contract.NotNull(dev, nameof(dev));

			// OKI devices are reported as successful without contacting the device.
			if (dev.IsOki)
			{
				return new ActionResult
				{
					MessageKey = null,
					Name = $"Set MDS settings",
					Status = ActionStatus.Success
				};
			}

			// The step fails when the SOAP response failed or faulted, and the error message, if
			// any, is carried as the message key either way.
			var response = await SoapMessageParser.SetMdsSettingAsync(dev, logger, false, true, ct);
			return new ActionResult
			{
				MessageKey = response.Error?.Message,
				Name = $"Set MDS settings",
				Status = response.HasFailed || response.HasFaulted ? ActionStatus.Failure : ActionStatus.Success
			};
		}

		/// <summary>
		/// Compares the device's reported MDS state with the expected enable value, failing on a
		/// SOAP error, on a missing value or on a mismatch.
		/// </summary>
		private async Task<ActionResult> CheckMDSSettings(OpenPlatformDevice dev, WesLogger logger, bool enable, CancellationToken ct)
		{
			Contract.NotNull(dev, nameof(dev));
			var response = await SoapMessageParser.GetMdsSettingAsync(dev, logger, ct);
			if (response.HasFailed || response.HasFaulted) return new ActionResult
			{
				MessageKey = response.Error?.Message,
				Name = $"Check MDS settings",
				Status = ActionStatus.Failure
			};

			bool? mdsSetting = response.ResultMessage?.Method.MDSSetting.Enable;
			// A null value means the response carried no readable MDS setting.
			if (mdsSetting == null) return new ActionResult
			{
				MessageKey = $"Could not retrieve MDS settings",
				Name = $"Check MDS settings",
				Status = ActionStatus.Failure
			};

			if (mdsSetting.Value == enable) return new ActionResult
			{
				MessageKey = $"MDS settings is {(enable ? "enabled" : "disabled")}",
				Status = ActionStatus.Success,
				Name = $"Check MDS settings"
			};

			return new ActionResult
			{
				MessageKey = "MDS settings is " + (enable ? "enabled" : "disabled"),
				Status = ActionStatus.Failure,
				Name = $"Check MDS settings"
			};
		}

		/// <summary>
		/// Subscribes the device's user events and workflow events to a URL built from
		/// serverAddress, port and isSecure plus a controller action path carrying queueId;
		/// serverAddress and queueId must be non-empty.
		/// </summary>
		private async Task<ActionResult> RegisterEvents(OpenPlatformDevice dev, WesLogger logger, string queueId, string brand,
			string serverAddress, int port, bool isSecure, bool isMds, CancellationToken ct)
		{
			Contract.NotNull(dev, nameof(dev));

			Contract.NotNullOrEmpty(serverAddress, nameof(serverAddress));

			Contract.NotNullOrEmpty(queueId, nameof(queueId));

			// Assign the events to the server
			UserEventNames[] userEventNames;
			// Card-reading events are only subscribed when MDS is used; login, logout and
			// authentication-error events are always subscribed.
			if (isMds)
			{
				userEventNames = new[]
				{
					UserEventNames.CardReading,
					UserEventNames.LogIn,
					UserEventNames.LogOut,
					UserEventNames.AuthenticationError
				};
			}
			else
			{
				userEventNames = new[]
				{
					UserEventNames.LogIn,
					UserEventNames.LogOut,
					UserEventNames.AuthenticationError
				};
			}

			// Only the exact brand string "Toshiba" selects the Toshiba controller; any other
			// value, including null, selects the OKI one.
			string actionCtrlName = brand == "Toshiba" ? "ToshibaV1UserEventDispatch" : "OkiV1UserEventDispatch";
			var userResponse = await dev.SubscribeUserEvent(logger, userEventNames,
				serverAddress.FormatHttpUrl(isSecure, port,
					OpenPlatformHelper.MvcApp.GenerateActionUrl(actionCtrlName, "OPEvtCtrlWithId", new { id = queueId, c = actionCtrlName })), ct);

			// A failure whose reason text exactly matches the already-registered message is
			// treated as an existing subscription rather than an error.
			bool userAlreadyRegistered = userResponse.HasFailed &&
			                             userResponse.ResultFault?.ReasonText == "The event/address combination is already registered";
			bool hasError = !userAlreadyRegistered && userResponse.HasFailed;

			WorkflowEventNames[] workflowEventNames =
			{
				WorkflowEventNames.Ready,
				WorkflowEventNames.Complete,
				WorkflowEventNames.Pause,
				WorkflowEventNames.Suspend
			};

			actionCtrlName = brand == "Toshiba" ? "ToshibaV1WorkflowEventDispatch" : "OkiV1WorkflowEventDispatch";
			var workflowResponse = await dev.SubscribeWorkflowEvent(logger, workflowEventNames,
				serverAddress.FormatHttpUrl(isSecure, port,
					OpenPlatformHelper.MvcApp.GenerateActionUrl(actionCtrlName, "OPEvtCtrlWithId", new { id = queueId, c = actionCtrlName })), ct);
			bool workflowAlreadyRegistered = workflowResponse.HasFailed &&
			                                 workflowResponse.ResultFault?.ReasonText ==
			                                 "The event/address combination is already registered";
			// Errors from both subscriptions accumulate into one flag, so either one failing for
			// another reason sets it.
			hasError |= !workflowAlreadyRegistered && workflowResponse.HasFailed;

			// Because && binds tighter than ||, the result is Warn when user events were already
			// registered, or when workflow events were and no error occurred; e.g. both
			// subscriptions new gives Success, and a user subscription succeeding with a workflow
			// failure for another reason gives Failure.
			return new ActionResult
			{
				Name = "Register Events",
				Status = userAlreadyRegistered || workflowAlreadyRegistered && !hasError ? ActionStatus.Warn :
					(hasError ? ActionStatus.Failure : ActionStatus.Success),
				MessageKey = userAlreadyRegistered || workflowAlreadyRegistered && !hasError ? "Events are already registered to this server" : null
			};
		}

		#endregion
	}
}
