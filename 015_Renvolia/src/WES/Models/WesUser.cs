/*
 * User view models built from an authentication Token. WesUser takes name, domain, login and
 * culture, optionally trimming the full name and replacing spaces in the login. The detailed
 * classes add email, rights, prices, quota and a home folder. WesDetailedUser keeps the home
 * folder as a raw string only when it parses as an absolute URI, and WesDetailedUserHomeFolder
 * converts such a user into a form whose home folder is split into host and path.
 */
using Renvolia;
using Renvolia.Authentication;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.Profiles;
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Renvolia.WES.Models
{
	[DebuggerDisplay("Domain={" + nameof(Domain) + "}, Login={" + nameof(Login) + "}, FullName={" + nameof(FullName) + "}")]
	public class WesUser
	{
		public WesUser()
		{
		}

		public WesUser([NotNull] Token token, bool sanitizeLogin, int? fullNameMaxLength)
		{
			var fullName = token.FullName;
			// Truncates only when a limit is given and exceeded: a 30-character name with limit 20
			// keeps its first 20 characters, while a null limit keeps the whole name.
			if (!string.IsNullOrEmpty(fullName) && fullNameMaxLength.HasValue && fullName.Length > fullNameMaxLength.Value)
				fullName = fullName.Substring(0, fullNameMaxLength.Value);
			this.FullName = fullName;
			this.Domain = token.Domain;
			this.Login = token.Name;
			if (sanitizeLogin)
			{
				// With sanitizing on, a login such as "first last" becomes "first_last"; other
				// characters are left as they are.
				this.Login = this.Login.Replace(' ', '_');
			}
			this.Culture = token.Culture;
		}

		public string Domain { get; set; }

		public string Login { get; set; }

		public string FullName { get; set; }

		public string Culture { get; set; } // ISO (ex: fr-FR)

		public override string ToString()
			=> $"WesUser[Account='{this.Domain}\\{this.Login}', FullName='{this.FullName}']";
	}

	public class WesDetailedUserBase : WesUser
	{
		public WesDetailedUserBase()
		{
		}

		public WesDetailedUserBase([NotNull] Token token, [NotNull] Persona rights, bool sanitizeLogin, int? fullNameMaxLength)
			: base(token, sanitizeLogin, fullNameMaxLength)
		{
			this.Email = token.EMail;
			// Rights are converted from the Persona by WesHelper; the constructor without a
			// Persona leaves Rights null.
			this.Rights = WesHelper.WesRightsFromPersona(rights);
		}

		public WesDetailedUserBase([NotNull] Token token, bool sanitizeLogin, int? fullNameMaxLength)
			: base(token, sanitizeLogin, fullNameMaxLength)
		{
			this.Email = token.EMail;
		}

		public IDictionary<string, bool> Rights { get; set; }
		public IList<WesPrice> Prices { get; set; }
		public WesQuota Quota { get; set; }
		public string Email { get; set; }
	}

	public class WesDetailedUser : WesDetailedUserBase
	{
		private WesDetailedUser()
		{
		}

		/// <summary>
		/// Both short constructors chain with sanitizeLogin false, so logins keep their spaces
		/// unless a bool overload is used.
		/// </summary>
		public WesDetailedUser([NotNull] Token token, int? fullNameMaxLength) : this(token, false, fullNameMaxLength)
		{
		}

		public WesDetailedUser([NotNull] Token token, Persona rights, int? fullNameMaxLength = null) : this(token, rights, false, fullNameMaxLength)
		{
		}

		public WesDetailedUser([NotNull] Token token, bool sanitizeLogin, int? fullNameMaxLength)
			: base(token, sanitizeLogin, fullNameMaxLength)
		{
			// A home folder that is empty or not an absolute URI is dropped, leaving HomeFolder
			// null.
			if (!string.IsNullOrEmpty(token.HomeFolder) && Uri.TryCreate(token.HomeFolder, UriKind.Absolute, out var _))
			{
				this.HomeFolder = token.HomeFolder;
			}
		}

		public WesDetailedUser(Token token, Persona rights, bool sanitizeLogin, int? fullNameMaxLength)
			: base(token, rights, sanitizeLogin, fullNameMaxLength)
		{
			if (!string.IsNullOrEmpty(token.HomeFolder) && Uri.TryCreate(token.HomeFolder, UriKind.Absolute, out var _))
			{
				this.HomeFolder = token.HomeFolder;
			}
		}

		public string HomeFolder { get; set; }
	}

	public sealed class WesDetailedUserHomeFolder : WesDetailedUserBase
	{
		public static WesDetailedUserHomeFolder FromWesDetailedUser(WesDetailedUser user, string homeFolderSubPath = null)
		{
			// Copies references, so Rights, Prices and Quota are shared with the source user.
			var result = new WesDetailedUserHomeFolder
			{
				Domain = user.Domain,
				Login = user.Login,
				FullName = user.FullName,
				Culture = user.Culture,
				Rights = user.Rights,
				Prices = user.Prices,
				Quota = user.Quota,
				Email = user.Email,
			};
			if (!string.IsNullOrEmpty(user.HomeFolder))
			{
				string fullPath = user.HomeFolder;
				if (!string.IsNullOrEmpty(homeFolderSubPath))
				{
					fullPath = System.IO.Path.Combine(fullPath, homeFolderSubPath);
				}

				if (Uri.TryCreate(fullPath, UriKind.Absolute, out var uri)) // On regarde si c'est une URI valide, mais c'est au client de la parser après.
				{
					var dnsSafeHost = uri.DnsSafeHost;
					var hostIndexInFullPath = fullPath.IndexOf(dnsSafeHost, StringComparison.OrdinalIgnoreCase);
					var endCurrentHostIndex = hostIndexInFullPath + dnsSafeHost.Length;
					if (endCurrentHostIndex < fullPath.Length)
					{
						// Protocol is set to SMB whatever the URI scheme was.
						result.HomeFolder = new WesHomeFolder
						{
							Protocol = WesHomeFolderProtocol.SMB, // When the URI will enable us to do better, we do better
							Hostname = dnsSafeHost,
							FolderPath = fullPath.Substring(endCurrentHostIndex),
						};
					}
				}
			}
			return result;
		}

		public WesHomeFolder HomeFolder { get; set; }
	}

	public sealed class WesHomeFolder
	{
		public WesHomeFolderProtocol Protocol { get; set; }
		public string Hostname { get; set; }
		public string FolderPath { get; set; }
	}
}
