using System.Collections.Generic;

namespace Renvolia.Authentication
{
	/// <summary>Authentication backend (XML, SQL, LDAP, ...) shared by every directory of its type</summary>
	/// <remarks>The <see cref="AuthManager"/> registers one instance per type; each <see cref="UserDirectory"/> calls it with itself.</remarks>
	public interface IAuthority
	{
		/// <summary>Returns the name of this backend type</summary>
		string Id { get; }

		/// <summary>Indicates if this authority can log trusted users</summary>
		bool CanLogTrusted { get; }

		/// <summary>Indicates if this authority can display the 'MAP' link</summary>
		bool CanMapUsers { get; }

		bool CanSearchPukCodes(UserDirectory directory);

		bool CanVerifyPinCodes(UserDirectory directory);

		bool CanSelfRegUsers(UserDirectory directory);

		bool CanListUsers(UserDirectory directory);

		bool CanListGroups(UserDirectory directory);

		bool CanSearchByEmail(UserDirectory directory);

		bool CanSearchByMultiParam(UserDirectory directory);

		int PinCodeSize(UserDirectory directory);

		void Init(AuthManager manager);

		void Shutdown(AuthManager manager);

		void InitDirectory(UserDirectory directory);

		void ShutdownDirectory(UserDirectory directory);

		bool UserExists(UserDirectory directory, string user, LoginOptions options);

		/// <summary>Validates a user, and fills the token with his account</summary>
		bool Logon(UserDirectory directory, Token token, LoginOptions options, string user, string password);

		bool IsMemberOf(UserDirectory directory, Token token, string group, LoginOptions options);

		UserInfo GetUserInfo(UserDirectory directory, string name, LoginOptions options);

		IList<string> ListUsers(UserDirectory directory, string filterName, int start, int count, string sort);

		IList<GroupInfo> ListGroups(UserDirectory directory, string filterName, int start, int count);

		/// <summary>Number of users, or -1 if not available</summary>
		int GetUsersCount(UserDirectory directory, string filterName);

		/// <summary>Number of groups, or -1 if not available</summary>
		int GetGroupsCount(UserDirectory directory);

		void Test(UserDirectory directory);

		void Reset(UserDirectory directory);

		void ResetUserCache(UserDirectory directory, string user);

		void OnBreakerStatusChanged(UserDirectory directory, bool failed);
	}
}
