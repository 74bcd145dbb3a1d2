/*
 * Keeps one event subscription for a queue alive against a SOAP endpoint, holding its id and
 * expiration in memory and passing each change after construction to the persist callback.
 * CheckSubscription is the periodic entry point. When a known subscription has under two hours
 * left, it queries the subscription status, and if the reported lifetime exceeds an hour it only
 * pushes the stored expiration forward; otherwise it falls through to Subscribe. Subscribe first
 * tries RenewSubscription and creates new subscriptions only when renewal fails. Lifetimes arrive
 * as duration strings and are turned into NodaTime durations by ParseSoapDuration.
 */
#nullable enable
namespace Renvolia.WES.Oki.sXP2
{
	using System;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Xml;
	using Renvolia.Web.Soap;
	using NodaTime;
	using NodaTime.Text;

	public class EventSubscriptionsManager
	{
		private static readonly Renvolia.Diagnostics.SiouxSink Sioux = new Renvolia.Diagnostics.SiouxSink("WES", "EventSubscriptionsManager");

		#region Constants...

		/// <summary>
		/// Lifetime requested on every subscribe and renew call, one day in ISO 8601 duration form.
		/// </summary>
		public const string ISO_8601_ONE_DAY = "P1D";

		public static readonly Duration ONE_HOUR = Duration.FromHours(1);

		#endregion
		
		#region Properties...
		
		/// <summary>Current Queue of the EventsManager</summary>
		public string QueueId { get; }
		public IClock Clock { get; }
		public Guid? LastSubscriptionId { get; private set; }
		public Instant? LastSubscriptionExpiration { get; private set; }
		public Action<Guid?, Instant?> PersistLastSubscription { get; }
		public OkisXP2SoapProcessor SoapProcessor { get; }
		#endregion

		/// <summary>
		/// Starts from the id and expiration the caller restored, without calling the persist
		/// callback; a null clock falls back to SystemClock.Instance.
		/// </summary>
		public EventSubscriptionsManager(string queueId, OkisXP2SoapProcessor soapProcessor, Action<Guid?, Instant?> persistSubscription, Guid? currentSubscriptionId, Instant? currentSubscriptionExpiration, IClock? clock = null)
		{
			this.QueueId = queueId;
			this.SoapProcessor = soapProcessor;
			this.PersistLastSubscription = persistSubscription;
			this.LastSubscriptionId = currentSubscriptionId;
			this.LastSubscriptionExpiration = currentSubscriptionExpiration;
			this.Clock = clock ?? SystemClock.Instance;
		}

		public async Task CheckSubscription(OkisXP2SessionHandler sessionHandler, CancellationToken ct)
		{
			bool needsSubscription = true;

			// A subscription with no id or no expiration leaves needsSubscription true, so
			// Subscribe runs.
			if (this.LastSubscriptionId.HasValue && this.LastSubscriptionExpiration.HasValue)
			{
				Duration? timeBeforeExpiration = this.LastSubscriptionExpiration - this.Clock.GetCurrentInstant();

				// Example: an expiration 90 minutes away gives 90 minutes, which is under two
				// hours, so the status is queried.
				if (timeBeforeExpiration < 2 * ONE_HOUR)
				{
					var renewResult = await this.SoapProcessor.GetSubscriptionStatus(this.LastSubscriptionId.Value, ct);
					if (!renewResult.HasFailed && renewResult.ResultMessage != null)
					{
						bool hasExpires = (bool) renewResult.ResultMessage.Method.expires;
						var expiresDuration = ParseSoapDuration(renewResult.ResultMessage.Method.expires);
						// The existing subscription is kept only if its reported lifetime is over
						// one hour, so "PT30M" (30 minutes) still leads to Subscribe; the new
						// expiration counts from now.
						if (hasExpires && expiresDuration > ONE_HOUR)
						{
							var newExpiration = this.Clock.GetCurrentInstant() + expiresDuration;
							this.PersistLastSubscription(this.LastSubscriptionId.Value, newExpiration);
							this.LastSubscriptionExpiration = (Instant?) newExpiration;
							needsSubscription = false;
						}
					}
				}
			}

			if (needsSubscription)
			{
				//renew failed, new need a new subscription
				await this.Subscribe(sessionHandler, ct);
			}
		}

		public async Task<bool> Subscribe(OkisXP2SessionHandler sessionHandler, CancellationToken ct)
		{
			if (this.LastSubscriptionId is not null)
			{
				if (await this.RenewSubscription(ct))
				{
					return true;
				}
			}

			// Both event types are subscribed on the same callback URL, but only the screen-lock
			// result is checked and supplies the stored id and expiration.
			string url = sessionHandler.BuildEventsUrl();
			var wfCompletionRequest = await this.SoapProcessor.SubscribeNotification(url, OkisXP2EventName.WorkflowCompletionEvent, ISO_8601_ONE_DAY, ct);
			var scrnLckRequest = await this.SoapProcessor.SubscribeNotification(url, OkisXP2EventName.ScreenLockRequestEvent, ISO_8601_ONE_DAY, ct);
			if (scrnLckRequest.HasFailed || scrnLckRequest.ResultMessage == null)
			{
				if(Sioux.IsWarning)
					Sioux.Warning($"Queue[{this.QueueId}] events subscription failed! could cause some WES malfunctions...");
				
				// State is cleared in memory and in storage, so the next check starts from a fresh
				// subscription.
				this.LastSubscriptionExpiration = null;
				this.LastSubscriptionId = null;
				this.PersistLastSubscription(null, null);
				return false;
			}

			string subscriptionId = scrnLckRequest.ResultMessage.Method.subscriptionId;
			string expiration = scrnLckRequest.ResultMessage.Method.expires;
			Instant expirationInstant = this.Clock.GetCurrentInstant().Plus(ParseSoapDuration(expiration));
			Guid subGuid;
			// The GUID is taken from the third colon-separated segment of the returned
			// subscription id.
			if (Guid.TryParse(subscriptionId.Split(':')[2], out subGuid))
			{
				this.LastSubscriptionExpiration = expirationInstant;
				this.LastSubscriptionId = subGuid;
				this.PersistLastSubscription(subGuid, expirationInstant);
				return true;
			}
			else
			{
				if(Sioux.IsWarning)
					Sioux.Warning($"Queue[{this.QueueId}] could not parse subscription id : {subscriptionId}...");
				
				this.LastSubscriptionExpiration = null;
				this.LastSubscriptionId = null;
				this.PersistLastSubscription(null, null);
				return false;
			}
		}

		/// <summary>
		/// A transport failure or a false result leaves the stored id and expiration untouched and
		/// returns false, letting Subscribe move on to a new subscription.
		/// </summary>
		public async Task<bool> RenewSubscription(CancellationToken ct)
		{
			if (!this.LastSubscriptionId.HasValue)
			{
				return false;
			}
			var result = await this.SoapProcessor.RenewSubscription(this.LastSubscriptionId.Value, ISO_8601_ONE_DAY, ct);
			if (result.HasFailed || result.ResultMessage == null)
			{
				if(Sioux.IsWarning)
					Sioux.Warning($"Queue[{this.QueueId}] error while renewing subscription, subscribing again...");
				
				return false;
			}

			if (!result.ResultMessage.Method.result)
			{
				if(Sioux.IsWarning)
					Sioux.Warning($"Queue[{this.QueueId}] renewSubscription failed...");
				
				return false;
			}

			string expiration = result.ResultMessage.Method.expires;
			// The expiration is measured from now using the lifetime the server granted, so "P1D"
			// gives now plus 24 hours.
			var expirationInstant = this.Clock.GetCurrentInstant().Plus(ParseSoapDuration(expiration));
			this.LastSubscriptionExpiration = expirationInstant;
			this.PersistLastSubscription(this.LastSubscriptionId.Value, expirationInstant);
			return true;
		}

		public async Task<bool> Unsubscribe(CancellationToken ct)
		{
			if (!this.LastSubscriptionId.HasValue)
			{
				return false;
			}
			var result = await this.SoapProcessor.Unsubscribe(this.LastSubscriptionId.Value, ct);
			// The id is cleared only on success, so a failed unsubscribe can be retried with the
			// same id.
			if (!result.HasFailed)
			{
				this.PersistLastSubscription(null, null);

				this.LastSubscriptionId = null;
				this.LastSubscriptionExpiration = null;
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Null or empty input gives zero. NodaTime's round-trip period pattern is tried first,
		/// then XmlConvert.ToTimeSpan, which throws FormatException on text it cannot read.
		/// </summary>
		public static Duration ParseSoapDuration(string soapDuration)
		{
			if (string.IsNullOrEmpty(soapDuration))
			{
				return Duration.Zero;
			}
			var pResult = PeriodPattern.Roundtrip.Parse(soapDuration);
			if (pResult.Success)
			{
				return pResult.Value.ToDuration();
			}

			var dResult = XmlConvert.ToTimeSpan(soapDuration);
			return Duration.FromTimeSpan(dResult);
		}
	}
}
