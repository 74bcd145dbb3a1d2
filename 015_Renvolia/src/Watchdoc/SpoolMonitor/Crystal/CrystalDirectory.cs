/*
 * Serves the administration and self-service calls for user directories. Each public method takes
 * a session id and resolves it to a Token. Admin calls do this through
 * CrystalAWD.CheckSecurityIsAdmin; card and code calls use the authentication service. The method
 * then acts on Context.Directories or the configuration and either returns nothing or returns an
 * XML response built in a StringBuilder between s_builder.OpenResponse and CloseResponse. Failures
 * in the public methods other than UserExist and TestUser are passed to CrystalAWD.ReportError
 * with the method name and arguments, and the result is thrown. The Output helpers append shared
 * XML fragments for directories, users and self-registered cards. TestUser performs a live login
 * and writes the result, optionally with groups, roles, PMV accounts and job counts fetched from
 * cluster peers by GetRemoteJobsFromServer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml;
using System.Threading;
using System.Threading.Tasks;
using Renvolia;
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Globalization.Wml;
using Renvolia.Payment.Pmv;
using Renvolia.Security;
using Renvolia.Serialization.Json;
using Renvolia.Serialization.Xml;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;
using Renvolia.Watchdoc;
using Renvolia.Watchdoc.Authentication;
using Renvolia.Watchdoc.Filters;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Servers;
using Renvolia.Watchdoc.SpoolMonitor.WES.Scan;
using Renvolia.Web;
using Renvolia.Web.Client;

namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{
	/// <summary>
	/// Front end over Context.Directories for the Crystal web calls; it keeps the CrystalAWD it was
	/// built from and that instance's context, and holds no other per-instance state.
	/// </summary>
	public class CrystalDirectory
	{
		/// <summary>
		/// Log sink shared by all instances; most calls test a level flag such as IsInfo or
		/// IsVerbose before formatting a message, so the string is only built when that level is
		/// on.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WEB", nameof(CrystalDirectory));
		/// <summary>
		/// Writer taken once from CrystalAWD.Builder; every XML fragment in this class goes through
		/// it, and the integer argument of Write and WriteLine is the indent depth of the line.
		/// </summary>
		private static readonly CrystalXmlWriter s_builder = CrystalAWD.Builder;

		/// <summary>
		/// Context is read from the CrystalAWD once here and stored in a get-only property, so this
		/// instance keeps the context it was built with.
		/// </summary>
		public CrystalDirectory(CrystalAWD crystal)
		{
			Crystal = crystal;
			Context = crystal.Context;
		}

		public CrystalAWD Crystal { get; }

		public WatchdocContext Context { get; }

		#region GetCreateInfo

		/// <summary>
		/// Builds the response for a create-directory form: an empty directory element followed by
		/// roles, the extended directory list, server, session and license info for the calling
		/// admin.
		/// </summary>
		public string GetCreateInfo(string sessionId)
		{
			try
			{
				// The returned token identifies the caller in the log line and in the role and
				// session sections written below.
				Token token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);

				if (Sioux.IsInfo) Sioux.Info(string.Format("CrystalDirectory.GetCreateInfo() by {0}", token));

				var sb = s_builder.OpenResponse();

				// response

				sb.Append("<directory/>");

				// informations complementaires

				Crystal.OutputRolesInfo(sb, token);
				// Passing true requests the extended per-directory attributes, that is request
				// counters and breaker state, for every directory.
				OutputListDirectoriesInfo(sb, true);
				Crystal.OutputServerInfo(sb, false);
				Crystal.OutputSessionInfo(sb, token);
				Crystal.OutputLicenseInfo(sb, false);

				string response = s_builder.CloseResponse(sb);
				return response;
			}
			catch (Exception e)
			{
				// ReportError returns the exception to throw; the context string names the method
				// and, in the other methods, the arguments involved.
				throw CrystalAWD.ReportError("CrystalDirectory.GetCreateInfo", e);
			}
		}

		#endregion

		#region Create

		/// <summary>
		/// Creates a directory with the given id from the caller's XML; what is checked and stored
		/// is decided by Context.Directories.Create, which also receives the admin token.
		/// </summary>
		public void Create(string sessionId, string id, string xml)
		{
			try
			{
				Token token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);

				if (Sioux.IsInfo) Sioux.Info(string.Format("CrystalDirectory.Create({0}) by {1}", id, token));

				Context.Directories.Create(token, id, xml);
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalDirectory.Create," + id, e);
			}
		}

		#endregion

		#region GetInfo

		/// <summary>
		/// Returns the stored configuration node of one directory, followed by the same context
		/// sections as GetCreateInfo.
		/// </summary>
		public string GetInfo(string sessionId, string directory)
		{
			try
			{
				Token token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (Sioux.IsVerbose) Sioux.Verbose(string.Format("CrystalDirectory.GetInfo({0}) by {1}", directory, token));

				// A null lookup result is reported as an ArgumentException naming the directory
				// parameter.
				UserDirectory dir = Context.Directories[directory];
				if (dir == null)
				{
					throw new ArgumentException("User Directory '" + directory + "' does not exist", nameof(directory));
				}

				// A directory that exists but has no readable configuration node is reported
				// separately from an unknown id.
				XmlNode node = dir.ConfigNode.Node;
				if (node == null)
				{
					throw new InvalidOperationException("Cannot read the configuration of User Directory '" + directory + "' !");
				}

				StringBuilder sb = s_builder.OpenResponse();

				// Only the tool account receives the raw node; any other admin receives the node
				// returned by GetDescendantsPasswordCensoredNode. The same choice is repeated
				// wherever a directory's configuration is written out in this class.
				sb.Append((token.Account == SystemAuthority.ToolAccount ? node : Context.SecureConfig.GetDescendantsPasswordCensoredNode(node)).OuterXml);

				Crystal.OutputRolesInfo(sb, token);
				OutputListDirectoriesInfo(sb, true);
				Crystal.OutputServerInfo(sb, false);
				Crystal.OutputSessionInfo(sb, token);
				Crystal.OutputLicenseInfo(sb, false);

				string result = s_builder.CloseResponse(sb);
				return result;
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalDirectory.GetInfo," + directory, e);
			}
		}

		#endregion

		#region UpdateInfo

		/// <summary>
		/// Replaces a directory's configuration with the caller's XML and bumps its version, then
		/// tells the directory manager, notifies listeners and audits the change. The steps run in
		/// this order, and a failure at any step skips all later ones.
		/// </summary>
		public void UpdateInfo(string sessionId, string directory, string xml)
		{
			try
			{
				Token token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (Sioux.IsInfo) Sioux.Info(string.Format("CrystalDirectory.UpdateInfo({0}) by {1}", directory, token));

				UserDirectory dir = Context.Directories[directory];
				if (dir == null)
				{
					throw new ArgumentException("User Directory '" + directory + "' is unknown", nameof(directory));
				}

				// ajoute le mot de passe non crypté à la place du champ vide! (pour les Users de types Specialty)
				var sNewXml = new XmlDocument();
				// LoadXml throws on malformed input, which ends in ReportError; a document that
				// parses but has no root element is rejected just below.
				sNewXml.LoadXml(xml);
				if (sNewXml.DocumentElement == null)
				{
					throw new ArgumentException("Empty XML configuration");
				}

				// Runs on the parsed root before it is serialised, so whatever it writes into
				// password nodes is what SetConfig stores.
				Context.SecureConfig.UpdateXmlNodeWithPasswordEncryptedValue(sNewXml.DocumentElement);

				// The new version is the current one plus one, so 7 becomes 8. Local and UTC
				// timestamps are both set to now, and a fresh GUID becomes the etag, so every
				// update yields a new etag even when the XML is unchanged.
				dir.SetConfig(
					sNewXml.DocumentElement.OuterXml,
					dir.ItemVersion + 1L,
					null,
					DateTime.Now,
					DateTime.UtcNow,
					etag: Guid.NewGuid().ToString()
				);
				// OnDirectoryUpdate receives the changed instance before NotifyConfigChange is
				// raised, and the audit entry is only written when both complete without throwing.
				Context.Directories.OnDirectoryUpdate(dir);

				Context.Directories.NotifyConfigChange();

				Context.AuditConfigChanged("Configuration of User Directory '" + dir.Id + "' (" + dir.AuthorityId + ") changed", token);
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalDirectory.UpdateInfo," + directory, e);
			}
		}

		#endregion

		#region Reset

		/// <summary>
		/// Resets one existing directory by calling its Reset with false; unknown ids fail before
		/// anything is touched.
		/// </summary>
		public void Reset(string sessionId, string directory)
		{
			try
			{
				Token token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (Sioux.IsInfo) Sioux.Info(string.Format("CrystalDirectory.Reset({0}) by {1}", directory, token));

				UserDirectory dir = Context.Directories[directory];
				if (dir == null)
				{
					throw new ArgumentException("User Directory '" + directory + "' does not exist", nameof(directory));
				}

				dir.Reset(false);
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalDirectory.Reset," + directory, e);
			}
		}

		#endregion

		#region ResetUserCache

		/// <summary>
		/// Clears the cached entry for one user. For a directory whose authority id is METAAUTH,
		/// each sub-directory from MetaAuthority.GetSubDirectories is cleared first, then the meta
		/// directory itself.
		/// </summary>
		public void ResetUserCache(string sessionId, string directory, string user)
		{
			try
			{
				Token token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (Sioux.IsInfo) Sioux.Info(string.Format("CrystalDirectory.ResetUserCache({0}, {1}) by {2}", directory, user, token));

				UserDirectory dir = Context.Directories[directory];
				if (dir == null)
				{
					throw new ArgumentException("User Directory '" + directory + "' does not exist", nameof(directory));
				}

				// The authority id comparison is exact and case-sensitive.
				if (dir.Authority.Id == "METAAUTH")
				{ // directory is of type Meta
					List<UserDirectory> dirs = MetaAuthority.GetSubDirectories(dir);
					foreach (UserDirectory d in dirs)
					{
						d.ResetUserCache(user);
					}
				}

				dir.ResetUserCache(user);
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalDirectory.ResetUserCache," + directory + "," + user, e);
			}
		}

		#endregion

		#region GetDefault

		/// <summary>
		/// Returns the default directory id as stored, after the admin check, with no XML wrapping.
		/// </summary>
		public string GetDefault(string sessionId)
		{
			try
			{
				Token token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (Sioux.IsInfo) Sioux.Info(string.Format("CrystalDirectory.GetDefault() by {0}", token));

				string directory = Context.Directories.DefaultDirectory;

				return directory;
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalDirectory.GetDefault", e);
			}
		}

		#endregion

		#region SetDefault

		/// <summary>
		/// The product family is checked again after the admin check, then the change is delegated
		/// with the caller's token.
		/// </summary>
		public void SetDefault(string sessionId, string directory)
		{
			try
			{
				Token token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (Sioux.IsInfo) Sioux.Info(string.Format("CrystalDirectory.SetDefault({0}) by {1}", directory, token));

				Context.CheckProductFamily(CrystalProducts.All);
				Context.Directories.SetDefaultDirectory(token, directory);
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalDirectory.SetDefault," + directory, e);
			}
		}

		#endregion

		#region Delete

		/// <summary>
		/// Removes a directory. It checks the id and finds the directory's configuration node, and
		/// clears the default if it pointed to this directory. It then informs the directory
		/// manager and the authentication service, removes the node, saves, notifies listeners and
		/// audits.
		/// </summary>
		public void Delete(string sessionId, string directory)
		{
			try
			{
				Token token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (Sioux.IsInfo) Sioux.Info(string.Format("CrystalDirectory.Delete({0}) by {1}", directory, token));

				// The id is checked with KTL.CheckIsValidXmlId before it is placed inside the
				// XPath expression on the next line.
				KTL.CheckIsValidXmlId(directory, null);

				// Existence is decided by the configuration node under directories/directory whose
				// id attribute equals the given id.
				XmlNode node = Renvolia.Configuration.Config.SelectSingleNode("directories/directory[@id='" + directory + "']");
				if (node == null)
				{
					throw new ArgumentException("User Directory '" + directory + "' does not exist.", nameof(directory));
				}

				if (directory == Context.Directories.DefaultDirectory)
				{ // on en profite pour le virer du nom de l'annuaire par default
					// Clearing default-directory to an empty string happens before the node
					// removal, so both changes are written by the single Save below.
					Renvolia.Configuration.Config.SetString("directories/default-directory", "");
				}

				// Runtime state in the directory manager and authentication service is dropped
				// before the configuration node is removed and saved.
				Context.Directories.OnDirectoryDelete(directory);
				Context.Authentication.RemoveDirectory(directory);

				// A node without a parent is left in place, but Save, the notification and the
				// audit still run.
				node.ParentNode?.RemoveChild(node);
				Renvolia.Configuration.Config.Save();

				Context.Directories.NotifyConfigChange();

				Context.AuditConfigChanged("User Directory '" + directory + "' deleted", token);
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalDirectory.Delete," + directory, e);
			}
		}

		#endregion

		#region UserExist

		/// <summary>
		/// Tests a login against a directory for an admin and returns the search result XML. It has
		/// no ReportError wrapper, so exceptions leave as thrown. A failed lookup shows only as an
		/// error attribute in the XML.
		/// </summary>
		public string UserExist(string sessionId, string directory, string login, string culture)
		{
			// A null or empty login is rejected before the session is checked.
			Contract.NotNullOrEmpty(login);

			Token token;
			token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);

			if (Sioux.IsDebug) Sioux.Debug(string.Format("CrystalDirectory.ListGroups({0},{1}) by {2}", directory, login, token));
			culture = token.Culture;
			
			if (token == null)
			{
				throw new UnauthorizedAccessException("Unable to retrieve the current user session");
			}
			StringBuilder sb = s_builder.OpenResponse();

			Exception error = null;
			// Extended output is requested, and secrets are shown only when
			// RolesIsAdminVisualisationUserPrivacy allows it for this admin.
			TestUser(sb, culture, directory, login, true, Crystal.RolesIsAdminVisualisationUserPrivacy(token), out error);

			return s_builder.CloseResponse(sb);
		}
		#endregion //UserExist
		#region ListGroups

		/// <summary>
		/// Returns every directory with its configuration; an empty directory means the default
		/// one. The selected directory, or each one when directory is "*", is also tested. Without
		/// a login its groups are listed; with a login the user search result and any search error
		/// are written instead.
		/// </summary>
		public string ListGroups(string sessionId, string directory, string login)
		{
			try
			{
				Token token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (Sioux.IsDebug) Sioux.Debug(string.Format("CrystalDirectory.ListGroups({0},{1}) by {2}", directory, login, token));

				if (string.IsNullOrEmpty(directory))
				{
					directory = Context.Directories.DefaultDirectory;
				}

				// "*" is kept as a wildcard with dir left null; any other value that GetDirectory
				// does not resolve fails here.
				UserDirectory dir = directory == "*" ? null : Context.Directories.GetDirectory(directory, false);
				if (dir == null && directory != "*")
				{
					throw new ArgumentException("User Directory '" + directory + "' does not exist.", nameof(directory));
				}

				var languagePack = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false);

				var sb = s_builder.OpenResponse();

				Crystal.OutputRolesInfo(sb, token);
				Crystal.OutputServerInfo(sb, false);
				Crystal.OutputLicenseInfo(sb, false);

				// testUserError stops the per-directory Test call below once the user search has
				// failed, so a failed search is not followed by a connection test.
				bool testUserError = false;
				Exception testUserException = null;
				if (!string.IsNullOrEmpty(login))
				{
					// Filters and PMV rules are written only when a login is given, ahead of the
					// search result that lists the user's roles and PMV accounts.
					Crystal.Filters.OutputListFiltersInfo(sb, false, true, false, false, false, languagePack, false);
					Crystal.OutputPmvRulesInfo(sb, false, languagePack);

					// TestUser writes its own awd:search element into sb and reports a non-fatal
					// failure through testUserException instead of throwing.
					TestUser(sb, token.Culture, directory, login, true, Crystal.RolesIsAdminVisualisationUserPrivacy(token), out testUserException);
					if (testUserException != null) testUserError = true;
				}

				s_builder.Write(sb, "<awd:directories", 1);
				s_builder.WriteAttribute(sb, "default", Context.Directories.DefaultDirectory);
				s_builder.WriteLine(sb, ">", 0);

				// OutputDirectoryInfo is called with closed false, so each branch below writes the
				// closing awd:directory tag itself.
				foreach (UserDirectory userDirectory in Context.Directories.EnumDirectories())
				{
					if (userDirectory == dir || directory == "*")
					{ // c'est le bon ou les détails sont demandés sur tous les annuaires.
						OutputDirectoryInfo(sb, userDirectory, false, true);
						// InnerXml is embedded rather than OuterXml, so the configuration's child
						// elements sit directly inside awd:directory.
						s_builder.WriteLine(sb, (token.Account == SystemAuthority.ToolAccount ? userDirectory.ConfigNode.Node : Context.SecureConfig.GetDescendantsPasswordCensoredNode(userDirectory.ConfigNode.Node)).InnerXml, indent: 3);

						try
						{
							// Without a login, Test always runs because testUserError stays false.
							// With a login, it runs only if the search succeeded and the directory
							// has no breaker or its breaker will allow the next call.
							if (!testUserError && (!userDirectory.HasBreaker || userDirectory.Breaker.WillAllowNext || string.IsNullOrEmpty(login)))
								userDirectory.Test();
							if (string.IsNullOrEmpty(login))
							{
								// Groups are listed only when the directory supports it and its
								// breaker, if any, will allow the call; otherwise nogroups is
								// written. ListGroups is called with null, 0 and -1 as given.
								if (userDirectory.CanListGroups && (!userDirectory.HasBreaker || userDirectory.Breaker.WillAllowNext))
								{
									IList<GroupInfo> groups = userDirectory.ListGroups(null, 0, -1);
									if (groups != null)
									{
										s_builder.Write(sb, "<groups", 2);
										s_builder.WriteAttribute(sb, "count", groups.Count);
										s_builder.WriteAttribute(sb, "sort", "NAME");
										s_builder.WriteLine(sb, ">", 0);
										// Groups are sorted by name with an ordinal,
										// case-insensitive comparison. Groups with a description
										// become an element carrying a desc attribute; the others
										// become a text node with only an id attribute.
										foreach (var group in groups.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
										{
											if (!string.IsNullOrEmpty(group.Description))
											{
												s_builder.Write(sb, "<group", 3);
												s_builder.WriteAttribute(sb, "id", group.Id);
												s_builder.WriteAttribute(sb, "desc", group.Description);
												s_builder.Write(sb, ">", 0);
												s_builder.WriteText(sb, group.Name);
												s_builder.WriteLine(sb, "</group>", 0);
											}
											else
											{
												s_builder.WriteTextAttributeNode(sb, "group", "id", group.Id, group.Name, indent: 3);
											}
										}
										s_builder.WriteLine(sb, "</groups>", 2);
									}
									else
									{
										// A null list is written as an error element, which
										// differs from an empty list: an empty list gives a groups
										// element with count 0 and no children.
										s_builder.WriteTextNode(sb, "error", "No groups returned by ListGroups() !", 2);
									}
								}
								else
								{
									s_builder.WriteLine(sb, "<nogroups/>", 2);
								}
							}
							else
							{
								// With a login, the search error is written here unless it is a
								// SecurityException. The inner exception's type name is preferred
								// when present: message X wrapping an IOException gives "X
								// [IOException]".
								if (testUserException != null && !(testUserException is SecurityException))
								{
									if (testUserException.InnerException != null)
									{
										s_builder.WriteTextNode(sb, "error", testUserException.Message + " [" + testUserException.InnerException.GetType().Name + "]", indent: 2);
									}
									else
									{
										s_builder.WriteTextNode(sb, "error", testUserException.Message + " [" + testUserException.GetType().Name + "]", indent: 2);
									}
								}
							}
						}
						catch (Exception ex) when (!ex.IsFatalError())
						{
							// A non-fatal failure for one directory is logged and written as an
							// error inside that directory's element, so the loop continues and the
							// closing tag below is still written.
							Sioux.Warning("Failed to list groups for User Directory '" + userDirectory.Id + "' : " + ex.Message, ex);
							if (ex.InnerException != null)
							{
								s_builder.WriteTextNode(sb, "error", ex.Message + " [" + ex.InnerException.GetType().Name + "]", indent: 2);
							}
							else
							{
								s_builder.WriteTextNode(sb, "error", ex.Message + " [" + ex.GetType().Name + "]", indent: 2);
							}
						}
						s_builder.WriteLine( sb, "</awd:directory>", 2);
					}
					else
					{
						// Directories that were not selected get only their attributes and
						// configuration, without a test or group list.
						OutputDirectoryInfo(sb, userDirectory, false, true);
						s_builder.WriteLine(sb, (token.Account == SystemAuthority.ToolAccount ? userDirectory.ConfigNode.Node : Context.SecureConfig.GetDescendantsPasswordCensoredNode(userDirectory.ConfigNode.Node)).InnerXml, indent: 3);
						s_builder.WriteLine(sb, "</awd:directory>", 2);
					}
				}

				s_builder.WriteLine(sb, "</awd:directories>", 1);
				string sResponse = s_builder.CloseResponse(sb);
				return sResponse;
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalDirectory.ListGroups," + directory + "," + login, e);
			}
		}

		#endregion //ListGroups
		#region TestUser

		/// <summary>
		/// Writes an awd:search element for a login and returns the logged-in Token, or null when
		/// the user is not found or a non-fatal error occurs; in the error case the exception is
		/// also returned through error. Logins prefixed puk:, mail: or email: are first resolved to
		/// an account. With extended set, groups, roles, PMV accounts and remote job counts are
		/// added as child elements.
		/// </summary>
		public Token TestUser(StringBuilder sb, string culture, string directory, string login, bool extended, bool canVisualizeSecrets, out Exception error)
		{
			Token user;

			error = null;
			var languagePack = WmlMessages.CurrentApplication.GetLanguagePack(culture, false);
			// The search element records the directory as passed in, before a null or "*" value is
			// replaced by the default below.
			s_builder.Write(sb, "<awd:search", 1);
			s_builder.WriteAttribute(sb, "login", login);
			s_builder.WriteAttribute(sb, "directory", directory);
			s_builder.WriteLine(sb, ">", 0);

			// The awd:user start tag is left open so that attributes can follow. userClosed
			// records whether its '>' has been written, which tells the error path whether to
			// finish with </awd:user> or '/>'.
			s_builder.Write(sb, "<awd:user", 2);
			bool userClosed = false;
			// Timing starts before any PUK or email resolution, so the reported duration covers
			// those lookups and the login itself.
			long start = HiPerfTimer.Ticks;

			if (directory == null || directory == "*")
			{
				directory = Context.Directories.DefaultDirectory;
			}

			try
			{
				bool lookup = false;
				// A prefixed login sets lookup, which blocks the login unless the directory
				// resolves the prefixed value. For example, "PUK: 1234 " searches code "1234"; a
				// hit replaces login with the account found.
				if (login.StartsWith("puk:", StringComparison.OrdinalIgnoreCase))
				{
					lookup = true;
					string code = login.Substring(4).Trim();
					UserDirectory dir = Context.Directories[directory];
					if (dir != null && dir.CanSearchPukCodes)
					{
						// As an out argument, directory is overwritten by this call whether or not
						// an account is found.
						string account = dir.SearchByPukCodes(code, out directory);
						if (account != null)
						{
							login = account;
							lookup = false;
						}
					}
				}
				else if (login.StartsWith("mail:", StringComparison.OrdinalIgnoreCase) || login.StartsWith("email:", StringComparison.OrdinalIgnoreCase))
				{
					lookup = true;
					// The mail: prefix is tested first. "email:" does not start with "mail:", so
					// each prefix is cut at its own length; "Email:  x " gives "x".
					string email = login.StartsWith("mail:", StringComparison.OrdinalIgnoreCase) ? login.Substring("mail:".Length).Trim() : login.Substring("email:".Length).Trim();
					UserDirectory dir = Context.Directories[directory];
					if (dir != null && dir.CanSearchByEmail)
					{
						string account = dir.SearchByEmail(email);
						if (account != null)
						{
							login = account;
							lookup = false;
						}
					}
				}

				// If lookup is still true, the login is skipped and the not-found branch runs, so
				// an unresolved PUK code or email reports NOT_FOUND.
				user = Token.Create(culture);
				if (!lookup && Context.Authentication.Login(user, LoginOptions.None, login, directory, null))
				{
					// Measured right after a successful login and before the PIN and
					// print-password lookups below, so those are not included.
					long callDuration = HiPerfTimer.Ticks - start;

					bool canEditPinCode, canShowPinCode;
					// "@" means the value is fetched from the directories now and is editable and
					// visible. "#" means editable but hidden. Any other non-null value is visible
					// but not editable, and null is neither. If the fetch fails it is only logged,
					// and the PIN code stays "@".
					if (user.PinCode == "@")
					{
						canEditPinCode = true;
						canShowPinCode = true;
						try
						{
							string pinCode = Context.Directories.GetPinCodeAsync(user.Domain, user.Name, CancellationToken.None).AwaitResult();
							user.PinCode = pinCode;
						}
						catch (Exception e) when (!e.IsFatalError())
						{
							Sioux.Warning($"Failed to look-up PIN Code for {user}: [{e.GetType().Name}] {e.Message}");
						}
					}
					else if (user.PinCode == "#")
					{
						canEditPinCode = true;
						canShowPinCode = false;
					}
					else if (user.PinCode != null)
					{
						canEditPinCode = false;
						canShowPinCode = true;
					}
					else
					{
						canEditPinCode = false;
						canShowPinCode = false;
					}

					bool canEditPrintPassword, canShowPrintPassword;
					// The same four cases as for the PIN code, applied to the print password.
					if (user.PrintPassword == "@")
					{
						canEditPrintPassword = true;
						canShowPrintPassword = true;
						try
						{
							string printPass = Context.Directories.GetPrintPassAsync(user.Domain, user.Name, CancellationToken.None).AwaitResult();
							user.PrintPassword = printPass;
						}
						catch (Exception e) when (!e.IsFatalError())
						{
							Sioux.Warning($"Failed to look-up PIN Code for {user}: [{e.GetType().Name}] {e.Message}");
						}
					}
					else if (user.PrintPassword == "#")
					{
						canEditPrintPassword = true;
						canShowPrintPassword = false;
					}
					else if (user.PrintPassword != null)
					{
						canEditPrintPassword = false;
						canShowPrintPassword = true;
					}
					else
					{
						canEditPrintPassword = false;
						canShowPrintPassword = false;
					}

					// rôle générique Admin / Guest
					if (Context.Filters.CheckRole(user, "$ROLE_ADMIN"))
					{
						user.IsAdmin = true;
					}
					else if (Context.Filters.CheckRole(user, "$ROLE_GUEST"))
					{
						user.IsAdmin = false;
						user.IsAnonymous = true;
					}

					// Each keyword is expanded for this user against an empty string, so these
					// attributes show what $ACCOUNT, $HOME and $USERNAME resolve to for this user.
					string accountDestination = ScanFileSender.ApplyKeywords("$ACCOUNT", string.Empty, user);
					string homeDestination = ScanFileSender.ApplyKeywords("$HOME", string.Empty, user);
					string usernameDestination = ScanFileSender.ApplyKeywords("$USERNAME", string.Empty, user);

					s_builder.WriteAttribute(sb, "scan-dest-account", accountDestination);
					s_builder.WriteAttribute(sb, "scan-dest-home", homeDestination);
					s_builder.WriteAttribute(sb, "scan-dest-username", usernameDestination);
					s_builder.WriteAttribute(sb, "uid", user.InternalUserId);
					s_builder.WriteAttribute(sb, "account", user.Account);
					s_builder.WriteAttribute(sb, "domain", user.Domain);
					s_builder.WriteAttribute(sb, "name", user.Name);
					s_builder.WriteAttribute(sb, "fullname", user.FullName);
					if (user.IsAnonymous) s_builder.WriteAttribute(sb, "anonymous", true);
					if (user.IsAdmin) s_builder.WriteAttribute(sb, "admin", true);
					if (user.AccountDisabled) s_builder.WriteAttribute(sb, "disabled", true);
					if (user.AccountExpired) s_builder.WriteAttribute(sb, "expired", true);
					if (!string.IsNullOrEmpty(user.NickName)) s_builder.WriteAttribute(sb, "pseudo", user.NickName);
					if (!string.IsNullOrEmpty(user.EMail))
						s_builder.WriteAttribute(sb, "mail", user.EMail);
					// Without the visualisation right, each secret value written here is replaced
					// by eight asterisks, so the client still learns that the secret exists.
					s_builder.WriteAttributeOptional(sb, "puk-code", canVisualizeSecrets ? user.PukCode : "********");
					if (user.PinCode != null)
					{ // Si l'utilisateur à un PIN code, alors on le renvois a minima qu'il existe un PIN CODE
						s_builder.WriteAttribute(sb, "pin-code", canVisualizeSecrets ? user.PinCode : "********");
						s_builder.WriteAttribute(sb, "pin-code-editable", canEditPinCode);
						s_builder.WriteAttribute(sb, "pin-code-visible", canShowPinCode);
					}
					if (user.PrintPassword != null)
					{ 
						s_builder.WriteAttribute(sb, "print-pass", canVisualizeSecrets ? user.PrintPassword : "********");
						s_builder.WriteAttribute(sb, "print-pass-editable", canEditPrintPassword);
						s_builder.WriteAttribute(sb, "print-pass-visible", canShowPrintPassword);
					}
					if (!string.IsNullOrEmpty(user.AliasedAccount)) s_builder.WriteAttribute(sb, "alias-account", user.AliasedAccount);
					if (!string.IsNullOrEmpty(user.AliasedDomain)) s_builder.WriteAttribute(sb, "alias-domain", user.AliasedDomain);
					if (!string.IsNullOrEmpty(user.Code)) s_builder.WriteAttribute(sb, "code", user.Code);
					if (!string.IsNullOrEmpty(user.HomeFolder)) s_builder.WriteAttribute(sb, "home", user.HomeFolder);
					// The duration is rounded up to whole milliseconds, so a 0.2 ms login reports
					// 1.
					s_builder.WriteAttribute(sb, "duration", (long)Math.Ceiling(HiPerfTimer.GetDuration(callDuration).TotalMilliseconds));
					s_builder.WriteAttribute(sb, "cache", user.FromCache);
					s_builder.WriteAttribute(sb, "live", user.FromSource);

					// date-cache is only written when the token carries a date later than
					// DateTime.MinValue.
					if (user.DateCache > DateTime.MinValue) s_builder.WriteAttribute(sb, "date-cache", user.DateCache);

					// Extended output turns awd:user into an element with children; otherwise the
					// tag is closed as an empty element.
					if (extended)
					{
						// à partir des SID, on déduit les roles
						var filters = Context.Filters.ListUserRoles(user, false);

						List<IPmvAccount> pmvAccounts = null;
						if (!user.IsAnonymous)
						{
							try
							{
								// Errors from the PMV account lookup are logged and leave
								// pmvAccounts null, so no account elements are written; anonymous
								// users are never looked up.
								pmvAccounts = Context.Quotas.GetUserAccountList(user);
							}
							catch (Exception e) when (!e.IsFatalError())
							{
								if (Sioux.IsWarning)
								{
									Sioux.Warning("Failed to get list of PMV accuonts for user '" + user.Account + "': " + e.Message);
								}
							}
						}

						// The start tag is closed here, after all attributes, and userClosed is
						// set so that a failure from this point on closes with </awd:user>.
						s_builder.WriteLine(sb, ">", 0);
						userClosed = true;
						if (user.Groups?.Length > 0)
						{
							foreach (string group in user.Groups)
							{
								s_builder.WriteTextNode(sb, "group", group, 3);
							}
						}
						if (filters?.Count > 0)
						{
							foreach (Filter filter in filters)
							{
								s_builder.WriteTextNode(sb, "role", filter.Id, 3);
							}
						}
						if (pmvAccounts?.Count > 0)
						{
							foreach (IPmvAccount account in pmvAccounts)
							{
								Crystal.OutputPmvInfo(sb, account, languagePack, false);
							}
						}

						// do we have remote jobs?
						if (!Context.ConfigDirectories.GetBoolean("@do-not-check-remote-servers", false))
						{
							if (Context.ClusterManager.IsReady)
							{
								if (Context.ClusterManager.JobTicketManager?.Enabled ?? false)
								{
									// A single 10-second token covers the server-id query and
									// every remote request, and the finally block disposes it.
									var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

									try
									{
										// Server ids are compared ordinally. An empty set writes
										// no awd:remote-jobs element, and neither does a local
										// server that is not a MemberServer.
										var serverIds =
											Context.ClusterManager.JobTicketManager.GetServersForUser(user.Account, cts.Token).AwaitResult()
												.ToHashSet(StringComparer.Ordinal);

										if (serverIds.Count > 0)
										{
											if (Context.Server is MemberServer self)
											{
												s_builder.WriteLine(sb, "<awd:remote-jobs>", 0);
												bool success = false;
												try
												{
													// The predicate keeps members whose id is in
													// serverIds; the three boolean flags are passed to
													// FindMembers as given.
													var serverViews = self.DomainController.FindMembers(
														false,
														true,
														false,
														candidate => serverIds?.Contains(candidate.Id) ?? true
													).ToArray();

													var localResult = new List<Job>();

													cts.Token.ThrowIfCancellationRequested();

													// Requests to all selected peers start together and
													// are awaited with Task.WhenAll, which keeps
													// results[i] aligned with serverViews[i] for the
													// loop below.
													var targetServers = serverViews
														.Select(srv => GetRemoteJobsFromServer(user, srv, cts.Token))
														.ToArray();

													var results = Task.WhenAll(targetServers).AwaitResult();

													// success marks that every remote answer has
													// arrived. An exception after this point is rethrown
													// from the catch below, while one before it is
													// written as an error element inside
													// awd:remote-jobs.
													success = true;

													// The local server is counted with Context.ListJobs
													// only when its id is among the returned ids; a
													// failure there becomes an error attribute on its
													// element.
													if (serverIds.Contains(Context.ServerId))
													{
														s_builder.Write(sb, "<awd:server", 0);
														s_builder.WriteAttribute(sb, "id", Context.ServerId);
														s_builder.WriteAttribute(sb, "local", true);
														try
														{
															// get the local ones
															int localCount = Context.ListJobs(user, localResult);
															s_builder.WriteAttribute(sb, "count", localCount);
														}
														catch (Exception x)
														{
															s_builder.WriteAttribute(sb, "error", x.Message);
														}

														s_builder.CloseTag(sb);
													}

													for (int i = 0; i < results.Length; i++)
													{
														s_builder.Write(sb, "<awd:server", 0);
														s_builder.WriteAttribute(sb, "id", serverViews[i].Id);
														// A zero count is left out, and error carries the
														// message of the exception in the tuple when there
														// is one.
														if (results[i].count > 0)
														{
															s_builder.WriteAttribute(sb, "count", results[i].count);
														}
														s_builder.WriteAttributeOptional(sb, "error", results[i].error?.Message);
														s_builder.CloseTag(sb);
													}
												}
												catch (Exception x)
												{
													Sioux.Warning($"Failed to check remote jobs for user {user}", x);
													if (success) throw;
													s_builder.WriteTextNode(sb, "error", x.ToString(), 0);
												}

												s_builder.WriteLine(sb, "</awd:remote-jobs>", 0);
											}

										}
									}
									finally
									{
										cts?.Dispose();
									}

								}
							}
						}

						// This path writes the closing tag itself, so userClosed is cleared first.
						userClosed = false;
						s_builder.WriteLine(sb, "</awd:user>", 2);
					}
					else
					{
						s_builder.WriteLine(sb, "/>", 0);
					}
				}
				else
				{
					// The user element gets error NOT_FOUND and null is returned while error stays
					// null, so callers that look only at error see no exception.
					s_builder.WriteAttribute(sb, "error", "NOT_FOUND");
					s_builder.WriteLine(sb, "/>", 0);
					user = null;
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				// A non-fatal failure writes its message and the elapsed delay on the user
				// element. The element is then closed according to userClosed, and the exception
				// is returned through error.
				long callDuration = HiPerfTimer.Ticks - start;

				s_builder.WriteAttribute(sb, "error", e.Message);
				s_builder.WriteAttribute(sb, "delay", (long)Math.Ceiling(HiPerfTimer.GetDuration(callDuration).TotalMilliseconds));
				s_builder.WriteLine(sb, userClosed ? "</awd:user>" : "/>", 0);

				Sioux.Info("Failed to search for user " + directory + "\\" + login + " : " + e.Message);

				user = null;
				error = e;
			}

			// Both the success path and the caught-failure path reach this closing tag.
			s_builder.WriteLine(sb, "</awd:search>", 2);

			return user;
		}

		/// <summary>
		/// Posts a job query for the user to one peer and returns its Total as count, or zero with
		/// an exception describing the failure. Timeouts default to 3 seconds for the connection
		/// and 5 for the request. The Accept-Language header falls back to the context's default
		/// culture.
		/// </summary>
		private async Task<(int count, Exception error)> GetRemoteJobsFromServer(Token token, IServerView server, CancellationToken ct, int? requestTimeoutSecs = null, int? cnxTimeoutSecs = null, string cultureCode = null)
		{
			Contract.NotNull(token);
			Contract.NotNull(server);
			ct.ThrowIfCancellationRequested();

			// This check runs outside the try, so a peer with this server's own id faults the
			// returned task instead of producing an error tuple, and Task.WhenAll in TestUser then
			// throws.
			if (server.Id == this.Context.Server.Id) throw new InvalidOperationException("Cannot get remote jobs from self! The local server seems to be considered as a remote server?");

			// Only the scheme, host and port of the peer's URI are kept; the fixed API path is
			// passed separately to the client call.
			string host = server.Uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.SafeUnescaped);

			try
			{
				using (var client = DspWebClient.Create(host))
				{
					client.ConnectionTimeout = TimeSpan.FromSeconds(cnxTimeoutSecs ?? 3);
					client.RequestTimeout = TimeSpan.FromSeconds(requestTimeoutSecs ?? 5);
					client.SecureProtocols = this.Context.ServerSslProtocols;

					// The queue list holds every local job pool in PEER2PEER remote queue mode,
					// each id prefixed with '#', so pool Main gives "#Main". When there is none,
					// no request is made.
					var sources = this.Context.EnumJobPools().Where(p => p.RemoteQueueMode == "PEER2PEER").Select(p => $"#{p.Id}").ToList();
					if (sources.Count == 0)
						return (
							count: 0,
							error: new ArgumentNullException("jobSources", "No PEER2PEER sources on the local server")
						);

					// Anonymous object serialised as the JSON body, carrying the user's token and
					// the queue list built above.
					var data = new
					{
						Type = "HALLogEntry",
						User = token,
						Queues = sources,
					};

					const string uri = "/api/2.1/queues/jobs";

					if (Sioux.IsProfile)
					{
						Sioux.Profile("Requesting jobs of user " + token.Account + " from remote server '" + server.Id + "' at '" + host + "'...");
					}

					DspQuery query = await client.PostJsonAsync(
						uri,
						data: data,
						settings: new DspSettings.PostJson
						{
							Headers = new HttpHeaderCollection
							{
								{ "Accept-Language", cultureCode ?? this.Context.DefaultCultureCode }
							}
						},
						ct
					);

					// An unsuccessful HTTP answer is logged with its status code and reason, and
					// returned as the web exception taken from the query.
					if (query.HasFailed)
					{
						Sioux.Warning($"Failed to get remote jobs at {server.Uri}{uri} because: [{query.Response.StatusCode}] {query.Response.ReasonPhrase}");
						return (
							count: 0,
							error: query.GetWebException()
						);
					}

					ct.ThrowIfCancellationRequested();

					// get the remote count
					var json = query.ResultAsJsonObject(required: true);
					// ResultAsJsonObject is called with required set to true; if it still returns
					// null, the result is a FormatException tuple.
					if (json == null)
					{
						return (
							count: 0,
							error: new FormatException("The remote server did not return a valid JSON response")
						);
					}

					// Total is read as an int and becomes the count; the log lines below only
					// differ between zero and non-zero.
					int remoteCount = json.Get<int>("Total");

					if (Sioux.IsProfile)
					{
						if (remoteCount > 0)
						{
							Sioux.Profile($"Found {remoteCount:N0} job(s) for user {token.Account} on remote server '{server.Id}' at '{host}'");
						}
						else
						{
							Sioux.Profile($"Found no jobs for user {token.Account} on remote server '{server.Id}' at '{host}'");

						}
					}
					return (remoteCount, null);
				}
			}
			catch (Exception e)
			{
				// Any exception inside the try, including cancellation by the caller's token, is
				// logged and returned as a tuple instead of faulting the task.
				Sioux.Warning("Failed to get remote jobs at " + host + ": [" + e.GetType().Name + "] " + e.Message);
				return (
					count: 0,
					error: e
				);
			}
		}

		#endregion //TestUser
		#region List

		/// <summary>
		/// Lists every directory with its extended attributes and configuration, censored unless
		/// the caller is the tool account, followed by session, roles, server and license info.
		/// </summary>
		public string List(string sessionId)
		{
			try
			{
				Token token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (Sioux.IsVerbose) Sioux.Verbose(string.Format("CrystalDirectory.List() by {0}", token));

				StringBuilder sb = s_builder.OpenResponse();

				// informations a sur les annuaires

				s_builder.Write(sb, "<awd:directories", 1);
				s_builder.WriteAttribute(sb, "default", Context.Directories.DefaultDirectory);
				s_builder.WriteLine(sb, ">", 0);

				foreach (UserDirectory dir in Context.Directories.EnumDirectories())
				{
					OutputDirectoryInfo(sb, dir, false, true);
					s_builder.WriteLine(sb, (token.Account == SystemAuthority.ToolAccount ?dir.ConfigNode.Node:Context.SecureConfig.GetDescendantsPasswordCensoredNode(dir.ConfigNode.Node)).InnerXml, indent: 3);
					s_builder.WriteLine(sb, "</awd:directory>", 2);
				}

				s_builder.WriteLine(sb, "</awd:directories>", 1);

				// utilisateur et roles

				Crystal.OutputSessionInfo(sb, token);
				Crystal.OutputRolesInfo(sb, token);
				Crystal.OutputServerInfo(sb, false);
				Crystal.OutputLicenseInfo(sb, false);

				string response = s_builder.CloseResponse(sb);
				return response;
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalDirectory.List", e);
			}
		}

		#endregion

		#region ListCards

		/// <summary>
		/// Builds the self-service page for the session's own user. It contains roles, directories,
		/// server and session info, and the user's self-registered cards from the web instance's
		/// card directory when they are shown. A list of the user's secrets follows, then license,
		/// instance and queue info, and the directory list again.
		/// </summary>
		public string ListCards(string sessionId)
		{
			// Declared outside the try so that the context string passed to ReportError includes
			// the card directory once it is known.
			string directory = "";
			try
			{
				// No admin check here: the token is fetched directly, and only anonymous tokens
				// are refused below.
				Token token = Context.Authentication.GetToken(sessionId);

				Contract.Assert(token != null);

				WebInstance instance = Context.Instances.GetWebInstance(token.Instance);
				// A missing web instance or card directory gives an empty string, which skips the
				// card section.
				directory = instance?.CardDirectory ?? "";

				if (Sioux.IsVerbose) Sioux.Verbose(string.Format("ScreenMyAccountCards({0}) by {1}", directory, token));

				if (token.IsAnonymous)
				{
					throw new SecurityException(string.Format("Access denied for {0} to ScreenMyAccountCards({1})", token, directory));
				}

				WmlLanguagePack languagePack = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture, false);

				StringBuilder sb = s_builder.OpenResponse();

				// response

				Crystal.OutputRolesInfo(sb, token);
				OutputListDirectoriesInfo(sb, true);
				Crystal.OutputServerInfo(sb, false);
				Crystal.OutputSessionInfo(sb, token);
				if (!string.IsNullOrEmpty(directory) && instance != null)
				{
					// requet répertoire des cartes
					if (instance.ConfigNode.GetBoolean("user-page/show-cards", true))
					{
						// Cards are shown unless user-page/show-cards is false. The card directory
						// must then exist and have a self-registrable authority, or the whole call
						// fails.
						KTL.CheckIsValidXmlId(directory, null);
						UserDirectory dir = Context.Directories[directory];
						if (dir == null)
						{
							throw new ArgumentException("User Directory '" + directory + "' does not exist.", nameof(directory));
						}

						OutputDirectoryListCardsInfo(sb, dir, token);
					}
				}

				// Each secret is an awd:user-secret element with type, value, origin, visible and
				// editable attributes; the inline PUK code is visible and not editable.
				s_builder.WriteLine(sb, "<awd:user-secrets>", 1);

				// pukcode
				if (!string.IsNullOrWhiteSpace(token.PukCode))
				{
					s_builder.Write(sb, "<awd:user-secret", 2);
					s_builder.WriteAttribute(sb, "type", "PUK");
					s_builder.WriteAttribute(sb, "value", token.PukCode);
					s_builder.WriteAttribute(sb, "origin", "inline");
					s_builder.WriteAttribute(sb, "visible", true);
					s_builder.WriteAttribute(sb, "editable", false);

					// determine if this user can regenerate his PUK code
					string domain = token.AliasedDomain ?? token.Domain;
					UserDirectory dirDestination = Context.Authentication.GetDirectory(domain);
					s_builder.WriteAttribute(sb, "regenable", dirDestination?.LinkedPukDirectory != null);

					s_builder.WriteLine(sb, "/>", 0);
				}

				// pincode
				if (!string.IsNullOrWhiteSpace(token.PinCode))
				{
					s_builder.Write(sb, "<awd:user-secret", 2);
					s_builder.WriteAttribute(sb, "type", "PIN");
					// "@" fetches the current value from the directories and marks it editable and
					// visible; if the fetch fails, an error attribute is added and the value is
					// written as null. "#" writes no value and is hidden. Any other value is
					// written inline and is read-only.
					switch (token.PinCode)
					{
						case "@":
							string pinCode = null;
							try
							{
								pinCode = Context.Directories.GetPinCodeAsync(token.Domain, token.Name, CancellationToken.None).AwaitResult();
							}
							catch (Exception e) when (!e.IsFatalError())
							{
								Sioux.Warning($"Failed to get the pin-code for {token}: [{e.GetType().Name}] {e.Message}");
								s_builder.WriteAttribute(sb, "error", true);
							}

							s_builder.WriteAttribute(sb, "value", pinCode);
							s_builder.WriteAttribute(sb, "origin", "user-settings");
							s_builder.WriteAttribute(sb, "visible", true);
							s_builder.WriteAttribute(sb, "editable", true);
							break;
						case "#":
							s_builder.WriteAttribute(sb, "origin", "user-settings");
							s_builder.WriteAttribute(sb, "visible", false);
							s_builder.WriteAttribute(sb, "editable", true);
							break;
						default:
							s_builder.WriteAttribute(sb, "value", token.PinCode);
							s_builder.WriteAttribute(sb, "origin", "inline");
							s_builder.WriteAttribute(sb, "visible", true);
							s_builder.WriteAttribute(sb, "editable", false);
							break;
					}
					s_builder.WriteLine(sb, "/>", 0);
				}

				// print password
				if (!string.IsNullOrWhiteSpace(token.PrintPassword))
				{
					s_builder.Write(sb, "<awd:user-secret", 2);
					s_builder.WriteAttribute(sb, "type", "print-password");
					// Unlike the PIN case, an inline print password reaches default and writes
					// only its type attribute, with no value or flags.
					switch (token.PrintPassword)
					{
						case "@":
							string printPass = null;
							try
							{
								printPass = Context.Directories.GetPrintPassAsync(token.Domain, token.Name, CancellationToken.None).AwaitResult();
							}
							catch (Exception e) when (!e.IsFatalError())
							{
								Sioux.Warning($"Failed to get the pin-code for {token}: [{e.GetType().Name}] {e.Message}");
								s_builder.WriteAttribute(sb, "error", true);
							}

							s_builder.WriteAttribute(sb, "value", printPass);
							s_builder.WriteAttribute(sb, "origin", "user-settings");
							s_builder.WriteAttribute(sb, "visible", true);
							s_builder.WriteAttribute(sb, "editable", true);
							break;
						case "#":
							s_builder.WriteAttribute(sb, "origin", "user-settings");
							s_builder.WriteAttribute(sb, "visible", false);
							s_builder.WriteAttribute(sb, "editable", true);
							break;
						default:
							break;
					}
					s_builder.WriteLine(sb, "/>", 0);
				}

				// login
				if (!string.IsNullOrWhiteSpace(token.Name))
				{
					// The user's name is listed as a further secret of type Login, with only a
					// value attribute.
					s_builder.Write(sb, "<awd:user-secret", 2);
					s_builder.WriteAttribute(sb, "type", "Login");
					s_builder.WriteAttribute(sb, "value", token.Name);
					s_builder.WriteLine(sb, "/>", 0);
				}
				s_builder.WriteLine(sb, "</awd:user-secrets>", 1);

				Crystal.OutputLicenseInfo(sb, false);
				Crystal.OutputInstanceInfo(sb, token.Instance, token.Culture);
				Crystal.Queues.OutputQueuesInfo(sb, false, token, languagePack, CrystalQueueDetails.Compact);
				// The directory list is written a second time at the end of the response.
				OutputListDirectoriesInfo(sb, true);

				string response = s_builder.CloseResponse(sb);
				return response;
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalDirectory.ListCards," + directory, e);
			}
		}
		#endregion //ListCards
		#region DeleteCard

		/// <summary>
		/// Deletes one self-registered card of the session's own user from the web instance's card
		/// directory. The card must appear among the user's own entries, as checked by
		/// IsCardOwnedBy, and the result of RemoveSelfRegistrationEntry is returned.
		/// </summary>
		public bool DeleteCard(string sessionId, string cardId)
		{
			string directory = string.Empty;
			try
			{
				Token token = Context.Authentication.GetToken(sessionId);
				// Anonymous tokens are refused below before the directory is resolved.
				Contract.Assert(token != null);

				directory = Context.Instances.GetWebInstance(token.Instance)?.CardDirectory ?? "";
				if (Sioux.IsVerbose) Sioux.Verbose($"{nameof(DeleteCard)}({directory},{cardId}) by {token}");

				if (token.IsAnonymous)
				{
					throw new SecurityException($"Access denied for {token} to {nameof(DeleteCard)}({directory},{cardId})");
				}

				KTL.CheckIsValidXmlId(directory, null);
				var dirDestination = Context.Directories[directory];
				if (dirDestination == null)
				{
					throw new ArgumentException("User Directory '" + directory + "' does not exist.", nameof(directory));
				}

				if (!IsCardOwnedBy(dirDestination, token, cardId))
				{
					throw new SecurityException($"Access denied for {token} to {nameof(DeleteCard)}({directory},{cardId})");
				}

				// IsCardOwnedBy has already made this same cast, so a directory whose authority is
				// not self-registrable fails before this line.
				return ((ISelfRegistrableAuthority)dirDestination.Authority).RemoveSelfRegistrationEntry(dirDestination, cardId);
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalDirectory.DeleteCard," + directory + "," + cardId, e);
			}
		}

		#endregion

		#region UpdateCard

		/// <summary>
		/// Sets the lost and locked flags of one of the user's own cards. A null argument leaves
		/// that flag untouched, and when both are given, lost is updated first.
		/// </summary>
		public void UpdateCard(string sessionId, string cardId, bool? lost = null, bool? locked = null)
		{
			string directory = string.Empty;
			try
			{
				// Unlike ListCards and DeleteCard, the session is verified explicitly before the
				// token is fetched.
				if (!Context.Authentication.VerifyToken(sessionId)) throw new SecurityException("Identifiant de session invalide ou expiré.");

				Token token = Context.Authentication.GetToken(sessionId);

				directory = Context.Instances.GetWebInstance(token.Instance)?.CardDirectory ?? "";
				if (Sioux.IsVerbose) Sioux.Verbose($"{nameof(UpdateCard)}({directory},{cardId}) by {token}");

				if (token.IsAnonymous)
				{
					throw new SecurityException($"Access denied for {token} to {nameof(UpdateCard)}({directory},{cardId})");
				}

				KTL.CheckIsValidXmlId(directory, null);
				var dirDestination = Context.Directories[directory];
				if (dirDestination == null)
				{
					throw new ArgumentException("User Directory '" + directory + "' does not exist.", nameof(directory));
				}

				if (!IsCardOwnedBy(dirDestination, token, cardId))
				{
					throw new SecurityException($"Access denied for {token} to {nameof(UpdateCard)}({directory},{cardId})");
				}

				if (lost != null)
				{
					((ISelfRegistrableAuthority)dirDestination.Authority).UpdateSelfRegistrationEntryLostFlag(dirDestination, cardId, (bool)lost);
				}
				if (locked != null)
				{
					((ISelfRegistrableAuthority)dirDestination.Authority).UpdateSelfRegistrationEntryLockedFlag(dirDestination, cardId, (bool)locked);
				}
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalDirectory.UpdateCard," + directory + "," + cardId, e);
			}
		}
		#endregion
		#region ChangeOrResetCode

		/// <summary>
		/// Changes, resets or clears a user's PIN code, print password or PUK code; a PUK code
		/// accepts only reset. For change and clear, the previous code must be non-blank even for
		/// an admin, but it is only validated when users act on their own account. Acting on
		/// another account needs admin plus $ROLE_ADMINUSERS.
		/// </summary>
		public void ChangeOrResetCode(string sessionId, string codeType, string action, string userAccount, string code, string previousCode)
		{
			try
			{
				Token token = Context.Authentication.GetToken(sessionId);
				Contract.Assert(token != null);

				if (action != "change" && action != "reset" && action != "clear") throw new InvalidOperationException($"Unknown code action '{action}' by {token}.");
				// Example: codeType pukCode with action change passes the first two checks and is
				// refused by the third.
				if (codeType != "pinCode" && codeType != "printPass" && codeType != "pukCode") throw new InvalidOperationException($"Unknown code type '{codeType}' by {token}.");
				if (codeType == "pukCode" && action != "reset") throw new InvalidOperationException($"Unsupported action '{action}' for pukCode by {token}");

				// A blank account is treated as the caller's own account.
				if (string.IsNullOrWhiteSpace(userAccount)) userAccount = null;

				if (Sioux.IsVerbose) Sioux.Verbose($"{nameof(ChangeOrResetCode)}({codeType}: {action},{userAccount},...) by {token}");

				if (action != "reset" && string.IsNullOrWhiteSpace(previousCode))
				{ // aucun code précédent
					Sioux.Audit("Previous " + codeType + " change attempt for '" + (userAccount ?? token.Account) + "' has failed: did not provide previous code.", true);
					throw new SecurityException("Previous " + codeType + " must be provided in order to change its value.");
				}

				// Without a user settings store, the result is a false connection with its own
				// reason, so the call stops just as when the database check fails.
				var (connected, reason) = this.Context.UserSettings?.JsonDb.CheckConnection() ?? (false, "no_userseettings");
				if (!connected)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Cannot change or reset code[{codeType}] while database is unavailable due to {reason}...");
					throw new InvalidOperationException("Unable to ChangeOrResetCode if database is unavailable...");
				}

				// validation d'utilisation et token de l'utilisateur à modifier
				Token target;
				bool resetByAdmin;
				// Account names are compared ignoring case, so the caller's own account in another
				// casing is handled as self-service.
				if (userAccount != null && !string.Equals(userAccount, token.Account, StringComparison.OrdinalIgnoreCase))
				{ // admin modifie le pin code d'un autre utilisateur
					if (!(token.IsAdmin && Context.Filters.CheckRole(token, "$ROLE_ADMINUSERS")))
					{
						Sioux.Audit($"{codeType} change attempt for {userAccount} has failed: {token} is not an admin, or does not have the required admin rights.", true);
						throw new SecurityException("You cannot change the " + codeType + " code of someone else!");
					}

					// The target is resolved by a fresh login for the parsed domain and name. If
					// that login fails, the caller's token ErrorOccured flag decides between an
					// error and a not-found audit.
					target = Token.Create(token.Culture);
					Token.ParseAccount(userAccount, out var domain, out var user);

					if (!this.Context.Authentication.Login(target, LoginOptions.None, user, domain, null))
					{
						if (token.ErrorOccured)
						{
							Sioux.Error("And error occurred while attempting to change " + codeType + " for for target user '" + userAccount + "'.", token.Error);
							throw new InvalidOperationException("Target user login failed.");
						}

						Sioux.Audit("Failed to change " + codeType + " for target user '" + userAccount + "', because it was not found.", true);
						throw new SecurityException("Target user not found.");
					}

					resetByAdmin = true;
					if (Sioux.IsVerbose) Sioux.Verbose($"Changing {codeType} for target user {target}, requested by {token}");
				}
				else
				{
					target = token;
					resetByAdmin = false;
					if (Sioux.IsVerbose) Sioux.Verbose($"Changing {codeType} for user {target}");
				}

				if (target.IsAnonymous)
					throw new SecurityException($"Cannot change {codeType} of anonymous account.");

				// The target's stored value for the code type acts as a flag: changing or clearing
				// a PIN or print password needs "@" or "#", and "#" makes the new value hidden. A
				// PUK reset is not checked here.
				var remoteCodeChangeFlag = codeType == "pinCode" ? target.PinCode : codeType == "pukCode" ? target.PukCode : target.PrintPassword;
				if (action != "reset" && codeType != "pukCode" && remoteCodeChangeFlag != "@" && remoteCodeChangeFlag != "#")
				{ // l'utilisateur ne peut pas changer de pin code
					Sioux.Audit($"{codeType} change attempt for {token} has failed: configuration does not allow remote codes.", true);
					throw new InvalidOperationException("Cannot change " + codeType + " of this user, because it is not allowed by the configuration.");
				}

				bool hidden = (remoteCodeChangeFlag == "#");

				CancellationToken ct = CancellationToken.None;

				// Only self-service change and clear validate the previous code; any result other
				// than Valid is audited and refused.
				if (!resetByAdmin && action != "reset")
				{
					CodeValidationResult result;
					if (codeType == "pinCode")
					{
						result = Context.Directories.ValidatePinCodeAsync(target, previousCode, false, ct).AsTask().AwaitResult();
					}
					else
					{
						result = Context.Directories.ValidatePrintPassAsync(token, previousCode, false, ct).AsTask().AwaitResult();
					}

					if (result != CodeValidationResult.Valid)
					{
						Sioux.Audit($"{codeType} change attempt for {token} has failed: , validation returned {result}", true);
						throw new SecurityException($"{codeType} invalid, validation returned {result}");
					}
				}

				// The checks at the top keep clear from reaching a PUK code, so only the PIN or
				// print password is removed here.
				if (action == "clear")
				{
					if (codeType == "pinCode")
					{
						Context.Directories.RemovePinCodeAsync(target.Domain, target.Name, ct).AwaitCompletion();
					}
					else
					{
						Context.Directories.RemovePrintPassAsync(target.Domain, target.Name, ct).AwaitCompletion();
					}

					Sioux.Audit($"{codeType} for {target} has been successfully cleared.", false);
				}
				else
				{
					// Change and reset write the new code with the hidden flag; a PUK reset calls
					// ResetPukCode with the target only, ignoring code.
					if (codeType == "pinCode")
					{
						Context.Directories.ChangePinCodeAsync(target.Domain, target.Name, code, hidden, ct).AwaitCompletion();
					}
					else if (codeType == "pukCode" && action == "reset")
					{
						Context.Directories.ResetPukCode(target);
					}
					else
					{
						Context.Directories.ChangePrintPasswordAsync(target.Domain, target.Name, code, hidden, ct).AwaitCompletion();
					}

					// The audit text distinguishes a self-service reset, an admin action and a
					// self-service change.
					if (action == "reset" && !resetByAdmin)
					{
						Sioux.Audit($"{codeType} for {target} has been successfully reset.", false);
					}
					else
					{
						Sioux.Audit(resetByAdmin ? $"{codeType} for {target} has been successfully reset by admin {token}." : $"{codeType} for {target} has been successfully changed.", false);
					}
				}
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalDirectory.ChangeOrResetCode," + codeType + "," + action + "," + userAccount + ",...", e);
			}
		}
		#endregion

		#region BreakerKill

		/// <summary>
		/// Forces an existing directory's circuit breaker open and audits it; a directory without a
		/// breaker is refused with InvalidOperationException.
		/// </summary>
		public void BreakerKill(string sessionId, string directory)
		{
			try
			{
				Token token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (Sioux.IsInfo) Sioux.Info(string.Format("CrystalDirectory.BreakerKill({0}) by {1}", directory, token));

				KTL.CheckIsValidXmlId(directory, null);
				var dir = Context.Directories[directory];
				if (dir == null)
				{
					throw new ArgumentException("User Directory '" + directory + "' does not exist.", nameof(directory));
				}

				if (!dir.HasBreaker)
				{
					throw new InvalidOperationException("The User Directory '" + directory + "' does not have a circuit breaker to kill");
				}

				dir.Breaker.ForceOpen();
				Context.AuditConfigChanged("Circuit breaker for User Directory '" + directory + "' was killed by an administrator", token);
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalDirectory.BreakerKill," + directory, e);
			}
		}

		#endregion

		#region BreakerReconnect

		/// <summary>
		/// Asks the breaker to reconnect with the reason "manually" and audits it, after the same
		/// id and breaker checks as BreakerKill.
		/// </summary>
		public void BreakerReconnect(string sessionId, string directory)
		{
			try
			{
				Token token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (Sioux.IsInfo) Sioux.Info(string.Format("CrystalDirectory.BreakerReconnect({0}) by {1}", directory, token));

				KTL.CheckIsValidXmlId(directory, null);
				var dir = Context.Directories[directory];
				if (dir == null)
				{
					throw new ArgumentException("User User Directory '" + directory + "' does not exist.", nameof(directory));
				}

				if (!dir.HasBreaker)
				{
					throw new InvalidOperationException("The User Directory '" + directory + "' does not have a circuit breaker to reconnect");
				}

				dir.Breaker.Reconnect("manually");
				Context.AuditConfigChanged("Circuit breaker for User Directory '" + directory + "' was reconnected by an administrator", token);
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalDirectory.BreakerReconnect," + directory, e);
			}
		}

		#endregion

		#region Local methods...

		#region OutputDirectoryInfo

		/// <summary>
		/// Writes an awd:directory start tag with identity, capability flags and item metadata,
		/// plus request statistics and breaker state when extended is set. closed selects between
		/// an empty element and an open tag that the caller must close. Boolean capability
		/// attributes are written only when true.
		/// </summary>
		internal void OutputDirectoryInfo(StringBuilder sb, UserDirectory directory, bool closed, bool extended)
		{
			s_builder.Write(sb, "<awd:directory", 2);
			s_builder.WriteAttribute(sb, "id", directory.Id);
			s_builder.WriteAttribute(sb, "authority", directory.AuthorityId);
			s_builder.WriteAttribute(sb, "description", directory.Description);

			if (directory.CacheRequestEnabled) s_builder.WriteAttribute(sb, "cache", true);
			if (directory.CachePersistedToDisk) s_builder.WriteAttribute(sb, "persist", "disk");

			if (directory.CanMapUsers)
			{
				s_builder.WriteAttribute(sb, "proxy", true);
				if (directory.Authority is IAliasAuthority aliasable)
				{
					var aliasedDirectory = aliasable.GetAliasedDirectory(directory);
					if (!string.IsNullOrEmpty(aliasedDirectory)) s_builder.WriteAttribute(sb, "maps-to", aliasedDirectory);
				}
			}
			if (directory.CanSearchPukCodes) s_builder.WriteAttribute(sb, "pukcode", true);
			if (directory.CanVerifyPinCodes) s_builder.WriteAttribute(sb, "pincode", true);
			if (directory.CanSelfRegUsers) s_builder.WriteAttribute(sb, "selfreg", true);

			s_builder.WriteAttribute(sb, "item-version", directory.ItemVersion);
			s_builder.WriteAttributeOptional(sb, "item-modified", directory.ItemLastModified);
			s_builder.WriteAttributeOptional(sb, "item-modified-utc", directory.ItemLastModifiedUtc);
			s_builder.WriteAttributeOptional(sb, "item-etag", directory.ItemEtag);
			s_builder.WriteAttributeOptional(sb, "item-owner", directory.ItemOwner);
			if (!directory.ItemScopeIsLocal) s_builder.WriteAttribute(sb, "global", true);

			// allow-oauth is written when either an Azure or an OIDC web client id is set, and its
			// value is always the Azure label, omitted when that label is empty.
			if (!string.IsNullOrEmpty(directory.AzureWebClientId) || !string.IsNullOrEmpty(directory.OidcWebClientId))
			{
				s_builder.WriteAttributeOptional(sb, "allow-oauth", directory.AzureWebClientLabel);
			}

			if (extended)
			{ // detailed information
				long counter = directory.RequestsCount;
				s_builder.WriteAttribute(sb, "prof-requests", counter);
				// Timings and cache figures are skipped when no request has been counted, so a
				// directory with zero requests writes only prof-requests. Durations are in
				// milliseconds, except breaker-avg-time, which is in seconds.
				if (counter > 0)
				{
					s_builder.WriteAttribute(sb, "prof-failures", directory.FailuresCount);
					s_builder.WriteAttribute(sb, "prof-freezes", directory.FreezesCount);

					s_builder.WriteAttribute(sb, "prof-duration", directory.TotalDuration.TotalMilliseconds);
					s_builder.WriteAttribute(sb, "prof-max", directory.MaxDuration.TotalMilliseconds);
					s_builder.WriteAttribute(sb, "prof-last", directory.LastDuration.TotalMilliseconds);
					s_builder.WriteAttribute(sb, "prof-cachehits", directory.CacheHits);
					s_builder.WriteAttribute(sb, "prof-cachemiss", directory.CacheMiss);
					s_builder.WriteAttribute(sb, "prof-cacheratio", directory.CacheRatio);
				}
				if (directory.HasBreaker)
				{
					var breaker = directory.Breaker;
					// HasBreaker is checked first, and Breaker is then also tested for null before
					// use.
					if (breaker != null)
					{
						s_builder.WriteAttribute(sb, "breaker-failed", breaker.IsFailed);
						s_builder.WriteAttribute(sb, "breaker-status", breaker.Status.ToString());
						s_builder.WriteAttribute(sb, "breaker-load", breaker.Load.ToString());
						s_builder.WriteAttribute(sb, "breaker-in-flight", breaker.RequestsInFlight);
						s_builder.WriteAttribute(sb, "breaker-avg-errs", breaker.AverageErrors);
						s_builder.WriteAttribute(sb, "breaker-avg-time", breaker.AverageTime.TotalSeconds);
					}
				}
			}

			s_builder.WriteLine(sb, closed ? "/>" : ">", 0);
		}

		#endregion

		#region OutputUserInfo

		/// <summary>
		/// Writes an awd:user tag at indent 3 from a UserInfo, with secrets written as stored and
		/// no masking; optional attributes appear only when non-null or true.
		/// </summary>
		internal void OutputUserInfo(StringBuilder sb, UserInfo info, bool closed)
		{
			s_builder.Write(sb, "<awd:user", 3);
			s_builder.WriteAttribute(sb, "domain", info.Domain);
			s_builder.WriteAttribute(sb, "name", info.User);
			s_builder.WriteAttribute(sb, "fullname", info.FullName);
			if (info.IsDisabled)
				s_builder.WriteAttribute(sb, "disabled", true);
			if (info.IsExpired)
				s_builder.WriteAttribute(sb, "expired", true);
			if (info.NickName != null)
				s_builder.WriteAttribute(sb, "pseudo", info.NickName);
			if (info.Email != null)
				s_builder.WriteAttribute(sb, "email", info.Email);
			if (info.IsAdmin)
				s_builder.WriteAttribute(sb, "admin", true);
			if (info.PukCode != null)
				s_builder.WriteAttribute(sb, "puk-code", info.PukCode);
			if (info.PinCode != null)
				s_builder.WriteAttribute(sb, "pin-code", info.PinCode);
			if (info.PrintPassword != null)
				s_builder.WriteAttribute(sb, "print-password", info.PrintPassword);
			if (info.HomeFolder != null)
				s_builder.WriteAttribute(sb, "home-folder", info.HomeFolder);
			s_builder.WriteLine(sb, closed ? "/>" : ">", 0);
		}

		#endregion

		#region OutputListDirectoriesInfo

		/// <summary>
		/// Writes every directory as an empty awd:directory element inside awd:directories, without
		/// configuration content, with the default directory id as an attribute.
		/// </summary>
		internal void OutputListDirectoriesInfo(StringBuilder sb, bool extended)
		{
			s_builder.Write(sb, "<awd:directories", 1);
			s_builder.WriteAttribute(sb, "default", Context.Directories.DefaultDirectory);
			s_builder.WriteLine(sb, ">", 0);

			foreach (UserDirectory dir in Context.Directories.EnumDirectories())
			{
				OutputDirectoryInfo(sb, dir, true, extended);
			}

			s_builder.WriteLine(sb, "</awd:directories>", 1);
		}

		#endregion

		#region OutputDirectoryListCardsInfo

		/// <summary>
		/// Writes the self-registered cards of the token's user as awd:card elements. The awd:cards
		/// start tag is finished lazily, so no cards gives an empty element, and one or more gives
		/// an element with children.
		/// </summary>
		internal void OutputDirectoryListCardsInfo(StringBuilder sb, UserDirectory directory, Token token)
		{
			if (!(directory.Authority is ISelfRegistrableAuthority))
				throw new Exception($"We cannot list all the cards for the directory {directory} because it doesn't allow self registration");

			s_builder.Write(sb, "<awd:cards", 1);
			s_builder.WriteAttribute(sb, "directory", directory.Id);
			// Despite its name, first becomes true once the start tag has been closed, which
			// happens on the first card.
			bool first = false;

			List<JsonObject> listCards = ((ISelfRegistrableAuthority)directory.Authority).ListSelfRegistrationEntries(directory, token.Name, token.Domain);
			foreach (JsonObject card in listCards)
			{
				if (!first)
				{
					s_builder.WriteLine(sb, ">", 0);
					first = true;
				}

				var expiration = card.Get<DateTime?>("crdEXPIRATION");
				// A card counts as expired when it has an expiration not later than local now; a
				// card without an expiration is never expired.
				bool isExpired = expiration != null && expiration <= DateTime.Now;

				s_builder.Write(sb, "<awd:card ", 2);
				s_builder.WriteAttribute(sb, "id", card.Get<string>("crdCARDID"));
				s_builder.WriteAttribute(sb, "domain", card.Get<string>("crdDOMAIN"));
				s_builder.WriteAttribute(sb, "user", card.Get<string>("crdUSER"));
				s_builder.WriteAttribute(sb, "created", card.Get<DateTime>("crdCREATED"));
				s_builder.WriteAttribute(sb, "updated", card.Get<DateTime>("crdUPDATED"));
				s_builder.WriteAttribute(sb, "expiration", card.Get<DateTime?>("crdEXPIRATION"));
				s_builder.WriteAttribute(sb, "locked", card.Get<bool>("crdLOCKED"));
				s_builder.WriteAttribute(sb, "lost", card.Get<bool>("crdLOST"));
				s_builder.WriteAttribute(sb, "billingcode", card.Get<string>("crdBILLINGCODE"));
				s_builder.WriteAttribute(sb, "lastseen", card.Get<DateTime?>("crdLASTSEEN"));
				s_builder.WriteAttribute(sb, "lastqueue", card.Get<string>("crdLASTQUEUE"));
				s_builder.WriteAttribute(sb, "logincount", card.Get<int>("crdLOGINCOUNT"));
				s_builder.WriteAttribute(sb, "retries", card.Get<int>("crdRETRIES"));
				s_builder.WriteAttribute(sb, "isexpired", isExpired);
				s_builder.WriteAttributeOptional(sb, "selfreg", card.Get<string>("crdSELFREG"));
				s_builder.WriteAttribute(sb, "identicode", card.Get<long?>("crdIDENTICODE"));
				s_builder.WriteAttributeOptional(sb, "fullname", card.Get<string>("crdFULLNAME"));
				s_builder.WriteAttributeOptional(sb, "label", card.Get<string>("crdLABEL"));
				s_builder.WriteAttributeOptional(sb, "extra1", card.Get<string>("crdEXTRA1"));
				s_builder.WriteAttributeOptional(sb, "extra2", card.Get<string>("crdEXTRA2"));
				s_builder.WriteLine(sb, "/>", 0);
			}

			if (first)
			{
				s_builder.WriteLine(sb, "</awd:cards>", 1);
			}
			else
			{ // emtpy
				s_builder.WriteLine(sb, "/>", 0);
			}
		}

		#endregion //OutputDirectoryListCardsInfo

		/// <summary>
		/// Ownership means the card id appears, by exact ordinal match, among the self-registration
		/// entries listed for the token's name and domain; a null list means the card is not owned.
		/// The cast throws for a directory whose authority is not self-registrable.
		/// </summary>
		private static bool IsCardOwnedBy(UserDirectory directory, Token token, string cardId)
		{
			List<JsonObject> cards = ((ISelfRegistrableAuthority)directory.Authority).ListSelfRegistrationEntries(directory, token.Name, token.Domain);
			return cards != null && cards.Any(card => string.Equals(card.Get<string>("crdCARDID"), cardId, StringComparison.Ordinal));
		}

		#endregion //Local methods...

	}
}
