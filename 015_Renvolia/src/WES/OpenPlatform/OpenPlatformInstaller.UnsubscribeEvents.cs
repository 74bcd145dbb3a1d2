/*
 * Removes from one device every user, device and workflow event subscription whose listener
 * address contains a given server address. Each category follows the same pattern. A SOAP query
 * lists the device's subscriptions, the matching entries are collected with their parsed event
 * names, and then one unsubscribe command is sent for each collected entry. The three categories
 * run in a fixed order and share one response variable. A failed or empty query only skips its own
 * category.
 */
using Renvolia.Serialization.Json;
using Renvolia.Threading.Tasks;
using System;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.WES.OpenPlatform.SoapManagement;
using Renvolia.Web.Soap;
using System.Collections.Generic;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Runtime;
using System.Collections.Immutable;
using System.Threading.Channels;
using System.Reactive.Linq;
using Renvolia.Text;

namespace Renvolia.WES.OpenPlatform
{
	public partial class OpenPlatformInstaller
	{

		#region UnsubscribeEvents...

		/// <summary>
		/// Supprime les abonnements sur un serveur en tant que cible EventSink pour les évenements périphérique/workflow/utilisateur
		/// </summary>
		/// <param name="dev">Périphérique sur lequel vont être effectués les changements</param>
		/// <param name="logger"></param>
		/// <param name="serverAddress">Adresse du serveur à supprimer des abonnements</param>
		/// <param name="ct"></param>
		/// <returns>Résultat de l'action</returns>
		private async Task<ActionResult> UnsubscribeEvents(OpenPlatformDevice dev, WesLogger logger, string serverAddress, CancellationToken ct)
		{
			Contract.NotNull(dev, nameof(dev));
			// An empty address is rejected here because string.Contains with an empty argument
			// returns true, which would select every subscription on the device.
			Contract.NotNullOrEmpty(serverAddress, nameof(serverAddress));

			// remove "user event" subscriptions
			var response = await dev.SendSoapCommand(logger, (osmb, token) => osmb.GetAllUserEventSubscriptionInfo(token), ct);
			// A query with no result, a failure flag or no message is skipped without an error, so
			// the device and workflow passes still run.
			if (response.HasResult && !response.HasFailed && response.ResultMessage != null)
			{
				var validSubscriptions = new List<EventListSubscriptionInfo<UserEventNames>>();
				var subscriptions = response.ResultMessage.Method.EventListSubscriptionInfo;
				// The device may return no subscription list at all; nothing is then unsubscribed
				// for this category.
				if (subscriptions != null)
				{
					foreach (var subscriptionList in subscriptions)
					{
						bool addressSubscription = false;
						string sbsAddress = null;
						foreach (var address in subscriptionList.SubscriptionInfo.AddressList.Address)
						{
							var serverAddr = (string)address;
							// This is a substring match, so a host part given by the caller
							// matches a full listener URL that contains it. Only the first
							// matching address of an entry is kept.
							if (serverAddr.Contains(serverAddress))
							{
								addressSubscription = true;
								sbsAddress = serverAddr;
								break; // break this foreach since we found the address we were looking for
							}
						}

						if (addressSubscription)
						{
							var nameList = new List<UserEventNames>();
							foreach (var eventName in subscriptionList.EventNameList.EventName)
							{
								var evName = (string)eventName;
								// Event names that the builder cannot parse into the enum are
								// dropped without notice. If none parse, the entry is still queued
								// with an empty name array.
								if (OpenPlatformSoapMessageBuilder.TryParse(evName, out UserEventNames name))
								{
									nameList.Add(name);
								}
							}

							// The stored address is the full one reported by the device, not the
							// caller's serverAddress, so the unsubscribe request names the
							// listener as the device registered it.
							validSubscriptions.Add(new EventListSubscriptionInfo<UserEventNames>(sbsAddress, nameList.ToArray()));
						}
					}
				}

				foreach (var sbs in validSubscriptions)
				{
					// Each matching entry gets its own command, awaited in turn. The responses are
					// discarded, so a rejected unsubscribe neither stops the remaining ones nor
					// changes the method's result.
					await dev.SendSoapCommand(logger, (osmb, token) => osmb.UnsubscribeUserEvent(token, sbs), ct);
				}
			}

			// remove "device event" subscriptions
			response = await dev.SendSoapCommand(logger, (osmb, token) => osmb.GetAllDeviceEventSubscriptionInfo(token), ct);
			// Same filtering as the user-event pass, with DeviceEventNames as the parsed type and
			// UnsubscribeDeviceEvent as the removal command.
			if (response.HasResult && !response.HasFailed && response.ResultMessage != null)
			{
				var validSubscriptions = new List<EventListSubscriptionInfo<DeviceEventNames>>();
				var subscriptions = response.ResultMessage.Method.EventListSubscriptionInfo;
				if (subscriptions != null)
				{
					foreach (var subscriptionList in subscriptions)
					{
						bool addressSubscription = false;
						string sbsAddress = null;
						foreach (var address in subscriptionList.SubscriptionInfo.AddressList.Address)
						{
							var serverAddr = (string)address;
							if (serverAddr.Contains(serverAddress))
							{
								addressSubscription = true;
								sbsAddress = serverAddr;
								break; // break this foreach since we found the address we were looking for
							}
						}

						if (addressSubscription)
						{
							var nameList = new List<DeviceEventNames>();
							foreach (var eventName in subscriptionList.EventNameList.EventName)
							{
								var evName = (string)eventName;
								if (OpenPlatformSoapMessageBuilder.TryParse(evName, out DeviceEventNames name))
								{
									nameList.Add(name);
								}
							}

							validSubscriptions.Add(new EventListSubscriptionInfo<DeviceEventNames>(sbsAddress, nameList.ToArray()));
						}
					}
				}

				foreach (var sbs in validSubscriptions)
				{
					await dev.SendSoapCommand(logger, (osmb, token) => osmb.UnsubscribeDeviceEvent(token, sbs), ct);
				}
			}

			// remove "workflow event" subscriptions
			response = await dev.SendSoapCommand(logger, (osmb, token) => osmb.GetAllWorkflowEventSubscriptionInfo(token), ct);
			// Same filtering again, for WorkflowEventNames and UnsubscribeWorkflowEvent.
			if (response.HasResult && !response.HasFailed && response.ResultMessage != null)
			{
				var validSubscriptions = new List<EventListSubscriptionInfo<WorkflowEventNames>>();
				var subscriptions = response.ResultMessage.Method.EventListSubscriptionInfo;
				if (subscriptions != null)
				{
					foreach (var subscriptionList in subscriptions)
					{
						bool addressSubscription = false;
						string sbsAddress = null;
						foreach (var address in subscriptionList.SubscriptionInfo.AddressList.Address)
						{
							var serverAddr = (string)address;
							if (serverAddr.Contains(serverAddress))
							{
								addressSubscription = true;
								sbsAddress = serverAddr;
								break; // break this foreach since we found the address we were looking for
							}
						}

						if (addressSubscription)
						{
							var nameList = new List<WorkflowEventNames>();
							foreach (var eventName in subscriptionList.EventNameList.EventName)
							{
								var evName = (string)eventName;
								if (OpenPlatformSoapMessageBuilder.TryParse(evName, out WorkflowEventNames name))
								{
									nameList.Add(name);
								}
							}

							validSubscriptions.Add(new EventListSubscriptionInfo<WorkflowEventNames>(sbsAddress, nameList.ToArray()));
						}
					}
				}

				foreach (var sbs in validSubscriptions)
				{
					await dev.SendSoapCommand(logger, (osmb, token) => osmb.UnsubscribeWorkflowEvent(token, sbs), ct);
				}
			}

			// Success is reported even when every query or unsubscribe failed. Only an exception
			// ends the method another way.
			return new ActionResult
			{
				Status = ActionStatus.Success,
				Name = "Event subscriptions",
			};
		}

		#endregion

	}

}
