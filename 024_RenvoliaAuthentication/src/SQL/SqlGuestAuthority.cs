/*
 * Runs logon and lookups for guest accounts against SQL tables with fixed names for users, groups
 * and memberships. Each GetRequest* method returns the query stored under its "sqlgen/" directory
 * key, or a default query with $LOGIN, $PUK or $EMAIL placeholders when that key is blank. Logon
 * relies on the base authority and then tags the token with the $GUEST group. Search queries are
 * built from a SearchAttributes flag set as OR-joined LIKE tests on one $VALUE parameter.
 */
#pragma warning disable CS1591
using System;
using System.Collections.Generic;
using System.Data;
using System.DirectoryServices;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using Renvolia;
using Renvolia.Serialization.Json;
using Renvolia.Authentification;
#pragma warning restore CS1591

namespace Renvolia.Authentication.SQL
{
	public sealed class SQLGuestAuthority : SQLGenericAuthority
	{
		/// <summary>Table of users</summary>
		private const string USERS_TABLE = "users";

		/// <summary>Table of groups</summary>
		private const string GROUPS_TABLE = "groups";

		/// <summary>Table of links (groups -> user)</summary>
		private const string GROUP_MEMBERS_TABLE = "mbrUSRGRP";

		public override string Id => "SQLGUESTSAUTH";

		public override void InitDirectory(UserDirectory directory)
		{
			base.InitDirectory(directory);
			// This runs after the base init and records that a home-folder column exists, matching
			// the userHOMEFOLDER column the default queries select.
			directory.ConfigNode.SetBoolean("sqlgen/sql-has-homefolder", true);
		}

		/// <summary>
		/// The three table-name helpers ignore the directory and return the constants above.
		/// </summary>
		private string GetUsersTableName(UserDirectory dir)
		{
			return USERS_TABLE;
		}

		private string GetGroupsTableName(UserDirectory dir)
		{
			return GROUPS_TABLE;
		}

		private string GetGroupMembersTableName(UserDirectory dir)
		{
			return GROUP_MEMBERS_TABLE;
		}

		protected override string GetRequestUserInfos(Renvolia.Data.SqlProxy proxy, UserDirectory dir)
		{
			var sql = dir.GetString("sqlgen/query-user-infos", null);
			// A configured query is used only when it is non-blank. A missing key (null default),
			// an empty value and a whitespace-only value all fall back to the default.
			if (string.IsNullOrWhiteSpace(sql))
			{ // fait la requete par defaut
				// The login may match either userLOGIN or userPIN. Rows with a non-zero userLOCKED
				// or a userEXPIRATION not later than the proxy's current-time keyword are
				// excluded.
				sql =
					"SELECT userLOGIN, userPASSWORD, userFULLNAME, userEMAIL, userDYNGROUP, userCODE, userPUK, userHOMEFOLDER, userPIN FROM " + GetUsersTableName(dir) +
					" WHERE (userLOGIN=$LOGIN OR userPIN=$LOGIN) AND (userLOCKED is null OR userLOCKED=0) AND (userEXPIRATION is null OR userEXPIRATION>" + proxy.KeywordNow() + ")";
			};
			return sql;
		}

		protected override string GetRequestUserGroups(Renvolia.Data.SqlProxy proxy, UserDirectory dir)
		{
			var sql = dir.GetString("sqlgen/query-user-groups", null);
			if (string.IsNullOrWhiteSpace(sql))
			{ // fait la requete par defaut
				// Joins users to groups through the membership table and yields only the group
				// names of the matched login.
				sql =
					"SELECT g.grpNAME FROM " + GetUsersTableName(dir) + " as u, " + GetGroupsTableName(dir) + " as g, " + GetGroupMembersTableName(dir) + " as m" +
					" WHERE (u.userLOGIN=$LOGIN OR u.userPIN=$LOGIN) AND u.userID=m.mbrUSER AND g.grpID=m.mbrGROUP";
			};
			return sql;
		}

		protected override string GetRequestGroupsList(Renvolia.Data.SqlProxy proxy, UserDirectory dir)
		{
			var sql = dir.GetString("sqlgen/query-groups-list", null);
			if (string.IsNullOrWhiteSpace(sql))
			{ // fait la requete par defaut
				sql =
					"SELECT grpNAME FROM " + GetGroupsTableName(dir) +
					" ORDER BY grpNAME";
			};
			return sql;
		}

		protected override string GetRequestUserByPuk(Renvolia.Data.SqlProxy proxy, UserDirectory dir)
		{
			var sql = dir.GetString("sqlgen/query-user-bypuk", null);
			if (String.IsNullOrWhiteSpace(sql))
			{ // fait la requete par defaut
				// PUK and email lookups return just the login, applying the same lock and expiry
				// conditions as the user-info query.
				sql =
					"SELECT userLOGIN FROM " + GetUsersTableName(dir) +
					" WHERE userPUK=$PUK AND (userLOCKED is null OR userLOCKED=0) AND (userEXPIRATION is null OR userEXPIRATION>" + proxy.KeywordNow() + ")";
			};
			return sql;
		}

		protected override string GetRequestUserByEmail(Renvolia.Data.SqlProxy proxy, UserDirectory dir)
		{
			var sql = dir.GetString("sqlgen/query-user-byemail", null);
			if (String.IsNullOrWhiteSpace(sql))
			{ // fait la requete par defaut
				sql =
					"SELECT userLOGIN FROM " + GetUsersTableName(dir) +
					" where userEMAIL=$EMAIL AND (userLOCKED is null OR userLOCKED=0) AND (userEXPIRATION is null OR userEXPIRATION>" + proxy.KeywordNow() + ")";
			};
			return sql;
		}

		public override bool Logon(UserDirectory directory, Token token, LoginOptions options, string user, string password)
		{
			var r = base.Logon(directory, token, options, user, password);
			if (r)
			{
				// The group is added only when the base logon succeeded. A failed logon returns
				// false and leaves the token unchanged.
				token.AddGroup("$GUEST");
			}
			return r;
		}

		public override string GetRequestSearchUser(Renvolia.Data.SqlProxy proxy, UserDirectory dir, SearchAttributes searchAttributes)
		{
			var filter = GetSearchFilter(searchAttributes);
			// This selects the same columns as the default user-info query, but it never reads a
			// configured query and applies no lock or expiry condition.
			string s = "SELECT userLOGIN, userPASSWORD, userFULLNAME, userEMAIL, userDYNGROUP, userCODE, userPUK, userHOMEFOLDER, userPIN FROM " + GetUsersTableName(dir) + " where " + filter;
			return s;
		}

		public string GetSearchAttributes(SearchAttributes searchAttributes)
		{
			// Columns are added in the order email, full name, login, then joined with "|" so that
			// GetSearchFilter can split them again.
			List<string> attributes = new List<string>();
			if ((searchAttributes & SearchAttributes.Email) == SearchAttributes.Email)
			{
				attributes.Add("userEMAIL");
			}
			if ((searchAttributes & SearchAttributes.FullName) == SearchAttributes.FullName)
			{
				attributes.Add("userFULLNAME");
			}
			if ((searchAttributes & SearchAttributes.Login) == SearchAttributes.Login)
			{
				attributes.Add("userLOGIN");
			}
			return string.Join("|", attributes);
		}

		public string GetSearchFilter(SearchAttributes searchAttributes)
		{
			var attr = GetSearchAttributes(searchAttributes);
			string[] attrs = attr.Split('|');
			string filter = "";
			// For Email|Login, the first pass gives "userEMAIL LIKE $VALUE ", and the second
			// appends " OR userLOGIN LIKE $VALUE ".
			foreach (var x in attrs)
			{
				if (!string.IsNullOrEmpty(filter))
				{
					filter = filter + " OR ";
				}
				filter = filter + x + " LIKE $VALUE ";
			}
			return filter;
		}
	}
}
