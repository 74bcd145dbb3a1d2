/*
 * Defines the user record a store keeps and the type/value claim pairs attached to it. A user is a
 * mutable bag of properties, and its copy constructor duplicates every property so a store can
 * keep or hand out separate instances. Claims travel as IdentityClaim values that convert to and
 * from System.Security.Claims.Claim.
 */
namespace Renvolia.Web.Hosting.Identity
{
	using System.Collections.Immutable;
	using System.Security.Claims;

	/// <summary>Base class for a user object</summary>
	/// <typeparam name="TKey">Type of the unique identifier</typeparam>
	public class IdentityUser<TKey>
		where TKey : IEquatable<TKey>
	{
		/// <summary>
		/// default! leaves Id at default(TKey), which is 0 for an int key or null for a reference
		/// type, until a constructor or caller sets it.
		/// </summary>
		public TKey Id { get; set; } = default!;

		public IdentityUserState State { get; set; }

		public string? UserName { get; set; }

		public string? NormalizedUserName { get; set; }

		/// <summary>Hashed or encrypted version of the password</summary>
		public string? HashedPassword { get; set; }

		public DateTimeOffset? NotBefore { get; set; }

		public DateTimeOffset? NotAfter { get; set; }

		public string? Email { get; set; }

		public bool EmailConfirmed { get; set; }

		public string? PhoneNumber { get; set; }

		public bool PhoneConfirmed { get; set; }

		public string? SecurityStamp { get; set; }

		public int AccessFailedCount { get; set; }

		public bool AutoLockEnabled { get; set; }

		public DateTimeOffset? AutoLockEnd { get; set; }

		/// <summary>
		/// Starts as an empty list rather than null; the claim methods in UserStoreBase still treat
		/// a null list as empty if one is assigned later.
		/// </summary>
		public ImmutableList<IdentityClaim> Claims { get; set; } = ImmutableList<IdentityClaim>.Empty;

		public IdentityUser()
		{
		}

		public IdentityUser(TKey userId, string userName)
		{
			this.Id = userId;
			this.UserName = userName;
		}

		public IdentityUser(IdentityUser<TKey> copy)
		{
			Contract.NotNull(copy);

			this.Id = copy.Id;
			this.State = copy.State;
			this.UserName = copy.UserName;
			this.NormalizedUserName = copy.NormalizedUserName;
			this.HashedPassword = copy.HashedPassword;
			this.NotBefore = copy.NotBefore;
			this.NotAfter = copy.NotAfter;
			this.Email = copy.Email;
			this.EmailConfirmed = copy.EmailConfirmed;
			this.PhoneNumber = copy.PhoneNumber;
			this.PhoneConfirmed = copy.PhoneConfirmed;
			this.SecurityStamp = copy.SecurityStamp;
			this.AccessFailedCount = copy.AccessFailedCount;
			this.AutoLockEnabled = copy.AutoLockEnabled;
			this.AutoLockEnd = copy.AutoLockEnd;
			// The immutable list can be shared by reference between original and copy because
			// neither can change it in place. A null source list becomes an empty list.
			this.Claims = copy.Claims ?? ImmutableList<IdentityClaim>.Empty;
		}

	}

	/// <summary>Claim associated with an identity</summary>
	public class IdentityClaim : IEquatable<IdentityClaim>
	{
		public IdentityClaim()
		{
		}

		public IdentityClaim(string type, string value)
		{
			this.Type = type;
			this.Value = value;
		}

		public IdentityClaim(Claim claim)
		{
			// Only Type and Value are kept; the claim's issuer, value type and properties are
			// dropped.
			this.Type = claim.Type;
			this.Value = claim.Value;
		}

		public string? Type { get; set; }

		public string? Value { get; set; }

		public Claim ToClaim()
		{
			// The Claim constructor throws ArgumentNullException if Type or Value is still null.
			return new Claim(this.Type!, this.Value!);
		}

		public bool Equals(IdentityClaim other)
		{
			// Both parts compare ordinally and case-sensitively, so ("role","Admin") differs from
			// ("Role","Admin"). UserStoreBase's claim comparer ignores case on Type instead.
			return other != null && string.Equals(this.Type, other.Type, StringComparison.Ordinal) && string.Equals(this.Value, other.Value, StringComparison.Ordinal);
		}
	}

}
