namespace Renvolia.Threading.Tasks
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;

	/// <summary>
	/// One registered task per key. An operation started by JoinOrCreateOperation removes its own
	/// entry once it completes, so a later call for the same key starts a fresh operation. Every
	/// access to Operations goes through Lock.
	/// </summary>
	[DebuggerDisplay("Count={Operations.Count}")]
	public class BackgroundOperationManager<TKey>
	{

		/// <summary>Opérations en cours, indexées par clé</summary>
		private Dictionary<TKey, Task> Operations { get; }

		/// <summary>TaskScheduler utilisé pour exécuter les opérations</summary>
		public TaskScheduler TaskScheduler { get; }

		/// <summary>Options du TaskScheduler utilisées pour les opérations</summary>
		public TaskCreationOptions TaskOptions { get; }

		/// <summary>Création d'un nouveau OperationManager pour des opérations basées sur des tâches, et utilisant le scheduler par défaut</summary>
		public BackgroundOperationManager()
			: this(null)
		{
		}

		/// <summary>
		/// Guards Operations. Joins take an upgradable read lock so that only one caller at a time
		/// can test for a key and insert it.
		/// </summary>
		private readonly ReaderWriterLockSlim Lock = new ReaderWriterLockSlim();

		/// <summary>Création d'un nouveau OperationManager pour des opérations basées sur des tâches, et utilisant le scheduler spécifié</summary>
		public BackgroundOperationManager(IEqualityComparer<TKey>? keyComparer, TaskScheduler? scheduler = null, TaskCreationOptions taskOptions = TaskCreationOptions.None)
		{
			// A null comparer falls back to the default equality of TKey.
			this.Operations = new Dictionary<TKey, Task>(keyComparer ?? EqualityComparer<TKey>.Default);
			this.TaskScheduler = scheduler ?? TaskScheduler.Default;
			this.TaskOptions = taskOptions;
		}

		/// <summary>Enregistre une nouvelle opération de fond</summary>
		public bool CreateOrReplaceOperation(TKey key, Task task)
		{
			Contract.NotNullAllowStructs(key);
			Contract.NotNull(task);
			using (var lk = ThreadMaster.GetWriteLock(this.Lock))
			{
				// Returns false only when a non-null task was already registered and is
				// overwritten; the new task is stored either way. The replaced task is neither
				// cancelled nor awaited.
				if (this.Operations.TryGetValue(key, out Task? existing) && existing != null)
				{ // remplace
					this.Operations[key] = task;
					return false;
				}

				// ou ajoute !
				this.Operations[key] = task;
				return true;
			}
		}

		/// <summary>Check if an operation is already running for this key</summary>
		public bool IsPending(TKey key)
		{
			Contract.NotNullAllowStructs(key);
			using (var lk = ThreadMaster.GetReadLock(this.Lock))
			{
				// A missing entry counts as not pending, and so does a task that is still
				// registered but already completed.
				return this.Operations.TryGetValue(key, out Task? task) && task != null && !task.IsCompleted;
			}
		}

		/// <summary>Rejoint le résultat d'une opération déjà en cours</summary>
		/// <param name="key">Clé sous laquelle l'opération a été démarrée</param>
		/// <param name="bailoutSource">Source du token d'annulation à utiliser quand on rejoint l'opération en cours (en cas de bailout, l'opération complète se poursuit)</param>
		/// <param name="onBailout">Action à exécuter si on rejoin l'opération en cours mais que seulementt la tâche de bailout est terminée.</param>
		/// <returns>Un résultat contenant la task représentant l'opération (et l'état de celle-ci), ou bien null s'il n'y a pas d'opération enregistrée.</returns>
		/// <remarks>Si aucune opération n'est enregistrée pour la clé spécifiée, renvoie null.</remarks>
		public BailoutOperation<TResult>? JoinIfPending<TResult>(TKey key, TimeoutTokenSource bailoutSource, Func<TResult>? onBailout = null)
		{
			Contract.NotNullAllowStructs(key);
			Contract.NotNull(bailoutSource);

			Task? op;
			using (var lk = ThreadMaster.GetReadLock(this.Lock))
			{
				// Only the lookup is locked; the type check and the wrapper are done outside it. A
				// completed task still in the dictionary is returned and joined like a running
				// one.
				this.Operations.TryGetValue(key, out op);
			}

			if (op == null)
			{ // pas d'opération en cours
				return null;
			}

			var task = op as Task<TResult>;
			if (task == null)
			{
				// Reusing a key with a different TResult fails here, rather than with an invalid
				// cast later on.
				throw new InvalidOperationException($"The task '{key}' exists but is of type {TypeHelper.GetFriendlyName(op.GetType())} instead of expected type {TypeHelper.GetFriendlyName(typeof(Task<TResult>))}");
			}

			return new BailoutOperation<TResult>(task, bailoutSource, onBailout, joined: true);
		}

		private BailoutOperation<TResult> JoinOrCreateOperationInternal<TResult>(TKey key, Delegate action, TimeoutTokenSource timeout, Func<TResult>? onBailout)
		{
			// si le resultat n'est pas déjà en cache et qu'il n'est pas calculé en ce moment même,
			// alors on lance son calcul en tâche de fond et on stocke la task dans le cache

			Task<Task<TResult>>? task = null;
			Task<TResult>? newOp = null;
			Task pending;
			// Only one thread can hold the upgradable lock, so two callers with the same key
			// cannot both miss and both create a task; the second one finds the first one's entry.
			using (var lk = ThreadMaster.GetUpgradableReadLock(this.Lock))
			{
				if (!this.Operations.TryGetValue(key, out pending))
				{ // enregistre une nouvelle tâche...
					// The task is created cold and inserted before it is started, so the removal
					// continuation always runs after the insert. Unwrap makes the stored task
					// complete with the action's result, not with the inner task.
					task = new Task<Task<TResult>>(RunOperationAsync<TResult>, (key, action), timeout.Token);
					newOp = task.Unwrap();

					using (var writeLock = ThreadMaster.GetWriteLock(this.Lock))
					{
						this.Operations[key] = newOp;
					}
				}
			}
			
			// The continuation is attached before Start, so it cannot miss the completion;
			// ExecuteSynchronously runs the removal on the thread that completes the operation.
			if (newOp != null)
			{
				// once the task has completed (==> cache not needed anymore), we clear the entry
				newOp.ContinueWith((t, state) =>
				{
					var k = (TKey) state!;
					using (var lk = ThreadMaster.GetWriteLock(this.Lock))
					{
						this.Operations.Remove(k);
					}
				}, key, TaskContinuationOptions.ExecuteSynchronously);

				// we can start the task now
				task!.Start(this.TaskScheduler);
				// The caller that started the operation gets joined false; callers that found an
				// existing entry get true.
				return new BailoutOperation<TResult>(newOp, timeout, onBailout, false);
			}

			// une opération est déjà en cours
			if (pending.IsCompleted)
			{
				// ... mais elle est déjà terminée (et les résultats ont été pris par l'opération précédente...)
				return new BailoutOperation<TResult>((Task<TResult>) pending, new TimeoutTokenSource(TimeoutQueue.Infinite), onBailout, true);
			}

			// on attend le résultat de cette tâche de fond
			return new BailoutOperation<TResult>((Task<TResult>) pending, timeout, onBailout, true);
		}

		/// <summary>
		/// If there is no operation pending for this key, start a new task on a pool thread that will execute the action.
		/// Otherwise, return the pending operation.
		/// </summary>
		/// <param name="key">Unique key per operation</param>
		/// <param name="action">Action to execute if the operation is started</param>
		/// <param name="bailoutSource">Source of the bailout timeout</param>
		/// <remarks>Participe à l'opération existante, ou en démarre une nouvelle si aucune opération n'est déjà en cours pour cette clé.</remarks>
		public BailoutOperation<TResult> JoinOrCreateOperation<TResult>(TKey key, Func<TKey, Task<TResult>> action, TimeoutTokenSource bailoutSource, Func<TResult>? onBailout = null)
		{
			return JoinOrCreateOperationInternal<TResult>(key, action, bailoutSource, onBailout);
		}

		/// <summary>
		/// If there is no operation pending for this key, start a new task on a pool thread that will execute the action.
		/// Otherwise, return the pending operation.
		/// </summary>
		/// <param name="key">Unique key per operation</param>
		/// <param name="action">Action to execute if the operation is started</param>
		/// <param name="state">State passed to the action</param>
		/// <param name="bailoutSource">Source of the bailout timeout</param>
		/// <remarks>Participe à l'opération existante, ou en démarre une nouvelle si aucune opération n'est déjà en cours pour cette clé.</remarks>
		public BailoutOperation<TResult> JoinOrCreateOperation<TState, TResult>(TKey key, Func<TKey, TState, Task<TResult>> action, TState state, TimeoutTokenSource bailoutSource, Func<TResult>? onBailout = null)
		{
			// The state is captured in a closure so the call fits the Func<TKey, Task<TResult>>
			// form.
			return JoinOrCreateOperationInternal<TResult>(key, new Func<TKey, Task<TResult>>((k) => action(k, state)), bailoutSource, onBailout);
		}

		/// <summary>
		/// If there is no operation pending for this key, start a new task on a pool thread that will execute the action.
		/// Otherwise, return the pending operation.
		/// </summary>
		/// <param name="key">Unique key per operation</param>
		/// <param name="action">Action to execute if the operation is started</param>
		/// <param name="bailoutSource">Source of the bailout timeout</param>
		/// <remarks>Participe à l'opération existante, ou en démarre une nouvelle si aucune opération n'est déjà en cours pour cette clé.</remarks>
		public BailoutOperation<TResult> JoinOrCreateOperation<TResult>(TKey key, Func<Task<TResult>> action, TimeoutTokenSource bailoutSource, Func<TResult>? onBailout = null)
		{
			return JoinOrCreateOperationInternal<TResult>(key, action, bailoutSource, onBailout);
		}

		/// <summary>
		/// If there is no operation pending for this key, start a new task on a pool thread that will execute the action.
		/// Otherwise, return the pending operation.
		/// </summary>
		/// <param name="key">Unique key per operation</param>
		/// <param name="action">Action to execute if the operation is started</param>
		/// <param name="state">State passed to the action</param>
		/// <param name="bailoutSource">Source of the bailout timeout</param>
		/// <remarks>Participe à l'opération existante, ou en démarre une nouvelle si aucune opération n'est déjà en cours pour cette clé.</remarks>
		public BailoutOperation<TResult> JoinOrCreateOperation<TResult, TState>(TKey key, Func<TKey, TState, TResult> action, TState state, TimeoutTokenSource bailoutSource, Func<TResult>? onBailout = null)
		{
			// Task.FromResult is applied inside the lambda, so action still runs on the scheduler
			// when the operation starts, not on the calling thread.
			return JoinOrCreateOperationInternal<TResult>(key, new Func<TKey, Task<TResult>>((k) => Task.FromResult(action(k, state))), bailoutSource, onBailout);
		}

		/// <summary>
		/// If there is no operation pending for this key, start a new task on a pool thread that will execute the action.
		/// Otherwise, return the pending operation.
		/// </summary>
		/// <param name="key">Unique key per operation</param>
		/// <param name="action">Action to execute if the operation is started</param>
		/// <param name="bailoutSource">Source of the bailout timeout</param>
		/// <remarks>Participe à l'opération existante, ou en démarre une nouvelle si aucune opération n'est déjà en cours pour cette clé.</remarks>
		public BailoutOperation<TResult> JoinOrCreateOperation<TResult>(TKey key, Func<TKey, TResult> action, TimeoutTokenSource bailoutSource, Func<TResult>? onBailout = null)
		{
			return JoinOrCreateOperationInternal<TResult>(key, action, bailoutSource, onBailout);
		}

		/// <summary>
		/// If there is no operation pending for this key, start a new task on a pool thread that will execute the action.
		/// Otherwise, return the pending operation.
		/// </summary>
		/// <param name="key">Unique key per operation</param>
		/// <param name="action">Action to execute if the operation is started</param>
		/// <param name="bailoutSource">Source of the bailout timeout</param>
		/// <remarks>Participe à l'opération existante, ou en démarre une nouvelle si aucune opération n'est déjà en cours pour cette clé.</remarks>
		public BailoutOperation<TResult> JoinOrCreateOperation<TResult>(TKey key, Func<TResult> action, TimeoutTokenSource bailoutSource, Func<TResult>? onBailout = null)
		{
			Contract.NotNullAllowStructs(key);
			Contract.NotNull(action);

			return JoinOrCreateOperationInternal<TResult>(key, action, bailoutSource, onBailout);
		}

		/// <summary>Exécute l'action d'une opération de fond, selon le type du delegate</summary>
		internal static async Task<TResult> RunOperationAsync<TResult>(object? state)
		{
			// The state is the (key, action) tuple built by JoinOrCreateOperationInternal.
			var k = (ValueTuple<TKey, Delegate>) state!;

			// The Task-returning forms must be tested first: through delegate covariance a
			// Func<TKey, Task<object>> is also a Func<TKey, object>, so with TResult = object the
			// inner task would otherwise be returned as the result instead of being awaited.
			if (k.Item2 is Func<TKey, Task<TResult>> func1)
			{
				return await func1.Invoke(k.Item1).ConfigureAwait(false);
			}
			if (k.Item2 is Func<Task<TResult>> func2)
			{
				return await func2.Invoke().ConfigureAwait(false);
			}
			if (k.Item2 is Func<TKey, TResult> func3)
			{
				return func3.Invoke(k.Item1);
			}
			if (k.Item2 is Func<TResult> func4)
			{
				return func4.Invoke();
			}
			// Any other delegate shape faults the operation task with NotSupportedException.
			throw new NotSupportedException();
		}

	}

	
}
