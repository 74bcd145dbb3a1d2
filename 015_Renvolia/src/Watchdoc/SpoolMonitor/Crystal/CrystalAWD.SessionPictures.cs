/*
 * Exposes login, session, picture and payment entry points on one shared Context. Login checks the
 * target instance, fills in the missing mode and culture, authenticates, sets roles on a new Token
 * and registers it; the returned key is what the other methods take as session_id. Session-bound
 * methods call CheckTokenIsValid before GetToken and build their XML between one
 * OpenResponse/CloseResponse pair. Queue, group and server pictures resolve a file through a chain
 * of fallbacks, draw overlays, encode the result and keep the bytes in size-bounded LRU caches
 * keyed by every request parameter. The payment path decodes a key into lines, starts one
 * transaction per line with the first as parent, then commits them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using Renvolia;
using Renvolia.Authentication;
using Renvolia.Collections.Caching;
using Renvolia.Monitoring.Reporting;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Globalization;
using Renvolia.Globalization.Wml;
using Renvolia.Monitoring;
using Renvolia.Monitoring.ExpertSystem;
using Renvolia.Networking;
using Renvolia.Payment.Pmv;
using Renvolia.Serialization;
using Renvolia.Serialization.Xml;
using Renvolia.Threading.Scheduling;
using Renvolia.Tools;
using Renvolia.Watchdoc.Configuration;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Logging;
using Renvolia.Watchdoc.Monitoring;
using Renvolia.Watchdoc.Printing;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Scheduling;
using Renvolia.Watchdoc.Servers;
using Renvolia.Watchdoc.SpoolMonitor.API.OAuth;
using Renvolia.Watchdoc.Statistics;
using Renvolia.Tools.Crystal;
using Renvolia.Web.Mvc.Html;

namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{
	/// <summary>Wrapper class used to export WatchDoc methods</summary>
	public sealed partial class CrystalAWD : MarshalByRefObject, IDisposable // /! marshaled accross .NET appdomains
	{ // /! => sioux session

		/// <summary>
		/// CheckSecurityIsAdmin runs first, so DoAutoConfig only ever receives the admin token it
		/// returns, together with the XML node and the key mode (MEDIUMCRYPTO by default).
		/// </summary>
		private void DoAutoconfig(string session_id, XmlNode node, string pukMode = "MEDIUMCRYPTO")
		{
			// check the session token (has to be admin)
			var token = CheckSecurityIsAdmin(session_id, CrystalProducts.All);
			Context.DoAutoConfig(token, node, pukMode);
		}

		/// <summary>
		/// The error flag on Obsolete makes compiled callers fail, and any late-bound call still
		/// ends in NotSupportedException.
		/// </summary>
		[Obsolete("This feature is not supported anymore.", true)]
		public string PopupLogin(string popup, string queue_id, string name, string domain, string password, string ip, string userAgent)
		{
			throw new NotSupportedException("This feature is not supported anymore.");
		}

		/// <summary>
		/// Passing a null culture makes Login fall back to Context.DefaultCultureCode for "$admin",
		/// or to the web instance's LanguageCode.
		/// </summary>
		[Obsolete("Use Login(..., string culture) instead")]
		public string Login(string instance, string mode, string name, string domain, string password, string station, string printer, string code, string ip, string userAgent)
		{
			return Login(instance, mode, name, domain, password, station, printer, code, ip, userAgent, null);
		}

		/// <summary>
		/// Returns the key of a newly registered Token. Failed authentication surfaces as a plain
		/// Exception that carries the retry-wait text; any other failure goes through ReportError,
		/// with the password and code masked.
		/// </summary>
		public string Login(string instance, string mode, string name, string domain, string password, string station, string printer, string code, string ip, string userAgent, string culture)
		{
			if (string.IsNullOrWhiteSpace(instance)) throw new ArgumentNullException(nameof(instance));

			// The instance id must pass the XML id check before it is used as a dictionary key or
			// written into logs.
			KTL.CheckIsValidXmlId(instance, null);

			// The password is always logged as "<pwd>", and the code is logged as "<code>" only
			// when present, so neither secret reaches the log text.
			if (Sioux.IsInfo) Sioux.Info("Login(" + instance + ", " + mode + ", " + name + ", " + domain + ", <pwd>, " + station + ", " + printer + ", " + (string.IsNullOrEmpty(code) ? "" : "<code>") + ", " + ip + ", " + userAgent + ", " + culture);

			// default parameter based on the instance

			if (instance == "$admin")
			{
				// The admin site has no instance object, so a blank mode becomes FORM and a blank
				// culture becomes the global default.
				if (string.IsNullOrWhiteSpace(mode))
				{
					mode = "FORM";
				}
				if (string.IsNullOrWhiteSpace(culture))
				{
					culture = Context.DefaultCultureCode;
				}
			}
			else
			{
				// Any instance other than "$admin" must exist and be a WebInstance. Its LoginMode
				// and LanguageCode supply the defaults that the caller left blank.
				var instanceObj = Context.Instances[instance];
				if (instanceObj == null)
				{
					throw new InvalidOperationException("Invalid instance specified");
				}
				WebInstance webInstance = instanceObj as WebInstance;
				if (webInstance == null)
				{
					throw new InvalidOperationException("Specified instance is not a valid Web instance");
				}
				if (string.IsNullOrWhiteSpace(mode))
				{
					mode = webInstance.LoginMode.ToUpperInvariant();
				}
				if (string.IsNullOrEmpty(culture))
				{
					culture = webInstance.LanguageCode;
				}
			}
			// Upper-casing makes the later comparisons with "ANONYMOUS", "EXTERNAL" and "SECRET"
			// independent of the caller's casing, so "secret" behaves like "SECRET".
			mode = mode.ToUpperInvariant();

			try
			{
				// When name, password, station, printer and code are all empty, only ANONYMOUS
				// mode goes on, and it produces a token with no authentication at all.
				if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(password) && string.IsNullOrEmpty(station)
						&& string.IsNullOrEmpty(printer) && string.IsNullOrEmpty(code) && mode != "ANONYMOUS")
				{
					throw new SecurityException(
						$"Login or password invalid for {domain}\\{name}: Anonymous access is not allowed");
				}

				// we now need the complete language code to be able to link the token to the appropriate language pack
				// This also avoid null value if the instance has been deleted in the mean time (this can happen
				// while executing autologon). So there is no risk of NullRef exception at this point.
				culture = WmlMessages.MapCodeToCulture(culture);

				// on cree du token
				Token token = Token.Create(culture);
				// The token records which instance it was issued for; the "$admin" checks further
				// down rely on the same instance string.
				token.Instance = instance;

				// gestion de l'adresse IP
				if (ip == "127.0.0.1" || ip == "::1")
				{
					// Loopback callers keep the literal address and are named localhost, with no
					// DNS query.
					token.IP = ip;
					token.DNS = "localhost";
				}
				else
				{
					if (!IPAddressHelpers.IsValidIP(ip))
					{
						// A value that is not an IP address is taken as a host name and resolved
						// first, so the reverse lookup on the next line always receives an
						// address.
						ip = Context.Dns.GetHostIp(ip);
					}
					token.IP = ip;
					token.DNS = Context.Dns.GetHostName(ip);
				}

				// Credentials are checked only when a name is given; a login made only with a
				// station or printer skips this block.
				if (!string.IsNullOrEmpty(name))
				{
					// on controle l'authentification
					if (mode == "EXTERNAL")
					{
						// In EXTERNAL mode the domain selects a directory, and only a directory
						// whose AuthorityId is "AZUREADAUTH" is accepted below.
						UserDirectory directory = Context.Directories.GetDirectory(domain, true);

						if (directory != null)
						{
							string authorityId = directory.AuthorityId;
							// We need to call the personal external login for authenticate the user

							// Azure AD:
							if (authorityId == "AZUREADAUTH")
							{
								// We get informations through Azure AD GraphAPI
								AzureOAuth authClient = new AzureOAuth(Context);
								// In this mode the password parameter carries the access token.
								// The async call is blocked on synchronously because Login itself
								// is synchronous.
								var userInfo = authClient.GetUserInfos(directory, password, CancellationToken.None).GetAwaiter().GetResult();
								if (userInfo.HasFailed())
								{
									if (!userInfo.Error.HasValue)
									{
										throw new SecurityException("Failed to login with the given AccessToken without more details.");
									}
									var error = userInfo.Error.Value;
									throw new SecurityException("Failed to login with the given AccessToken. Error is: [" + error.Code + "]:" + error.Message + ".");
								}
								// The principal name returned by the directory must equal the
								// given name exactly, using ordinal, case-sensitive string
								// inequality.
								if (userInfo.UserPrincipalName != name)
								{
									throw new SecurityException("The given principal name '" + name + "' does not match the one we received: '" + userInfo.UserPrincipalName + "'.");
								}
							}
							else
							{
								throw new SecurityException("The AuthorityId type '" + directory.AuthorityId + "' for directory '" + domain + "' is not supported for external login.");
							}
							// On simule le login comme un login DIRECT_WEB avec juste le nom d'utilisateur
							if (!Context.Authentication.Login(token, LoginOptions.None, name, domain, null))
							{
								// A failure-audit event is written only for the admin site, and
								// only when the token did not record its own error.
								if (!token.ErrorOccured)
								{
									if (instance == "$admin")
									{
										Sioux.EventLog("Login or password invalid for " + domain + "\\" + name + " while connecting to the administration website, from " + ip + " using " + userAgent, EventLogEntryType.FailureAudit);
									}
								}
								// token.Error becomes the inner exception; the SecurityException
								// catch below then rewraps the message.
								throw new SecurityException("Login or password invalid for " + domain + "\\" + name, token.Error);
							}
						}

					}
					else if (!Context.Authentication.Login(token, mode, name, domain, password))
					{
						// Same rule as in the external branch: audit only admin-site failures that
						// have no recorded token error.
						if (!token.ErrorOccured)
						{
							if ( instance == "$admin")
							{
								Sioux.EventLog("Login or password invalid for " + domain + "\\" + name + " while connecting to the administration website, from " + ip + " using " + userAgent, EventLogEntryType.FailureAudit);
							}
						}
						throw new SecurityException("Login or password invalid for " + domain + "\\" + name, token.Error);
					}
				}

				if (!string.IsNullOrEmpty(station))
				{
					// The station is stored in lower case, so later comparisons see one form of
					// the name.
					token.Station = station.ToLowerInvariant();
				}
				if (!string.IsNullOrEmpty(printer))
				{
					// A printer name must match an existing queue; otherwise the login fails as a
					// security error rather than creating a token bound to nothing.
					PrinterQueue queue = Context.GetQueue(printer);
					if (queue == null)
					{
						throw new SecurityException($"The queue '{printer}' does not exist!");
					}
					token.Queue = printer;
				}
				if (mode == "SECRET")
				{
					// In SECRET mode the code becomes the token password, and an absent code
					// becomes an empty string instead of null.
					token.Password = string.IsNullOrEmpty(code) ? String.Empty : code;
				}

				if (instance == "$admin")
				{
					// For the admin site, the "$MAINTENANCE" domain or $ROLE_ADMIN grants admin;
					// otherwise $ROLE_GUEST marks the token anonymous; otherwise neither flag is
					// set. Each admin-site login is then audited as granted or denied.
					if (token.Domain == "$MAINTENANCE" || Context.Filters.CheckRole(token, "$ROLE_ADMIN"))
					{
						token.IsAdmin = true;
					}
					else if (Context.Filters.CheckRole(token, "$ROLE_GUEST"))
					{
						token.IsAnonymous = true;
						token.IsAdmin = false;
					}
					else
					{
						token.IsAnonymous = false;
						token.IsAdmin = false;
					}

					if (token.IsAdmin)
					{
						Sioux.EventLog("Granted admin access to " + token.Account + " (" + token.FullName + "), from " + ip + " using " + userAgent, EventLogEntryType.SuccessAudit);
					}
					else
					{
						Sioux.EventLog("Denied admin access to " + token.Account + " (" + token.FullName + "), from " + ip + " using " + userAgent, EventLogEntryType.FailureAudit);
					}
				}
				else
				{
					// Tokens for web instances are never admin, even when the user holds the admin
					// role; the guest role only sets the anonymous flag.
					token.IsAdmin = false;
					if (Context.Filters.CheckRole(token, "$ROLE_GUEST"))
					{
						token.IsAnonymous = true;
					}
				}

				if (token.IsAdmin)
				{
					// Admin tokens get the admin lease and expire that long from now; for example,
					// a 20-minute lease gives Expires equal to now plus 20 minutes.
					token.LeaseExtension = Context.Authentication.DefaultAdminLeaseTime;
					token.Expires = DateTime.Now + token.LeaseExtension;
				}

				// The key is returned only after registration succeeds; a failure here reaches the
				// generic catch and no key is handed out.
				Context.Authentication.RegisterToken(token);

				return token.Key;
			}
			catch (SecurityException e)
			{
				// The name is lower-cased, with null treated as empty, before the
				// wait-before-retry message is looked up; that message is appended to every
				// rethrown text.
				string msgNewTry = Context.Authentication.GetWaitingNewTryLogin((name ?? string.Empty).ToLower());
				// An authentication issue goes to statistics only when the message starts with
				// "Invalid login or password".
				if (e.Message.StartsWith("Invalid login or password"))
				{
					Context.Statistics.FailureSafeAddAuthenticationIssue(null, FailureCode.SystemError, FailureType.InternalError, "Admin login failed", e.Message + " while connecting to the administration website, from " + ip + " using " + userAgent, name);
				}
				// Messages that already begin with "Login or password invalid for " (ignoring
				// case) only get the wait text appended; any other message is wrapped with
				// domain\name and the IP.
				string message = e.Message.StartsWith("Login or password invalid for ", StringComparison.OrdinalIgnoreCase)
					? e.Message + " " + msgNewTry
					: "Login or password invalid for " + domain + "\\" + name + " from " + ip + ". (" + e.Message + ") " + msgNewTry;
				if (Sioux.IsAudit)
				{
					Sioux.Audit("Login or password invalid for " + domain + "\\" + name + " from " + ip + ". (" + e.Message + ") " + msgNewTry, true);
				}
				if (Sioux.IsWarning)
				{
					Sioux.Warning(message);
				}
				// An exception thrown inside a catch block is not caught by the sibling catch
				// (Exception) below, so it leaves Login as it is, without ReportError.
				throw new Exception(message);
			}
			catch (Exception e)
			{
				// Every other failure is rebuilt into a comma-joined call description; the
				// password shows as "<password>" or empty, and the code as "<code>" or empty.
				throw ReportError(
					"Login," + instance + "," + mode + "," + name + "," + domain +
					(!string.IsNullOrEmpty(password) ? ",<password>," : ",,") + station + "," + printer + "," + (string.IsNullOrEmpty(code) ? "" : "<code>") +
					"," + ip + "," + userAgent + "," + culture, e);
			}
		}

		/// <summary>Déconnexion de l'utilisateur</summary>
		public bool Logoff(string session_id)
		{
			try
			{
				// An empty or "0" session id returns false without contacting Authentication.
				if (string.IsNullOrEmpty(session_id) || session_id == "0")
				{
					if (Sioux.IsDebug) Sioux.Debug("Cannot logoff the ZERO session token!");
					return false;
				}

				if (Sioux.IsInfo) Sioux.Info("Logoff(" + session_id + ")");

				// An unknown key becomes a SecurityException, which the catch turns into a
				// ReportError exception instead of returning false.
				if (!Context.Authentication.Logoff(session_id))
				{
					throw new SecurityException("The session token is invalid");
				}
				return true;
			}
			catch (Exception e)
			{
				throw ReportError(
					"Logoff," + session_id.ToString(), e);
			}
		}

		/// <summary>Retourne les informations de la session en cours</summary>
		public string GetSessionInfo(string session_id)
		{
			try
			{
				if (!CheckTokenIsValid(session_id))
				{
					// Random.Next excludes its upper bound, so the delay before the rejection is
					// 750 to 1250 ms. QueueList rejects without any delay.
					Thread.Sleep(new Random().Next(750, 1251));
					throw new SecurityException("Identifiant de session invalide ou expiré.");
				}

				Token token = GetToken(session_id);

				// OpenResponse and CloseResponse must wrap all session XML written into the same
				// buffer.
				StringBuilder buffer = s_builder.OpenResponse();
				OutputSessionInfo(buffer, token);

				string response = s_builder.CloseResponse(buffer);

				return response;
			}
			catch (Exception e)
			{
				throw ReportError(
					"GetSessionInfo," +session_id.ToString(), e);
			}
		}

		/// <summary>Obtient la liste des files associées à la session en cours</summary>
		public string QueueList(string session_id)
		{
			if (Sioux.IsDebug) Sioux.Debug("QueueList(" + session_id + ")");

			try
			{
				if (!CheckTokenIsValid(session_id))
				{
					throw new SecurityException("Identifiant de session invalide ou expiré.");
				}

				Token token = GetToken(session_id);
				// The language pack comes from the token's culture, so queue text is rendered in
				// the language chosen at Login.
				var languagePack = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture);

				StringBuilder buffer = s_builder.OpenResponse();
				s_builder.WriteLine(buffer, "<awd:queues>", 1);

				// Every queue from EnumPrinterQueues is listed, sorted by name, with all details;
				// this method does not filter them by token.
				foreach (IPrinterQueue queue in SortQueuesBy(Context.EnumPrinterQueues(), "name", "all"))
				{
					Queues.OutputQueueInfo(buffer, queue, true, false, null, languagePack, CrystalQueueDetails.All);
				}

				s_builder.WriteLine(buffer, "</awd:queues>", 1);

				string response = s_builder.CloseResponse(buffer);

				return response;
			}
			catch (Exception e)
			{
				throw ReportError(
					"QueueList," +session_id.ToString(), e);
			}
		}

		#region Images ...

		/// <summary>Renvoie le chemin d'accès à la racine du répertoire contenant les icônes</summary>
		internal string GetImageBasePath()
		{
			// The configured "images-path" (default "./images/") is expanded. Callers join
			// sub-paths to it by plain concatenation, so the value needs a trailing separator.
			return PathEnv.ExpandPath(Context.ConfigGeneral.GetString("images-path", "./images/"));
		}

		/// <summary>Cherche l'image correspondant a un modèle d'imprimante</summary>
		private static string FindModelPicturePath(string basePath, string model)
		{
			// The model becomes a file name only when it contains no slash, backslash or "..", so
			// the direct lookup cannot leave the drivers folder.
			string driversPath = Path.Combine(basePath, "drivers");
			if (model.IndexOf('/') < 0 && model.IndexOf('\\') < 0 && model.IndexOf("..", StringComparison.Ordinal) < 0)
			{
				// on cherche un nom de fichier sur le modèle
				var picture = Path.Combine(driversPath, model + ".png");
				if (File.Exists(picture)) return picture;
			}

			// on applique le filtre pour obtenir un nom de fichier plus propre.
			var list = ListManager.Get("driver-picture");
			if (list != null)
			{
				var match = list.Find(model);
				if (match != null && match.IsMatch && match.Value != null)
				{
					// on remplace le nom du modele
					model = match.Value;
					var picture = Path.Combine(driversPath, model + ".png");
					if (File.Exists(picture)) return picture;
				}
			}
			// Null means neither the direct name nor the mapped name has a picture; the callers
			// then substitute their own defaults.
			return null;
		}

		/// <summary>Cherche l'image correspondant a une file d'imprimante</summary>
		private string FindQueuePicturePath(IPrinterQueue queue)
		{
			if (queue == null) throw new ArgumentNullException("queue");

			// The paths below are built by concatenation, not Path.Combine, so they depend on the
			// separator at the end of the base path.
			string basePath = GetImageBasePath();

			// check if this is an easter day, with special pictures
			if (Context.ConfigGeneral.GetBoolean("disable-easter-eggs", false) || Oem.IsOem)
			{
				// disabled ? skip this test
			}
			else
			{
				// On a few calendar days a special picture is returned, if its file exists. The
				// configuration flag or OEM mode skips the check, and a missing file falls through
				// to the normal lookup.
				var d = DateTime.Now;
				switch (d.Month)
				{
					case 2:
					{
						if (d.Day == 14)
						{ // (va bien) › 14th of february
							var pic = basePath + "drivers/zkkdp56e.bkz"; // Valentine's Printer
							if (File.Exists(pic)) return pic;
						}
						break;
					}
					case 4:
					{
						if (d.Day == 1)
						{ // (va à la pêche) › 1st of april
							var pic = basePath + (queue.Type == QueueType.Remote ? "drivers/zkkdp51o.bkz" :
													queue.IsMfp ? "drivers/zkkdp52o.bkz" : // remote fake printers are also MFP so we need to check before
													"drivers/zkkdp53o.bkz");
							if (File.Exists(pic)) return pic;
						}
						break;
					}
					case 10:
					{
						if (d.Day == 31)
						{
							var pic = basePath + "drivers/zkkdp58r.bkz";
							if (File.Exists(pic)) return pic;
						}
						break;
					}
				}
			}

			// voir si il y a une image propre a la file d'impression?
			var path = basePath + "queues/" + queue.Id + ".png";
			// A picture named after the queue id overrides every model, brand or type picture.
			if (File.Exists(path)) return path;

			// voir si il y a un driver associé ?

			var model = queue.Model;
			// When the driver reports "Device Not Found" (in any case), the configured asset model
			// is used for the lookup instead.
			if (string.Equals( model, "Device Not Found", StringComparison.OrdinalIgnoreCase))
			{
				// On utilise plutôt la descriptionde la file
				model = queue.ConfigNode.GetString("assets/model");
			}

			if (!string.IsNullOrEmpty(model))
			{
				path = FindModelPicturePath(basePath, model);
				if (path != null) return path;
			}

			// voir si il y a un marqueur associé ?

			string brand = queue.Brand;
			if (!string.IsNullOrEmpty(brand))
			{
				// Brand pictures come next after model pictures and before the generic type
				// pictures.
				path = basePath + "vendors/" + queue.Brand + ".png";
				if (File.Exists(path)) return path;
			}

			// sinon on utilise les images génériques en fonction du type de file
			var type = queue is RemoteQueue ? "default_station.png" : queue.IsMfp ? "default_queue_mfp.png" : queue.IsPlotter ? "default_queue_plotter.png" : "default_queue.png";
			// The generic fallback is returned without a File.Exists check; QueuePicture checks
			// existence after resolving the path.
			return basePath + type;
		}

		/// <summary>Cherche l'image correspondant a un groupe de file d'imprimante</summary>
		private string FindQueueGroupPicturePath(PrinterQueueGroup group)
		{
			if (group == null) throw new ArgumentNullException("group");

			string basePath = GetImageBasePath();

			// A group-specific picture takes precedence; otherwise remote groups and all other
			// groups get different defaults.
			string path = Path.Combine(basePath, "groups/", group.Id + ".png");
			if (File.Exists(path)) return path;

			if (group.Type == QueueType.Remote)
			{
				return Path.Combine(basePath, "default_group_remote.png");
			}

			return Path.Combine(basePath, "default_group.png");
		}

		/// <summary>Décode un codec & renvoi le format d'image adéquate</summary>
		private static ImageFormat DecodePictureCodec(string codec)
		{
			// Matching is case-sensitive after null or empty becomes PNG: "JPG" and "image/jpeg"
			// give Jpeg, while "png" in lower case throws ArgumentException.
			if (string.IsNullOrEmpty(codec)) codec = "PNG";
			switch (codec)
			{
				case "image/png":
				case "PNG":
					return ImageFormat.Png;
				case "image/jpeg":
				case "JPG":
				case "JPEG":
					return ImageFormat.Jpeg;
				case "BMP":
					return ImageFormat.Bmp;
				default:
					throw new ArgumentException("Invalid codec specified", "codec");
			}
		}

		/// <summary>Décode un paramètre de taille</summary>
		public static int DecodePictureSize(string size)
		{
			// Named sizes map to fixed widths; any other text must convert to a non-zero integer.
			// For example, "48" gives 48, while "abc" converts to 0 and throws.
			switch (size)
			{
				case "icon":
					return 16;
				case "tiny":
					return 32;
				case "small":
					return 64;
				case "normal":
					return 96;
				case "large":
					return 192;
				case "huge":
					return 256;
				default:
				{
					var width = StringConverters.ToInt32(size, 0);
					if (width == 0)
						throw new ArgumentException("Invalid picture size '" + size + "'. Use 'icon', 'tiny', 'small', 'normal', 'large', 'huge', or specify the width as an integer", "size");
					return width;
				}
			}
		}

		/// <summary>Renvoit l'image associée à une file d'impression</summary>
		/// <param name="session_id">ID de la session utilisateur</param>
		/// <param name="queue_id">ID de la file d'impression</param>
		/// <param name="size">Taille de l'image [icon, tiny, small, normal, large ou huge]</param>
		/// <param name="status">Statut de la file: 'OK', 'INDETERMINATE', 'WARNING'</param>
		/// <param name="warning">Avertissement éventuel à afficher sur l'image</param>
		public byte[] QueuePicture(string session_id, string queue_id, string group_id, string size, string status, string warning, string filters)
		{
			return QueuePicture(session_id, queue_id, group_id, size, status, warning, filters, "PNG");
		}

		/// <summary>
		/// Capacity is 128 &lt;&lt; 20 = 134,217,728 cost units, and each entry costs its byte
		/// length plus 64; for example, a 10,000-byte PNG costs 10,064.
		/// </summary>
		CostAwareLRUCache<string, byte[]> CachedPictures { get; } = new CostAwareLRUCache<string, byte[]>(128 << 20, x => (x?.Length ?? 0) + 64);

		/// <summary>Renvoit l'image associée à une file d'impression</summary>
		/// <param name="session_id">ID de la session utilisateur</param>
		/// <param name="queue_id">ID de la file d'impression</param>
		/// <param name="size">Taille de l'image [icon, tiny, small, normal, large ou huge]</param>
		/// <param name="status">Statut de la file: 'OK', 'INDETERMINATE', 'WARNING'</param>
		/// <param name="warning">Avertissement éventuel à afficher sur l'image</param>
		/// <param name="codec">Type de l'image. 'PNG', 'JPG', 'GIF' ...</param>
		public byte[] QueuePicture(string session_id, string queue_id, string group_id, string size, string status, string warning, string filters, string codec)
		{
			try
			{
				// At least one of queue_id and group_id is required, and queue_id wins when both
				// are given.
				if (string.IsNullOrEmpty(queue_id) && string.IsNullOrEmpty(group_id)) throw new ArgumentNullException("queue_id");
				if (size == null) throw new ArgumentNullException("size");
				if (codec == null) codec = "PNG"; // default is PNG

				// The key joins every rendering parameter with "¤" but not session_id, so all
				// sessions share cached pictures. The cache is checked before the codec is
				// validated.
				string cacheKey = queue_id+"¤"+group_id+"¤"+size+"¤"+status+"¤"+warning+"¤"+filters+"¤"+codec;
				byte[] data;
				if (CachedPictures.TryGetValue(cacheKey, out data))
				{
					return data;
				}

				ImageFormat format = DecodePictureCodec(codec);

				string path = null;
				if (!string.IsNullOrEmpty(queue_id))
				{
					var queue = Context.GetQueue(queue_id);
					if (queue == null)
					{
						// An unknown queue id gets a "not found" picture instead of an error.
						path = Path.Combine(GetImageBasePath(), "default_queue_notfound.png");
					}
					else
					{
						path = FindQueuePicturePath(queue);
					}
				}
				else if (group_id.StartsWith("*", StringComparison.Ordinal))
				{
					// A group id starting with "*" carries a model name after the star; for
					// example, "*M" looks up drivers/M.png, with default_queue.png as the
					// fallback.
					path = FindModelPicturePath(GetImageBasePath(), group_id.Substring(1));
					if (path == null)
					{
						path = Path.Combine(GetImageBasePath(), "default_queue.png");
					}
				}
				else
				{
					var group = Context.GetGroup(group_id);
					if (group == null)
					{
						path = Path.Combine(GetImageBasePath(), "default_group_notfound.png");
					}
					else
					{
						path = FindQueueGroupPicturePath(group);
					}
				}

				// This check covers fallback paths such as the generic or "not found" pictures,
				// which were built without verifying the file.
				if (!File.Exists(path)) throw new InvalidOperationException("The picture for queue '" + queue_id + "' is missing on the server");

				// The switch repeats DecodePictureSize's mapping. Its default of 32 is always
				// replaced, either by a named case or by the parsed integer.
				int width = 32;
				switch (size)
				{
					case "icon":
						width = 16;
						break;
					case "tiny":
						width = 32;
						break;
					case "small":
						width = 64;
						break;
					case "normal":
						width = 96;
						break;
					case "large":
						width = 192;
						break;
					case "huge":
						width = 256;
						break;
					default:
						{
							int test = StringConverters.ToInt32(size, 0);
							if (test == 0)
								throw new ArgumentException("Invalid picture size '" + size + "'. Use 'icon', 'tiny', 'small', 'normal', 'large', 'huge', or specify the width as an integer", "size");
							width = test;
							break;
						}
				}

				// A null payload means no filters; the code tests payload != null before each
				// filter step.
				var payload = PreviewParams.ParseFilters(filters);

				int maxWidth = width;
				// The output is always square, maxWidth by width, and a side above 20000 pixels is
				// refused before any bitmap is created.
				if (maxWidth > 20000) throw new InvalidOperationException($"Cannot render a picture of size {maxWidth}x{width} because it would exceed the maximum allowed memory size.");

				try
				{
					// GDI+ reports unreadable or invalid image data as ArgumentException, which
					// the catches below turn into InvalidOperationException.
					using (Image image = new Bitmap(path))
					{
						if (!string.IsNullOrEmpty(status))
						{
							// Status is lower-cased, and "ready" (in any case) is cleared, so no
							// status overlay is drawn for it.
							status = status.ToLowerInvariant();
							if (status == "ready")
							{ // just ignore the status ...
								status = null;
							}
						}

						// si la taille est bonne, pas besoin de redimensionner
						if (image.Width == maxWidth && image.Height == width)
						{
							// dessin du status
							if (!string.IsNullOrEmpty(status))
							{
								// When the file already has the requested size, the overlays are
								// drawn directly on the loaded bitmap without copying it.
								GraphHelper.RenderSTATUS(image, status);
							}
							// dessin du warning
							if (!string.IsNullOrEmpty(warning))
							{
								GraphHelper.RenderWARNING(image, warning);
							}
							// ajout de la license
							if (Context.License?.IsDemoVersion ?? false)
							{
								GraphHelper.RenderDEMO(image);
							}

							// ProcessImageFilters may return a new image; only a distinct result
							// is disposed here, and the using block disposes the original.
							var imageFiltered = image;
							if (payload != null)
							{
								imageFiltered = PreviewParams.ProcessImageFilters(imageFiltered, payload);
							}

							// conversion et copie vers la sortie
							using var ms = new MemoryStream(128 * 1024);
							imageFiltered.Save(ms, format);

							if (!ReferenceEquals(image, imageFiltered))
							{
								imageFiltered.Dispose();
							}
							var buf = ms.ToArray();
							// Only results under 1,000,000 bytes are cached, so one large
							// rendering cannot fill the cache.
							if (buf.Length < 1000000) CachedPictures[cacheKey] = buf;
							return buf;

						}
						else
						{
							// redimensionnement
							using (Bitmap clone = new Bitmap(maxWidth, width))
							{
								// The source is drawn at width by width on a white background with
								// bicubic interpolation, so a non-square source is stretched to
								// fit.
								using (Graphics gfx = Graphics.FromImage(clone))
								{
									gfx.Clear(Color.White);
									gfx.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
									gfx.DrawImage(image, 0, 0, width, width);

									// dessin du status
									if (!string.IsNullOrEmpty(status))
									{
										GraphHelper.RenderSTATUS(clone, status);
									}
									// dessin du warning
									if (!string.IsNullOrEmpty(warning))
									{
										GraphHelper.RenderWARNING(clone, warning);
									}
									// ajout de la license
									if (Context.License?.IsDemoVersion ?? false)
									{
										GraphHelper.RenderDEMO(clone);
									}

									Image imageFiltered = clone;
									if (payload != null)
									{
										imageFiltered = PreviewParams.ProcessImageFilters(imageFiltered, payload);
									}

									using var ms = new MemoryStream(128 * 1024);
									imageFiltered.Save(ms, format);

									// The same disposal rule applies: the clone belongs to its
									// using block, and a separate filtered image is disposed here.
									if (!ReferenceEquals(clone, imageFiltered))
									{
										imageFiltered.Dispose();
									}
									var buf = ms.ToArray();

									if (buf.Length < 1000000) CachedPictures[cacheKey] = buf;
									return buf;
								}
							}
						}
						


					}
				}
				catch (FileNotFoundException e)
				{
					// Each read failure is logged with the real path, and the exception rethrown
					// names only the queue id.
					Sioux.Warning("Failed to read '" + path + "' for queue " + queue_id, e);
					throw new FileNotFoundException("The picture for queue '" + queue_id + "' is missing on the server");
				}
				catch (UnauthorizedAccessException e)
				{
					Sioux.Warning("Failed to read '" + path + "' for queue " + queue_id, e);
					throw new InvalidOperationException("The service does not have sufficient rights to read the picture for queue '" + queue_id + "'");
				}
				catch (IOException e)
				{
					Sioux.Warning("Failed to read '" + path + "' for queue " + queue_id, e);
					throw new IOException("An IO error occurred while reading the picture for queue '" + queue_id + "'");
				}
				catch (ArgumentException e)
				{
					Sioux.Warning("Failed to read '" + path + "' for queue " + queue_id, e);
					throw new InvalidOperationException("An error occurred while reading the picture for queue '" + queue_id + "'");
				}
			}
			catch (Exception e)
			{
				// Everything is logged with its parameters and rethrown unchanged; throw without
				// an argument keeps the original stack trace.
				Sioux.Error("QueuePicture(" + session_id + "," + queue_id + "," + group_id + "," + size + "," + status + "," + warning + "," + filters + ") failed", e);
				throw;
			}
		}

		public byte[] ServerPicture(string session_id, string server_id, string size, string status, string warning, string filters)
		{
			// The picture does not depend on the arguments except size. It is an identicon seeded
			// from the local server's Guid hash XOR the hash of its Id, where a null Id
			// contributes 0.
			var server = Context.Server;
			if (server == null) throw new InvalidOperationException("Server Not Available");

			int hashCode = server.Guid.GetHashCode();
			// Ajoute le Site au hashcode
			hashCode = hashCode ^ (server.Id == null ? 0 : server.Id.GetHashCode());
			return Identicon(hashCode.ToString(), "identicon", DecodePictureSize(size), "PNG");
		}

		/// <summary>
		/// Capacity is 32 &lt;&lt; 20 = 33,554,432 cost units, with the same cost rule of byte
		/// length plus 64.
		/// </summary>
		CostAwareLRUCache<string, byte[]> CachedIdenticons { get; } = new CostAwareLRUCache<string, byte[]>(32 << 20, x => (x?.Length ?? 0) + 64);

		/// <summary>Generates a new Identicon from an hashcode</summary>
		/// <param name="hashCode">Hashcode représentatif de l'objet</param>
		public byte[] Identicon(string hashCode, string mode, int size, string codec)
		{
			try
			{
				// Sizes below 8 pixels are rejected before the cache lookup, so they are never
				// cached.
				if (size < 8) throw new ArgumentException("Size must be at least 8px");

				// A null codec adds nothing to the key, while DecodePictureCodec treats it as PNG,
				// so "PNG" and null produce separate entries with the same bytes.
				string cacheKey = hashCode + "¤" + mode + "¤" + size + "¤" + codec;
				byte[] data;
				if (CachedIdenticons.TryGetValue(cacheKey, out data))
				{
					// from cache
					return data;
				}

				ImageFormat format = DecodePictureCodec(codec);
				if (string.IsNullOrWhiteSpace(mode))
				{
					mode = "identicon";
				}
				if (mode != "identicon")
				{
					throw new NotSupportedException("Mode not supported");
				}
				// A value that converts to 0 is rejected. The later cast to UInt32 keeps the low
				// 32 bits, so a parsed -5 seeds the renderer with 4294967291.
				Int64 hash = StringConverters.ToInt64(hashCode);
				if (hash == 0)
					throw new ArgumentException("Invalid identicon");
				byte[] result;
				using (Bitmap canvas = IdenticonHelper.SmallRenderer.Render((UInt32)hash, size, PixelFormat.Undefined))
				{
					// The stream's initial capacity is 8 KB for sizes under 40 pixels and 64 KB
					// otherwise; the stream still grows past either.
					using (MemoryStream ms = new MemoryStream(size < 40 ? 8 * 1024 : 64 * 1024))
					{
						canvas.Save(ms, format);
						result = ms.ToArray();
					}
				}
				// do not cache too large images
				if (result.Length < 1000000) CachedIdenticons[cacheKey] = result;
				return result;
			}
			catch (Exception e)
			{
				Sioux.Error($"Identicon({hashCode},{mode},{size}) failed", e);
				throw;
			}

		}

		/// <summary>Renvoit l'image associée a un utilisateur</summary>
		/// <param name="session_id">ID de la session utilisateur</param>
		/// <param name="userAccount">Compte de l'utilisateur</param>
		/// <param name="userFullName">Nom complet de l'utilisateur (facultatif)</param>
		/// <param name="usage">User picture usage (avatar)</param>
		public byte[] UserPicture(string session_id, string userAccount, string userFullName, string usage)
		{
			try
			{
				// Only the account is required; userFullName and usage are passed on to the
				// generator as given.
				Contract.NotNull(userAccount, nameof(userAccount));

				Sioux.Profile("UserPicture(" + userAccount + ", " + userFullName + ", "+usage+") Start GenerateIdenticon");
				// The generator returns text, and the method returns its UTF-8 bytes rather than
				// an encoded bitmap.
				return Encoding.UTF8.GetBytes(Context.IdenticonGenerator.GenerateIdenticon(userFullName, userAccount, usage));
			}
			catch (Exception e)
			{
				Sioux.Error("UserPicture(" + userAccount + ", " + userFullName + ", " + usage + ") Failed", e);
				throw;
			}
		}

		// ----------------------------------------------------------------------
		// Gestion des jobs
		//
		public string JobList(string session_id, string filter_queue, int start, int count, string sort)
		{
			// Paging (start, count) and sorting are handled entirely by Jobs.List.
			return Jobs.List(session_id, filter_queue, start, count, sort);
		}

		#endregion

		public void PMVRegisterTransaction(string session_id, string key, string to)
		{
			try
			{
				// The session is validated first. Transactions are then started as transfers and
				// committed only when at least one was created.
				if (!CheckTokenIsValid(session_id))
				{
					throw new SecurityException("Identifiant de session invalide ou expiré.");
				}

				var token = GetToken(session_id);
				var tids = PaymentStartTransactions(token, key, to, TransactionOperationCode.Transfert);
				if (tids != null && tids.Count > 0)
				{
					PaymentCommitTransactions(tids);
				}
			}
			catch (Exception e)
			{
				throw ReportError("PMVRegisterTransaction," + session_id.ToString() + "," + key + "," + to, e);
			}
		}

		#region Gestion du PMV ...

		/// <summary>
		/// A failure to decode the key is rethrown as SecurityException with the decoder's message
		/// appended.
		/// </summary>
		internal IList<IPaymentTransaction> PaymentStartTransactions(Token token, string key, string to, TransactionOperationCode code)
		{
			string text = null;

			try
			{
				text = Bank.DecodePaymentKey(key);
			}
			catch (Exception e)
			{
				throw new SecurityException("The payment key is invalid! " + e.Message);
			}

			List<IPaymentTransaction> tids = new List<IPaymentTransaction>();
			IPaymentTransaction first = null;

			// When statistics are not ready or are read-only, an empty list is returned and
			// nothing is recorded, so the caller then commits nothing.
			if (Context.Statistics.IsReady && !Context.Statistics.IsReadOnly)
			{
				// [file|owner|code|amount|balance[#file|owner|code|amount|balance]]
				// start each transaction
				var lines = text.Split('#');
				foreach (string line in lines)
				{
					// Each line must yield at least five fields, indexed 0 to 4: file, owner,
					// code, amount and balance.
					string[] fields = line.Split('|');

					// The amount is made positive and added to the balance; for example, an amount
					// of -2.5 with a balance of 10 gives amount 2.5 and after 12.5.
					double amount = StringConverters.ToDouble(fields[3]);
					if (amount < 0)
						amount = -amount;

					double before = StringConverters.ToDouble(fields[4]);
					double after = before + amount;

					IPaymentTransaction tid = Context.Statistics.TransactionStart(
						token.Domain, token.Name, token.FullName,
						fields[1], fields[2], amount, before, after,
						to,
						code, token.IP, fields[0]);

					// The first transaction becomes the parent of every later one from the same
					// key.
					if (first == null) first = tid;
					else tid.SetParent(first);

					tids.Add(tid);
				}
			}

			return tids;
		}

		internal static IPaymentTransaction PaymentFirstTransactionId(IList<IPaymentTransaction> tids)
		{
			// Returns null for a null or empty list, otherwise the parent transaction at index 0.
			if (tids == null || tids.Count == 0)
			{
				return null;
			}

			return tids[0];
		}

		internal void PaymentCommitTransactions(IList<IPaymentTransaction> tids)
		{
			// Commits happen only while statistics are ready, and null entries are skipped;
			// read-only mode is not checked here.
			if (Context.Statistics.IsReady)
			{
				foreach (IPaymentTransaction transaction in tids)
				{
					if (transaction != null)
					{
						transaction.Commit();
					}
				}
			}
		}

		#endregion

	}
}
