namespace Renvolia.Monitoring.PdfConverter
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;
	using System.Runtime.CompilerServices;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;
	using Renvolia.Tools;

	/// <summary>Worker qui avale les opérations de façon asynchrone et séquencée.</summary>
	[DebuggerDisplay("Name={Name}, Pending={Pending.Count}, Status={Status}, WorkloadCost={WorkloadCost}")]
	public class OperationWorker
	{
		/// <summary>
		/// Status moves IDLE -&gt; SCHEDULED when a pool work item is queued, SCHEDULED -&gt; BUSY
		/// when an operation starts, and BUSY back to SCHEDULED or IDLE. DEAD is set only by Stop
		/// and is never left.
		/// </summary>
		internal const int STATUS_IDLE = 0;
		internal const int STATUS_SCHEDULED = 1;
		internal const int STATUS_BUSY = 2;
		internal const int STATUS_DEAD = -1;

		/// <summary>Callback exécutée lorsque le worker doit démarrer la dispatch une opération.</summary>
		private static readonly WaitCallback CallbackHandler = (ctx) => ((OperationWorker) ctx).Dispatch();

		/// <summary>Handler appelé lorsqu'une tâche correctement exécutée doit passer son état en complété.</summary>
		private static readonly Action<Task, object> ContinuationHandler = (t, ctx) => ((OperationWorker) ctx).OnCompleted(t, null);

		/// <summary>Dernier status connu du worker (IDLE/BUSY/SCHEDULED/DEAD)</summary>
		private int Status = STATUS_IDLE;

		/// <summary>Cancellation source utilisée pour interrompre les tâches en cours lorsque le worker doit s'arrêter</summary>
		private CancellationTokenSource CancellationSource { get; } = new CancellationTokenSource();

		/// <summary>Liste des opérations enregistrées pour être dispatchées</summary>
		private Queue<IOperation> Pending { get; } = new Queue<IOperation>();

		/// <summary>Liste des opérations enregistrées pour être dispatchées</summary>
		public List<IOperation> GetListPendingTask
		{
			get
			{
				// ToList returns the operations in dequeue order, so after Reverse the most
				// recently enqueued operation comes first.
				var e = this.Pending.ToList();
				e.Reverse();
				return e;
			}
		}

		/// <summary>Charge estimée de cette queue: cumul des couts estimés de chaque opération, plus un petit délta pour forcer l'alternance entre plusieurs queues avec le même coût si l'une est plus longue que l'autre</summary>
		private double CostInQueue;

		/// <summary>Opération en cours d'exécution</summary>
		private IOperation CurrentJob { get; set; }

		/// <summary>Tâche asynchrone en cours</summary>
		private Task CurrentTask { get; set; }

		/// <summary>Ordonnanceur associé à ce worker</summary>
		public OperationScheduler Scheduler { get; }

		/// <summary>Nom du worker</summary>
		public string Name { get; }

		public OperationWorker(OperationScheduler scheduler, string name)
		{
			this.Scheduler = scheduler;
			this.Name = name;
		}

		/// <summary>Demande l'arrêt de ce worker, et annule toutes les tâches en attente</summary>
		public void Stop()
		{
			lock(this.Pending)
			{
				// DEAD is set under the same lock that Enqueue and Dispatch take, so nothing can
				// be added to the queue after it is drained below.
				this.Status = STATUS_DEAD;
				this.CancellationSource.Cancel();

				foreach (var op in this.Pending)
				{
					if (op != null)
					{
						try
						{
							// Exceptions from Cancel are swallowed so that one failing operation
							// does not stop the rest from being cancelled.
							op.Cancel();
						}
						catch(Exception e) when (!e.IsFatalError())
						{ }
					}
				}
				this.Pending.Clear();
				this.CostInQueue = 0;
			}
		}

		/// <summary>Enregsitre une nouvelle opération asynchrone à dispatcher</summary>
		/// <param name="op">Opération à ajouter à la queue</param>
		public void Enqueue(IOperation op)
		{
			Contract.NotNull(op, nameof(op));

			// The error is reported in finally, after the lock is released, so OnFailed callbacks
			// never run while Pending is held.
			Exception? error = null;
			try
			{
				lock (this.Pending)
				{
					// marqué comme mort? ignorer
					if (this.Status == STATUS_DEAD)
					{
						error = new OperationCanceledException();
						return;
					}

					try
					{
						this.CostInQueue += op.Cost;
						this.Pending.Enqueue(op);

						// Only the first item wakes the worker. While the worker is SCHEDULED or
						// BUSY, later items are picked up by the rescheduling in OnCompleted.
						if (this.Pending.Count == 1)
						{ // il faut réveiller le worker
							// This CAS succeeds only from IDLE, which keeps at most one work item
							// per worker in the pool.
							if (Interlocked.CompareExchange(ref this.Status, STATUS_SCHEDULED, STATUS_IDLE) == STATUS_IDLE)
							{
								ThreadPool.UnsafeQueueUserWorkItem(CallbackHandler, this);
							}
						}
					}
					catch (Exception e)
					{
						error = e;
					}
				}
			}
			finally
			{
				if (error != null)
				{ // opération perdue?
					op.OnFailed(error);
				}
			}
		}

		private void Dispatch()
		{
			// récupérer l'opération en attente
			IOperation? op;
			lock (this.Pending)
			{
				if (this.Status == STATUS_DEAD) return;

				op = this.Pending.Count == 0 ? null : this.Pending.Dequeue();
				if (op == null)
				{ //LES QUEUES SONT VIDES!!!

					#region Thread Pooling

					int status = Volatile.Read(ref this.Status);
					if (status != STATUS_DEAD)
					{ // vider la variable pour indiquer l'idle
						Interlocked.CompareExchange(ref this.Status, STATUS_IDLE, status);
					}

					#endregion

					// FIN!
					return;
				}

				// The cost leaves the queue total here. While the operation runs, WorkloadCost
				// counts it through CurrentJob instead.
				this.CostInQueue -= op.Cost;

				#region Thread Pooling

				// Only a SCHEDULED worker may turn BUSY. In any other state the dequeued operation
				// is reported as canceled and is not run.
				if (Interlocked.CompareExchange(ref this.Status, STATUS_BUSY, STATUS_SCHEDULED) != STATUS_SCHEDULED)
				{ // On a été aborté entretemps! (quelqu'un a appelé Stop() entretemps)
					op.OnCanceled();
					return;
				}

				#endregion
			}

			try
			{
				this.CurrentJob = op;
				// A synchronous throw from ExecuteAsync is routed to OnCompleted with the
				// exception.
				var t = op.ExecuteAsync(this.CancellationSource.Token);
				this.CurrentTask = t;

				#region Thread Pooling

				// attendre la fin de la tache si nécessaire, avant de dispacher la suivante
				if (t.IsCompleted)
				{
					// A task that has already finished is completed inline, with no continuation.
					this.OnCompleted(t, null);
				}
				else
				{
					// ExecuteSynchronously runs completion on the thread that finished the task.
					// The next operation still goes back through the pool.
					t.ContinueWith(ContinuationHandler, this, TaskContinuationOptions.ExecuteSynchronously);
				}

				#endregion
			}
			catch (Exception e)
			{
				OnCompleted(null, e);
			}
		}

		private void OnCompleted(Task t, Exception e)
		{
			try
			{
				#region Gestion des Etats

				if (e != null)
				{ // l'exception a été interceptée plus tôt => ça ne peut pas être une tâche annulée
					this.CurrentJob?.OnFailed(e);
				}
				else if (t.Status != TaskStatus.RanToCompletion)
				{ // la tache n'a pas été complétée correctement
					if (t.Status == TaskStatus.Canceled)
					{ // annulé
						this.CurrentJob?.OnCanceled();
					}
					else
					{ // erreur
						// For a faulted task, only the first inner exception is reported.
						this.CurrentJob?.OnFailed(t.Exception!.InnerException);
					}
				}

				#endregion
			}
			catch (Exception)
			{
			}
			finally
			{
				// These are cleared before rescheduling so WorkloadCost stops counting the
				// finished job.
				this.CurrentJob = null;
				this.CurrentTask = null;

				#region Thread Pooling

				lock (this.Pending)
				{
					if (this.Pending.Count > 0)
					{ // il reste du taf => le worker reste busy
						// This CAS fails if Stop set DEAD in the meantime, so a dead worker is
						// never queued again.
						if (Interlocked.CompareExchange(ref this.Status, STATUS_SCHEDULED, STATUS_BUSY) == STATUS_BUSY)
						{ // on peut relancer une task dans le pool
							ThreadPool.UnsafeQueueUserWorkItem(CallbackHandler, this);
						}
					}
					else
					{ // il ne reste plus rien => le worker est vide
						Interlocked.CompareExchange(ref this.Status, STATUS_IDLE, STATUS_BUSY);
					}
				}

				#endregion
			}
		}

		/// <summary>Cost estimé du travail actuellement en queue dans ce worker</summary>
		public double WorkloadCost => this.CostInQueue + (this.CurrentJob?.Cost ?? 0) + Delta * this.Pending.Count;

		/// <summary>Delta added for each task already in queue, to alternare between several queued with the same total estimated cost</summary>
		private const double Delta = 0.01;

		public bool Accept(IOperation op)
		{
			// The operation itself is not inspected. Only a dead worker refuses work.
			if (Volatile.Read(ref this.Status) == STATUS_DEAD)
				return false;

			return true;
		}

		[Conditional("FULL_DEBUG")]
		private void Log(string msg)
		{
		}

	}

}
