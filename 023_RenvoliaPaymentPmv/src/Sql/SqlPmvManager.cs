/*
 * Implements a quota plugin over an external SQL database, reading and writing the pmv table and
 * the preauthorizations table through one SqlProxy. Init must run first: it builds the proxy from
 * configuration, connects once, checks the schema to set DbVersion, and only then marks the
 * manager ready and read-only or not. Public methods build select, insert, update or delete
 * queries on the shared proxy, map rows to SqlPmvAccount or SqlPmvPreAuthorization objects, and
 * send every query through the timed Execute wrappers at the end of the class. Write methods
 * refuse to run when the database is read-only, and pre-authorization methods do nothing on a
 * version 4.5 database.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Data;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization;
using Renvolia.Threading;
using Renvolia.Tools;

namespace Renvolia.Payment.Pmv.Sql
{
	/// <summary>Gestion des Quotas stockés dans un SGBD externe</summary>
	public sealed class SqlPmvManager : IPmvPlugin
	{
		/// <summary>
		/// Static log sink shared by all instances; every message of this class goes through it,
		/// and its IsDebug, IsInfo and similar flags gate the costlier log strings.
		/// </summary>
		private static readonly SiouxSink Sioux = new("QUOTA", "SqlPmvManager");

		/// <summary>
		/// Lifecycle state: m_ready and m_status move together from "Offline" to "Loading" to
		/// "Ready" in Init and back to "Offline" in Shutdown; m_sqlProxy stays set after Shutdown,
		/// so query methods keep working on it.
		/// </summary>
		private bool m_ready = false;
		private SqlProxy m_sqlProxy = null;
		private bool m_isReadOnly = false;
		private PmvDbVersion m_dbVersion;
		/// <summary>
		/// Human-readable state returned by Status; a failed Init leaves it at "Loading" because
		/// the exception is rethrown before it becomes "Ready".
		/// </summary>
		[NotNull] private string m_status = "Offline";
		[CanBeNull] private string? m_lastErrorMessage;
		[CanBeNull] private Version? m_serverVersion;
		/// <summary>
		/// Starts as the creation time in ticks and is renewed by ChangeApplicationSessionId; it
		/// appears in hex in the connection's application name so each session can be told apart on
		/// the server.
		/// </summary>
		private long m_applicationSessionId = DateTime.Now.Ticks;

		public Bank Manager { get; }

		/// <summary>Initializes this instance</summary>
		public SqlPmvManager(Bank manager)
		{
			this.Manager = manager;
		}

		public string Status => m_status;

		internal SqlProxy? SQL => m_sqlProxy;

		/// <summary>
		/// Column lists that CheckDataBase passes to PmvCheckDbStatus.CheckTable to validate each
		/// table; the pmv list is in the same order as the select lists and the insert values used
		/// below, with pmvID first.
		/// </summary>
		static readonly string[] RequiredFieldsPMV = new[] { "pmvID", "pmvTYPE", "pmvCODE", "pmvMODE", "pmvNAME", "pmvDOMAIN", "pmvUSER", "pmvLOCKED", "pmvMASTER", "pmvVALUE", "pmvPREVIOUSVALUE", "pmvTOTALUSED", "pmvQUOTA", "pmvMARGE", "pmvLASTOPERATION", "pmvLASTTRANSACTION", "pmvLASTRESET", "pmvNEXTRESET", "pmvEXPIRATIONDATE", "pmvGROUP", "pmvFULLNAME" };
		static readonly string[] RequiredFieldsPreAuthorizations = new[] { "preauthID", "preauthKEY", "preauthDATE", "preauthUSER", "preauthPMVID", "preauthAMOUNT" };

		public PmvDbVersion DbVersion => m_dbVersion;
		public string Family => "SQLPMV";
		[CanBeNull] public string? LastErrorMessage => m_lastErrorMessage;
		public Version? ServerVersion => m_serverVersion;
		public string ServerType => m_sqlProxy?.Type.ToString();

		public bool IsReadOnly => m_isReadOnly;

		/// <summary>
		/// Builds the application name from a product name, the machine name and the session id in
		/// hexadecimal; for example a session id of 255 ticks gives a name ending in "(#FF)".
		/// </summary>
		internal string GetApplicationName()
		{
			return string.Format("{0} Quotas ({1}) (#{2:X})", Oem.Watchdoc.Name, Environment.MachineName, m_applicationSessionId);
		}

		/// <summary>
		/// Renews the session id and pushes the new application name onto the proxy when one
		/// exists; Init calls it right after creating the proxy so the first connection already
		/// carries the name.
		/// </summary>
		internal void ChangeApplicationSessionId()
		{
			m_applicationSessionId = DateTime.Now.Ticks;
			if (m_sqlProxy != null)
			{
				m_sqlProxy.ApplicationName = GetApplicationName();
			}
		}

		/// <summary>
		/// Creates the proxy, opens one connection to read the server version and validate the
		/// schema, then sets DbVersion, the read-only flag and the "Ready" status. Any failure is
		/// stored in LastErrorMessage, logged and rethrown, leaving the manager not ready.
		/// </summary>
		public void Init()
		{
			// A second call on a ready manager is ignored, so the proxy is not rebuilt; call
			// Shutdown first to force a new Init.
			if (m_ready) return;

			m_lastErrorMessage = null;
			m_serverVersion = null;

			// Create proxy
			var config = this.Manager.ConfigPmv;
			var proxyConfig = config.GetConfigNode("pmv-config/pmvsql");
			m_sqlProxy = new SqlProxy(proxyConfig, this.Manager.SecureConfig);
			// Must come after the proxy is assigned, since it only updates the name on a non-null
			// proxy.
			ChangeApplicationSessionId();

			// verify that we can connect (sanity check)
			m_status = "Loading";
			m_ready = false;

			Sioux.Info("Connecting to the Quota database " + m_sqlProxy.SecuredConnectionString + " ...");

			try
			{
				long ticks = HiPerfTimer.Ticks;

				// The connection is opened only for this sanity check and is disposed at the end
				// of the block; later queries open their own connections through the proxy.
				using (var cnx = m_sqlProxy.Connect(true))
				{
					m_serverVersion = SqlHelper.GetServerVersion(cnx);

					ticks = HiPerfTimer.Ticks - ticks;
					if (IsBenchPmv)
					{
						Sioux.Info("Initial connection to " + m_sqlProxy.SecuredConnectionString + " took " + HiPerfTimer.FormatDurationMs(ticks, 1));
					}

					if (Sioux.IsInfo)
						Sioux.Info($"Connected to Quota database {m_sqlProxy.SecuredConnectionString} version {SqlHelper.GetServerVersion(cnx)}, using driver {SqlHelper.GetDriver(cnx)}");

					// Throws when the schema is unusable, which sends control to the catch below
					// and keeps the manager out of the ready state.
					CheckDataBase(m_sqlProxy, cnx, out var checkStatus);
					m_dbVersion = checkStatus.Version;
				}

			}
			catch (Exception ex)
			{
				// The message built by SqlHelper also receives the proxy, and is kept for the
				// LastErrorMessage property.
				m_lastErrorMessage = SqlHelper.GetErrorMessage(ex, m_sqlProxy);
				Sioux.Error(m_lastErrorMessage);
				throw;
			}

			// Read-only mode comes from configuration, not from the database, and is fixed here
			// for the life of this Init.
			m_ready = true;
			m_status = "Ready";
			m_isReadOnly = SqlPmvManager.IsDbReadOnly;

			if (Sioux.IsVerbose)
				Sioux.Verbose("SQL Quota Database ready");
		}

		/// <summary>
		/// Only flips the state flags; the proxy and its statistics are kept, and a later Init will
		/// replace the proxy.
		/// </summary>
		public void Shutdown()
		{
			if (!m_ready) return;

			m_ready = false;
			m_status = "Offline";
		}

		public bool IsReady => m_ready;

		/// <summary>
		/// Reads the field once into a local so a concurrent change cannot make it null between the
		/// test and the call; a failed check is logged as a warning and reported as false instead
		/// of throwing.
		/// </summary>
		public bool Ping()
		{
			var proxy = m_sqlProxy;
			if (proxy == null) return false;

			try
			{
				proxy.CheckConnection();
				return true;
			}
			catch (Exception ex)
			{
				Sioux.Warning("The periodic Quota database check has failed with the following error : " + SqlHelper.GetErrorMessage(ex, proxy));
				return false;
			}
		}

		#region Etat de la base de donnees PMV ...

		/// <summary>
		/// Classifies the database by checking both tables. The pmv table must pass, otherwise its
		/// first error is thrown. If only preauthorizations is missing, the database is version
		/// 4.5. Any other errors are thrown, alone or merged into one DataException. A database
		/// with no errors ends as version 5.1.
		/// </summary>
		static void CheckDataBase(SqlProxy sql, DbConnection cnx, out PmvCheckDbStatus status)
		{
			status = new PmvCheckDbStatus() // invalid version
			{
				Version = PmvDbVersion.Invalid
			};

			var databaseInfo = sql.PerformDBChecks(cnx);

			IList<Exception>? errors = null;

			// CheckTable may add its problems to errors, which is shared between both calls so
			// that all problems can be reported together.
			status.Pmv = PmvCheckDbStatus.CheckTable(sql, cnx, databaseInfo.Version, "pmv", RequiredFieldsPMV, true, ref errors!);
			status.PreAuthorizations = PmvCheckDbStatus.CheckTable(sql, cnx, databaseInfo.Version, "preauthorizations", RequiredFieldsPreAuthorizations, true, ref errors!);

			if (errors != null && errors.Count > 0)
			{
				// classifier les erreurs
				if (status.Pmv.Status != SqlProxy.CheckTableResult.Success)
				{
					// elle ne sont même pas de quotla
					Sioux.Warning("The database " + sql.Database + " is not even a PMV version");
					// A database without a valid pmv table is rejected outright with the first
					// collected error, whatever the preauthorizations check found.
					throw errors[0];
				}
				else
				{
					// si il manque la table pré-authorizations et rien d'autre, alors c'est une base en V4.5
					if (status.PreAuthorizations.Status == SqlProxy.CheckTableResult.NotFound)
					{
						// Missing preauthorizations alone marks a version 4.5 database; clearing
						// errors drops that table's error so the database is accepted.
						status.Version = PmvDbVersion.Version45;
						errors = null;
					}

					if (errors != null && errors.Count > 0)
					{
						if (errors.Count == 1)
							throw errors[0];

						StringBuilder sb = new StringBuilder("Several problems where found for this database:");
						foreach (Exception err in errors)
						{
							sb.Append(Environment.NewLine).Append("* ").Append(err.Message);
						}

						throw new DataException(sb.ToString());
					}
				}
			}

			// A version left at zero becomes Version51, while the Version45 set above is kept.
			if (status.Version == 0)
				status.Version = PmvDbVersion.Version51;
		}

		/// <summary>
		/// Tests connection settings without changing the manager's state. With dbmtype "current"
		/// it reuses the live proxy; otherwise it builds a temporary proxy from the arguments. It
		/// returns normally only when CheckDataBase accepts the database and throws otherwise.
		/// </summary>
		public void Check(string dbmtype, string server, string? path, int port, string database, string login, string password, string? options, bool useSspi, int cnxTimeout)
		{
			var sql = (dbmtype == "current")
				? m_sqlProxy
				: new SqlProxy(SqlServerType.FromKeyword(dbmtype), server, port, path, database, login, password, options, useSspi, cnxTimeout);

			// This name is set on whichever proxy is used, so with "current" the live proxy keeps
			// the test name until ChangeApplicationSessionId runs again.
			sql!.ApplicationName = string.Format("{0} Quotas ({1}) (TEST {2})", Oem.Watchdoc.Name, Environment.MachineName, DateTime.Now.Ticks);

			using (var cnx = sql.Connect(true))
			{
				CheckDataBase(sql, cnx, out var status);
			}
		}

		#endregion

		#region Gestion des PMV ...

		/// <summary>
		/// Parses the id as a 32-bit integer and fetches the account with its pre-authorizations.
		/// Non-fatal database errors are logged and turned into null, so null means either not
		/// found or failed.
		/// </summary>
		[PublicAPI]
		public IPmvAccount? GetPmv(string id)
		{
			// id est forcément un entier (on passe un long pour éviter de raveler la base pleine d'entiers...)

			Contract.NotNull(id);
			// A non-numeric id such as "abc" converts to -1 and is rejected; the literal "-1" is
			// rejected the same way.
			int i = StringConverters.ToInt32(id, -1);
			if (i == -1) throw new FormatException("Illegal Quota ID '" + id + "', should be an integer");

			try
			{
				var value = GetById(i);
				if (value == null && Sioux.IsDebug) Sioux.Debug("SqlPmvManager.GetPmv(" + id + ") => QUOTA NOT FOUND!");
				return value;
			}
			catch (Exception e) when (!ExceptionExtensions.IsFatalError(e))
			{
				if (Sioux.IsError) Sioux.Error($"Failed to fetch Quota #{i} : [{e.GetType().Name}] {e.Message}");
				return null;
			}
		}

		/// <summary>
		/// Returns null when no row matches; otherwise builds the account from the first row and
		/// loads its pre-authorizations before returning it.
		/// </summary>
		internal SqlPmvAccount? GetById(long pmvid)
		{
			using (var reader = InternalFetchData(pmvid))
			{
				if (!reader.Read()) return null;

				var pmv = new SqlPmvAccount(this, reader);
				// Only this single-account path and ListAccounts load pre-authorizations; the
				// other list and lookup methods return accounts without them.
				pmv.RefreshPreAuthorizations();
				return pmv;
			}
		}

		/// <summary>
		/// Returns an open reader for one pmv row with the columns in RequiredFieldsPMV order, the
		/// order SqlPmvAccount reads them in. The caller must dispose it; CloseConnection then also
		/// closes the connection.
		/// </summary>
		[PublicAPI]
		public DbDataReader InternalFetchData(long pmvid)
		{
			var sql = "pmvID, pmvTYPE, pmvCODE, pmvMODE, pmvNAME, " +
					  "pmvDOMAIN, pmvUSER, pmvLOCKED, pmvMASTER, pmvVALUE, pmvPREVIOUSVALUE, pmvTOTALUSED, " +
					  "pmvQUOTA, pmvMARGE, " +
					  "pmvLASTOPERATION, pmvLASTTRANSACTION, pmvLASTRESET, pmvNEXTRESET, " +
					  "pmvEXPIRATIONDATE, pmvGROUP, pmvFULLNAME";

			var query = this.SQL.CreateSelectQuery(sql, "pmv");
			query.AddWhereEQ("pmvID", pmvid);

			if (Sioux.IsDebug && IsDebugPmv) Sioux.Debug($"Quota.Fetch({pmvid}): {query}");

			// The reader is returned unread, so the connection stays open until the caller
			// disposes the reader.
			return this.ExecuteReader(query, CommandBehavior.CloseConnection);
		}

		/// <summary>
		/// Same pattern as InternalFetchData for the preauthorizations table, except that a failure
		/// to run the query is logged and returned as null, so callers must test the result.
		/// </summary>
		[PublicAPI]
		public DbDataReader? InternalFetchPreAuthorizations(long pmvid)
		{
			var sql = "preauthID, preauthKEY, preauthDATE, preauthUSER, preauthPMVID, preauthAMOUNT";

			var query = this.SQL.CreateSelectQuery(sql, "preauthorizations");
			query.AddWhereEQ("preauthPMVID", pmvid);

			if (Sioux.IsDebug && IsDebugPmv) Sioux.Debug($"PreAuthorizations({pmvid}): {query}");

			try
			{
				return this.ExecuteReader(query, CommandBehavior.CloseConnection);
			}
			catch (Exception e)
			{
				if (Sioux.IsError) Sioux.Error($"Failed to fetch Pre-Authorizations for PMV #{pmvid} : [{e.GetType().Name}] {e.Message}");
				return null;
			}
		}

		/// <summary>Retourne tous les pmv appartenant à un utilisateur</summary>
		/// <param name="token">Jeton d'identité de l'utilisateur</param>
		/// <remarks>Lance une exception si l'utilisateur est anonyme.</remarks>
		[PublicAPI]
		public ICollection<IPmvAccount> ListUserPmv([NotNull] Token token)
		{
			Contract.NotNull(token);
			// Anonymous tokens are refused before any query; named tokens are forwarded with their
			// domain and name.
			if (token.IsAnonymous) throw new ArgumentException($"No quota found for anonymous token {token}", nameof(token));
			return ListUserPmv(token.Domain, token.Name);
		}

		/// <summary>Retourne tous les pmv appartenant à un utilisateur</summary>
		/// <param name="domain">Domaine de l'utilisateur</param>
		/// <param name="name">Login de l'utilisateur</param>
		/// <remarks>Retourne le PMV global si il est concerné par la recherche.</remarks>
		[PublicAPI]
		public ICollection<IPmvAccount> ListUserPmv(string? domain, string name)
		{
			if (m_sqlProxy == null) throw new InvalidOperationException("m_sqlProxy is null!");

			var query = m_sqlProxy.CreateSelectQuery("pmvID, pmvTYPE, pmvCODE, pmvMODE, pmvNAME, " +
				"pmvDOMAIN, pmvUSER, pmvLOCKED, pmvMASTER, pmvVALUE, pmvPREVIOUSVALUE, pmvTOTALUSED, " +
				"pmvQUOTA, pmvMARGE, " +
				"pmvLASTOPERATION, pmvLASTTRANSACTION, pmvLASTRESET, pmvNEXTRESET, " +
				"pmvEXPIRATIONDATE, pmvGROUP, pmvFULLNAME", "pmv");
			// Only a null domain removes the domain filter; an empty string is still compared for
			// equality, unlike GetUserPmv below.
			if (domain != null) query.AddWhereEQ("pmvDOMAIN", domain);
			query.AddWhereEQ("pmvUSER", name);

			if (Sioux.IsDebug && IsDebugPmv) Sioux.Debug($"Quota.ListUser: {query}");

			var list = new List<IPmvAccount>();
			using (var reader = this.ExecuteReader(query, CommandBehavior.CloseConnection))
			{
				while (reader.Read())
				{
					// Each row becomes an account without pre-authorizations; an unknown user
					// gives an empty list, not null.
					list.Add(new SqlPmvAccount(this, reader));
				}
			}
			return list;
		}

		/// <summary>Retourne le quota d'un utilisateur</summary>
		/// <param name="token">Jeton d'authentification de l'utilisateur dont on veut le quota</param>
		/// <param name="code">Code externe du quota</param>
		[PublicAPI]
		[CanBeNull]
		public IPmvAccount? GetUserPmv([NotNull] Token token, string code)
		{
			Contract.NotNull(token);
			if (token.IsAnonymous) throw new ArgumentException($"No quota available for anonymous token {token}", nameof(token));
			return GetUserPmv(token.Domain, token.Name, code);
		}

		/// <summary>Retourne le quota d'un utilisateur</summary>
		/// <param name="domain">Domaine de l'utilisateur dont on veut le quota</param>
		/// <param name="name">Login de l'utilisateur dont on veut le quota</param>
		/// <param name="code">Code externe du quota</param>
		[PublicAPI]
		[CanBeNull]
		public IPmvAccount? GetUserPmv(string? domain, string name, string code)
		{
			if (m_sqlProxy == null) throw new InvalidOperationException("m_sqlProxy is null!");

			var query = m_sqlProxy.CreateSelectQuery("pmvID, pmvTYPE, pmvCODE, pmvMODE, pmvNAME, " +
				"pmvDOMAIN, pmvUSER, pmvLOCKED, pmvMASTER, pmvVALUE, pmvPREVIOUSVALUE, pmvTOTALUSED, " +
				"pmvQUOTA, pmvMARGE, " +
				"pmvLASTOPERATION, pmvLASTTRANSACTION, pmvLASTRESET, pmvNEXTRESET, " +
				"pmvEXPIRATIONDATE, pmvGROUP, pmvFULLNAME", "pmv");
			// Here both null and empty domains skip the domain filter, so the lookup then matches
			// the user and code in any domain.
			if (!String.IsNullOrEmpty(domain)) query.AddWhereEQ("pmvDOMAIN", domain);
			query.AddWhereEQ("pmvUSER", name);
			query.AddWhereEQ("pmvCODE", code);

			using (var reader = this.ExecuteReader(query, CommandBehavior.CloseConnection))
			{
				// Only the first matching row is used; with no match null is returned.
				if (!reader.Read()) return null;
				return new SqlPmvAccount(this, reader);
			}
		}

		/// <summary>Retourne la valeur courante d'un quota d'un utilisateur</summary>
		/// <param name="token">Jeton d'authentification de l'utilisateur dont on veut le quota</param>
		/// <param name="code">Code externe du quota</param>
		/// <exception cref="ArgumentException">Si le quota n'a pas été trouvé</exception>
		[PublicAPI]
		public double GetUserPmvValue(Token token, string code)
		{
			var quota = GetUserPmv(token, code);
			if (quota == null) throw new ArgumentException("Quota " + code + " of " + token.Account + " was not found", nameof(code));
			// Both value helpers throw ArgumentException instead of returning a default when the
			// quota is missing.
			return quota.Value;
		}

		/// <summary>Retourne l'autorisation d'un quota d'un utilisateur</summary>
		/// <param name="token">Jeton d'authentification de l'utilisateur dont on veut le quota</param>
		/// <param name="code">Code externe du quota</param>
		/// <exception cref="ArgumentException">Si le quota n'a pas été trouvé</exception>
		[PublicAPI]
		public double GetUserPmvPreAuthValue(Token token, string code)
		{
			var quota = GetUserPmv(token, code);
			if (quota == null) throw new ArgumentException("Le pmv " + code + " de " + token.Account + " n'existe pas", nameof(code));
			return quota.PreAuthorizationValue;
		}

		[PublicAPI]
		public IEnumerable<string> ListDomains()
		{
			if (m_sqlProxy == null) throw new InvalidOperationException("m_sqlProxy is null!");

			// récupérer la liste des domaines
			var query = m_sqlProxy.CreateSelectQuery("pmvDOMAIN", "pmv");
			// Grouping and ordering on the same column yields each domain once, sorted.
			query.OrderBy = "pmvDOMAIN";
			query.GroupBy = "pmvDOMAIN";

			if (Sioux.IsDebug && IsDebugPmv) Sioux.Debug($"Quota.ListDomains: {query}");

			var list = new List<string>();
			using (var reader = this.ExecuteReader(query, CommandBehavior.CloseConnection))
			{
				while (reader.Read())
				{
					list.Add(reader.GetString(0));
				}
			}
			return list;
		}

		[PublicAPI]
		public IEnumerable<string> ListDomainUsers(string domain)
		{
			if (m_sqlProxy == null) throw new InvalidOperationException("m_sqlProxy is null!");

			// Lists each user name found in the given domain once, sorted, by grouping and
			// ordering on pmvUSER.
			var query = m_sqlProxy.CreateSelectQuery("pmvUSER", "pmv");
			query.AddWhereEQ("pmvDOMAIN", domain);
			query.OrderBy = "pmvUSER";
			query.GroupBy = "pmvUSER";

			if (Sioux.IsDebug && IsDebugPmv) Sioux.Debug($"Quota.ListDomainUsers({domain}): {query}");

			var list = new List<string>();
			using (var reader = this.ExecuteReader(query, CommandBehavior.CloseConnection))
			{
				while (reader.Read())
				{
					list.Add(reader.GetString(0));
				}
			}
			return list;
		}

		[PublicAPI]
		public List<IPmvAccount> ListPmvByRule(string ruleId)
		{
			if (m_sqlProxy == null) throw new InvalidOperationException("m_sqlProxy is null!");

			var query = m_sqlProxy.CreateSelectQuery("pmvID, pmvTYPE, pmvCODE, pmvMODE, pmvNAME, " +
				"pmvDOMAIN, pmvUSER, pmvLOCKED, pmvMASTER, pmvVALUE, pmvPREVIOUSVALUE, pmvTOTALUSED, " +
				"pmvQUOTA, pmvMARGE, " +
				"pmvLASTOPERATION, pmvLASTTRANSACTION, pmvLASTRESET, pmvNEXTRESET, " +
				"pmvEXPIRATIONDATE, pmvGROUP, pmvFULLNAME", "pmv");
			// Matches accounts whose pmvTYPE equals the rule id, sorted by domain then user.
			query.AddWhereEQ("pmvTYPE", ruleId);
			query.OrderBy = "pmvDOMAIN, pmvUSER";

			if (Sioux.IsDebug && IsDebugPmv) Sioux.Debug($"Quota.ListByRule({ruleId}): {query}");

			var list = new List<IPmvAccount>();
			using (var reader = this.ExecuteReader(query, CommandBehavior.CloseConnection))
			{
				while (reader.Read())
				{
					list.Add(new SqlPmvAccount(this, reader));
				}
			}
			return list;
		}

		[PublicAPI]
		public ICollection<IPmvAccount> ListPmvSlaves(string id)
		{
			if (m_sqlProxy == null) throw new InvalidOperationException("m_sqlProxy is null!");

			var query = m_sqlProxy.CreateSelectQuery("pmvID, pmvTYPE, pmvCODE, pmvMODE, pmvNAME, " +
				"pmvDOMAIN, pmvUSER, pmvLOCKED, pmvMASTER, pmvVALUE, pmvPREVIOUSVALUE, pmvTOTALUSED, " +
				"pmvQUOTA, pmvMARGE, " +
				"pmvLASTOPERATION, pmvLASTTRANSACTION, pmvLASTRESET, pmvNEXTRESET, " +
				"pmvEXPIRATIONDATE, pmvGROUP, pmvFULLNAME", "pmv");
			// Matches accounts whose pmvMASTER equals the given id, sorted by domain then user.
			query.AddWhereEQ("pmvMASTER", id);
			query.OrderBy = "pmvDOMAIN, pmvUSER";

			if (Sioux.IsDebug && IsDebugPmv) Sioux.Debug($"Quota.ListSlaves({id}): {query}");

			var list = new List<IPmvAccount>();
			using (var reader = this.ExecuteReader(query, CommandBehavior.CloseConnection))
			{
				while (reader.Read())
				{
					list.Add(new SqlPmvAccount(this, reader));
				}
			}
			return list;
		}

		[PublicAPI]
		public void DeletePreAuthorization(string preauth_key)
		{
			// On a database older than 5.1 the method returns before validating the key, so even
			// an empty key is accepted silently there.
			if (DbVersion < PmvDbVersion.Version51) return;

			Contract.NotNullOrEmpty(preauth_key);
			if (m_sqlProxy == null) throw new InvalidOperationException("m_sqlProxy is null!");

			var query = m_sqlProxy.CreateDeleteQuery("preauthorizations");
			query.AddWhereEQ("preauthKEY", preauth_key);

			if (Sioux.IsDebug && IsDebugPmv) Sioux.Debug($"DeletePreAuthorizationByKey({preauth_key}): {query}");

			this.ExecuteNonQuery(query);
		}

		[PublicAPI]
		public void DeletePreAuthorization(string preauth_id, string pmv_id)
		{
			// Deletes only when both the pre-authorization id and the account id match; older
			// databases are skipped as above.
			if (DbVersion < PmvDbVersion.Version51) return;

			Contract.NotNullOrEmpty(preauth_id);
			Contract.NotNullOrEmpty(pmv_id);
			if (m_sqlProxy == null) throw new InvalidOperationException("m_sqlProxy is null!");

			var query = m_sqlProxy.CreateDeleteQuery("preauthorizations");
			query.AddWhereEQ("preauthID", preauth_id);
			query.AddWhereEQ("preauthPMVID", pmv_id);

			if (Sioux.IsDebug && IsDebugPmv) Sioux.Debug($"DeletePreAuthorizationById({preauth_id}, {pmv_id}): {query}");

			this.ExecuteNonQuery(query);
		}

		[PublicAPI]
		public void CleanUpExpiredPreAuthorizations()
		{
			if (DbVersion < PmvDbVersion.Version51) return;

			if (m_sqlProxy == null) throw new InvalidOperationException("m_sqlProxy is null!");

			var query = m_sqlProxy.CreateDeleteQuery("preauthorizations");
			// Days, hours, minutes, seconds: a four-hour window. At 14:00 UTC, every
			// pre-authorization dated before 10:00 UTC is deleted.
			var expirationTimeSpan = new TimeSpan(0, 4, 0, 0);

			var expirationDate = DateTime.UtcNow.Subtract(expirationTimeSpan);
			query.AddWhereLT("preauthDATE", expirationDate);

			if (Sioux.IsDebug && IsDebugPmv) Sioux.Debug($"CleanUpExpiredPreAuthorizations(): {query}");

			this.ExecuteNonQuery(query);
		}

		/// <summary>
		/// Creates an account for a user and rule, or returns the existing one. An account with the
		/// same user and code and the same rule returns its id without writing. The same code under
		/// another rule throws. Otherwise a row is inserted and its new identity is returned as a
		/// string.
		/// </summary>
		[PublicAPI]
		public string CreatePmv(Token user, string code, PmvRule rule, string name, bool group)
		{
			Contract.NotNull(user);
			Contract.NotNull(rule);
			if (m_sqlProxy == null) throw new InvalidOperationException("m_sqlProxy is null!");

			if (IsReadOnly) throw new InvalidOperationException("Quota database is read-only!");

			// The lookup uses the token's domain and name, the same key the insert below writes,
			// which is what makes a repeated call return the existing id.
			IPmvAccount existing = GetUserPmv(user, code);
			if (existing != null)
			{
				if (existing.Rule != rule.Id) throw new InvalidOperationException("The quota for code " + code + " of user " + user.Account + " already exists (#" + existing.Id + "), but with a different type!");
				return existing.Id;
			}

			// Quand doit on faire le premier reset ? si la date de reset retournée vaut DateTime.MaxValue, c'est qu'on ne gère pas le reset pour ce type de Quota

			DateTime now = DateTime.Now;
			// A rule without periodic resets returns DateTime.MaxValue here; that value is stored
			// as NULL below.
			DateTime reset = rule.NextReset(now);

			var query = m_sqlProxy.CreateInsertQuery("pmv");
			// The values are positional: the twenty values that follow must keep the column order
			// of RequiredFieldsPMV after pmvID, so adding or moving one shifts every later column.
			query.FirstIsSeed = true;
			query.AddValue(rule.Id);               // 1: type (ex: "VOLBW")
			query.AddValue(code);                  // 2: code externe (ex: "55555")
			query.AddValue(rule.IsAccounting ? "ADD" : "SUB"); // mode
			query.AddValue(name);                  // nom
			query.AddValue(user.Domain);           // domaine
			query.AddValue(user.Name);             // utilisateur ou nom de groupe
			query.AddValue(false);                 // PMV Non locké
			query.AddNULL();                       // pmvMASTER
			query.AddValue(rule.InitialValue);     // valeur courante
			query.AddValue(rule.InitialValue);     // valeur précédente
			query.AddValue(0);                     // pas encore utilisé !
			if (rule.HasQuota)
				query.AddValue(rule.Quota);     // quota maximal
			else
				query.AddNULL();
			if (rule.HasMargin)
				query.AddValue(rule.Margin);   // marge
			else
				query.AddNULL();
			query.AddValue(now);                   // pmvLASTOPERATION = maintenant
			query.AddNULL();                       // pmvLASTTRANSACTION = pas encore de transactions effectuée
			query.AddValue(now);                   // pmvLASTRESET = [maintenant]
			// A NULL pmvNEXTRESET never satisfies the less-or-equal test in ListPmvToReset, so
			// such accounts are never reset.
			if (reset == DateTime.MaxValue)
				query.AddNULL();                  // pmvNEXTRESET = pas de reset périodique pour ce quota
			else
				query.AddValue(reset);            // pmvNEXTRESET = [premier reset]
			query.AddNULL();                      // pmvEXPIRATIONDATE
			query.AddValue(group);                // IsGroup
			query.AddValue(user.FullName);        // nom complet de l'utilisateur

			if (Sioux.IsDebug && IsDebugPmv) Sioux.Debug($"Quota.Create({user.Account}, {code}): {query}");

			try
			{
				// The insert and the identity query run as one call; a missing or unconvertible
				// identity becomes 0 and is treated as a failure.
				long id = SqlHelper.ObjectToLong(this.ExecuteNonQueryThenScalar(query, query.Proxy.GetLastIdentityQuery("pmv", "pmvID")), 0L);
				if (id == 0) throw new InvalidOperationException("Inserting quota " + rule.Name + " of " + user.Domain + "\\" + user.Name + " failed with no error code!");
				if (Sioux.IsInfo) Sioux.Info($"Created quota '{rule.Name}' of '{user.Domain}\\{user.Name}', value={rule.InitialValue}");
				return id.ToString();
			}
			catch (Exception e) when (!ExceptionExtensions.IsFatalError(e))
			{
				// Non-fatal errors, including the zero-id failure above, are logged with the query
				// text and rethrown unchanged.
				Sioux.Error($"Failed to create quota {rule.Name} of {user.Domain}\\{user.Name}: {SqlHelper.GetErrorMessage(e, m_sqlProxy)}. Query = {query}", e);
				throw;
			}
		}

		[PublicAPI]
		public List<IPmvAccount> ListPmvToReset()
		{
			if (m_sqlProxy == null) throw new InvalidOperationException("m_sqlProxy is null!");
			// A read-only manager returns an empty list, so the reset pass does nothing there.
			if (IsReadOnly) return new List<IPmvAccount>(0);

			var query = m_sqlProxy.CreateSelectQuery("pmvID, pmvTYPE, pmvCODE, pmvMODE, pmvNAME, " +
				"pmvDOMAIN, pmvUSER, pmvLOCKED, pmvMASTER, pmvVALUE, pmvPREVIOUSVALUE, pmvTOTALUSED, " +
				"pmvQUOTA, pmvMARGE, " +
				"pmvLASTOPERATION, pmvLASTTRANSACTION, pmvLASTRESET, pmvNEXTRESET, " +
				"pmvEXPIRATIONDATE, pmvGROUP, pmvFULLNAME", "pmv");
			// Selects accounts whose next reset time is now or earlier, oldest first, so overdue
			// resets are handled in due order.
			query.AddWhereLE("pmvNEXTRESET", DateTime.Now);
			query.OrderBy = "pmvNEXTRESET";

			if (Sioux.IsDebug && IsDebugPmv) Sioux.Debug($"Quota.ListToReset: {query}");

			var list = new List<IPmvAccount>();
			using (var reader = this.ExecuteReader(query, CommandBehavior.CloseConnection))
			{
				while (reader.Read())
				{
					list.Add(new SqlPmvAccount(this, reader));
				}
			}
			return list;
		}

		[PublicAPI]
		public List<IPmvPreAuthorization> ListPreAuthorizations(string? pmvId = null)
		{
			if (m_sqlProxy == null) throw new InvalidOperationException("m_sqlProxy is null!");
			// Both early exits return null, not an empty list, so callers must handle null; an
			// empty pmvId lists every pre-authorization.
			if (IsReadOnly) return null; // read only: ça servirait à rien d'aller lire la liste (c'est la DA qui la met à jour)
			if (DbVersion < PmvDbVersion.Version51) return null;

			var query = m_sqlProxy.CreateSelectQuery("preauthID, preauthKEY, preauthDATE, preauthUSER, preauthPMVID, preauthAMOUNT", "preauthorizations");
			if (!string.IsNullOrEmpty(pmvId)) query.AddWhereEQ("preauthPMVID", pmvId);

			if (Sioux.IsDebug && IsDebugPmv) Sioux.Debug($"ListPreAuthorizations: {query}");

			var list = new List<IPmvPreAuthorization>();
			using (var reader = this.ExecuteReader(query, CommandBehavior.CloseConnection))
			{
				while (reader.Read())
				{
					list.Add(new SqlPmvPreAuthorization(reader));
				}
			}
			return list;
		}

		/// <summary>
		/// Returns one page of accounts matching the filters and sets total to the count of all
		/// matches. The same query object first counts rows, then its select list, order, start and
		/// count are changed to fetch the page. The page size is capped at 1000 rows, and each
		/// returned account has its pre-authorizations loaded.
		/// </summary>
		[PublicAPI]
		public List<IPmvAccount> ListAccounts(string? domain, [CanBeNull] string user, [CanBeNull] string fullname, [CanBeNull] string pmvCode, string pmvStatus, int start, int count, string? sort, out long total)
		{
			total = 0L;
			long pmvCodeId = 0L;
			if (m_sqlProxy == null) throw new InvalidOperationException("m_sqlProxy is null!");
			if (!String.IsNullOrEmpty(pmvCode))
			{
				// A null or empty code keeps pmvCodeId at 0, meaning no code filter; a non-numeric
				// code such as "x1" becomes -1 and throws below.
				pmvCodeId = StringConverters.ToInt64(pmvCode, -1L);
			}
			if (pmvCodeId == -1L) throw new ArgumentException("The code of quota '" + pmvCode + "' is invalid", nameof(pmvCode));

			const int kMaxRecords = 1000;
			// For example a request for 5000 rows is cut to 1000.
			if (count > kMaxRecords) count = kMaxRecords;

			// A missing sort means "user"; the value is lowered so "-Value" and "-value" are
			// handled alike.
			sort = string.IsNullOrEmpty(sort) ? "user" : sort.ToLowerInvariant();

			// 1ère étape: récupérer le nombre total d'enregistrements (pour l'algorithme de pagination)
			var query = m_sqlProxy.CreateSelectQuery("count(*)", "pmv");
			if (!String.IsNullOrEmpty(domain)) query.AddWhereEQ("pmvDOMAIN", domain);
			if (!String.IsNullOrEmpty(user))
			{
				// Without a domain or a full name filter, the user text is matched with LIKE
				// against the login or the full name; without a domain only the login is matched
				// with LIKE; with a domain the login must match exactly.
				if (String.IsNullOrEmpty(domain) && String.IsNullOrEmpty(fullname))
				{
					query.AddWhereOR(query.GetWhereLK("pmvUSER", SqlHelper.LikeMatch(user)), query.GetWhereLK("pmvFULLNAME", SqlHelper.LikeMatch(user)));
				}
				else if (String.IsNullOrEmpty(domain))
					query.AddWhereLK("pmvUSER", SqlHelper.LikeMatch(user));
				else
					query.AddWhereEQ("pmvUSER", user);
			}
			if (!String.IsNullOrEmpty(fullname)) query.AddWhereLK("pmvFULLNAME", SqlHelper.LikeMatch(fullname));
			// Only positive codes filter; the 0 left by an empty code adds nothing.
			if (pmvCodeId > 0L) query.AddWhereEQ("pmvCODE", pmvCodeId);

			// Status keywords are compared in upper case, so "locked" works; an unknown keyword
			// adds no filter. The ALMOST, EMPTY and FULL cases also restrict pmvMODE so they apply
			// only to the matching kind of account.
			if (!string.IsNullOrEmpty(pmvStatus))
			{
				switch (pmvStatus.ToUpper())
				{
					case "LOCKED":
						query.AddWhereEQ("pmvLOCKED", true);
						break;

					case "UNLOCKED":
						query.AddWhereEQ("pmvLOCKED", false);
						break;

					case "ALMOSTEMPTY":
						query.AddWhereEQ("pmvMODE", "SUB");
						// With a quota of 100 on a SUB account, values of 10 or less count as
						// almost empty.
						query.AddWhere("pmvVALUE <= (pmvQUOTA/10)");
						break;

					case "EMPTY":
						query.AddWhereEQ("pmvMODE", "SUB");
						query.AddWhereLE("pmvVALUE", 0);
						break;

					case "NOTEMPTY":
						query.AddWhereEQ("pmvMODE", "SUB");
						query.AddWhereGT("pmvVALUE", 0);
						query.AddWhereEQ("pmvLOCKED", false);
						break;

					case "FULL":
						query.AddWhereEQ("pmvMODE", "ADD");
						query.AddWhere("pmvVALUE >= pmvQUOTA");
						break;

					case "ALMOSTFULL":
						query.AddWhereEQ("pmvMODE", "ADD");
						// With a quota of 100 on an ADD account, values of 90 or more count as
						// almost full.
						query.AddWhere("pmvVALUE >= (pmvQUOTA*9/10)");
						break;

					// An ADD account that is unlocked counts as not full when it is below its
					// quota or has no quota at all.
					case "NOTFULL":
						// a un quota, ou bien est non borné
						query.AddWhere("(pmvMODE='ADD' and (pmvVALUE<pmvQUOTA or pmvQUOTA is null))");
						query.AddWhereEQ("pmvLOCKED", false);
						break;

					// Compared against local time; rows with no expiration date never match.
					case "EXPIRED":
						query.AddWhereLE("pmvEXPIRATIONDATE", DateTime.Now);
						break;

					case "USEDTODAY":
						// DateTime.Today is local midnight, so any operation since the start of
						// today matches.
						query.AddWhereGE("pmvLASTOPERATION", DateTime.Today);
						break;
				}
			}

			if (Sioux.IsDebug && IsDebugPmv) Sioux.Debug($"Quota.ListAccounts(1): {query}");

			// A missing or unconvertible count becomes 0, which leads to an empty result below.
			int mustCount = SqlHelper.ObjectToInt(ExecuteScalar(query), 0);
			total = mustCount;

			// For example with 25 matches a start of 25 or more returns an empty list, while total
			// still reports 25.
			if (mustCount == 0 || start >= mustCount)
			{
				// aucun résultat ou trop loin
				return new List<IPmvAccount>(0);
			}
			else if (start > 0 && count <= 0)
			{
				// A zero or negative count with a positive start means all remaining rows: count
				// becomes 25 for 25 matches and is trimmed to 25 minus start below. With start 0
				// and no count, no limit is set at all.
				count = mustCount; // hack
			}

			// 2ème étape : récupérer la liste, avec les mêmes critères !
			query.Select = "pmvID, pmvTYPE, pmvCODE, pmvMODE, pmvNAME, " +
				"pmvDOMAIN, pmvUSER, pmvLOCKED, pmvMASTER, pmvVALUE, pmvPREVIOUSVALUE, pmvTOTALUSED, " +
				"pmvQUOTA, pmvMARGE, " +
				"pmvLASTOPERATION, pmvLASTTRANSACTION, pmvLASTRESET, pmvNEXTRESET, " +
				"pmvEXPIRATIONDATE, pmvGROUP, pmvFULLNAME";

			// Trier les résultats ...
			bool isReverse = false;
			// A leading minus requests descending order: "-value" becomes "value" and the order
			// clause is reversed after it is chosen.
			if (sort.StartsWith("-", StringComparison.Ordinal))
			{
				isReverse = true;
				sort = sort.Substring(1);
			}

			// Every order ends with domain and user columns so rows with equal sort keys still
			// come back in a stable order across pages; unknown keys fall back to the "user"
			// order.
			switch (sort)
			{
				case "user":
					{
						query.OrderBy = "pmvFULLNAME, pmvDOMAIN, pmvUSER, pmvCODE";
						break;
					}
				case "value":
					{
						query.OrderBy = "pmvVALUE, pmvDOMAIN, pmvUSER, pmvCODE";
						break;
					}
				case "code":
					{
						query.OrderBy = "pmvCODE, pmvDOMAIN, pmvUSER";
						break;
					}
				case "used":
					{
						query.OrderBy = "pmvTOTALUSED, pmvDOMAIN, pmvUSER, pmvCODE";
						break;
					}
				case "date":
					{
						query.OrderBy = "pmvLASTOPERATION, pmvDOMAIN, pmvUSER, pmvCODE";
						break;
					}
				default:
					{
						query.OrderBy = "pmvFULLNAME, pmvDOMAIN, pmvUSER, pmvCODE";
						break;
					}
			}

			if (isReverse)
			{
				query.OrderBy = SqlHelper.ReverseSortBy(query.OrderBy);
			}

			if (start > 0)
			{
				query.Start = start;
			}
			if (count > 0)
			{
				// Trims the last page: with 25 matches, start 20 and count 10, count becomes 5.
				if (start + count > mustCount)
				{
					count = mustCount - start;
				}
				query.Count = count;
			}

			if (Sioux.IsDebug && IsDebugPmv) Sioux.Debug($"Quota.ListAccounts(2): {query}");

			var list = new List<IPmvAccount>();
			using (var reader = this.ExecuteReader(query, CommandBehavior.CloseConnection))
			{
				while (reader.Read())
				{
					var next = new SqlPmvAccount(this, reader);
					// Each account triggers its own pre-authorization read, so a page of 1000 rows
					// costs up to 1000 extra queries.
					next.RefreshPreAuthorizations();
					list.Add(next);
				}
			}
			return list;
		}

		/// <summary>Supprime un quota</summary>
		[PublicAPI]
		public void DeletePmvById(string id)
		{
			Contract.NotNullOrEmpty(id);//special filter
			if (m_sqlProxy == null) throw new InvalidOperationException("m_sqlProxy is null!");
			if (IsReadOnly) throw new InvalidOperationException("Quota database is read-only!");

			var query = m_sqlProxy.CreateDeleteQuery("pmv");
			query.AddWhereEQ("pmvID", id);

			if (Sioux.IsDebug && IsDebugPmv) Sioux.Debug($"Quota.DeleteById({id}): {query}");

			// No matching row is only logged as a warning; the method does not throw.
			int count = this.ExecuteNonQuery(query);
			if (count == 0) Sioux.Warning("Deletion of quota #" + id + " failed with no error code!");
		}

		/// <summary>Supprime un quota</summary>
		[PublicAPI]
		public void DeletePmvByCode(string code)
		{
			Contract.NotNullOrEmpty(code);
			if (m_sqlProxy == null) throw new InvalidOperationException("m_sqlProxy is null!");
			if (IsReadOnly) throw new InvalidOperationException("Quota database is read-only!");

			var query = m_sqlProxy.CreateDeleteQuery("pmv");
			query.AddWhereEQ("pmvCODE", code);

			if (Sioux.IsDebug && IsDebugPmv) Sioux.Debug($"Quota.DeleteByCode({code}): {query}");

			// Deletes every account carrying this code, for all users, and ignores the affected
			// row count.
			this.ExecuteNonQuery(query);
		}

		/// <summary>Supprime TOUTES les pré-authorisations du systèmme (utilisé pour le nettoyage au démarrage)</summary>
		[PublicAPI]
		public void DeleteAllPreAuthorizations()
		{
			if (m_sqlProxy == null) throw new InvalidOperationException("m_sqlProxy is null!");
			if (IsReadOnly) throw new InvalidOperationException("PMV database is read-only!");

			var query = m_sqlProxy.CreateDeleteQuery("preauthorizations");

			if (Sioux.IsDebug && IsDebugPmv) Sioux.Debug($"DeleteAllPreAuthorizations(): {query}");

			// Every error is swallowed here, so a missing preauthorizations table on a version 4.5
			// database does not stop startup.
			try
			{
				this.ExecuteNonQuery(query);
			}
			catch (Exception)
			{
				//note: on ignore la table n'existe pas sur les anciennes bases V4.5
			}
		}

		[PublicAPI]
		public void LockPmvById(string id)
		{
			Contract.NotNullOrEmpty(id);
			if (m_sqlProxy == null) throw new InvalidOperationException("m_sqlProxy is null!");
			if (IsReadOnly) throw new InvalidOperationException("Quota database is read-only!");

			var query = m_sqlProxy.CreateUpdateQuery("pmv");
			// Sets pmvLOCKED for the single row with this id; LockPmvByCode below locks every row
			// with the code.
			query.AddSetValue("pmvLOCKED", true);
			query.AddWhereEQ("pmvID", id);

			if (Sioux.IsDebug && IsDebugPmv) Sioux.Debug($"Quota.LockById({id}): {query}");

			this.ExecuteNonQuery(query);
		}

		[PublicAPI]
		public void LockPmvByCode(string code)
		{
			Contract.NotNullOrEmpty(code);
			if (m_sqlProxy == null) throw new InvalidOperationException("m_sqlProxy is null!");
			if (IsReadOnly) throw new InvalidOperationException("Quota database is read-only!");

			var query = m_sqlProxy.CreateUpdateQuery("pmv");
			query.AddSetValue("pmvLOCKED", true);
			query.AddWhereEQ("pmvCODE", code);

			if (Sioux.IsDebug && IsDebugPmv) Sioux.Debug($"Quota.LockByCode({code}): {query}");

			this.ExecuteNonQuery(query);
		}

		[PublicAPI]
		public int LockPmvByUser(string? domain, string user)
		{
			Contract.NotNullOrEmpty(user);
			if (m_sqlProxy == null) throw new InvalidOperationException("m_sqlProxy is null!");
			if (IsReadOnly) throw new InvalidOperationException("Quota database is read-only!");

			var query = m_sqlProxy.CreateUpdateQuery("pmv");
			query.AddSetValue("pmvLOCKED", true);
			query.AddWhereEQ("pmvUSER", user);
			if (!String.IsNullOrEmpty(domain)) query.AddWhereEQ("pmvDOMAIN", domain);

			if (Sioux.IsDebug && IsDebugPmv) Sioux.Debug($"Quota.LockByUser({domain}\\{user}): {query}");

			return this.ExecuteNonQuery(query);
		}

		/// <summary>
		/// Renames every account carrying this code; no validation is done on either argument.
		/// </summary>
		[PublicAPI]
		public void RenamePmvByCode(string code, string newName)
		{
			if (m_sqlProxy == null) throw new InvalidOperationException("m_sqlProxy is null!");
			if (IsReadOnly) throw new InvalidOperationException("Quota database is read-only!");

			var query = m_sqlProxy.CreateUpdateQuery("pmv");
			query.AddSetValue("pmvNAME", newName);
			query.AddWhereEQ("pmvCODE", code);

			if (Sioux.IsDebug && IsDebugPmv) Sioux.Debug($"Quota.RenameByCode({code}, {newName}): {query}");

			this.ExecuteNonQuery(query);
		}

		/// <summary>
		/// Copies the rule's mode, quota and margin onto every account of that rule; quota and
		/// margin become NULL when the rule has none, as in CreatePmv.
		/// </summary>
		[PublicAPI]
		public void UpdatePmvRule(PmvRule rule)
		{
			Contract.NotNull(rule);
			if (m_sqlProxy == null) throw new InvalidOperationException("m_sqlProxy is null!");
			if (IsReadOnly) throw new InvalidOperationException("Quota database is read-only!");

			var query = m_sqlProxy.CreateUpdateQuery("pmv");
			query.AddSetValue("pmvMODE", rule.IsAccounting ? "ADD" : "SUB");
			if (rule.HasQuota)
				query.AddSetValue("pmvQUOTA", rule.Quota);
			else
				query.AddSetNULL("pmvQUOTA");
			if (rule.HasMargin)
				query.AddSetValue("pmvMARGE", rule.Margin);
			else
				query.AddSetNULL("pmvMARGE");
			query.AddWhereEQ("pmvTYPE", rule.Id);

			if (Sioux.IsDebug && IsDebugPmv) Sioux.Debug($"Quota.UpdateRule({rule.Id}): {query}");

			this.ExecuteNonQuery(query);
		}

		/// <summary>
		/// Same update as UpdatePmvRule for one account, but also moves it to the new rule by
		/// rewriting pmvTYPE.
		/// </summary>
		[PublicAPI]
		public void UpdatePmvRuleById(string id, PmvRule rule)
		{
			Contract.NotNull(rule);
			if (m_sqlProxy == null) throw new InvalidOperationException("m_sqlProxy is null!");
			if (IsReadOnly) throw new InvalidOperationException("Quota database is read-only!");

			var query = m_sqlProxy.CreateUpdateQuery("pmv");
			query.AddSetValue("pmvTYPE", rule.Id);
			query.AddSetValue("pmvMODE", rule.IsAccounting ? "ADD" : "SUB");
			if (rule.HasQuota)
				query.AddSetValue("pmvQUOTA", rule.Quota);
			else
				query.AddSetNULL("pmvQUOTA");
			if (rule.HasMargin)
				query.AddSetValue("pmvMARGE", rule.Margin);
			else
				query.AddSetNULL("pmvMARGE");
			query.AddWhereEQ("pmvID", id);

			if (Sioux.IsDebug && IsDebugPmv) Sioux.Debug($"Quota.UpdateRuleById({id}, {rule.Id}): {query}");

			this.ExecuteNonQuery(query);
		}

		/// <summary>
		/// As UpdatePmvRuleById, but for every account carrying the code.
		/// </summary>
		[PublicAPI]
		public void UpdatePmvRuleByCode(string code, PmvRule rule)
		{
			Contract.NotNull(rule);
			if (m_sqlProxy == null) throw new InvalidOperationException("m_sqlProxy is null!");
			if (IsReadOnly) throw new InvalidOperationException("Quota database is read-only!");

			var query = m_sqlProxy.CreateUpdateQuery("pmv");
			query.AddSetValue("pmvTYPE", rule.Id);
			query.AddSetValue("pmvMODE", rule.IsAccounting ? "ADD" : "SUB");
			if (rule.HasQuota)
				query.AddSetValue("pmvQUOTA", rule.Quota);
			else
				query.AddSetNULL("pmvQUOTA");
			if (rule.HasMargin)
				query.AddSetValue("pmvMARGE", rule.Margin);
			else
				query.AddSetNULL("pmvMARGE");
			query.AddWhereEQ("pmvCODE", code);

			if (Sioux.IsDebug && IsDebugPmv) Sioux.Debug($"Quota.UpdateRuleByCode({code}, {rule.Id}): {query}");

			this.ExecuteNonQuery(query);
		}

		[PublicAPI]
		public void UpdateNextReset(string pmvId, string pmvCode, string? pmvRule, DateTime nextReset)
		{
			if (m_sqlProxy == null) throw new InvalidOperationException("m_sqlProxy is null!");
			if (IsReadOnly) throw new InvalidOperationException("Quota database is read-only!");

			var query = m_sqlProxy.CreateUpdateQuery("pmv");

			// Both sentinel dates mean no scheduled reset and are stored as NULL, which hides the
			// account from ListPmvToReset.
			if (nextReset == DateTime.MinValue || nextReset == DateTime.MaxValue)
			{
				query.AddSetNULL("pmvNEXTRESET");
			}
			else
			{
				query.AddSetValue("pmvNEXTRESET", nextReset);
			}

			// Each non-empty argument narrows the update; with all three empty, no condition is
			// added and every row of pmv receives the new value.
			if (!String.IsNullOrEmpty(pmvId)) query.AddWhereEQ("pmvID", pmvId);
			if (!String.IsNullOrEmpty(pmvCode)) query.AddWhereEQ("pmvCODE", pmvCode);
			if (!String.IsNullOrEmpty(pmvRule)) query.AddWhereEQ("pmvTYPE", pmvRule);

			if (Sioux.IsDebug && IsDebugPmv) Sioux.Debug($"Quota.UpdateNextReset({pmvId}, {pmvCode},{pmvRule},{nextReset:O}): {query}");

			ExecuteNonQuery(query);
		}

		[PublicAPI]
		public string GetVolumetryByCode()
		{
			if (m_sqlProxy == null) throw new InvalidOperationException("m_sqlProxy is null!");

			// Aggregates per code; the column aliases become the element names in the XML, for
			// example one Code element per code with code, value, users and totalused children
			// under a Bank root.
			var query = m_sqlProxy.CreateSelectQuery("pmvCODE as code, sum(pmvVALUE) as value, count(pmvCODE) as users, sum(pmvTOTALUSED) as totalused", "pmv");
			query.GroupBy = "pmvCODE";

			return ExecuteXmlQuery(query, "Bank", "Code");
		}

		[PublicAPI]
		public string GetVolumetryByRule()
		{
			if (m_sqlProxy == null) throw new InvalidOperationException("m_sqlProxy is null!");

			// Same aggregation grouped by rule, giving one Rule element per pmvTYPE under a Bank
			// root.
			var query = m_sqlProxy.CreateSelectQuery("pmvTYPE as type, sum(pmvVALUE) as value, count(pmvCODE) as users, sum(pmvTOTALUSED) as totalused", "pmv");
			query.GroupBy = "pmvTYPE";

			return ExecuteXmlQuery(query, "Bank", "Rule");
		}

		#endregion

		#region Statistics ...

		/// <summary>
		/// These counters are forwarded from the current proxy, so they restart whenever Init
		/// creates a new one, and read as zero before the first Init.
		/// </summary>
		public long RequestsCount => m_sqlProxy?.RequestsCount ?? 0;

		public long FailuresCount => m_sqlProxy?.FailuresCount ?? 0;

		public long FreezesCount => m_sqlProxy?.FreezesCount ?? 0;

		public TimeSpan FreezesDuration => m_sqlProxy?.FreezesDuration ?? TimeSpan.Zero;

		public TimeSpan TotalDuration => m_sqlProxy?.TotalDuration ?? TimeSpan.Zero;

		public TimeSpan MaxDuration => m_sqlProxy?.MaxDuration ?? TimeSpan.Zero;

		#endregion

		#region Statistics ...

		public bool CanSlaveDoPeriodicChecks()
		{
			string? server = this.Manager.ConfigPmv.GetString("pmv-config/pmvsql/server","");
			if (String.IsNullOrEmpty(server)) return false;
			// True only when the configured server name contains "localhost" in any case:
			// "LOCALHOST\SQLEXPRESS" gives true, "db01" or an empty setting gives false.
			if (server.IndexOf("localhost", StringComparison.OrdinalIgnoreCase) >= 0) return true;
			return false;
		}

		#endregion

		#region Debug Stuff ...

		/// <summary>Est ce qu'il faut vérifier la transaction en écriture</summary>
		[PublicAPI, TestFlag]
		public static bool IsAcidCheck => Config.GetBoolean("pmv/pmv-config/pmv-check-acid", true);

		/// <summary>Est ce que les requêtes SQL doivent être affichées dans le log spécial</summary>
		[PublicAPI, TestFlag]
		public static bool IsDebugPmv => Config.GetBoolean("pmv/pmv-config/pmv-debug-sql", false);

		/// <summary>
		/// These flags are read from configuration on each access, so a configuration change takes
		/// effect on the next query without a restart.
		/// </summary>
		[PublicAPI, TestFlag]
		/// <summary>Est ce que le mode benchmark est actif</summary>
		public static bool IsBenchPmv => Config.GetBoolean("pmv/pmv-config/pmv-bench-sql", false);

		/// <summary>Est ce que la base est en lecture seule (pour le mode escalve)</summary>
		[PublicAPI]
		public static bool IsDbReadOnly => Config.GetBoolean("pmv/pmv-config/pmv-readonly", false);

		#endregion

		#region SQL Commands ...

		/// <summary>
		/// Execute a non-returning query
		/// </summary>
		/// <param name="query">Non-Returning Sql query to execute</param>
		/// <returns>number of rows affected</returns>
		internal int ExecuteNonQuery(ISqlQuery query)
		{
			// All four Execute wrappers share the same pattern: validate, time the proxy call, and
			// in a finally block log the duration even when the call throws.
			Contract.NotNull(query);
			if (m_sqlProxy == null) throw new InvalidOperationException("m_sqlProxy is null!");

			long ticks = HiPerfTimer.Ticks;
			try
			{
				return m_sqlProxy.ExecuteNonQuery(query, null);
			}
			finally
			{
				var elapsed = HiPerfTimer.GetDuration(HiPerfTimer.Ticks - ticks);
				if (Sioux.IsDebug)
				{
					// Durations are logged only when debug logging is on, and then only for calls
					// of five seconds or more, or for every call when benchmark mode is on.
					if (elapsed.TotalSeconds >= 5 || IsBenchPmv)
					{
						Sioux.Debug($"ExecuteNonQuery() took {elapsed.TotalMilliseconds:N3} ms for: {query}");
					}
				}
			}
		}

		/// <summary>
		/// Execute a non-returning query, followed by a query that returns a single scalar value
		/// </summary>
		/// <param name="query1">Non-Returning Sql query to execute</param>
		/// <param name="query2">Sql query that returns a scalar value</param>
		/// <returns>result of second query</returns>
		internal object ExecuteNonQueryThenScalar(ISqlQuery query1, ISqlQuery query2)
		{
			Contract.NotNull(query1);
			Contract.NotNull(query2);
			if (m_sqlProxy == null) throw new InvalidOperationException("m_sqlProxy is null!");

			long ticks = HiPerfTimer.Ticks;
			try
			{
				// The proxy runs the insert and the identity query together; CreatePmv relies on
				// this to read the id of the row it just inserted.
				return m_sqlProxy.ExecuteNonQueryThenScalar(query1, query2);
			}
			finally
			{
				var elapsed = HiPerfTimer.GetDuration(HiPerfTimer.Ticks - ticks);
				if (Sioux.IsDebug)
				{
					if (elapsed.TotalSeconds >= 5 || IsBenchPmv)
					{
						Sioux.Debug($"ExecuteNonQueryThenScalar() took {elapsed.TotalMilliseconds:N3} ms for: {{{query1}}}, {{{query2}}}");
					}
				}
			}
		}

		/// <summary>
		/// Execute a query that returns a single scalar value
		/// </summary>
		/// <param name="query">Sql query that returns a scalar value</param>
		/// <returns>result of query</returns>
		internal object ExecuteScalar(ISqlQuery query)
		{
			Contract.NotNull(query);
			if (m_sqlProxy == null) throw new InvalidOperationException("m_sqlProxy is null!");

			long ticks = HiPerfTimer.Ticks;
			try
			{
				// Returns whatever object the provider gives; callers convert it with SqlHelper,
				// which supplies a default for null.
				return m_sqlProxy.ExecuteScalar(query);
			}
			finally
			{
				var elapsed = HiPerfTimer.GetDuration(HiPerfTimer.Ticks - ticks);
				if (Sioux.IsDebug)
				{
					if (elapsed.TotalSeconds >= 5 || IsBenchPmv)
					{
						Sioux.Debug($"ExecuteScalar() took {elapsed.TotalMilliseconds:N3} ms for: {query}");
					}
				}
			}
		}

		/// <summary>
		/// Execute a query that returns a result set
		/// </summary>
		/// <param name="query">Sql query that returns a result set</param>
		/// <param name="behavior">Behavior to use for the query</param>
		/// <returns>result of query</returns>
		internal DbDataReader ExecuteReader(ISqlQuery query, CommandBehavior behavior)
		{
			Contract.NotNull(query);
			if (m_sqlProxy == null) throw new InvalidOperationException("m_sqlProxy is null!");

			long ticks = HiPerfTimer.Ticks;
			try
			{
				// The measured time covers running the query and opening the reader, not the later
				// reading of rows by the caller, who also owns the reader's disposal.
				return m_sqlProxy.ExecuteReader(query, behavior);
			}
			finally
			{
				var elapsed = HiPerfTimer.GetDuration(HiPerfTimer.Ticks - ticks);
				if (Sioux.IsDebug)
				{
					if (elapsed.TotalSeconds >= 5 || IsBenchPmv)
					{
						Sioux.Debug($"ExecuteReader() took {elapsed.TotalMilliseconds:N3} ms for: {query}");
					}
				}
			}
		}

		/// <summary>
		/// Calls the full overload with start 0 and count -1, the values that skip the start and
		/// count attributes.
		/// </summary>
		internal string ExecuteXmlQuery([NotNull] SqlSelectQuery query, string root, string row)
		{
			return ExecuteXmlQuery(query, root, row, 0, -1);
		}

		/// <summary>
		/// Execute la requete de recuperation d'un resultat en XML
		/// </summary>
		internal string ExecuteXmlQuery([NotNull] SqlSelectQuery query, string root, string row, int start, int count)
		{
			Contract.NotNull(query);
			if (m_sqlProxy == null) throw new InvalidOperationException("m_sqlProxy is null!");

			long ticks = HiPerfTimer.Ticks;
			try
			{
				// Builds the XML in memory: the data set is renamed to the root and its first
				// table to the row name, then written without schema into this buffer.
				var sb = new StringBuilder(128 * 1024);

				using (DataSet ds = m_sqlProxy.ExecuteDataSet(query))
				{
					ds.DataSetName = root;
					// Assumes the query returns at least one table; the table name becomes the
					// element name of each row.
					ds.Tables[0].TableName = row;

					using (StringWriter sw = new StringWriter(sb))
					{
						ds.WriteXml(sw, XmlWriteMode.IgnoreSchema);
					}
				}

				// Paging attributes are added only when a count is given or start is positive:
				// start 0 with count 10 gives start="0" count="10", while start 0 with count -1
				// adds nothing.
				if (count >= 0 || start > 0)
				{
					string args = "";
					if (start >= 0) args += " start=\"" + start.ToString() + "\"";
					if (count >= 0) args += " count=\"" + count.ToString() + "\"";

					// The attribute text is passed with the root name and the buffer so it can be
					// inserted into the already written XML.
					KTL.HackXMLText(sb, root, args);
				}

				return sb.ToString();
			}
			finally
			{
				var elapsed = HiPerfTimer.GetDuration(HiPerfTimer.Ticks - ticks);
				if (Sioux.IsDebug)
				{
					if (elapsed.TotalSeconds >= 5 || IsBenchPmv)
					{
						Sioux.Debug($"ExecuteXmlQuery() took {elapsed.TotalMilliseconds:N3} ms for: {query}");
					}
				}
			}
		}

		#endregion

	}

}
