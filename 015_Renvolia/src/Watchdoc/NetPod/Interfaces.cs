/*
 * Contracts for a pod server that starts, stops and tracks its connected pod clients, which can be
 * looked up by queue or pod id. They also declare the error codes a client reports. Each client
 * exposes its address, user, token, session state and last error, and both interfaces are
 * disposable.
 */
namespace Renvolia.Watchdoc.NetPod
{
	using System;
	using Renvolia.Authentication;
	using Renvolia.WES;

	public interface IPodClient : IDisposable
	{
		bool IsRunning { get; }

		bool IsConnected { get; }

		string IpAddress { get; }

		string NetPodId { get; }

		string QueueId { get; }

		string UserId { get; }

		Renvolia.Authentication.Token Token { get; }

		Renvolia.WES.WesDeviceSessionState State { get; }

		DateTime LastAction { get; }

		/// <summary>
		/// Holds one of the NetPodErrorCode values declared below.
		/// </summary>
		NetPodErrorCode LastError { get; }

		bool IsProxied { get; }

		string UserAgent { get; }

		void Kill();

		bool CanInitiateLogin { get; }

		bool CanLimitFeatures { get; }
	}

	public interface IPodServer : IDisposable
	{
		string Host { get; }
		int Port { get; }

		void Start();

		bool IsRunning { get; }

		void Stop();

		int Count { get; }

		System.Collections.Generic.IList<IPodClient> GetConnectedClients();

		IPodClient GetByQueue(string queueId);

		IPodClient GetByNetPodId(string id);
	}

	/// <summary>
	/// Codes are grouped by tens: 10s for server errors, 20s for configuration, 30s for
	/// authorization, 40s for payment, 50s for jobs, 60 and 61 for databases, and 99 for
	/// unspecified errors.
	/// </summary>
	public enum NetPodErrorCode
	{
		// Legal error codes
		Success = 0,

		// server errors
		ServerError = 10,
		InvalidSyntax = 11,
		InvalidState = 12,

		// config errors
		ProtocolNotSupported = 13,
		UnknownBoxID = 20,
		DisabledBoxID = 21,
		QueueError = 22,
		QueueWarning = 23,
		QueuePaused = 24,
		DeadLockedBoxID = 25,
		ConfigNotSpecified = 26,

		// authorization errors
		DirectoryError = 30,
		UnknownCardID = 31,
		DisabledUserAccount = 32,
		DeniedUserAccount = 33,
		ExistingUserAccount = 34,

		// payement errors
		PaymentError = 41,
		ComitError = 42,
		PulseError = 43,

		// Job errors
		UnknownJobID = 50,
		JobNotCompatible = 51,
		JobAccessDenied = 52,
		JobNotAllowed = 53,

		// Stats errors
		StatsDbError = 60,

		// PMV errors
		PmvDbError = 61,

		// Unspecified error
		UnspecifiedError = 99,
	}

}
