/*
 * Tracks one payment transaction recorded by a StatCollector. Commit and Abort hand the work to
 * the collector, and Dispose aborts a non-empty transaction that was left open. Completed and
 * Aborted are set only after the collector call returns. If that call throws, Failed is set and
 * the exception is rethrown, so Dispose then does nothing.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Statistics;
using System;

// ReSharper disable once CheckNamespace
namespace Renvolia.Watchdoc.Pricings
{

	/// <summary>A payment transaction kept in the statistics (Transactions table), committed or aborted there</summary>
	public sealed class PaymentTransaction : IPaymentTransaction
	{

		private readonly StatCollector m_collector;

		public PaymentTransaction(StatCollector collector, long id, long? parentId, double amount, bool isEmpty)
		{
			Contract.NotNull(collector);

			m_collector = collector;
			this.Id = id;
			this.ParentId = parentId;
			this.Amount = amount;
			this.IsEmpty = isEmpty;
		}

		/// <summary>True if <paramref name="id"/> names no transaction</summary>
		public static bool IsEmptyId(long? id) => id == null || id.Value <= 0;

		/// <summary>True if <paramref name="id"/> names a transaction</summary>
		public static bool IsNotEmptyId(long? id) => !IsEmptyId(id);

		public long Id { get; }

		public double Amount { get; }

		public bool IsEmpty { get; }

		public bool Completed { get; private set; }

		public bool Aborted { get; private set; }

		public bool Failed { get; private set; }

		/// <summary>
		/// A zero or negative parent id counts as no parent: ParentId 0 gives false.
		/// </summary>
		public bool HasParent => IsNotEmptyId(this.ParentId);

		public long? ParentId { get; private set; }

		public void SetParent(IPaymentTransaction parent)
		{
			// A null parent clears the parent id.
			this.ParentId = parent?.Id;
		}

		public void Commit()
		{
			// Unlike Abort, a second Commit throws instead of returning quietly.
			if (this.Completed || this.Aborted) throw new InvalidOperationException($"Transaction #{this.Id} is already {(this.Completed ? "committed" : "aborted")}.");
			try
			{
				m_collector.TransactionCommit(this.Id, this.ParentId);
				this.Completed = true;
			}
			catch (Exception)
			{
				this.Failed = true;
				throw;
			}
		}

		public void Abort(string reason)
		{
			// A transaction already committed or aborted is left as it is, so an explicit abort
			// followed by Dispose aborts only once.
			if (this.Completed || this.Aborted) return;
			try
			{
				m_collector.TransactionAbort(this.Id, reason);
				this.Aborted = true;
			}
			catch (Exception)
			{
				this.Failed = true;
				throw;
			}
		}

		/// <summary>A transaction neither committed nor aborted is aborted</summary>
		public void Dispose()
		{
			// An empty transaction, or one whose collector call failed, is not aborted again.
			if (!this.IsEmpty && !this.Completed && !this.Aborted && !this.Failed) Abort("The transaction was not committed.");
		}

		public override string ToString() => $"Transaction #{this.Id} ({this.Amount})";

	}

}
