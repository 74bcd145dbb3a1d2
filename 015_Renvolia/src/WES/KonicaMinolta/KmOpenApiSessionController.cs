/*
 * Runs a device panel session over OpenAPI for a session handler. Login and logout both go through
 * one device object that is created on first use, and a state field moves through pending and open
 * states that IsBusy, IsSessionOpened and State report. Host starts as the queue's IP address.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.WES.KonicaMinolta.OpenAPI;
using System;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Threading.Tasks;
using Renvolia.Watchdoc.Queues;

namespace Renvolia.WES.KonicaMinolta
{
	public class KmOpenApiSessionController : IWesDeviceSessionController
	{
		readonly WesDeviceSessionHandler m_session;

		WesControllerState m_state;
		KmOpenApiDevice    m_wesDevice;

		/// <summary>Version de l'API à utiliser lors du logout</summary>
		public KmFunctionVersion AuthVersion { get; set; }= KmFunctionVersion.Authentication_1_1;
		
		public KmOpenApiSessionController(WesDeviceSessionHandler session)
		{
			Contract.NotNull(session, nameof(session));

			m_session = session;
			Host      = session.Queue.IpAddress;
		}

		/// <summary>The ip or host name/ip of the panel. If not set, the ip of the printer queue is used.</summary>
		public string Host { get; set; }

		public bool LoginIsAsync { get { return true; } }
		public bool CanLogout { get { return true; } }

		public WesDeviceSessionHandler Session { get { return m_session; } }

		KmOpenApiDevice GetDevice()
		{
			if (m_wesDevice == null)
			{
				lock (this)
				{
					// The null check is repeated inside the lock so that concurrent first callers
					// still share a single device instance.
					if (m_wesDevice == null) m_wesDevice = new KmOpenApiDevice(Session.Queue, (KMWesInstance) Session.WesInstance);
				}
			}

			return m_wesDevice;
		}

		public Task LoginAsync(TimeSpan timeout, CancellationToken ct)
		{
			return LoginAsync(null, timeout, ct); 
		}

		public async Task LoginAsync(int? sessionId, TimeSpan timeout, CancellationToken ct)
		{
			m_state       = WesControllerState.PendingOpen;
			var device = GetDevice();
			// A null sessionId sends the fixed string "1234", while 7 sends "7". If the call
			// throws, m_state stays PendingOpen and IsBusy keeps returning true.
			await device.NotifyAuthenticateAsync(KmFunctionVersion.Setup_1_1, sessionId?.ToString() ?? "1234", m_session.UserToken, ct).ConfigureAwait(false);
			m_state       = WesControllerState.Opened;
		}

        public async Task LogoutAsync(TimeSpan timeout, CancellationToken ct)
		{
			m_state       = WesControllerState.PendingClose;
			var device = GetDevice();
			await device.UserLogoutAsync(KmFunctionVersion.Setup_1_1, AuthVersion, ct).ConfigureAwait(false);
			// After logout, the state goes back to the enum's default value, not to a named closed
			// state.
			m_state       = default(WesControllerState);
		}

		public bool IsSessionOpened { get { return m_state == WesControllerState.Opened; } }

		public bool IsBusy { get { return m_state == WesControllerState.PendingOpen || m_state == WesControllerState.PendingClose; } }

		public WesControllerState State { get { return m_state; } }
	}
}
