/*
 * Runs one device session for a print queue over SOAP. The constructor works out connection
 * settings, letting queue-level overrides win over instance configuration. It then builds one SOAP
 * processor and hands it to an event subscription manager and an accounting manager. Those two
 * managers write their state back to the queue configuration through callbacks. Ending a session
 * deletes the device's local user, checks the subscription, starts an accounting check and then
 * ends the session. It also builds the events, jobs and login URLs from the server address and the
 * HTTP endpoints.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Renvolia.Collections;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Serialization.Xml;
using Renvolia.Tools;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Printing;
using Renvolia.Watchdoc.Queues;
using Renvolia.Web.Hosting;

using NodaTime;

namespace Renvolia.WES.Oki.sXP2
{
	public class OkisXP2SessionHandler : WesDeviceSessionHandler
	{
		private static readonly SiouxSink Sioux = new SiouxSink(nameof(WES), nameof(OkisXP2SessionHandler));
		public static readonly Duration TEN_MINUTES = Duration.FromMinutes(10);
		public OkisXP2SoapProcessor SoapProcessor { get; }
		public EventSubscriptionsManager EventSubscriptionManager { get; }
		public OkiSxp2AccountingManager AccountingManager { get; }
		public Instant StartSession { get; set; }
		public IClock Clock { get; set; }

		public OkisXP2SessionHandler(JobQueue queue, string netPodId, OkisXP2WesInstance instance, IClock clock = null)
			: base(queue, netPodId, instance)
		{
			Clock = clock ?? SystemClock.Instance;

			// Restores the subscription saved by the callback below. A missing or unparsable id
			// leaves lastSubscriptionId null.
			var lastSubscriptionIdText = queue.ConfigNode.GetString("netpod/wes/last-subscription-id");
			Guid parsedId;
			Guid? lastSubscriptionId = null;
			if (Guid.TryParse(lastSubscriptionIdText, out parsedId))
			{
				lastSubscriptionId = parsedId;
			}

			var lastSubscriptionExpiration = queue.ConfigNode.GetString("netpod/wes/last-subscription-expiration").ToInstant();

			// Each "overrides/@..." flag decides the source: when it is set the queue's
			// "netpod/wes" value is used, otherwise the instance's device setting. Both default to
			// false.
			bool useSsl = queue.ConfigNode.GetBoolean("netpod/wes/overrides/@use-ssl", false) ? queue.ConfigNode.GetBoolean("netpod/wes/use-ssl", false) : instance.ConfigNode.GetBoolean("device/soap/usessl", false);
			// Only a fallback: it applies when neither source sets a port. For example, SSL on
			// with no configured port gives 443.
			int port = useSsl ? 443 : 80;
			int devicePort = queue.ConfigNode.GetBoolean("netpod/wes/overrides/@soap-port", false) ? queue.ConfigNode.GetInt("netpod/wes/soap-port", port) : instance.ConfigNode.GetInt("device/soap/mfpport", port);
			// Login and password are read inside a delegate, so the config lookups, including
			// decrypting the password, happen when the processor invokes it rather than here.
			this.SoapProcessor = new OkisXP2SoapProcessor(queue.IpAddress, devicePort, useSsl, "/sXP2/OutputManagement", queue.Id, () => KeyValuePair.Create<string, string>(queue.ConfigNode.GetBoolean("netpod/wes/overrides/@device-login", false) ? queue.ConfigNode.GetString("netpod/wes/device-login") : instance.ConfigNode.GetString("device/soap/login", string.Empty), queue.ConfigNode.GetBoolean("netpod/wes/overrides/@device-password", false) ? queue.ConfigNode.GetEncryptedString(Context.SecureConfig, "netpod/wes/device-password", string.Empty) : instance.ConfigNode.GetEncryptedString(Context.SecureConfig, "device/soap/password", string.Empty)), 5000, clock, Logger);
			// Persists the current subscription: a null id or expiration stores null, and the
			// expiration is written as yyyyMMddHHmmss, the form read back through ToInstant above.
			// SaveLater schedules the config write.
			this.EventSubscriptionManager = new EventSubscriptionsManager(queue.Id, this.SoapProcessor, delegate(Guid? id, Instant? expiration)
			{
				queue.ConfigNode.SetString("netpod/wes/last-subscription-id", (id != null) ? id.ToString() : null);
				queue.ConfigNode.SetString("netpod/wes/last-subscription-expiration", expiration?.ToString("yyyyMMddHHmmss", null));
				Config.SaveLater();
			}, lastSubscriptionId, lastSubscriptionExpiration, clock);
			// Starts from the last workflow id stored on the queue. The callback stores each new
			// id under the same key.
			this.AccountingManager = new OkiSxp2AccountingManager(Context, queue.Id, queue, SoapProcessor, queue.ConfigNode.GetString("netpod/wes/last-workflowId"), instance.WesAccounting, AddExternalLogAsync, delegate (string id)
			{
				queue.ConfigNode.SetString("netpod/wes/last-workflowId", id);
			});
		}

		public static OkisXP2SessionHandler CreateFromQueue(JobQueue queue, OkisXP2WesInstance instance)
		{
			Contract.NotNull(queue, "queue");

			return new OkisXP2SessionHandler(queue, queue.Id, instance);
		}

		/// <summary>
		/// Each of the first two steps has its own try block, so a non-fatal failure in one is only
		/// logged as a warning and the later steps still run. Fatal errors propagate.
		/// </summary>
		public async Task OnSessionEndAsync(CancellationToken ct)
		{
			try
			{
				await SoapProcessor.DeleteLocalUser(this.UserToken.Name, ct);
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Queue[" + QueueId + "] Delete local user failed with : " + ex.Message);
				}
			}

			try
			{
				await EventSubscriptionManager.CheckSubscription(this, ct);
			}
			catch (Exception ex2) when (!ex2.IsFatalError())
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Queue[" + QueueId + "] Check subscription status failed with : " + ex2.Message);
				}
			}

			Task accountingTask = AccountingManager.CheckAccounting(ct);
			await EndCurrentSessionAsync(ct);
		}

		public override InstanceType Type => InstanceType.WesOkisXP2;

		/// <summary>
		/// Counts as connected once LastAction holds any value other than DateTime.MinValue.
		/// </summary>
		public override bool IsDeviceConnected
		{
			get
			{
				if (LastAction == DateTime.MinValue)
				{
					return false;
				}
				return true;
			}
		}

		public override bool CanInitiateLogin => true;

		public override bool CanLimitFeatures => true;

		public string BuildEventsUrl()
		{
			GetServerCnxInfo(out var hostName, out var useSsl, out var port);
			var pathAndQuery = OkisXP2Helper.MvcApp.GenerateActionUrl("SubscriptionEndEvent", "sXP2EvtCtrl", new { queueId = this.QueueId });
			return KTL.FormatHttpUrl(hostName, useSsl, port, pathAndQuery);
		}
		public string BuildJobsUrl()
		{
			GetServerCnxInfo(out var hostName, out var useSsl, out var port);
			var pathAndQuery = OkisXP2Helper.MvcApp.GenerateActionUrl("Jobs", "OkiWeb20", new { QueueId = this.QueueId });
			return KTL.FormatHttpUrl(hostName, useSsl, port, pathAndQuery);
		}
		public string BuildLoginUrl()
		{
			GetServerCnxInfo(out var hostName, out var useSsl, out var port);
			var pathAndQuery = OkisXP2Helper.MvcApp.GenerateActionUrl("Login", "OkiWeb20", new { QueueId = this.QueueId });
			return KTL.FormatHttpUrl(hostName, useSsl, port, pathAndQuery);
		}
		/// <summary>
		/// SSL follows the queue override when it is set, otherwise the instance's
		/// "device/ssl/web-ui" flag rather than the SOAP setting. The port is the public port of
		/// the first endpoint whose Secure flag matches. With no match it is 5753 for SSL and 5754
		/// without.
		/// </summary>
		private void GetServerCnxInfo(out string hostName, out bool useSSL, out int port)
		{
			hostName = WesInstance.ServerAddress;
			useSSL = Queue.ConfigNode.GetBoolean("netpod/wes/overrides/@use-ssl", false) ? Queue.ConfigNode.GetBoolean("netpod/wes/use-ssl", false) : WesInstance.ConfigNode.GetBoolean("device/ssl/web-ui", false);
			port = (useSSL ? (Context.HttpServer.EndPoints.FirstOrDefault(ep => ep.Secure)?.PublicPort ?? 5753) : (Context.HttpServer.EndPoints.FirstOrDefault((IDspServerEndPoint ep) => !ep.Secure)?.PublicPort ?? 5754));
		}
	}
}
