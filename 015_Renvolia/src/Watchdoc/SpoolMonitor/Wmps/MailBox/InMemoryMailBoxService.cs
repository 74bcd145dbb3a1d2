using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Threading;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;
using Renvolia.Watchdoc.Servers;


namespace Renvolia.Watchdoc.SpoolMonitor.Wmps.MailBox;

/// <summary>
/// Fonctionnement de mailbox pour WMPSDrivers
/// Les opérations à exécuter et leurs résultats sont conservés en mémoire, par serveur
/// </summary>
public class InMemoryMailBoxService
{
	private static readonly SiouxSink Sioux = new ("PnP", "InMemoryMailBoxService");
	public              WatchdocContext Watchdoc { get; }

	/// <summary>
	/// Pending operations, keyed by server id and then operation id. Every access takes Lock.
	/// </summary>
	private Dictionary<string, Dictionary<string, Operation>> Operations { get; } = new ();

	/// <summary>
	/// Results keyed by server id and then result id, with the UTC time of the push.
	/// RemoveOldUnusedResults purges on that time.
	/// </summary>
	private Dictionary<string, Dictionary<string, (JsonObject, DateTime)>> ResultsReady { get; } = new ();

	/// <summary>
	/// Set only by Init in mailbox mode and cleared by Dispose. Enqueue rejects work while it is
	/// false.
	/// </summary>
	private bool IsInit { get; set; }

	public bool IsModeMailbox { get; private set; }

	public    CancellationTokenSource CancellationTokenSource { get; private set; }
	protected Task                    RunningTask;

	private ReaderWriterLockSlim Lock { get; } = new ();


	public InMemoryMailBoxService(WatchdocContext context)
	{
		Watchdoc = context;
	}


	/// <summary>
	/// Only valid on a master server. In any synch mode other than MailBox the service stays
	/// uninitialised, so Enqueue throws and Stop returns at once. Calling Init again replaces the
	/// token source and starts a new purge task.
	/// </summary>
	public Task Init(CancellationToken ct)
	{
		ct.ThrowIfCancellationRequested();

		if (Watchdoc.Server is not MasterServer server)
		{
			throw new InvalidOperationException("MailBoxService.Init called from not master server...");
		}

		using (ThreadMaster.GetWriteLock(Lock))
		{
			IsModeMailbox = server.GetDomainInfos().SynchMode == MasterSlaveSynchMode.MailBox;

			if (!IsModeMailbox)
			{
				return Task.CompletedTask;
			}


			CancellationTokenSource?.Dispose();
			CancellationTokenSource = new ();
			RunningTask             = EnsureNoMemoryLeak();
			IsInit                  = true;
		}

		return Task.CompletedTask;
	}


	/// <summary>
	/// Shared empty array, so reads for a server with no operations allocate nothing.
	/// </summary>
	readonly (string, Operation)[] m_empty = Array.Empty<(string, Operation)>();


	/// <summary>
	/// Cancels the purge loop through Dispose, then waits for it. The OperationCanceledException
	/// thrown by its delay is the expected way out.
	/// </summary>
	public async Task Stop()
	{
		if (!IsInit)
		{
			if (Sioux.IsInfo)
			{
				Sioux.Info("InMemoryMailBoxService stopped (was not running)");
			}

			return;
		}

		Dispose();

		try
		{
			await RunningTask;
		}
		catch (OperationCanceledException)
		{
			// Cancelled so normal
			if (Sioux.IsInfo)
			{
				Sioux.Info("InMemoryMailBoxService was properly stopped (Cancelled).");
			}

			return;
		}
		catch (Exception e)
		{
			if (Sioux.IsWarning)
			{
				Sioux.Warning("InMemoryMailBoxService crashed while stopping", e);
			}

			return;
		}

		if (Sioux.IsInfo)
		{
			Sioux.Info("InMemoryMailBoxService was properly stopped (RunningTask is stopped)");
		}
	}

	/// <summary>
	/// Ajoute une opération à exécuter par les clients. Si l'opération doit fournir une réponse à l'appelant, il faut avoir appeler InDirectGet(id, ...) pour indiquer au serveur que tu attends une réponse.
	/// Sinon vous allez bien ajouter le résultat, mais personne ne le rapatriera...
	/// </summary>
	/// <param name="serverId"> Id du serveur target.</param>
	/// <param name="operationType"> Type de l'opération à exécuter par la mailbox</param>
	/// <param name="user"> Utilisateur pour lequel l'opération est faite</param>
	/// <param name="data"> Operation à effectuer</param>
	/// <param name="ct">Cancellation token</param>
	/// <param name="id">Identifiant du résultat (sera aussi l'id de l'operation). Si null, renvoie un nouveau guid.</param>
	/// <param name="planned"> Si l'opération doit être faite plus tard (ex http_copy)</param>
	public Task Enqueue(string id, string serverId, int operationType, string user, JsonObject data, CancellationToken ct, DateTimeOffset? planned = null)
	{
		// serverId is required. A null id becomes a new guid and a null user becomes "pnp".
		Contract.NotNull(serverId);

		var operation = new Operation
		{
			Id            = id ?? Guid.NewGuid().ToString(),
			ServerId      = serverId,
			OperationType = operationType,
			Data          = data,
			User          = user ?? "pnp",
			CreationTime  = DateTime.UtcNow,
			Planned       = planned,
		};

		using (ThreadMaster.GetWriteLock(Lock))
		{
			// Checked under the write lock, so no operation is added before Init or after Dispose.
			if (!IsInit)
			{
				throw new InvalidOperationException("Cannot enqueue a new operation yet, Component InMemoryMailBoxService is not started.");
			}

			if (Operations.TryGetValue(serverId, out var operationsForServer))
			{
				// On a duplicate id the new operation is stored under a fresh guid key and a
				// warning is logged. The operation already queued is kept.
				if (operationsForServer.ContainsKey(operation.Id))
				{
					var newOperationId = Guid.NewGuid().ToString();
					if (Sioux.IsWarning)
					{
						Sioux.Warning("An operation with key '" + operation.Id + "' already exists for  server '" + serverId + "'. Enqueueing operation with id '" + newOperationId + "' instead.");
					}

					operationsForServer.Add(newOperationId, operation);
				}
				else
				{
					operationsForServer.Add(operation.Id, operation);

				}
			}
			else
			{
				Operations.Add(serverId, new Dictionary<string, Operation> { { operation.Id, operation } });
			}
		}

		return Task.CompletedTask;
	}

	/// <summary>
	/// Retire et retourne l'opération demandée pour un serveur
	/// </summary>
	/// <returns>null si l'opération n'existe pas, sinon l'opération retirée</returns>
	public Task<Operation> Dequeue(string serverId, string operationId, CancellationToken ct)
	{
		ct.ThrowIfCancellationRequested();

		using (ThreadMaster.GetWriteLock(Lock))
		{
			// Checked again because waiting for the write lock can take a while.
			ct.ThrowIfCancellationRequested();

			// Returns null when the server or id is unknown. Removal under the write lock hands
			// each operation out at most once.
			if (Operations.TryGetValue(serverId, out var operations) && operations.TryGetValue(operationId, out var operation))
			{
				Operations[serverId].Remove(operationId);

				return Task.FromResult(operation);
			}
		}

		return Task.FromResult<Operation>(null);
	}

	/// <summary>
	/// Attention, cette méthode va retourner les data des operations,
	/// il vaut mieux faire attention à ce que l'on fait de cette liste d'opérations
	/// C'est ReadOperationsMetaData qui retourne la valeur du que l'on retourne pour les webmethods
	/// </summary>
	public Task<ImmutableDictionary<string, Operation>> ReadOperations(string serverId, CancellationToken ct)
	{
		// The immutable snapshot is taken under the read lock, so later enqueues and dequeues do
		// not change it.
		using (ThreadMaster.GetReadLock(Lock))
		{
			return Task.FromResult(Operations.TryGetValue(serverId, out var operations)
				                       ? operations.Count == 0
					                         ? ImmutableDictionary<string, Operation>.Empty
					                         : operations.ToImmutableDictionary()
				                       : ImmutableDictionary<string, Operation>.Empty);
		}
	}

	/// <summary>
	/// Retourne les opérations sans leurs data, triées par date de création
	/// </summary>
	public Task<(string, Operation)[]> ReadOrderedOperationsMetaData(string serverId, CancellationToken ct)
	{
		using (ThreadMaster.GetReadLock(Lock))
		{
			// Oldest first by CreationTime, with Data stripped. Wait is the time left until
			// Planned at the moment of the read, and null when nothing is planned. For example, an
			// operation planned 90 s ahead gives Wait 00:01:30, and the value goes negative once
			// that time has passed.
			return Task.FromResult(Operations.TryGetValue(serverId, out var operations)
				                       ? operations.Count == 0
					                         ? m_empty
					                         : operations.OrderBy(kvp => kvp.Value.CreationTime).Select(kvp =>
					                         {
						                         return (kvp.Key, new Operation
						                         {
							                         Id            = kvp.Value.Id,
							                         OperationType = kvp.Value.OperationType,
							                         ServerId      = kvp.Value.ServerId,
							                         User          = kvp.Value.User,
							                         Wait          = kvp.Value.Planned == null ? null : kvp.Value.Planned - DateTimeOffset.UtcNow,
							                         Data          = null,
						                         });
					                         }).ToArray()
				                       : m_empty);
		}
	}

	/// <summary>
	/// Retourne les opérations sans leurs data
	/// </summary>
	public Task<ImmutableDictionary<string, Operation>> ReadOperationsMetaData(string serverId, CancellationToken ct)
	{
		using (ThreadMaster.GetReadLock(Lock))
		{
			// Same projection as ReadOrderedOperationsMetaData, but without ordering.
			return Task.FromResult(Operations.TryGetValue(serverId, out var operations) && operations.Count > 0
				                       ? operations.Select(kvp =>
				                       {
					                       return new KeyValuePair<string, Operation>(kvp.Key, new Operation
					                       {
						                       Id            = kvp.Value.Id,
						                       OperationType = kvp.Value.OperationType,
						                       ServerId      = kvp.Value.ServerId,
						                       User          = kvp.Value.User,
						                       Wait          = kvp.Value.Planned == null ? null : kvp.Value.Planned - DateTimeOffset.UtcNow,
						                       Data          = null,
					                       });
				                       }).ToImmutableDictionary()
				                       : ImmutableDictionary<string, Operation>.Empty);
		}
	}


	/// <summary>
	/// Enqueue an operation to do and wait until it is done. The 'id' allow the return of this function
	/// </summary>
	public async Task<JsonObject> IndirectGet(string id, string serverId, int operationType, string user, JsonObject data, CancellationToken ct)
	{
		using (ThreadMaster.GetWriteLock(Lock))
		{
			// A result already pushed under this id is returned and removed without enqueueing the
			// operation again.
			if (ResultsReady.TryGetValue(serverId, out var results) && results.TryGetValue(id, out var result))
			{
				results.Remove(id);
				return result.Item1;
			}
		}


		// The id must be the one the remote server will push its result under, because polling
		// matches on it.
		await Enqueue(id, serverId, operationType, user, data, ct);

		while (!ct.IsCancellationRequested)
		{
			// Polls every 10 s, so a result can wait up to about 10 s before it is collected.
			// Cancellation during the delay throws from Task.Delay.
			await Task.Delay(TimeSpan.FromSeconds(10), ct);

			using (ThreadMaster.GetWriteLock(Lock))
			{
				if (ResultsReady.TryGetValue(serverId, out var results) && results.TryGetValue(id, out var result))
				{
					results.Remove(id);
					return result.Item1;
				}
			}
		}

		throw new OperationCanceledException($"Operation was cancelled before getting the result for operation '{id}' from server '{serverId}' OperationType: '{operationType}'");
	}

	/// <summary>
	/// Overwrites any earlier result with the same id and restamps its time. Results nobody
	/// collects are dropped by the purge.
	/// </summary>
	public Task PushResultReady(string id, string serverId, JsonObject resultData, CancellationToken ct)
	{
		ct.ThrowIfCancellationRequested();

		using (ThreadMaster.GetWriteLock(Lock))
		{
			if (ResultsReady.TryGetValue(serverId, out var results))
			{
				results[id] = (resultData, DateTime.UtcNow);
			}
			else
			{
				ResultsReady[serverId] = new Dictionary<string, (JsonObject, DateTime)> { { id, (resultData, DateTime.UtcNow) } };
			}
		}

		return Task.CompletedTask;
	}

	/// <summary>
	/// Runs until the token source is cancelled. The first purge comes 10 hours after Init. A
	/// failing purge is logged and the loop goes on.
	/// </summary>
	private async Task EnsureNoMemoryLeak()
	{
		while (!CancellationTokenSource.IsCancellationRequested)
		{
			// We run this every 10 hours for memory leaks prevention.
			// See method RemoveOldUnusedResults to see where to change the amount of hours used to detect unused older results
			await Task.Delay(TimeSpan.FromHours(10), CancellationTokenSource.Token);
			try
			{
				await RemoveOldUnusedResults();
			}
			catch (Exception e)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("An unexpected exception occured while trying to clean up unused operation results. This is something that occurs every 10 hours, and that is not supposed to throw. Error was: '" + e.Message + "'");
				}
			}
		}
	}

	/// <summary>
	/// Scans under the read lock and removes under the write lock, so readers are not blocked while
	/// the scan runs. With a 5-hour age limit checked every 10 hours, a result can stay up to about
	/// 15 hours. For example, a result pushed 6 h after a purge is 4 h old at the next one and
	/// survives, then is 14 h old at the following one and is removed.
	/// </summary>
	private Task RemoveOldUnusedResults()
	{
		var removeList = new List<(string, string)>();
		using (ThreadMaster.GetReadLock(Lock))
		{
			foreach (var serverId in ResultsReady.Keys)
			{
				foreach (var operationId in ResultsReady[serverId].Keys.ToList())
				{
					var resultData = ResultsReady[serverId][operationId];
					var nbHours    = DateTime.UtcNow.Subtract(resultData.Item2);
					if (nbHours >= TimeSpan.FromHours(5))
					{
						if (Sioux.IsWarning)
						{
							Sioux.Warning($"Detected unused result from server '{serverId}' Operation Id: '{operationId}'. Removing this {nbHours.Hours} hours old data.");
						}

						removeList.Add((serverId, operationId));
					}
				}
			}
		}

		if (removeList.Count > 0)
		{
			using (ThreadMaster.GetWriteLock(Lock))
			{
				foreach (var removeEntry in removeList)
				{
					// NOTE
					// removeEntry.Item1 => serverId
					// removeEntry.Item2 => operationId
					if (ResultsReady[removeEntry.Item1].ContainsKey(removeEntry.Item2))
					{
						ResultsReady[removeEntry.Item1].Remove(removeEntry.Item2);
					}
				}
			}
		}

		return Task.CompletedTask;
	}

	/// <summary>
	/// Cancels the purge loop and clears IsInit. With IsInit false, a later Stop only logs and
	/// returns.
	/// </summary>
	public void Dispose()
	{
		CancellationTokenSource?.SafeCancel();

		using (ThreadMaster.GetWriteLock(Lock))
		{
			IsInit = false;
		}
	}
}
