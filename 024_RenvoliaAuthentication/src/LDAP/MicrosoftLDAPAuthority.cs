namespace Renvolia.Authentication.LDAP
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.DirectoryServices;
	using System.Globalization;
	using System.Linq;
	using System.Runtime.CompilerServices;
	using System.Security.Permissions;
	using System.Security.Principal;
	using System.Runtime.InteropServices;
	using System.Text;
	using Renvolia.Authentification;
	using Renvolia.Collections.Caching;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Integration;
	using Renvolia.Serialization.Json;
	using Renvolia.Text;
	using Renvolia.Time;
	using Renvolia.Tools;
	using Renvolia.Web;

	public class MicrosoftLDAPAuthority : IAuthority, IPukSearchableAuthority, IEmailSearchableAuthority, IPinCodeAuthority, IMultiParamSearchableAuthority
	{

		#region Logging ...

		private static readonly SiouxSink Sioux = new SiouxSink("AUTH", "MicrosoftLDAPAuthority");

		#endregion

		#region Secrets

		private const string DOMAIN_SID = "DOMAIN_SID";

		#endregion

		#region Settings...

		private const string LDAP_PINCODE_SIZE = "ldap/ldap-pincode-size";
		private const string LDAP_CACHING_TIMEOUT_DN = "ldap/caching/timeout-dn";
		private const string LDAP_CACHING_TIMEOUT_INFO = "ldap/caching/timeout-info";
		private const string LDAP_CACHING_TIMEOUT_NOTFOUND = "ldap/caching/timeout-notfound";
		private const string LDAP_CACHING_TIMEOUT_PUK = "ldap/caching/timeout-puk";
		private const string LDAP_CACHING_TIMEOUT_GROUPS = "ldap/caching/timeout-groups";
		private const string LDAP_CACHING_TIMEOUT_EMAIL = "ldap/caching/timeout-email";
		private const string LDAP_DISABLE_SERVER_BIND = "ldap/ldap-disable-server-bind";
		private const string LDAP_SSL = "ldap/ldap-ssl";
		private const string LDAP_PORT = "ldap/ldap-port";
		private const string LDAP_SAFE_MODE = "ldap/ldap-safemode";
		private const string LDAP_GROUP_ATTRIBUTE = "ldap/ldap-group-attribute";
		private const string LDAP_SEARCH_BY_GROUP_ATTRIBUTE = "ldap/ldap-searchbygroup-attribute";
		private const string LDAP_SEARCH_BY_GROUP_VALUE_MASK = "ldap/ldap-searchbygroup-valuemask";
		private const string LDAP_GROUP_DYNAMIC = "ldap/ldap-group-dynamic";
		private const string LDAP_GROUP_DYNAMIC_ATTRIBUTE = "ldap/ldap-group-dynamic-attribute";
		private const string LDAP_CODE_DYNAMIC = "ldap/ldap-code-dynamic";
		private const string LDAP_CODE_ATTRIBUTE = "ldap/ldap-code-attribute";
		private const string LDAP_UID_ATTRIBUTE = "ldap/ldap-uid-attribute";
		private const string LDAP_SEARCH_ATTRIBUTE = "ldap/ldap-search-attribute";
		private const string LDAP_DISPLAYNAME_ATTRIBUTE = "ldap/ldap-displayname-attribute";
		private const string LDAP_IGNORE_FULLNAME = "ldap/ldap-ignore-fullname";
		private const string LDAP_MAIL_ATTRIBUTE = "ldap/ldap-mail-attribute";
		private const string LDAP_HOMEDIR_ATTRIBUTE = "ldap/ldap-homedirectory-attribute";
		private const string LDAP_SECURE = "ldap/ldap-secure";
		private const string LDAP_PERSON_CLASS = "ldap/ldap-person-class";
		private const string LDAP_GROUP_CLASS = "ldap/ldap-group-class";
		private const string LDAP_SEARCH_TIMEOUT = "ldap/ldap-search-timeout";
		private const string LDAP_GROUP_TIMEOUT = "ldap/ldap-group-timeout";
		private const string LDAP_PUKCODE_PREFIX = "ldap/ldap-pukcode-prefix";
		private const string LDAP_GROUP_EXCLUDE_DISTRIBUTION = "ldap/ldap-group-exclude-distribution";
		private const string LDAP_SID = "ldap/domain-sid";
		private const string LDAP_PARENT_DN = "ldap/ldap-parent-dn";
		private const string LDAP_HAS_PUKCODE = "ldap/ldap-has-pukcode";
		private const string LDAP_PUKCODE_ATTRIBUTE = "ldap/ldap-pukcode-attribute";
		private const string LDAP_PUKCODE_SEED = "ldap/ldap-pukcode-seed";
		private const string LDAP_PUKCODE_ALGO = "ldap/ldap-pukcode-algo";
		private const string LDAP_HAS_PINCODE = "ldap/ldap-has-pincode";
		private const string LDAP_PINCODE_ATTRIBUTE = "ldap/ldap-pincode-attribute";
		private const string LDAP_PINCODE_SEED = "ldap/ldap-pincode-seed";
		private const string LDAP_PINCODE_ALGO = "ldap/ldap-pincode-algo";
		private const string LDAP_PINCODE_SECRET = "ldap/ldap-pincode-secret";
		private const string LDAP_PINCODE_DOMAIN = "ldap/ldap-pincode-domain";
		private const string LDAP_DEBUG_REQUESTS = "ldap/log-requests";
		private const string LDAP_AUDIT_LOGON_FAILURES = "ldap-config/ldap-audit-logon-failures";
		private const string LDAP_AUDIT_LOGON_SUCCESS = "ldap-config/ldap-audit-logon-success";
		private const string LDAP_DEBUG_GROUPS = "ldap-config/ldap-debug-groups";
		private const string LDAP_DEBUG_USERS = "ldap-config/ldap-debug-users";
		private const string LDAP_DEBUG_SEARCH = "ldap-config/ldap-debug-search";

		#endregion

		#region Internal Cache...

		private const string ENTRYCACHE = "directory_entry";
		private const string DN_CACHE = "dn_cache";
		private const string PUKCODE_CACHE = "pukcode_cache";
		private const string INFO_CACHE = "info_cache";
		private const string NOTFOUND_CACHE = "notfound_cache";
		private const string GROUP_CACHE = "group_cache";
		private const string EMAIL_CACHE = "email_cache";

		// temps de validitée des entrées dans les différents caches (si non spécifié pour le directory)

		private static readonly TimeSpan DN_TIMEOUT = TimeSpan.FromHours(72);
		/// <summary>
		/// Each cache has a default, a lower bound and an upper bound, all passed to
		/// GetCacheTimeout with the directory's own setting.
		/// </summary>
		private static readonly TimeSpan DN_TIMEOUT_MIN = TimeSpan.FromMinutes(1);
		private static readonly TimeSpan DN_TIMEOUT_MAX = TimeSpan.FromDays(30);

		private static readonly TimeSpan PUKCODE_TIMEOUT = TimeSpan.FromHours(4);
		private static readonly TimeSpan PUKCODE_TIMEOUT_MIN = TimeSpan.FromSeconds(30);
		private static readonly TimeSpan PUKCODE_TIMEOUT_MAX = TimeSpan.FromDays(30);

		private static readonly TimeSpan INFO_TIMEOUT = TimeSpan.FromHours(24);
		private static readonly TimeSpan INFO_TIMEOUT_MIN = TimeSpan.FromSeconds(30);
		private static readonly TimeSpan INFO_TIMEOUT_MAX = TimeSpan.FromDays(30);

		private static readonly TimeSpan NOTFOUND_TIMEOUT = TimeSpan.FromHours(1);
		private static readonly TimeSpan NOTFOUND_TIMEOUT_MIN = TimeSpan.FromSeconds(10);
		private static readonly TimeSpan NOTFOUND_TIMEOUT_MAX = TimeSpan.FromDays(7);

		private static readonly TimeSpan GROUP_TIMEOUT = TimeSpan.FromHours(4);
		private static readonly TimeSpan GROUP_TIMEOUT_MIN = TimeSpan.FromMinutes(1);
		private static readonly TimeSpan GROUP_TIMEOUT_MAX = TimeSpan.FromDays(30);

		private static readonly TimeSpan EMAIL_TIMEOUT = TimeSpan.FromHours(72);
		private static readonly TimeSpan EMAIL_TIMEOUT_MIN = TimeSpan.FromMinutes(1);
		private static readonly TimeSpan EMAIL_TIMEOUT_MAX = TimeSpan.FromDays(30);

		private bool m_isDebugSearch;

		#endregion

		#region Inner Classes...

		/// <summary>
		/// Cached in INFO_CACHE through UserCacheInfo&lt;LDAPUserInfo&gt;, so its properties are
		/// part of the cached form.
		/// </summary>
		[Serializable]
		[DebuggerDisplay("Domain={Domain}, Name={Name}, DN={DN}, FullName={FullName}, EMail={EMail}, Code={Code}, Sid={Sid}, PukCode={PukCode}, HomeFolder={HomeFolder}")]
		protected sealed class LDAPUserInfo
		{
			public string Domain { get; set; }
			public string Name { get; set; }
			public string CN { get; set; }
			public string DN { get; set; }
			public string FullName { get; set; }
			public string NickName { get; set; }
			public string EMail { get; set; }
			public string Code { get; set; }
			public string DynGroup { get; set; }
			public string Sid { get; set; }
			public string PukCode { get; set; }
			public string PinCode { get; set; }
			public string[] Groups { get; set; }
			public string HomeFolder { get; set; }
			public DateTime Date { get; set; }
			public bool IsDisabled { get; set; }
			public bool IsExpired { get; set; }
		}

		#endregion

		#region Interface...

		public virtual string Id { get { return "LDAPAUTH"; } }

		public virtual bool CanLogTrusted => true;

		public virtual bool CanMapUsers { get { return false; } }

		public bool CanListUsers(UserDirectory directory)
		{
			return false;
		}

		public bool CanListGroups(UserDirectory directory)
		{
			return true;
		}

		public virtual bool CanSearchPukCodes(UserDirectory directory)
		{
			return GetUserHasPukCode(directory);
		}

		public virtual bool CanVerifyPinCodes(UserDirectory directory)
		{
			return GetUserHasPinCode(directory);
		}

		public bool CanSelfRegUsers(UserDirectory directory)
		{
			return false;
		}

		public bool CanSearchByEmail(UserDirectory directory)
		{
			return true;
		}

		public bool CanSearchByMultiParam(UserDirectory directory)
		{
			return true;
		}

		/// <summary>
		/// The default is 4. The MINIPIN algorithm reads the same setting.
		/// </summary>
		public int PinCodeSize(UserDirectory directory)
		{
			return (int)directory.GetLong(LDAP_PINCODE_SIZE, 4);
		}

		#endregion

		#region Init / Shutdown ...

		#region AuthManager

		public void Init(AuthManager auth)
		{
			ResetInternalCache(auth);
		}

		public void Shutdown(AuthManager auth)
		{
		}

		#endregion

		#region UserDirectory

		public void InitDirectory(UserDirectory directory)
		{
			// on initialize les caches propres a cet annuaire
			// on utilise la meme duree entre les differents caches qui peuvent mettre en cache le meme objet ...
			// parce que c'est inutile de garder le DN plus longtemps que l'info, et vice-versa

			directory.InitializeCache(DN_CACHE, directory.GetCacheTimeout(LDAP_CACHING_TIMEOUT_DN, DN_TIMEOUT, DN_TIMEOUT_MIN, DN_TIMEOUT_MAX), true, UserCacheInfo<string>.Serialize, UserCacheInfo<string>.Deserialize);
			directory.InitializeCache(INFO_CACHE, directory.GetCacheTimeout(LDAP_CACHING_TIMEOUT_INFO, INFO_TIMEOUT, INFO_TIMEOUT_MIN, INFO_TIMEOUT_MAX), true, UserCacheInfo<LDAPUserInfo>.Serialize, UserCacheInfo<LDAPUserInfo>.Deserialize);
			directory.InitializeCache(NOTFOUND_CACHE, directory.GetCacheTimeout(LDAP_CACHING_TIMEOUT_NOTFOUND, NOTFOUND_TIMEOUT, NOTFOUND_TIMEOUT_MIN, NOTFOUND_TIMEOUT_MAX), true, UserCacheInfo<bool>.Serialize, UserCacheInfo<bool>.Deserialize);
			directory.InitializeCache(PUKCODE_CACHE, directory.GetCacheTimeout(LDAP_CACHING_TIMEOUT_PUK, PUKCODE_TIMEOUT, PUKCODE_TIMEOUT_MIN, PUKCODE_TIMEOUT_MAX), true, UserCacheInfo<string>.Serialize, UserCacheInfo<string>.Deserialize);
			directory.InitializeCache(GROUP_CACHE, directory.GetCacheTimeout(LDAP_CACHING_TIMEOUT_GROUPS, GROUP_TIMEOUT, GROUP_TIMEOUT_MIN, GROUP_TIMEOUT_MAX), true, UserCacheInfo<GroupInfo[]>.Serialize, UserCacheInfo<GroupInfo[]>.Deserialize);
			directory.InitializeCache(EMAIL_CACHE, directory.GetCacheTimeout(LDAP_CACHING_TIMEOUT_EMAIL, EMAIL_TIMEOUT, EMAIL_TIMEOUT_MIN, EMAIL_TIMEOUT_MAX), true, UserCacheInfo<string>.Serialize, UserCacheInfo<string>.Deserialize);
		}

		public void ShutdownDirectory(UserDirectory directory)
		{
		}

		#endregion

		#endregion

		#region Caches...

		/// <summary>
		/// ReadonlyServer and FastBind are always set. ServerBind is added when a server name is
		/// configured, unless the disable-server-bind setting is on. Encryption follows the SSL
		/// setting and Secure follows the secure setting.
		/// </summary>
		protected AuthenticationTypes GetAuthenticationTypes(UserDirectory directory)
		{
			var types = AuthenticationTypes.ReadonlyServer | AuthenticationTypes.FastBind;
			if (!String.IsNullOrEmpty(directory.ServerName) && !directory.GetBoolean(LDAP_DISABLE_SERVER_BIND, false))
			{ // when not bound to loal server, we have to authenticate
				types |= AuthenticationTypes.ServerBind;
			}
			if (directory.GetBoolean(LDAP_SSL, false))
			{
				types |= AuthenticationTypes.Encryption;
			}
			if (IsSecureBind(directory))
			{
				types |= AuthenticationTypes.Secure;
			}
			return types;
		}

		public string GetRootDN(UserDirectory directory)
		{
			return GetRootDN(directory, directory.ServerDN);
		}

		internal string GetRootDN(UserDirectory directory, string adsPath)
		{
			string server = directory.ServerName;
			if (String.IsNullOrEmpty(server))
			{
				return "LDAP://" + adsPath;
			}
			else
			{
				long port = directory.GetLong(LDAP_PORT, 389);
				return String.Format(CultureInfo.InvariantCulture, "LDAP://{0}:{1}/{2}", server, port, adsPath);
			}
		}

		/// <summary>
		/// Unless the safe-mode setting is on, one DirectoryEntry per directory is kept under
		/// ENTRYCACHE and reused, so the bind is not redone on each call. Reset and
		/// OnBreakerStatusChanged drop it. adsPath only matters when a new entry is built.
		/// </summary>
		private DirectoryEntryWrapper GetDirectoryEntry(UserDirectory directory, string adsPath = null)
		{
			DirectoryEntry entry;

			bool useCache = !directory.GetBoolean(LDAP_SAFE_MODE, false);

			if (useCache)
			{
				// on en stocke une copie pour éviter d'avoir a refaire le bind a chaque fois
				entry = directory[ENTRYCACHE] as DirectoryEntry;
				if (entry != null)
				{
					return new DirectoryEntryWrapper(entry, true);
				}
			}

			// si on l'a pas encore, ou qu'on utilise celui de la session actuelle, on le créé
			entry = GetDirectoryEntryInternal(directory, adsPath);

			if (useCache)
			{
				// on le stocke pour les prochains appel
				directory[ENTRYCACHE] = entry;
				return new DirectoryEntryWrapper(entry, true);
			}

			return new DirectoryEntryWrapper(entry, false);
		}

		/// <summary>
		/// With binding on, the login goes through GetUserDN, so a plain name becomes a DN before
		/// binding. Without binding, the credentials are null and the security context of the
		/// process is used.
		/// </summary>
		private DirectoryEntry GetDirectoryEntryInternal(UserDirectory directory, string adsPath)
		{
			string bindingLogin = null;
			string password = null;
			if (directory.Binding)
			{
				bindingLogin = GetUserDN(directory, directory.BindingLogin);
				password = directory.BindingPassword;
			}

			if (String.IsNullOrEmpty(adsPath))
			{
				adsPath = GetRootDN(directory);
			}

			// create the root DirectoryEntry
			var root = new DirectoryEntry(adsPath, bindingLogin, password, GetAuthenticationTypes(directory));

			return root;
		}

		/// <summary>
		/// Returns the value after the first '=' up to the next ','. A string without '=' is
		/// returned whole.
		/// </summary>
		private static string ExtractCn(string dn)
		{
			if (String.IsNullOrEmpty(dn))
			{
				return dn;
			}
			int iEqual = dn.IndexOf('=');
			if (iEqual < 0)
			{
				return dn;
			}
			dn = dn.Substring(iEqual + 1);
			iEqual = dn.IndexOf(',');
			if (iEqual < 0)
			{
				return dn;
			}
			return dn.Substring(0, iEqual);
		}

		private string GetServerErrorDescription(UserDirectory directory)
		{
			if (String.IsNullOrEmpty(directory.ServerName))
			{
				return "LDAP server for directory '" + directory.Id + "' (" + directory.ServerDN + ")";
			}
			else
			{
				return "LDAP server at " + directory.ServerName + " for directory '" + directory.Id + "' (" + directory.ServerDN + ")";
			}
		}

		/// <summary>
		/// Only these codes, and out-of-memory, count as a failure of the server for the breaker
		/// and the cold-cache fallback. Other errors, such as a bad DN syntax or a wrong binding
		/// password, do not.
		/// </summary>
		private static bool IsHardError(Exception e)
		{
			var comEx = e as COMException;
			if (comEx != null)
			{
				var code = unchecked((uint)comEx.ErrorCode);
				switch (code)
				{
					case 0x80070008: // ERROR_NOT_ENOUGH_MEMORY
					case 0x800704C9: // ERROR_CONNECTION_REFUSED
					case 0x8007200E: // LDAP_BUSY
					case 0x8007200F: // LDAP_UNAVAILABLE
					case 0x80072021: // LDAP_PROTOCOL_ERROR
					case 0x80072022: // LDAP_TIMELIMIT_EXCEEDED
					case 0x80072035: // LDAP_UNWILLING_TO_PERFORM
					case 0x8007203A: // LDAP_SERVER_DOWN
					case 0x8007203B: // LDAP_LOCAL_ERROR
					case 0x8007054B: // ERROR_NO_SUCH_DOMAIN
					case 0x800705B4: // ERROR_TIMEOUT
					{
						return true;
					}
				}
			}
			else if (e is OutOfMemoryException)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Maps a COM error code to a message that names the server and the setting to check. Codes
		/// not listed get the binding-account message, or the anonymous-connection message when no
		/// binding is set.
		/// </summary>
		private UnauthorizedAccessException GetLDAPRootDNError(UserDirectory directory, COMException e)
		{
			//see https://docs.microsoft.com/en-us/windows/win32/adschema/extended-error-reporting

			var code = unchecked((uint)e.ErrorCode);
			switch (code)
			{
				case 0x80070008: // ERROR_NOT_ENOUGH_MEMORY
				{
					return new UnauthorizedAccessException("The " + GetServerErrorDescription(directory) + " is out of memory!", e);
				}
				case 0x8007200E: // LDAP_BUSY
				{
					return new UnauthorizedAccessException("The " + GetServerErrorDescription(directory) + " is too busy!", e);
				}
				case 0x8007200F: // LDAP_UNAVAILABLE
				{
					return new UnauthorizedAccessException("The " + GetServerErrorDescription(directory) + " is unavailable!", e);
				}
				case 0x80072020: // LDAP_OPERATIONS_ERROR
				{
					if (directory.Binding)
					{
						return new UnauthorizedAccessException("An 'Operations' error occurred for " + GetServerErrorDescription(directory) + ". Please check the binding account in the directory settings.", e);
					}
					return new UnauthorizedAccessException("The " + GetServerErrorDescription(directory) + " does not allow anonymous connections! You must specify a binding account in the directory settings.", e);
				}
				case 0x80072021: // LDAP_PROTOCOL_ERROR
				{
					return new UnauthorizedAccessException("A protocol error occurred while taking to" + GetServerErrorDescription(directory) + ". Check the port number (should be 389) or for any network I/O errors", e);
				}
				case 0x80072022: // LDAP_TIMELIMIT_EXCEEDED
				{
					return new UnauthorizedAccessException("The " + GetServerErrorDescription(directory) + " exceeded its time limit while processing the request! Either increase the timeouts in the settings, or check the status of your LDAP server (CPU usage, index not enabled, ...)", e);
				}
				case 0x80072028: // LDAP_STRONG_AUTH_REQUIRED
				{
					return new UnauthorizedAccessException("The " + GetServerErrorDescription(directory) + " requires a stronger authentication method. You should enable the signing of LDAP requests in the directory settings.", e);
				}
				case 0x8007202B: // LDAP_REFERRAL
				{
					return new UnauthorizedAccessException("The " + GetServerErrorDescription(directory) + " rejected the connection to the specified base DN. Please check the IP address or verify the DN of your domain. This server may not be an authoritative Domain Controller! Change the IP address in the settings to point to a Primary or Secondary DC.", e);
				}
				case 0x80072030: // LDAP_NO_SUCH_OBJECT
				{
					return new UnauthorizedAccessException("The base DN for " + GetServerErrorDescription(directory) + " is invalid or was not found on the server.", e);
				}
				case 0x80072032: // LDAP_INVALID_DN_SYNTAX
				{
					return new UnauthorizedAccessException("The DN specified for " + GetServerErrorDescription(directory) + " does not have a valid syntax. Please correct it and try again!", e);
				}
				case 0x80072035: // LDAP_UNWILLING_TO_PERFORM
				{
					return new UnauthorizedAccessException("The " + GetServerErrorDescription(directory) + " refused to perform the request!", e);
				}
				case 0x8007203A: // LDAP_SERVER_DOWN
				{
					return new UnauthorizedAccessException("The " + GetServerErrorDescription(directory) + " could not be reached.", e);
				}
				case 0x8007054B: // ERROR_NO_SUCH_DOMAIN
				{
					return new UnauthorizedAccessException("The " + GetServerErrorDescription(directory) + " could not be found. Check the network and dns settings, or provide the server's IP address.", e);
				}
				case 0x800705B4: // ERROR_TIMEOUT
				{
					return new UnauthorizedAccessException("The " + GetServerErrorDescription(directory) + " did not respond in the imparted time. Please check the status of the remote server.", e);
				}
				case 0x8007052E: // ERROR_LOGON_FAILURE
				{
					return new UnauthorizedAccessException("The binding account '" + directory.BindingLogin + "' used to connect to the " + GetServerErrorDescription(directory) + " is invalid, or the password is incorrect!", e);
				}
			}

			if (directory.Binding)
			{
				return new UnauthorizedAccessException("The binding account '" + directory.BindingLogin + "' used to connect to the " + GetServerErrorDescription(directory) + " is invalid, or the password is incorrect!", e);
			}
			else
			{
				return new UnauthorizedAccessException("An anonymous connection attempt to the base DN was rejected by " + GetServerErrorDescription(directory), e);
			}

		}

		protected virtual string GetGroupsAttributeName(UserDirectory directory)
		{
			return directory.GetString(LDAP_GROUP_ATTRIBUTE, "memberOf");
		}

		protected virtual string GetSearchByGroupAttributeName(UserDirectory directory)
		{
			return directory.GetString(LDAP_SEARCH_BY_GROUP_ATTRIBUTE);
		}

		protected virtual string GetSearchByGroupValueMask(UserDirectory directory)
		{
			return directory.GetString(LDAP_SEARCH_BY_GROUP_VALUE_MASK);
		}

		public bool IsDynamicGroup(UserDirectory directory)
		{
			return directory.GetBoolean(LDAP_GROUP_DYNAMIC, false);
		}

		protected virtual string GetDynamicGroupAttributeName(UserDirectory directory)
		{
			return directory.GetString(LDAP_GROUP_DYNAMIC_ATTRIBUTE);
		}

		public bool IsDynamicCode(UserDirectory directory)
		{
			return directory.GetBoolean(LDAP_CODE_DYNAMIC, false);
		}

		protected virtual string GetCodeAttributeName(UserDirectory directory)
		{
			return directory.GetString(LDAP_CODE_ATTRIBUTE);
		}

		protected virtual string GetUidAttributeName(UserDirectory directory)
		{
			return directory.GetString(LDAP_UID_ATTRIBUTE, "sAMAccountName");
		}

		/// <summary>
		/// May hold several names separated by '|', such as "sAMAccountName|mail", which
		/// GetSearchFilter ORs together.
		/// </summary>
		protected virtual string GetUidSearchAttributeName(UserDirectory directory)
		{
			// attribut utilisé pour tester le username de l'utilisateur
			// --> peut etre cn, sAMAccountName, uid, ...
			string search_attr = directory.GetString(LDAP_SEARCH_ATTRIBUTE, null);
			if (string.IsNullOrEmpty(search_attr))
			{ // utilise le nom de l'attribut normal
				search_attr = GetUidAttributeName(directory);
			}
			return search_attr;
		}

		protected virtual string GetDisplayNameAttributeName(UserDirectory directory, string defaultValue = null)
		{
			return directory.GetString(LDAP_DISPLAYNAME_ATTRIBUTE, defaultValue ?? "displayName");
		}

		protected virtual bool GetDisplayNameIsIgnored(UserDirectory directory, bool defaultValue)
		{
			return directory.GetBoolean(LDAP_IGNORE_FULLNAME, defaultValue);
		}

		protected virtual string GetMailAttributeName(UserDirectory directory)
		{
			return directory.GetString(LDAP_MAIL_ATTRIBUTE, "mail");
		}

		protected virtual string GetHomeDirectoryAttributeName(UserDirectory directory)
		{
			return directory.GetString(LDAP_HOMEDIR_ATTRIBUTE, "homeDirectory");
		}

		protected virtual bool IsSecureBind(UserDirectory directory)
		{
			return directory.GetBoolean(LDAP_SECURE, false);
		}

		/// <summary>
		/// Builds an AND of the account test and the object class. With one attribute this gives
		/// "(&amp;(sAMAccountName=jdoe)(objectClass=person))"; with "a|b", each attribute is ORed.
		/// Only the account is escaped, while attribute names and the class are inserted as they
		/// are.
		/// </summary>
		protected virtual string GetSearchFilter(UserDirectory directory, string account, string objectClass, SearchAttributes searchAttributes = SearchAttributes.None, bool partialSearch = false)
		{
			string search_attr = GetSearchAttributes(searchAttributes);
			string endWildcard = partialSearch ? "*" : "";
			if (string.IsNullOrEmpty(search_attr))
			{
				// attribut utilisé pour tester le username de l'utilisateur
				// --> peut etre cn, sAMAccountName, uid, ...
				search_attr = GetUidSearchAttributeName(directory);
			}

			int i = search_attr.IndexOf('|');
			if (i < 0)
			{
				return "(&(" + search_attr + "=" + LdapEncoder.EscapeFilter(account) + endWildcard + ")(objectClass=" + objectClass + "))";
			}

			var attributes = search_attr.Split('|');
			var search = LdapEncoder.EscapeFilter(account);

			// should be: "(&(|(attr1=<name><?>)(attr2=<name><?>)...)(objectClass=<class>))"
			var sb = StringBuilderCache.Acquire(checked((attributes.Length * (search.Length + 16)) + 32));
			sb.Append("(&(|");
			foreach (var att in attributes)
			{
				sb.Append('(').Append(att).Append('=').Append(search).Append(endWildcard).Append(')');
			}
			sb.Append(")(objectClass=").Append(objectClass).Append("))");
			return StringBuilderCache.GetStringAndRelease(sb);
		}

		protected virtual string GetPersonObjectClass(UserDirectory directory)
		{
			return directory.GetString(LDAP_PERSON_CLASS, "person");
		}

		protected virtual string GetGroupObjectClass(UserDirectory directory)
		{
			return directory.GetString(LDAP_GROUP_CLASS, "group");
		}

		/// <summary>
		/// Value in seconds, default 5. Group listing uses its own setting, default 15.
		/// </summary>
		protected virtual TimeSpan GetUserSearchTimeout(UserDirectory directory)
		{
			return TimeSpan.FromSeconds(directory.GetLong(LDAP_SEARCH_TIMEOUT, 5));
		}

		protected virtual TimeSpan GetGroupsSearchTimeout(UserDirectory directory)
		{
			return TimeSpan.FromSeconds(directory.GetLong(LDAP_GROUP_TIMEOUT, 15));
		}

		protected virtual string GetPukPrefix(UserDirectory directory)
		{
			return directory.GetString(LDAP_PUKCODE_PREFIX, String.Empty);
		}

		#endregion

		#region IAuthority...

		private UserDirectory GetLinkedPukDirectory(UserDirectory directory)
		{
			string dir = directory.LinkedPukDirectory;
			if (String.IsNullOrWhiteSpace(dir))
			{
				return null;
			}
			return directory.Manager.GetDirectory(dir, false);
		}

		/// <summary>
		/// Resolves an account or group name to its distinguished name. Returns null for rejected
		/// names, unknown accounts and cached not-found entries. COM errors are rethrown as the
		/// UnauthorizedAccessException built by GetLDAPRootDNError unless the cold cache answers.
		/// For a live user hit with caching on, it also fills INFO_CACHE from the same search, so
		/// the next info lookup can skip a round trip.
		/// </summary>
		public virtual string FindDN(UserDirectory directory, string account, string objectClass, bool isGroup, LoginOptions options, out bool fromCache)
		{
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNull(account, nameof(account));
			fromCache = false;

			// An empty name is refused before any cache or server access. The name checks below
			// return null the same way, so none of these names ever reach the not-found cache.
			if (account.Length == 0)
			{ // empty login forbidden
				return null;
			}

			// On vérifie si c'est pas un username précis (qui aura été modifié pour forcer l'utilisation d'un compte local)
			if (account.StartsWith("++", StringComparison.Ordinal)
				|| account == "1"
				|| string.Equals(account, "No UserName", StringComparison.OrdinalIgnoreCase))
			{
				if (Sioux.IsDebug && IsDebugUsers)
				{
					Sioux.Warning("LDAPSearch: account '" + directory.Id + "\\" + account + "' is not a valid name!");
				}
				return null;
			}

			// hack pour éviter l'injection de requetes LDAP ...
			if (account.StartsWith("*", StringComparison.Ordinal) || account.StartsWith(")", StringComparison.Ordinal))
			{
				if (Sioux.IsDebug && IsDebugUsers)
				{
					Sioux.Warning("LDAPSearch: account name '" + account + "' is not valid and could be malicious!");
				}
				return null;
			}

			if (account.IndexOf('?') >= 0)
			{ // hack pour les problemes d'encoding de noms accentués
				if (Sioux.IsDebug && IsDebugUsers)
				{
					Sioux.Warning("LDAPSearch: account '" + directory.Id + "\\" + account + "' is not a valid name!");
				}
				return null;
			}

			// Lookup order is the DN cache, then the not-found cache, and a hit on either is
			// final. Keys come from ComputeUserCacheKey, so "JDoe" and "jdoe" share entries.
			string cacheKey = null;
			bool addToCache = directory.CacheRequestEnabled && !options.HasFlag(LoginOptions.BypassCache);
			if (addToCache)
			{ // Look up in Cache
				cacheKey = ComputeUserCacheKey(account);
				string cached = GetDnFromCache(directory, cacheKey, forceCache: false);
				if (cached != null)
				{
					directory.ProfilingCache(true);
					if (Sioux.IsDebug && IsDebugUsers)
					{
						Sioux.Debug("LDAPSearch: DN cache hit for " + account + ": " + cached);
					}
					fromCache = true;
					return cached;
				}
				else if (GetNotFoundFromCache(directory, cacheKey, forceCache: false))
				{
					directory.ProfilingCache(true);
					if (Sioux.IsDebug && IsDebugUsers)
					{
						Sioux.Debug("LDAPSearch: NOT_FOUND cache hit for " + account);
					}
					fromCache = true;
					return null;
				}
				directory.ProfilingCache(false);
				if (Sioux.IsProfile && IsDebugUsers)
				{
					Sioux.Profile("LDAPSearch: not in cache " + cacheKey);
				}
			}

			using (var request = directory.CreateNewRequest(false, "find_dn"))
			using (var wrapper = GetDirectoryEntry(directory, null))
			{
				var t0 = directory.Clock.Ticks;
				// On charge l'arbre a la racine du domaine
				try
				{
					// Reading NativeObject forces the bind. Connection and credential errors
					// therefore surface here, separately from the search below.
					var native = wrapper.Entry.NativeObject;
					directory.ProfilingUpdate(t0, "ldap_bind");
					if (Sioux.IsDebug && IsDebugUsers)
					{
						Sioux.Debug("LDAPConnect: " + GetRootDN(directory));
					}
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					// indique un problème sérieux de connection
					directory.ProfilingUpdate(t0, "ldap_bind", true);
					if (IsHardError(e))
					{
						request.Failure();
					}

					// remonte à l'appelant
					Exception custom = null;
					if (e is COMException ex)
					{
						custom = GetLDAPRootDNError(directory, ex);
						if (Sioux.IsDebug)
						{
							Sioux.Error($"FindDN({directory.Id}','{account}','{objectClass}',{isGroup}) error", custom);
						}
						else
						{
							Sioux.Error($"FindDN({directory.Id}','{account}','{objectClass}',{isGroup}) error: {custom.Message}");
						}
					}
					else
					{
						Sioux.Error("Internal error while attempting to connect to root DN of " + GetServerErrorDescription(directory), e);
					}

					// cold cache?
					if (request.HasFailed && addToCache && directory.CanUseColdCacheOnFailure)
					{
						string cached = GetDnFromCache(directory, cacheKey, forceCache: true);
						if (cached != null)
						{
							fromCache = true;
							return cached;
						}
						if (GetNotFoundFromCache(directory, cacheKey, forceCache: true))
						{
							fromCache = true;
							return null;
						}
					}

					// A bare throw keeps the original stack for errors that are not COM errors.
					if (custom is null) throw;
					throw custom;
				}

				using (var searcher = new DirectorySearcher(wrapper.Entry))
				{
					searcher.ClientTimeout = GetUserSearchTimeout(directory);
					// on construit le filtre de recherche
					searcher.Filter = GetSearchFilter(directory, account, objectClass, partialSearch: false);
					searcher.PropertiesToLoad.Add("distinguishedName");
					string userAttributeName = null, groupsAttributeName = null;
					string dynamicGroupAttributeName = null, codeAttributeName = null;
					string displayNameAttributeName = null, homeDirectoryAttributeName = null, mailAttributeName = null;
					string pukCodeAttributeName = null, pinCodeAttributeName  = null;
					// Extra attributes are loaded only when the result will be cached, because
					// only then is LDAPUserInfo filled from this search. A group lookup never
					// loads them.
					if (!isGroup & addToCache)
					{ // on pense liste les propriétés a charger pour croiser les infos dans le cache
						PropertiesToLoad(directory, searcher, out userAttributeName, out groupsAttributeName, out dynamicGroupAttributeName, out codeAttributeName, out pukCodeAttributeName, out pinCodeAttributeName, out displayNameAttributeName, out mailAttributeName, out homeDirectoryAttributeName);
					}

					if (Sioux.IsDebug && IsDebugSearch(directory))
					{
						Sioux.Debug("LDAPSearch: cache miss, " + searcher.Filter);
					}

					t0 = directory.Clock.Ticks;

					// On effectue la recherche
					try
					{
						SearchResult result = null;
						// on prend le premier volontairement !
						using (var res = searcher.FindAll())
						{
							if (res.Count > 0)
							{
								result = res[0];
							}
							directory.ProfilingUpdate(t0, "ldap_search");
						}

						if (result is null)
						{ // non trouvé
							if (Sioux.IsDebug && IsDebugUsers)
							{
								Sioux.Debug("No results for " + searcher.Filter);
							}
							// The matching DN entry is removed together with the not-found flag.
							// The DN cache is checked first, so a leftover DN would otherwise win
							// over the not-found flag.
							if (addToCache && directory.CacheNotFoundEnabled)
							{ // on enregistre un failure pour toute la famille ... !
								if (Sioux.IsProfile && IsDebugUsers)
								{
									Sioux.Profile("LDAPSearch: adding " + cacheKey + " to failure cache!");
								}
								AddToNotFoundCache(directory, cacheKey, value: true);
								AddToDnCache(directory, cacheKey, path: null);
							}
							return null;
						}
						string adsPath = GetPath(result);
						if (string.IsNullOrEmpty(adsPath))
						{ // invalide ??
							Sioux.Warning("The account '" + account + "' has been found, but has an empty distinguishedName.");
							return null;
						}
						if (Sioux.IsDebug && IsDebugUsers)
						{
							Sioux.Debug("DN for '" + directory.Id + "\\" + account + "' is " + adsPath);
						}

						// on ajoute le résultat en cache
						if (addToCache)
						{
							if (Sioux.IsProfile && IsDebugUsers)
							{
								Sioux.Profile("LDAPSearch: adding '" + cacheKey + "' to cache!");
							}
							AddToDnCache(directory, cacheKey, adsPath);
							// Storing false clears an earlier not-found result for the same key.
							AddToNotFoundCache(directory, cacheKey, false);
							if (!isGroup)
							{
								var info = new LDAPUserInfo();
								FillLdapUserInfo(directory, info, adsPath, account, result, userAttributeName, groupsAttributeName, dynamicGroupAttributeName, codeAttributeName, pukCodeAttributeName, pinCodeAttributeName, displayNameAttributeName, mailAttributeName, homeDirectoryAttributeName, options);
								AddToInfoCache(directory, cacheKey, info);
								if (Sioux.IsDebug && IsDebugUsers)
								{
									Sioux.Debug("Found LDAP infos for " + info.Name + ": FullName=" + info.FullName + ", EMail=" + info.EMail + ", Code=" + info.Code + ", PUK=" + (string.IsNullOrEmpty(info.PukCode) ? "" : "***") + ", PIN=" + (string.IsNullOrEmpty(info.PinCode) ? "" : "***") + ", HomeFolder=" + info.HomeFolder);
								}
							}
						}

						return adsPath;
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						// indique un problème sérieux de connection
						directory.ProfilingUpdate(t0, "ldap_search", true);
						if (IsHardError(e))
						{
							request.Failure();
						}

						// remonte à l'appelant
						Exception custom = null;
						if (e is COMException ex)
						{
							custom = GetLDAPRootDNError(directory, ex);
							Sioux.Error($"FindDN({directory.Id}','{account}','{objectClass}',{isGroup}) error while searching for '{searcher.Filter}': {custom.Message}");
						}
						else
						{
							Sioux.Error("Internal error while searching for '" + searcher.Filter + "' on the " + GetServerErrorDescription(directory), e);
						}

						// cold cache?
						if (request.HasFailed && addToCache && directory.CanUseColdCacheOnFailure)
						{
							string cached = GetDnFromCache(directory, cacheKey, forceCache: true);
							if (cached != null)
							{
								fromCache = true;
								return cached;
							}
						}

						if (custom is null) throw;
						throw custom;
					}
				}
			}
		}

		public bool UserExists(UserDirectory directory, string user, LoginOptions options)
		{
			bool fromCache;

			// on cherche le DN de l'utilisateur
			// Memento: le DN est la clé d'accés a l'utilisateur dans LDAP (et donc unique par construction). Il ne change jamais.
			string dn = FindDN(directory, user, GetPersonObjectClass(directory), false, options, out fromCache);
			return dn != null;
		}

		/// <summary>
		/// Finds the account, checks the password only when options carry
		/// LoginOptions.MustValidatePassword, then fills the token. Every failure throws a
		/// SecurityException with a login-or-password message, so callers cannot tell an unknown
		/// user from a wrong password. Fatal errors are rethrown as they are.
		/// </summary>
		public virtual bool Logon(UserDirectory directory, Token token, LoginOptions options, string user, string password)
		{
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNull(token, nameof(token));
			Contract.NotNull(user, nameof(user));

			bool onlyValidatePassword = !options.HasFlag(LoginOptions.MustValidatePassword);

			// on cherche le DN de l'utilisateur
			// Memento: le DN est la clé d'accés a l'utilisateur dans LDAP (et donc unique par construction). Il ne change jamais.
			bool fromCache;
			string dn;
			try
			{
				dn = FindDN(directory, user, GetPersonObjectClass(directory), false, options, out fromCache);
			}
			catch (Exception e)
			{
				// FindDN failed !
				token.Failed(e);
				if (e.IsFatalError())
				{ // fatal error (security, ...) -> remonte tel quel a l'appelant
					throw;
				}
				if (Sioux.IsAudit && IsAuditLogonFailures)
				{
					Sioux.Audit("Failed to find user '" + directory.Id + "\\" + user + "': [" + e.GetType().Name + "] " + e.Message, true);
				}
				throw new System.Security.SecurityException("Invalid login or password for '" + directory.Id + "\\" + user + "': " + e.Message, e);
			}
			if (dn == null)
			{
				if (Sioux.IsAudit && IsAuditLogonFailures)
				{
					Sioux.Audit("Unable to find user '" + directory.Id + "\\" + user + "'", true);
				}
				throw new System.Security.SecurityException("Invalid login or password for '" + directory.Id + "\\" + user + "'");
			}

			// On recupere les infos de l'utilisateur
			bool infoFromCache = false;
			// Both paths return null, or an info whose DN is null, when the entry has gone. The
			// check below treats either as a failed logon.
			LDAPUserInfo info = directory.CacheRequestEnabled && !options.HasFlag(LoginOptions.BypassCache) ? GetCachedUserInfoEx(directory, dn, user.ToLowerInvariant(), options, out infoFromCache) : GetUserInfoEx(directory, dn, user.ToLowerInvariant(), options);
			token.FromCache = infoFromCache;

			if (info?.DN == null)
			{ // ne devrait pas arrivé!! ou alors, il a été supprimé pendant le logon
				if (Sioux.IsAudit && IsAuditLogonFailures)
				{
					Sioux.Audit("Unable to get infos for user '" + directory.Id + "\\" + user + "'", true);
				}
				throw new System.Security.SecurityException("Invalid login or password for '" + directory.Id + "\\" + user + "'");
			}

			if (!onlyValidatePassword)
			{ // on verifie aussi le mot de passe

				string dnPassword = dn;
				// With secure bind the password is checked as Domain\name, where Domain is the
				// directory Id stored in info.Domain, rather than as the DN.
				if (IsSecureBind(directory))
				{ // en bind sécurisé, on utilise le compte sous la forme DOMAINE\user
					dnPassword = info.Domain + @"\" + info.Name;
				}

				// Tentative de connection a l'AC avec le login/password fournis
				bool passwordIsGood;
				try
				{
					passwordIsGood = CheckUserPassword(directory, dnPassword, password);
				}
				catch (Exception e)
				{
					// un proble de connection au DN de l'utilisateur s'est produit
					token.Failed(e);
					if (e.IsFatalError())
					{ // fatal error (security, ...) -> remonte tel quel a l'appelant
						throw;
					}
					if (Sioux.IsAudit && IsAuditLogonFailures)
					{
						Sioux.Audit("Password check error for user '" + directory.Id + "\\" + user + "': [" + e.GetType().Name + "] " + e.Message, true);
					}
					throw new System.Security.SecurityException("Login or password invalid for '" + directory.Id + "\\" + user + "': " + e.Message, e);
				}

				if (!passwordIsGood)
				{
					if (Sioux.IsAudit && IsAuditLogonFailures)
					{
						Sioux.Audit("Password check failed for user '" + directory.Id + "\\" + user + "'", true);
					}
					throw new System.Security.SecurityException("Login or password invalid for '" + directory.Id + "\\" + user + "'");
				}
			}

			// The token counts as cached only when both the DN and the user info came from cache.
			if (token.FromCache && !fromCache)
			{ // le token vient du cache, mais la recherche du compte utilisateur ne vient pas, c'est normal ...
				token.FromCache = false;
			}

			// mapping !!!
			token.InternalUserId = info.DN;
			token.Sid = info.Sid;
			token.Account = info.Domain + @"\" + info.Name;
			token.Name = info.Name;
			token.Domain = info.Domain;
			token.FullName = info.FullName;
			token.HomeFolder = info.HomeFolder;
			if (directory.EmailMethod != "NONE")
			{ // on s'embete pas
				token.EMail = info.EMail;
			}
			if (!string.IsNullOrWhiteSpace(info.PukCode))
			{
				token.PukCode = info.PukCode.Trim();
			}
			// For None and Obligatory, the markers "@" and "#" are stored as the PIN, so any code
			// reading token.PinCode must know them. Unused clears it, and any other mode copies
			// the directory value when there is one.
			switch (directory.PinCodes)
			{
				case PinCodeMode.None:
				{
					token.PinCode = "@"; // environ nulle part !
					break;
				}
				case PinCodeMode.Obligatory:
				{
					token.PinCode = "#"; // obligatoire (mais vide)
					break;
				}
				case PinCodeMode.Unused:
				{
					token.PinCode = null; // ignorer!
					break;
				}
				default:
				{
					if (!string.IsNullOrWhiteSpace(info.PinCode))
					{ // code presque partout ou il faut
						token.PinCode = info.PinCode.Trim();
					}
					break;
				}
			}
			token.AddGroups(info.Groups);
            if (!string.IsNullOrEmpty(info.Code))
            {
                token.Code = info.Code;
            }
            if (info.IsDisabled)
            {
                token.AccountDisabled = true;
            }
            if (info.IsExpired)
            {
                token.AccountExpired = true;
            }
            token.AuthorityId = this.Id;
			token.IsAnonymous = false;
			token.IsAdmin = false;
			// An alias is recorded when the typed name differs from the resolved account name by
			// more than case. This happens, for example, when the login matched another attribute
			// listed in the search-attribute setting.
			if (!String.Equals(user, token.Name, StringComparison.OrdinalIgnoreCase))
			{
				token.IsAliased = true;
				token.AliasedDomain = token.Domain;
				token.AliasedAccount = user.ToLowerInvariant();
			}

			if (Sioux.IsAudit && IsAuditLogonSuccess)
			{
				Sioux.Audit($"LDAP logon succeeded for {token}");
			}

			return true;
		}

		/// <summary>
		/// Check if token is member of given group
		/// </summary>
		/// <param name="token"></param>
		/// <param name="group">
		/// 'AL-Users' (member of a specific group, by name)
		/// 'O/U=Secteur...'   (member of a specific group by DN),
		/// </param>
		/// <param name="options">looking for groups from cache og LDAP server</param>
		/// <returns></returns>
		public bool IsMemberOf(UserDirectory directory, Token token, string group, LoginOptions options)
		{
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNull(token, nameof(token));
			Contract.NotNull(group, nameof(group));

			// Tokens from another directory are never members here. The aliased domain also
			// counts, so a user who logged in through an alias still matches.
			if (token.Domain != directory.Id && token.AliasedDomain != directory.Id)
			{ // l'utilisateur appartient a un autre annuaire !
				return false;
			}

			if (group.Length == 0)
			{ // empty group allways return false
				return false;
			}

			string[] values;
			string groupDN;

			// There are three group forms. A pattern with '*' (or starting with "*,") is matched
			// against the user's own DN, so "*,OU=Sales,DC=corp" matches any user placed in that
			// OU. "~name" compares only the CN of each group. Anything else is compared with the
			// stored group values as they are, then again as a resolved group DN.
			if (group.StartsWith("*,", StringComparison.Ordinal) || (!group.StartsWith("~", StringComparison.Ordinal) && group.Contains("*")))
			{
				// il faut DN ==> on va attaquer le serveur pour récupérer le DN de cet objet
				bool fromCache;
				// This DN comes from FindDN and may therefore come from cache. The groups in the
				// token play no part in this form.
				string DN = FindDN(directory, token.Name, GetPersonObjectClass(directory), false, options, out fromCache);
				if (string.IsNullOrEmpty(DN))
				{
					return false;
				}
				return KTL.Like(DN, group, ignoreCase: true);
			}
			else
			{
				// il faut juste CN ==> on recupere les CNs dans le token
				values = token.Groups;
				if (values is null || values.Length == 0) return false;

				// groupDN est le nom du groupe a tester
				if (group.Length >= 2 && group.StartsWith("~", StringComparison.Ordinal))
				{ // on ne compare qu'avec les CN
					string[] cns = new string[values.Length];
					for (int i = 0; i < values.Length; i++)
					{
						// For example, "CN=Print Users,OU=Groups,DC=corp" yields "Print Users".
						// The CN ends at the first comma.
						cns[i] = ExtractCn(values[i]);
					}
					return KTL.LikeAny(cns, group.Substring(1), ignoreCase: true);
				}
				else
				{
					// compare avec les DNs (ou le nom complet du user)
					// --> on vérifie si c'est pas un nom complet
					for (int i = 0; i < values.Length; i++)
					{
						if (string.Equals(@group, values[i], StringComparison.OrdinalIgnoreCase))
						{
							return true;
						}
					}
				}
				// on va essayer de voir si c'est pas un simple CN ?
				groupDN = GetGroupDN(directory, @group);
				if (groupDN is null) return false;

				// on compare le DN avec les valeurs dans l'array
				for (int i = 0; i < values.Length; i++)
				{
					if (string.Equals(groupDN, values[i], StringComparison.OrdinalIgnoreCase))
					{
						return true;
					}
				}
				return false;
			}
		}

		public IList<string> ListUsers(UserDirectory directory, string filterName, int start, int count, string sort)
		{
			// cet annuaire ne supporte pas la lecture de la liste des utilisateurs
			throw new NotSupportedException("LDAP directories don't support user listing!");
		}

		//WARNING: dans le cas de Microsoft AD, il ne faut PAS mettre ## en filter (mais seulement le *)
		protected virtual string GetGroupsSearchFilter(UserDirectory directory)
		{
			// The bitwise-AND matching rule with -2147483648, the signed 32-bit form of
			// 0x80000000, keeps only groups whose groupType has the top bit set. The comment below
			// calls these security groups.
			var filter = "(objectClass=" + GetGroupObjectClass(directory) + ")";
			if (directory.GetBoolean(LDAP_GROUP_EXCLUDE_DISTRIBUTION, false))
			{
				// pas de distrib, que des groupes securitaires
				filter = "(&" + filter + "(grouptype:1.2.840.113556.1.4.803:=-2147483648))";
			}
			return filter;
		}

		/// <summary>
		/// Returns groups from the full-list cache when present, otherwise from a paged search. A
		/// negative start or count is treated as 0, and a count of 0 means no limit. The returned
		/// list is always a new list, so callers cannot change the cached array.
		/// </summary>
		public virtual IList<GroupInfo> ListGroups(UserDirectory directory, string filterName, int start, int count)
		{
			Contract.NotNull(directory, nameof(directory));

			if (Sioux.IsProfile) Sioux.Profile($"ListGroups({directory.Id},{filterName},{start},{count})");

			if (start < 0) start = 0;
			if (count < 0) count = 0;

			bool addToCache = directory.CacheRequestEnabled;
			if (addToCache)
			{ // un cache, c'est quand meme THE point faible des AD ...
				var list = GetGroupsFromCache(directory, forceCache: false);
				if (list != null)
				{
					directory.ProfilingCache(true);
					// The cached array holds the full list and is sliced here. For example, start
					// 20 and count 10 give items 20 to 29.
					if (start > 0 || count > 0)
					{
						list = list.Skip(start).Take(count).ToArray();
					}
					// retourne une copie!
					return new List<GroupInfo>(list);
				}
				directory.ProfilingCache(false);
			}

			using (var wrapper = GetDirectoryEntry(directory, null))
			{
				var t0 = directory.Clock.Ticks;
				// On charge l'arbre a la racine du domaine
				try
				{
					var native = wrapper.Entry.NativeObject;
					directory.ProfilingUpdate(t0, "ldap_bind");
					if (Sioux.IsDebug && IsDebugGroups)
					{
						Sioux.Debug("LDAPConnect: " + GetRootDN(directory));
					}
				}
				catch (COMException e)
				{
					// indique un problème sérieux de connection
					directory.ProfilingUpdate(t0, "ldap_bind", true);
					// remonte à l'appelant
					var rootDnError = GetLDAPRootDNError(directory, e);
					Sioux.Error($"ListGroup('{directory.Id}','{filterName}',{start},{count}) error", rootDnError);
					throw rootDnError;
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					// indique un problème sérieux de connection
					directory.ProfilingUpdate(t0, "ldap_bind", true);
					// remonte à l'appelant
					Sioux.Error("Internal error while connecting to the root DN of " + GetServerErrorDescription(directory), e);
					throw;
				}

				using (var searcher = new DirectorySearcher(wrapper.Entry))
				{
					searcher.ClientTimeout = GetGroupsSearchTimeout(directory);
					// on construit le filtre de recherche
					searcher.Filter = GetGroupsSearchFilter(directory);
					searcher.PropertiesToLoad.Add("distinguishedName");
					searcher.PropertiesToLoad.Add("cn");
					searcher.PropertiesToLoad.Add("description");

					// pagination: a 1000 par page (limitation documentée dans AD: 1500)
					if (count <= 0)
					{
						searcher.SizeLimit = 2147483646;
						// on doit choisir une précision sinon il limite aussi a 1000 ??
						searcher.PageSize = 1000;
					}
					else
					{
						// SizeLimit covers the skipped rows too. Start 20 and count 10 ask for 30
						// entries, and the first 20 are dropped below.
						int limit = (start > 0 ? start : 0) + count;
						searcher.SizeLimit = limit;
						if (count > 1000)
						{ // force une seule page ?
							// Above 1000 rows the page size is set past the size limit, so the
							// whole result arrives in one page.
							searcher.PageSize = limit + 1;
						}
					}

					if (Sioux.IsDebug && IsDebugSearch(directory))
					{
						Sioux.Debug("LDAPSearch: Listing groups for " + directory.Id + " ...");
					}

					// On effectue la recherche
					try
					{
						using (var coll = searcher.FindAll())
						{
							directory.ProfilingUpdate(t0, "ldap_search");

							if (coll is null)
							{
								if (Sioux.IsDebug && IsDebugGroups)
								{
									Sioux.Debug("No LDAP groups found for " + directory.Id);
								}
								return null;
							}

							// conversion des résultats
							int n = coll.Count;
							// n drops to 0 when start is past the end, giving an empty array
							// rather than an error.
							if (start > 0) n -= start;
							if (n < 0) n = 0;

							var results = new GroupInfo[n];
							for (int i = 0; i < n; i++)
							{
								var res = coll[i + start];
								string dn = GetMonoValue(res, "distinguishedName");
								string name = GetMonoValue(res, "cn");
								string desc = GetMonoValue(res, "description");
								results[i] = new GroupInfo(dn, name, desc);
							}

							if (Sioux.IsDebug && IsDebugGroups)
							{
								Sioux.Debug($"Returned {results.Length:N0} out of {coll.Count:N0} group(s) in {directory.Id}");
							}

							// Only a complete listing is cached, because the cache key is the
							// single value "ALL". A partial page stored there would later be
							// served as the full list.
							if (addToCache && start == 0 && count <= 0)
							{ // on met en cache
								//WARNING: cela suppose que si un count est fournit, c'est que la le caller ne veut PAS la liste complete!
								AddGroupsToCache(directory, results);
							}
							// retourne une copie!
							return new List<GroupInfo>(results);
						}
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						// indique un problème sérieux de connection
						directory.ProfilingUpdate(t0, "ldap_search", true);
						// remonte à l'appelant
						if (e is COMException ex)
						{
							var rootDnError = GetLDAPRootDNError(directory, ex);
							if (Sioux.IsError)
							{
								Sioux.Error("ListGroups(" + directory.Id + "') error while searching for '" + searcher.Filter + "'", rootDnError);
							}
							throw rootDnError;
						}
						Sioux.Error("Internal error while listing LDAP groups for directory '" + directory.Id + "'", e);
						throw;
					}
				}
			}
		}

		public int GetUsersCount(UserDirectory directory, string filterName)
		{
			// cet annuaire ne supporte pas la lecture de la liste des utilisateurs
			return -1;
		}

		public int GetGroupsCount(UserDirectory directory)
		{
			// on liste ALL les groupes, et on les compte
			var array = ListGroups(directory, null, 0, -1);
			return array?.Count ?? -1;
		}

		/// <summary>
		/// Tries the name as a person first, then as a group, and throws ArgumentException when
		/// neither is found.
		/// </summary>
		public UserInfo GetUserInfo(UserDirectory directory, string name, LoginOptions options)
		{
			bool isGroup = false;

			bool fromCache;
			string dn = FindDN(directory, name, GetPersonObjectClass(directory), false, options, out fromCache);
			if (dn is null)
			{ // je vis peut-etre un groupe ?
				dn = FindDN(directory, name, GetGroupObjectClass(directory), true, options, out fromCache);
				isGroup = dn != null;
			}

			if (dn == null)
			{
				throw new ArgumentException("The user '" + directory.Id + "\\" + name + "' does not exist!");
			}

			// On recupere les infos de l'utilisateur
			bool infoFromCache = false;
			var info = directory.CacheRequestEnabled && !options.HasFlag(LoginOptions.BypassCache) ? GetCachedUserInfoEx(directory, dn, name, options, out infoFromCache) : GetUserInfoEx(directory, dn, name, options);
			if (info?.DN is null)
			{ // ne devrait pas arrivé!! ou alors, il a été supprimé pendant le logon
				throw new ArgumentException("The user '" + directory.Id + "\\" + name + "' does not exist!");
			}

			// The result is reported as cached only when both lookups came from cache.
			if (fromCache && !infoFromCache)
			{ // le token vient du cache, mais la recherche du compte utilisateur ne vient pas, c'est normal ...
				fromCache = false;
			}

			// met en place les infos de session
			var ret = new UserInfo();
			ret.FromCache = fromCache;
			ret.IsGroup = isGroup;
			ret.InternalUserId = dn;
			ret.Domain = directory.Id;
			ret.User = info.Name.ToLowerInvariant();
			ret.Account = ret.Domain + @"\" + ret.User;
			ret.FullName = info.FullName;
			ret.NickName = info.NickName;
			ret.Email = info.EMail;
			ret.PukCode = info.PukCode;
			ret.PinCode = info.PinCode;
			ret.HomeFolder = info.HomeFolder;
			ret.DynCode = info.Code;
			ret.DynGroup = info.DynGroup;
			ret.IsAdmin = false;
			ret.DateCache = info.Date;
			ret.IsDisabled = info.IsDisabled;
			ret.IsExpired = info.IsExpired;
			return ret;
		}

		/// <summary>
		/// Binds to the root DN. On success, a failed circuit breaker is reset unless its status is
		/// ReadOnlyBox. COM errors are rethrown as UnauthorizedAccessException and other errors as
		/// they are.
		/// </summary>
		public void Test(UserDirectory directory)
		{
			// bind au GC/root DN
			using (var wrapper = GetDirectoryEntry(directory, null))
			{
				var t0 = directory.Clock.Ticks;
				// On charge l'arbre a la racine du domaine
				try
				{
					var native = wrapper.Entry.NativeObject;
					directory.ProfilingUpdate(t0, "test", false, ProfilingCacheability.None);
					if (Sioux.IsDebug && IsDebugUsers)
					{
						Sioux.Debug("Test('" + directory.Id + "'): " + GetRootDN(directory));
					}
					if (directory.HasBreaker && directory.Breaker.IsFailed && directory.Breaker.Status != CircuitBreakerStatus.OpenedByAdmin)
					{ // on re-initialise le status pour qu'il reparte de 'normal'
						directory.Breaker.Reconnect("directory_test");
					}
				}
				catch (COMException e)
				{
					// indique un problème sérieux de connection
					directory.ProfilingUpdate(t0, "test", true, ProfilingCacheability.None);
					// remonte à l'appelant
					var rootDnError = GetLDAPRootDNError(directory, e);
					Sioux.Error("LDAP Test('" + directory.Id + "') failed: [" + rootDnError.GetType().Name + "] " + rootDnError.Message);
					throw rootDnError;
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					// indique un problème sérieux de connection
					directory.ProfilingUpdate(t0, "test", true, ProfilingCacheability.None);
					// remonte à l'appelant
					Sioux.Error("Internal error while connecting to the root DN of " + GetServerErrorDescription(directory), e);
					throw;
				}
			}
		}

		/// <summary>
		/// Reloads the debug and audit flags, then drops the shared DirectoryEntry and the domain
		/// SID so the next call binds again with the current settings. Cached user data is kept.
		/// </summary>
		public void Reset(UserDirectory directory)
		{
			ResetInternalCache(directory.Manager);

			// Destruction du DirectoryEntry en cache pour forcer a le reconstruire avec les nouveaux parametres
			lock (directory)
			{
				var cached = directory[ENTRYCACHE] as DirectoryEntry;
				directory[ENTRYCACHE] = null;
				cached?.Dispose();
				directory[DOMAIN_SID] = null;

				directory.ProfilingReset();
			}
		}

		/// <summary>
		/// Passing null removes the key from each of the three caches, so the next lookup for this
		/// user goes to the server.
		/// </summary>
		public void ResetUserCache(UserDirectory directory, string user)
		{
			string cacheKey = ComputeUserCacheKey(user);
			AddToNotFoundCache(directory, cacheKey, default(bool?));
			AddToDnCache(directory, cacheKey, null);
			AddToInfoCache(directory, cacheKey, null);
		}

		/// <summary>
		/// Any breaker change, failed or recovered, drops the shared entry so the next request
		/// binds afresh.
		/// </summary>
		public void OnBreakerStatusChanged(UserDirectory directory, bool failed)
		{
			lock (directory)
			{
				var cached = directory[ENTRYCACHE] as DirectoryEntry;
				directory[ENTRYCACHE] = null;
				if (cached is null) return;
				cached.Dispose();
			}
		}

		/// <summary>
		/// Lookup order is the value kept on the directory, then the domain-sid setting, then
		/// objectSID read from the parent DN setting or the server DN. Only a value read from the
		/// server is kept on the directory, and Reset clears it. Returns null when the entry has no
		/// objectSID property.
		/// </summary>
		public string GetDomainSid(UserDirectory directory)
		{
			string sid = directory[DOMAIN_SID] as string;
			if (sid != null) return sid;

			// get from settings
			sid = directory.GetString(LDAP_SID, null);
			if (!string.IsNullOrEmpty(sid)) return sid;

			// on essaie de configurer d'après le server ou le parent
			string dn = directory.GetString(LDAP_PARENT_DN, null);
			dn = GetRootDN(directory, !string.IsNullOrEmpty(dn) ? dn : directory.ServerDN);

			// A new entry is created and disposed here; the shared entry is not used.
			using (var wrapper = GetDirectoryEntryInternal(directory, dn))
			{
				var prop = wrapper.Properties["objectSID"];
				if (prop != null)
				{
					var blob = prop.Count > 0 ? (prop[0] as byte[]) : null;
					// Eight bytes is the smallest binary SID: a revision byte, a sub-authority
					// count and a six-byte authority.
					if (blob != null && blob.Length >= 8)
					{
						var user = new SecurityIdentifier(blob, 0);
						sid = user.Value;
					}
					else
					{
						throw Fail_InvalidObjectSidProperty(directory);
					}
				}
			}

			if (!string.IsNullOrEmpty(sid))
			{
				if (Sioux.IsInfo) Sioux.Info("Found Domain SID {" + sid + "} for directory " + directory.Id);
				directory[DOMAIN_SID] = sid;
				return sid;
			}

			return null;
		}

		#endregion

		#region Pukcodes...

		public static bool GetUserHasPukCode(UserDirectory directory)
		{
			return directory.GetBoolean(LDAP_HAS_PUKCODE, false);
		}

		public static string GetUserPukCodeAttributeName(UserDirectory directory)
		{
			return directory.GetString(LDAP_PUKCODE_ATTRIBUTE, "AUTO");
		}

		/// <summary>
		/// Turns the seed setting into a number that changes with the period, so generated codes
		/// change each day, week or month. Any other value, including none, gives 0 and codes that
		/// never change.
		/// </summary>
		public static int GetUserPukCodeSeed(UserDirectory directory)
		{
			int seed;
			string valeur = directory.GetString(LDAP_PUKCODE_SEED);

			switch (valeur)
			{
				case "DAY":
				{
					var now = directory.Clock.Now.Date;
					// Counts days since 1 January 2000. Subtract ignores DateTimeKind, so only the
					// dates count; for example, 31 January 2000 gives 30.
					seed = (int)(now.Subtract(new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalDays);
					break;
				}
				case "WEEK":
				{
					var now = directory.Clock.Now.Date;
					var day = (int)now.DayOfWeek;
					// start always lands on a Monday 6 to 12 days back. A Sunday (0) steps back 6,
					// a Monday steps back 7 to the previous Monday, and a Wednesday steps back 9.
					day = day + 6;
					var start = now.AddDays(-day);
					int delta = start.Year - 2000;
					// DayOfYear / 7 is at most 52, so multiplying the year offset by 54 keeps
					// years apart. For example, a start on day 100 of 2024 gives 14 + 24 * 54 =
					// 1310.
					seed = (start.DayOfYear / 7) + (delta * 54); // ne normalement pas etre blet final mais bon
					break;
				}
				case "MONTH":
				{
					var now = directory.Clock.Now.Date;
					// For example, March 2024 gives 2024 * 12 + 3 = 24291.
					seed = ((now.Year) * 12) + now.Month;
					break;
				}
				default:
				{
					seed = 0;
					break;
				}
			}

			return seed;
		}

		/// <summary>
		/// An empty setting means WEAK, and names are compared case-insensitively. STRONG and
		/// CRYPTO throw NotImplementedException and an unknown name throws
		/// InvalidOperationException, so a bad setting makes every PUK lookup and generation fail.
		/// </summary>
		public static IPukCodeAlgorithm GetUserPukCodeAlgorithm(UserDirectory directory)
		{
			string id = directory.GetString(LDAP_PUKCODE_ALGO);
			if (string.IsNullOrEmpty(id))
			{
				id = "WEAK";
			}
			int seed = GetUserPukCodeSeed(directory);

			switch (id.ToUpperInvariant())
			{
				case "WEAK":
				{
					return new ShortPukCodeAlgorithm(seed);
				}
				case "MEDIUMFAST":
				{
					return new SeededPukCodeAlgorithm(seed, false);
				}
				case "MEDIUMCRYPTO":
				{
					return new SeededPukCodeAlgorithm(seed, true);
				}
				case "STRONG":
				{
					throw new NotImplementedException("STRONG algo not implemented");
				}
				case "CRYPTO":
				{
					throw new NotImplementedException("CRYPTO algo not implemented");
				}
				default:
				{
					throw Fail_InvalidPukCodeAlgorithm(id);
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Exception Fail_MalformedPukCode()
		{
			return new ArgumentException("Malformed PUK Code", "pukCode");
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Exception Fail_DomainSidIsRequired(UserDirectory directory)
		{
			return new InvalidOperationException($"Cannot search PUK codes because the Domain SID is not known for directory '{directory.Id}'. Please check the configuration and specify manually the SID if needed.");
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Exception Fail_InvalidObjectSidProperty(UserDirectory directory)
		{
			return new InvalidOperationException($"The 'objectSID' property of domain '{directory.Id}' is missing or invalid!");
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Exception Fail_InvalidPukCodeAlgorithm(string id)
		{
			return new InvalidOperationException($"Invalid PUK Code algorithm '{id}'");
		}

		protected string ConvertUserSidToLdapSearchValue(UserDirectory directory, string userSid)
		{
			// convert 'S-1-...' to '\00\...'
			var sid = new SecurityIdentifier(userSid);
			byte[] array = new Byte[sid.BinaryLength];
			sid.GetBinaryForm(array, 0);
			return LdapEncoder.EscapeFilter(array);
		}

		/// <summary>
		/// Resolves a badge PUK code to an account name in this directory, or through the linked
		/// PUK directory when one is set. Returns null with userDir null when nothing matches.
		/// Throws NotSupportedException when PUK codes are off and ArgumentException for a
		/// malformed code.
		/// </summary>
		public string SearchByPukCode(UserDirectory directory, string pukCode, out string userDir, out bool fromCache)
		{
			fromCache = false;
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNullOrEmpty(pukCode, nameof(pukCode));

			// Y a-til un puk code sur cet annuaire ?
			if (!GetUserHasPukCode(directory))
			{
				throw new NotSupportedException("PUK Codes are not enabled on User Directory '" + directory.Id + "'");
			}

			// est-ce indirecte?
			var linkedPukDir = GetLinkedPukDirectory(directory);
			if (linkedPukDir != null)
			{ // il y a un redirection ...
				try
				{
					// Only a SqlPukAuthority can answer. Any other linked authority, or any error,
					// yields null, and errors are only logged.
					if (linkedPukDir.Authority is SQL.SqlPukAuthority sql)
					{
						return sql.SearchByPukCode(linkedPukDir, pukCode, out userDir, out fromCache);
					}

					userDir = null;
					fromCache = false;
					return null;
				}
				catch (Exception e)
				{
					if (Sioux.IsError) Sioux.Error("An error occurred while trying to retrieve the user for a PUK code. Error is:", e);
					userDir = null;
					return null;
				}
			}

			// sur quel attribut se baser pour decoder le PUK
			string attributeName = GetUserPukCodeAttributeName(directory);
			if (string.IsNullOrEmpty(attributeName))
			{
				attributeName = "AUTO";
			}

			IPukCodeAlgorithm algo = null;
			int userControlValue = 0;
			bool isBinarySid = false;
			string decodedPukCode;
			if (string.Equals(attributeName, "AUTO", StringComparison.OrdinalIgnoreCase) || string.Equals(attributeName, "objectSID", StringComparison.OrdinalIgnoreCase))
			{ // on va utiliser le DOMAIN_SID pour decoder, et l'attribut SID. L'algo est par defaut, mais l'utilisateur peut le forcer via la clé correspondante
				attributeName = "objectSID";

				// on va chercher le domain SID du LDAP
				string sid = GetDomainSid(directory);
				if (sid is null)
				{
					throw Fail_DomainSidIsRequired(directory);
				}

				// on va décoder le PUK code pour récupérer le SID de l'utilisateur
				algo = GetUserPukCodeAlgorithm(directory);

				// Only the short algorithm carries the configured prefix. FillLdapUserInfo adds
				// the same prefix only for ShortPukCodeAlgorithm, so these two places must change
				// together or generated codes will no longer decode here.
				if (algo is ShortPukCodeAlgorithm)
				{
					// le puk code peut aussi etre préfixé avec un prefix
					var prefix = GetPukPrefix(directory);
					if (string.IsNullOrEmpty(prefix))
					{ // si il n'y a pas de prefix: on prend le code tel quel
					}
					else
					{ // si il y a un prefix, on vérifie qu'il est la
						if (pukCode.StartsWith(prefix, StringComparison.Ordinal))
						{ // on le retire
							pukCode = pukCode.Substring(prefix.Length);
						}
						else
						{ // le préfix ne correspond pas ->  le PUK code est certainement tronqué ... mais on ne garde pas le tronc en cache pour autant!
							// A code without the expected prefix cannot be decoded. Returning
							// before MapDecodedPukToUser keeps it out of both the PUK cache and
							// the not-found cache.
							userDir = null;
							return null;
						}
					}
				}

				// The algorithm splits the PUK into a user SID built on the domain SID and a
				// control value. The control value is set aside and checked against the account
				// name only after the SID has matched, because both the search and the cache are
				// keyed on the SID alone.
				var userSid = algo.ToUserSid(pukCode, sid, out userControlValue);
				if (userSid is null)
				{
					throw Fail_MalformedPukCode();
				}

				decodedPukCode = userSid;
				isBinarySid = true;
			}
			else if (attributeName[0] == '@')
			{ // pas supporté car l'annuaire distant aurait aussi besoin de comprendre ce nom d'attribut ...
				throw new NotSupportedException("PUK Code attribute lookup is not supported");
			}
			else
			{ // autre nom d'attribut
				// directement le code fournit sur le POST
				decodedPukCode = pukCode;
			}

			return MapDecodedPukToUser(directory, algo, pukCode, decodedPukCode, userControlValue, isBinarySid, attributeName, out userDir, out fromCache);
		}

		/// <summary>
		/// Searches the PUK attribute for decodedPuk and, when an algorithm is given, checks the
		/// control value. originalPuk is only passed to the warning. Returns null with userDir null
		/// when nothing matches.
		/// </summary>
		public string MapDecodedPukToUser(UserDirectory directory, IPukCodeAlgorithm algo, string originalPuk, string decodedPuk, int userControlValue, bool isBinarySid, string pukCodeAttributeName, out string userDir, out bool fromCache)
		{
			fromCache = false;
			string cacheKey = null;
			bool addToCache = directory.CacheRequestEnabled;
			if (addToCache)
			{ // regarde si c'est en cache ?
				// The key holds the attribute name and the decoded value, not the typed code:
				// "PUK:objectSID|" followed by the SID string. The "PUK:" prefix keeps these keys
				// apart from the "User:" keys that share the not-found cache.
				cacheKey = "PUK:" + pukCodeAttributeName + "|" + decodedPuk;
				string cachedUser = GetPukCodeFromCache(directory, cacheKey, forceCache: false);
				if (cachedUser != null)
				{
					directory.ProfilingCache(true);
					if (Sioux.IsDebug && IsDebugUsers)
					{
						Sioux.Debug("SearchByPukCode: PUKCODE cache hit -> " + cachedUser);
					}
					fromCache = true;
					// match?
					if (algo != null && !algo.VerifyControlValue(userControlValue, cachedUser))
					{
						WarnInvalidPukCodeControlValue(originalPuk, cachedUser);
						userDir = null;
						return null;
					}
					userDir = directory.Id;
					return cachedUser;
				}
				else if (GetNotFoundFromCache(directory, cacheKey, forceCache: false))
				{
					directory.ProfilingCache(true);
					if (Sioux.IsDebug && IsDebugUsers)
					{
						Sioux.Debug("SearchByPukCode: NOT FOUND cache hit for PUK code");
					}
					userDir = null;
					fromCache = true;
					return null;
				}
				directory.ProfilingCache(false);
				if (Sioux.IsProfile && IsDebugUsers)
				{
					Sioux.Profile("SearchByPukCode: not in cache " + cacheKey);
				}
			}

			string filter;
			if (isBinarySid)
			{ // le filtre de recherche doit avoir une representation en binaire
				try
				{
					// The SID string is turned into its binary form with every byte escaped as
					// \xx, which is how objectSID is compared in a filter. A string that
					// SecurityIdentifier rejects is reported as a malformed PUK.
					string sidString = ConvertUserSidToLdapSearchValue(directory, decodedPuk);
					filter = "(&(objectClass=" + GetPersonObjectClass(directory) + ")(" + pukCodeAttributeName + "=" + sidString + "))";
				}
				catch (System.ArgumentException)
				{
					throw Fail_MalformedPukCode();
				}
			}
			else
			{ // le filtre de recherche peut ete directement le string
				filter = "(&(objectClass=" + GetPersonObjectClass(directory) + ")(" + pukCodeAttributeName + "=" + LdapEncoder.EscapeFilter(decodedPuk) + "))";
			}

			// on va chercher le username
			var userAttributeName = GetUidAttributeName(directory);
			string[] pukProps = { userAttributeName, pukCodeAttributeName };

			using (var request = directory.CreateNewRequest(true, "search_by_puk_code"))
			using (var wrapper = GetDirectoryEntry(directory, null))
			using (var searcher = new DirectorySearcher(wrapper.Entry, filter, pukProps))
			{
				searcher.ClientTimeout = GetUserSearchTimeout(directory);

				SearchResult result;
				var t0 = directory.Clock.Ticks;
				try
				{
					result = searcher.FindOne();
					directory.ProfilingUpdate(t0, "search_by_puk_code");
					request.Success();
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					// indique un problème sérieux de connection
					directory.ProfilingUpdate(t0, "search_by_puk_code", true);
					// Soft errors still count the request as a success. Only the codes listed in
					// IsHardError make request.HasFailed true and open the cold-cache fallback
					// below.
					if (!IsHardError(e))
					{
						request.Success();
					}
					// cold cache?
					if (request.HasFailed && addToCache && directory.CanUseColdCacheOnFailure)
					{
						string user = GetPukCodeFromCache(directory, cacheKey, forceCache: true);
						if (user != null)
						{
							userDir = directory.Id;
							fromCache = true;
							return user;
						}
						if (GetNotFoundFromCache(directory, cacheKey, forceCache: true))
						{
							userDir = null;
							fromCache = true;
							return null;
						}
					}
					throw;
				}

				if (result is null)
				{
					if (Sioux.IsDebug) Sioux.Debug("No account matches the PUK code");
					if (addToCache)
					{ // on enregistre un failure pour toute la famille ... !
						if (Sioux.IsProfile && IsDebugUsers)
						{
							Sioux.Profile("SearchByPukCode: adding " + cacheKey + " to failure cache!");
						}
						// A miss is stored as true in the not-found cache and removes any older
						// user mapping, so the two caches never disagree for this key.
						AddToNotFoundCache(directory, cacheKey, value: true);
						AddToPukCodeCache(directory, cacheKey, path: null);
					}
					userDir = null;
					return null;
				}

				string username = GetMonoValue(result, userAttributeName);
				// The control value is checked against the name exactly as the directory returns
				// it, before lower-casing.
				if (algo != null && !algo.VerifyControlValue(userControlValue, username))
				{
					WarnInvalidPukCodeControlValue(originalPuk, username);
					userDir = null;
					return null;
				}
				username = username.ToLowerInvariant();

				// on ajoute le résultat a la cache
				if (addToCache)
				{
					if (Sioux.IsProfile && IsDebugUsers)
					{
						Sioux.Profile("SearchByPukCode: adding " + cacheKey + " to cache!");
					}
					// Writing false to the not-found cache overrides an earlier negative result
					// for the same key.
					AddToPukCodeCache(directory, cacheKey, username);
					AddToNotFoundCache(directory, cacheKey, false);
				}

				userDir = directory.Id;
				return username;
			}
		}

		private static void WarnInvalidPukCodeControlValue(string pukCode, string accountName)
		{
			Sioux.Warning("Found a matching account '" + accountName + "' for a PUK Code but the control value does not match! This is probably an invalid input by the user, but if you see this error a lot, please investigate!");
		}

		#endregion

		#region Pincodes...

		public static bool GetUserHasPinCode(UserDirectory directory)
		{
			return directory.GetBoolean(LDAP_HAS_PINCODE, false);
		}

		public static string GetUserPinCodeAttributeName(UserDirectory directory)
		{
			return directory.GetString(LDAP_PINCODE_ATTRIBUTE, "AUTO");
		}

		/// <summary>
		/// This is the same computation as GetUserPukCodeSeed, read from the PIN seed setting and
		/// returned as a long.
		/// </summary>
		public static long GetUserPinCodeDomainSeed(UserDirectory directory)
		{
			long seed;
			string valeur = directory.GetString(LDAP_PINCODE_SEED);

			switch (valeur)
			{
				case "DAY":
				{
					var now = directory.Clock.Now.Date;
					seed = (int) (now.Subtract(new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalDays);
					break;
				}
				case "WEEK":
				{
					var now = directory.Clock.Now.Date;
					var day = (int)now.DayOfWeek;
					day = day + 6;
					var start = now.AddDays(-day);
					int delta = start.Year - 2000;
					seed = (start.DayOfYear / 7) + (delta * 54); // ne normalement pas etre blet final mais bon
					break;
				}
				case "MONTH":
				{
					var now = directory.Clock.Now.Date;
					seed = ((now.Year) * 12) + now.Month;
					break;
				}
				default:
				{
					seed = 0;
					break;
				}
			}

			return seed;
		}

		/// <summary>
		/// The default is MINIPIN with size 4. The secret falls back to a fixed text and the domain
		/// to the directory Id, so generated codes change whenever either setting, or the directory
		/// Id, changes.
		/// </summary>
		public static IPinCodeAlgorithm GetUserPinCodeAlgorithm(UserDirectory directory)
		{
			string id = directory.GetString(LDAP_PINCODE_ALGO, "MINIPIN");
			if (string.IsNullOrEmpty(id))
			{
				id = "WEAK";
			}

			// le secret pour le générateur algorithmique
			string pukSecret = directory.GetString(LDAP_PINCODE_SECRET);
			if (string.IsNullOrWhiteSpace(pukSecret))
			{
				pukSecret = "<PINCODE_SECRET>";
			}

			// le domaine utilisé pour le hash du pin code
			var domainToUse = directory.GetString(LDAP_PINCODE_DOMAIN);
			if (string.IsNullOrWhiteSpace(domainToUse))
			{
				domainToUse = directory.Id;
			}

			switch (id.ToUpperInvariant())
			{
				case "MINIPIN":
				{
					var size = (int) directory.GetLong(LDAP_PINCODE_SIZE, 4);
					return new MiniPinCodeAlgorithm(size, domainToUse, pukSecret, true);
				}
				default:
				{
					throw Fail_InvalidPinCodeAlgorithm(id);
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Exception Fail_InvalidPinCodeAlgorithm(string id)
		{
			return new InvalidOperationException($"Invalid PIN Code algorithm '{id}'");
		}

		/// <summary>
		/// Computes the expected PIN from the resolved account name and the period seed. Returns
		/// null when the user or its info cannot be found. fromCache reflects the info lookup.
		/// </summary>
		public string GetUserPinCode(UserDirectory directory, string user, out bool fromCache)
		{
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNullOrEmpty(user, nameof(user));

			// Y a-til un puk code sur cet annuaire ?
			if (!GetUserHasPinCode(directory))
			{
				throw new NotSupportedException("PIN Codes are not enabled on User Directory '" + directory.Id + "'");
			}

			// on va chercher l'utilisateur
			string dn = FindDN(directory, user, GetPersonObjectClass(directory), false, LoginOptions.Default, out fromCache);
			if (dn == null) return null;

			// On recupere les infos de l'utilisateur
			var info = directory.CacheRequestEnabled ? GetCachedUserInfoEx(directory, dn, user, LoginOptions.Default, out fromCache) : GetUserInfoEx(directory, dn, user, LoginOptions.Default);
			if (info?.DN == null)
			{ // ne devrait pas arrivé!! ou alors, il a été supprimé pendant le logon
				return null;
			}

			var algo = GetUserPinCodeAlgorithm(directory);
			long seed = GetUserPinCodeDomainSeed(directory);
			long objSid = 0;
			string pincode = algo.GenerateCode(seed, info.Name, objSid);
			return pincode;
		}

		public bool CheckPinCode(UserDirectory directory, string user, string pinCode)
		{
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNullOrEmpty(user, nameof(user));
			Contract.NotNullOrEmpty(pinCode, nameof(pinCode));

			// on calcule ce que devrait etre le PIN Code
			string pincode = GetUserPinCode(directory, user, out bool cached);
			if (pincode == null) return false;
			// The comparison ignores case, so letters in a generated code match in either case.
			if (!String.Equals(pincode, pinCode, StringComparison.OrdinalIgnoreCase))
			{
				Sioux.Warning("Found a matching account '" + directory.Id + "\\" + user + "' but the specified PIN value does not match the expected value! This is probably an invalid input by the user, but if you see this error a lot, please investigate!");
				return false;
			}
			return true;
		}

		#endregion

		#region Infos...

		/// <summary>
		/// Builds LDAPUserInfo from one search result. The attribute names must be the ones
		/// PropertiesToLoad added to the searcher, or the values read here will be missing. It may
		/// start further work: a reverse group search, lookups in other directories for '@'
		/// attributes, and the linked PUK directory.
		/// </summary>
		private void FillLdapUserInfo(UserDirectory directory, LDAPUserInfo info, string adsPath, string user, SearchResult result, string userAttributeName, string groupsAttributeName, string dynamicGroupAttributeName, string codeAttributeName, string pukCodeAttributeName, string pinCodeAttributeName, string displayNameAttributeName, string mailAttributeName, string homeFolderAttributeName, LoginOptions options)
		{
			info.DN = adsPath;
			info.CN = GetMonoValue(result, "cn");
			// on doit utiliser le useratributename, car c'est le username réel!
			info.Name = GetMonoValue(result, userAttributeName)?.ToLowerInvariant();
			if (string.IsNullOrWhiteSpace(info.Name))
			{ // ne devrait pas arrive ? mais on utilise le user tel quel
				info.Name = user.ToLowerInvariant();
			}
			info.Domain = directory.Id;
			info.FullName = GetMonoValue(result, displayNameAttributeName);
			if (string.IsNullOrWhiteSpace(info.FullName))
			{
				// Without a display name, the CN is shown instead.
				info.FullName = info.CN;
			}

			// lecture des flags
			// https://docs.microsoft.com/en-us/troubleshoot/windows/win32/useraccountcontrol-manipulate-account-properties
			// https://docs.microsoft.com/en-us/troubleshoot/windows-server/identity/useraccountcontrol-manipulate-account-properties
			// https://docs.microsoft.com/en-us/windows/win32/adschema/a-useraccountcontrol?redirectedfrom=MSDN

			// Account Disabled?
			var accountFlags = GetMonoValueLong(result, "userAccountControl");
			if (accountFlags != null)
			{
				const int ADS_UF_ACCOUNTDISABLE = 0x00002;
				long flags = accountFlags.Value;
				if ((flags & ADS_UF_ACCOUNTDISABLE) != 0)
				{
					info.IsDisabled = true;
				}
			}

			// Account Expires?
			var accountExpiration = GetMonoValueLong(result, "accountExpires");
			// 0 and long.MaxValue both mean the account never expires. Other values are FILETIME
			// counts of 100 ns since 1601, converted to local time and compared with the local
			// clock.
			if (accountExpiration != null && accountExpiration.Value > 0 && accountExpiration < long.MaxValue)
			{
				try
				{
					DateTime when = DateTime.FromFileTime(accountExpiration.Value);
					if (when != DateTime.MinValue && when < DateTime.Now)
					{ // expiré
						info.IsExpired = true;
					}
				}
				catch (ArgumentOutOfRangeException)
				{ // ignore
				}
			}

			// on lit l'email
			string email = GetMonoValue(result, mailAttributeName); // info.EMail
			string emailMethod = directory.EmailMethod;
			if (emailMethod == "PROPERTY")
			{ // dans l'attribut
				info.EMail = email;
			}
			else if (emailMethod == "SUFFIX")
			{ // login + suffix
				// SUFFIX builds name + "@" + EmailDomain only when the entry has no address. A
				// stored address wins.
				if (email == null)
				{
					info.EMail = info.Name + "@" + directory.EmailDomain;
				}
				else
				{ // la valeur peut deja exister dans AD
					info.EMail = email;
				}
			}
			else if (emailMethod == "LOOKUP")
			{ // on va chercher dans un annuaire secondaire
				info.EMail = email;
				// on a besoin de l'annaire ou il faut aller chercher l'info
				var emailDir = directory.GetString("email-lookup-directory");
				if (!string.IsNullOrEmpty(emailDir))
				{
					var value = GetAliasedAttribute(directory, '@' + emailDir, info.Name, options);
					if (!string.IsNullOrEmpty(value))
					{
						info.EMail = value;
					}
				}
			}
			else if (emailMethod == "DIRECTORY")
			{ // on va chercher dans un deuxiemme annuaire LDAP
				// on a besoin de l'annaire ou il faut aller chercher l'info
				string secEmailDir = directory.GetString("email-second-directory");
				// DIRECTORY falls back to the local address when the second directory gives none.
				info.EMail = GetAliasedAttribute(directory, '@' + secEmailDir, info.Name, LoginOptions.Default, "email") ?? email;
			}

			// on lit les groups AD
			string byGroupName = GetSearchByGroupAttributeName(directory);
			if (String.IsNullOrEmpty(byGroupName))
			{ // groupe natif de LDAP
				info.Groups = GetMultiValue(result, groupsAttributeName);
			}
			else
			{ // on va chercher nous meme les groupes ...
				var value = GetSearchByGroupValueMask(directory);
				if (!String.IsNullOrEmpty(value))
				{ // valeur du filtre precisé dans la config
					// For example, mask "$DN" with attribute "member" searches for groups whose
					// member equals the user's DN. $USER takes the user name passed in, not the
					// resolved one.
					value = value.Replace("$USER", user).Replace("$DN", adsPath);
				}
				else
				{
					value = user;
				}
				// This path stores group CNs, while a memberOf attribute holds DNs. IsMemberOf
				// compares against whichever form is stored.
				info.Groups = SearchGroupsByGroupAttr(directory, value, byGroupName);
			}

			// on lit le dynamic group
			if (!String.IsNullOrEmpty(dynamicGroupAttributeName) && IsDynamicGroup(directory))
			{ // On va récupérer la valeur de l'attribut avec le nom spécifié dans la config
				// NOTE: cela permet a des valeurs de l'annuaire de déterminer des groupes supplementaires pour l'utilisateur
				// C'est nécessaire à cause que certains groupes peuvent déterminer les autorisations finales, alors il est pratique de pouvoir les ajouter pendant authentification

				string dynamicGroup;
				if (dynamicGroupAttributeName[0] != '@')
				{ // attribut physique
					dynamicGroup = GetMonoValue(result, dynamicGroupAttributeName);
				}
				else
				{ // attribut virtuel (calcul dans un annuaire tiers)
					dynamicGroup = GetAliasedAttribute(directory, dynamicGroupAttributeName, info.Name, options, "dyngroup");
				}

				if (!String.IsNullOrEmpty(dynamicGroup))
				{
					info.DynGroup = dynamicGroup;
					// fusion avec la liste des groupes actuelle
					if (info.Groups != null && info.Groups.Length > 0)
					{
						// il faut prendre en compte le groupe dynamique comme s'il faisait partie des groupes normaux.
						string[] tmp = new string[info.Groups.Length + 1];
						// The dynamic group is put first and is then treated like any other group
						// by IsMemberOf.
						tmp[0] = dynamicGroup;
						Array.Copy(info.Groups, 0, tmp, 1, info.Groups.Length);
						info.Groups = tmp;
					}
					else
					{
						// c'est le seul et unique groupe
						info.Groups = new string[] { dynamicGroup };
					}
				}
			}
			
			if (info.Groups == null)
			{
				// From here on, Groups is never null.
				info.Groups = Array.Empty<string>();
			}

			if (Sioux.IsDebug && IsDebugGroups)
			{
				if (info.Groups.Length == 0)
				{
					Sioux.Debug("The user '" + adsPath + "' has no groups!? Attribute 'memberof' is either empty or does not exist in the LDAP directory!");
				}
				else
				{
					Sioux.Debug("Thje user '" + adsPath + "' is member of the following group(s):");
					foreach (var g in info.Groups)
					{
						Sioux.Debug("- " + g);
					}
				}
			}

			// on lit le dynamic code
			if (!String.IsNullOrEmpty(codeAttributeName) && IsDynamicCode(directory))
			{ // On va récupérer la valeur de l'attribut avec le nom spécifié dans la config
				string code2;
				if (codeAttributeName[0] != '@')
				{ // valeur physique ...
					code2 = GetMonoValue(result, codeAttributeName);
				}
				else
				{ // on va aller chercher l'info ailleurs ...
					code2 = GetAliasedAttribute(directory, codeAttributeName, info.Name, options, "dyncode");
				}
				// An empty code is stored as null, so Logon leaves token.Code unchanged.
				info.Code = !String.IsNullOrEmpty(code2) ? code2 : null;
			}

			var linkedPukDir = GetLinkedPukDirectory(directory);
			if (linkedPukDir != null)
			{
				try
				{
					if (linkedPukDir.Authority is SQL.SqlPukAuthority sql)
					{
						// With a linked PUK directory the code comes from there and objectSID is
						// not read, so info.Sid stays null.
						info.PukCode = sql.CreatePukIfNeeded(linkedPukDir, info.Name, directory.Id, Slice.FromStringUtf8(info.Name), null, false);
					}
					else
					{
						if (System.Diagnostics.Debugger.IsAttached) System.Diagnostics.Debugger.Break();
						if (Sioux.IsWarning) Sioux.Warning("The linked directory to handle the PUK Codes is of the wrong type. Expected: SqlPukAuthority");
					}
				}
				catch (Exception e)
				{
					if (Sioux.IsError) Sioux.Error("An error occurred while trying to retrieve the puk code for user '" + info.Name + "'. This user won't have a PUK code for now. Error is:", e);
				}
			}
			else
			{
				var sidPropColl = result.Properties["objectSID"];
				if (sidPropColl != null && sidPropColl.Count > 0)
				{
					var blob = sidPropColl[0] as byte[];
					if (blob != null && blob.Length >= 8)
					{
						var userSid = new SecurityIdentifier(blob, 0);
						info.Sid = userSid.Value; // mise en cache si on en a besoin
					}
				}

				// on lit le puk code ??
				if (!String.IsNullOrEmpty(pukCodeAttributeName))
				{ // on va utiliser le SID de l'utilisateur pour générer le PUK Code et pas l'aller chercher dans les attributs du compte
					// (cela impose que la taille du code ne depasse pas la limite de l'attribut dans l'AC)

					string pukCode = null;
					// AUTO and objectSID both generate the code from the user SID. Without a SID,
					// no code is produced.
					if (pukCodeAttributeName == "AUTO" || string.Equals(pukCodeAttributeName, "objectSID", StringComparison.OrdinalIgnoreCase))
					{
						if (!string.IsNullOrEmpty(info.Sid))
						{ // on prend le SID de l'utilisateur comme base de génération du puk code ...
							var algo = GetUserPukCodeAlgorithm(directory);
							// on génère le puk code a la volée
							pukCode = algo.ToPukCode(info.Sid, info.Name);
							if (algo is ShortPukCodeAlgorithm)
							{ // si on a un gros puk en UTF8, on ne peut pas ajouter de préfixe!
								// il est possible que le puk code local est préfixé avec une string
								// cela sera utile lors du calcul de la recherche par PUK ...
								var prefix = GetPukPrefix(directory);
								if (!string.IsNullOrEmpty(prefix))
								{
									// The prefix is added here and stripped again in
									// SearchByPukCode before decoding.
									pukCode = prefix + pukCode; // on ajoute le préfix ici. on le retire lors de la recherche!
								}
							}
						}
					}
					else if (pukCodeAttributeName[0] == '@')
					{ // attribut calculé par un autre annuaire
						pukCode = GetAliasedAttribute(directory, pukCodeAttributeName, info.Name, options, "pukcode");
					}
					else
					{ // on va chercher la valeur dans l'annuaire
						pukCode = GetMonoValue(result, pukCodeAttributeName);
					}

					if (!string.IsNullOrEmpty(pukCode))
					{ // on a récupérer le code
						info.PukCode = pukCode;
					}
				}
			}

			// on lit le pin code ??
			if (!string.IsNullOrEmpty(pinCodeAttributeName))
			{
				string pinCode;
				// AUTO or samAccountName generate the PIN from the resolved name with the same
				// algorithm and seed as GetUserPinCode. CheckPinCode therefore agrees with the
				// value stored here for as long as the seed period has not changed.
				if (pinCodeAttributeName == "AUTO" || string.Equals(pinCodeAttributeName, "samAccountName", StringComparison.OrdinalIgnoreCase))
				{ // on utilisarquet l'algo pour générer le PIN Code en utilisant l'username
					var algo = GetUserPinCodeAlgorithm(directory);
					long seed = GetUserPinCodeDomainSeed(directory);
					long objSid = 0;
					pinCode = algo.GenerateCode(seed, info.Name, objSid);
				}
				else if (pinCodeAttributeName[0] == '@')
				{ // attribut calculé par un autre annuaire
					pinCode = GetAliasedAttribute(directory, pinCodeAttributeName, info.Name, options, "pincode");
				}
				else
				{ // on va chercher la valeur dans l'annuaire
					pinCode = GetMonoValue(result, pinCodeAttributeName);
				}

				if (!string.IsNullOrEmpty(pinCode))
				{ // on a récupérer le code
					info.PinCode = pinCode;
				}
			}

			// on lit le homefolder
			if (!String.IsNullOrEmpty(homeFolderAttributeName))
			{
				info.HomeFolder = homeFolderAttributeName[0] != '@'
					? GetMonoValue(result, homeFolderAttributeName)
					: GetAliasedAttribute(directory, homeFolderAttributeName, info.Name, options, "homefolder");
			}

		}

		/// <summary>
		/// Finds groups whose attribute equals value and returns their CNs. A group without a cn
		/// gives a null entry. Errors are rethrown.
		/// </summary>
		protected string[] SearchGroupsByGroupAttr(UserDirectory directory, string value, string groupsAttributeName)
		{
			// On se connecte a l'AC
			using (var wrapper = GetDirectoryEntry(directory, null))
			using (var searcher = new DirectorySearcher(wrapper.Entry))
			{
				string grpOc = GetGroupObjectClass(directory);
				searcher.ClientTimeout = GetUserSearchTimeout(directory);

				// Pour Active Directory, un attribut peut etre suffisant
				// --> mais on n'est pas sur qu'il y en ai qu'un seul (alors il faut bien forcer l'attribut en config)
				searcher.Filter = "(&(" + groupsAttributeName + "=" + LdapEncoder.EscapeFilter(value) + ")(objectClass=" + grpOc + "))";
				searcher.PropertiesToLoad.Add("cn");

				if (Sioux.IsDebug && IsDebugSearch(directory))
				{
					Sioux.Debug("LDAPSearch(" + directory.Id + "): " + searcher.Filter);
				}
				var t0 = directory.Clock.Ticks;
				// On effectue la recherche
				try
				{
					using (var resultCol = searcher.FindAll())
					{
						var groupArray = new string[resultCol.Count];
						for (int i = 0; i < groupArray.Length; i++)
						{
							groupArray[i] = GetMonoValue(resultCol[i], "cn");
						}
						if (IsDebugGroups && Sioux.IsDebug) Sioux.Debug($"Found {groupArray.Length:N0} group(s) for user {value}");
						directory.ProfilingUpdate(t0, "ldap_search");
						return groupArray;
					}
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					// indique un problème sérieux de connection
					directory.ProfilingUpdate(t0, "ldap_search", true);
					if (IsDebugGroups && Sioux.IsDebug)
					{
						Sioux.Debug("Error while searching groups for user '" + value + "': [" + e.GetType().Name + "] " + e.Message);
					}
					throw;
				}
			}
		}

		#endregion

		#region LDAP Authentification...

		#endregion

		#region Specialisé...

		#region UserInfos...

		/// <summary>
		/// Lower-cased so that any casing of the same login shares DN, info and not-found entries.
		/// For example, "JDoe" gives "User:jdoe".
		/// </summary>
		private static string ComputeUserCacheKey(string user)
		{
			// attention: pas de / dans les noms de clés parce que c'est utilisé dans le nom d'un fichier!
			return "User:" + user.ToLowerInvariant();
		}

		/// <summary>
		/// Recherche les infos d'un utilisateur dont on connait deja le DN
		/// </summary>
		/// <param name="directory"></param>
		/// <param name="dn"></param>
		/// <param name="user"></param>
		/// <param name="options"></param>
		/// <param name="cached"></param>
		/// <returns></returns>
		protected LDAPUserInfo GetCachedUserInfoEx(UserDirectory directory, string dn, string user, LoginOptions options, out bool cached)
		{
			string cacheKey = ComputeUserCacheKey(user);

			var infos = GetInfoFromCache(directory, cacheKey, false);
			if (infos != null)
			{ // trouvé en cache
				directory.ProfilingCache(true);
				if (Sioux.IsDebug && IsDebugUsers)
				{
					Sioux.Debug("LDAPUserInfo: cache hit for " + dn);
				}
				cached = true;
				return infos;
			}

			directory.ProfilingCache(false);

			infos = GetUserInfoEx(directory, dn, user, options);
			if (infos?.DN == null)
			{ // not found! -> on enleve du bind de DNs
				if (Sioux.IsProfile && IsDebugUsers)
				{
					Sioux.Profile("LDAPUserInfo: removing missing " + cacheKey + " from cache!");
				}
				// Removing the DN first makes the FindDN below go to the server instead of
				// returning the same stale DN.
				AddToDnCache(directory, cacheKey, null);
				// on va peut etre arriver a retrouver le DN! Cela pourrait arriver si l'utilisateur a été déplacé
				string currentDn = FindDN(directory, user, GetPersonObjectClass(directory), false, LoginOptions.Default, out cached);
				if (string.IsNullOrEmpty(currentDn) || String.Equals(currentDn, dn, StringComparison.OrdinalIgnoreCase))
				{ // aucune chance, effectivement supprimé
					cached = false;
					return null;
				}
				// on a trouvé un deuxieme DN pour cet user, on retourne ce resultat a la place
				return GetCachedUserInfoEx(directory, currentDn, user, options, out cached);
			}
			// on ajoute au cache!
			if (Sioux.IsProfile && IsDebugUsers)
			{
				Sioux.Profile("LDAPUserInfo: adding " + cacheKey + " to cache!");
			}
			AddToInfoCache(directory, cacheKey, infos);
			cached = false;
			return infos;
		}

		/// <summary>
		/// Retourne les infos d'un utilisateur dont le DN est deja connu et donc fourni
		/// </summary>
		/// <param name="directory"></param>
		/// <param name="adsPath"></param>
		/// <param name="user"></param>
		/// <param name="options"></param>
		/// <returns></returns>
		protected virtual LDAPUserInfo GetUserInfoEx(UserDirectory directory, string adsPath, string user, LoginOptions options)
		{
			using (var request = directory.CreateNewRequest(true, "get_user_infos"))
			{
				var info = new LDAPUserInfo();
				info.DN = null; // signifie non trouvé!

				// on se connecte a l'AC sur le putain de path
				// --> check bind, est censé passer par le DC de l'utilisateur (du path)
				using (var wrapper = GetDirectoryEntry(directory, null))
				{
					// specifie le filtre de recherche
					string userAttributeName = null, groupsAttributeName = null, dynamicGroupAttributeName = null, codeAttributeName = null;
					string displayNameAttributeName = null, homeDirectoryAttributeName = null, mailAttributeName = null;
					string pukCodeAttributeName = null, pinCodeAttributeName = null;


					using (var searcher = new DirectorySearcher(wrapper.Entry))
					{
						// The DN is escaped with LdapEncoder because it is used as a filter value
						// here.
						searcher.Filter = "(&(distinguishedName=" + LdapEncoder.EscapeFilter(adsPath) + ")(objectClass=" + GetPersonObjectClass(directory) + "))";
						searcher.ClientTimeout = GetUserSearchTimeout(directory);
						PropertiesToLoad(directory, searcher, out userAttributeName, out groupsAttributeName, out dynamicGroupAttributeName, out codeAttributeName, out pukCodeAttributeName, out pinCodeAttributeName, out displayNameAttributeName, out mailAttributeName, out homeDirectoryAttributeName);

						if (Sioux.IsDebug && IsDebugSearch(directory))
						{
							Sioux.Debug("LDAPSearch: " + searcher.Filter);
						}

						// on effectue la recherche
						var t0 = directory.Clock.Ticks;
						SearchResult result = null;
						try
						{
							using (var res = searcher.FindAll())
							{
								if (res != null && res.Count > 0)
								{
									result = res[0];
								}
								directory.ProfilingUpdate(t0, "ldap_search");
							}
							request.Success();
						}
						catch (Exception e) when (!e.IsFatalError())
						{
							// indique un problème sérieux de connection
							directory.ProfilingUpdate(t0, "ldap_search", true);
							if (!IsHardError(e))
							{
								request.Success();
							}
							throw;
						}

						if (result == null)
						{ // l'utilisateur n'existe pas !!
							return info;
						}

						FillLdapUserInfo(directory, info, adsPath, user, result, userAttributeName, groupsAttributeName, dynamicGroupAttributeName, codeAttributeName, pukCodeAttributeName, pinCodeAttributeName, displayNameAttributeName, mailAttributeName, homeDirectoryAttributeName, options);

						if (Sioux.IsDebug && IsDebugUsers)
						{
							Sioux.Debug("Refreshed LDAP infos for " + info.Name + ": FullName=" + info.FullName + ", EMail=" + info.EMail + ", Code=" + info.Code + ", PUK=" + (string.IsNullOrEmpty(info.PukCode) ? "" : "***") + ", HomeFolder=" + info.HomeFolder);
						}

						return info;
					}
				}
			}
		}

		#endregion

		#region Aliased...

		/// <summary>
		/// Retourne une attribut d'un utilisateur a partir un annuaire different
		/// </summary>
		/// <param name="targetDir">nom de l'annuaire ou il faut chercher un attribut</param>
		/// <param name="login">le login de l'utilisateur</param>
		/// <param name="options"></param>
		/// <param name="attribute">speicifie un attribut a récuperer (email, dyncode, dyngroup, homefolder). Par défaut, un attribut non null retourne le nom de l'utilisateur</param>
		/// <returns>la valeur de l'attribut, ou null si non present</returns>
		/// <exception cref="ArgumentException">targetDir refers to an unknown directory</exception>
		protected virtual string GetAliasedAttribute(UserDirectory directory, string targetDir, string login, LoginOptions options, string attribute = null)
		{
			// on retire le pChar queue ...
			var name = targetDir.Substring(1);
			var target = directory.Manager.GetDirectory(name, false);
			if (target == null)
			{
				throw new ArgumentException("Directory " + targetDir + "' not found", nameof(targetDir));
			}

			if (target == directory)
			{ // evite les loops infinis ou un annuaire va chercher chez lui même
				return null;
			}

			string dynCode = null;
			if (target.Authority is IAliasAuthority)
			{
				try
				{
					// For an alias authority, the value returned is the alias user name whatever
					// attribute was asked for. A redirect back to the same user in this directory
					// gives null.
					if (target.IsUserAlias(login, null, options, out UserDirectory aliasDirectory, out string aliasUsername, out dynCode))
					{ // retourne les infos de cet utilisateur
						if (aliasDirectory == directory && String.Equals(aliasUsername, login, StringComparison.OrdinalIgnoreCase))
						{ // verifie qu'il ne s'agit pas d'une redirection circulaire, dont l'attribut n'existe pas dans l'annuaire d'origine
							dynCode = null;
						}
						else
						{
							dynCode = !string.IsNullOrEmpty(aliasUsername) ? aliasUsername : null;
						}
					}
					else
					{
						dynCode = null;
					}
				}
				catch (Exception e) when (!e.IsFatalError())
				{ // probleme de network ou autre...
					dynCode = null;
				}
			}
			else
			{ // alias dans un annuaire externe
				try
				{
					// cherche les infos dans l'annuaire correspondant
					var info = target.GetUserInfo(login, LoginOptions.Default);
					switch (attribute)
					{
						case "email":
						{
							dynCode = info.Email;
							break;
						}
						case "dyncode":
						{
							dynCode = info.DynCode;
							break;
						}
						case "dyngroup":
						{
							dynCode = info.DynGroup;
							break;
						}
						case "homefolder":
						{
							dynCode = info.HomeFolder;
							break;
						}
						case "pincode":
						{
							dynCode = info.PinCode;
							break;
						}
						case "pukcode":
						{
							dynCode = info.PukCode;
							break;
						}
						default:
						{
							if (Sioux.IsWarning)
							{
								Sioux.Warning("Attribute '" + attribute + "' not supported.");
							}
							break;
						}
					}
				}
				catch (Exception)
				{ // l'utilisateur n'existe pas dans l'annuaire distant
					if (Sioux.IsWarning)
					{
						Sioux.Warning("Cannot find " + attribute + " information in domain " + name + " for user " + directory.Id + @"\" + login);
					}
					dynCode = null;
				}
			}

			return dynCode;
		}

		#endregion

		#region Misc...

		private void ResetInternalCache(AuthManager auth)
		{
			// Paramètres pour le logging d'erreurs
			IsAuditLogonFailures = auth.ConfigAuthentication.GetBoolean(LDAP_AUDIT_LOGON_FAILURES, true);
			IsAuditLogonSuccess = auth.ConfigAuthentication.GetBoolean(LDAP_AUDIT_LOGON_SUCCESS, false);
			IsDebugGroups = auth.ConfigAuthentication.GetBoolean(LDAP_DEBUG_GROUPS, false);
			IsDebugUsers = auth.ConfigAuthentication.GetBoolean(LDAP_DEBUG_USERS, false);
			m_isDebugSearch = auth.ConfigAuthentication.GetBoolean(LDAP_DEBUG_SEARCH, false);
		}


		public bool IsAuditLogonFailures { get; private set; }

		public bool IsAuditLogonSuccess { get; private set; }

		public bool IsDebugGroups { get; private set; }

		public bool IsDebugUsers { get; private set; }

		public bool IsDebugSearch(UserDirectory directory)
		{
			return m_isDebugSearch || directory.GetBoolean(LDAP_DEBUG_REQUESTS, false);
		}

		/// <summary>
		/// Turns a login into a DN. For example, "jdoe" becomes "CN=jdoe,CN=Users," + ServerDN, and
		/// a name with '\' after its first character, such as DOMAIN\jdoe, is passed through
		/// unchanged.
		/// </summary>
		protected string GetUserDN(UserDirectory directory, string cn)
		{
			//NOTE: certains annuaires utilisent le CN comme username.
			// --> ca arrive avec pas mal d'autre AC, notamment Novell et donc eDirectory

			if (cn.StartsWith("cn=", StringComparison.OrdinalIgnoreCase) || cn.StartsWith("uid=", StringComparison.OrdinalIgnoreCase))
			{ // le username c'est en fait le CN/UID --> il faut mapper le login vers le path finale ...
				// ex: uid=login --> uid=login,ou=users,o=org
				//     cn=login --> cn=login,dc=domain,dc=local

				//NOTE: si l'objet est ailleurs cela peut etre un pb .... mais si les tables LDAP sont mal configurées, c'est un autre pb :(

				/*
				 * Ajout d'une condition sur le fait que le nom passe est deja le nom de domaine complet
				 * cela permet, par exemple à AD d'avoir un cn=user du style cn=user,ou=UO,ou=IOU,dc=domaine,dc=tld
				 * ce qui peut etre tres utile quand on utilise le UserRootDN pour ne partir que d'une partie de l'arbre
				 * plutot que de partir de la racine de celui-ci...
				 */
				if (cn.IndexOf(",dc=", StringComparison.OrdinalIgnoreCase) < 0 && cn.IndexOf(",o=", StringComparison.OrdinalIgnoreCase) < 0)
				{
					return cn + "," + directory.ServerDN;
				}

				return cn;
			}

			// idée de génie: si les contextes de nommage contiennent les / de DN, et si le username contient un \ ... --> c'est joué!?
			if (cn.IndexOf('\\') > 0)
			{ // il y a un \ dans le nom --> semble contenir des namespaces [certainement un path LDAP complet ...]
				return cn;
			}

			// on doit mapper le username vers un CN/UID
			return "CN=" + cn + ",CN=Users," + directory.ServerDN;
		}

		/// <summary>
		/// A "cn=" name is completed with ServerDN unless it already holds ",dc=" or ",o=". Other
		/// names are searched as groups, and when none is found the name itself is returned.
		/// </summary>
		private string GetGroupDN(UserDirectory directory, string cn)
		{
			if (String.Compare(cn, 0, "cn=", 0, 3, StringComparison.OrdinalIgnoreCase) == 0)
			{ // il faut juste le compléter
				if (cn.IndexOf(",dc=", StringComparison.OrdinalIgnoreCase) < 0 && cn.IndexOf(",o=", StringComparison.OrdinalIgnoreCase) < 0)
				{
					return cn + "," + directory.ServerDN;
				}

				return cn;
			}

			// recherche
			bool fromCache;
			string dn = FindDN(directory, @cn, GetGroupObjectClass(directory), true, LoginOptions.Default, out fromCache);

			if (!string.IsNullOrEmpty(dn))
			{
				return dn;
			}
			else
			{
				return cn; // on a pas de DN ... on retourne le CN seul!
			}
		}

		/// <summary>
		/// Checks a password by binding with it on a new DirectoryEntry that is disposed right
		/// after, so the user's credentials never reach the shared entry. A failed bind returns
		/// false instead of throwing, and only hard errors mark the request as failed.
		/// </summary>
		private bool CheckUserPassword(UserDirectory directory, string dn, string password)
		{
			if (string.IsNullOrEmpty(password))
			{ // OpenLDAP a tendance a accepte les anonymous bind alors que ce serait pas voulu ici ...
				if (Sioux.IsAudit && IsAuditLogonFailures)
				{
					Sioux.Audit("Empty password rejected for " + dn, true);
				}
				return false;
			}

			using (var request = directory.CreateNewRequest(true, "check_user_password"))
			{
				// on se connecte a l'AC ...
				using (var entry = new DirectoryEntry(GetRootDN(directory), dn, password, GetAuthenticationTypes(directory)))
				{
					var t0 = directory.Clock.Ticks;
					// bien conscient que ce n'est pas super fiable comme methode de connection au LDAP,
					// il n'en reste pas moins la plus simple!
					try
					{
						var native = entry.NativeObject;
						directory.ProfilingUpdate(t0, "ldap_bind", false, ProfilingCacheability.None);
						request.Success();
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						// indique un problème sérieux de connection
						directory.ProfilingUpdate(t0, "ldap_bind", true, ProfilingCacheability.None);
						if (Sioux.IsAudit && IsAuditLogonFailures)
						{
							Sioux.Audit("LDAP password check failed for " + dn, true);
						}

						if (!IsHardError(e))
						{
							request.Success();
						}
						return false;
					}

					if (Sioux.IsAudit && IsAuditLogonSuccess)
					{
						Sioux.Audit("LDAP password check succeeded for '" + dn + "'");
					}
					return true;
				}
			}
		}

		[PermissionSet(SecurityAction.Assert, Name = "FullTrust")]
		protected string GetMonoValue(SearchResult res, string property)
		{
			try
			{
				if (!res.Properties.Contains(property))
				{
					return null;
				}

				var propCol = res.Properties[property];
				if (propCol == null || propCol.Count == 0)
				{
					return null;
				}

				var prop = propCol[0];
				if (prop == null)
				{
					return null;
				}

				if (prop is string text)
				{ // étrangement, les strings n'ont pas l'air de poser de problème ...
					return text;
				}

				if (prop is byte[] blob)
				{ // cette classe (dataOid ...) n'est pas accessible en full trust !!
					// les strings sont des bytes[] après tout ! bingo!
					return Encoding.UTF8.GetString(blob);
				}
				return prop.ToString();
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				Sioux.Warning("Property '" + property + "' failed : [" + e.GetType().Name + "] " + e.Message);
				// on ignore cet erreur pour éviter les codes hideux plein de try/catch
				return null;
			}
		}

		[PermissionSet(SecurityAction.Assert, Name = "FullTrust")]
		protected long? GetMonoValueLong(SearchResult res, string property)
		{
			try
			{
				if (!res.Properties.Contains(property))
				{
					return null;
				}

				var propCol = res.Properties[property];
				if (propCol == null || propCol.Count == 0)
				{
					return null;
				}

				var prop = propCol[0];
				if (prop == null)
				{
					return null;
				}

				if (prop is int intval)
				{
					return intval;
				}

				if (prop is long longval)
				{
					return longval;
				}

				return Convert.ToInt64(prop);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				Sioux.Warning("Property '" + property + "' failed : " + e.Message);
				// on ignore cet erreur pour éviter les codes hideux plein de try/catch
				return null;
			}
		}

		[PermissionSet(SecurityAction.Assert, Name = "FullTrust")]
		protected string[] GetMultiValue(SearchResult res, string property)
		{
			try
			{
				if (!res.Properties.Contains(property))
				{
					return null;
				}

				var propCol = res.Properties[property];
				if (propCol == null || propCol.Count == 0)
				{
					return null;
				}

				int n = propCol.Count;
				var items = new string[n];
				for (int i = 0; i < n; i++)
				{
					var prop = propCol[i];
					if (prop != null)
					{
						if (prop is string text)
						{
							items[i] = text;
						}
						else if (prop is byte[] blob)
						{
							items[i] = Encoding.UTF8.GetString(blob);
						}
						else if (prop is ValueType)
						{ // on convertie en string a la bourrin
							items[i] = prop.ToString();
						}
					}
				}
				return items;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				Sioux.Warning("Failed to read multi-valued property '" + property + "' : " + e.Message);
				// on ignore cet erreur pour éviter les codes hideux plein de try/catch
				return null;
			}
		}

		/// <summary>
		/// Escapes the RFC 4515 filter characters as \xx, and '/' as well. For example, "a*b(c)"
		/// becomes "a\2ab\28c\29".
		/// </summary>
		private static string EscapeLdapSearchFilter(string searchFilter)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < searchFilter.Length; i++)
			{
				char curChar = searchFilter[i];
				switch (curChar)
				{
					case '\\':
						sb.Append("\\5c");
						break;
					case '*':
						sb.Append("\\2a");
						break;
					case '(':
						sb.Append("\\28");
						break;
					case ')':
						sb.Append("\\29");
						break;
					case '\0':
						sb.Append("\\00");
						break;
					case '/':
						sb.Append("\\2f");
						break;
					default:
						sb.Append(curChar);
						break;
				}
			}
			return sb.ToString();
		}

		#endregion

		#region Cache Usage...

		#region DNs Access...

		protected string GetDnFromCache(UserDirectory directory, string key, bool forceCache)
		{
			if (!directory.TryGetFromCache(DN_CACHE, key, forceCache, out string dn))
			{
				return null;
			}
			return dn;
		}

		/// <summary>
		/// null removes the entry rather than storing null, so absence is the only negative state
		/// in the DN cache. Not-found is kept in NOTFOUND_CACHE.
		/// </summary>
		protected void AddToDnCache(UserDirectory directory, string key, string path)
		{
			if (path == null)
			{ // pas de résultat -> on enlève de la cache
				directory.RemoveFromCache(DN_CACHE, key);
			}
			else
			{ // des résultats ...
				directory.AddToCache(DN_CACHE, key, path);
			}
		}

		#endregion

		#region Info Access...

		protected LDAPUserInfo GetInfoFromCache(UserDirectory directory, string key, bool forceCache)
		{
			if (!directory.TryGetFromCache(INFO_CACHE, key, forceCache, out LDAPUserInfo info))
			{
				return null;
			}
			return info;
		}

		protected void AddToInfoCache(UserDirectory directory, string key, LDAPUserInfo info)
		{
			if (info == null)
			{
				directory.RemoveFromCache(INFO_CACHE, key);
			}
			else
			{
				directory.AddToCache(INFO_CACHE, key, info);
			}
		}

		#endregion

		#region PukCode...

		protected string GetPukCodeFromCache(UserDirectory directory, string key, bool forceCache)
		{
			if (!directory.TryGetFromCache(PUKCODE_CACHE, key, forceCache, out string path))
			{
				return null;
			}
			return path;
		}

		protected void AddToPukCodeCache(UserDirectory directory, string key, string path)
		{
			if (path is null)
			{ // pas de résultat -> on enlève de la cache
				directory.RemoveFromCache(PUKCODE_CACHE, key);
			}
			else
			{ // des résultats ...
				directory.AddToCache(PUKCODE_CACHE, key, path);
			}
		}

		#endregion

		#region NotFound Access...

		protected bool GetNotFoundFromCache(UserDirectory directory, string key, bool forceCache)
		{
			return directory.TryGetFromCache(NOTFOUND_CACHE, key, forceCache, out bool notFound) && notFound;
		}

		/// <summary>
		/// Both true and false are stored, and null removes the key. A stored false is what lets a
		/// found account override an older true.
		/// </summary>
		protected void AddToNotFoundCache(UserDirectory directory, string key, bool? value)
		{
			if (value != null)
			{
				directory.AddToCache(NOTFOUND_CACHE, key, value.Value);
			}
			else
			{
				directory.RemoveFromCache(NOTFOUND_CACHE, key);
			}
		}

		#endregion

		#region Group Access...

		protected GroupInfo[] GetGroupsFromCache(UserDirectory directory, bool forceCache)
		{
			// The whole group list is kept under the single key "ALL".
			return directory.TryGetFromCache(GROUP_CACHE, "ALL", forceCache, out GroupInfo[] path) ? path : null;
		}

		protected void AddGroupsToCache(UserDirectory directory, GroupInfo[] value)
		{
			directory.AddToCache(GROUP_CACHE, "ALL", value);
		}

		#endregion

		#region Email

		protected string GetUserFromEmailCache(UserDirectory directory, string email, bool forceCache)
		{
			return directory.TryGetFromCache(EMAIL_CACHE, email, forceCache, out string path) ? path : null;
		}

		protected void AddUserToEmailCache(UserDirectory directory, string email, string user)
		{
			if (user == null)
			{ // pas de résultat -> on enlève de la cache
				directory.RemoveFromCache(EMAIL_CACHE, email);
			}
			else
			{ // des résultats ...
				directory.AddToCache(EMAIL_CACHE, email, user);
			}
		}
		#endregion

		#endregion
		#endregion

		#region IEmailSearchableAuthority

		/// <summary>
		/// Maps an e-mail address to the account name held in the uid attribute. Only hits are
		/// cached, so a miss returns null and is searched again next time. The escaped address also
		/// serves as the cache key.
		/// </summary>
		public string SearchByEmail(UserDirectory directory, string email, out bool fromCache)
		{
			fromCache = false;
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNull(email, nameof(email));

			if (email.Length == 0)
			{ // email must be non-empty
				return null;
			}

			// ce string ne doit pas contenir de caractéres invalides pour LDAP
			email = EscapeLdapSearchFilter(email);

			bool addToCache = directory.CacheRequestEnabled;
			if (addToCache)
			{ // regarde si c'est en cache ?
				string user = GetUserFromEmailCache(directory, email, false);
				if (user != null)
				{
					directory.ProfilingCache(true);
					fromCache = true;
					return user;
				}
				directory.ProfilingCache(false);
			}

			using (var request = directory.CreateNewRequest(false, "find_email"))
			using (var wrapper = GetDirectoryEntry(directory, null))
			{
				var t0 = directory.Clock.Ticks;
				// On charge l'arbre a la racine du domaine
				try
				{
					var native = wrapper.Entry.NativeObject;
					directory.ProfilingUpdate(t0, "ldap_bind");
					if (Sioux.IsDebug && IsDebugUsers)
					{
						Sioux.Debug("LDAPConnect(" + directory.Id + "): " + GetRootDN(directory));
					}
				}
				catch (Exception e) when(!e.IsFatalError())
				{
					// indique un problème sérieux de connection
					directory.ProfilingUpdate(t0, "ldap_bind", true);
					if (IsHardError(e)) request.Failure();
					// remonte à l'appelant
					Exception custom = null;
					if (e is COMException)
					{
						custom = GetLDAPRootDNError(directory, (COMException) e);
						if (Sioux.IsDebug) Sioux.Error("SearchByEmail(" + directory.Id + "','" + email + ") error", custom); //DEBUG: dangerous, logs the email !
						else Sioux.Error("SearchByEmail(" + directory.Id + "','" + email + ") error: " + custom.Message);
					}
					else
					{
						Sioux.Error("Internal error while attempting to connect to root DN of " + GetServerErrorDescription(directory), e);
					}

					// Unlike FindDN, the cold-cache fallback here is tried after any non-fatal
					// error, not only after hard ones.
					if (addToCache && directory.CanUseColdCacheOnFailure)
					{
						string user = GetUserFromEmailCache(directory, email, true);
						if (user != null)
						{
							fromCache = true;
							return user;
						}
					}

					if (custom is null) throw;
					throw custom;
				}

				var userAtt = GetUidAttributeName(directory);

				using (var searcher = new DirectorySearcher(wrapper.Entry))
				{
					searcher.ClientTimeout = GetUserSearchTimeout(directory);
					// on construit le filtre de recherche
					searcher.Filter = "(&(" + GetMailAttributeName(directory) + "=" + LdapEncoder.EscapeFilter(email) + ")(objectClass=" + GetPersonObjectClass(directory) + "))";
					searcher.PropertiesToLoad.Add("distinguishedName");
					searcher.PropertiesToLoad.Add(userAtt);

					if (Sioux.IsDebug && IsDebugSearch(directory))
					{
						Sioux.Debug("SearchByEmail: cache miss, " + searcher.Filter);
					}

					t0 = directory.Clock.Ticks;
					// On effectue la recherche
					try
					{
						SearchResult result = null;
						// on prend le premier volontairement !
						using (var res = searcher.FindAll())
						{
							if (res != null && res.Count > 0)
							{
								result = res[0];
							}
							directory.ProfilingUpdate(t0, "ldap_search");
						}

						if (result == null)
						{ // non trouvé
							if (Sioux.IsDebug && IsDebugUsers)
							{
								Sioux.Debug("No results for " + searcher.Filter);
							}
							return null;
						}

						var username = GetMonoValue(result, userAtt);
						if (Sioux.IsDebug && IsDebugUsers)
						{
							Sioux.Debug("Email '" + email + "' belongs to " + directory.Id + @"\" + username);
						}

						// on ajoute le résultat a la cache
						if (addToCache)
						{
							AddUserToEmailCache(directory, email, username);
						}

						return username;
					}
					catch (Exception e) when(!e.IsFatalError())
					{
						// indique un problème sérieux de connection
						directory.ProfilingUpdate(t0, "ldap_search", true);
						if (IsHardError(e)) request.Failure();
						// remonte à l'appelant
						Exception custom = null;
						if (e is COMException)
						{
							custom = GetLDAPRootDNError(directory, (COMException) e);
							Sioux.Error("SearchByEmail(" + directory.Id + "','" + email + ") error while searching for '" + searcher.Filter + "': [" + custom.GetType().Name + "] " + custom.Message);
						}
						else
						{
							Sioux.Error("Internal error while searching for '" + searcher.Filter + "' on the " + GetServerErrorDescription(directory), e);
						}

						if (addToCache && directory.CanUseColdCacheOnFailure)
						{
							string user = GetUserFromEmailCache(directory, email, true);
							if (user != null)
							{
								fromCache = true;
								return user;
							}
						}

						if (custom is null) throw;
						throw custom;
					}
				}
			}
		}
		#endregion

		#region IMultiParamSearchableAuthority

		/// <summary>
		/// Returns every entry whose chosen attributes start with value, mapped to UserInfo.
		/// Nothing is cached, and each result runs FillLdapUserInfo, which can start further
		/// searches per user.
		/// </summary>
		public List<UserInfo> SearchUser(UserDirectory directory, string value, SearchAttributes searchAttributes)
		{
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNull(value, nameof(value));

			// pour un résultat
			var result = new List<UserInfo>();

			if (value.Length == 0)
			{ // empty query --> empty resjult
				return result;
			}

			// s'assure qu'il n'y a pas de caractéres invalides
			value = EscapeLdapSearchFilter(value);

			using (var request = directory.CreateNewRequest(false))
			using (var wrapper = GetDirectoryEntry(directory, null))
			{
				var t0 = directory.Clock.Ticks;
				// On charge l'arbre a la racine du domaine
				try
				{
					var native = wrapper.Entry.NativeObject;
					directory.ProfilingUpdate(t0, "ldap_bind");
					if (Sioux.IsDebug && IsDebugUsers)
					{
						Sioux.Debug("LDAPConnect(" + directory.Id + "): " + GetRootDN(directory));
					}
				}
				catch (Exception e) when(!e.IsFatalError())
				{
					// indique un problème sérieux de connection
					directory.ProfilingUpdate(t0, "ldap_bind", true);
					if (IsHardError(e)) request.Failure();
					// remonte à l'appelant
					Exception custom = null;
					if (e is COMException)
					{
						custom = GetLDAPRootDNError(directory, (COMException) e);
						if (Sioux.IsDebug) Sioux.Error("SearchUserSmart(" + directory.Id + "','" + value + ") error", custom); //DEBUG: dangerous, logs the email !
						else Sioux.Error("SearchUserSmart(" + directory.Id + "','" + value + ") error: " + custom.Message);
					}
					else
					{
						Sioux.Error("Internal error while attempting to connect to root DN of " + GetServerErrorDescription(directory), e);
					}

					if (custom is null) throw;
					throw custom;
				}

				// specifie le filtre de recherche
				string userAttributeName = null, groupsAttributeName = null, dynamicGroupAttributeName = null, codeAttributeName = null;
				string displayNameAttributeName = null, homeDirectoryAttributeName = null, mailAttributeName = null;
				string pukCodeAttributeName = null, pinCodeAttributeName = null;

				// partialSearch adds a trailing '*'. For example, value "jo" with Email and Login
				// gives "(&(|(mail=jo*)(sAMAccountName=jo*))(objectClass=person))".
				string filter = GetSearchFilter(directory, value, GetPersonObjectClass(directory), searchAttributes, partialSearch: true);

				using (var searcher = new DirectorySearcher(wrapper.Entry))
				{
					searcher.ClientTimeout = GetUserSearchTimeout(directory);
					searcher.Filter = filter;
					PropertiesToLoad(directory, searcher, out userAttributeName, out groupsAttributeName, out dynamicGroupAttributeName, out codeAttributeName, out pukCodeAttributeName, out pinCodeAttributeName, out displayNameAttributeName, out mailAttributeName, out homeDirectoryAttributeName);


					// on effectue la recherche
					t0 = directory.Clock.Ticks;
					try
					{
						using (var resCol = searcher.FindAll())
						{
							if (resCol.Count <= 0)
							{ // aucun résultat trouvé
								if (Sioux.IsDebug && IsDebugUsers)
								{
									Sioux.Debug("No results for " + searcher.Filter);
								}
								return result;
							}
							// on mappe les résultats vers le résultat attendu
							foreach (SearchResult res in resCol)
							{
								var info = new LDAPUserInfo();
								info.DN = null; // signifie non trouvé!
								string user = GetMonoValue(res, userAttributeName);
								// on converti le path relatif vers un path complet (meme si pas de l'annuaire ==> inutile avec le Domain SID)
								string adsPath = GetPath(res);
								FillLdapUserInfo(directory, info, adsPath, user, res, userAttributeName, groupsAttributeName, dynamicGroupAttributeName, codeAttributeName, pukCodeAttributeName, pinCodeAttributeName, displayNameAttributeName, mailAttributeName, homeDirectoryAttributeName, LoginOptions.Default);

								// on converti LDAPInfo vers UserInfo
								var ui = MappingUserInfo(info);
								result.Add(ui);
							}
						}
						return result;
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						// indique un problème sérieux de connection
						directory.ProfilingUpdate(t0, "ldap_search", true);
						if (IsHardError(e)) request.Failure();
						// remonte à l'appelant
						Exception custom = null;
						if (e is COMException)
						{
							custom = GetLDAPRootDNError(directory, (COMException) e);
							Sioux.Error("SearchUserSmart(" + directory.Id + "','" + value + ") error while searching for '" + searcher.Filter + "': [" + custom.GetType().Name + "] " + custom.Message);
						}
						else
						{
							Sioux.Error("Internal error while searching for '" + searcher.Filter + "' on the " + GetServerErrorDescription(directory), e);
						}

						if (custom is null) throw;
						throw custom;
					}
				}
			}
		}

		private string GetPath(SearchResult result)
		{
			// retourne le DN complet, pour pouvoir ensuite rebinder sur ce DN précisement!
			// (à défaut, autre fallback sur le path !)
			string dn = GetMonoValue(result, "distinguishedName");
			if (string.IsNullOrEmpty(dn))
			{
				dn = result.Path;
				// il faut juste nettoyer le path du entry root
				if (dn.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase))
				{
					dn = dn.Substring(7);
					var i = dn.IndexOf('/');
					if (i >= 0)
					{ //retire la partie server
						dn = dn.Substring(i + 1);
					}
				}
			}
			return dn;
		}

		/// <summary>
		/// FromCache is always false, because these results come straight from a search.
		/// </summary>
		protected UserInfo MappingUserInfo(LDAPUserInfo ldapInfo)
		{
			// mapping !!!
			var info = new UserInfo();
			info.InternalUserId = ldapInfo.DN;
			info.Domain = ldapInfo.Domain;
			info.User = ldapInfo.Name.ToLowerInvariant();
			info.Account = info.Domain + @"\" + info.User;
			info.FullName = ldapInfo.FullName;
			info.NickName = ldapInfo.NickName;
			info.Email = ldapInfo.EMail;
			info.PukCode = ldapInfo.PukCode;
			info.PinCode = ldapInfo.PinCode;
			info.IsAdmin = false;
			info.IsGroup = false;
			info.HomeFolder = ldapInfo.HomeFolder;
			info.DynCode = ldapInfo.Code;
			info.DynGroup = ldapInfo.DynGroup;
			info.FromCache = false;
			info.DateCache = ldapInfo.Date;
			info.IsDisabled = ldapInfo.IsDisabled;
			info.IsExpired = ldapInfo.IsExpired;
			return info;
		}

		/// <summary>
		/// Adds to the searcher every attribute FillLdapUserInfo reads and returns their names.
		/// Attributes starting with '@' are read from another directory, and AUTO, objectSID or
		/// samAccountName codes are generated, so none of these are requested from the server.
		/// </summary>
		public void PropertiesToLoad(UserDirectory directory, DirectorySearcher searcher, out string userAttributeName, out string groupsAttributeName, out string dynamicGroupAttributeName, out string codeAttributeName, out string pukCodeAttributeName, out string pinCodeAttributeName, out string displayNameAttributeName, out string mailAttributeName, out string homeDirectoryAttributeName )
		{
			userAttributeName = GetUidAttributeName(directory);
			groupsAttributeName = GetGroupsAttributeName(directory);
			dynamicGroupAttributeName = GetDynamicGroupAttributeName(directory);
			codeAttributeName = GetCodeAttributeName(directory);
			displayNameAttributeName = GetDisplayNameAttributeName(directory, null);
			homeDirectoryAttributeName = GetHomeDirectoryAttributeName(directory);
			mailAttributeName = GetMailAttributeName(directory);

			pukCodeAttributeName = GetUserHasPukCode(directory) ? GetUserPukCodeAttributeName(directory) : null;
			pinCodeAttributeName = GetUserHasPinCode(directory) ? GetUserPinCodeAttributeName(directory) : null;
			searcher.PropertiesToLoad.Add(userAttributeName);
			searcher.PropertiesToLoad.Add("cn");
			searcher.PropertiesToLoad.Add(displayNameAttributeName);
			searcher.PropertiesToLoad.Add(mailAttributeName);
			searcher.PropertiesToLoad.Add(groupsAttributeName);
			// needed for compute userSid
			searcher.PropertiesToLoad.Add("objectSID");
			
			searcher.PropertiesToLoad.Add("userAccountControl");
			searcher.PropertiesToLoad.Add("accountExpires");

			// to build the ADSI SearchResult 
			searcher.PropertiesToLoad.Add("distinguishedName");
			
			// si un code dynamique est précisé, on le charge si il s'agit pas d'un attribut virtuel
			if (!string.IsNullOrEmpty(dynamicGroupAttributeName) && (dynamicGroupAttributeName[0] != '@'))
			{
				searcher.PropertiesToLoad.Add(dynamicGroupAttributeName);
			}
			if (!string.IsNullOrEmpty(codeAttributeName) && (codeAttributeName[0] != '@'))
			{
				searcher.PropertiesToLoad.Add(codeAttributeName);
			}
			if (!string.IsNullOrEmpty(pukCodeAttributeName) && (pukCodeAttributeName[0] != '@') && (pukCodeAttributeName != "AUTO") && !string.Equals(pukCodeAttributeName, "objectSID", StringComparison.OrdinalIgnoreCase))
			{
				searcher.PropertiesToLoad.Add(pukCodeAttributeName);
			}
			if (!string.IsNullOrEmpty(pinCodeAttributeName) && (pinCodeAttributeName[0] != '@') && (pinCodeAttributeName != "AUTO") && !string.Equals(pinCodeAttributeName, "samAccountName", StringComparison.OrdinalIgnoreCase))
			{
				searcher.PropertiesToLoad.Add(pinCodeAttributeName);
			}
			if (!string.IsNullOrEmpty(homeDirectoryAttributeName) && (homeDirectoryAttributeName[0] != '@'))
			{
				searcher.PropertiesToLoad.Add(homeDirectoryAttributeName);
			}

		}

		/// <summary>
		/// Returns the chosen attributes joined by '|', the form GetSearchFilter splits. No flag
		/// gives an empty string, which makes GetSearchFilter fall back to the uid search
		/// attribute.
		/// </summary>
		public string GetSearchAttributes(SearchAttributes searchAttributes)
		{
			var result = new List<string>();

			if ((searchAttributes & SearchAttributes.Email) == SearchAttributes.Email)
			{
				result.Add("mail");
			}

			if ((searchAttributes & SearchAttributes.FullName) == SearchAttributes.FullName)
			{
				result.Add("displayName");
			}

			if ((searchAttributes & SearchAttributes.Login) == SearchAttributes.Login)
			{
				result.Add("sAMAccountName");
			}
			return string.Join("|", result);
		}

		#endregion

	}
}
