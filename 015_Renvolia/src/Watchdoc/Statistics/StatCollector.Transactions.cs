/*
 * Reads and writes the statistics database's documents, payment transactions, roles and
 * document-role members for StatCollector. Each method builds a query with the SQLProxy builders,
 * adds WHERE clauses only for the inputs that are set, and runs it through the class's execute
 * helpers, which return XML, scalars, readers or affected-row counts. A payment transaction is
 * created by TransactionStart and then closed by TransactionCommit or TransactionAbort;
 * TransactionPerform runs start and commit in one call. Role ids are resolved through s_rolesCache
 * under a lock and created on demand, and DocumentAddRoles uses them to link a document to its
 * roles.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Renvolia.Authentication;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Collections.Caching;
using Renvolia.Data;
using Renvolia.Diagnostics;
using Renvolia.Tools;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Filters;
using Renvolia.Watchdoc.Pricings;

namespace Renvolia.Watchdoc.Statistics
{
	public partial class StatCollector
	{
		#region ListUserTopAsXML...

		/// <summary>
		/// Groups printed documents by docTYPE and sums their page, colour, duplex and cost figures
		/// per type. LargePages adds a document's logical pages only when docSURFACE divided by
		/// docLPAGES is above 1197, and adds 0 otherwise. The result goes through
		/// ExecuteCachedXMLQuery under the key "userTopJobTypes", with TopJobTypes as the root
		/// element and one JobType element per group.
		/// </summary>
		public string ListUserTopJobTypesAsXML(SearchFiltersQuery filter)
		{
			var query = SQLProxy.CreateSelectQuery("docTYPE" + " as 'Application'"
				+ ", count(*) as 'Docs'"
				+ ", sum(docPAGES) as 'Pages'"
				+ ", sum(docLPAGES) as 'LogicalPages'"
				+ ", sum(docCPAGES) as 'ColorPages'"
				+ ", sum(CASE WHEN " + "docSURFACE" + " / " + "docLPAGES" + " > 1197 THEN " + "docLPAGES" + " ELSE 0 END) as 'LargePages'"
				+ ", sum(docPAGES*docDUPLEX) as 'DuplexPages'"
				+ ", sum(docCOST) as 'Cost'"
				+ ", max(docDATEOPERATION) as 'Last'"
				, Tables.Documents);

			AddListUserTopFiltersToQuery(query, filter);

			// GROUP BY + ORDER BY
			query.GroupBy = "docTYPE";
			// The types with the most logical pages come first.
			query.OrderBy = "'LogicalPages' DESC";

			return ExecuteCachedXMLQuery(filter,
				"userTopJobTypes",
				query,
				"TopJobTypes",
				"JobType",
				true);
		}

		/// <summary>
		/// UserDomain, UserLogin, Station and Type are skipped only when null, so an empty string
		/// still adds an equality filter on that column. Server, QueueGroup and Queue are also
		/// skipped when empty. The docPRINTED condition is added every time, so documents not
		/// flagged as printed never count.
		/// </summary>
		private void AddListUserTopFiltersToQuery(SqlSelectQuery query, SearchFiltersQuery filter)
		{
			if (filter.HasDateFrom) query.AddWhereGE("docDATEOPERATION", filter.DateFrom);
			if (filter.HasDateTo) query.AddWhereLE("docDATEOPERATION", filter.DateTo);
			if (filter.UserDomain != null) query.AddWhereEQ("docDOMAIN", filter.UserDomain, true);
			if (filter.UserLogin != null) query.AddWhereEQ("docUSER", filter.UserLogin);
			if (!string.IsNullOrEmpty(filter.Server)) query.AddWhereEQ("docQSITE", filter.Server, true);
			if (!string.IsNullOrEmpty(filter.QueueGroup)) query.AddWhereEQ("docQGROUP", filter.QueueGroup, true);
			if (!string.IsNullOrEmpty(filter.Queue)) query.AddWhereEQ("docQUEUE", filter.Queue, true);
			if (filter.Station != null) query.AddWhereEQ("docSTATION", filter.Station);
			if (filter.Type != null) query.AddWhereEQ("docTYPE", filter.Type);
			query.AddWhereEQ("docPRINTED", true);
		}

		#endregion

		#region TransactionStart/Abort/Commit/PerformXXX...

		/// <summary>
		/// Inserts one transaction row and reads its identity back, then returns a
		/// PaymentTransaction that carries that id and COST. The domain is stored in upper case and
		/// the user in lower case. An empty domain or user is stored as NULL. TransactionGetByUser
		/// also lowercases the user before it filters, so both sides use the same case.
		/// </summary>
		[SuppressMessage("ReSharper", "PossibleNullReferenceException")]
		public IPaymentTransaction TransactionStart(string DOMAIN, string USER, string FULLNAME, string FROM, string CARDID, double COST, double BEFORE, double AFTER, string TO, TransactionOperationCode CODE, string IP, string USERAGENT)
		{
			if (Sioux.IsDebug)
			{
				 Sioux.Debug(string.Format(
				 	 "Starting transaction of type {0} for {1}\\{2} on {3} [{4}] of {5} [{6},{7}] to {8} from {9}@{10}",
					 CODE, DOMAIN, USER, FROM, CARDID, COST, BEFORE, AFTER, TO, USERAGENT, IP)
				 );
			}

			var query = SQLProxy.CreateInsertQuery(Tables.Transactions);

			// The values below are positional and follow the seed column, so their order must
			// match the Transactions column order. Adding, removing or swapping a value shifts
			// every column after it.
			query.FirstIsSeed = true;
			query.AddValueAscii(string.IsNullOrEmpty(DOMAIN) ? null : DOMAIN.ToUpperInvariant());
			query.AddValue(string.IsNullOrEmpty(USER) ? null : USER.ToLowerInvariant());
			query.AddValueAscii(FROM);
			query.AddValue(CARDID);
			query.AddValue(COST);
			query.AddValue(BEFORE);
			query.AddValue(AFTER);
			query.AddValueAscii(TO);
			// This is local server time. TransactionGetByUser compares trDATE against it.
			query.AddValue(DateTime.Now);  // '[trDATE]'
			query.AddValue(((int) CODE));
			query.AddValueAscii(IP);
			query.AddValueAscii(USERAGENT);
			query.AddValue(false);
			query.AddValue(true);
			query.AddNULL();
			query.AddNULL();
			query.AddValue(FULLNAME);
			// Databases at schema V42 or later have two more columns, and they are filled with
			// NULL here. Older schemas get no extra values, so the value count matches either
			// layout.
			if (DatabaseVersion >= StatDbVersion.V42)
			{
				query.AddNULL();
				query.AddNULL();
			}

			if (Sioux.IsDebug && IsDebugStats) Sioux.Debug("Transaction Start: " + query);

			try
			{
				// The insert and the last-identity query run together through
				// ExecuteNonQueryThenScalar. A null id means no row could be confirmed, so it is
				// treated as a failure even without an SQL error.
				object tmpID = ExecuteNonQueryThenScalar(query, query.Proxy.GetLastIdentityQuery(Tables.Transactions, "trID"));
				if (tmpID == null) throw new Exception("La création de la transaction a échoué sans provoquer d'erreur SQL!");

				// An id that cannot be converted becomes 0.
				long id = SqlHelper.ObjectToLong(tmpID, 0);
				return new PaymentTransaction(this, id, null, COST, false);
			}
			catch (Exception e)
			{
				// The failing query is logged with the message, and the bare throw rethrows the
				// original exception so the caller sees the real cause.
				Sioux.Error($"Error while starting a new transaction : {SqlHelper.GetErrorMessage(e, SQLProxy)}\r\n> Query = {query}");
				throw;
			}
		}

		public void TransactionCommit(long id)
		{
			TransactionCommit(id, null);
		}

		/// <summary>
		/// Marks the row as committed by clearing trBROKEN, and stores trLINKED only when
		/// PaymentTransaction.IsNotEmptyId accepts linkedId. If no row has this id, zero rows
		/// change and the method throws, so a missing transaction is never committed silently.
		/// </summary>
		public void TransactionCommit(long id, long? linkedId)
		{
			// A null linkedId makes "linkedId > 0" false, so it is logged as "single".
			if (Sioux.IsProfile) Sioux.Profile($"Commiting transaction #{id}{(linkedId > 0 ? ", linked to #" + linkedId: ", single")}");

			var query = SQLProxy.CreateUpdateQuery(Tables.Transactions);
			query.AddSetValue("trBROKEN", false);
			if (PaymentTransaction.IsNotEmptyId(linkedId))
			{
				query.AddSetValue("trLINKED", linkedId.Value);
			}

			query.AddWhereEQ("trID", id);

			if (Sioux.IsDebug && IsDebugStats) Sioux.Debug("Transaction Commit: " + query);

			int count = this.ExecuteNonQuery(query);

			if (count == 0)
			{
				throw new InvalidOperationException(string.Format("Commit failed for transaction #{0}: no corresponding transaction found!", id));
			}
		}

		/// <summary>
		/// Cancels the row by setting trCANCELED, clearing trBROKEN and saving the error text. If
		/// no row has this id, it throws in the same way as TransactionCommit.
		/// </summary>
		public void TransactionAbort(long id, string error)
		{
			if (Sioux.IsDebug) Sioux.Debug($"Aborting transaction #{id} because {error}");
			var query = SQLProxy.CreateUpdateQuery(Tables.Transactions);
			query.AddSetValue("trBROKEN", false);
			query.AddSetValue("trCANCELED", true);
			query.AddSetValue("trERROR", error);
			query.AddWhereEQ("trID", id);
			if (Sioux.IsDebug && IsDebugStats) Sioux.Debug("Transaction Abort: " + query);

			int count = this.ExecuteNonQuery(query);
			if (count == 0)
			{
				throw new InvalidOperationException(string.Format("Aborting of transaction #{0} has failed unexpectedly!", id));
			}
		}

		/// <summary>
		/// Starts the transaction with the identity taken from the token, links the parent only
		/// when it is present and not empty, and then commits. The returned transaction is already
		/// committed.
		/// </summary>
		public IPaymentTransaction TransactionPerform(Token token, string from, string cardId, double cost, double before, double after, string to, TransactionOperationCode code, string ip, string userAgent, IPaymentTransaction parentTransaction = null)
		{
			IPaymentTransaction trans = TransactionStart(token.Domain, token.Name, token.FullName, from, cardId, cost, before, after, to, code, ip, userAgent);
			if (parentTransaction != null && !parentTransaction.IsEmpty) trans.SetParent(parentTransaction);
			if (trans != null) trans.Commit();
			return trans;
		}

		#endregion

		#region TransactionGetXXX...

		/// <param name="id">ID of the transaction. Must be a valid identifier (ie: greater than zero)</param>
		public string TransactionGetByIdAsXML(long id)
		{
			// CreateTransactionGetByIdSelectQuery throws for an id of zero or below and limits the
			// result to one row.
			var query = CreateTransactionGetByIdSelectQuery(id);

			if (Sioux.IsDebug && IsDebugStats) Sioux.Debug("TransactionGetByIdAsXML: " + query);

			return ExecuteXMLQuery(query, "Transactions", "Transaction", false, "tr");
		}

		private SqlSelectQuery CreateTransactionGetByIdSelectQuery(long id)
		{
			if (id <= 0) throw new ArgumentException("id must be a valid identifier!", "id");

			var query = SQLProxy.CreateSelectQuery("*", Tables.Transactions);
			query.AddWhereEQ("trID", id);
			query.Count = 1;

			return query;
		}

		public string TransactionGetByUserAsXML(string domain, string user, string code, DateTime date_from, DateTime date_to, string sort, int start, int count)
		{
			var query = CreateTransactionGetByUserSelectQuery(domain, user, code, date_from, date_to, sort, start, count);

			if (Sioux.IsDebug && IsDebugStats) Sioux.Debug("TransactionGetByUserAsXML: " + query);

			return ExecuteXMLQuery(query, "Transactions", "Transaction", false, "tr");
		}

		/// <summary>
		/// Builds the same query as TransactionGetByUserAsXML, but with start 0 and count -1. The
		/// start &gt; 0 and count &gt; 0 checks then add no paging, so every matching row is
		/// exported.
		/// </summary>
		public DbDataReader TransactionGetByUserExport(string domain, string user, string code, DateTime date_from, DateTime date_to, string sort)
		{
			var query = CreateTransactionGetByUserSelectQuery(domain, user, code, date_from, date_to, sort, 0, -1);

			// The explicit column list replaces "*", so the export has a fixed set of columns in a
			// fixed order.
			query.Select = "trID, trDATE, trDOMAIN, trUSER, trFULLNAME"
						 + ", trCODE, trFROM, trCARDID, trTO"
						 + ", trCOST, trBEFORE, trAFTER, trLINKED, trCANCELED"
						 + ", trIP, trAGENT, trBROKEN, trERROR";

			if (Sioux.IsDebug && IsDebugStats) Sioux.Debug("TransactionGetByUserExport: " + query);

			// CloseConnection ties the connection to the reader, so the caller must dispose the
			// reader to release the connection.
			return ExecuteReader(query, CommandBehavior.CloseConnection);
		}

		/// <summary>
		/// When code is given, it is matched against either trTO or trFROM. It is passed through
		/// SQLEncode because AddWhere takes raw SQL text. date_from set to MinValue means no lower
		/// bound. date_to set to MinValue or MaxValue means no upper bound. Because date_from &gt;
		/// date_to is checked first, a real date_from with date_to left at MinValue throws, so an
		/// open end must be given as MaxValue.
		/// </summary>
		private SqlSelectQuery CreateTransactionGetByUserSelectQuery(string domain, string user, string code, DateTime date_from, DateTime date_to, string sort, int start, int count)
		{
			if (date_from > date_to) throw new ArgumentException("date_from cannot be after date_to!", "date_from");

			var query = SQLProxy.CreateSelectQuery("*", Tables.Transactions);
			query.OrderBy = "trDATE DESC";

			if (!string.IsNullOrEmpty(code))
			{
				string param = SQLProxy.SQLEncode(code, false);
				// trTO = 'code' || trFROM = 'code'
				query.AddWhere("(trTO=" + param + " or trFROM=" + param + ")");
			}
			if (date_from != DateTime.MinValue) query.AddWhereGE("trDATE", date_from);
			// Time2359 is applied to date_to before it becomes the upper bound.
			if (date_to != DateTime.MinValue && date_to != DateTime.MaxValue) query.AddWhereLE("trDATE", date_to.Time2359());
			if(!string.IsNullOrEmpty(domain)) query.AddWhereEQ("trDOMAIN", domain, true);
			// The user is lowercased to match how TransactionStart stores trUSER.
			if (!string.IsNullOrEmpty(user)) query.AddWhereEQ("trUSER", user.ToLowerInvariant());
			if (start > 0) query.Start = start;
			if (count > 0) query.Count = count;

			return query;
		}

		#endregion

		#region DeleteByAccount...

		/// <summary>
		/// Delete all transactions linked to an account
		/// </summary>
		public void TransactionDeleteByAccount(string domain, string user, string account)
		{
			Contract.NotNullOrEmpty(domain, "domain");
			Contract.NotNullOrEmpty(user, "user");
			Contract.NotNullOrEmpty(account, "account");

			SqlDeleteQuery query = SQLProxy.CreateDeleteQuery(Tables.Transactions);
			query.AddWhereEQ("trDOMAIN", domain, true);
			query.AddWhereEQ("trUSER", user);
			query.AddWhereEQ("trFROM", account, true);

			int count = ExecuteNonQuery(query);

			query = SQLProxy.CreateDeleteQuery(Tables.Transactions);
			query.AddWhereEQ("trDOMAIN", domain, true);
			query.AddWhereEQ("trUSER", user);
			query.AddWhereEQ("trTO", account, true);

			count += ExecuteNonQuery(query);

			if (Sioux.IsInfo) Sioux.Info(String.Format("Deleted {0} transactions for account {1} of user {2}\\{3}", count, account, domain, user));
		}
		#endregion

		#region ListTransactionAsXML

		/// <summary>
		/// An empty collection, or one holding only nulls, gives the empty "Transactions" XML, so
		/// no query with an empty IN list is ever built.
		/// </summary>
		public string TransactionListAsXML(ICollection<IPaymentTransaction> transactions)
		{
			var query = CreateTransactionListSelectQuery(transactions);
			if (query == null) return ExecuteXMLEmptyQuery("Transactions", 0);

			return ExecuteXMLQuery(query, "Transactions", "Transaction", false, "tr");
		}

		private SqlSelectQuery CreateTransactionListSelectQuery(ICollection<IPaymentTransaction> transactions)
		{
			if (transactions.Count == 0) return null;

			List<long> ids = new List<long>(transactions.Count);
			foreach (var transaction in transactions)
			{
				if (transaction != null) ids.Add(transaction.Id);
			}
			if (ids.Count == 0) return null;

			var query = SQLProxy.CreateSelectQuery("*", Tables.Transactions);
			query.AddWhereIN("trID", ids.ToArray());
			return query;
		}

		#endregion

		#region DocumentFindOperation...

		/// <summary>
		/// Retrouve l'identifiant d'un document à partir de son identifiant de job et de sa clé unique
		/// </summary>
		/// <param name="jobId">Identifiant du travail d'impression (issu du système)</param>
		/// <param name="jobKey">Clé unique du travail d'impression (générée par le spooler)</param>
		/// <returns>Identifiant du document dans la table des statistiques, ou 0 si le document n'existe pas</returns>
		public long DocumentFindOperation(int? jobId, string jobKey)
		{
			// Looks up the document by job id and job key, with a null jobId matched as 0. It
			// returns 0 when no row matches. Non-fatal database errors are logged and rethrown,
			// while fatal ones skip the filter and pass through unlogged.
			if (Sioux.IsProfile) Sioux.Profile($"StatCollector.DocumentFindOperation({jobId}, {jobKey})");

			var sql = this.SQLProxy ?? throw new InvalidOperationException("Statistics database is not available.");

			SqlSelectQuery query = sql.CreateSelectQuery("docID", Tables.Documents);
			query.AddWhereEQ("docJOBID", jobId ?? 0);
			query.AddWhereEQ("docKEY", jobKey, true);
			query.Count = 1;

			if (Sioux.IsDebug && IsDebugStats) Sioux.Debug($"StatCollector.DocumentFindOperation({jobId}, {jobKey}) : {query}");

			try
			{
				return ExecuteScalarInt64(query, 0);
			}
			catch (Exception e) when (!ExceptionExtensions.IsFatalError(e))
			{
				Sioux.Error($"Failed to find docID for Job[{jobId}] : {SqlHelper.GetErrorMessage(e, SQLProxy)}");
				throw;
			}
		}

		/// <summary>
		/// Unlike DocumentFindOperation, this returns null both when no row matches and on any
		/// non-fatal error, so a failed query cannot be told apart from an unknown job.
		/// </summary>
		[Obsolete("Remplacer par DocumentGetUserInfos !")]
		public string DocumentGetUserName(int? jobId, string jobKey)
		{
			if (Sioux.IsProfile) Sioux.Profile($"StatCollector.DocumentGetUserName({jobId}, {jobKey})");

			var sql = this.SQLProxy ?? throw new InvalidOperationException("Statistics database is not available.");

			SqlSelectQuery query = sql.CreateSelectQuery("docUSER", Tables.Documents);
			query.AddWhereEQ("docKEY", jobKey, true);
			query.AddWhereEQ("docJOBID", jobId ?? 0);

			if (Sioux.IsDebug && IsDebugStats) Sioux.Debug($"StatCollector.DocumentGetUserName({jobId}, {jobKey}) : {query}");

			try
			{
				return ExecuteScalarString(query, null);
			}
			catch (Exception e) when (!ExceptionExtensions.IsFatalError(e))
			{
				return null;
			}
		}

		/// <summary>
		/// Returns docDOMAIN with the same null-on-miss and null-on-error behaviour as
		/// DocumentGetUserName.
		/// </summary>
		[Obsolete("Remplacer par DocumentGetUserInfos !")]
		public string DocumentGetUserDomain(int? jobId, string jobKey)
		{
			if (Sioux.IsProfile) Sioux.Profile($"StatCollector.DocumentGetUserInfos({jobId}, {jobKey})");

			var sql = this.SQLProxy ?? throw new InvalidOperationException("Statistics database is not available.");

			SqlSelectQuery query = sql.CreateSelectQuery("docDOMAIN", Tables.Documents);
			query.AddWhereEQ("docKEY", jobKey, true);
			query.AddWhereEQ("docJOBID", jobId ?? 0);

			if (Sioux.IsDebug && IsDebugStats) Sioux.Debug($"StatCollector.DocumentGetUserDomain({jobId}, {jobKey}) : {query}");

			try
			{
				return ExecuteScalarString(query, null);
			}
			catch (Exception e) when (!ExceptionExtensions.IsFatalError(e))
			{
				return null;
			}
		}

		/// <summary>
		/// Returns docSTATION with the same null-on-miss and null-on-error behaviour as
		/// DocumentGetUserName.
		/// </summary>
		[Obsolete("Remplacer par DocumentGetUserInfos !")]
		public string DocumentGetStation(int? jobId, string jobKey)
		{
			if (Sioux.IsProfile) Sioux.Profile($"StatCollector.DocumentGetStation({jobId}, {jobKey})");

			var sql = this.SQLProxy ?? throw new InvalidOperationException("Statistics database is not available.");

			SqlSelectQuery query = sql.CreateSelectQuery("docSTATION", Tables.Documents);
			query.AddWhereEQ("docKEY", jobKey, true);
			query.AddWhereEQ("docJOBID", jobId ?? 0);

			if (Sioux.IsDebug && IsDebugStats) Sioux.Debug($"StatCollector.DocumentGetStation({jobId}, {jobKey}) : {query}");

			try
			{
				return ExecuteScalarString(query, null);
			}
			catch (Exception e) when (!ExceptionExtensions.IsFatalError(e))
			{
				return null;
			}
		}

		#endregion

		#region DocumentRemoveOperation...

		/// <summary>
		/// Supprime un document et ses dépendences à partir de son identifiant dans la table des Statistiques
		/// </summary>
		/// <param name="id">Identifiant du document dans la table des statistiques</param>
		public void DocumentRemoveOperation(long id)
		{
			// Deletes the document row first and then its Members rows, and each failure is logged
			// and rethrown. If the first delete fails, the members are left untouched. If the
			// second fails, the document row is already gone.
			if (Sioux.IsProfile) Sioux.Profile($"StatCollector.DocumentRemoveOperation({id})");

			var sql = this.SQLProxy ?? throw new InvalidOperationException("Statistics database is not available.");

			// document lui-même

			SqlDeleteQuery query = sql.CreateDeleteQuery(Tables.Documents);
			query.AddWhereEQ("docID", id);
			if (Sioux.IsDebug && IsDebugStats) Sioux.Debug($"StatCollector.DocumentRemoveOperation({id}) [DOCUMENTS] : {query}");

			try
			{
				ExecuteNonQuery(query);
			}
			catch (Exception e) when (!ExceptionExtensions.IsFatalError(e))
			{
				Sioux.Error($"Error while deleting the SQL entry for document #{id} ({query}) : {SqlHelper.GetErrorMessage(e, SQLProxy)}" );
				throw;
			}

			// les roles
			query = sql.CreateDeleteQuery(Tables.Members);
			query.AddWhereEQ("mbrDOC", id);
			if (Sioux.IsDebug && IsDebugStats) Sioux.Debug($"StatCollector.DocumentRemoveOperation({id}) [MEMBER] : {query}");

			try
			{
				ExecuteNonQuery(query);
			}
			catch (Exception e) when (!ExceptionExtensions.IsFatalError(e))
			{
				Sioux.Error($"Error while deleting the SQL members for document #{id} ({query}) : {SqlHelper.GetErrorMessage(e, SQLProxy)}" );
				throw;
			}
		}

		#endregion

		#region RolesXXX...

		/// <summary>
		/// Returns -1 when no role row has this filter id. Callers test for r &lt; 0 to tell that
		/// the role is unknown.
		/// </summary>
		private long RolesGetId(string role)
		{
			if (Sioux.IsProfile) Sioux.Profile("StatCollector.RolesGetId(" + role + ")");


			var query = SQLProxy.CreateSelectQuery("roleID", Tables.Roles);
			query.AddWhereEQ("roleFILTER", role);

			if (Sioux.IsDebug && IsDebugStats) Sioux.Debug($"StatCollector.RolesGetId({role}) : {query}");

			long r = this.ExecuteScalarInt64(query, -1);

			return r;
		}

		/// <summary>
		/// The first TryGetValue reads the cache without the lock. The second check, inside the
		/// lock, stops two threads from both querying and inserting the same role. A role missing
		/// from the database is created only when Context.Filters knows it. Negative results are
		/// returned without being cached, so a later call looks the role up again.
		/// </summary>
		public long RolesGetIdOrCreate(string role)
		{
			//look into the cache if we already know this role
			long r;
			if (s_rolesCache.TryGetValue(role, out r)) return r;

			lock (s_rolesCache)
			{
				//DCL
				if (s_rolesCache.TryGetValue(role, out r)) return r;

				r = RolesGetId(role);
				if (r < 0)
				{
					var roleObject = Context.Filters[role];
					if (roleObject != null)
					{
						r = RolesAddNew(roleObject);
					}
				}

				if (r < 0) return r;

				s_rolesCache[role] = r;
				return r;
			}
		}

		/// <summary>
		/// Inserts the filter's id, name and tag and reads back the new roleID. A null identity
		/// result throws. An identity that cannot be converted returns -1. This method does not
		/// touch s_rolesCache, and RolesGetIdOrCreate finds the new row in the database on its next
		/// cache miss.
		/// </summary>
		public long RolesAddNew(Filter role)
		{
			string id = role.Id;
			string name = role.Name;
			string tag = role.Tag;

			if (Sioux.IsProfile) Sioux.Profile("StatCollector.RolesAddNew(" + id + ", " + name + ", " + tag + ")");

			var query = SQLProxy.CreateInsertQuery(Tables.Roles);
			query.FirstIsSeed = true;
			query.AddValue(id);
			query.AddValue(name);
			query.AddValue(tag);

			if (Sioux.IsDebug && IsDebugStats) Sioux.Debug($"StatCollector.RolesAddNew({id}, {name}, {tag}) : {query}");

			object tmpID = ExecuteNonQueryThenScalar(query, query.Proxy.GetLastIdentityQuery(Tables.Roles, "roleID"));
			if (tmpID == null) throw new InvalidOperationException("L'enregistrement du role a échoué sans provoquer d'erreur SQL! Database may be readonly?");

			long r = SqlHelper.ObjectToLong(tmpID, -1);
			if (Sioux.IsVerbose)
			{
				Sioux.Verbose($"Added role '{name}' ({id}, {tag}) in stats as #{r}");
			}
			return r;
		}

		/// <summary>
		/// Met à jour un rôle existant
		/// </summary>
		public void RolesUpdate(Filter role)
		{
			Contract.NotNull(role, "role");

			string name = role.Name;
			string tag = role.Tag;

			if (Sioux.IsProfile) Sioux.Debug("StatCollector.RolesUpdate(" + role.Id + ", " + name + ", " + tag + ")");

			long id = RolesGetId(role.Id);
			if (id < 0)
			{
				RolesAddNew(role);
				return;
			}

			var query = SQLProxy.CreateUpdateQuery(Tables.Roles);
			query.AddWhereEQ("roleID", id);
			query.AddSetValue("roleNAME", name);
			query.AddSetValue("roleDESC", tag);

			if (Sioux.IsDebug && IsDebugStats) Sioux.Debug($"StatCollector.RolesUpdate({role.Id}, {name}, {tag}) : {query}");

			int r = this.ExecuteNonQuery(query);
			if (r == 0) Sioux.Warning("RolesUpdate(" + role.Id + "," + name + ",...) did not update anything!");
		}

		/// <summary>
		/// Resolves the token's roles through Context.Filters.ListUserRoles with true as the second
		/// argument, and does nothing when the list is empty.
		/// </summary>
		public void DocumentAddRoles(long statId, Token token)
		{
			Contract.NotNull(token, "token");

			if (Sioux.IsProfile) Sioux.Profile($"StatCollector.DocumentAddRoles(#{statId}, {token})");

			var roles = Context.Filters.ListUserRoles(token, true);
			if (roles.Count == 0) return;

			DocumentAddRoles(statId, roles.ToIdArray());
		}

		/// <summary>
		/// The null or empty check on roles runs before the statId check, so a negative statId with
		/// no roles returns silently instead of throwing. Role names that resolve to a negative id
		/// are skipped.
		/// </summary>
		public void DocumentAddRoles(long statId, string[] roles)
		{
			if (Sioux.IsProfile) Sioux.Profile($"StatCollector.DocumentAddRoles(#{statId}, [{(roles == null ? "<null>" : roles.Length.ToString())}])");

			if (roles == null || roles.Length == 0) return;
			if (statId < 0) throw new ArgumentException("statId must be >= 0!", "statId");

			if (roles.Length == 1)
			{ //used to performed one single insert
				string role = roles[0];
				// With a single role, an empty name throws. The multi-role branch below only skips
				// empty names.
				if (string.IsNullOrEmpty(role)) throw new ArgumentException("roles[0] cannot be empty", TABLE_ROLES);

				long roleId = RolesGetIdOrCreate(role);
				if (roleId >= 0)
				{
					var query = SQLProxy.CreateInsertQuery(Tables.Members);
					query.AddValue(statId);
					query.AddValue(roleId);
					if (Sioux.IsDebug && IsDebugStats) Sioux.Debug($"StatCollector.DocumentAddRoles(#{statId}, {roleId}) [1] : {query}");
					ExecuteNonQuery(query);
				}
			}
			else
			{ //with multiple rows

				var query = SQLProxy.CreateMultipleInsertQuery(Tables.Members);

				foreach (var role in roles)
				{
					if (string.IsNullOrEmpty(role)) continue;
					long roleId = RolesGetIdOrCreate(role);
					if (roleId >= 0)
					{
						// Next starts a new row in the multi-row insert, and the two values are
						// added to that row as document id and role id.
						query.Next();
						query.Current.AddValue(statId);
						query.Current.AddValue(roleId);
					}
				}

				if (Sioux.IsDebug && IsDebugStats) Sioux.Debug($"StatCollector.DocumentAddRoles(#{statId}, [{roles.Length}]) [2] : {query}");

				ExecuteNonQuery(query);
			}
		}
		#endregion

	}
}
