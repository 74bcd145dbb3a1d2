/*
 * Routes mailbox operations (enqueue, dequeue, reads, indirect gets and result pushes) to an
 * in-memory store, an on-disk store or both, depending on the storage mode that Init reads from
 * the member server's domain info. IsInit becomes true only after a successful Init in mailbox
 * mode. Until then Enqueue, EnqueueMultiple and IndirectGet throw, while reads, Dequeue and
 * PushResultReady log a warning and return empty, null or nothing. In MemoryAndDisk mode, writes
 * go to both stores concurrently and reads come only from memory, which Init fills by replaying
 * the operations stored on disk. Stop and Dispose cancel the shared token source and drop the
 * stores.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Serialization.Json;
using Renvolia.Threading.Tasks;
using Renvolia.Watchdoc.Servers;


namespace Renvolia.Watchdoc.SpoolMonitor.Wmps.MailBox
{
	public class MailBoxService : IMailBoxService, IDisposable
	{
		/// <summary>
		/// Null until Init builds it for Memory or MemoryAndDisk mode, and set back to null by
		/// Stop.
		/// </summary>
		private InMemoryMailBoxService InMemoryMailBoxService { get; set; }

		/// <summary>
		/// Null until Init builds it for Disk or MemoryAndDisk mode, and set back to null by Stop.
		/// </summary>
		private OnDiskMailBoxService OnDiskMailBoxService { get; set; }
		
		/// <summary>
		/// Services for planning operations (speed up watchdoc master when a lot of travails have finished at the same time)
		/// </summary>
		public OperationPlannerService OperationPlannerService { get; set; }

		/// <summary>
		/// Set true only as the last step of a successful Init and cleared by Dispose; every public
		/// operation checks it before touching a store.
		/// </summary>
		public bool IsInit { get; set; } = false;

		/// <summary>
		/// Created anew on each Init; the stores' Init calls and the disk replay get its token
		/// rather than the caller's, so Dispose can cancel them.
		/// </summary>
		public CancellationTokenSource CancellationTokenSource { get; set; }

		public WatchdocContext Watchdoc { get; set; }

		//on server side, not used in master
		public MailBoxStorageMode StorageMode { get; set; }

		//on server side, not used in master
		public bool IsModeMailbox { get; set; }

		public MailBoxService(WatchdocContext context)
		{
			this.Watchdoc = context;
			// The planner is only constructed here; its rates are loaded later, by this class's
			// Init.
			this.OperationPlannerService = new OperationPlannerService(context);
		}

		public async Task Init(CancellationToken ct)
		{
			// The caller's token is checked only here, before any state changes; the rest of Init
			// runs under the service's own token source.
			ct.ThrowIfCancellationRequested();

			var memberServer = Watchdoc.Server as MemberServer;
			// On a non-member server Init returns with IsInit still false, so later calls warn or
			// throw.
			if (memberServer == null)
            {
				Sioux.Warning("Trying to init MailBoxService while server is not a member server, doing nothing...");
				return;
            }

			IsModeMailbox = memberServer.GetDomainInfos().SynchMode == MasterSlaveSynchMode.MailBox;

			// When the domain is not synchronized by mailbox, no store is created and IsInit stays
			// false.
			if (!IsModeMailbox)
				return;


			// A missing MailBoxConfig falls back to Disk storage.
			StorageMode = memberServer.GetDomainInfos().MailBoxConfig?.StorageMode ?? MailBoxStorageMode.Disk;

			// Replaces the source from any earlier Init, so the new stores get an uncancelled
			// token.
			CancellationTokenSource?.Dispose();
			CancellationTokenSource = new CancellationTokenSource();
			// Loads the planner's rates from the same config; EnqueueMultiple depends on this
			// having run.
			this.OperationPlannerService.Init();

            switch (StorageMode)
            {
				case MailBoxStorageMode.Memory:
					this.InMemoryMailBoxService = new InMemoryMailBoxService(this.Watchdoc);
					await InMemoryMailBoxService.Init(CancellationTokenSource.Token);
					break;
				case MailBoxStorageMode.Disk:
					this.OnDiskMailBoxService = new OnDiskMailBoxService(this.Watchdoc);
					await OnDiskMailBoxService.Init(CancellationTokenSource.Token);
					break;
				case MailBoxStorageMode.MemoryAndDisk:
					this.InMemoryMailBoxService = new InMemoryMailBoxService(this.Watchdoc);
					await InMemoryMailBoxService.Init(CancellationTokenSource.Token);
					this.OnDiskMailBoxService = new OnDiskMailBoxService(this.Watchdoc);
					await OnDiskMailBoxService.Init(CancellationTokenSource.Token);

					// Copies every operation already on disk into memory, keeping its planned
					// time, so reads served from memory in this mode also see them.
					var res = await OnDiskMailBoxService.ReadAllOperations(CancellationTokenSource.Token);

					// The null-conditional makes this false for both a null and an empty result,
					// so either case skips the replay.
					if (res?.Length > 0)
                    {
						foreach (var operation in res)
                        {
							await InMemoryMailBoxService.Enqueue(operation.OperationId, operation.ServerId, operation.Operation.OperationType, operation.Operation.User, operation.Operation.Data, CancellationTokenSource.Token, operation.Operation.Planned);
						}
					}

					break;
				default:
					// A mode outside the three known ones makes Init throw before IsInit is set.
					throw new NotImplementedException($"Unknown MailBox storrage mode: '{StorageMode}'");
            }

			IsInit = true;
		}

        /// <summary>
        /// Stops memory before disk and nulls each field so a later Init starts fresh; because the
        /// fields are already null, the final Dispose only cancels the token source and clears
        /// IsInit.
        /// </summary>
        public async Task Stop()
        {
			if (this.InMemoryMailBoxService != null)
            {
				await this.InMemoryMailBoxService.Stop();
				this.InMemoryMailBoxService = null;
			}

			if (this.OnDiskMailBoxService != null)
			{
				await this.OnDiskMailBoxService.Stop();
				this.OnDiskMailBoxService = null;
			}
			this.Dispose();
		}

        /// <summary>
        /// A full teardown followed by a rebuild, so changes to synch mode or storage mode are
        /// picked up; if ct is already cancelled, Init throws after Stop and the service stays
        /// stopped.
        /// </summary>
        public async Task ReInit(CancellationToken ct)
        {
			await this.Stop();
			await this.Init(ct);	
		}

		/// <summary>
		/// Throws when not initialized. In MemoryAndDisk mode both stores are written concurrently;
		/// the task completes when both have finished and faults if either fails.
		/// </summary>
		public async Task Enqueue(string id, string serverId, int operationType, string user, JsonObject? data, CancellationToken ct, DateTimeOffset? planned = null)
        {
			if (!IsInit)
				throw new InvalidOperationException($"Could not enqueue operation of type '{operationType}' for server '{serverId}'. OperationId: '{id}' because component MailBoxService is not initialized.");
			
			switch (StorageMode)
			{
				case MailBoxStorageMode.Memory:
					await InMemoryMailBoxService.Enqueue(id, serverId, operationType, user, data, ct);
					break;
				case MailBoxStorageMode.MemoryAndDisk:
					await Task.WhenAll(new Task[] { 
										OnDiskMailBoxService.Enqueue(id, serverId, operationType, user, data, ct),
										InMemoryMailBoxService.Enqueue(id, serverId, operationType, user, data, ct)
					});
				
					break;
				case MailBoxStorageMode.Disk:
					await OnDiskMailBoxService.Enqueue(id, serverId, operationType, user, data, ct);
					break;
				default:
					throw new NotImplementedException($"Unknown MailBox storrage mode: '{StorageMode}'");
			}
		}

		/// <summary>
		/// The contract check on serverIds runs before the init check. The planner returns one
		/// entry per server, in input order, each with a planned time or null. Servers are enqueued
		/// one after another under the same operation id, so a failure stops the loop with the
		/// earlier servers already enqueued.
		/// </summary>
		public async Task EnqueueMultiple(string id, string[] serverIds, int operationType, string user, JsonObject? data, CancellationToken ct)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(serverIds);
            if (!IsInit)
				throw new InvalidOperationException($"Cannot enqueue a new operation yet, Component MailBox is not started.");

			var dispatch = OperationPlannerService.GetPlannedDispatch(operationType, serverIds);

			foreach (var d in dispatch)
            {
				switch (StorageMode)
				{
					case MailBoxStorageMode.Memory:
						await InMemoryMailBoxService.Enqueue(id, d.serverId, operationType, user, data, ct, d.planned);
						break;
					case MailBoxStorageMode.MemoryAndDisk:
						await Task.WhenAll(new Task[] {
										OnDiskMailBoxService.Enqueue(id, d.serverId, operationType, user, data, ct, d.planned),
										InMemoryMailBoxService.Enqueue(id, d.serverId, operationType, user, data, ct, d.planned)
						});

						break;
					case MailBoxStorageMode.Disk:
						await OnDiskMailBoxService.Enqueue(id, d.serverId, operationType, user, data, ct, d.planned);
						break;
					default:
						throw new NotImplementedException($"Unknown MailBox storrage mode: '{StorageMode}'");
				}
			}
		}

		/// <summary>
		/// Returns null with a warning when not initialized.
		/// </summary>
		public async Task<Operation?> Dequeue(string serverId, string operationId, CancellationToken ct)
        {
			if (!IsInit)
            {
				Sioux.Warning($"Enqueue called for operation '{operationId}' from server '{serverId}' but MailBox Component is not initialized.");
				return null;
            }
			switch (StorageMode)
			{
				case MailBoxStorageMode.Memory:
					return await InMemoryMailBoxService.Dequeue(serverId, operationId, ct);
				case MailBoxStorageMode.MemoryAndDisk:
					// Both stores dequeue concurrently, but the returned operation comes from
					// memory; awaiting resultTask after WhenAll only unwraps a result that has
					// already completed.
					var resultTask = InMemoryMailBoxService.Dequeue(serverId, operationId, ct);

					await Task.WhenAll(OnDiskMailBoxService.Dequeue(serverId, operationId, ct), resultTask);

					return await resultTask;
				case MailBoxStorageMode.Disk:
					return await OnDiskMailBoxService.Dequeue(serverId, operationId, ct);
				default:
					throw new NotImplementedException($"Unknown MailBox storrage mode: '{StorageMode}'");
			}
		}
		
		/// <summary>
		/// Memory and MemoryAndDisk both read from memory, relying on the replay in Init to cover
		/// disk contents; the store's task is returned without being awaited here.
		/// </summary>
		public Task<ImmutableDictionary<string, Operation>> ReadOperations(string serverId, CancellationToken ct)
        {
			if (!IsInit)
			{
				Sioux.Warning($"server '{serverId}' is trying to get MailBox operations but component MailBox is not initialized. Could be a missmatch in config (Mailbox activated on server '{serverId}' and deactivated on master)");
				return Task.FromResult(ImmutableDictionary<string, Operation>.Empty);
			}
			switch (StorageMode)
			{
				case MailBoxStorageMode.Memory:
				case MailBoxStorageMode.MemoryAndDisk:
					return InMemoryMailBoxService.ReadOperations(serverId, ct);
				case MailBoxStorageMode.Disk:
					return OnDiskMailBoxService.ReadOperations(serverId, ct);
				default:
					throw new NotImplementedException($"Unknown MailBox storrage mode: '{StorageMode}'");
			}
		}

		/// <summary>
		/// Same routing as ReadOperations; when not initialized it returns an empty array instead
		/// of throwing.
		/// </summary>
		public Task<(string, Operation)[]> ReadOrderedOperationsMetaData(string serverId, CancellationToken ct)
        {
			if (!IsInit)
			{
                Sioux.Warning($"server '{serverId}' is trying to get MailBox operations but component MailBox is not initialized. Could be a missmatch in config (Mailbox activated on server '{serverId}' and deactivated on master)");

                return Task.FromResult(Array.Empty<(string serverId, Operation data)>());
			}

			switch (StorageMode)
			{
				case MailBoxStorageMode.Memory:
				case MailBoxStorageMode.MemoryAndDisk:
					return InMemoryMailBoxService.ReadOrderedOperationsMetaData(serverId, ct);
				case MailBoxStorageMode.Disk:
					return OnDiskMailBoxService.ReadOrderedOperationsMetaData(serverId, ct);
				default:
					throw new NotImplementedException($"Unknown MailBox storrage mode: '{StorageMode}'");
			}
		}
		
		/// <summary>
		/// Same routing as ReadOperations; when not initialized it returns an empty dictionary.
		/// </summary>
		public Task<ImmutableDictionary<string, Operation>> ReadOperationsMetaData(string serverId, CancellationToken ct)
        {
			if (!IsInit)
			{
				Sioux.Warning($"server '{serverId}' is trying to get MailBox operations but component MailBox is not initialized. Could be a missmatch in config (Mailbox activated on server '{serverId}' and deactivated on master)");


				return Task.FromResult(ImmutableDictionary<string, Operation>.Empty);
			}

			switch (StorageMode)
			{
				case MailBoxStorageMode.Memory:
				case MailBoxStorageMode.MemoryAndDisk:
					return InMemoryMailBoxService.ReadOperationsMetaData(serverId, ct);
				case MailBoxStorageMode.Disk:
					return OnDiskMailBoxService.ReadOperationsMetaData(serverId, ct);
				default:
					throw new NotImplementedException($"Unknown MailBox storrage mode: '{StorageMode}'");
			}
		}

		/// <summary>
		/// Ask indirectly for operation (Send Get Request to master with OperationId, Data = null)
		/// </summary>
		/// <param name="id"></param>
		/// <param name="serverId"></param>
		/// <param name="operationType"></param>
		/// <param name="user"></param>
		/// <param name="data"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		public async Task<JsonObject> IndirectGet(string id, string serverId, int operationType, string user, JsonObject? data, CancellationToken ct)
		{
			if (!IsInit)
				throw new InvalidOperationException($"Indirect Get called for server '{serverId}' for operation '{id}' of type '{operationType}' requester by user '{user}' but MailBox component is not initialized.");

			switch (StorageMode)
			{
				case MailBoxStorageMode.Memory:
					return await InMemoryMailBoxService.IndirectGet(id, serverId, operationType, user, data, ct);
				case MailBoxStorageMode.MemoryAndDisk:
					// Both stores receive the request, and only the memory store's JSON is
					// returned; a fault in the disk call still faults this method through WhenAll.
					var resultTask = InMemoryMailBoxService.IndirectGet(id, serverId, operationType, user, data, ct);

					await Task.WhenAll(resultTask, OnDiskMailBoxService.IndirectGet(id, serverId, operationType, user, data, ct));

					return await resultTask;
				case MailBoxStorageMode.Disk:
					return await OnDiskMailBoxService.IndirectGet(id, serverId, operationType, user, data, ct);
				default:
					throw new NotImplementedException($"Unknown MailBox storrage mode: '{StorageMode}'");
			}
		}

		/// <summary>
		/// When not initialized it only logs a warning and returns, so the result is dropped.
		/// </summary>
		public async Task PushResultReady(string id, string serverId, JsonObject? resultData, CancellationToken ct)
        {
			if (!IsInit)
            {
				Sioux.Warning($"Server '{serverId}' tries to push result ready for operation '{id}' but component MailBox is not initialized.");
				return;
            }

			switch (StorageMode)
			{
				case MailBoxStorageMode.Memory:
					await InMemoryMailBoxService.PushResultReady(id, serverId, resultData, ct);
					break;
				case MailBoxStorageMode.MemoryAndDisk:
					//Remove the op from OnDisk
					await Task.WhenAll(new Task[] {
						OnDiskMailBoxService.PushResultReady(id, serverId, resultData, ct),
						InMemoryMailBoxService.PushResultReady(id, serverId, resultData, ct)
					});

					break;
				case MailBoxStorageMode.Disk:
					await OnDiskMailBoxService.PushResultReady(id, serverId, resultData, ct);
					break;
				default:
					throw new NotImplementedException($"Unknown MailBox storrage mode: '{StorageMode}'");
			}
		}

		public void Dispose()
        {
			// Cancels the token source but does not dispose it; disposal happens when the next
			// Init replaces it.
			CancellationTokenSource?.SafeCancel();

			// After Stop both fields are null, so these calls do nothing; a direct Dispose without
			// Stop disposes the stores but leaves the fields referencing them.
			this.InMemoryMailBoxService?.Dispose();
            this.OnDiskMailBoxService?.Dispose();


            this.IsInit = false;
		}

		private static readonly Diagnostics.SiouxSink Sioux = new Diagnostics.SiouxSink("PnP", "MailBoxService");
	}
}
