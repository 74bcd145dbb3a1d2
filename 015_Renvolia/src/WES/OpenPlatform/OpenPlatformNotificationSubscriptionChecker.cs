/*
 * Keeps a device's event-notification subscriptions in line with the callback addresses this
 * session expects. For each of three event groups (device, user, workflow), it builds one required
 * entry per event, asks the device for all its current subscriptions, and marks each entry to
 * subscribe, renew or leave alone, collecting foreign callback addresses to drop. It then sends
 * the matching SOAP subscribe, renew and unsubscribe commands. The groups run one after another,
 * and each does its read before any writes.
 */
using Renvolia.Tools;
using Renvolia.WES.OpenPlatform.SoapManagement;
using Renvolia.Web.Soap;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Renvolia.WES.OpenPlatform
{
	/// <summary>
	/// Built once per session and device; all state it reads comes through the session handler, so
	/// a check reflects the session's current configuration.
	/// </summary>
	public class OpenPlatformNotificationSubscriptionChecker
	{
		/// <summary>
		/// Target of every SOAP command sent by this checker.
		/// </summary>
		private readonly OpenPlatformDevice Device;

		/// <summary>
		/// Source of the instance, context, queue, queue id, logger and MDS mode used to build
		/// callback addresses and choose dispatchers.
		/// </summary>
		private readonly OpenPlatformSessionHandler WesSession;

		/// <summary>
		/// Shortcuts that read through to the session on every access rather than caching values at
		/// construction.
		/// </summary>
		protected Renvolia.Watchdoc.Instances.WesInstance Instance => WesSession.WesInstance;

		protected Renvolia.Watchdoc.SpoolMonitor.WatchdocContext Watchdoc => WesSession.Context;

		protected Renvolia.Watchdoc.Queues.JobQueue Queue => WesSession.Queue;

		protected string QueueId => WesSession.QueueId;

		public OpenPlatformNotificationSubscriptionChecker(OpenPlatformSessionHandler session, OpenPlatformDevice device)
		{
			Device = device;
			WesSession = session;
		}

		/// <summary>
		/// Awaits device, user and workflow checks in sequence, so an exception in one group stops
		/// the later groups from running.
		/// </summary>
		public async Task Check(int renewSubscriptionIfLessInHours, CancellationToken cancellationToken)
		{
			await CheckNotificationSubscriptionsForDeviceEvents(renewSubscriptionIfLessInHours, cancellationToken);
			await CheckNotificationSubscriptionsForUserEvents(renewSubscriptionIfLessInHours, cancellationToken);
			await CheckNotificationSubscriptionsForWorkflowEvents(renewSubscriptionIfLessInHours, cancellationToken);
		}

		/// <summary>
		/// Device group: a single PowerStatus entry, reconciled against what
		/// GetAllDeviceEventSubscriptionInfo reports.
		/// </summary>
		private async Task CheckNotificationSubscriptionsForDeviceEvents(int renewSubscriptionIfLessInHours, CancellationToken ct)
		{
			// The session type picks the Toshiba or Oki dispatch controller; any other handler
			// type gets the Oki one.
			var dispatcher = WesSession is OpenPlatformSessionHandlerToshiba ? "ToshibaV1DeviceEventDispatch" : "OkiV1DeviceEventDispatch";
			bool useSSL = Instance.ConfigNode.GetBoolean("device/ssl/web-ui", false);
			// Uses the public port of the first HTTP endpoint whose Secure flag matches the web-ui
			// SSL setting, falling back to 5753 for SSL or 5754 otherwise when none matches.
			var port = Watchdoc.HttpServer.EndPoints.FirstOrDefault(ep => useSSL ? ep.Secure : !ep.Secure)?.PublicPort ?? (useSSL ? 5753 : 5754);

			// Every entry starts as NeedToSubscribe with an empty unsubscribe list, and its
			// callback URI embeds QueueId so notifications route back to this queue.
			var subscriptionsRequired = new List<NotificationSubscriptionRequired<DeviceEventNames>>
			{
				new NotificationSubscriptionRequired<DeviceEventNames> {
					EventName = DeviceEventNames.PowerStatus,
					CallbackUri = Instance.ServerAddress.FormatHttpUrl(useSSL, port, OpenPlatformHelper.MvcApp.GenerateActionUrl(dispatcher, "OPEvtCtrlWithId", new { id = QueueId, controller = dispatcher }))
				}
			};

			SoapRequest response = await Device.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.GetAllDeviceEventSubscriptionInfo(t), ct);
			// Must run before the loop below, because it is what clears NeedToSubscribe or sets
			// NeedToRenew on the entries.
			Compute(renewSubscriptionIfLessInHours, subscriptionsRequired, response.ResultMessage);

			foreach (var subscriptionRequired in subscriptionsRequired)
			{
				EventListSubscriptionInfo<DeviceEventNames> subscription = new EventListSubscriptionInfo<DeviceEventNames>(subscriptionRequired.CallbackUri, new DeviceEventNames[] { subscriptionRequired.EventName });

				// Subscribe takes precedence, so an entry never gets both a subscribe and a renew
				// in one pass.
				if (subscriptionRequired.NeedToSubscribe)
				{
					var requestEventSubscriptionMessage = await Device.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.SubscribeDeviceEvent(t, subscription), ct);
				}
				else if (subscriptionRequired.NeedToRenew)
				{
					var requestEventSubscriptionMessage = await Device.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.RenewDeviceEventSubscription(t, subscription), ct);
				}

				// Runs whether or not a subscribe or renew was sent, issuing one unsubscribe per
				// collected URI, each for this entry's event only.
				if (subscriptionRequired.CallbacksUriToUnsubscribe.Count > 0)
				{
					foreach (var callbackUriToUnsubscribe in subscriptionRequired.CallbacksUriToUnsubscribe)
					{
						EventListSubscriptionInfo<DeviceEventNames> unsubscription = new EventListSubscriptionInfo<DeviceEventNames>(callbackUriToUnsubscribe, new DeviceEventNames[] { subscriptionRequired.EventName });
						var requestEventSubscriptionMessage = await Device.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.UnsubscribeDeviceEvent(t, unsubscription), ct);
					}
				}
			}
		}

		/// <summary>
		/// Same flow as the device group, for LogIn, LogOut, AuthenticationError and,
		/// conditionally, CardReading.
		/// </summary>
		private async Task CheckNotificationSubscriptionsForUserEvents(int renewSubscriptionIfLessInHours, CancellationToken cancellationToken)
		{
			var dispatcher = WesSession is OpenPlatformSessionHandlerToshiba ? "ToshibaV1UserEventDispatch" : "OkiV1UserEventDispatch";
			bool useSSL = Instance.ConfigNode.GetBoolean("device/ssl/web-ui", false);
			var port = Watchdoc.HttpServer.EndPoints.FirstOrDefault(ep => useSSL ? ep.Secure : !ep.Secure)?.PublicPort ?? (useSSL ? 5753 : 5754);

			var subscriptionsRequired = new List<NotificationSubscriptionRequired<UserEventNames>>
			{
				new NotificationSubscriptionRequired<UserEventNames> {
					EventName = UserEventNames.LogIn,
					CallbackUri = Instance.ServerAddress.FormatHttpUrl(useSSL, port, OpenPlatformHelper.MvcApp.GenerateActionUrl(dispatcher, "OPEvtCtrlWithId", new { id = QueueId, controller = dispatcher }))
				},

				new NotificationSubscriptionRequired<UserEventNames> {
					EventName = UserEventNames.LogOut,
					CallbackUri = Instance.ServerAddress.FormatHttpUrl(useSSL, port, OpenPlatformHelper.MvcApp.GenerateActionUrl(dispatcher, "OPEvtCtrlWithId", new { id = QueueId, controller = dispatcher }))
				},

				new NotificationSubscriptionRequired<UserEventNames> {
					EventName = UserEventNames.AuthenticationError,
					CallbackUri = Instance.ServerAddress.FormatHttpUrl(useSSL, port, OpenPlatformHelper.MvcApp.GenerateActionUrl(dispatcher, "OPEvtCtrlWithId", new { id = QueueId, controller = dispatcher }))
				}
			};
			// Card-reading notifications are requested only when the session is in MDS mode and
			// card authentication is enabled on the instance.
			if (WesSession.IsMDSMode && Instance.AuthCardEnabled)
			{
				subscriptionsRequired.Add(new NotificationSubscriptionRequired<UserEventNames>
				{
					EventName = UserEventNames.CardReading,
					CallbackUri = Instance.ServerAddress.FormatHttpUrl(useSSL, port, OpenPlatformHelper.MvcApp.GenerateActionUrl(dispatcher, "OPEvtCtrlWithId", new { id = QueueId, controller = dispatcher }))
				}
				);
			}

			SoapRequest response = await Device.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.GetAllUserEventSubscriptionInfo(t), cancellationToken);
			Compute(renewSubscriptionIfLessInHours, subscriptionsRequired, response.ResultMessage);

			foreach (var subscriptionRequired in subscriptionsRequired)
			{
				EventListSubscriptionInfo<UserEventNames> subscription = new EventListSubscriptionInfo<UserEventNames>(subscriptionRequired.CallbackUri, new UserEventNames[] { subscriptionRequired.EventName });

				if (subscriptionRequired.NeedToSubscribe)
				{
					var requestEventSubscriptionMessage = await Device.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.SubscribeUserEvent(t, subscription), cancellationToken);
				}
				else if (subscriptionRequired.NeedToRenew)
				{
					var requestEventSubscriptionMessage = await Device.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.RenewUserEventSubscription(t, subscription), cancellationToken);
				}

				if (subscriptionRequired.CallbacksUriToUnsubscribe.Count > 0)
				{
					foreach (var callbackUriToUnsubscribe in subscriptionRequired.CallbacksUriToUnsubscribe)
					{
						EventListSubscriptionInfo<UserEventNames> unsubscription = new EventListSubscriptionInfo<UserEventNames>(callbackUriToUnsubscribe, new UserEventNames[] { subscriptionRequired.EventName });
						var requestEventSubscriptionMessage = await Device.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.UnsubscribeUserEvent(t, unsubscription), cancellationToken);
					}
				}
			}
		}

		/// <summary>
		/// Same flow again, for the Ready, Complete, Pause and Suspend workflow events.
		/// </summary>
		private async Task CheckNotificationSubscriptionsForWorkflowEvents(int renewSubscriptionIfLessInHours, CancellationToken cancellationToken)
		{
			var dispatcher = WesSession is OpenPlatformSessionHandlerToshiba ? "ToshibaV1WorkflowEventDispatch" : "OkiV1WorkflowEventDispatch";
			bool useSSL = Instance.ConfigNode.GetBoolean("device/ssl/web-ui", false);
			var port = Watchdoc.HttpServer.EndPoints.FirstOrDefault(ep => useSSL ? ep.Secure : !ep.Secure)?.PublicPort ?? (useSSL ? 5753 : 5754);

			var subscriptionsRequired = new List<NotificationSubscriptionRequired<WorkflowEventNames>>
			{
				new NotificationSubscriptionRequired<WorkflowEventNames> {
					EventName = WorkflowEventNames.Ready,
					CallbackUri = Instance.ServerAddress.FormatHttpUrl(useSSL, port, OpenPlatformHelper.MvcApp.GenerateActionUrl(dispatcher, "OPEvtCtrlWithId", new { id = QueueId, controller = dispatcher }))
				},

				new NotificationSubscriptionRequired<WorkflowEventNames> {
					EventName = WorkflowEventNames.Complete,
					CallbackUri = Instance.ServerAddress.FormatHttpUrl(useSSL, port, OpenPlatformHelper.MvcApp.GenerateActionUrl(dispatcher, "OPEvtCtrlWithId", new { id = QueueId, controller = dispatcher }))
				},

				new NotificationSubscriptionRequired<WorkflowEventNames> {
					EventName = WorkflowEventNames.Pause,
					CallbackUri = Instance.ServerAddress.FormatHttpUrl(useSSL, port, OpenPlatformHelper.MvcApp.GenerateActionUrl(dispatcher, "OPEvtCtrlWithId", new { id = QueueId, controller = dispatcher }))
				},

				new NotificationSubscriptionRequired<WorkflowEventNames> {
					EventName = WorkflowEventNames.Suspend,
					CallbackUri = Instance.ServerAddress.FormatHttpUrl(useSSL, port, OpenPlatformHelper.MvcApp.GenerateActionUrl(dispatcher, "OPEvtCtrlWithId", new { id = QueueId, controller = dispatcher }))
				}
			};

			SoapRequest response = await Device.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.GetAllWorkflowEventSubscriptionInfo(t), cancellationToken);
			Compute(renewSubscriptionIfLessInHours, subscriptionsRequired, response.ResultMessage);

			foreach (var subscriptionRequired in subscriptionsRequired)
			{
				EventListSubscriptionInfo<WorkflowEventNames> subscription = new EventListSubscriptionInfo<WorkflowEventNames>(subscriptionRequired.CallbackUri, new WorkflowEventNames[] { subscriptionRequired.EventName });

				if (subscriptionRequired.NeedToSubscribe)
				{
					var requestEventSubscriptionMessage = await Device.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.SubscribeWorkflowEvent(t, subscription), cancellationToken);
				}
				else if (subscriptionRequired.NeedToRenew)
				{
					var requestEventSubscriptionMessage = await Device.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.RenewWorkflowEventSubscription(t, subscription), cancellationToken);
				}

				if (subscriptionRequired.CallbacksUriToUnsubscribe.Count > 0)
				{
					foreach (var callbackUriToUnsubscribe in subscriptionRequired.CallbacksUriToUnsubscribe)
					{
						EventListSubscriptionInfo<WorkflowEventNames> unsubscription = new EventListSubscriptionInfo<WorkflowEventNames>(callbackUriToUnsubscribe, new WorkflowEventNames[] { subscriptionRequired.EventName });
						var requestEventSubscriptionMessage = await Device.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.UnsubscribeWorkflowEvent(t, unsubscription), cancellationToken);
					}
				}
			}
		}

		/// <summary>
		/// Feeds every subscription the device reports to every required entry, so each entry sees
		/// all subscriptions that contain its event.
		/// </summary>
		private void Compute<TEvent>(int renewSubscriptionIfLessInHours, List<NotificationSubscriptionRequired<TEvent>> subscriptionsRequired, SoapMessage getAllEventSubscriptionMessage) where TEvent : struct
		{
			// With no result message, the entries keep their defaults, and the caller then
			// subscribes every event and unsubscribes nothing.
			if (getAllEventSubscriptionMessage == null)
			{
				return;
			}
			var subscriptions = ParseEventSubscriptionInfo<TEvent>(getAllEventSubscriptionMessage);

			foreach (var subscription in subscriptions)
			{
				foreach (var subscriptionRequire in subscriptionsRequired)
				{
					subscriptionRequire.Compute(subscription, renewSubscriptionIfLessInHours);
				}
			}
		}

		/// <summary>
		/// Turns the device's subscription list into one details object per entry, holding its
		/// events, callback addresses and expiry.
		/// </summary>
		private List<NotificationSubscriptionDetails<TEvent>> ParseEventSubscriptionInfo<TEvent>(SoapMessage getAllEventSubscriptionMessage)
			where TEvent : struct
		{
			List<NotificationSubscriptionDetails<TEvent>> subscriptions = new List<NotificationSubscriptionDetails<TEvent>>();
			foreach (var subscriptionInfo in getAllEventSubscriptionMessage.Method.EventListSubscriptionInfo)
			{
				NotificationSubscriptionDetails<TEvent> subscription = new NotificationSubscriptionDetails<TEvent>
				{
					EventNames = new List<TEvent>(),
					CallbackUrls = new List<string>(),
				};
				foreach (string eventParsedResult in subscriptionInfo.EventNameList.EventName)
				{
					// Event names that do not parse as TEvent are dropped; an entry left with no
					// names is later ignored by ContainsEventName.
					if (Enum.TryParse(eventParsedResult, out TEvent eventName))
					{
						subscription.EventNames.Add(eventName);
					}
				}
				foreach (string callbackURIParsedResult in subscriptionInfo.SubscriptionInfo.AddressList.Address)
				{
					subscription.CallbackUrls.Add(callbackURIParsedResult);
				}
				subscription.ExpiryString = subscriptionInfo.SubscriptionInfo.Expiry;
				// If parsing fails, Expiry keeps default(DateTime), which is earlier than now, so
				// Compute treats that subscription as expired.
				if (OpenPlatformHelper.TryParseISO8601Duration(subscription.ExpiryString, out DateTime expiry))
				{
					subscription.Expiry = expiry;
				}

				subscriptions.Add(subscription);
			}
			return subscriptions;
		}


		/// <summary>
		/// Desired state for one event and callback URI, plus the decision reached after comparing
		/// it with the device's subscriptions.
		/// </summary>
		private class NotificationSubscriptionRequired<TEvent>
			where TEvent : struct
		{
			/// <summary>
			/// Defaults mean "not found yet": subscribe, don't renew, nothing to remove.
			/// </summary>
			public NotificationSubscriptionRequired()
			{
				NeedToSubscribe = true;
				NeedToRenew = false;
				CallbacksUriToUnsubscribe = new List<string>();
			}

			public TEvent EventName
			{
				get; set;
			}

			public string CallbackUri
			{
				get; set;
			}

			public bool NeedToSubscribe
			{
				get; private set;
			}

			public bool NeedToRenew
			{
				get; private set;
			}

			/// <summary>
			/// Not deduplicated; a foreign URI listed on several matching subscriptions is added,
			/// and later unsubscribed, once per listing.
			/// </summary>
			public List<string> CallbacksUriToUnsubscribe
			{
				get;
			}

			/// <summary>
			/// Called once per reported subscription; results accumulate across calls, and nothing
			/// here sets NeedToSubscribe back to true or NeedToRenew back to false.
			/// </summary>
			public void Compute(NotificationSubscriptionDetails<TEvent> subscription, double renewSubscriptionIfLessInHours)
			{
				// Subscriptions for other events are left untouched, including their callback
				// addresses.
				if (!this.ContainsEventName(subscription))
				{
					return;
				}

				var expectedCallbackUri = this.CallbackUri;
				foreach (var actualCallbackUri in subscription.CallbackUrls)
				{
					var cbUri = actualCallbackUri;
					// Callback addresses are compared ignoring case.
					if (String.Equals(cbUri, expectedCallbackUri, StringComparison.InvariantCultureIgnoreCase))
					{
						DateTime expiryCompareTime = DateTime.Now;
						// An expired matching subscription is skipped, so unless another matching
						// subscription is found, the entry still subscribes afresh.
						if (subscription.Expiry < expiryCompareTime)
						{
							continue;
						}

						// Example with a threshold of 24: an expiry 10 hours away gives 10 ≤ 24,
						// so renew; one 48 hours away falls to the else branch and nothing is
						// sent.
						if ((subscription.Expiry - DateTime.Now).TotalHours <= renewSubscriptionIfLessInHours)
						{
							this.NeedToSubscribe = false;
							this.NeedToRenew = true;
						}
						else
						{
							// Still valid beyond the threshold, so no subscribe is needed.
							this.NeedToSubscribe = false;
						}
					}
					else
					{
						// Any other address on a subscription for this event is queued for
						// unsubscription, including one that belongs to a different queue.
						this.CallbacksUriToUnsubscribe.Add(actualCallbackUri);
						continue;
					}
				}
			}

			private bool ContainsEventName(NotificationSubscriptionDetails<TEvent> subscription)
			{
				if (subscription.EventNames == null || subscription.EventNames.Count == 0)
				{
					return false;
				}

				// Matches with the enum's Equals on boxed values, so the event must equal this
				// entry's EventName exactly.
				return subscription.EventNames.Any((dnEvent) => this.EventName.Equals(dnEvent));
			}
		}

		/// <summary>
		/// Parsed view of one device subscription; Expiry holds the parsed value, and ExpiryString
		/// keeps the raw text even when parsing fails.
		/// </summary>
		private class NotificationSubscriptionDetails<TEvent>
			where TEvent : struct
		{
			public DateTime Expiry
			{
				get; set;
			}

			public string ExpiryString
			{
				get; set;
			}

			public List<TEvent> EventNames
			{
				get; set;
			}

			public List<string> CallbackUrls
			{
				get; set;
			}
		}
	}
}
