using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.WES.KonicaMinolta.OpenAPI;
using System;
using System.Threading;
using System.Threading.Tasks;
using Renvolia;
using Renvolia.Authentication;
using Renvolia.Threading.Tasks;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Watchdoc.Queues;
using JetBrains.Annotations;

namespace Renvolia.WES.KonicaMinolta
{
	public class KmOpenApiSessionHandler : WesDeviceSessionHandler
	{
		private static readonly SiouxSink Sioux = new SiouxSink("WESKM", "KmOpenApiSessionHandler");

		public enum JobLogState { NotCreated = 0, Creating = 1, Created = 2, Parsed = 3, Failed = 4, Unknown = 5, }

		protected override bool ApplyFormat { get { return false; }}

		public override bool IsBackupSecurityEnabled {
			// OpenAPI never touches drivers.
			get { return true; }
		}

		/// <summary>
		/// The constructor is private, so instances come only from CreateFromQueue. The legacy mode
		/// is off when the config key is absent, and JobLogLastCreation starts at construction time
		/// rather than at DateTime.MinValue.
		/// </summary>
		KmOpenApiSessionHandler(JobQueue queue, string netPodId, KMWesInstance instance) : base(queue, netPodId, instance)
		{
			LegacyDevice = instance.ConfigNode.GetBoolean("km/openapi/status-auth/legacy-mode", false);
			Culture = instance.LanguageCode;
			JobLogLastCreation = DateTime.Now;
		}

		public static KmOpenApiSessionHandler CreateFromQueue(JobQueue queue, KMWesInstance instance)
		{
			// The queue is checked before queue.Id is read, so a null queue fails as a contract
			// violation instead of a null dereference.
			Contract.NotNull(queue, nameof(queue));

			return new KmOpenApiSessionHandler(queue, queue.Id, instance);
		}

		public override InstanceType Type { get { return InstanceType.WesKMOpenAPI; } }

		string m_pullPrintSessionId;
		public string PullPrintSessionId { get { return m_pullPrintSessionId; } }

		public int PanelSessionId { get; set; }
		public string LastCard { get; set; }
		public string LastUserId { get; set; }

		public override bool CanInitiateLogin { get { return false; } }

		public override bool CanLimitFeatures { get { return true; } }

		public bool LegacyDevice { get; set; }

		/// <summary>Defines if the session handler is currently connected to the device or not.</summary>
		public override bool IsDeviceConnected
		{
			get
			{
				// If the session handler has no LastAction, it means it never received requests (or only timeout requests) from the device.
				if (LastAction == DateTime.MinValue)
				{
					return false;
				}

				return true;
			}
		}

		/// <param name="jobSession">Defines if a session should be created specifically for job control, without triggering a regular authentication.</param>
		public async Task BeginNewSessionAsync(int sessionId, string userId, Token userToken, Persona userRights, bool jobSession, bool? hasJobs, CancellationToken ct)
		{
			// A job-only session skips base.BeginNewSessionAsync, so no regular authentication
			// runs and sessionId is only logged.
			if (!jobSession)
			{
				if (Sioux.IsVerbose) Sioux.Verbose($"Opening new panel session for user : {userToken.Account} (sessionId={sessionId}, code={userToken.Code}) on mfp {Queue.Name}");
				await base.BeginNewSessionAsync(userId, userToken, userRights, hasJobs, ct);
			}
			else
			{
				if (Sioux.IsVerbose) Sioux.Verbose($"Opening new job session for user : {userToken.Account} (sessionId={sessionId}, code={userToken.Code}) on mfp {Queue.Name}");
			}
		}

		public override Task EndCurrentSessionAsync(CancellationToken ct)
		{
			// Zero means no panel session; Kill relies on this to decide whether a session must be
			// ended.
			PanelSessionId = 0;
			LastCard       = null;
			return base.EndCurrentSessionAsync(ct);
		}

		public override async Task Kill(CancellationToken ct)
		{
			try
			{
				if (PanelSessionId != 0)
				{
					await EndCurrentSessionAsync(ct);
				}
			}
			finally
			{
				// This runs in finally, so base.Kill still runs when ending the panel session
				// throws.
				await base.Kill(ct);
			}
		}

		public void SetController(IWesDeviceSessionController controller, bool canLimitFeatures)
		{
			Controller = controller;
		}

		public string BeginNewPullPrintSession()
		{
			// Each call replaces the previous id, so only the latest pull-print session id is
			// kept.
			m_pullPrintSessionId = Guid.NewGuid().ToString();
			return m_pullPrintSessionId;
		}

		int m_jobMgntAppNo = -1;

		public int JobMgntAppNo
		{
			get
			{
				// A negative value means the value is not loaded yet. If the key is missing, the
				// -1 default stays negative and the config is read again on every get. Setting a
				// negative value also forces a reload.
				if (m_jobMgntAppNo < 0)
				{
					m_jobMgntAppNo = Queue.ConfigNode.GetInt("netpod/km/openapi/status-jobmgnt/app-num", -1);
				}

				return m_jobMgntAppNo;
			}
			set { m_jobMgntAppNo = value; }
		}

		/// <summary>Determine the state of the Job-Log functionality on the device.
		/// In order to save resources and avoid problem, Job-Log is only created when a session is opened</summary>
		public JobLogState JLState { get; set; }

		/// <summary>Last date where the Jog-Log was created.</summary>
		public DateTime JobLogLastCreation { get; set; }

		public override bool CanChangeBillingCode { get { return false; } }
	}
}
