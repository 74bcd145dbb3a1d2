/*
 * Defines a unit of work that an OperationWorker runs in queue order: it carries an id, a cost, a
 * status and timings, runs through ExecuteAsync, and receives failure or cancel callbacks.
 * Sub-interfaces expose its Task for awaiting.
 */
namespace Renvolia.Monitoring.PdfConverter
{
	using System;
	using System.Runtime.CompilerServices;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Tools;
	using NodaTime;

	public interface IOperation
	{
		long Id { get; }
		/// <summary>
		/// The worker adds this to its queued load on enqueue and subtracts it again on dequeue.
		/// </summary>
		double Cost { get; }

		OperationStatus Status { get; }

		Instant ScheduledAt { get; }
		Instant StartedAt { get; }
		Instant CompletedAt { get; }

		Duration Elapsed { get; }

		Task ExecuteAsync(CancellationToken ct);

		void OnFailed(Exception error);

		void OnCanceled();

		bool Cancel();

		OperationWorker? OperationWorker { get; set; }
	}

	public interface IVoidOperation : IOperation
	{
		Task Task { get; }

		void Await();

		ConfiguredTaskAwaitable.ConfiguredTaskAwaiter GetAwaiter();

	}

	public interface IOperation<TResult> : IOperation
	{
		Task<TResult> Task { get; }

		TResult Await();

		ConfiguredTaskAwaitable<TResult>.ConfiguredTaskAwaiter GetAwaiter();

	}

	public enum OperationStatus
	{
		Pending,
		Processing,
		Completed,
		Faulted,
		Canceled
	}

}
