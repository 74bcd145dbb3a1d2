namespace Renvolia.Web.Hosting
{
	using System;
	using System.Diagnostics;
	using System.Threading;
	using Renvolia.Diagnostics.Contracts;
	using JetBrains.Annotations;

	/// <summary>Represents a logical transaction that is being processed on a given connection (shared)</summary>
	[PublicAPI, DebuggerDisplay("Name={m_name}, Completed={m_completed}, Failed={m_failed}, Id={m_id}")]
	public sealed class DspConnectionTransaction : IDisposable
	{

		/// <summary>Unique ID of this logical transaction</summary>
		private readonly string m_id;

		/// <summary>Friendly name of this transaction (ex: "save")</summary>
		private readonly string m_name;

		/// <summary>
		/// Written only inside TryComplete under m_lock; volatile so that the Completed and Failed
		/// getters, which read without the lock, see the latest values.
		/// </summary>
		private volatile bool m_completed;
		private volatile bool m_failed;
		private readonly object m_lock = new object();
		/// <summary>
		/// Disposed as soon as the transaction completes, so a later cancellation can no longer
		/// call Dispose and detach the item from the connection.
		/// </summary>
		private CancellationTokenRegistration m_tokenRegistration;

		private DspWebConnection m_connection;
		private Action<DspConnectionTransaction, bool> m_onComplete;

		/// <summary>Create a new DSP connection starting a logcal transaction on a DSP connection</summary>
		/// <param name="connexion">DSP Connection to which his transaction is added</param>
		/// <param name="name">Optional name of the transaction (for debugging purpose)</param>
		/// <param name="onComplete">Optional callback triggered when the transaction is completed (commit or rollback)</param>
		/// <param name="token">Cancellation token that can commit or rollback the transaction</param>
		/// <remarks>You must specify a name, if you want to be able to use <see cref="StartNewTransaction"/></remarks>
		internal DspConnectionTransaction(DspWebConnection connexion, string name, Action<DspConnectionTransaction, bool> onComplete, CancellationToken token)
		{
			m_id = Guid.NewGuid().ToString();
			m_name = name;
			m_connection = connexion;
			m_onComplete = onComplete;
			// Cancelling the token disposes the transaction, which counts as a rollback if it had
			// not completed. An already cancelled token runs Dispose right here, inside the
			// constructor.
			m_tokenRegistration = token.Register(this.Dispose);
		}

		/// <summary>Start a new transaction, on a DSP context</summary>
		/// <param name="context">DSP Context that owns the connection onto which the transaction will be attached</param>
		/// <param name="name">Name of the logical transaction (ex: "save")</param>
		/// <param name="onComplete">Callback called on when the transaction is completed (commit or rollback)</param>
		public static DspConnectionTransaction StartNewTransaction([NotNull] IDspWebContext context, [NotNull] string name, [CanBeNull] Action<DspConnectionTransaction, bool> onComplete)
		{
			Contract.NotNull(context, nameof(context));
			Contract.NotNullOrEmpty(name, nameof(name));
			const string PREFIX = "transaction:"; // avoid conflicts with other items on the same connection..

			// only one transaction of the same name at a time
			var key = PREFIX + name;
			// The prefix keeps transactions apart from other items on the connection. The cast
			// throws if another kind of object was stored under this key.
			var transaction = (DspConnectionTransaction)context.Connection.GetItem(key);
			if (transaction != null)
			{
				// A running transaction of the same name is returned as is; the onComplete given
				// in this call is then ignored and the first one is kept.
				if (!transaction.Completed) return transaction;
				// A completed transaction only needs detaching here; its callback has already run
				// and will not run again.
				transaction.Dispose();
			}

			transaction = new DspConnectionTransaction(context.Connection, name, onComplete, context.Cancellation);
			context.Connection.AttachItem(key, transaction);
			return transaction;
		}

		/// <summary>Name of this logical transaction</summary>
		[NotNull]
		public string Name => m_name;

		/// <summary>Unique ID of this transaction</summary>
		[NotNull]
		public string Id => m_id;

		/// <summary>Returns true if this transaction has completed</summary>
		public bool Completed => m_completed;

		/// <summary>Returns true if this transaction has completed with an error</summary>
		public bool Failed => m_failed;

		/// <summary>Commit this transaction</summary>
		/// <remarks>Trigger the <c>onComplete</c> callback with <c>failed=false</c> if one was set</remarks>
		public void Commit()
		{
			// Committing twice does nothing. Committing after a rollback throws, and that includes
			// a Dispose or a cancellation.
			if (!TryComplete(false))
			{
				if (m_failed) throw new InvalidOperationException("Transaction was already rolled back");
			}
			else
			{
				// The registration is released before the callback, so cancellation cannot fire
				// while the callback runs.
				m_tokenRegistration.Dispose();
				m_onComplete?.Invoke(this, false);
			}
		}

		/// <summary>Rollback this transaction</summary>
		/// <remarks>Trigger the <c>onComplete</c> callback with <c>failed=true</c> if one was set</remarks>
		public void Rollback()
		{
			// Rolling back twice does nothing. Rolling back after a commit throws.
			if (!TryComplete(true))
			{
				if (!m_failed) throw new InvalidOperationException("Transaction was already committed");
			}
			else 
			{
				m_tokenRegistration.Dispose();
				m_onComplete?.Invoke(this, true);
			}
		}

		/// <summary>Cleanup the transaction before is gets garbaged collected</summary>
		public void Dispose()
		{
			// Disposing an uncompleted transaction counts as a rollback and calls onComplete with
			// failed=true.
			if (TryComplete(true))
			{
				m_tokenRegistration.Dispose();
				m_onComplete?.Invoke(this, true);
			}
			// Runs even when already completed, so the transaction is always detached. The key
			// must match the prefix used in StartNewTransaction. Repeated calls are harmless
			// because m_connection is cleared.
			m_connection?.DetachItem("transaction:" + m_name, false);
			m_connection = null;
			m_onComplete = null;
		}

		/// <summary>
		/// The check-and-set is atomic, so only one of several concurrent Commit, Rollback or
		/// Dispose calls wins, and onComplete runs at most once.
		/// </summary>
		private bool TryComplete(bool failed)
		{
			lock (m_lock)
			{
				if (m_completed) return false;
				// Set before m_completed, so a reader that sees Completed=true also sees the final
				// Failed value.
				m_failed = failed;
				m_completed = true;
				return true;
			}
		}

	}

}
