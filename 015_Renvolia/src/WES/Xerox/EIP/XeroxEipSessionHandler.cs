using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Networking;
using Renvolia.Serialization.Xml;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Queues;

namespace Renvolia.WES.Xerox.EIP
{
	using System.Security.Cryptography.X509Certificates;

	public sealed class XeroxEipSessionHandler : WesDeviceSessionHandler
	{
		#region Private Fields...

		private XeroxJbaMonitor m_jbaMonitor;

		#endregion

		#region Logging...

		private static readonly SiouxSink Sioux = new SiouxSink("WESXRX", "XeroxEipSessionHandler");

		#endregion

		/// <summary>Reads the type of this instance.</summary>
		/// <value>The type of this instance.</value>
		public override InstanceType Type { get { return InstanceType.WesXeroxEIP; } }

		/// <summary>Checks if the device is connected.</summary>
		/// <value>The bool value</value>
		public override bool IsDeviceConnected
		{
			get
			{
				// MinValue means no action has ever been recorded, so the device counts as
				// connected after its first contact.
				return this.LastAction != DateTime.MinValue;
			}
		}

		/// <summary>Determine if the device can initiate an HAL authentication</summary>
		/// <value>true if the device can initiate an HAL authentication, else false.</value>
		/// <remarks>
		/// DLL callbacks have no Sessions nor IP address, that's why this kind of property can possibly exist.
		/// Implementing an Instance that can't initiate its Login means it will need an external DLL to poll him.
		/// </remarks>
		public override bool CanInitiateLogin
		{
			get { return true; }
		}

		/// <summary>Determine if the device can limit the features when backup security is enabled</summary>
		/// <value>true if the device can limit its features, else false.</value>
		/// <remarks>
		/// Devices that cannot limit the features will block I/O jobs, mostly printing from the I/O queue.
		/// </remarks>
		public override bool CanLimitFeatures { get { return true; } }

		//NOTE: for EIP only
		public override bool IsBackupSecurityEnabled { get; } = true;

		public EipWesInstance WesInstance {
			get { return ((EipWesInstance) base.WesInstance); }
		}

		#region Constructors...

		/// <summary>
		/// Creates a new session handler
		/// </summary>
		private XeroxEipSessionHandler(JobQueue queue, string netPodId, EipWesInstance instance)
			: base(queue, netPodId, instance)
		{
			if (Sioux.IsProfile)
			{
				Sioux.Profile("constructing session handler");
			}
		}

		/// <summary>
		/// Creates a new session handler from an existing queue
		/// </summary>
		public static XeroxEipSessionHandler CreateFromQueue(JobQueue queue, EipWesInstance instance)
		{
			Contract.NotNull(queue, "queue");
			// The queue id doubles as the net pod id.
			return new XeroxEipSessionHandler(queue, queue.Id, instance);
		}

		#endregion

		public Task<EipAuthPayload> GetAuthPayloadAsync(CancellationToken ct)
		{
			// Stored per queue under "<QueueId>:AuthPayload"; returns null when nothing is stored.
			return Context.JsonDbQueues.GetAsync<EipAuthPayload>(QueueId + ":AuthPayload", null, ct);
		}

		public Task SetAuthPayloadAsync(EipAuthPayload payload, CancellationToken ct)
		{
			return Context.JsonDbQueues.SetAsync<EipAuthPayload>(QueueId + ":AuthPayload", payload, ct);
		}

		public async Task ProcessAccountingFromJba(CancellationToken ct)
		{
			if (this.m_jbaMonitor == null)
			{
				// Created on the first poll and reused afterwards. It always uses port 443 with
				// SSL, whatever the EIP address settings say.
				this.m_jbaMonitor = new XeroxJbaMonitor(this.QueueId, this.Queue.IpAddress, 443, true, this.Logger);
			}

			var entries = await this.m_jbaMonitor.PollNewLogs(this.WesInstance.SslProtocols, ct).ConfigureAwait(false);
			if (entries.Count > 0)
			{
				if (this.WesInstance.CodeEnabled)
				{
					foreach (var entry in entries)
					{
						// Only entries without a code are looked up in the stored jbaJobs, matched
						// by UID.
						if (String.IsNullOrEmpty(entry.Code))
						{
							var job = await Context.JsonDbQueues.ListFindAsync<JbaJob>(this.QueueId + ":jbaJobs", j => string.Equals(j.Id, entry.UID), ct).ConfigureAwait(false);
							if (job != null)
							{
								entry.Code = job.Code;
								// The stored job is removed once its code is used. A failed
								// removal is only logged, and the entry keeps its code.
								var result = await Context.JsonDbQueues.ListRemoveAsync<JbaJob>(this.QueueId + ":jbaJobs", job, (j1, j2) => string.Equals(j1.Id, j2.Id, StringComparison.OrdinalIgnoreCase), ct).ConfigureAwait(false);
								if (!result && Sioux.IsWarning) Sioux.Warning("ProcessAccountingFromJba error on queue " + this.QueueId + " : cannot remove element " + job.Id + " from jsonDb.");
							}
						}
					}
				}
				// Entries are logged even when no stored code was found for them.
				await this.AddExternalLogAsync(entries, ct);
			}
		}

		public async Task CloseSessionAsync(CancellationToken ct)
		{
			// The stored payload is cleared before the in-memory session, so a new login cannot
			// reuse stale card or login data.
			await SetAuthPayloadAsync(null, ct);
			this.ClearSession();
		}

	}
}
