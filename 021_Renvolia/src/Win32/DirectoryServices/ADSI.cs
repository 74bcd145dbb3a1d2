using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Runtime.InteropServices;

namespace Renvolia.Win32.DirectoryServices
{

	/// <summary>Accounts of the Windows domain (or of this machine), through the WinNT provider of ADSI</summary>
	public static class ADSI
	{

		/// <summary>NetBIOS name of the domain of the current account</summary>
		public static string DomainNetbiosName => Environment.UserDomainName;

		/// <summary>Distinguished name of the domain's root (ex: "DC=corp,DC=example"), or null outside of a domain</summary>
		public static string DomainBaseDN
		{
			get
			{
				try
				{
					using (var root = new DirectoryEntry("LDAP://RootDSE"))
					{
						return root.Properties["defaultNamingContext"].Value as string;
					}
				}
				catch (COMException)
				{
					return null;
				}
			}
		}

		/// <summary>ADsPath of a user (ex: "WinNT://CORP/jdoe")</summary>
		public static string GetUserADSPath(string user, string domain) => "WinNT://" + domain + "/" + user;

		/// <summary>ADsPath of a group (ex: "WinNT://CORP/Printers")</summary>
		public static string GetGroupADSPath(string group, string domain) => "WinNT://" + domain + "/" + group;

		/// <summary>True if the object at adsPath exists, and can be read with these credentials (the current account's when login is null)</summary>
		public static bool UserExists(string adsPath, string login, string password)
		{
			try
			{
				using (var entry = new DirectoryEntry(adsPath, login, password))
				{
					entry.RefreshCache();
					return true;
				}
			}
			catch (COMException)
			{
				return false;
			}
		}

		/// <summary>Checks the password of an account of the domain (or of this machine, when domain is its name)</summary>
		public static bool CheckUserPassword(string user, string domain, string password)
		{
			var type = string.Equals(domain, Environment.MachineName, StringComparison.OrdinalIgnoreCase) ? ContextType.Machine : ContextType.Domain;
			using (var context = new PrincipalContext(type, domain))
			{
				return context.ValidateCredentials(user, password);
			}
		}

		/// <summary>Reads the account at adsPath (ex: "WinNT://CORP/jdoe,user")</summary>
		public static UserDetails GetInfos(string adsPath, string login, string password)
		{
			using (var entry = new DirectoryEntry(adsPath, login, password))
			{
				var groups = new List<string>();
				foreach (var group in (IEnumerable) entry.Invoke("Groups"))
				{
					using (var groupEntry = new DirectoryEntry(group))
					{
						groups.Add(groupEntry.Name);
					}
				}

				// "WinNT://DOMAIN/user,user": the domain is the part before the name
				var path = entry.Path.Substring(entry.Path.IndexOf("//", StringComparison.Ordinal) + 2);
				return new UserDetails
				{
					Name = entry.Name,
					Domain = path.Substring(0, Math.Max(path.IndexOf('/'), 0)),
					FullName = entry.Properties["FullName"].Value as string,
					HomeDirectory = entry.Properties["HomeDirectory"].Value as string,
					Groups = groups.ToArray(),
				};
			}
		}

	}

}
