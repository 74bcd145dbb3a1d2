/*
 * Keeps operations queued for servers, and the results sent back for them, in an on-disk JSON
 * database named "MailBox" under the data directory. The service only becomes active on a member
 * server whose domain sync mode is MailBox. Init opens the database and starts a background loop
 * that purges stale results, and Stop or Dispose cancel that loop and close the database. Enqueue,
 * Dequeue and the Read methods work on per-server operation keys. IndirectGet enqueues a request,
 * then polls for the result key that PushResultReady writes, deleting it once read. Every method
 * that uses the database needs Init to have completed first.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Data.JsonDb;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps.MailBox
{
	public class OnDiskMailBoxService : IMailBoxService, IDisposable
	{
		private static readonly SiouxSink Sioux = new SiouxSink("PnP", "OnDiskMailBoxService");

		/// <summary>
		/// Holds the cleanup loop started by Init, which Stop awaits after cancelling it.
		/// </summary>
		private Task? RunningTask;
		/// <summary>
		/// Becomes true only once the database is open; Dispose resets it, so Enqueue throws and
		/// Stop returns early afterwards.
		/// </summary>
		private bool IsInit { get; set; }
		public bool IsModeMailbox { get; private set; }

		/// <summary>
		/// Created anew on each Init; its token drives the cleanup loop and is cancelled by
		/// Dispose.
		/// </summary>
		public CancellationTokenSource? CancellationTokenSource { get; private set; }

		private JsonDatabase? JsonDb { get; set; }

		public OnDiskMailBoxService(WatchdocContext context)
		{
			this.Watchdoc = context;
		}

		public WatchdocContext Watchdoc { get; }

		public async Task Init(CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			// On any other server kind this returns with IsInit still false, so later Enqueue
			// calls throw.
			if (!(this.Watchdoc.Server is Renvolia.Watchdoc.Servers.MemberServer member_server))
			{
				if (Sioux.IsWarning) Sioux.Warning("Trying to init OnDiskMailboxService while server is not a member server, doing nothing...");
				return;
			}

			IsModeMailbox = member_server.GetDomainInfos().SynchMode == Renvolia.Watchdoc.Servers.MasterSlaveSynchMode.MailBox;
			if (!IsModeMailbox)
				return;

			// Disposes the previous source before replacing it, in case Init runs again.
			CancellationTokenSource?.Dispose();
			CancellationTokenSource = new CancellationTokenSource();

			JsonDb = new JsonDatabase("MailBox", JsonDbDiskConfiguration.FromPath(PathEnv.MapPath("%data%"), true));

			await JsonDb.OpenAsync(ct);

			// Not awaited; the task stays in RunningTask until Stop.
			RunningTask = EnsureNoMemoryLeak();
			IsInit = true;
		}

		public async Task Stop()
		{
			if (!IsInit)
			{
				if (Sioux.IsInfo) Sioux.Info("OnDiskMailBoxService stopped (was not running)");
				return;
			}

			// Cancelling the token makes the loop's pending Task.Delay throw, so awaiting
			// RunningTask normally ends in the OperationCanceledException branch below.
			Dispose();

			try
			{
				await RunningTask!;
			}
			catch (OperationCanceledException)
			{
				if (Sioux.IsInfo) Sioux.Info("OnDiskMailBoxService was properly stopped (Cancelled).");
				return;
			}
			catch (Exception ex)
			{
				if (Sioux.IsWarning) Sioux.Warning($"OnDiskMailBoxService crashed while stopping", ex);
				return;
			}

			// Reached only when the loop itself ended by seeing the cancellation flag between
			// iterations.
			if (Sioux.IsInfo) Sioux.Info("OnDiskMailBoxService was properly stopped (RunningTask is stopped)");
		}

		public async Task Enqueue(string? id, string serverId, int operationType, string? user, JsonObject? data, CancellationToken ct, DateTimeOffset? planned = null)
		{
			Contract.NotNull(serverId);

			// A null id gets a fresh GUID, so callers can leave the id out.
			id ??= Guid.NewGuid().ToString();

			var operation = new Operation()
			{
				Id = id,
				ServerId = serverId,
				OperationType = operationType,
				Data = data,
				User = user ?? "pnp",
				CreationTime = DateTime.UtcNow,
				Planned = planned,
			};

			if (!IsInit)
				throw new InvalidOperationException("Cannot enqueue a new operation yet, Component OnDiskMailBoxService is not started.");

			// When the key is already taken, the new entry goes under a fresh GUID key but keeps
			// the requested Id. For example, enqueuing id "a" for server "s1" twice leaves
			// "Operations:s1:a" and "Operations:s1:<guid>", both with Id "a".
			bool exists = await JsonDb.ExistsAsync(String.Format(Keys.OperationKey, serverId, id), ct);
			if (exists)
			{
				await JsonDb.SetAsync<Operation>(String.Format(Keys.OperationKey, serverId, Guid.NewGuid()), operation, ct);
				return;
			}

			await JsonDb.SetAsync<Operation>(String.Format(Keys.OperationKey, serverId, id), operation, ct);
		}

		public async Task<Operation> Dequeue(string serverId, string operationId, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();
			return await JsonDb.DeleteAndReturnAsync<Operation>(String.Format(Keys.OperationKey, serverId, operationId), null, ct);
		}

		public async Task<ImmutableDictionary<string, Operation>> ReadOperations(string serverId, CancellationToken ct)
		{
			// The enumerated values are used as the {1} part of OperationKey, so each one is the
			// entry id without its prefix.
			var ids = await JsonDb.EnumKeysAsync(String.Format(Keys.OperationsForServer, serverId), ct);

			if (ids.Count == 0)
			{
				return ImmutableDictionary<string, Operation>.Empty;
			}

			var operations = new Dictionary<string, Operation>();
			foreach (var operationKey in ids)
			{
				try
				{
					var operation = await JsonDb.GetAsync<Operation>(String.Format(Keys.OperationKey, serverId, operationKey), ct);
					operations.Add(operationKey, operation);
				}
				catch (Exception ex)
				{
					// An entry that fails to load is logged and skipped, so the dictionary can
					// hold fewer entries than there are keys.
					if (Sioux.IsWarning) Sioux.Warning($"An unexpected exception occured while trying to read operation '{serverId}:{operationKey}'. Error was: '{ex.Message}'");
				}
			}
			return operations.ToImmutableDictionary();
		}

		public async Task<(string ServerId, string OperationId, Operation Operation)[]> ReadAllOperations(CancellationToken ct)
		{
			// Walks the database folder for the Operations prefix directly, since there is no key
			// pattern that spans all servers.
			var path = Path.Combine(PathEnv.MapPath("%data%"), "MailBox.jsdb/Operations");

			if (!Directory.Exists(path))
			{
				return new (string ServerId, string OperationId, Operation Operation)[0];
			}

			var serverDirectories = Directory.EnumerateDirectories(path);

			var result = new List<(string ServerId, string OperationId, Operation Operation)>();

			// For each server
			foreach (var directory in serverDirectories)
			{
				// Each subfolder name is taken as a server id.
				var serverId = Path.GetFileName(directory);

				var ids = await JsonDb.EnumKeysAsync(String.Format(Keys.OperationsForServer, serverId), ct);
				foreach (var operationKey in ids)
				{
					// No try/catch here, so one unreadable entry makes the whole call throw.
					var operation = await JsonDb.GetAsync<Operation>(String.Format(Keys.OperationKey, serverId, operationKey), ct);
					if (operation != null)
						result.Add((serverId, operationKey, operation));
				}
			}

			return result.ToArray();
		}

		/// <summary>
		/// Returns copies of the operations with Data left out, sorted by CreationTime, paired with
		/// their key ids.
		/// </summary>
		public async Task<(string, Operation)[]> ReadOrderedOperationsMetaData(string serverId, CancellationToken ct)
		{
			var ids = await JsonDb.EnumKeysAsync(String.Format(Keys.OperationsForServer, serverId), ct);

			if (ids.Count == 0)
			{
				return new (string Id, Operation Operation)[0];
			}

			IList<(string Id, Operation Operation)> operations = new List<(string Id, Operation Operation)>();
			foreach (var id in ids)
			{
				var op = await JsonDb.GetAsync<Operation>(String.Format(Keys.OperationKey, serverId, id), ct);
				// Wait keeps any stored value. Otherwise it is Planned minus now, which is about
				// 30 s for a time planned 30 s ahead and negative once that time has passed; it is
				// null when neither is set.
				if (op != null)
					operations.Add((id, new Operation
					{
						Id = op.Id,
						ServerId = serverId,
						User = op.User,
						OperationType = op.OperationType,
						Data = null, // Mais on voudrait bien récupérer que les méta-données du Json. Surtout pas Data qui pourrait être gros.
						CreationTime = op.CreationTime,
						Planned = op.Planned,
						Wait = op.Wait ?? (op.Planned != null ? op.Planned.Value - DateTimeOffset.UtcNow : null),
					}));
			}
			return operations.OrderBy(op => op.Operation.CreationTime).ToArray();
		}

		/// <summary>
		/// Accès aux métadonnées des <see cref="Operation"/> sous forme d'un dictionnaire DictionaryMemory, à partir du serverId
		/// </summary>
		/// <returns>Le dictionnaire en lecture seul des opérations</returns>
		public async Task<ImmutableDictionary<string, Operation>> ReadOperationsMetaData(string serverId, CancellationToken ct)
		{
			var ids = await JsonDb.EnumKeysAsync(String.Format(Keys.OperationsForServer, serverId), ct);

			if (ids.Count == 0)
			{
				return ImmutableDictionary<string, Operation>.Empty;
			}

			IList<(string Key, Operation Op)> operations = new List<(string Key, Operation Op)>();
			foreach (var id in ids)
			{
				var op = await JsonDb.GetAsync<Operation>(String.Format(Keys.OperationKey, serverId, id), ct);
				if (op != null)
					operations.Add((id, op));
			}

			return operations
				   .OrderBy(entry => entry.Op.CreationTime)
				   .Select(entry => { var op = entry.Op; return new KeyValuePair<string, Operation>(entry.Key, new Operation()
				   {
					   Id = op.Id,
					   ServerId = serverId,
					   User = op.User,
					   OperationType = op.OperationType,
					   Data = null, // Mais on voudrait bien récupérer que les méta-données du Json. Surtout pas Data qui pourrait être gros.
					   CreationTime = op.CreationTime,
					   Planned = op.Planned,
					   Wait = op.Wait ?? (op.Planned != null ? op.Planned.Value - DateTimeOffset.UtcNow : null),
				   }); }).ToImmutableDictionary();

		}

		/// <summary>
		/// A result already waiting under this id is taken and returned without enqueuing.
		/// Otherwise the request is enqueued under the same id and the result key is polled every
		/// 10 seconds. Reading deletes the result, so each result is consumed only once.
		/// </summary>
		public async Task<JsonObject> IndirectGet(string id, string serverId, int operationType, string? user, JsonObject? data, CancellationToken ct)
		{
			var ready = await JsonDb.DeleteAndReturnAsync<Operation>(String.Format(Keys.ResultReadyKey, serverId, id), null, ct);
			if (ready != null)
			{
				return ready.Data!;
			}

			// Enqueue operation
			await this.Enqueue(id, serverId, operationType, user, data, ct);

			// Wait for operation result
			while (!ct.IsCancellationRequested)
			{
				// Cancellation during the delay throws here; the throw below is reached only when
				// the loop condition sees the cancellation first.
				await Task.Delay(TimeSpan.FromSeconds(10), ct);

				var op = await JsonDb.DeleteAndReturnAsync<Operation>(String.Format(Keys.ResultReadyKey, serverId, id), null, ct);

				if (op != null)
				{
					return op.Data!;
				}
			}

			throw new OperationCanceledException($@"Operation was cancelled before getting the result for operation '{id}' from server '{serverId}' OperationType: '{operationType}'");
		}

		/// <summary>
		/// Stores the result under the ResultsReady key that IndirectGet polls. Only Data is read
		/// back there, and only CreationTime is read by the cleanup, so the other fields are left
		/// empty.
		/// </summary>
		public async Task PushResultReady(string id, string serverId, JsonObject resultData, CancellationToken ct)
		{
			var operation = new Operation()
			{
				Id = id,
				ServerId = serverId,
				User = null,
				OperationType = 0,
				Data = resultData,
				CreationTime = DateTime.UtcNow,
				Planned = null,
				Wait = null,
			};

			await JsonDb.SetAsync<Operation>(String.Format(Keys.ResultReadyKey, serverId, id), operation, ct);
		}

		/// <summary>
		/// The first pass runs 10 hours after Init, then one runs every 10 hours. Cleanup errors
		/// are logged and the loop goes on, and cancelling the delay ends the task as cancelled.
		/// </summary>
		private async Task EnsureNoMemoryLeak()
		{
			while (!CancellationTokenSource!.IsCancellationRequested)
			{
				await Task.Delay(TimeSpan.FromHours(10), CancellationTokenSource.Token);
				try
				{
					await RemoveOldUnusedResults(CancellationTokenSource.Token);
				}
				catch (Exception ex)
				{
					if (Sioux.IsWarning) Sioux.Warning($"An unexpected exception occured while trying to clean up unused operation results. This is something that occurs every 10 hours, and that is not supposed to throw. Error was: '{ex.Message}'");
				}
			}
		}

		/// <summary>
		/// Deletes results at least 5 hours old that no IndirectGet consumed. For example, a result
		/// created at 06:00 UTC and checked at 12:00 is 6 hours old and is removed.
		/// </summary>
		private async Task RemoveOldUnusedResults(CancellationToken ct)
		{
			var path = Path.Combine(PathEnv.MapPath("%data%"), "MailBox.jsdb/ResultsReady");

			if (!Directory.Exists(path))
			{
				return;
			}

			var serverDirectories = Directory.EnumerateDirectories(path);

			// Keys are gathered first and deleted only after all folders and keys have been
			// enumerated.
			var toDelete = new List<string>();

			// For each server
			foreach (var serverPath in serverDirectories)
			{
				var serverId = Path.GetFileName(serverPath);
				var ids = await JsonDb.EnumKeysAsync(String.Format(Keys.ResultsReadyForServer, serverId), ct);
				foreach (var id in ids)
				{
					var key = String.Format(Keys.ResultReadyKey, serverId, id);
					var result = await JsonDb.GetAsync<Operation>(key, ct);
					if (result != null)
					{
						var datetimeDiff = DateTime.UtcNow.Subtract(result.CreationTime);
						if (datetimeDiff >= TimeSpan.FromHours(5))
						{
							if (Sioux.IsWarning) Sioux.Warning($"Detected unused result from server '{serverId}', id: '{id}'. Removing this {datetimeDiff.Hours} hours old data.");
							toDelete.Add(key);
						}
					}
				}
			}

			foreach (var key in toDelete)
			{
				await JsonDb.DeleteAsync(key, ct);
			}
		}

		#region IDisposable

		/// <summary>
		/// Does not dispose the token source itself; the next Init does that before creating a new
		/// one.
		/// </summary>
		public void Dispose()
		{
			CancellationTokenSource?.SafeCancel();
			JsonDb?.Dispose();
			this.IsInit = false;
		}

		#endregion
	}
}
