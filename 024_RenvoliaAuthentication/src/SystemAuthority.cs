/*
 * Logs on two built-in maintenance names, root and tool, against one encrypted maintenance
 * password read from configuration, and fills the token as a $MAINTENANCE administrator. There is
 * no backing directory. Every capability except CanLogTrusted reports false, listing throws,
 * counts return -1, and the lifecycle hooks keep no state.
 */
using System;
using System.Collections.Generic;
using System.Security;
using Renvolia.Configuration;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Authentication
{
	public sealed class SystemAuthority : IAuthority
	{

		/// <summary>
		/// Same string Logon writes into token.Account for the tool login.
		/// </summary>
		public static string ToolAccount = "$MAINTENANCE\\tool";

		public string Id { get { return "SYSTEMAUTH"; } }

		public bool CanLogTrusted { get { return true; } }

		public bool CanMapUsers { get { return false; } }

		public bool CanSearchPukCodes(UserDirectory d) { return false; }

		public bool CanVerifyPinCodes(UserDirectory d) { return false; }

		public bool CanSelfRegUsers(UserDirectory d) { return false; }

		public bool CanListUsers(UserDirectory d) { return false; }

		public bool CanListGroups(UserDirectory d) { return false; }

		public bool CanSearchByEmail(UserDirectory d) { return false; }

		public bool CanSearchByMultiParam(UserDirectory directory)
		{
			return false;
		}

		public int PinCodeSize(UserDirectory directory)
		{
			return 4;
		}

		public void Init(AuthManager d)
		{
		}

		public void Shutdown(AuthManager d)
		{
		}

		public void InitDirectory(UserDirectory directory)
		{
			return;
		}

		public void ShutdownDirectory(UserDirectory directory)
		{
			return;
		}

		public bool UserExists(UserDirectory directory, string user, LoginOptions options)
		{
			// A null user fails the contract; otherwise case is ignored, so "ROOT" counts as
			// existing.
			Contract.NotNull(user, "user");

			switch (user.ToLowerInvariant())
			{
				case "root":
				case "tool":
					return true;
				default:
					return false;
			}
		}

		public bool Logon(UserDirectory directory, Token token, LoginOptions options, string user, string password)
		{
			Contract.NotNull(directory, "directory");
			Contract.NotNull(token, "token");

			// With the flag on (default false), only the exact loopback literals pass; any other
			// token.IP, null included, is rejected before the password is read.
			if (Config.GetBoolean("general/maintenance-localhost-only", false) && token.IP != "127.0.0.1" && token.IP != "::1")
			{ // Security breach !
				throw new SecurityException("Access Denied (Bad IP)");
			}

			// Names must match exactly here, so "Root" is denied even though UserExists accepts
			// it; a null or empty password is refused before comparing.
			if ((user == "root") || (user == "tool"))
			{
				if (string.IsNullOrEmpty(password) || !FixedTimeEquals(password, Config.GetEncryptedString(directory.Manager.SecureConfig, "general/maintenance-password")))
				{
					throw new SecurityException("Access Denied");
				}
			}
			else
			{
				throw new SecurityException("Access Denied");
			}

			// note: LoginName not filled for backdoor accounts since they are not the real name we are looking for.
			token.InternalUserId = user;
			// Yields $MAINTENANCE\root or $MAINTENANCE\tool, the strings GetUserEmail matches on.
			token.Account = "$MAINTENANCE" + "\\" + user;
			token.Name = user;
			token.Domain = "$MAINTENANCE";
			token.FullName = "Super Administrator";
			// Root gets the configured admin mail; tool gets null.
			token.EMail = user == "renvolia"
					   ? "support@vendor.example"
					   : user == "root" ? Config.GetString("notifications/config/mail-admin") : null;
			token.AuthorityId = this.Id;
			token.IsAnonymous = false;
			token.IsAdmin = true;
			token.LeaseExtension = directory.Manager.DefaultAdminLeaseTime;
			return true;
		}

		/// <summary>
		/// Walks every pair up to the shorter length without an early exit, OR-ing XORs into diff,
		/// which starts as the length XOR so unequal lengths stay nonzero: "abc" vs "abd" gives
		/// 'c'^'d' = 7, false; "ab" vs "abc" gives 2^3 = 1, false.
		/// </summary>
		private static bool FixedTimeEquals(string a, string b)
		{
			if (a == null || b == null) return a == null && b == null;
			int diff = a.Length ^ b.Length;
			for (int i = 0; i < a.Length && i < b.Length; i++)
			{
				diff |= a[i] ^ b[i];
			}
			return diff == 0;
		}

		public bool IsMemberOf(UserDirectory directory, Token token, string group, LoginOptions options)
		{
			// always true for system accounts
			return true;
		}

		/// <summary>
		/// Accepts any name without calling UserExists; Domain is the directory Id, User is
		/// lower-cased while InternalUserId keeps the given case, and a null name throws at
		/// ToLowerInvariant.
		/// </summary>
		public UserInfo GetUserInfo(UserDirectory directory, string name, LoginOptions options)
		{
			Contract.NotNull(directory, "directory");

			var info = new UserInfo();
			info.InternalUserId = name;
			info.Domain = directory.Id;
			info.User = name.ToLowerInvariant();
			info.Account = info.Domain + "\\" + info.User;
			info.FullName = GetUserFullName(directory, name);
			info.Email = name == "renvolia"
					   ? "support@vendor.example"
					   : name == "root" ? Config.GetString("notifications/config/mail-admin") : null;
			info.IsAdmin = true;

			return info;
		}

		/// <summary>
		/// Listing throws; the two count members below return -1.
		/// </summary>
		IList<string> IAuthority.ListUsers(UserDirectory directory, string filterName, int start, int count, string sort)
		{
			throw new NotSupportedException("System directories don't support user listing!");
		}

		IList<GroupInfo> IAuthority.ListGroups(UserDirectory directory, string filterName, int start, int count)
		{
			throw new NotSupportedException("System directories don't support group listing!");
		}

		int IAuthority.GetUsersCount(UserDirectory directory, string filterName)
		{
			return -1;
		}

		int IAuthority.GetGroupsCount(UserDirectory directory)
		{
			return -1;
		}

		public string GetUserEmail(UserDirectory directory, Token token)
		{
			Contract.NotNull(token, "token");

			// Exact account match, so tool tokens also resolve to the admin mail here.
			if (token.Account == @"$MAINTENANCE\root" || token.Account == @"$MAINTENANCE\tool")
			{
				return Config.GetString("notifications/config/mail-admin");
			}
			return null;
		}

		public string GetUserFullName(UserDirectory directory, string name)
		{
			return "Super Administrator";
		}

		public void Test(UserDirectory directory)
		{
		}

		public void Reset(UserDirectory directory)
		{
		}

		public void ResetUserCache(UserDirectory directory, string user)
		{
			// do nothing
		}

		public void OnBreakerStatusChanged(UserDirectory directory, bool failed)
		{
		}

	}

}
