namespace Renvolia.Web.Hosting.Identity
{
	using System;
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>Store of the user accounts</summary>
	public interface IUserStore<TUser> : IDisposable
	{
		Task CreateAsync(TUser user, CancellationToken ct);

		Task DeleteAsync(TUser user, CancellationToken ct);

		Task UpdateAsync(TUser user, CancellationToken ct);

		/// <summary>Returns the user, or null if there is none with this id</summary>
		Task<TUser> FindByIdAsync(string userId, CancellationToken ct);

		/// <summary>Returns the user, or null if there is none with this normalized name</summary>
		Task<TUser> FindByNameAsync(string normalizedUserName, CancellationToken ct);

		string GetUserId(TUser user);

		string GetUserName(TUser user);

		void SetUserName(TUser user, string userName);

		string GetNormalizedUserName(TUser user);

		void SetNormalizedUserName(TUser user, string normalizedName);

		IdentityUserState GetUserState(TUser user);

		void SetUserState(TUser user, IdentityUserState state);

		/// <summary>Start of the validity of the account, if any</summary>
		DateTimeOffset? GetNotBefore(TUser user);

		void SetNotBefore(TUser user, DateTimeOffset? notBefore);

		/// <summary>End of the validity of the account, if any</summary>
		DateTimeOffset? GetNotAfter(TUser user);

		void SetNotAfter(TUser user, DateTimeOffset? notAfter);
	}

}
