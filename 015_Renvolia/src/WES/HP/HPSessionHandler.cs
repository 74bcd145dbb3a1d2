/*
 * Session handler for HP OXP WES devices, created per Watchdoc queue through CreateFromQueue. It
 * owns an HPDevice and the HPLockingConfiguration read from the instance at construction. It
 * tracks self-registration state and a tri-state login cancel flag. On session end it clears the
 * device UI context and releases every reserved authentication context before passing control to
 * the base class.
 */
using System;
using Renvolia;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;

using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Threading;

using Renvolia.Serialization.Json;
using Renvolia.Configuration;
using Renvolia.Tools;
using Renvolia.WES.HP.SoapManagement;
using Renvolia.Web.Soap;
using Renvolia.Watchdoc;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Queues;
using Renvolia.Web.Hosting;

namespace Renvolia.WES.HP
{
	public class HPSessionHandler : WesDeviceSessionHandler
	{
		private static readonly SiouxSink Sioux = new SiouxSink("WESHP", "HPSessionHandler");

		public HPLockingConfiguration LockingConfiguration { get; }
		public override bool IsBackupSecurityEnabled { get; } = true;

		/// <summary>
		/// The constructor is protected, so instances come from CreateFromQueue, which passes the
		/// queue's own Id as netPodId.
		/// </summary>
		protected HPSessionHandler(JobQueue queue, string netPodId, HPWesInstance instance)
			: base(queue, netPodId, instance)
		{
			HPDevice = new HPDevice(this, null);
			this.LockingConfiguration = new HPLockingConfiguration(instance);
		}

		/// <summary>Instantiate the session from an existing Watchdoc queue</summary>
		/// <param name="queue">Watchdoc queue</param>
		/// <param name="instance"></param>
		public static HPSessionHandler CreateFromQueue(JobQueue queue, HPWesInstance instance)
		{
			// Only the queue is checked here; the instance is checked by HPLockingConfiguration's
			// constructor.
			Contract.NotNull(queue, nameof(queue));

			return new HPSessionHandler(queue, queue.Id, instance);
		}

		public override InstanceType Type
		{
			get { return InstanceType.WesHPOXPD; }
		}

		public string ScreenResolution
		{
			// Stored in the queue's configuration; the getter returns null when the setting is
			// absent.
			get { return Queue.ConfigNode.GetString("netpod/wes/screenResolution", null); }
			set { Queue.ConfigNode.SetString("netpod/wes/screenResolution", value); }
		}

		#region Behavior...

		public override bool CanInitiateLogin
		{
			get { return true; }
		}

		public override bool CanLimitFeatures
		{
			get { return true; }
		}

		public override bool IsDeviceConnected
		{
			get
			{
				// DateTime.MinValue for LastAction is treated as "no action seen", so the device
				// reads as disconnected.
				if (LastAction == DateTime.MinValue)
				{
					return false;
				}
				return true;
			}
		}

		#endregion

		/// <summary>
		/// Terminate current session 
		/// <para>/!\ Don't forget to relase auth context id if exist !</para>
		/// </summary>
		public override async Task EndCurrentSessionAsync(CancellationToken ct)
		{
			// Unlike SelfRegBeginNewSession, this does not reset SelfRegTime.
			SelfRegCardId = null;
			SelfRegSession = false;

			#region UiContext

			await HPDevice.DeleteUiContextId(ct);

			#endregion


			#region AuthContextId


			// Each reserved context gets a SOAP release. A faulted or failed reply is only logged,
			// and HPDevice.ReleaseAuthContext is still called for that context.
			var authContextIds = await HPDevice.GetCurrentlyReservedAuthContextes(ct);

			if (authContextIds != null && authContextIds.Count > 0)
			{
				foreach (string context in authContextIds)
				{
					var releaseAuthContextResponse = await HPDevice.SendSoapCommand(() => HPSoapMessageBuilder.ReleaseAuthenticationContext(context), ct);
					if (releaseAuthContextResponse.HasFaulted || releaseAuthContextResponse.HasFailed)
					{
						if (Sioux.IsWarning) Sioux.Warning($"Queue[{QueueId}] could not release authContextId {context}...");
					}

					await HPDevice.ReleaseAuthContext(context, ct);
				}
			}
			#endregion

			// The base teardown runs last, after the device-side contexts have been handled.
			await base.EndCurrentSessionAsync(ct);
		}

		#region Self register

		public HPDevice HPDevice { get; private set; }

		public bool SelfRegSession { get; private set; }

		public string SelfRegCardId { get; private set; }

		public DateTime SelfRegTime { get; private set; }

		public void SelfRegRegisterCardId(string cardId)
		{
			SelfRegSession = true;
			SelfRegCardId = cardId;
			// Local time, not UTC, is recorded.
			SelfRegTime = DateTime.Now;
		}

		public void SelfRegBeginNewSession()
		{
			SelfRegSession = false;
			SelfRegCardId = null;
			SelfRegTime = DateTime.MinValue;
		}

		public void SelfRegClearCardId()
		{
			SelfRegCardId = null;
		}

		/// <summary>
		/// Resets every self-registration field and also marks the login as canceled.
		/// </summary>
		public void SelfRegCancel()
		{
			SelfRegBeginNewSession();
			this.LoginCanceled = true;
		}

		#endregion

		/// <summary>true if login is canceled else false. </summary>
		public bool? LoginCanceled { get; private set; }

		/// <summary>
		/// Resets to null rather than false. Nothing in this class assigns false, so callers see
		/// either null or true.
		/// </summary>
		public void LoginInitiate()
		{
			this.LoginCanceled = null;
		}

		public void LoginCancel()
		{
			this.LoginCanceled = true;
		}

		public override JsonObject OutputWesInstallInfos()
		{
			var dspServer = Context.HttpServer;
			// The first secure and the first non-secure endpoint are reported; a missing one is
			// written as port 0.
			var securePort = dspServer.EndPoints.FirstOrDefault(ep => ep.Secure);
			var unsecurePort = dspServer.EndPoints.FirstOrDefault(ep => !ep.Secure);

			var json = base.OutputWesInstallInfos();
			json.Set("WdUnsecurePort", unsecurePort != null ? unsecurePort.PublicPort : 0);
			json.Set("WdSecurePort", securePort != null ? securePort.PublicPort : 0);
			return json;
		}
	}
}
