/*
 * Builds the central agent object, which can be used across application domains, and gives its
 * helpers access to one shared context. The constructor wires the context, a locator, two image
 * caches and one sub-component per area, each given a reference back to this agent. The agent also
 * builds one backup agent from the same context. Security helpers check a session token, then the
 * "$admin" instance, admin status and the licence family, and filter queues, groups and jobs
 * through ACL results cached on each token. Output helpers write station and archive elements into
 * a StringBuilder through the shared static XML writer, and the sort helpers classify queues and
 * stations and order them by string keys.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{
	using Renvolia;
	using Renvolia.Authentication;
	using Renvolia.Collections.Caching;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Globalization;
	using Renvolia.Globalization.Wml;
	using Renvolia.Configuration;
	using Renvolia.Security.Cryptography;
	using Renvolia.Threading;
	using Renvolia.Tools;
	using Renvolia.Tools.Crystal;
	using Renvolia.Watchdoc;
	using Renvolia.Watchdoc.Profiles;
	using Renvolia.Watchdoc.Archiving;
	using Renvolia.Watchdoc.DSP;
	using Renvolia.Watchdoc.DSP.Crystal;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Jobs;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Watchdoc.SpoolMonitor.WES.Scan;
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;
	using System.Runtime.CompilerServices;
	using System.Security;
	using System.Security.Principal;
	using System.Text;
	using System.Threading;

	/// <summary>AWD manageable instance class</summary>
	public sealed partial class CrystalAWD : MarshalByRefObject, IDisposable
	{
		#region XML Templates...

		/// <summary>
		/// XML namespace constants kept on the agent for use in the XML it emits.
		/// </summary>
		internal const string XMLNSURL30 = "http://www.ralvaza.fr/AWD/Crystal/3.0";
		internal const string XMLNSURL = "http://www.renvolia.com/XML/Watchdoc/1.1";

		#endregion

		#region Private Members...

		/// <summary>
		/// Set once by Dispose(bool) and read back through IsDisposed; nothing in this class blocks
		/// calls after disposal.
		/// </summary>
		private bool m_disposed;

		/// <summary>
		/// Holds the backup agent only on a primary instance; on the backup itself it stays null,
		/// so there is never more than one level of backup.
		/// </summary>
		private CrystalAWD m_agentBackup;

		#region Class members...

		/// <summary>
		/// Shared by all instances and only changed through Interlocked.Increment in ReportError,
		/// so concurrent failures each get a distinct number.
		/// </summary>
		private static long s_errorCounter = 0L;

		#endregion

		#endregion

		#region Constructors...

		///<summary>Construit une instance d' un agent.</summary>
		public CrystalAWD(WatchdocContext context)
			: this(context, false)
		{ }

		/// <summary>
		/// The isBackup flag stops the recursion: a primary agent builds exactly one backup, and
		/// that backup, built with true, builds none.
		/// </summary>
		private CrystalAWD(WatchdocContext context, bool isBackup)
		{
			this.Description = "Crystal Component for " + Oem.Watchdoc.Name;

			// Cost is the byte length of each cached image, so the 500,000,000 cap limits total
			// bytes rather than entry count; keys are compared ignoring case, so "A.png" and
			// "a.png" hit the same entry.
			this.CachedPictures = new CostAwareLRUCache<string, byte[]>(calculateCost: (bitmap) => checked(bitmap.Length), maxCapacity: 500_000_000L, clampToMax: true, comparer: StringComparer.OrdinalIgnoreCase);
			// A separate cache with the same byte-based budget, so identicons and pictures do not
			// evict each other.
			this.CachedIdenticons = new CostAwareLRUCache<string, byte[]>(calculateCost: (bitmap) => checked(bitmap.Length), maxCapacity: 500_000_000L, clampToMax: true, comparer: StringComparer.OrdinalIgnoreCase);

			// Context must be assigned before the locator is created, because the locator is built
			// from this.Context.
			this.Context = context;

			// The backup shares the same context object but has its own caches and sub-components.
			if (!isBackup) m_agentBackup = new CrystalAWD(context, true);

			this.Locator = new WatchdocLocator(this.Context);

			// Each sub-component receives this agent, so they are created only after Context and
			// Locator are in place.
			this.Filters = new CrystalFilter(this);
			this.Directories = new CrystalDirectory(this);
			this.DataSources = new CrystalDataSource(this);
			this.Profiles = new CrystalProfile(this);
			this.Jobs = new CrystalJob(this);
			this.Scans = new CrystalScan(this);
			this.Queues = new CrystalQueue(this);
			this.Archives = new CrystalArchive(this);
			this.Wes = new CrystalDSP(this);
			this.NotificationsSchedules = new CrystalNotificationsSchedule(this);
			this.Domain = new CrystalDomain(this);
			this.PrintClients = new CrystalPrintClient(this);
			this.GeoSites = new CrystalGeoSite(this);
			this.WindowsClients = new CrystalWindowsClient(this);

			// The web server component is created last, after every other sub-component it could
			// reach through the agent exists.
			this.WebServer = new CrystalDspServer(this);
		}

		#endregion

		#region HAL Information...

		/// <summary>
		/// Fixed identifiers; only Description and Version vary between runs.
		/// </summary>
		public string Id => "CRYSTALAWD";
		public string Name => "CrystalAWD";
		public string Description { get; }
		public string Product => Oem.Watchdoc.Name;

		/// <summary>Retourne la version du serveur AWD</summary>
		public string Version => AWDSpoolMonitor.ServerVersion;

		/// <summary>Retourne la version des données pour Watchdoc</summary>
		public string DataVersion => "1.1.0";

		#endregion

		#region Query Attributes...

		/// <summary>The configured login method</summary>
		public WatchdocLocator Locator { get; }

		/// <summary>Context associé à cet agent</summary>
		internal WatchdocContext Context { get; }

		/// <summary>Web Server</summary>
		internal CrystalDspServer WebServer { get; }

		/// <summary>Filters</summary>
		internal CrystalFilter Filters { get; }

		/// <summary>Directories</summary>
		internal CrystalDirectory Directories { get; }

		/// <summary>Data sources</summary>
		internal CrystalDataSource DataSources { get; }

		/// <summary>Security profiles</summary>
		internal CrystalProfile Profiles { get; }

		/// <summary>Jobs</summary>
		internal CrystalJob Jobs { get; }

		/// <summary>Scans</summary>
		internal CrystalScan Scans { get; }

		/// <summary>Files d'attente</summary>
		internal CrystalQueue Queues { get; }

		/// <summary>Documents archivés</summary>
		internal CrystalArchive Archives { get; }

		/// <summary>Serveur DSP</summary>
		internal CrystalDSP Wes { get; }

		/// <summary>Dommaine</summary>
		internal CrystalDomain Domain { get; }

		/// <summary>NotificationsSchedules</summary>
		internal CrystalNotificationsSchedule NotificationsSchedules { get; }

		/// <summary>Imprimantes</summary>
		internal CrystalPrintClient PrintClients { get; }

		/// <summary>Sites</summary>
		internal CrystalGeoSite GeoSites { get; }

		/// <summary>WindowsClients</summary>
		internal CrystalWindowsClient WindowsClients { get; }

		#endregion

		/// <summary>
		/// Standard dispose pattern: the managed work happens in Dispose(true) and finalization is
		/// then suppressed.
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Only the managed branch disposes the backup; both branches drop the reference and mark
		/// the agent disposed, so calling this twice is harmless.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (m_agentBackup != null) m_agentBackup.Dispose();
			}
			m_agentBackup = null;
			m_disposed = true;
		}

		///<summary>Force le serveur a ne pas arrêter son processus en cas d'inactivité.</summary>
		public override Object InitializeLifetimeService()
		{
			// A null lease means the remoting runtime never expires this object, so it stays alive
			// while idle.
			return null;
		}

		///<summary>Instance de l' agent backup (en cas de reset de l' agent principal par exemple).</summary>
		public CrystalAWD AgentBackup
		{
			// Null on a backup agent and after disposal.
			get { return m_agentBackup; }
		}

		#region Watchdoc Authentication API...

		///<summary>Report if the AWD has been disposed.</summary>
		public bool IsDisposed
		{
			get { return m_disposed; }
		}

		#endregion

		internal static CrystalXmlWriter Builder
		{
			// Returns the shared static writer that OutputStationInfo and OutputArchiveInfo also
			// use.
			get { return s_builder; }
		}

		#region Error Functions...

		/// <summary>
		/// Logs the failure with a process-wide sequence number and returns an exception for the
		/// caller to use. Configuration and contract failures are rewrapped as
		/// InvalidOperationException with their message kept, and a SecurityException is also
		/// written to the event log as a failure audit but returned unchanged. Example: the third
		/// failure in the process is logged as "Execution failed (msg) #3".
		/// </summary>
		internal static Exception ReportError(string message, Exception e)
		{
			// Interlocked keeps the number unique when several threads fail at once.
			long num = Interlocked.Increment(ref CrystalAWD.s_errorCounter);

			Sioux.Error(string.Format("Execution failed ({0}) #{1}", message, num), e);
			if (e is System.Security.SecurityException)
			{
				Sioux.EventLog("A security exception was thrown when calling " + message + ": " + e.Message, EventLogEntryType.FailureAudit);
			}
			else if (e is SiouxConfigurationException)
			{
				e = new InvalidOperationException("Encapsulated SiouxConfigurationException: " + e.Message);
			}
			else if (e is ContractException contractEx)
			{
				e = new InvalidOperationException("Assertion Failed: " + contractEx.UserMessage);
			}

			return e;
		}

		#endregion

		public void SetTokenCulture(string session_id, string culture)
		{
			// An empty culture is rejected with ArgumentNullException, the same as null.
			if (string.IsNullOrEmpty(culture)) throw new ArgumentNullException(nameof(culture));
			// With no session there is no token to update, so the call does nothing.
			if (string.IsNullOrEmpty(session_id)) return; // dommage, on aurait aimé set le culture du CrystalAWD

			var tok = this.GetToken(session_id);
			// An unknown or expired session is only logged as a warning; the caller gets no error.
			if (tok == null)
			{
				Sioux.Warning("Tried to set culture of unknown/expired session " + session_id + " to " + culture);
				// let it pass
				return;
			}

			// Stored on the token, so later culture lookups through GetCultureFromToken return it
			// when the caller passes none.
			tok.Culture = culture;
		}

		#region Security...

		public bool CheckTokenIsValid(string session_id)
		{
			// Only verifies the session; unlike CheckTokenIsAdmin it does not look at admin
			// status.
			return this.Context.Authentication.VerifyToken(session_id);
		}

		private Token GetToken(string sessionId)
		{
			return this.Context.Authentication.GetToken(sessionId);
		}

		public bool CheckTokenIsWatchdocAdmin(string session_id)
		{
			// The token found is discarded; CheckSecurityIsAdmin uses the private overload when it
			// needs it.
			return this.CheckTokenIsAdmin(session_id, out _);
		}

		/// <summary>
		/// The checks run in a fixed order and stop at the first failure: session valid, token
		/// found, instance "$admin", admin flag, account not disabled, account not expired. The out
		/// token is set as soon as it is found, so callers may receive a non-null token even when
		/// the result is false.
		/// </summary>
		private bool CheckTokenIsAdmin(string session_id, out Token token)
		{
			token = null;
			// Verification comes before GetToken, so an expired session fails here without a token
			// lookup.
			if (!this.Context.Authentication.VerifyToken(session_id))
			{
				// no such session
				if (Sioux.IsAudit) Sioux.Audit("Session #" + session_id + " is invalid or has expired", true);
				return false;
			}

			token = this.Context.Authentication.GetToken(session_id);
			if (token == null)
			{
				if (Sioux.IsAudit) Sioux.Audit("Token not found for session #" + session_id, true);
				return false;
			}

			// Only tokens opened on the "$admin" instance can pass, whatever their admin flag
			// says.
			if (token.Instance != "$admin")
			{ // mmm... does not sound like a watchdoc admin?!?
				if (Sioux.IsAudit) Sioux.Audit($"Token {token} for unknown instance ({token.Instance})", true);
				return false;
			}

			// is this an admin?
			if (!token.IsAdmin)
			{
				// The last three denials also write a failure audit to the event log naming the
				// account, whether or not auditing is on.
				if (Sioux.IsAudit) Sioux.Audit($"Token {token} is not an operator!", true);

				// notify the EventLog that a non-admin user tried to connect
				Sioux.EventLog($"The user '{token.Account}' was denied access to the web administration because he/she is not an operator: {token}", EventLogEntryType.FailureAudit);
				return false;
			}

			if (token.AccountDisabled)
			{ // compte désactivé
				if (Sioux.IsAudit) Sioux.Audit($"Token {token} is an administrator, but his/her account is disabled!", true);

				// notify the EventLog that a disabled user tried to connect
				Sioux.EventLog($"The user '{token.Account}' was denied access to the web administration because his/her account is disabled: {token}", EventLogEntryType.FailureAudit);
				return false;
			}

			if (token.AccountExpired)
			{ // compte expiré
				if (Sioux.IsAudit) Sioux.Audit($"Token {token} is an administrator, but his/her account has expired!", true);

				// notify the EventLog that an expired user tried to connect
				Sioux.EventLog($"The user '{token.Account}' was denied access to the web administration because his account has expired: {token}", EventLogEntryType.FailureAudit);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Maps the licence family to the product flag that rights must contain: SE and XE both
		/// need the SE flag, SENTINEL and TAKEAWAY need their own flags, and Unknown passes only
		/// when rights is exactly All. Example: rights = SE on a SENTINEL licence returns false.
		/// Any other family code throws.
		/// </summary>
		internal bool CheckProductFamily(CrystalProducts rights)
		{
			switch (this.Context.License.FamilyCode)
			{
				case WatchdocFamilyCode.SE:
				case WatchdocFamilyCode.XE:
				{
					if (!rights.HasFlag(CrystalProducts.SE)) return false;
					break;
				}

				case WatchdocFamilyCode.SENTINEL:
				{
					if (!rights.HasFlag(CrystalProducts.SENTINEL)) return false;
					break;
				}

				case WatchdocFamilyCode.TAKEAWAY:
				{
					if (!rights.HasFlag(CrystalProducts.TAKEAWAY)) return false;
					break;
				}

				case WatchdocFamilyCode.Unknown:
				{
					return (rights == CrystalProducts.All);
				}

				default:
				{
					throw new InvalidOperationException("Unexpected family code " + this.Context.License.FamilyCode.ToString());
				}
			}

			// Reached only when the matching flag was present.
			return true;
		}

		/// <summary>
		/// Throws with the localized "security/access/denied" message instead of returning false,
		/// and returns the token on success so callers can use its culture and roles.
		/// </summary>
		internal Token CheckSecurityIsAdmin(string session_id, CrystalProducts rights)
		{
			if (!this.CheckTokenIsAdmin(session_id, out var token) || token == null)
			{
				// The token can be null here, so the culture passed to the language pack may be
				// null too.
				throw new InvalidOperationException(WmlMessages.CurrentApplication.GetLanguagePack(token?.Culture).GetMessage("security/access/denied"));
			}

			if (!this.CheckProductFamily(rights))
			{
				// Past the first check the token is non-null, so its culture is used directly.
				throw new InvalidOperationException(WmlMessages.CurrentApplication.GetLanguagePack(token.Culture).GetMessage("security/access/denied"));
			}

			return token;
		}

		/// <summary>
		/// An explicit culture wins; otherwise the token's stored culture is used, and an unknown
		/// session gives null rather than an error.
		/// </summary>
		internal string GetCultureFromToken(string session_id, string specifiedCulture)
		{
			if (!string.IsNullOrEmpty(specifiedCulture)) return specifiedCulture;
			if (!this.Context.Authentication.TryGetToken(session_id, out var token)) return null;
			if (token == null) return null;
			return token.Culture;
		}

		#endregion Security (Legacy)...

		/// <summary>
		/// Writes one self-closed station element; a null station writes nothing.
		/// </summary>
		internal void OutputStationInfo(StringBuilder sb, IStation station, string instance)
		{
			if (station == null) return;

			s_builder.Write(sb, "<awd:station", 2); //NON-NLS
			s_builder.WriteAttribute(sb, "name", station.Name); //NON-NLS
			s_builder.WriteAttribute(sb, "dns", station.DNS); //NON-NLS
			s_builder.WriteAttribute(sb, "ip", station.IP); //NON-NLS

			// AWD n'a pas de sessions mais on peut les mettre plus tard. On considèbre qu'une station est visible soit si elle
			// n'a pas de session, soit uniquement en mode $admin
			if (station is Station station1 && instance != null) s_builder.WriteAttribute(sb, "jobs", station1.JobsVisible(instance)); //NON-NLS

			s_builder.WriteLine(sb, "/>", 0);
		}

		/// <summary>
		/// Writes one archive element with its metadata followed by canprint and candelete flags
		/// that depend on who is asking. Users on the "$admin" instance who pass
		/// RolesIsAdminArchives get both flags true; other admins get both false without a manager,
		/// else both only if they are the manager. Other users can always print, but delete only if
		/// they are the manager and the manager does not start with "$GLOBAL".
		/// </summary>
		internal void OutputArchiveInfo(StringBuilder sb, IHALArchive archive, Token user)
		{
			s_builder.Write(sb, "<awd:archive", 2); //NON-NLS
			s_builder.WriteAttribute(sb, "id", archive.Id); //NON-NLS
			s_builder.WriteAttribute(sb, "queue-id", archive.QueueId); //NON-NLS
			s_builder.WriteAttribute(sb, "queue-name", archive.QueueName); //NON-NLS
			s_builder.WriteAttribute(sb, "title", archive.Title); //NON-NLS
			s_builder.WriteAttribute(sb, "type", archive.Type); //NON-NLS
			s_builder.WriteAttribute(sb, "user", archive.Owner); //NON-NLS
			s_builder.WriteAttribute(sb, "fullname", archive.OwnerFullName); //NON-NLS
			s_builder.WriteAttribute(sb, "owner", archive.Owner); //NON-NLS
			s_builder.WriteAttribute(sb, "manager", archive.Manager); //NON-NLS
			s_builder.WriteAttribute(sb, "station", archive.Station); //NON-NLS
			s_builder.WriteAttribute(sb, "stationip", archive.StationIP); //NON-NLS

			// The code attribute is left out when the archive has none.
			if (archive.Code != null) s_builder.WriteAttribute(sb, "code", archive.Code); //NON-NLS

			s_builder.WriteAttribute(sb, "pages", archive.Pages); //NON-NLS
			s_builder.WriteAttribute(sb, "copies", archive.Copies); //NON-NLS
			s_builder.WriteAttribute(sb, "size", archive.Size); //NON-NLS
			s_builder.WriteAttribute(sb, "media", archive.Media); //NON-NLS
			s_builder.WriteAttribute(sb, "color", archive.Color); //NON-NLS
			s_builder.WriteAttribute(sb, "created", archive.Created); //NON-NLS

			// DateTime.MaxValue means the archive never expires, so neither expires nor remaining
			// is written.
			if (archive.Expires < DateTime.MaxValue)
			{ //expirable
				var expires = archive.Expires;
				s_builder.WriteAttribute(sb, "expires", expires); //NON-NLS
				// Seconds left from the local clock, truncated; example: expiring 90.7 seconds
				// from now writes 90, and an archive already past its date gives a negative value.
				s_builder.WriteAttribute(sb, "remaining", (long) expires.Subtract(DateTime.Now).TotalSeconds); //NON-NLS
			}

			s_builder.WriteAttribute(sb, "sticky", archive.IsSticky); //NON-NLS
			s_builder.WriteAttribute(sb, "zipped", archive.IsZipped); //NON-NLS

			if (user.Instance == "$admin")
			{ // admin
				if (this.RolesIsAdminArchives(user))
				{ // tout pouvoir aux admins archives(pas du cachot)
					s_builder.WriteAttribute(sb, "canprint", true); //NON-NLS
					s_builder.WriteAttribute(sb, "candelete", true); //NON-NLS //NON-NLS
				}
				else
				{
					if (archive.Manager == null)
					{
						s_builder.WriteAttribute(sb, "canprint", false); //NON-NLS
						s_builder.WriteAttribute(sb, "candelete", false); // PAS LE DROIT SANS MANAGER //NON-NLS
					}
					else
					{
						// Plain string equality, so the manager must match the account exactly,
						// including case.
						s_builder.WriteAttribute(sb, "canprint", archive.Manager == user.Account); //NON-NLS
						s_builder.WriteAttribute(sb, "candelete", archive.Manager == user.Account); //NON-NLS
					}
				}
			}
			else
			{ // user
				if (archive.Manager == null)
				{
					s_builder.WriteAttribute(sb, "candelete", false); // LES IMPRIMÉS SANS MANAGER SONT ARCHIVÉS SPÉCIAUX //NON-NLS //NON-NLS
				}
				else if (archive.Manager.StartsWith("$GLOBAL", StringComparison.Ordinal))
				{
					s_builder.WriteAttribute(sb, "candelete", false); // LES IMPRIMÉS SANS IDENTIFICATION SONT ARCHIVÉS SPÉCIAUX REDIRIGÉS !!! //NON-NLS //NON-NLS
				}
				else
				{
					s_builder.WriteAttribute(sb, "candelete", archive.Manager == user.Account); //NON-NLS //NON-NLS //NON-NLS
				}

				s_builder.WriteAttribute(sb, "canprint", true); //NON-NLS
			}

			s_builder.CloseTag(sb);
		}

		/// <summary>
		/// Grants full visibility when the token's domain is "$MAINTENANCE", when web-admin
		/// security is turned off, or when an admin token holds "$ROLE_ADMINSYSTEM" or a role the
		/// profiles treat as equivalent. Otherwise the callers fall back to per-queue or per-group
		/// ACL checks.
		/// </summary>
		internal bool AdminUserCanSeeEverything(Token token)
		{
			if (token.Domain == "$MAINTENANCE") return true; // pouvoir total en mode maintenance

			if (!this.Context.Profiles.UseWebAdminSecurity)
			{ // on ne vérifie pas le profil de Administrateur
				return true;
			}

			if (token.IsAdmin)
			{
				if (this.RolesCheck(token, "$ROLE_ADMINSYSTEM"))
				{ // tout pouvoir aux admins systèmes
					return true;
				}

				// Roles are tried one by one and the first match returns true; a non-admin token
				// never gets here.
				foreach (string roleId in this.Context.Profiles.RolesEquivalentToAdminSystemForWebAdminSecurity())
				{
					if (this.RolesCheck(token, roleId))
					{ // tout pouvoir aux roles equivalent admin système
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Either id may be empty, and then that check is skipped. An id that does not resolve to a
		/// PrinterQueue or PrinterQueueGroup is also skipped without error; a resolved one that
		/// fails its check throws.
		/// </summary>
		internal void EnsureQueueOrGroupIsVisibleByAdmin(string queueId, string groupId, Token token)
		{
			if (!string.IsNullOrEmpty(queueId))
			{
				if (this.Context.GetQueue(queueId, false) is PrinterQueue queue)
					this.EnsureQueueIsVisibleByAdmin(queue, token);
			}
			if (!string.IsNullOrEmpty(groupId))
			{
				if (this.Context.GetGroup(groupId, false) is PrinterQueueGroup group)
					this.EnsureQueueGroupIsVisibleByAdmin(group, token);
			}
		}

		/// <summary>Clé de cache des acls d'une file</summary>
		internal static string MakeQueueAclCacheKey(string id, string right)
		{
			// Example: id "42" and right "r" give "q:42:acls:r"; the "q:" prefix keeps queue
			// entries apart from the "g:" group entries in the same token store.
			return "q:" + id + ":acls:" + right;
		}

		/// <summary>Détermine si un utilisateur a les droits d'acceder à une file</summary>
		private bool CheckQueueAdminAcl(IPrinterQueue queue, Token token, string right)
		{
			// The answer is cached on the token, so later checks with the same token reuse it
			// instead of recomputing the profile chain.
			string key = MakeQueueAclCacheKey(queue.Id, Rights.Access);

			// Queues that are not PrinterQueue instances have no profile chain to evaluate and are
			// treated as accessible.
			bool queueHasAccess = true;
			if (queue is PrinterQueue q)
			{
				var context = q.Context;
				if (!token.TryGetPermission(key, out queueHasAccess))
				{
					// Rights come from the "PT_WEB_ADMIN" profile chain, computed for this token
					// on this queue with no group.
					var acl = q.GetSecurityProfileChain("PT_WEB_ADMIN");
					var rights = acl.ComputeUserRights(context, token, q, null);
					queueHasAccess = rights.HasRight(right);
					token.SetPermission(key, queueHasAccess);
				}
			}

			return queueHasAccess;
		}

		/// <summary>
		/// Throws the localized access-denied message, and audits when auditing is on, instead of
		/// returning false.
		/// </summary>
		internal void EnsureQueueIsVisibleByAdmin(IPrinterQueue queue, Token token)
		{
			if (!this.IsQueueVisibleByAdmin(queue, token))
			{ // pas l'acl suffisant...
				if (Sioux.IsAudit) Sioux.Audit($"Token {token} does not have access to queue {queue.Id} ('{queue.Name}') !", true);
				throw new InvalidOperationException(WmlMessages.CurrentApplication.GetLanguagePack(token.Culture).GetMessage("security/access/denied"));
			}
		}

		/// <summary>
		/// Null arguments throw; full-visibility admins skip the ACL entirely.
		/// </summary>
		internal bool IsQueueVisibleByAdmin(IPrinterQueue queue, Token token)
		{
			if (queue == null) throw new ArgumentNullException(nameof(queue));
			if (token == null) throw new ArgumentNullException(nameof(token));

			// si l'admin a le droit de tout voir, OK
			if (this.AdminUserCanSeeEverything(token)) return true;

			return this.CheckQueueAdminAcl(queue, token, Rights.Access);
		}

		/// <summary>Liste des queues visibles à l'utilisateur</summary>
		internal List<TQueue> EnumQueuesVisibleByAdmin<TQueue>(Token token, bool includeGhosts = false) where TQueue : class, IPrinterQueue
		{
			if (token == null) throw new ArgumentNullException(nameof(token));

			// The full list is fetched first, and returned unchanged when the token can see
			// everything.
			List<TQueue> queues = this.Context.EnumPrinterQueues<TQueue>(includeGhosts); // All queues

			// si l'admin a le droit de tout voir, OK
			if (this.AdminUserCanSeeEverything(token)) return queues;

			// Visibility is decided by each queue's group, not by the queue's own ACL. Each
			// distinct group id is checked once, and an id with no matching group is allowed.
			// Example: A and B in g1 and C in g2, with only g1 granted, returns A and B.
			var allowedGroups = queues
				.Select(q => q.GroupId)
				.Distinct()
				.Where((id) =>
				{
					var group = this.Context.GetGroup(id, false);
					return group == null || this.CheckQueueGroupAdminAcl(group, token, Rights.Access);
				})
				.ToHashSet(StringComparer.Ordinal);

			return queues
				.Where((q) => allowedGroups.Contains(q.GroupId))
				.ToList();
		}

		internal void EnumJobsVisibleByAdmin(Token token, List<Job> list)
		{
			// Ghost queues are included here, unlike the default of EnumQueuesVisibleByAdmin.
			var queues = this.EnumQueuesVisibleByAdmin<JobQueue>(token, true /* <= includeGhosts ? */);

			foreach (var q in queues)
			{
				// Disabled queues add no jobs; the jobs of enabled ones are appended to the
				// caller's list, which is not cleared first.
				if (!q.IsEnabled) continue;
				q.ListJobs(token, list, true, null, null);
			}
		}

		#region Queue Groups...

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static string MakeQueueGroupAclCacheKey(string id, string right) => "g:" + id + ":acls:" + right;

		/// <summary>Check if an user has the specified permission on this group</summary>
		private bool CheckQueueGroupAdminAcl(PrinterQueueGroup group, Token token, string right)
		{
			// Same token-cached scheme as queues, but keyed with "g:" and the requested right, and
			// computed with the group and no queue.
			string key = MakeQueueGroupAclCacheKey(group.Id, right);

			bool groupHasAccess;
			if (!token.TryGetPermission(key, out groupHasAccess))
			{
				var acl = group.GetSecurityProfileChain("PT_WEB_ADMIN");
				var rights = acl.ComputeUserRights(group.Context, token, null, group);
				groupHasAccess = rights.HasRight(right);
				token.SetPermission(key, groupHasAccess);
			}

			return groupHasAccess;
		}

		internal void EnsureQueueGroupIsVisibleByAdmin(PrinterQueueGroup group, Token token)
		{
			// Throws the localized access-denied message, and audits when auditing is on, when the
			// group is not visible.
			if (!this.IsQueueGroupVisibleByAdmin(group, token))
			{ // pas l'acl suffisant...
				if (Sioux.IsAudit) Sioux.Audit($"Token {token} does not have access to queue group {group.Id} ('{group.Name}') !", true);
				throw new InvalidOperationException(WmlMessages.CurrentApplication.GetLanguagePack(token.Culture).GetMessage("security/access/denied"));
			}
		}

		/// <summary>Determines if a user has access to the specified queue group</summary>
		internal bool IsQueueGroupVisibleByAdmin(PrinterQueueGroup group, Token token)
		{
			// Null arguments throw; full-visibility admins skip the ACL check.
			if (group == null) throw new ArgumentNullException(nameof(group));
			if (token == null) throw new ArgumentNullException(nameof(token));

			// si l'admin a le droit de tout voir, OK
			if (this.AdminUserCanSeeEverything(token)) return true;

			return this.CheckQueueGroupAdminAcl(group, token, Rights.Access);
		}

		/// <summary>Liste des groupes visibles à l'utilisateur</summary>
		internal List<PrinterQueueGroup> EnumQueueGroupsVisibleByAdmin(Token token)
		{
			if (token == null) throw new ArgumentNullException(nameof(token));

			// All groups are returned unchanged for full-visibility admins; otherwise each group
			// is checked, and its cached result reused, against its own ACL.
			List<PrinterQueueGroup> groups = this.Context.EnumPrinterGroups(); // All queue groups

			// si l'admin a le droit de tout voir, OK
			if (this.AdminUserCanSeeEverything(token)) return groups;

			return groups
				.Where((g) => this.CheckQueueGroupAdminAcl(g, token, Rights.Access))
				.ToList();
		}

		#endregion

		#region SortListBy...

		internal static IList<TQueue> SortQueuesBy<TQueue>(ICollection<TQueue> queues, string sortKey, string restrict) where TQueue : class, IPrinterQueue
		{
			// Discards all twelve counters and keeps only the filtered, sorted list.
			return FilterAndSortQueuesBy(queues, sortKey, restrict, out _, out _, out _, out _, out _, out _, out _, out _, out _, out _, out _, out _);
		}

		internal static IList<TQueue> FilterAndSortQueuesBy<TQueue>(
			ICollection<TQueue> queues,
			string sortKey,
			string restrict,
			out int nDefault,
			out int nEnabled,
			out int nDisabled,
			out int nRemote,
			out int nUsed,
			out int nError,
			out int nSupplies,
			out int nPhysical,
			out int nVirtual,
			out int nUniversal,
			out int nExternal,
			out int nVip
		) where TQueue : class, IPrinterQueue
		{
			// A null sort key means no list is built, so the method then only computes counters
			// and returns null.
			SortedList<string, TQueue> sorted = sortKey == null ? null : new SortedList<string, TQueue>(queues.Count);

			// Restrict names are compared in lower case, and an empty value means "all".
			if (string.IsNullOrEmpty(restrict)) restrict = "all";
			else restrict = restrict.ToLowerInvariant();

			// One stack per category, used only for its count and to test with Peek whether the
			// current queue was just pushed. Each queue is pushed into every category it belongs
			// to, so the counters overlap: an enabled physical queue counts in default, enabled
			// and physical.
			var l1 = new Stack<TQueue>();
			var l2 = new Stack<TQueue>();
			var l3 = new Stack<TQueue>();
			var l4 = new Stack<TQueue>();
			var l5 = new Stack<TQueue>();
			var l6 = new Stack<TQueue>();
			var l7 = new Stack<TQueue>();
			var l8 = new Stack<TQueue>();
			var l9 = new Stack<TQueue>();
			var l10 = new Stack<TQueue>();
			var l11 = new Stack<TQueue>();
			var l12 = new Stack<TQueue>();

			// A queue that throws while being classified or added is skipped, and categories it
			// was already pushed into still count it.
			foreach (TQueue queue in queues)
			{
				try
				{
					if (queue == null) continue;

					QueueType queueType = queue.Type;
					// External queues go only into the external category, apart from VIP, whatever
					// their enabled state.
					if (queueType == QueueType.External)
					{
						l11.Push(queue); // externes
					}
					else if (queue.IsEnabled)
					{ // ACTIVES
						l2.Push(queue); // actives

						// Enabled remote queues count as remote and skip the default, error, type,
						// supplies and used checks.
						if (queueType == QueueType.Remote)
						{
							l4.Push(queue); // remotes
						}
						else
						{ // pas remote -> mettre dans defaut
							l1.Push(queue); // défaut

							if (queue.IsError || queue.IsWarning || queue.IsPaperJam)
							{ // en erreur (hors spouleur en attente)
								l6.Push(queue);
							}

							HALDeviceStatus queueStatus = queue.Status;

							if (queueType == QueueType.Virtual)
							{
								l8.Push(queue);  // virtuelles
							}
							else if (queueType == QueueType.Universal)
							{
								l9.Push(queue); // universelles
							}
							else
							{ // pas virtuelle ou universelle !
								// Spooler queues are counted as physical too.
								if (queueType == QueueType.Physical || queueType == QueueType.Spooler)
								{
									l7.Push(queue);  // physiques
								}

								if (queue.IsTonerOut || queue.IsPaperOut || queue.IsTonerLow)
								{ // en consommables
									l5.Push(queue);
								}
							}

							// A queue counts as used when it is busy or unavailable, or when it
							// has pages blocked or waiting.
							if (queueStatus == HALDeviceStatus.Unavailable || queueStatus == HALDeviceStatus.Transmitting)
							{ // utilisées
								l3.Push(queue);
							}
							else if (queue.PagesBlocked != 0 || queue.PagesToPrint != 0)
							{ // des pages à imprimer
								l3.Push(queue);
							}
						}
					}
					else
					{ // DISABLED
						l10.Push(queue); // disabled
						// A disabled queue counts as in error only when the machine is off.
						if (queue.DisabledReason == QueueDisabledReason.MachineOff)
						{ // error
							l6.Push(queue);
						}
					}
					if (queue.IsVip)
						l12.Push(queue);

					// Since stacks only grow, a top equal to the current queue means it was pushed
					// in this pass; otherwise continue leaves it out of the sorted list. "groups"
					// leaves out every queue, and an unknown restrict keeps all of them.
					switch (restrict)
					{
						case "default":  if (l1.Count > 0 && l1.Peek() == queue) break; continue;
						case "enabled":  if (l2.Count > 0 && l2.Peek() == queue) break; continue;
						case "disabled": if (l10.Count > 0 && l10.Peek() == queue) break; continue;
						case "remote":   if (l4.Count > 0 && l4.Peek() == queue) break; continue;
						case "used":     if (l3.Count > 0 && l3.Peek() == queue) break; continue;
						case "error":    if (l6.Count > 0 && l6.Peek() == queue) break; continue;
						case "supplies": if (l5.Count > 0 && l5.Peek() == queue) break; continue;
						case "physical": if (l7.Count > 0 && l7.Peek() == queue) break; continue;
						case "virtual":  if (l8.Count > 0 && l8.Peek() == queue) break; continue;
						case "universal":if (l9.Count > 0 && l9.Peek() == queue) break; continue;
						case "external": if (l11.Count > 0 && l11.Peek() == queue) break; continue;
						case "vip":      if (l12.Count > 0 && l12.Peek() == queue) break; continue;
						case "all": break;
						case "groups": continue;
						default: break;
					}

					// Counting is already done, so skipping the sort here still leaves the
					// counters right.
					if (sorted == null) continue;
					switch (sortKey)
					{
						case "id":
							sorted.Add(queue.Id, queue);
							break;
						case "name":
							// Appending the id keeps keys unique when names repeat; example: "Lab"
							// + "7" gives "Lab7".
							sorted.Add(queue.Name + queue.Id, queue);
							break;
						case "jobs":
							// Numbers are padded so string order matches numeric order, with the
							// name as tie-break.
							sorted.Add(KTL.Pad(queue.JobsBlocked, 5) + KTL.Pad(queue.PagesBlocked, 5) + queue.Name, queue);
							break;
						case "delay":
							// The delay is truncated to whole seconds before padding.
							sorted.Add(KTL.Pad((int) queue.Delay.TotalSeconds, 8) + queue.Name, queue);
							break;
						case "pages":
							sorted.Add(KTL.Pad(queue.PagesToPrint, 5) + KTL.Pad(queue.JobsToPrint, 5) + queue.Name, queue);
							break;
						default:
							// SortedList.Add throws on a duplicate key, and the catch below then
							// drops that queue from the list.
							sorted.Add(queue.Id, queue);
							break;
					}
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					continue;
				}
			}

			nDefault = l1.Count;
			nEnabled = l2.Count;
			nDisabled = l10.Count;
			nRemote = l4.Count;
			nUsed = l3.Count;
			nError = l6.Count;
			nSupplies = l5.Count;
			nPhysical = l7.Count;
			nVirtual = l8.Count;
			nUniversal = l9.Count;
			nExternal = l11.Count;
			nVip = l12.Count;

			// Values are in ascending key order; null when no sort key was given.
			return sorted?.Values;
		}

		internal IList<Station> SortStationsBy(ICollection<Station> stations, string sortKey)
		{
			// Every key ends with the running position i, so two stations with the same name or IP
			// still get distinct keys. Null entries are skipped but still advance i.
			SortedList<string, Station> sorted = new SortedList<string, Station>(stations.Count);

			var i = 0;
			try
			{
				switch (sortKey)
				{
					case "name":
						foreach (Station station in stations)
						{
							i++;
							if (station != null) sorted.Add(station.Name + station.IP + i, station);
						}
						break;
					case "ip":
						foreach (Station station in stations)
						{
							i++;
							if (station != null) sorted.Add(station.IP + station.DNS + i, station); //NON-NLS
						}
						break;
					case "dns":
						foreach (Station station in stations)
						{
							i++;
							if (station != null) sorted.Add(station.DNS + station.IP + i, station); //NON-NLS
						}
						break;
					case "jobs":
						foreach (Station station in stations)
						{
							i++;
							if (station != null) sorted.Add(station.Jobs.ToString().PadLeft(5, '0') + station.IP + i, station); //NON-NLS
						}
						break;
					default:
						foreach (Station station in stations)
						{
							i++;
							if (station != null) sorted.Add(station.Name + i, station); //NON-NLS
						}
						break;
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				// On a failure the stations sorted so far are returned rather than the error.
				return sorted.Values;
			}
			return sorted.Values;
		}

		#endregion
	}
}
