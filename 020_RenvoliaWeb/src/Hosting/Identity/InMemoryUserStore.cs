/*
 * Keeps users in a dictionary keyed by Id, guarded by a single ReaderWriterLockSlim, and
 * implements the create, read, update and delete operations of UserStoreBase over it. Every user
 * passed in or handed out goes through the clone delegate, so the dictionary holds the delegate's
 * result rather than the caller's object. Lookups take the read lock. Create and update take an
 * upgradable read lock to check Id, name and email uniqueness, then upgrade to the write lock to
 * store. Key strings are turned into TKey by the deserializer delegate, which defaults to the base
 * class conversion.
 */
namespace Renvolia.Web.Hosting.Identity
{
	using System.Diagnostics;
	using Renvolia.Threading;

	/// <summary>User store that exists in memory only</summary>
	[DebuggerDisplay("Users={m_users.Count}")]
	public class InMemoryUserStore<TUser, TKey> : UserStoreBase<TUser, TKey>
		where TKey : IEquatable<TKey>
		where TUser : IdentityUser<TKey>, new()
	{
		private readonly Dictionary<TKey, TUser> m_users;
		private readonly ReaderWriterLockSlim m_lock = new();
		private readonly Func<TKey, string> m_serializer;
		private readonly Func<string, TKey> m_deserializer;
		private readonly Func<TUser, TUser> m_clone;

		public InMemoryUserStore(Func<TUser, TUser> clone)
			: this(new Dictionary<TKey, TUser>(EqualityComparer<TKey>.Default), clone)
		{
		}

		public InMemoryUserStore(IEqualityComparer<TKey>? comparer, Func<TUser, TUser> clone)
		{
			Contract.NotNull(clone);

			m_clone = clone;
			m_users = new Dictionary<TKey, TUser>(comparer ?? EqualityComparer<TKey>.Default);

			m_serializer = ConvertKeyToString;
			m_deserializer = ConvertKeyFromString;
		}

		public InMemoryUserStore(Dictionary<TKey, TUser> users, Func<TUser, TUser> clone)
		{
			Contract.NotNull(users);
			Contract.NotNull(clone);

			// The caller's dictionary is used directly, not copied, so changes made through it
			// elsewhere bypass the lock, and Dispose clears it.
			m_users = users;
			m_clone = clone;
			m_serializer = ConvertKeyToString;
			m_deserializer = ConvertKeyFromString;
		}

		public InMemoryUserStore(Func<TUser, TUser> clone, Func<TKey, string> serializer, Func<string, TKey> deserializer)
		{
			m_users = new Dictionary<TKey, TUser>(EqualityComparer<TKey>.Default);
			Contract.NotNull(clone);
			m_clone = clone;
			m_serializer = serializer;
			m_deserializer = deserializer;
		}

		public InMemoryUserStore(Dictionary<TKey, TUser> users, Func<TUser, TUser> clone, Func<TKey, string> serializer, Func<string, TKey> deserializer)
		{
			Contract.NotNull(users);
			Contract.NotNull(clone);

			m_users = users;
			m_clone = clone;
			m_serializer = serializer;
			m_deserializer = deserializer;
		}

		protected TUser Memoize(TUser user)
		{
			// Every user value entering or leaving the store passes through here.
			return m_clone(user);
		}

		public List<string?> GetAllUserNames()
		{
			List<string?> names;
			using (m_lock.GetReadLock())
			{
				// Distinct uses default case-sensitive string equality, so "Bob" and "bob" both
				// stay, and the later case-insensitive sort places them next to each other.
				names = m_users.Values.Select(usr => usr.UserName).Where(s => s != null).Distinct().ToList();
			}

			names.Sort(StringComparer.OrdinalIgnoreCase);
			return names;
		}

		public List<string?> GetAllEmails()
		{
			List<string?> emails;
			using (m_lock.GetReadLock())
			{
				emails = m_users.Values.Select(user => user.Email).Where(s => s != null).ToList();
			}

			emails.Sort(StringComparer.OrdinalIgnoreCase);
			return emails;
		}

		public List<TUser> GetAllUsers()
		{
			List<TUser> all;
			using (m_lock.GetReadLock())
			{
				all = m_users.Values.ToList();
			}

			// Cloning and sorting run on a snapshot after the lock is released. OrderBy uses
			// Comparer<TKey>.Default, which throws when TKey has no ordering.
			return all.Select(Memoize).OrderBy(user => user.Id).ToList();
		}

		/// <summary>LINQ-friendly accessor</summary>
		public IQueryable<TUser> QueryUsers()
		{
			return GetAllUsers().AsQueryable();
		}

		#region UserStoreBase<TUser, TKey>...

		protected override void Dispose(bool disposing)
		{
			try
			{
				if (disposing)
				{
					using (m_lock.GetWriteLock())
					{
						// Clears under the write lock. The base call in finally sets the disposed
						// flag even if clearing throws.
						m_users.Clear();
					}
				}
			}
			finally
			{
				base.Dispose(disposing);
			}
		}

		public override Task CreateAsync(TUser user, CancellationToken ct)
		{
			Contract.NotNull(user);

			var copy = Memoize(user);

			// An upgradable read lock admits plain readers but excludes other upgradable and write
			// holders, so no other create or update can run between the uniqueness check and the
			// insert.
			using (m_lock.GetUpgradableReadLock())
			{
				var comparer = m_users.Comparer;
				// SameEmail treats all blank emails as equal. A user with Email null therefore
				// collides with a new user whose Email is "", and two null NormalizedUserName
				// values also collide.
				if (m_users.Values.Any(usr => comparer.Equals(usr.Id, copy.Id) || usr.NormalizedUserName == copy.NormalizedUserName || SameEmail(usr.Email, copy.Email)))
				{
					throw new InvalidOperationException("There is already a user in the database with the same Id, Name or Email");
				}

				using (m_lock.GetWriteLock())
				{
					// Checked only once the write lock is held, so a Dispose that cleared the
					// dictionary in the meantime stops the insert.
					ThrowIfDisposed();
					ct.ThrowIfCancellationRequested();

					m_users[user.Id] = copy;
				}
			}
			return Task.CompletedTask;
		}

		public override Task DeleteAsync(TUser user, CancellationToken ct)
		{
			Contract.NotNull(user);

			ct.ThrowIfCancellationRequested();

			var key = user.Id;

			using (m_lock.GetWriteLock())
			{
				ThrowIfDisposed();
				ct.ThrowIfCancellationRequested();

				m_users.Remove(key);
			}

			return Task.CompletedTask;
		}

		public override Task<TUser?> FindByIdAsync(string userId, CancellationToken ct)
		{
			Contract.NotNull(userId);

			ct.ThrowIfCancellationRequested();

			// Runs before any lock. With the default converter, an unparsable string such as "abc"
			// for an int key throws from Convert.ChangeType.
			var id = m_deserializer(userId);

			TUser? user;
			using (m_lock.GetReadLock())
			{
				ThrowIfDisposed();
				ct.ThrowIfCancellationRequested();

				// Allow null, if user does not exist.
				m_users.TryGetValue(id, out user);
			}
			// Callers get the clone delegate's result, not the stored instance, so their edits
			// take effect only through UpdateAsync.
			if (user != null) user = Memoize(user);
			return Task.FromResult(user);
		}

		public override Task<TUser?> FindByNameAsync(string normalizedName, CancellationToken ct)
		{
			Contract.NotNull(normalizedName);

			ct.ThrowIfCancellationRequested();

			TUser? user;
			using (m_lock.GetReadLock())
			{
				ThrowIfDisposed();
				ct.ThrowIfCancellationRequested();

				user = m_users.Values.FirstOrDefault(usr => usr.NormalizedUserName == normalizedName);
			}
			if (user != null) user = Memoize(user);
			return Task.FromResult(user);
		}

		public override Task UpdateAsync(TUser user, CancellationToken ct)
		{
			Contract.NotNull(user);

			ct.ThrowIfCancellationRequested();

			var copy = Memoize(user);

			if (string.IsNullOrWhiteSpace(copy.UserName)) throw new InvalidOperationException("User name cannot be null or empty");

			using (m_lock.GetUpgradableReadLock())
			{
				ThrowIfDisposed();
				ct.ThrowIfCancellationRequested();

				if (m_users.TryGetValue(copy.Id, out var existing) && existing != null)
				{ // compatibility with the default Microsoft.AspNet.Identity.InMemoryUserStore that considers UPDATE as an INSERT when the user does not exist

					// With a custom key comparer, the lookup can find a stored Id that Equals
					// still treats as different, and that case is rejected here. For example, a
					// case-insensitive comparer finds "abc" for "ABC".
					if (!existing.Id.Equals(copy.Id)) throw new InvalidOperationException("User ID cannot change");

					// check unicity of user name unless it doesn't change
					if (existing.NormalizedUserName != copy.NormalizedUserName && m_users.Values.Any(usr => usr.NormalizedUserName == copy.NormalizedUserName))
					{
						throw new InvalidOperationException("There is already another user in the database with the same Name");
					}

					// SameEmail treats a change from one blank value to another, such as null to
					// "", as no change, so the uniqueness scan is skipped.
					if (!SameEmail(existing.Email, copy.Email) && m_users.Values.Any(usr => SameEmail(usr.Email, copy.Email)))
					{
						throw new InvalidOperationException("There is already another user in the database with the same Email Address");
					}
				}

				using (m_lock.GetWriteLock())
				{
					ThrowIfDisposed();
					ct.ThrowIfCancellationRequested();

					// When no stored user had this Id, control reaches here without any uniqueness
					// check, and the user is inserted.
					m_users[copy.Id] = copy;
				}
			}
			return Task.CompletedTask;
		}

		#endregion

		#region IUserEmailStore<TUser>...

		public override Task<TUser?> FindByEmailAsync(string email, CancellationToken ct)
		{
			Contract.NotNull(email);

			ct.ThrowIfCancellationRequested();

			TUser? user;
			using (m_lock.GetReadLock())
			{
				ThrowIfDisposed();
				ct.ThrowIfCancellationRequested();

				var normalizedEmail = NormalizeEmail(email);
				user = m_users.Values.FirstOrDefault(usr => string.Equals(usr.Email, normalizedEmail, StringComparison.OrdinalIgnoreCase));
			}
			if (user != null) user = Memoize(user);
			return Task.FromResult(user);
		}

		#endregion
	}
}
