/*
 * Authenticates users against an LDAP server through Novell.Directory.Ldap, building on the
 * Microsoft LDAP authority it derives from. Logon first resolves the login to a DN with FindDN,
 * which uses a cache keyed by object class and login and can fall back to older cache entries when
 * the server fails. When the options ask for it, Logon then checks the password, either by binding
 * as that DN or by an LDAP compare on userPassword. It then reads the user's attributes through
 * GetUserInfoEx and FillLdapUserInfo and copies them onto the token. Each directory operation
 * opens its own connection bound with the directory's service account and disconnects it in a
 * finally block, with port, SSL and attribute names read from the directory's "ldap/..." settings.
 */
using Renvolia;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Text;
using Renvolia.Time;
using Renvolia.Tools;
using Renvolia.Web;
using Novell.Directory.Ldap;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Security;
using System.Text;

namespace Renvolia.Authentication.LDAP
{
	/// <summary>Authority that can query a generic LDAP server, such as OpenLDAP or NUDS</summary>
	public sealed class GenericLDAPAuthority : MicrosoftLDAPAuthority
	{

		/// <summary>
		/// Shared logging sink; traces that name users are written only when both the sink level
		/// and IsDebugUsers allow them.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("AUTH", nameof(GenericLDAPAuthority));

		/// <summary>
		/// Stamped on every token as AuthorityId at the end of Logon.
		/// </summary>
		public override string Id => "GENERICLDAPAUTH";

		public override bool CanLogTrusted => true;

		/// <summary>
		/// Keeps only the text between the leading dot and the next dot, so ".user1.ctx.tree"
		/// becomes "user1"; a name that does not start with a dot is returned unchanged.
		/// </summary>
		private static string UserFromNdps(string ndpsUser)
		{
			if (ndpsUser.StartsWith(".", StringComparison.Ordinal))
			{ // A NDPS distant identifier
				int to = ndpsUser.IndexOf('.', 1);
				return ndpsUser.Substring(1, to - 1);
			}
			return ndpsUser;
		}

		/// <summary>Retrieve the user DN corresponding to the specified login or account name</summary>
		/// <param name="directory">the directory to search in</param>
		/// <param name="sUID">the login</param>
		/// <param name="objectClass">the object class for which to search the value</param>
		/// <returns>The DN of the user</returns>
		public override string FindDN(UserDirectory directory, string sUID, string objectClass, bool isGroup, LoginOptions options, out bool fromCache)
		{
			// Cleared first so that every path not served from the cache reports a live lookup.
			fromCache = false;
			// NDPS users are specified as ".login.context.tree"
			// We only keep the "login" part that we assume to be the actual user name in our LDAP
			sUID = UserFromNdps(sUID);

			// Stays null when caching is off; the cold-cache fallbacks below also require
			// useCache, so they never read a null key.
			string key = null;

			// The cache is used only when the directory enables it and the caller did not pass
			// BypassCache.
			bool useCache = directory.CacheRequestEnabled && !options.HasFlag(LoginOptions.BypassCache);
			if (useCache)
			{
				// Object class "person" and login "user1" give the key "person|user1", so the same
				// login searched under another object class is cached separately.
				key = objectClass + "|" + sUID;
				// The failure handlers below repeat these lookups with true, which the comment
				// there ties to reusing older entries; the normal path passes false.
				string path = GetDnFromCache(directory, key, false);
				if (path != null)
				{
					directory.ProfilingCache(hit: true);
					if (Sioux.IsDebug && IsDebugUsers) Sioux.Debug("LDAPSearch: DN cache hit for " + sUID + ": " + path);
					fromCache = true;
					return path;
				}
				else if (GetNotFoundFromCache(directory, key, false))
				{
					// A cached not-found also counts as a hit and returns null without contacting
					// the server, which Logon reports as an unknown user.
					directory.ProfilingCache(hit: true);
					if (Sioux.IsDebug && IsDebugUsers) Sioux.Debug("LDAPSearch: NOT_FOUND cache hit for " + sUID);
					fromCache = true;
					return null;
				}
				else
				{
					directory.ProfilingCache(hit: false);
					if (Sioux.IsProfile && IsDebugUsers) Sioux.Profile("LDAPSearch: not in cache " + key);
				}
			}

			// This only logs; the search below still runs with the group object class.
			if (objectClass == GetGroupObjectClass(directory))
			{
				if (Sioux.IsDebug && IsDebugUsers) Sioux.Debug("Cannot search groups.");
			}

			LdapConnection ldap = null;
			try
			{
				// Connection or bind failures throw from here, outside the inner handler, so they
				// never reach the cold-cache fallback and propagate to the caller.
				ldap = GetDirectoryEntry(directory);

				// Start ticks for the profiling entry recorded after the search.
				var watch = directory.Clock.Ticks;

				// setup the search constraints
				ldap.SearchConstraints.TimeLimit = 10;

				LdapSearchResults result;
				try
				{
					// With the default search attributes "uid|cn", login "user1" and class
					// "person", the filter is "(&(|(uid=user1)(cn=user1))(objectClass=person))",
					// searched through the whole subtree under ServerDN.
					result = ldap.Search
					(
						directory.ServerDN,
						LdapConnection.SCOPE_SUB,
						"(&" + GetUidSearchFragment(directory, sUID) + "(objectClass=" + objectClass + "))",
						null, false
					);
					directory.ProfilingUpdate(watch, "ldap_search", false, ProfilingCacheability.Cacheable);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					directory.ProfilingUpdate(watch, "ldap_bind", true, ProfilingCacheability.Cacheable);
					// Built before the fallback so that it is thrown only when no usable older
					// cache entry exists.
					var ex = new UnauthorizedAccessException("Internal error while checking user account: " + e.Message, e);
					if (Sioux.IsError) Sioux.Error("Internal error while checking user account !", ex);
					if (useCache && directory.CanUseColdCacheOnFailure)
					{ // maybe we have an old entry in cache that we could reuse ?
						string path = GetDnFromCache(directory, key, true);
						if (path != null)
						{
							fromCache = true;
							return path;
						}
						if (GetNotFoundFromCache(directory, key, true))
						{
							fromCache = true;
							return null;
						}
					}
					throw ex;
				}

				// Test if result found
				if (result.hasMore())
				{
					// Duplicates are only logged; the first entry returned by next() is used as
					// the DN.
					if (result.Count > 1 && Sioux.IsDebug && IsDebugUsers) Sioux.Debug(String.Format("More than one result for sAMAccountName={0}: {1}", sUID, result.Count));

					LdapEntry entry;
					try
					{
						// next() can throw on its own, so it has a separate handler with the same
						// fallback to older cache entries.
						entry = result.next();
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						var ex = new UnauthorizedAccessException("Exception thrown while getting the entry result: " + e.Message, e);
						if (Sioux.IsError) Sioux.Error("Exception thrown while getting the entry result !", e);
						if (useCache && directory.CanUseColdCacheOnFailure)
						{ // maybe we have an old entry in cache that we could reuse ?
							string path = GetDnFromCache(directory, key, true);
							if (path != null)
							{
								fromCache = true;
								return path;
							}
							if (GetNotFoundFromCache(directory, key, true))
							{
								fromCache = true;
								return null;
							}
						}
						throw ex;
					}

					// Get the DN of the entry
					string userDN = entry.DN;
					// Remove the junk data prefixed by NDS attributes, if present
					if (userDN.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase))
					{
						userDN = userDN.Substring(7);
						int n = userDN.IndexOf('/');
						if (n >= 0) userDN = userDN.Substring(n + 1);
					}

					if (Sioux.IsDebug && IsDebugUsers) Sioux.Debug("DN for " + sUID + " is: " + userDN);

					if (useCache)
					{
						if (Sioux.IsProfile && IsDebugUsers) Sioux.Profile("LDAPSearch: adding " + key + " to cache!");

						// The cleaned DN is cached, so cache hits return the same form as live
						// searches.
						AddToDnCache(directory, key, userDN);
					}

					return userDN;
				}
				else
				{
					if (Sioux.IsDebug && IsDebugUsers) Sioux.Debug("No result found for sAMAccountName=" + sUID + " in directory " + directory.Id);

					// Mark the DN as unknown

					if (useCache && directory.CacheNotFoundEnabled)
					{
						if (Sioux.IsProfile && IsDebugUsers) Sioux.Profile("LDAPSearch: adding " + key + " to failure cache!");

						// Negative results are cached only when CacheNotFoundEnabled is also set,
						// so a later lookup of the same key can return null without a search.
						AddToNotFoundCache(directory, key, true);
					}

					return null;
				}
			}
			finally
			{
				// Runs on every exit, cached fallbacks included; ldap is still null when
				// GetDirectoryEntry threw.
				ldap?.Disconnect();
			}
		}

		/// <summary>
		/// This attribute is read from the found entry to get the account name; it is not used to
		/// search.
		/// </summary>
		protected override string GetUidAttributeName(UserDirectory directory)
		{
			// Default attributes used for the account name
			return directory.GetString("ldap/ldap-uid-attribute", "uid");
		}

		/// <summary>
		/// Priority is "ldap/ldap-search-attribute", then "ldap/ldap-uid-attribute", then "uid|cn";
		/// an empty setting counts as unset, and a '|' separated value is turned into an OR filter
		/// by GetUidSearchFragment.
		/// </summary>
		protected override string GetUidSearchAttributeName(UserDirectory directory)
		{
			string searchAttribute = directory.GetString("ldap/ldap-search-attribute", null);
			if (!String.IsNullOrEmpty(searchAttribute)) return searchAttribute;

			searchAttribute = directory.GetString("ldap/ldap-uid-attribute", null);
			if (!String.IsNullOrEmpty(searchAttribute)) return searchAttribute;

			// Default attributes used for the account name
			return "uid|cn";
		}

		/// <summary>
		/// Its values become the user's groups; the default applies when the setting is absent.
		/// </summary>
		private static string GetGroupAttributeName(UserDirectory directory)
		{
			// Default attribute used for the group membership
			return directory.GetString("ldap/ldap-group-attribute", "groupMembership");
		}

		/// <summary>
		/// The login is escaped once with LdapEncoder.EscapeFilter, so filter metacharacters in it
		/// are matched as text; one attribute gives "(uid=user1)", two give
		/// "(|(uid=user1)(cn=user1))".
		/// </summary>
		private string GetUidSearchFragment(UserDirectory directory, string user)
		{
			string attributeName = GetUidSearchAttributeName(directory);
			int p = attributeName.IndexOf('|');
			if (p < 0) return "(" + attributeName + "=" + LdapEncoder.EscapeFilter(user) + ")";

			string[] parts = attributeName.Split('|');
			string pattern = LdapEncoder.EscapeFilter(user);
			// The capacity is only a size estimate for the pooled builder; longer filters still
			// grow it.
			var sb = StringBuilderCache.Acquire(parts.Length * (pattern.Length + 16) + 4);
			sb.Append("(|");
			foreach (string part in parts)
			{
				sb.Append('(').Append(part).Append('=').Append(pattern).Append(')');
			}
			sb.Append(")");
			return StringBuilderCache.GetStringAndRelease(sb);
		}

		/// <summary>
		/// Returns the attribute's single string value, or an empty string when the attribute is
		/// absent or an LdapException occurs, so callers can test with IsNullOrEmpty; other
		/// exception types propagate.
		/// </summary>
		private string GetMonoValue(LdapEntry entry, string attr)
		{
			try
			{
				return entry.getAttribute(attr)?.StringValue ?? String.Empty;
			}
			catch (LdapException e)
			{
				if (e.ResultCode == LdapException.NO_SUCH_ATTRIBUTE)
				{
					if (Sioux.IsWarning) Sioux.Warning("Error: No such attribute '" + attr + "': " + e.Message);
				}
				else
				{
					if (Sioux.IsWarning) Sioux.Warning($"LDAP error ({e.ResultCode}) when retrieving attribute '{attr}': {e.Message}");
				}
				return String.Empty;
			}
		}

		/// <summary>
		/// Searches again by login with the person object class, and uses adsPath only as the DN it
		/// stores; when nothing matches it returns an info whose DN is null rather than throwing.
		/// </summary>
		protected override LDAPUserInfo GetUserInfoEx(UserDirectory directory, string adsPath, string user, LoginOptions options)
		{
			LDAPUserInfo infos = new LDAPUserInfo();
			infos.DN = null;

			string userAttributeName = GetUidAttributeName(directory);
			string groupsAttributeName = GetGroupAttributeName(directory);
			string dynamicGroupAttributeName = GetDynamicGroupAttributeName(directory);
			string codeAttributeName = GetCodeAttributeName(directory);
			// The PUK attribute name is resolved only when the directory declares PUK codes;
			// otherwise null is passed on.
			string pukCodeAttributeName = GetUserHasPukCode(directory) ? GetUserPukCodeAttributeName(directory) : null;
			bool ignoreDisplayName = GetDisplayNameIsIgnored(directory, false);
			// Null when the display name is ignored, which skips straight to the CN fallback in
			// FillLdapUserInfo; otherwise it defaults to "fullName".
			string displayNameAttributeName = ignoreDisplayName ? null : GetDisplayNameAttributeName(directory, "fullName");
			string mailAttributeName = GetMailAttributeName(directory);
			string homeFolderAttributeName = GetHomeDirectoryAttributeName(directory);

			// Same normalization as FindDN, so both searches look for the same login.
			user = UserFromNdps(user);

			LdapConnection ldap = null;
			try
			{
				ldap = GetDirectoryEntry(directory);

				// setup the search constraints
				ldap.SearchConstraints.TimeLimit = 10;
				// Referrals are not followed here, so only entries on the bound server are
				// returned.
				ldap.SearchConstraints.ReferralFollowing = false;

				string fragment = "(&" + GetUidSearchFragment(directory, user) + "(objectClass=" + GetPersonObjectClass(directory) + "))";

				LdapSearchResults result;

				var watch = directory.Clock.Ticks;
				try
				{
					result = ldap.Search
					(
						directory.ServerDN,
						LdapConnection.SCOPE_SUB,
						fragment,
						null, false
					);
					directory.ProfilingUpdate(watch, "ldap_search", false, ProfilingCacheability.Cacheable);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					directory.ProfilingUpdate(watch, "ldap_search", false, ProfilingCacheability.Cacheable);
					// Unlike FindDN, there is no cache fallback here; the failure goes to the
					// caller.
					var ex = new UnauthorizedAccessException("Internal error while checking user account: " + user, e);
					if (Sioux.IsError) Sioux.Error("Internal error while checking user account!" + user, e);
					throw ex;
				}

				// Test if result found
				// The result should only be one
				if (result.hasMore())
				{
					LdapEntry entry;

					try
					{
						// Only the first matching entry is read, as in FindDN.
						entry = result.next();
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						var ex = new UnauthorizedAccessException("Exception thrown while getting the entry result: " + e.Message, e);
						if (Sioux.IsError) Sioux.Error("Exception thrown while getting the entry result !", ex);
						throw ex;
					}

					// Get informations from the LDAP directory
					FillLdapUserInfo(directory,
										infos,
										adsPath,
										user,
										entry,
										userAttributeName,
										groupsAttributeName,
										dynamicGroupAttributeName,
										codeAttributeName,
										pukCodeAttributeName,
										displayNameAttributeName,
										mailAttributeName,
										homeFolderAttributeName,
										options);
					if (Sioux.IsDebug && IsDebugUsers) Sioux.Debug("Infos utilisateur trouvées! " + infos.Name + ", " + infos.FullName + ", " + infos.EMail);
				}
				else
				{
					// Nothing is filled in, so the returned info keeps a null DN and unset fields.
					if (Sioux.IsDebug && IsDebugUsers) Sioux.Debug("No result found for " + userAttributeName + " = " + user);
				}
			}
			finally
			{
				ldap?.Disconnect();
			}
			return infos;
		}

		/// <summary>Récupère les informations utilisateur à partir de la recherche LDAP</summary>
		/// <param name="directory"></param>
		/// <param name="info"></param>
		/// <param name="adsPath">Chemin ADSI permettant de récupérer un DirectoryEntry</param>
		/// <param name="user"></param>
		/// <param name="entry"></param>
		/// <param name="userAttributeName"></param>
		/// <param name="groupsAttributeName"></param>
		/// <param name="dynamicGroupAttributeName"></param>
		/// <param name="codeAttributeName"></param>
		/// <param name="pukCodeAttributeName"></param>
		/// <param name="displayNameAttributeName"></param>
		/// <param name="mailAttributeName"></param>
		/// <param name="homeFolderAttributeName"></param>
		/// <param name="options"></param>
		private void FillLdapUserInfo
		(
			UserDirectory directory,
			LDAPUserInfo info,
			string adsPath,
			string user,
			LdapEntry entry,
			string userAttributeName,
			string groupsAttributeName,
			string dynamicGroupAttributeName,
			string codeAttributeName,
			string pukCodeAttributeName,
			string displayNameAttributeName,
			string mailAttributeName,
			string homeFolderAttributeName,
			LoginOptions options
		)
		{
			// The DN stored is the one passed in (from FindDN in Logon), not entry.DN.
			info.DN = adsPath;
			info.CN = GetMonoValue(entry, "cn"); // usually always present

			string name = GetMonoValue(entry, userAttributeName);
			// Falls back to the login when the uid attribute is missing or empty.
			info.Name = !String.IsNullOrEmpty(name) ? name : user;
			info.Domain = directory.Id;

			// Get the attribute set for the full name
			// the result should only be one

			if (displayNameAttributeName != null)
			{
				// The full name tries the configured attribute, then "displayName" (skipped when
				// that was already the configured name, compared case-insensitively), then the CN.
				info.FullName = GetMonoValue(entry, displayNameAttributeName);

				// fall back to the simple 'displayName' if needed
				if (String.IsNullOrEmpty(info.FullName) && !String.Equals(displayNameAttributeName, "displayName", StringComparison.OrdinalIgnoreCase))
				{
					info.FullName = GetMonoValue(entry, "displayName");
				}
			}
			// fall back to the CN if we don't know better
			if (String.IsNullOrEmpty(info.FullName))
			{
				info.FullName = info.CN;
			}

			// email...
			// Get the attribute set for the mail

			string sLdapMail = GetMonoValue(entry, "mail");
			// the result should be only one
			switch (directory.EmailMethod)
			{
				case "PROPERTY":
					{
						// The mail value is used as is, possibly empty.
						info.EMail = sLdapMail;
						break;
					}
				case "SUFFIX":
					{
						info.EMail = String.IsNullOrEmpty(sLdapMail) ? info.Name + "@" + directory.EmailDomain : sLdapMail;
						break;
					}
			}

			// Access to the user's groups

			try
			{
				// Takes every value of the attribute; null when the attribute is absent, which the
				// next check normalizes.
				info.Groups = entry.getAttribute(groupsAttributeName)?.StringValueArray;
			}
			catch (LdapException e)
			{
				if (e.ResultCode == LdapException.NO_SUCH_ATTRIBUTE)
				{
					if (Sioux.IsWarning) Sioux.Warning("Error: No such attribute '" + groupsAttributeName + "': " + e.Message);
				}
				else
				{
					if (Sioux.IsWarning) Sioux.Warning("LDAP error on retrieving attribute '" + groupsAttributeName + "': " + e.Message);
				}
			}

			// Normalized to an empty array so later code can use Length and AddGroups without null
			// checks.
			if (info.Groups == null) info.Groups = Array.Empty<string>();

			if (IsDebugGroups)
			{
				if (info.Groups.Length == 0)
				{
					Sioux.Debug("User " + adsPath + " does not belong to any groups !? Property '" + groupsAttributeName + "' not found in the LDAP directory!'");
				}
				else
				{
					Sioux.Debug("The user " + adsPath + " is a member of the following groups:");
					foreach (var g in info.Groups)
					{
						Sioux.Debug("- " + g);
					}
				}
			}

			if (!String.IsNullOrEmpty(dynamicGroupAttributeName) && IsDynamicGroup(directory))
			{
				// A name starting with '@' is resolved through GetAliasedAttribute for this user;
				// any other name is read from the entry.
				string dyngroup = dynamicGroupAttributeName[0] != '@' ? GetMonoValue(entry, dynamicGroupAttributeName) : GetAliasedAttribute(directory, dynamicGroupAttributeName, info.Name, options, "dyngroup");
				if (!String.IsNullOrEmpty(dyngroup))
				{
					if (info.Groups != null && info.Groups.Length > 0)
					{ // Ajoute le dynamique au debut si ya deja des groupes
						// The dynamic group goes first: groups [g1, g2] plus dynamic group d give
						// [d, g1, g2].
						var piouta = new string[info.Groups.Length + 1];
						piouta[0] = dyngroup;
						Array.Copy(info.Groups, 0, piouta, 1, info.Groups.Length);
						info.Groups = piouta;
					}
					else
					{
						info.Groups = new string[] { dyngroup };
					}
				}
			}

			if (!String.IsNullOrEmpty(codeAttributeName) && IsDynamicCode(directory))
			{
				// Same '@' rule as the dynamic group; an empty result leaves Code null rather than
				// empty.
				string dyncode = codeAttributeName[0] != '@' ? GetMonoValue(entry, codeAttributeName) : GetAliasedAttribute(directory, codeAttributeName, info.Name, options, "dyncode");
				info.Code = !String.IsNullOrEmpty(dyncode) ? dyncode : null;
			}

			if (!String.IsNullOrEmpty(homeFolderAttributeName))
			{
				// Empty string when the attribute is missing, because GetMonoValue never returns
				// null.
				info.HomeFolder = GetMonoValue(entry, homeFolderAttributeName);
			}

		}

		/// <summary>
		/// Lists every entry of the group object class under ServerDN, passing each DN as both of
		/// the first two GroupInfo arguments; it returns null, not an empty list, when no group is
		/// found.
		/// </summary>
		public override IList<GroupInfo> ListGroups(UserDirectory directory, string filterName, int start, int count)
		{
			Contract.NotNull(directory, nameof(directory));

			LdapConnection ldap = null;
			try
			{
				ldap = GetDirectoryEntry(directory);

				// setup the search constraints
				ldap.SearchConstraints.TimeLimit = 20;
				ldap.SearchConstraints.ReferralFollowing = false;

				LdapSearchResults result;
				try
				{
					result = ldap.Search
					(
												directory.ServerDN,
												LdapConnection.SCOPE_SUB,
												"(objectClass=" + GetGroupObjectClass(directory) + ")",
												null,
												false
					);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					// Search errors become a plain Exception, not an UnauthorizedAccessException
					// as in the user lookups.
					throw new Exception("Internal error while list groups: " + e.Message, e);
				}

				if (result == null || !result.hasMore())
				{
					if (IsDebugGroups && Sioux.IsDebug) Sioux.Debug("No LDAP groups found for " + directory.Id);
					return null;
				}

				var list = new List<GroupInfo>();
				// Counts the entries read, for the debug line only.
				int p = 0;
				while (result.hasMore())
				{
					try
					{
						LdapEntry entry = result.next();
						list.Add(new GroupInfo(entry.DN, entry.DN, null));
						p++;
					}
					catch (Exception e)
					{
						// A failure on any single entry aborts the whole listing, and groups
						// already read are discarded.
						throw new Exception("Failed to get next LDAP group: " + e.Message, e);
					}
				}
				if (IsDebugGroups && Sioux.IsDebug) Sioux.Debug($"Found {p:N0} group(s) in {directory.Id}");

				return new List<GroupInfo>(list);
			}
			finally
			{
				ldap?.Disconnect();
			}
		}

		/// <summary>Logon the user</summary>
		/// <param name="directory"></param>
		/// <param name="token">token to fill with user's informations</param>
		/// <param name="user">user login</param>
		/// <param name="password">user password</param>
		/// <returns>True if the user is logged-on</returns>
		public override bool Logon(UserDirectory directory, Token token, LoginOptions options, string user, string password)
		{
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNull(token, nameof(token));
			Contract.NotNull(user, nameof(user));

			// The password is checked only when MustValidatePassword is set; otherwise the user
			// only has to be found.
			bool bypassPasswordCheck = !options.HasFlag(LoginOptions.MustValidatePassword);

			string sFound;
			bool fromCache;
			try
			{
				// Look for userid.
				sFound = FindDN(directory, user, GetPersonObjectClass(directory), false, options, out fromCache);
			}
			catch (Exception ex)
			{
				token.Failed(ex);
				if (Sioux.IsAudit && IsAuditLogonFailures) Sioux.Audit("Failed to find user " + directory.Id + "\\" + user + ": [" + ex.GetType().Name + "] " + ex.Message, true);
				throw new SecurityException("Invalid login or password for " + directory.Id + "\\" + user + " : " + ex.Message, ex);
			}

			// Nothing found?
			if (sFound == null)
			{
				if (Sioux.IsAudit && IsAuditLogonFailures) Sioux.Audit("Unable to find user " + directory.Id + "\\" + user, true);
				throw new SecurityException("Invalid login or password for " + directory.Id + "\\" + user);
			}

			// quick pre-check the user's password before trying to access the 
			if (!bypassPasswordCheck)
			{
				bool fok;
				try
				{
					// check the password
					fok = CheckUserPassword(directory, sFound, password);
				}
				catch (Exception ex)
				{
					token.Failed(ex);
					// Fatal errors are rethrown as they are instead of being wrapped.
					if (ex.IsFatalError()) throw;
					throw new SecurityException("Login or password invalid for " + directory.Id + "\\" + user + " : " + ex.Message, ex);
				}

				if (!fok)
				{
					throw new SecurityException("Login or password invalid for " + directory.Id + "\\" + user);
				}
			}

			// Opens a new connection and searches by login again; sFound is only stored as the DN.
			LDAPUserInfo info = GetUserInfoEx(directory, sFound, user, options);

			// Reflects only whether the DN lookup came from the cache; the user attributes are
			// always read live.
			token.FromCache = fromCache;
			token.InternalUserId = info.DN;
			token.Sid = info.Sid;
			token.Account = info.Domain + "\\" + info.Name;
			token.Name = info.Name;
			token.Domain = info.Domain;
			token.FullName = info.FullName;
			if (directory.EmailMethod != "NONE")
			{  // E-Mail charging only if usefull
				token.EMail = info.EMail;
			}
			token.AddGroups(info.Groups);
			token.AuthorityId = Id;
			token.IsAnonymous = false;
			token.IsAdmin = false;
			// Login ".user1.ctx.tree" yields name "user1", so the token is marked aliased with the
			// lowercased login; "USER1" against "user1" is not aliased because case is ignored.
			if (!String.Equals(user, token.Name, StringComparison.OrdinalIgnoreCase))
			{
				token.IsAliased = true;
				token.AliasedDomain = token.Domain;
				token.AliasedAccount = user.ToLowerInvariant();
			}

			if (Sioux.IsAudit && IsAuditLogonSuccess) Sioux.Audit(String.Format("LDAP logon succeeded for {0}", token), false);

			// Every failure leaves by an exception, so a normal return always means success.
			return true;
		}

		/// <summary>
		/// Two modes come from "ldap/ldap-auth-compare-password": by default a bind as the user's
		/// DN, and when true a compare of userPassword over the service-account connection.
		/// </summary>
		private bool CheckUserPassword(UserDirectory directory, string dn, string password)
		{
			if (password == null) password = String.Empty;

			// If no password is specified, logon fail.
			if (password.Length == 0) return false;

			LdapConnection ldap;

			bool authMode_checkPasswordByBind = !directory.GetBoolean("ldap/ldap-auth-compare-password", false);
			if (authMode_checkPasswordByBind)
			{ // BIND
				// A separate connection with the same SSL and port settings as GetDirectoryEntry,
				// bound as the user instead of the service account.
				ldap = new LdapConnection();
				if (directory.GetBoolean("ldap/ldap-ssl", false))
				{
					ldap.SecureSocketLayer = true;
				}
				try
				{
					ldap.Connect(directory.ServerName, (int)directory.GetLong("ldap/ldap-port", 389));
					ldap.Bind(dn, password);
					if (Sioux.IsAudit && IsAuditLogonSuccess) Sioux.Audit("Successful LDAP password check for " + dn, false);

					return true;
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					// A wrong password surfaces here as an exception, which Logon turns into
					// SecurityException.
					throw new Exception("Password check has failed for user " + dn + " in directory " + directory.Id, e);
				}
				finally
				{
					ldap?.Disconnect();
				}
			}
			else
			{ // COMPARE

				LdapConnection adsEntry = null;
				try
				{
					adsEntry = GetDirectoryEntry(directory);
					var attr = new LdapAttribute("userPassword", password);
					// The server does the comparison and answers true or false; only a mismatch is
					// audited.
					bool match = adsEntry.Compare(dn, attr);
					if (!match && Sioux.IsAudit) Sioux.Audit("Invalid password for " + dn, true);

					return match;
				}
				catch (LdapException ex)
				{
					if (ex.ResultCode == LdapException.NO_SUCH_OBJECT)
					{
						if (Sioux.IsWarning) Sioux.Warning("Error: No such entry " + dn + " : " + ex.Message);
					}
					else if (ex.ResultCode == LdapException.NO_SUCH_ATTRIBUTE)
					{
						if (Sioux.IsWarning) Sioux.Warning("Error: No such attribute " + dn + " : " + ex.Message);
					}
					else
					{
						if (Sioux.IsAudit) Sioux.Audit("Error on password verification for " + dn + " : " + ex.Message, true);
					}
					// Every LdapException counts as a failed check; other exception types, such as
					// the UnauthorizedAccessException from GetDirectoryEntry, propagate.
					return false;
				}
				finally
				{
					adsEntry?.Disconnect();
				}
			}
		}

		/// <summary>
		/// Returns a connection bound with the directory's binding account; the caller owns it and
		/// must Disconnect it. The bind time is profiled as "ldap_bind" with a failure flag, and
		/// errors are rethrown as UnauthorizedAccessException.
		/// </summary>
		private static LdapConnection GetDirectoryEntry(UserDirectory directory)
		{
			// Set only after Connect and Bind both succeed, so the finally block closes a
			// half-opened connection without closing the one returned.
			bool success = false;
			LdapConnection ldap = null;
			var start = directory.Clock.Ticks;
			try
			{
				ldap = new LdapConnection();
				if (directory.GetBoolean("ldap/ldap-ssl", false))
				{
					ldap.SecureSocketLayer = true;
				}
				ldap.Connect(directory.ServerName, (int)directory.GetLong("ldap/ldap-port", 389L));
				ldap.Bind(directory.BindingLogin, directory.BindingPassword);
				directory.ProfilingUpdate(start, "ldap_bind", false, ProfilingCacheability.Cacheable);
				success = true;
				return ldap;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				directory.ProfilingUpdate(start, "ldap_bind", true, ProfilingCacheability.Cacheable);
				var ex = new UnauthorizedAccessException($"Error connecting to the LDAP server '{directory.Id}' Wrong account or password! Internal error: {e.Message}", e);
				if (Sioux.IsError) Sioux.Error("Error connecting to the LDAP server '" + directory.Id + "' Wrong account or password! Internal error", ex);
				throw ex;
			}
			finally
			{
				if (!success)
				{
					// Errors from Disconnect are ignored so that the original exception is the one
					// that propagates.
					try { ldap?.Disconnect(); } catch { }
				}
			}
		}

	}

}
