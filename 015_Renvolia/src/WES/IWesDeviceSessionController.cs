/*
 * Contract for opening and closing a device session within a timeout and with cancellation,
 * exposing the session handler, the controller state and the opened and busy flags.
 */
#pragma warning disable 1591

namespace Renvolia.WES
{
	using System;
	using System.Threading;
	using System.Threading.Tasks;

	public interface IWesDeviceSessionController
	{

		bool LoginIsAsync { get; }
		bool CanLogout { get; }

		WesDeviceSessionHandler Session { get; }

		// RAW

		Task LoginAsync(TimeSpan timeout, CancellationToken ct);

		Task LogoutAsync(TimeSpan timeout, CancellationToken ct);

		// HELPERS

		bool IsSessionOpened { get; }

		bool IsBusy { get; }

		WesControllerState State { get; }

	}

}

#pragma warning restore 1591
