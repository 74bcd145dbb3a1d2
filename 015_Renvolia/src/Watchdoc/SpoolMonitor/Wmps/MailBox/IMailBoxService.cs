/*
 * Declares a per-server queue of operations: enqueue with an optional planned time, dequeue by id,
 * read full operations or metadata only, plus IndirectGet and PushResultReady, both keyed by id
 * and server.
 */
using Renvolia.Diagnostics;
using Renvolia.Serialization.Json;
using Renvolia.Threading.Tasks;
using System;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps.MailBox
{
	public interface IMailBoxService
	{
		Task Init(CancellationToken ct);
		Task Enqueue(string id, string serverId, int operationType, string user, JsonObject data, CancellationToken ct, DateTimeOffset? planned = null);
		Task<Operation> Dequeue(string serverId, string operationId, CancellationToken ct);
		/// <summary>
		/// The ImmutableDictionary results cannot be changed by the caller, and dictionaries keep
		/// no order; the array from ReadOrderedOperationsMetaData does keep one.
		/// </summary>
		Task<ImmutableDictionary<string, Operation>> ReadOperations(string serverId, CancellationToken ct);
		Task<(string, Operation)[]> ReadOrderedOperationsMetaData(string serverId, CancellationToken ct);
		Task<ImmutableDictionary<string, Operation>> ReadOperationsMetaData(string serverId, CancellationToken ct);
		Task<JsonObject> IndirectGet(string id, string serverId, int operationType, string user, JsonObject data, CancellationToken ct);
		Task PushResultReady(string id, string serverId, JsonObject resultData, CancellationToken ct);
	}
}
