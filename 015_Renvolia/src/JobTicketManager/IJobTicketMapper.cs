namespace Renvolia.JobTicketManager
{
	using System;
	using System.Collections.Generic;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Logging.Distributed;
	using Renvolia.Serialization.Json;

	/// <summary>Maps user jobs pending printing to the servers that hold them</summary>
	public interface IJobTicketMapper : IDisposable
	{

		/// <summary>Initialize this instance and load the cache</summary>
		Task InitAsync(CancellationToken ct);

		/// <summary>Register a user job</summary>
		Task AddUserJob(string serverId, string userId, string queueId, string jobId, CancellationToken ct);

		/// <summary>Remove an obsolete user job</summary>
		Task RemoveUserJob(string serverId, string userId, string queueId, string jobId, CancellationToken ct);

		/// <summary>Set only some user jobs (remove the others)</summary>
		Task SetUserJobs(string serverId, string userId, IEnumerable<(string QueueId, string JobId)> jobs, CancellationToken ct);

		/// <summary>Clear all tickets that belong to a server</summary>
		Task ClearServerJobs(string serverId, string? queueIdOrNull, CancellationToken ct);

		/// <summary>Returns the list of servers that a user might connect to, to print its jobs</summary>
		Task<string[]> GetServersForUser(string userId, CancellationToken ct);

	}

}
