using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Xml;
using System.Security.Cryptography;
using System.Diagnostics.CodeAnalysis;

using Renvolia;
using Renvolia.Authentication;
using Renvolia.Authentication.XML;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization;
using Renvolia.Time;
using Renvolia.Tools;

namespace Renvolia.Authentication.XML
{
	/// <summary>XML Repository based authority.</summary>
	/// <remarks>Authentified based on a XML file.</remarks>
	[PublicAPI]
	public sealed class XMLAuthority : IAuthority, IPukSearchableAuthority, IEmailSearchableAuthority
	{
		/// <summary>
		/// The parsed repository is cached per directory under the "xml" key, and the file's write
		/// time under "xml_lastmodified". Those keys are only read or written while holding the
		/// directory lock.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("AUTH", "XMLAuthority");

		//= SETTINGS ==============================================================

		private bool m_isAuditLogonFailures;
		private bool m_isAuditLogonSuccess;

		//= PROPERTIES ============================================================

		/// <summary>Returns the name of this backend type</summary>
		public string Id
		{
			get { return "XMLAUTH"; }
		}

		/// <summary>Indicates if this authority can log trusted users</summary>
		public bool CanLogTrusted
		{
			get { return true; }
		}

		/// <summary>Indicates if this authority can display the 'MAP' link</summary>
		public bool CanMapUsers
		{
			get { return false; }
		}

		/// <summary>Indicates if this authority is able to search user accounts by their PUK Code</summary>
		/// <remarks>The resut of the search is undetermined if multiple users have the same PUK Code</remarks>
		public bool CanSearchPukCodes(UserDirectory directory)
		{
			// Controlled by "xml/allow-pukcode", which defaults to true when not configured.
			return GetUserHasPukCode(directory);
		}

		/// <summary>Indicates if this authority can validate PIN Codes</summary>
		public bool CanVerifyPinCodes(UserDirectory directory)
		{
			return false;
		}

		/// <summary>Indicates if this authority can also register new user accounts</summary>
		/// <remarks>Absolutely necessary to provide self-register !</remarks>
		public bool CanSelfRegUsers(UserDirectory directory)
		{
			return false;
		}

		/// <summary>Indicates if this authority can list user accounts</summary>
		/// <remarks>Absolutely necessary to manage user accounts !</remarks>
		public bool CanListUsers(UserDirectory directory)
		{
			return true;
		}

		/// <summary>Indicates if this authority can search user accounts by their email</summary>
		/// <remarks>Absolutely necessary to provide self-register !</remarks>
		public bool CanSearchByEmail(UserDirectory directory)
		{
			return true;
		}

		/// <summary>Indicates if this authority can search user accounts using multiple params</summary>
		public bool CanSearchByMultiParam(UserDirectory directory)
		{
			return false;
		}

		/// <summary>Indicates if this authority can list groups</summary>
		public bool CanListGroups(UserDirectory directory)
		{
			return true;
		}

		/// <summary>Retrieve the default pin code size for this backend</summary>
		/// <remarks>Is used to return a 'sound' value in InitSettings(), if no pin code size has been specified in the configuration</remarks>
		public int PinCodeSize(UserDirectory directory)
		{
			return 4;
		}

		/// <summary>Load internals. Repository may not exist yet</summary>
		public void Init(AuthManager auth)
		{
			ResetInternalCache(auth);
		}

		/// <summary>Shutdown this authority backend. Once shutdown, this instance and all associated UserDirectories are considered broken.</summary>
		public void Shutdown(AuthManager d)
		{
		}

		/// <summary>Init internals</summary>
		public void InitDirectory(UserDirectory d)
		{
		}

		/// <summary>Shutdown this authority backend for this directory. Once shutdown, this instance is considered broken and UserDirectory.Init() must be called again</summary>
		public void ShutdownDirectory(UserDirectory d)
		{
		}

		#region Repository Management ---

		[Pure]
		private string GetUserXPath([NotNull] string user)
		{
			KTL.CheckIsValidXmlId(user);
			// The id is lowercased and XPath equality is case-sensitive, so ids in the file must
			// be stored in lower case to be found. Example: "Alice" gives
			// /directory/users/user[@id="alice"].
			return "/directory/users/user[@id=\"" + user.ToLowerInvariant() + "\"]";
		}

		[Pure]
		private XmlNode GetUserNode(XmlDocument doc, [NotNull]string user)
		{
			KTL.CheckIsValidXmlId(user);
			return doc.SelectSingleNode(GetUserXPath(user));
		}
		#endregion

		/// <summary>Checks if a user account exists</summary>
		/// <remarks>Returns 'true' if there is a user account in this authority that is identified by the specified login. If not, return 'false' if its a wrong or invalid login, or throw an exception in case of internal error</remarks>
		public bool UserExists(UserDirectory directory, string user, LoginOptions options)
		{
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNull(user, nameof(user));

			lock (directory)
			{
				var repo = LoadRepository(directory);
				return GetUserNode(repo, user) != null;
			}
		}

		/// <summary>Logon a login and check for its credentials.</summary>
		/// <param name="directory">Parent directory</param>
		/// <param name="token">Token to populate with user informations if logon is succesfull</param>
		/// <param name="options">Login options</param>
		/// <param name="user">Login identifying the user</param>
		/// <param name="password">Password of the user (null to only validate the login)</param>
		public bool Logon(UserDirectory directory, Token token, LoginOptions options, string user, string password)
		{
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNull(token, nameof(token));
			Contract.NotNull(user, nameof(user));

			// Get Options

			bool bValidatePwd = options.HasFlag(LoginOptions.MustValidatePassword);

			// Get login info

			string authorityId = directory.Id;

			// Normalized once here, so the audit messages and every token field below use the
			// lowercased login.
			user = user.ToLowerInvariant();

			//====
			Timestamp tmStart = directory.Clock.Ticks;

			XmlNode usernode;
			try
			{
				// Only the node lookup runs under the lock. The lock keeps Reset from swapping the
				// cached document during LoadRepository.
				lock (directory)
				{
					// Load Repository
					var repo = LoadRepository(directory);

					// Get User

					usernode = GetUserNode(repo, user);
				}
			}
			catch (Exception e)
			{
				// The failure is recorded on the token before the exception propagates to the
				// caller.
				token.Failed(e);
				throw;
			}

			// Check if user exists

			if (usernode == null)
			{
				if (Sioux.IsAudit && IsAuditLogonFailures)
				{
					Sioux.Audit("XML logon failed for '" + authorityId + "\\" + user + "': user not found", true);
				}
				// Same exception text as a wrong password, so the exception does not tell an
				// unknown login apart from a bad password.
				throw new SecurityException("User name or password invalid for " + authorityId + "\\" + user);
			}

			// Try to Validate password
			if (bValidatePwd)
			{
				// A missing password tag compares as an empty string. A null password therefore
				// never matches, and the comparison is ordinal and case-sensitive. Without
				// MustValidatePassword the password is not checked.
				if (KTL.GetTag(usernode, "password", String.Empty) != password)
				{
					if (Sioux.IsAudit && IsAuditLogonFailures)
					{
						Sioux.Audit("XML logon failed for '" + authorityId + "\\" + user + "': login or password invalid", true);
					}
					throw new SecurityException("User name or password invalid for " + authorityId + "\\" + user);
				}
			}

			if (Sioux.IsAudit && IsAuditLogonSuccess)
			{
				Sioux.Audit("XML logon successful for '" + authorityId + "\\" + user + "'", false);
			}

			#region Init. Token --------------------------------------------------

			// The internal id is the XPath that locates the user node, not the bare login.
			token.InternalUserId = GetUserXPath(user);		// raw user id

			token.Account = authorityId + "\\" + user;		// <DIR>\login
			token.Name = user;								// login
			token.Domain = authorityId;						// directory
			token.AccountDisabled = KTL.GetAttributeBool(usernode, "disabled", false);

			token.FullName = KTL.GetTag(usernode, "fullName", token.Name);
			token.NickName = KTL.GetTag(usernode, "pseudo", null);
			// The email is copied only when the directory has an email method other than "NONE".
			if (directory.EmailMethod != "NONE")
			{
				token.EMail = KTL.GetTag(usernode, "email", null);
			}

			// list of groups
			token.AddGroups(ExtractUserGroups(usernode));

			// Info about the authority
			token.AuthorityId = Id; // origine de l'identité
			token.IsAnonymous = false;

			if (!String.Equals(user, token.Name, StringComparison.OrdinalIgnoreCase))
			{
				token.IsAliased = true;
				token.AliasedDomain = token.Domain;
				token.AliasedAccount = user;
			}

			string pukCode = KTL.GetTag(usernode, "puk", null);
			if (!String.IsNullOrWhiteSpace(pukCode)) token.PukCode = pukCode.Trim();

			// In the immutable modes a fixed marker replaces the stored value. Only the default
			// branch reads the "pin" tag.
			switch(directory.PinCodes)
			{
				case PinCodeMode.ImmutableAndDefined:
				{
					token.PinCode = "@";
					break;
				}
				case PinCodeMode.ImmutableAndNonDefined:
				{
					token.PinCode = "#";
					break;
				}
				case PinCodeMode.Disabled:
				{
					token.PinCode = null;
					break;
				}
				default:
				{
					string pinCode = KTL.GetTag(usernode, "pin", null);
					if (!String.IsNullOrWhiteSpace(pinCode)) token.PinCode = pinCode.Trim(); 
					break;
				}
			}

			string homeFolder = KTL.GetTag(usernode, "homeFolder", null);
			if (!String.IsNullOrWhiteSpace(homeFolder)) token.HomeFolder = homeFolder.Trim();

			var code = KTL.GetTag(usernode, "code", null);
			// Unlike the other tags, a whitespace-only code is kept and is not trimmed.
			if (!String.IsNullOrEmpty(code)) token.Code = code;
			#endregion

			// Update stats
			directory.ProfilingUpdate(tmStart, "logon", false, ProfilingCacheability.InMemory);

			return true;
		}

		/// <summary>Check if the specified login is a member of a specified group</summary>
		public bool IsMemberOf(UserDirectory directory, Token token, string group, LoginOptions options)
		{
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNull(token, nameof(token));
			Contract.NotNull(group, nameof(group));

			// The token must come from this directory, either directly or through its aliased
			// domain.
			if (token.Domain != directory.Id && token.AliasedDomain != directory.Id) return false;
			// An empty group returns before group[0] is read.
			if (group.Length == 0) return false;

			//===
			KTL.CheckIsValidXmlId(group);

			//===
			Timestamp tmStart = directory.Clock.Ticks;

			try
			{
				lock (directory)
				{
					// Load Repository
					var repo = LoadRepository(directory);

					// Get User
					var usernode = GetUserNode(repo, GetUserFromPath(token.Account));
					if (usernode == null) return false;

					// A '~' prefix passes the rest of the name to LikeAny. Otherwise the name is
					// lowercased and matched exactly, so group entries in the file must be lower
					// case.
					if (group[0] == '~')
					{
						//SPECIAL: '~' is for SQL-like search
						bool result = KTL.LikeAny(KTL.XmlNodeListToArray(usernode.SelectNodes("groups/group")), group.Substring(1), true);

						// Update stats
						directory.ProfilingUpdate(tmStart, "is_member_of", false, ProfilingCacheability.InMemory);

						return result;
					}
					else
					{
						// get the named group
						XmlNode groupnode = usernode.SelectSingleNode("groups/group[.=\"" + group.ToLowerInvariant() + "\"]");

						// Update stats
						directory.ProfilingUpdate(tmStart, "is_member_of", false, ProfilingCacheability.InMemory);

						return (groupnode != null);
					}
				}

			}
			catch (Exception e) when (!e.IsFatalError())
			{
				// The failure is profiled and then rethrown. Fatal errors skip profiling.
				directory.ProfilingUpdate(tmStart, "is_member_of", true, ProfilingCacheability.InMemory);

				throw;
			}
		}

		/// <summary>Returns the UserInfo associated with an account</summary>
		public UserInfo GetUserInfo(UserDirectory directory, string name, LoginOptions options)
		{
			Contract.NotNull(directory, nameof(directory));

			// Lowercased so InternalUserId, User and Account come out the same whatever casing the
			// caller used.
			string userName = name.ToLowerInvariant();

			Timestamp tmStart = directory.Clock.Ticks;

			try
			{
				lock (directory)
				{
					XmlDocument doc = LoadRepository(directory);

					XmlNode un = GetUserNode(doc, userName);
					if (un == null) throw new ArgumentException("The user '" + directory.Id + "\\" + name + "' does not exist!");

					string fullName = KTL.GetTag(un, "fullName", userName);
					// The nickname falls back to the full name, which falls back to the login. In
					// Logon the nickname falls back to null instead.
					string nickName = KTL.GetTag(un, "pseudo", fullName);
					string email = KTL.GetTag(un, "email", null);
					string pukCode = KTL.GetTag(un, "puk", null);
					string pinCode = KTL.GetTag(un, "pin", null);
					string homeFolder = KTL.GetTag(un, "homeFolder", null);
					string code = KTL.GetTag(un, "code", null);
					string group = KTL.GetTag(un, "group", null);
					string culture = KTL.GetTag(un, "culture", null);
					bool isDisabled = KTL.GetAttributeBool(un, "disabled", false);

					var info = new UserInfo
					{
						InternalUserId = GetUserXPath(userName), 
						Domain = directory.Id,
						User = userName,
						Account = directory.Id + "\\" + userName,
						IsDisabled = isDisabled,
						FullName = fullName,
						NickName = nickName,
						Email = email,
						PukCode = pukCode,
						PinCode = pinCode,
						HomeFolder = homeFolder,
						DynCode = code,
						DynGroup = group,
						Culture = culture,
					};

					directory.ProfilingUpdate(tmStart, "xml_read", false, ProfilingCacheability.InMemory);
					return	info;
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				directory.ProfilingUpdate(tmStart, "xml_read", true, ProfilingCacheability.InMemory);
				throw;
			}
		}

		/// <summary>Returns the list of user accounts defined by this authority</summary>
		public IList<string> ListUsers(UserDirectory directory, string filterName, int start, int count, string sort)
		{
			Contract.NotNull(directory, nameof(directory));

			Timestamp tmStart = directory.Clock.Ticks;

			var doc = LoadRepository(directory);
			// Get list of users
			var users = KTL.SelectText(doc, "/directory/users/user/@id").ToList();

			// Update stats
			directory.ProfilingUpdate(tmStart, "list_users", false, ProfilingCacheability.InMemory);

			return users;
		}

		/// <summary>Counts the number of defined users</summary>
		/// <param name="filterName">Filter on names of users to take</param>
		public int GetUsersCount(UserDirectory directory, string filterName)
		{
			Contract.NotNull(directory, nameof(directory));

			// get time at the beginning and at end - used for internal stats

			Timestamp tmStart = directory.Clock.Ticks;

			var doc = LoadRepository(directory);

			XmlNodeList users = doc.SelectNodes("/directory/users/user");

			int count = users.Count;

			// Update stats
			directory.ProfilingUpdate(tmStart, "users_count", false, ProfilingCacheability.InMemory);

			// Return result
			return count;
		}

		/// <summary>Returns the list of groups</summary>
		public IList<GroupInfo> ListGroups(UserDirectory directory, string filterName, int start, int count)
		{
			Contract.NotNull(directory, nameof(directory));

			// get time at the beginning and at end - used for internal stats
			Timestamp tmStart = directory.Clock.Ticks;

			var doc = LoadRepository(directory);
			XmlNodeList groups = doc.SelectNodes("/directory/groups/group");

			var res = new List<GroupInfo>(groups.Count);
			foreach (XmlNode ugrp in groups)
			{
				// Groups without an id attribute are skipped, and the id fills both of the first
				// two GroupInfo fields.
				string id = KTL.GetAttribute(ugrp, "id", null);
				if (!String.IsNullOrEmpty(id))
				{
					string desc = KTL.GetAttribute(ugrp, "description", null);
					res.Add(new GroupInfo(id, id, desc));
				}
			}

			directory.ProfilingUpdate(tmStart, "list_groups", false, ProfilingCacheability.InMemory);

			return res;
		}

		/// <summary>Counts the number of defined groups</summary>
		public int GetGroupsCount(UserDirectory directory)
		{
			Contract.NotNull(directory, nameof(directory));

			// get time at the beginning and at end - used for internal stats
			Timestamp tmStart = directory.Clock.Ticks;

			var doc = LoadRepository(directory);

			XmlNodeList groups = doc.SelectNodes("/directory/groups/group");
			// Counts every group element, including ones without an id that ListGroups skips, so
			// this can exceed that list's length.
			int count = groups.Count;

			directory.ProfilingUpdate(tmStart, "groups_count", false, ProfilingCacheability.InMemory);

			return count;
		}

		/// <summary>Tests the connectivity to the backend</summary>
		/// <remarks>Throw if there is a problem with the XML repository</remarks>
		public void Test(UserDirectory directory)
		{
			Contract.NotNull(directory, nameof(directory));

			// get time at the beginning and at end - used for internal stats
			Timestamp tmStart = directory.Clock.Ticks;

			try
			{
				// Reads the file directly, bypassing the cache, so a problem with the file on disk
				// shows up even while a cached copy is still loaded.
				string path = PathEnv.ExpandPath(directory.RepositoryPath);

				// Try to read repository file
				var doc = ReadRepository(directory, path);
				// If it's OK, then everything is working 

				// Update stats
				directory.ProfilingUpdate(tmStart, "test", false, ProfilingCacheability.None);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				directory.ProfilingUpdate(tmStart, "test", true, ProfilingCacheability.None);
				throw new InvalidOperationException("XmlAuthority test failed on " + directory.Id + ": " + e.Message, e);
			}
		}

		/// <summary>Reset any internal cache</summary>
		/// <remarks>Called when we suspect that one of the underlying backends might have changed</remarks>
		public void Reset(UserDirectory directory)
		{
			Contract.NotNull(directory, nameof(directory));

			// Re-reads the audit settings and drops the cached document, so the next
			// LoadRepository reads the file again.
			ResetInternalCache(directory.Manager);
			lock (directory)
			{
				directory["xml"] = null;
			}
		}

		/// <summary>Reset any internal cache of user data</summary>
		public void ResetUserCache(UserDirectory directory, string user)
		{
			// nothing to reset since we don't have any cache
		}

		/// <summary>Called when the global authentication breaker is signaled</summary>
		public void OnBreakerStatusChanged(UserDirectory directory, bool failed)
		{
			// The cache is dropped only when the breaker clears. While failed, the last loaded
			// document stays in use.
			if (!failed)
			{
				lock (directory)
				{
					directory["xml"] = null;
				}
			}
		}

		/// <summary>Helper function to check if a directory allows pukcodes</summary>
		public static bool GetUserHasPukCode(UserDirectory directory)
		{
			// XML repository may contain pukcode informations

			return directory.GetBoolean("xml/allow-pukcode", true);
		}

		#region IPukSearchableAuthority Members ---

		/// <summary>Search a user by the associated PUK Code</summary>
		public string SearchByPukCode(UserDirectory directory, string pukCode, out string userDir, out bool fromCache)
		{
			fromCache = false;

			Contract.NotNull(directory, nameof(directory));
			Contract.NotNullOrEmpty(pukCode, nameof(pukCode));

			// The PUK is embedded in a double-quoted XPath literal, so a quote would end the
			// literal early.
			if (pukCode.IndexOf('"') >= 0) throw new ArgumentException("Malformed PUK Code", nameof(pukCode));

			// Matching is exact and case-sensitive on the "puk" tag. SelectSingleNode returns the
			// first match in document order when several users share a code.
			lock (directory)
			{
				// Load Repository

				var doc = LoadRepository(directory);

				// Query

				XmlNode user = doc.SelectSingleNode("/directory/users/user[puk=\"" + pukCode + "\"]");
				// Not found ?
				if (user == null)
				{
					if (Sioux.IsDebug) Sioux.Debug("No account matches the specified PUK code");

					userDir = null;
					return null;
				}

				// Get UserName
				var id = KTL.GetAttribute(user, "id", null);
				// A matching node without an id is treated the same as no match.
				if (string.IsNullOrEmpty(id))
				{
					userDir = null;
					return null;
				}

				userDir = directory.Id;
				// Lowercased to match how GetUserXPath looks users up.
				return id.ToLowerInvariant();
			}
		}

		#endregion

		#region IEmailSearchableAuthority Members ---

		/// <summary>Search a user by their email</summary>
		public string SearchByEmail(UserDirectory directory, string email, out bool fromCache)
		{
			fromCache = false;

			Contract.NotNull(directory, nameof(directory));
			Contract.NotNullOrEmpty(email, nameof(email));

			// The email is embedded in a double-quoted XPath literal, so a quote would end the
			// literal early.
			if (email.IndexOf('"') >= 0) throw new ArgumentException("Malformed Email", nameof(email));

			lock (directory)
			{
				// Load Repository

				var doc = LoadRepository(directory);

				// Query

				XmlNode user = doc.SelectSingleNode("/directory/users/user[email=\"" + email + "\"]");
				// The email is not lowercased, so the match against the "email" tag is
				// case-sensitive, and the first match in document order wins.
				if (user == null)
				{
					if (Sioux.IsDebug) Sioux.Debug("No account matches the email '" + email + "'");
					return null;
				}

				// Get UserName
				var id = KTL.GetAttribute(user, "id", null);
				if (string.IsNullOrEmpty(id))
					return null;

				return id.ToLowerInvariant();
			}
		}

		#endregion

		#region Private Methods ---

		/// <summary>If needed, (re)loads the XML repository</summary>
		private XmlDocument LoadRepository(UserDirectory directory)
		{
			XmlDocument doc;

			lock (directory)
			{
				// Is the repository is cache ?  (if yes, check if it's changed)

				doc = directory["xml"] as XmlDocument;
				if (doc != null)
				{
					// check modification date

					object lastTime = directory["xml_lastmodified"];
					// With no stored time, MinValue forces a reload on the first check, and the
					// info message below is suppressed for that case.
					var time = lastTime == null ? DateTime.MinValue : (DateTime)lastTime;
					var fi = new FileInfo(PathEnv.ExpandPath(directory.RepositoryPath));

					// Any difference triggers a reload, not only a newer time, so putting back an
					// older copy of the file also reloads.
					if (fi.LastWriteTime != time)
					{
						// The XML file has changed since we loaded it

						if (Sioux.IsInfo && time != DateTime.MinValue) Sioux.Info("Repository file '" + directory.RepositoryPath + "' has been modified at " + StringConverters.ToDateTimeString(fi.LastWriteTime) + " ! Reloading...");

						// (We will reload it below)
						directory["xml"] = null;

						// Derived caches are dropped together with the document so nothing built
						// from the old file survives.
						directory.ClearCaches();

						doc = null;
					}
				}
			}

			// Most callers already hold the directory lock, and C# locks are reentrant, so the
			// nested locks here do not deadlock.
			if (doc != null)
			{
				directory.ProfilingCache(true);

				return doc; // already loaed and up to date
			}

			directory.ProfilingCache(false);

			lock (directory)
			{
				// The document is read before it is stored. If the read throws, the cache stays
				// null and the next call retries the load.
				doc = ReadRepository(directory, PathEnv.ExpandPath(directory.RepositoryPath));

				// Cache the repository document
				directory["xml"] = doc;

				// Remember when we loaded the file
				var file = new FileInfo(PathEnv.ExpandPath(directory.RepositoryPath));

				// Trace ?
				if (Sioux.IsProfile) Sioux.Profile("Caching repository file '" + file.Name + "' last modified " + StringConverters.ToDateTimeString(file.LastWriteTime));

				// Stored as a boxed DateTime; the cast when checking for changes relies on that
				// type.
				directory["xml_lastmodified"] = file.LastWriteTime;
			}

			return doc;
		}

		/// <summary>Read a repository and return the resulting XmlDocument</summary>
		private XmlDocument ReadRepository(UserDirectory directory, string path)
		{
			var doc = new XmlDocument();
			// With no resolver, Load does not fetch external DTDs or entities named in the file.
			doc.XmlResolver = null;
			try
			{
				// Locking on the authority serializes file loads across every directory served by
				// this instance, not just the current one.
				lock (this) doc.Load(path);
			}
			catch (FileNotFoundException e)
			{
				throw new SiouxConfigurationException("The XML repository file '" + path + "' was not found for " + directory.Id + ". Please edit the properties and correct the path and/or file name", e, path, 0);
			}
			catch (IOException e)
			{
				throw new SiouxConfigurationException("Could nod access the XML repository file '" + path + "' for " + directory.Id + ". Check the access security and/or run chkdsk on the disk.", e, path, 0);
			}
			catch (XmlException e)
			{
				throw new SiouxConfigurationException("The XML repository file '" + path + "' for " + directory.Id + " is invalid or corrupted. Please check that the file contains valid XML syntax", e, path, 0);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				throw new SiouxConfigurationException("Internal error while load XML repository file '" + path + "' for " + directory.Id, e);
			}

			// The root must be <directory> because every XPath in this class starts at
			// /directory/...
			if (doc.DocumentElement == null) throw new SiouxConfigurationException("The XML repository file '" + path + "' for " + directory.Id + " has not valid root element. Check that the file content is a valid directory file");
			if (doc.DocumentElement.Name != "directory") throw new SiouxConfigurationException("The XML repository file '" + path + "' for " + directory.Id + " must have a 'directory' root node ('" + doc.DocumentElement.Name + "' found). Check that the file content is a valid directory file");

			return doc;
		}

		private string[] ExtractUserGroups(XmlNode node)
		{
			var list = node.SelectNodes("groups/group");
			return KTL.XmlNodeListToArray(list, string.Empty);
		}

		private string GetUserFromPath(string path)
		{
			// The account has the form <DIR>\login. Example: "HR\alice" gives "alice".
			int i = path.LastIndexOf("\\", StringComparison.Ordinal);
			if (i < 0) throw new ArgumentException("Path '" + path + "' is not a valid path !", nameof(path));
			return path.Substring(i + 1);
		}

		private void ResetInternalCache(AuthManager auth)
		{
			// Read configuration properties
			m_isAuditLogonFailures = auth.ConfigAuthentication.GetBoolean("ldap-config/ldap-audit-logon-failures", true);
			m_isAuditLogonSuccess = auth.ConfigAuthentication.GetBoolean("ldap-config/ldap-audit-logon-success", false);
		}

		#endregion

		public bool IsAuditLogonFailures
		{
			get { return m_isAuditLogonFailures; }
		}

		public bool IsAuditLogonSuccess
		{
			get { return m_isAuditLogonSuccess; }
		}
	}

}
