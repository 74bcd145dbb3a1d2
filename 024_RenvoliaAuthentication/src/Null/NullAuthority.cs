/*
 * Implements an authority that accepts any user name with any password, reports every user as
 * existing, and places users in no group and never as admin. Logon and GetUserInfo build identity
 * from the same normalized name, lower-cased and trimmed, so the token and the user info agree.
 * Listing throws, and searching, PIN codes and self-registration are reported unsupported.
 */
using Renvolia.Authentication;
using Renvolia.Diagnostics.Contracts;
using System;
using System.Collections.Generic;
using Renvolia.Serialization.Json;

namespace Renvolia.Authentication.Null
{
	public sealed class NullAuthority : IAuthority
	{

		public string Id
		{ get { return "NULLAUTH"; } }

		public bool CanLogTrusted
		{ get { return false; } }

		public bool CanMapUsers
		{ get { return false; } }

		public bool CanSearchPukCodes(UserDirectory directory)
		{
			return false;
		}

		public bool CanVerifyPinCodes(UserDirectory directory)
		{
			return false;
		}

		public bool CanSelfRegUsers(UserDirectory directory)
		{
			return false;
		}

		public bool CanListUsers(UserDirectory directory)
		{
			return false;
		}

		public bool CanListGroups(UserDirectory directory)
		{
			return false;
		}

		public bool CanSearchByEmail(UserDirectory directory)
		{
			return false;
		}

		public bool CanSearchByMultiParam(UserDirectory directory)
		{
			return false;
		}

		public int PinCodeSize(UserDirectory directory)
		{
			return 0;
		}

		public void Init(AuthManager d)
		{
		}

		public void Shutdown(AuthManager d)
		{
		}

		public bool UserExists(UserDirectory directory, string user, LoginOptions options)
		{
			// Every name is reported as existing, since no lookup is made.
			return true;
		}

		public void InitDirectory(UserDirectory directory)
		{
		}

		public void ShutdownDirectory(UserDirectory directory)
		{
		}

		/// <summary>
		/// The password is never examined. Example: user " Bob " in directory D gives Name bob and
		/// Account D\bob, with bob also used as InternalUserId and FullName.
		/// </summary>
		public bool Logon(UserDirectory directory, Token token, LoginOptions options, string user, string password)
		{
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNull(token, nameof(token));
			Contract.NotNull(user, nameof(user));

			// accept any login
			token.Name = user.ToLowerInvariant().Trim();
			token.Account = directory.Id + "\\" + token.Name;
			token.InternalUserId = token.Name;
			token.Domain = directory.Id;
			token.FullName = token.Name;
			token.EMail = null;
			token.AuthorityId = this.Id;
			token.IsAnonymous = false;
			token.IsAdmin = false;
			// Adds an empty group set, in line with IsMemberOf always returning false.
			token.AddGroups(new string[0]);
			return true;
		}

		public bool IsMemberOf(UserDirectory directory, Token token, string group, LoginOptions options)
		{
			// account is never member of any group
			return false;
		}

		public UserInfo GetUserInfo(UserDirectory directory, string name, LoginOptions options)
		{
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNull(name, nameof(name));

			// Mirrors the fields that Logon writes into the token, so a lookup gives the same
			// identity a logon would produce.
			return new UserInfo
			{
				User = name.ToLowerInvariant().Trim(),
				Domain = directory.Id,
				Account = directory.Id + "\\" + name.ToLowerInvariant().Trim(),
				InternalUserId = name.ToLowerInvariant().Trim(),
				FullName = name.ToLowerInvariant().Trim(),
				Email = null,
				IsAdmin = false
			};
		}

		IList<string> IAuthority.ListUsers(UserDirectory directory, string filterName, int start, int count, string sort)
		{
			throw new NotSupportedException("Null directories don't support user listing!");
		}

		IList<GroupInfo> IAuthority.ListGroups(UserDirectory directory, string filterName, int start, int count)
		{
			throw new NotSupportedException("Null directories don't support group listing!");
		}

		/// <summary>
		/// No counts are available, so both counts return -1.
		/// </summary>
		int IAuthority.GetUsersCount(UserDirectory directory, string filterName)
		{
			return -1;
		}

		int IAuthority.GetGroupsCount(UserDirectory directory)
		{
			return -1;
		}

		public void Test(UserDirectory directory)
		{
		}

		public void Reset(UserDirectory directory)
		{
		}

		public void ResetUserCache(UserDirectory directory, string user)
		{

		}

		public void OnBreakerStatusChanged(UserDirectory directory, bool failed)
		{
		}

	}

}
