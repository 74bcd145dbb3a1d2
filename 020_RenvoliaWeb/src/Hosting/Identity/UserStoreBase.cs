/*
 * Supplies the shared part of a user store for the user, email, password, lockout, security stamp,
 * phone and claim store interfaces it implements. Subclasses provide storage for create, delete,
 * update and the find methods. This class provides the per-field accessors, key conversion, email
 * comparison, failed-access counting, claim editing and the disposed flag. Accessors and claim
 * methods only read or change the TUser object passed in, so a change reaches storage only when
 * that object is handed to a subclass method such as UpdateAsync. ThrowIfDisposed lets subclasses
 * refuse work once Dispose has run.
 */
namespace Renvolia.Web.Hosting.Identity
{
	using System.Collections.Immutable;
	using System.Globalization;
	using System.Security.Claims;
	using Renvolia.Collections;

	/// <summary>
	/// Base implementation for a user store
	/// </summary>
	public abstract class UserStoreBase<TUser, TKey> :
		IUserStore<TUser>,
		IUserEmailStore<TUser>,
		IUserPasswordStore<TUser>,
		IUserLockoutStore<TUser>,
		IUserSecurityStampStore<TUser>,
		IUserPhoneNumberStore<TUser>,
		IUserClaimStore<TUser>
		where TKey : IEquatable<TKey>
		where TUser : IdentityUser<TKey>
	{

		/// <summary>
		/// Set by Dispose(bool) and never cleared; only ThrowIfDisposed reads it.
		/// </summary>
		private bool m_disposed;

		#region IUserStore...

		public abstract Task CreateAsync(TUser user, CancellationToken ct);

		public abstract Task DeleteAsync(TUser user, CancellationToken ct);

		public abstract Task<TUser?> FindByIdAsync(string userId, CancellationToken ct);

		public abstract Task<TUser?> FindByNameAsync(string normalizedUserName, CancellationToken ct);

		public abstract Task UpdateAsync(TUser user, CancellationToken ct);

		#endregion

		#region IUserEmailStore<TUser>...

		public abstract Task<TUser?> FindByEmailAsync(string email, CancellationToken ct);

		#endregion

		#region IDisposable...

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// Overrides must call this base method for the flag to be set; InMemoryUserStore does
			// so in a finally block.
			m_disposed = true;
		}

		protected void ThrowIfDisposed()
		{
			if (m_disposed) throw new ObjectDisposedException(GetType().Name);
		}

		#endregion

		#region Converters...

		protected virtual string ConvertKeyToString(TKey key)
		{
			// Invariant culture keeps the text independent of the current culture; an int key 42
			// becomes "42".
			return Convert.ToString(key, CultureInfo.InvariantCulture)!;
		}

		protected virtual TKey ConvertKeyFromString(string userId)
		{
			Contract.NotNull(userId);

			// Convert.ChangeType needs TKey to be IConvertible. "42" becomes 42 for an int key,
			// while a type such as Guid makes it throw InvalidCastException. The InMemoryUserStore
			// constructors that take converter delegates use their own deserializer in
			// FindByIdAsync instead.
			return (TKey) Convert.ChangeType(userId, typeof(TKey), CultureInfo.InvariantCulture);
		}

		#endregion

		#region IUserStore<TUser>...

		public virtual string GetUserId(TUser user)
		{
			return ConvertKeyToString(user.Id);
		}

		public virtual string GetUserName(TUser user)
		{
			return user.UserName;
		}

		public virtual void SetUserName(TUser user, string userName)
		{
			user.UserName = userName;
		}

		public virtual string? GetNormalizedUserName(TUser user)
		{
			return user.NormalizedUserName;
		}

		public virtual void SetNormalizedUserName(TUser user, string? normalizedName)
		{
			user.NormalizedUserName = normalizedName;
		}

		public virtual IdentityUserState GetUserState(TUser user)
		{
			return user.State;
		}

		public virtual void SetUserState(TUser user, IdentityUserState state)
		{
			user.State = state;
		}

		public virtual DateTimeOffset? GetNotBefore(TUser user)
		{
			return user.NotBefore;
		}

		public virtual void SetNotBefore(TUser user, DateTimeOffset? notBefore)
		{
			user.NotBefore = notBefore;
		}

		public virtual DateTimeOffset? GetNotAfter(TUser user)
		{
			return user.NotAfter;
		}

		public virtual void SetNotAfter(TUser user, DateTimeOffset? notAfter)
		{
			user.NotAfter = notAfter;
		}

		#endregion

		#region IUserPasswordStore<TUser>...

		public string GetHashedPassword(TUser user)
		{
			return user.HashedPassword;
		}

		public bool HasPassword(TUser user)
		{
			// Null and empty both mean no password; a whitespace-only hash still counts as one.
			return !string.IsNullOrEmpty(user.HashedPassword);
		}

		public void SetPasswordHash(TUser user, string? passwordHash)
		{
			user.HashedPassword = passwordHash;
		}

		#endregion IUserPasswordStore<TUser>

		#region IUserEmailStore<TUser>...

		protected virtual string? NormalizeEmail(string email) => string.IsNullOrWhiteSpace(email) ? null : email.ToLowerInvariant();

		protected virtual bool SameEmail(string? left, string? right)
		{
			// All blank values match each other: null, "" and "   " compare equal, so two users
			// without an email count as having the same email.
			if (string.IsNullOrWhiteSpace(left))
			{ // empty
				return string.IsNullOrWhiteSpace(right);
			}
			else
			{ // non-empty
				return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
			}
		}

		public virtual string? GetEmail(TUser user)
		{
			return user.Email;
		}

		public virtual bool GetEmailConfirmed(TUser user)
		{
			return user.EmailConfirmed;
		}

		public virtual void SetEmail(TUser user, string? email)
		{
			user.Email = email;
		}

		public virtual void SetEmailConfirmed(TUser user, bool confirmed)
		{
			user.EmailConfirmed = confirmed;
		}

		public virtual string? GetPhoneNumber(TUser user)
		{
			return user.PhoneNumber;
		}

		public bool GetPhoneNumberConfirmed(TUser user)
		{
			return user.PhoneConfirmed;
		}

		public void SetPhoneNumber(TUser user, string? phoneNumber)
		{
			user.PhoneNumber = phoneNumber;
		}

		public void SetPhoneNumberConfirmed(TUser user, bool confirmed)
		{
			user.PhoneConfirmed = confirmed;
		}

		#endregion

		#region IUserLockoutStore<TUser>...

		public int GetAccessFailedCount(TUser user)
		{
			return user.AccessFailedCount;
		}

		public bool GetAutoLockEnabled(TUser user)
		{
			return user.AutoLockEnabled;
		}

		public DateTimeOffset? GetAutoLockEndDate(TUser user)
		{
			return user.AutoLockEnd;
		}

		public int IncrementAccessFailedCount(TUser user)
		{
			var cpt = user.AccessFailedCount;
			// Normally 2 becomes 3 and 3 is returned. In the checked block, incrementing
			// int.MaxValue throws OverflowException before the property is written, so the stored
			// count stays unchanged.
			checked { ++cpt; }
			user.AccessFailedCount = cpt;
			return cpt;
		}

		public bool ResetAccessFailedCount(TUser user)
		{
			// Returns false and writes nothing when the count is already zero; true means the
			// count was reset.
			if (user.AccessFailedCount == 0) return false;

			user.AccessFailedCount = 0;
			return true;
		}

		public void SetAutoLockEnabled(TUser user, bool enabled)
		{
			user.AutoLockEnabled = enabled;
		}

		public void SetAutoLockEndDate(TUser user, DateTimeOffset? lockUntil)
		{
			user.AutoLockEnd = lockUntil;
		}

		#endregion IUserLockoutStore<TUser>

		#region IUserSecurityStampStore<TUser>...

		public string? GetSecurityStamp(TUser user)
		{
			return user.SecurityStamp;
		}

		public void SetSecurityStamp(TUser user, string? stamp)
		{
			user.SecurityStamp = stamp;
		}

		#endregion IUserSecurityStampStore<TUser>

		#region IUserClaimStore<TUser>...

		/// <summary>Comparer for checking equality between Claim instances</summary>
		private sealed class ClaimComparer : IEqualityComparer<Claim>, IEqualityComparer<IdentityClaim>
		{
			/// <summary>Default instance</summary>
			public static readonly ClaimComparer Default = new();

			private ClaimComparer()
			{
			}

			/// <summary>
			/// Type compares ignoring case and Value ordinally, so ("Role","x") equals ("role","x")
			/// but not ("role","X").
			/// </summary>
			public bool Equals(IdentityClaim? x, IdentityClaim? y)
			{
				if (object.ReferenceEquals(x, y)) return true;
				if (y == null) return false;
				return string.Equals(x!.Type, y.Type, StringComparison.OrdinalIgnoreCase)
					&& string.Equals(x.Value, y.Value, StringComparison.Ordinal);
			}

			public int GetHashCode(IdentityClaim obj)
			{
				if (obj == null) return 0;
				// Uses the same case rules as Equals, so claims that compare equal also hash
				// alike.
				return (StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Type!) * 31) + StringComparer.Ordinal.GetHashCode(obj.Value!);
			}

			public bool Equals(Claim? x, Claim? y)
			{
				if (object.ReferenceEquals(x, y)) return true;
				if (y == null) return false;
				return string.Equals(x!.Type, y.Type, StringComparison.OrdinalIgnoreCase)
					&& string.Equals(x.Value, y.Value, StringComparison.Ordinal);
			}

			public int GetHashCode(Claim obj)
			{
				if (obj == null) return 0;
				return (StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Type!) * 31) + StringComparer.Ordinal.GetHashCode(obj.Value!);
			}

			public bool Equals(KeyValuePair<string, string> x, Claim? y)
			{
				if (y == null) return false;
				return string.Equals(x.Key, y.Type, StringComparison.OrdinalIgnoreCase)
					&& string.Equals(x.Value, y.Value, StringComparison.Ordinal);
			}
		}

		public void AddClaims(TUser user, IEnumerable<Claim> claims)
		{
			Contract.NotNull(user);
			Contract.NotNull(claims);

			// A null Claims list is treated as empty.
			var list = user.Claims ?? ImmutableList<IdentityClaim>.Empty;
			var changed = false;
			foreach (var clm in claims)
			{
				// Throwing here leaves user.Claims untouched, because claims added so far exist
				// only in the local list until the final assignment.
				if (clm == null) throw new ArgumentException("List of claims cannot contain null entries", nameof(claims));
				var ic = new IdentityClaim(clm);

				// The check runs against the growing local list, so repeats within one input are
				// skipped too. With ("role","Admin") stored, adding ("ROLE","Admin") and
				// ("role","admin") adds only the second.
				if (!list.Contains(ic, ClaimComparer.Default))
				{
					list = list.Add(ic);
					changed = true;
				}
			}

			if (changed)
			{
				// Assigned only on change, so the Claims reference stays the same when every input
				// was already present.
				user.Claims = list;
			}
		}

		public IReadOnlyList<Claim> GetClaims(TUser user)
		{
			Contract.NotNull(user);

			var list = user.Claims ?? ImmutableList<IdentityClaim>.Empty;
			// Users without claims get the shared empty array; otherwise each stored claim becomes
			// a new Claim through ToClaim.
			if (list.Count == 0) return Array.Empty<Claim>();

			return list.ToList(ic => ic.ToClaim());
		}

		public void ReplaceClaim(TUser user, Claim claim, Claim newClaim)
		{
			Contract.NotNull(user);
			Contract.NotNull(claim);
			Contract.NotNull(newClaim);

			var list = user.Claims ?? ImmutableList<IdentityClaim>.Empty;
			if (list.Count > 0)
			{
				var oldClaim = new IdentityClaim(claim);
				// Contains uses IdentityClaim.Equals, which is ordinal on both parts, so nothing
				// changes without an exact match. Replace then swaps the first element equal to
				// oldClaim under ClaimComparer, which ignores case on Type.
				if (list.Contains(oldClaim))
				{
					user.Claims = list.Replace(oldClaim, new IdentityClaim(newClaim), ClaimComparer.Default);
				}
			}
		}

		public void RemoveClaims(TUser user, IEnumerable<Claim> claims)
		{
			Contract.NotNull(user);
			Contract.NotNull(claims);

			var list = user.Claims ?? ImmutableList<IdentityClaim>.Empty;
			if (list.Count > 0)
			{
				// A HashSet with ClaimComparer turns each check into a hash lookup and matches
				// Type case-insensitively, so removing ("ROLE","Admin") also removes a stored
				// ("role","Admin").
				var toBeRemoved = new HashSet<IdentityClaim>(claims.Select(c => new IdentityClaim(c)), ClaimComparer.Default);
				var updated = list.RemoveAll(ic => toBeRemoved.Contains(ic));
				// When RemoveAll returns the same instance because nothing matched, the assignment
				// is skipped.
				if (updated != list)
				{
					user.Claims = updated;
				}
			}
		}

		#endregion

	}

}
