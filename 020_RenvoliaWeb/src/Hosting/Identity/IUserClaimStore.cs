/*
 * Extends the user store so that each user's claims can be read, added, replaced or removed.
 */
namespace Renvolia.Web.Hosting.Identity
{
	using System.Collections.Generic;
	using System.Security.Claims;

	/// <summary>Store of the claims of the users</summary>
	public interface IUserClaimStore<TUser> : IUserStore<TUser>
	{
		IReadOnlyList<Claim> GetClaims(TUser user);

		void AddClaims(TUser user, IEnumerable<Claim> claims);

		/// <summary>
		/// Puts newClaim in the place of claim for that user.
		/// </summary>
		void ReplaceClaim(TUser user, Claim claim, Claim newClaim);

		void RemoveClaims(TUser user, IEnumerable<Claim> claims);
	}

}
