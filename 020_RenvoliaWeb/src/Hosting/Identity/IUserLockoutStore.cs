namespace Renvolia.Web.Hosting.Identity
{
	using System;

	/// <summary>Store of the failed sign-ins and locks of the users</summary>
	public interface IUserLockoutStore<TUser> : IUserStore<TUser>
	{
		int GetAccessFailedCount(TUser user);

		/// <summary>Counts a failed sign-in, and returns the new count</summary>
		int IncrementAccessFailedCount(TUser user);

		/// <summary>Clears the count, and returns false if it was already zero</summary>
		bool ResetAccessFailedCount(TUser user);

		bool GetAutoLockEnabled(TUser user);

		void SetAutoLockEnabled(TUser user, bool enabled);

		/// <summary>End of the current lock, if any</summary>
		DateTimeOffset? GetAutoLockEndDate(TUser user);

		void SetAutoLockEndDate(TUser user, DateTimeOffset? lockUntil);
	}

}
