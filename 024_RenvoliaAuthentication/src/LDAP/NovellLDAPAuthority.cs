namespace Renvolia.Authentication.LDAP
{
	using Renvolia.Authentification;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Tools;
	using Novell.Directory.Ldap;
	using System;
	using System.Diagnostics;
	using System.DirectoryServices;
	using System.IO;
	using System.Text;

	/// <summary>Implementation of an authentication provider that target Novell eDirectory clients</summary>
	public sealed class NovellLDAPAuthority : MicrosoftLDAPAuthority
	{
		private static readonly SiouxSink Sioux = new SiouxSink("AUTH", "NovellLDAPAuthority");

		/// <summary>Identifier unique du type d'authentification géré par ce WA</summary>
		public override string Id
		{
			get { return "LDAPNOVELLAUTH"; }
		}

		public override bool CanLogTrusted
		{
			get { return true; }
		}

		private DirectoryEntry GetDirectoryEntry(UserDirectory directory, string adsPath = null)
		{
			string sPrincipal = null;
			string sPassword = null;
			// Without Binding, principal and password stay null, so the entry is opened with no
			// explicit credentials.
			if (directory.Binding)
			{ // the connection user will not be anonymous
				sPrincipal = base.GetUserDN(directory, directory.BindingLogin);
				sPassword = directory.BindingPassword;
			}

			// A null or empty path means the root DN of the directory.
			if (String.IsNullOrEmpty(adsPath))
			{ // on prend le DN du root (sauf si explicitement demandé)
				adsPath = base.GetRootDN(directory);
			}

			return new DirectoryEntry(adsPath, sPrincipal, sPassword, GetAuthenticationTypes(directory));
		}

		/// <summary>Recherche le DN complet d'un compte LDAP à partir du sAMAccountName, ou null si l'utilisateur n'a pas été retrouvé</summary>
		public override string FindDN(UserDirectory directory, string sUID, string objectClass, bool isGroup, LoginOptions options, out bool fromCache)
		{
			fromCache = false;

			// An empty name returns null without a search; sUID must not be null, since Length is
			// read directly.
			if (sUID.Length == 0) return null;

			// A name starting with "++" is rejected before any connection is opened.
			if (sUID.StartsWith("++", StringComparison.Ordinal))
			{
				if (Sioux.IsDebug && IsDebugUsers)
				{
					Sioux.Warning("LDAPSearch: account '" + directory.Id + "\\" + sUID + "' is not a valid name!");
				}
				return null;
			}

			// A name starting with '*' or ')' is rejected before it is placed into the search
			// filter.
			if (sUID.StartsWith("*", StringComparison.Ordinal) || sUID.StartsWith(")", StringComparison.Ordinal))
			{ // hack: on verifie les charactéres pour éviter une injection LDAP
				if (Sioux.IsDebug && IsDebugUsers)
				{
					Sioux.Warning("LDAPSearch: account name '" + sUID + "' is not valid and can be malicious!");
				}
				return null;
			}

			// on se met dans le bon sous-arbre de l'AD
			using (DirectoryEntry root = GetDirectoryEntry(directory))
			{
				try
				{
					// Reading NativeObject forces the bind, so bad binding credentials fail here
					// as UnauthorizedAccessException rather than later as an IOException from the
					// search.
					object native = root.NativeObject; //note: permet de forcer une exception si on arrive pas a s'y connecter (?)
					if (Sioux.IsDebug && IsDebugUsers) Sioux.Debug("LDAPConnect: " + GetRootDN(directory));
				}
				catch (Exception e) when (!e.IsFatalError())
				{ // apres 15 minutes, le password peut ne plus etre valide !, on est donc plus autorise a acceder aux serveurs

					throw new UnauthorizedAccessException("The admin connection account for directory '" + directory.Id + "' is invalid, or the password is incorrect! Internal error: " + e.Message, e);
				}
				using (var searcher = new DirectorySearcher(root))
				{
					searcher.ClientTimeout = GetUserSearchTimeout(directory);

					searcher.Filter = GetSearchFilter(directory, sUID, objectClass);
					searcher.SearchScope = SearchScope.Subtree;
					// Only cn is requested, since just the entry path is used from the result.
					searcher.PropertiesToLoad.Add("cn");

					if (Sioux.IsDebug && IsDebugSearch(directory))
					{
						Sioux.Debug("LDAPSearch: " + searcher.Filter);
					}

					SearchResult results;
					try
					{
						results = searcher.FindOne();
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						throw new IOException("Internal error while checking user account '" + sUID + "': " + e.Message, e);
					}

					if (results == null)
					{
						if (Sioux.IsDebug && IsDebugUsers) Sioux.Debug("No results found for sAMAccountName=" + sUID);
						return null;
					}

					string dn = results.Path;
					if (dn.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase))
					{
						dn = dn.Substring(7);
						int p = dn.IndexOf('/');
						if (p >= 0) dn = dn.Substring(p + 1); //sauter le nom du serveur
					}

					if (Sioux.IsDebug && IsDebugUsers) Sioux.Debug("DN for " + sUID + " is: " + dn);

					results = null;
					return dn;
				}
			}
		}

		/// <summary>Retourne le nom de l'attribut a utiliser pour comparer l'uid pendant la recherche</summary>
		protected override string GetUidSearchAttributeName(UserDirectory directory)
		{
			return directory.GetString("ldap/ldap-search-attribute", "uid|cn");
		}

		/// <summary>Retourne le nom de l'attribut à utiliser pour retrouver l'uid d'un utilisateur</summary>
		protected override string GetUidAttributeName(UserDirectory directory)
		{
			return directory.GetString("ldap/ldap-uid-attribute", "uid");
		}

		/// <summary>Retourne le nom de l'attribut à utiliser pour retrouver les groupes d'un utilisateur</summary>
		protected override string GetGroupsAttributeName(UserDirectory directory)
		{
			return directory.GetString("ldap/ldap-group-attribute", "groupMembership");
		}

		/// <summary>Uses an LDAP source to get the information relative to a user</summary>
		/// <param name="directory"></param>
		/// <param name="ADSPath">Chemin de l'objet dans l'ADSI, ou null</param>
		/// <param name="user">sAMAccountName de l'utilisateur</param>
		/// <param name="options"></param>
		/// <returns>Informations sur l'utilisateur, or null if the user has not been found</returns>
		/// <remarks>If this method fails, you probably have a connection problem.</remarks>
		protected override LDAPUserInfo GetUserInfoEx(UserDirectory directory, string ADSPath, string user, LoginOptions options)
		{
			Contract.NotNull(directory, nameof(directory));
			Contract.NotNull(user, nameof(user));

			string emailMethod = directory.EmailMethod;

			LDAPUserInfo userInfo = new LDAPUserInfo();
			userInfo.DN = null;

			using (DirectoryEntry root = GetDirectoryEntry(directory))
			using (var searcher = new DirectorySearcher(root))
			{
				string uidAttribute = GetUidAttributeName(directory);
				string groupAttribute = GetGroupsAttributeName(directory);

				string dynGroupAttribute = GetDynamicGroupAttributeName(directory);
				string codeAttribute = GetCodeAttributeName(directory);
				// These stay null when the feature is off, which skips both loading the attribute
				// and the matching block below.
				string pukCodeAttribute = GetUserHasPukCode(directory) ? GetUserPukCodeAttributeName(directory) : null; // Puk Code support
				string pinCodeAttribute = GetUserHasPinCode(directory) ? GetUserPinCodeAttributeName(directory) : null; // Pin Code support
				string emailAttribute = GetMailAttributeName(directory);
				string homeAttribute = GetHomeDirectoryAttributeName(directory);
				bool ignoreFullName = directory.GetBoolean("ldap/ldap-ignore-fullname", true);
				// Full name defaults to ignored; FullName then falls back to CN.
				string displayNameAttribute = ignoreFullName ? null : GetDisplayNameAttributeName(directory); // Full/Display name support

				searcher.ClientTimeout = GetUserSearchTimeout(directory);

				searcher.Filter = GetSearchFilter(directory, user, GetPersonObjectClass(directory));
				searcher.SearchScope = SearchScope.Subtree;

				searcher.PropertiesToLoad.Add(uidAttribute);
				searcher.PropertiesToLoad.Add("cn"); // common name
				if (!ignoreFullName) searcher.PropertiesToLoad.Add(displayNameAttribute);
				searcher.PropertiesToLoad.Add(groupAttribute);
				if (!String.IsNullOrEmpty(emailAttribute)) searcher.PropertiesToLoad.Add(emailAttribute);
				if (!String.IsNullOrEmpty(dynGroupAttribute) && dynGroupAttribute[0] != '@') searcher.PropertiesToLoad.Add(dynGroupAttribute);
				if (!String.IsNullOrEmpty(codeAttribute) && codeAttribute[0] != '@') searcher.PropertiesToLoad.Add(codeAttribute);
				// Names starting with '@' are read from aliased storage, not from the search
				// result, so they are not requested from the server. "AUTO" and objectSID are left
				// out of the load list too.
				if (!String.IsNullOrEmpty(pukCodeAttribute) && pukCodeAttribute[0] != '@' && pukCodeAttribute != "AUTO" && !String.Equals(pukCodeAttribute, "objectSID", StringComparison.OrdinalIgnoreCase)) searcher.PropertiesToLoad.Add(pukCodeAttribute);
				// "AUTO" and "uid" mean the pin code is computed rather than read, so no attribute
				// is requested for them.
				if (!String.IsNullOrEmpty(pinCodeAttribute) && pinCodeAttribute[0] != '@' && pinCodeAttribute != "AUTO" && !String.Equals(pinCodeAttribute, "uid", StringComparison.OrdinalIgnoreCase)) searcher.PropertiesToLoad.Add(pinCodeAttribute);
				if (!String.IsNullOrEmpty(homeAttribute) && homeAttribute[0] != '@') searcher.PropertiesToLoad.Add(homeAttribute);

				if (Sioux.IsDebug && IsDebugSearch(directory)) Sioux.Debug("LDAPSearch: " + searcher.Filter);
				SearchResult result = searcher.FindOne();
				if (result == null)
				{
					// When nothing matches, an empty info with a null DN is returned, not null.
					return userInfo;
				}

				// DN is the path passed in by the caller, not the path of the search result, and
				// may be null.
				userInfo.DN = ADSPath;

				userInfo.CN = GetMonoValue(result, "cn");
				userInfo.Name = GetMonoValue(result, uidAttribute);
				// Name is always lowercased, and it falls back to the requested user when the uid
				// attribute is missing or empty.
				userInfo.Name = String.IsNullOrEmpty(userInfo.Name) ? user.ToLowerInvariant() : userInfo.Name.ToLowerInvariant();
				userInfo.Domain = directory.Id;

				if (!ignoreFullName) userInfo.FullName = GetMonoValue(result, displayNameAttribute);
				if (String.IsNullOrEmpty(userInfo.FullName)) userInfo.FullName = userInfo.CN;

#pragma warning disable 612, 618
				string email = !String.IsNullOrEmpty(emailAttribute) ? GetMonoValue(result, emailAttribute) : null;
				if (emailMethod == "PROPERTY")
				{
					userInfo.EMail = email;
				}
				else if (emailMethod == "SUFFIX")
				{
					if (String.IsNullOrEmpty(email))
					{
						userInfo.EMail = userInfo.Name + "@" + directory.EmailDomain;
					}
					else
					{
						userInfo.EMail = email;
					}
				}
#pragma warning restore 612, 618

				userInfo.Groups = GetMultiValue(result, groupAttribute);

				// Both the setting and a non-empty attribute name are required; an empty dynamic
				// group value adds nothing.
				if (IsDynamicGroup(directory) && !String.IsNullOrEmpty(dynGroupAttribute))
				{ // ce compte fait partie d'un groupe dynamique
					string sDynGroup = dynGroupAttribute[0] != '@' ? GetMonoValue(result, dynGroupAttribute) : GetAliasedAttribute(directory, dynGroupAttribute, userInfo.Name, options, "dyngroup");
					if (!String.IsNullOrEmpty(sDynGroup))
					{
						userInfo.DynGroup = sDynGroup;
						if (userInfo.Groups != null && userInfo.Groups.Length != 0)
						{
							// The dynamic group goes first, followed by the static groups in their
							// original order. For example, groups ["a","b"] with dynamic group "d"
							// become ["d","a","b"].
							var tmp = new string[userInfo.Groups.Length + 1];
							tmp[0] = sDynGroup;
							Array.Copy(userInfo.Groups, 0, tmp, 1, userInfo.Groups.Length);
							userInfo.Groups = tmp;
						}
						else
						{
							userInfo.Groups = new string[] { sDynGroup };
						}
					}
				}
				// From here on Groups is never null, so the debug loop and callers can iterate it
				// without a check.
				if (userInfo.Groups == null) userInfo.Groups = new string[0];

				if (Sioux.IsDebug && IsDebugGroups)
				{
					if (userInfo.Groups.Length == 0)
					{
						Sioux.Debug("User " + ADSPath + " does not belong to any groups !? Property 'memberof' not found in the LDAP directory!'");
					}
					else
					{
						Sioux.Debug("The user " + ADSPath + " is a member of the following groups:");
						foreach (string group in userInfo.Groups)
						{
							Sioux.Debug("- " + group);
						}
					}
				}

				if (IsDynamicCode(directory) && !String.IsNullOrEmpty(codeAttribute))
				{ // ce compte a un code dynamique
					string sCode = codeAttribute[0] != '@' ? GetMonoValue(result, codeAttribute) : GetAliasedAttribute(directory, codeAttribute, userInfo.Name, options, "dyncode");
					// An empty code is stored as null.
					userInfo.Code = !String.IsNullOrEmpty(sCode) ? sCode : null;
				}

				if (!String.IsNullOrEmpty(pukCodeAttribute))
				{
					string pukCode = null;
					if (pukCodeAttribute[0] == '@')
					{
						pukCode = this.GetAliasedAttribute(directory, pukCodeAttribute, userInfo.Name, options);
					}
					else
					{
						pukCode = GetMonoValue(result, pukCodeAttribute);
					}

					if (!String.IsNullOrEmpty(pukCode)) userInfo.PukCode = pukCode;
				}

				if (!String.IsNullOrEmpty(homeAttribute))
				{
					userInfo.HomeFolder = GetMonoValue(result, homeAttribute);
				}


				if (!String.IsNullOrEmpty(pinCodeAttribute))
				{
					string pinCode;
					// The code is derived from the domain seed and the lowercased Name with offset
					// 0. This step must stay after Name is normalised, or the input changes.
					if (pinCodeAttribute == "AUTO" || String.Equals(pinCodeAttribute, "uid", StringComparison.OrdinalIgnoreCase))
					{ // compute a pin code from the directory seed
						var pinCodeAlgorithm = GetUserPinCodeAlgorithm(directory);
						long pinCodeSeed = GetUserPinCodeDomainSeed(directory);
						const long pinCodeOffset = 0L;
						pinCode = pinCodeAlgorithm.GenerateCode(pinCodeSeed, userInfo.Name, pinCodeOffset);
					}
					else if (pinCodeAttribute[0] == '@')
					{ // pin code stored in aliased storage
						pinCode = this.GetAliasedAttribute(directory, pinCodeAttribute, userInfo.Name, options);
					}
					else
					{ // pin code stored in directory ?
						pinCode = GetMonoValue(result, pinCodeAttribute);
					}

					if (!String.IsNullOrEmpty(pinCode)) userInfo.PinCode = pinCode;
				}

				if (Sioux.IsDebug && IsDebugUsers) Sioux.Debug("User infos found! " + userInfo.Name + ", " + userInfo.FullName + ", " + userInfo.EMail);

				return userInfo;
			}
		}

		/// <summary>Retourne le filtre à utiliser pour retrouver les groupes disponibles</summary>
		/// <param name="directory"></param>
		/// <returns></returns>
		protected override string GetGroupsSearchFilter(UserDirectory directory)
		{
			string filter = "(objectClass=" + GetGroupObjectClass(directory) + ")";
			// Groups that carry any mail value are excluded. For a class "group", this gives
			// "(&(objectClass=group)(!mail=*))".
			if (directory.GetBoolean("ldap/ldap-group-exclude-distribution", false)) filter = "(&" + filter + "(!mail=*))";
			return filter;
		}

	}
}
