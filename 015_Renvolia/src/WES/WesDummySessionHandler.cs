/*
 * Session handler for a device with no real hardware link. It always reports itself as connected,
 * with an unknown type and a default state. An optional controller attached with SetController
 * drives the device login when a session begins (15 s timeout) and the logout when it ends (10 s
 * timeout). When no controller is attached, sessions go only through the base class.
 */
using Renvolia.Authentication;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Logging;
using Renvolia.Text;
using System;
using System.Threading.Tasks;
using Renvolia.Threading.Tasks;
using System.Threading;
using Renvolia.Configuration;
using Renvolia.Threading;
using Renvolia.Time;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Reporting;
using Renvolia.Watchdoc.SpoolMonitor;

namespace Renvolia.WES
{
	public class WesDummySessionHandler : WesDeviceSessionHandler
	{
		#region Public Properties...

		public override InstanceType Type => InstanceType.Unknown;

		public override bool CanInitiateLogin => this.m_canInitiateLogin;

		public override bool CanLimitFeatures => this.m_canLimitFeatures;

		public override bool IsDeviceConnected => true;

		public override WesDeviceSessionState State => default(WesDeviceSessionState);

		#endregion

		#region Fields...

		private bool m_canInitiateLogin;
		private bool m_canLimitFeatures;

		#endregion

		#region Constructors...

		public WesDummySessionHandler(JobQueue queue, string netPodId, Watchdoc.Instances.WesInstance instance) : base(queue, netPodId, instance)
		{ }

		#endregion

		#region Public Methods...
		public void SetController(IWesDeviceSessionController controller, bool canLimitFeatures)
		{
			this.Controller = controller;
			// Login can be initiated only while a controller is attached, and passing null
			// detaches it and turns this off.
			this.m_canInitiateLogin = controller != null;
			this.m_canLimitFeatures = canLimitFeatures;
		}

		public override async Task BeginNewSessionAsync(string userId, Authentication.Token token, Watchdoc.Profiles.Persona rights, bool? hasJobs, CancellationToken ct)
		{
			// The base session is opened first, so user, token and rights are in place before the
			// controller logs in.
			await base.BeginNewSessionAsync(userId, token, rights, hasJobs, ct);

			if (this.Controller != null)
			{
				await this.Controller.LoginAsync(TimeSpan.FromSeconds(15.0), ct);
			}
		}

		public override async Task BeginNewSessionAsync(string userId, Authentication.Token token,Watchdoc.Profiles.Persona rights, bool? hasJobs, CancellationToken ct, int? izlyTransmitterCode, int? izlySupportCode, int? izlySamDevice, int? izlyExtraAmount = null)
		{
			// Goes through the plain overload so the controller login completes before the Izly
			// values are applied.
			await this.BeginNewSessionAsync(userId, token, rights, hasJobs, ct);

			base.UpdateSession(izlyTransmitterCode, izlySupportCode, izlySamDevice, izlyExtraAmount);
		}

		public async Task EndCurrentSession(CancellationToken ct)
		{
			// The finally block makes the base session end run even if the logout fails, times out
			// or is cancelled.
			try
			{
				if (this.Controller != null)
				{
					await this.Controller.LogoutAsync(TimeSpan.FromSeconds(10.0), ct);
				}
			}
			finally
			{
				await base.EndCurrentSessionAsync(ct);
			}
		}

		public override Task EndCurrentSessionAsync(CancellationToken ct)
		{
			// Routes the override through EndCurrentSession so the controller logout always comes
			// before the base cleanup.
			return this.EndCurrentSession(ct);
		}

		#endregion
	}
}
