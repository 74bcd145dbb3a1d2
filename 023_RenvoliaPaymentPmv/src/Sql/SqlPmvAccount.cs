using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Renvolia.Data;
using Renvolia.Serialization;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Diagnostics;
using Renvolia.Tools;

namespace Renvolia.Payment.Pmv.Sql
{
	[System.Diagnostics.DebuggerDisplay("Id={m_id}, User={m_user}, Value={m_value}, PreviousValue={m_previousValue}, Quota={m_quota}, Margin={m_margin}, Total={m_totalUsed}, Type={m_rule}, Code={m_code}")]
	public sealed class SqlPmvAccount : IPmvAccount
	{
#pragma warning disable 649

		#region Private Fields...

		private long					m_id;
		private bool					m_ready;
		private IPmvAccount m_objMaster;

		private int						m_rule;
		private int						m_code;
		private bool					m_isAccounting;
		private string					m_name;
		private string					m_domain;
		private string					m_user;
		private bool					m_isLocked;
		private bool					m_hasMaster;
		private long					m_master;

		private double					m_value;
		private double					m_preAuthValue;
		private double					m_previousValue;
		private double					m_totalUsed;
		private bool					m_hasQuota;
		private double					m_quota;
		private bool					m_hasMargin;
		private double					m_margin;

		private bool					m_isGroup;
		private string					m_fullName;

		private DateTime				m_lastOperation;
		private long					m_lastTransaction;
		private DateTime				m_expirationDate;
		private DateTime				m_lastReset;
		private DateTime				m_nextReset;

		private double					m_threshold;

		#endregion
#pragma warning restore 649

		internal const string PmvTableName = "pmv";
		internal const string PreAuthorizationsTableName = "preauthorizations";

		internal const string PmvFields =
			"pmvID" +
			", " + "pmvTYPE" +
			", " + "pmvCODE" +
			", " + "pmvMODE" +
			", " + "pmvNAME" +
			", " + "pmvDOMAIN" +
			", " + "pmvUSER" +
			", " + "pmvLOCKED" +
			", " + "pmvMASTER" +
			", " + "pmvVALUE" +
			", " + "pmvPREVIOUSVALUE" +
			", " + "pmvTOTALUSED" +
			", " + "pmvQUOTA" +
			", " + "pmvMARGE" +
			", " + "pmvLASTOPERATION" +
			", " + "pmvLASTTRANSACTION" +
			", " + "pmvLASTRESET" +
			", " + "pmvNEXTRESET" +
			", " + "pmvEXPIRATIONDATE" +
			", " + "pmvGROUP" +
			", " + "pmvFULLNAME";

		internal const string PreAuthorizationsFields =
			"preauthID" +
			", " + "preauthKEY" +
			", " + "preauthDATE" +
			", " + "preauthUSER" +
			", " + "preauthPMVID" +
			", " + "preauthAMOUNT";

		private static readonly SiouxSink Sioux = new SiouxSink("QUOTA", "SqlPmvAccount");

		public SqlPmvManager Manager { get; }

		#region Constructors...

		/// <summary>Loads a Quota from its ID</summary>
		/// <param name="manager">PMV Database Manager</param>
		/// <param name="pmvid">ID du quota</param>
		/// <returns>Instance du quota</returns>
		/// <exception cref="System.ArgumentOutOfRangeException">L'id du quota spécifié est invalide</exception>
		[Obsolete("Utiliser SqlPmvAccount.GetById(...)")]
		internal SqlPmvAccount(SqlPmvManager manager, long pmvid)
		{
			this.Manager = manager;

			m_id = pmvid;
			using (DbDataReader reader = this.Manager.InternalFetchData(pmvid))
			{
				// The constructor throws when the id is missing, while GetById returns null.
				if (!reader.Read()) throw new ArgumentOutOfRangeException(nameof(pmvid), pmvid, "The specified Quota ID was not found");
				LoadData(reader);
			}
			this.RefreshPreAuthorizations();

			m_ready = true;
		}

		/// <summary>
		/// Returns null when the id is missing, whereas the constructor throws in that case. Master
		/// relies on the null.
		/// </summary>
		internal SqlPmvAccount GetById(SqlPmvManager manager, long pmvid)
		{
			using (DbDataReader reader = this.Manager.InternalFetchData(pmvid))
			{
				if (!reader.Read()) return null;
				var pmv = new SqlPmvAccount(manager, reader);
				pmv.RefreshPreAuthorizations();
				return pmv;
			}
		}

		/// <summary>Loads a Quota from its ID</summary>
		/// <param name="manager">PMV Database Manager</param>
		/// <param name="reader">Datarow d'une ligne de la table Quota</param>
		internal SqlPmvAccount(SqlPmvManager manager, DbDataReader reader)
		{
			this.Manager = manager;

			LoadData(reader);
			// Instances built here carry no pre-authorization total until RefreshPreAuthorizations
			// is called. This applies to the ones returned by Slaves.
			m_ready = true;
		}

		private void LoadData(DbDataReader reader)
		{
			Contract.NotNull(reader, nameof(reader));
			if (reader.IsClosed) throw new ArgumentException("Reader cannot be closed", nameof(reader));
			if (!reader.HasRows) throw new ArgumentException("Reader cannot be EOF", nameof(reader));

			// The column indexes follow the order of PmvFields, so both must change together.
			this.m_id = reader.GetFieldLong(0, 0L);
			this.m_rule = reader.GetFieldInt(1, 0);
			this.m_code = reader.GetFieldInt(2, 0);
			// Mode "ADD", in any case, makes an accounting account, and any other value makes a
			// wallet.
			this.m_isAccounting = reader.GetString(3).ToUpper() == "ADD";
			this.m_name = reader.GetString(4);
			this.m_domain = reader.GetString(5);
			this.m_user = reader.GetString(6);
			this.m_isLocked = reader.GetFieldLong(7, 0L) != 0;

			this.m_hasMaster = !reader.IsDBNull(8);
			if (this.m_hasMaster) this.m_master = reader.GetFieldLong(8, 0L);

			this.m_value = reader.GetFieldDouble(9, 0d);
			this.m_previousValue = reader.GetFieldDouble(10, 0d);
			this.m_totalUsed = reader.GetFieldDouble(11, 0d);

			this.m_hasQuota = !reader.IsDBNull(12);
			if (this.m_hasQuota)
				m_quota = reader.GetFieldDouble(12, 0d);
			// A stored quota of 0 counts as no quota. An accounting account with quota 0 is
			// therefore unlimited: Remaining returns double.MaxValue and debits are never refused.
			if (m_quota == 0) m_hasQuota = false;

			this.m_hasMargin = !reader.IsDBNull(13);
			if (this.m_hasMargin)
				m_margin = reader.GetFieldDouble(13, 0d);
			// A stored margin of 0 counts as no margin. This changes which branch IsCritical,
			// SimulateDebit and PreAuthorize take.
			if (this.m_margin == 0) m_hasMargin = false;

			// NULL dates become MinValue or MaxValue. InternalUpdateNextReset turns these same
			// values back into NULL.
			this.m_lastOperation = reader.IsDBNull(14) ? DateTime.MinValue : reader.GetDateTime(14);
			this.m_lastTransaction = reader.IsDBNull(15) ? -1 : reader.GetInt64(15);
			this.m_lastReset = reader.IsDBNull(16) ? DateTime.MinValue : reader.GetDateTime(16);
			this.m_nextReset = reader.IsDBNull(17) ? DateTime.MaxValue : reader.GetDateTime(17);
			this.m_expirationDate = reader.IsDBNull(18) ? DateTime.MaxValue : reader.GetDateTime(18);
			this.m_isGroup = reader.GetFieldLong(19, 0L) > 0;
			this.m_fullName = reader.IsDBNull(20) ? null : reader.GetString(20);
			// This fixed 10% threshold is used only by IsCritical.
			this.m_threshold = 0.1;
			// Clearing the cached master means Master reads it again after a reload.
			this.m_objMaster = null;
		}

		private void LoadPreAuthorizations(DbDataReader reader)
		{
			Contract.NotNull(reader, nameof(reader));
			if (reader.IsClosed) throw new ArgumentException("reader cannot be closed", nameof(reader));

			double preAuthValue = 0;
			while (reader.Read())
			{
				// Column 5 is preauthAMOUNT in the PreAuthorizationsFields order. With no rows the
				// total is 0.
				preAuthValue += reader.GetFieldDouble(5, 0d);
			}

			this.m_preAuthValue = preAuthValue;
		}

		#endregion

		/// <summary>Forces a reload of the Quota state</summary>
		/// <exception cref="System.InvalidOperationException">The Quota was removed from the database</exception>
		public void Refresh()
		{
			// The ready flag stays false if the reload throws. PreAuthorize then returns
			// SystemFailure until a later refresh succeeds.
			m_ready = false;
			using (DbDataReader reader = this.Manager.InternalFetchData(m_id))
			{
				if (!reader.Read()) throw new InvalidOperationException($"Quota #{m_id} of user {m_user} seem to have been removed from the database");
				LoadData(reader);
			}
			RefreshPreAuthorizations();
			m_ready = true;
		}

		/// <summary>Forces a reload of the pre-authorizations for the PMV</summary>
		public void RefreshPreAuthorizations()
		{
			// With an older schema, m_preAuthValue is left as it is, which is 0 on a new instance.
			if (this.Manager.DbVersion < PmvDbVersion.Version51)
			{ // DB Too old?
				return;
			}

			using (DbDataReader reader = this.Manager.InternalFetchPreAuthorizations(m_id))
			{
				if (reader != null)
					LoadPreAuthorizations(reader);
			}
		}

		#region Properties...

		/// <summary>Id unique du profil</summary>
		public string Id
		{
			get { return m_id.ToString(); }
		}

		/// <summary>Code de profil sur 16bits (0-65535)</summary>
		public string Code
		{
			get { return m_code.ToString(); }
		}

		/// <summary>Règle de création du profil</summary>
		public string Rule
		{
			get { return m_rule.ToString(); }
		}

		/// <summary>Nom de compte associé au profil</summary>
		public string Name
		{
			get { return m_name; }
		}

		/// <summary>Valeur du quota de la personne</summary>
		public double Value
		{
			get { return m_value; }
		}

		public double PreAuthorizationValue { get { return m_preAuthValue; } }

		///<summary>Obtient la valeur du quota avant la dernière modification</summary>
		public double PreviousValue
		{
			get { return m_previousValue; }
		}

		///<summary>Obtient la valeur totale utilisée depuis la création du PMV (en crédits uniquement)</summary>
		public double TotalUsed
		{
			get { return m_totalUsed; }
		}

		/// <summary>Quota utilisateur restant</summary>
		/// <remarks>Retourne la différence entre le quota et la valeur</remarks>
		public double Remaining
		{
			get
			{
				if (m_isAccounting)
				{ // quota
					if (!m_hasQuota) return double.MaxValue; // illimité
					// Example for accounting: quota 100, margin 10, value 60 and holds 5 leave 45.
					return (m_quota + m_margin) - m_value - m_preAuthValue;
				}
				else
				{ // crédits
					// Example for a wallet: value 20, margin 5 and holds 3 leave 22. The quota
					// plays no part here.
					return (m_value + m_margin) - m_preAuthValue;
				}
			}
		}

		/// <summary>Quota utilisateur</summary>
		public double Quota { get { return m_quota; } }

		/// <summary>Présence d'un quota ou non (crédits)</summary>
		public bool HasQuota { get { return m_hasQuota; } }

		/// <summary>Marge de dépassement autorisée</summary>
		public double Margin { get { return m_margin; } }

		/// <summary>Présence d'une marge de dépassement</summary>
		public bool HasMargin { get { return m_hasMargin; } }

		/// <summary>Type de compte du profil</summary>
		/// <remarks>true == Comptabilisateur, false == Portemonnaie</remarks>
		public bool IsAccounting { get { return m_isAccounting; } }

		/// <summary>Quota locké (ne peut plus évoluer)</summary>
		public bool IsLocked { get { return m_isLocked; } }

		/// <summary>Domaine associé au profil</summary>
		/// <remarks>Ce nom de domaine est toujours en majuscules</remarks>
		public string UserDomain { get { return m_domain; } }

		/// <summary>Nom d'utilisateur associé au profil</summary>
		public string UserName { get { return m_user; } }

		/// <summary>Retourne le profil parent du profil</summary>
		public IPmvAccount Master
		{
			get
			{
				if (!m_hasMaster) return null;
				if (m_objMaster != null) return m_objMaster;

				// A missing master is logged and yields null. Debit and simulation callers turn
				// that into SystemFailure.
				m_objMaster = this.GetById(this.Manager, m_master);
				if (m_objMaster == null) Sioux.Warning($"Master Quota #{m_master} not found for child #{m_id}");
				return m_objMaster;
			}
		}

		/// <summary>Présence d'un profil master</summary>
		public bool HasMaster { get { return m_hasMaster; } }

		public void SetMaster(IPmvAccount master)
		{
			Contract.NotNull(master, nameof(master));

			string sMaster = master.Id;
			var query = Manager.SQL.CreateUpdateQuery(PmvTableName);
			query.AddSetValue("pmvMASTER", sMaster);
			query.AddWhereEQ("pmvID", m_id);

			// The database is written before the fields, so a failure leaves this object
			// unchanged.
			int rows = this.Manager.ExecuteNonQuery(query);
			if (rows == 0) throw new InvalidOperationException($"Failed to update the Master Quota for #{m_id}: no entry found");

			m_objMaster = master;
			// The master id is parsed from its string form, and a non-numeric id becomes 0.
			m_master = StringConverters.ToInt64(sMaster, 0);
			m_hasMaster = true;
		}

		public void ClearMaster()
		{
			if (!m_hasMaster) throw new InvalidOperationException($"Quota #{m_master} does not have a master");

			var query = Manager.SQL.CreateUpdateQuery(PmvTableName);
			query.AddSetNULL("pmvMASTER");
			query.AddWhereEQ("pmvID", m_id);

			int rows = this.Manager.ExecuteNonQuery(query);
			if (rows == 0) throw new InvalidOperationException($"Failed to clear the Master Quota for #{m_id}: no entry found");

			m_objMaster = null;
			m_master = 0L;
			m_hasMaster = false;
		}

		/// <summary>Retourne les quota de type enfant du profil</summary>
		public IPmvAccount[] Slaves
		{
			get
			{
				// A non-group returns null without querying. A group with no children also returns
				// null, not an empty array.
				if (!m_isGroup) return null;

				var query = Manager.SQL.CreateSelectQuery(PmvFields, PmvTableName);
				query.AddWhereEQ("pmvMASTER", m_id);

				var list = new List<IPmvAccount>();
				// CloseConnection releases the connection when the reader is disposed.
				using (var reader = this.Manager.ExecuteReader(query, CommandBehavior.CloseConnection))
				{
					while (reader.Read())
					{
						list.Add(new SqlPmvAccount(this.Manager, reader));
					}
				}

				if (list.Count == 0) return null;
				return list.ToArray();
			}
		}

		/// <summary>Présence d'enfants dans le groupe</summary>
		public bool IsGroup { get { return m_isGroup; } }

		/// <summary>Détecte si le quota est vide</summary>
		public bool IsEmpty
		{
			get
			{
				if (m_isAccounting)
				{
					// seulement comptabilisateur
					return m_hasQuota && m_value + m_preAuthValue >= m_quota + m_margin;
				}
				else
				{ // méthode portemonnaie
					return m_value - m_preAuthValue <= -m_margin;
				}
			}
		}

		/// <summary>Détecte si le quota n'est plus suffisant</summary>
		/// <returns>True si le quota ne convient plus ( Quota &lt; Valeur )</returns>
		public bool IsExceeded
		{
			get
			{
				if (m_isAccounting)
				{
					// seulement comptabilisateur
					return (m_hasQuota) && m_value + m_preAuthValue > m_quota + m_margin;
				}
				else
				{
					// méthode portemonnaie
					return m_value - m_preAuthValue < -m_margin;
				}
			}
		}

		/// <summary>Détecte si le quota est au seuil critique</summary>
		/// <remarks>Utiliser ceci pour détecter si il est necessaire d'avertir l'utilisateur d'un dépassement imminent</remarks>
		public bool IsCritical
		{
			get
			{
				if (m_isAccounting)
				{
					// comptabilisateur
					if (!m_hasQuota) return false; // un compte sans quota ne peut pas atteindre le seuil critique
					if (m_hasMargin)
					{
						// détecte si le total & la pré-autorisation dépasse le quota
						return m_value + m_preAuthValue >= m_quota;
					}
					else
					{
						// détecte si le total & la pré-autorisation dépasse le quota - 10%
						return m_value + m_preAuthValue >= m_quota * (1.0 - m_threshold);
					}
				}
				else
				{ // porte-monnaie
					if (m_hasMargin)
					{
						// détecte si le crédit + pré-autorisation passent à 0
						return (m_value - m_preAuthValue) <= 0;
					}
					else if (m_hasQuota)
					{
						// on perd 10% du quota donc c'est critique
						return m_value - m_preAuthValue <= m_quota * m_threshold;
					}
					else
					{
						// critique quand il reste 2 unités ou moins
						return m_value - m_preAuthValue <= 2;
					}
				}
			}
		}

		public string FullName
		{
			get { return m_fullName ?? this.UserName; }
		}

		#endregion

		#region Status...

		/// <summary>Date de la dernière modification du quota de la personne</summary>
		public DateTime LastOperation
		{
			get { return m_lastOperation; }
		}

		/// <summary>Date de la dernière réinitialisation automatique</summary>
		public DateTime LastReset => m_lastReset;

		/// <summary>Date de la prochaine réinitialisation automatique</summary>
		public DateTime NextReset => m_nextReset;

		#endregion

		/// <summary>Essaye d'imputer cette quantité sur le quota Master</summary>
		/// <param name="value">Montant débité</param>
		/// <returns>Code de résultat : <c>Success</c> (l'opération est valide) , <c>NotEnoughCredits</c> (Pas assez de crédits disponibles) ou <c>OverQuota</c> (le quota ne suffit pas)</returns>
		public TransactionErrorCode SimulateDebit(double value)
		{
			// Pending pre-authorizations are not counted in this check; only PreAuthorize adds
			// them. Example: a wallet at 10 with no margin accepts a debit of 10, because 10 - 10
			// is not below 0.
			if (value < 0) return TransactionErrorCode.OperationNotAllowed;

			if (m_isLocked)
				return TransactionErrorCode.AccountLocked;
			if (Manager.IsReadOnly)
				return TransactionErrorCode.OperationNotAllowed;

			if (m_hasMaster)
			{
				// on refresh le master pour voir si il n'a pas changé
				m_objMaster = null;
				IPmvAccount master = this.Master;
				if (master == null) return TransactionErrorCode.SystemFailure;

				// on simule sur le compte master
				TransactionErrorCode result = master.SimulateDebit(value);
				if (result != TransactionErrorCode.Success) return result;
			}

			if (m_isAccounting)
			{
				// décrémente un quota
				if (!m_hasQuota) return TransactionErrorCode.Success;

				if (m_hasMargin)
				{ // test si dépassement avec marge
					if (m_value + value > m_quota + m_margin)
					{
						return TransactionErrorCode.OverQuota;
					}
				}
				else
				{ // test si dépassement sans marge
					if (m_value + value > m_quota)
					{
						return TransactionErrorCode.OverQuota;
					}
				}
			}
			else
			{ // décrémente un porte-monnaie
				if (m_hasMargin)
				{ // test si dépassement avec marge
					if ((m_value - value) < -m_margin)
					{
						return TransactionErrorCode.NotEnoughCredits;
					}
				}
				else
				{ // test si dépassement sans marge
					if ((m_value - value) < 0)
					{
						return TransactionErrorCode.NotEnoughCredits;
					}
				}
			}

			return TransactionErrorCode.Success;
		}

		/// <summary>Essaye d'imputer cette quantité sur le quota Master</summary>
		/// <param name="value">Montant débité</param>
		/// <returns>Code de résultat : <c>Success</c> (l'opération est valide) , <c>NotEnoughCredits</c> (Pas assez de crédits disponibles) ou <c>OverQuota</c> (le quota ne suffit pas)</returns>
		public TransactionErrorCode SimulateCredit(double value)
		{
			if (value < 0) return TransactionErrorCode.OperationNotAllowed;

			if (m_isLocked)
				return TransactionErrorCode.AccountLocked;
			if (Manager.IsReadOnly)
				return TransactionErrorCode.OperationNotAllowed;

			if (m_hasMaster)
			{

				// on refresh le master pour voir si il n'a pas changé
				m_objMaster = null;
				IPmvAccount master = this.Master;
				if (master == null) return TransactionErrorCode.SystemFailure;

				// on simule sur le compte master
				TransactionErrorCode result = master.SimulateCredit(value);
				if (result != TransactionErrorCode.Success) return result;
			}

			if (m_isAccounting)
			{
				// Credits are never allowed on an accounting account.
				return TransactionErrorCode.OperationNotAllowed;
			}
			else
			{
				// For a wallet, the quota caps the balance after the credit.
				if ((m_hasQuota) && ((m_value + value) > m_quota))
				{
					return TransactionErrorCode.OverQuota;
				}
			}

			return TransactionErrorCode.Success;
		}

		/// <summary>Retire une quantité sur un quota utilisateur</summary>
		/// <remarks>Cette opération ne peut être effectuée que si l'écriture est autorisée sur le domaine (Vérifier VO.AuthorizeWrite)</remarks>
		/// <param name="value">Montant retiré</param>
		/// <param name="izlyExtraAmount">Montant à ajouter pour les cartes IZLY expirées</param>
		/// <param name="izlySupportCode">Pour les cartes IZLY, ce champ permet d'identifier un machine du type "ticket sur internet" par opposition aux machines de type "Ticket"</param>
		/// <param name="izlySamDevice">Contient le numéro de la platine Izly (pour les machines "ticket sur internet"). Le numéro peut varier de 900 à 999.</param>
		/// <returns>Pas d'erreur: l'opération a réussi; AccountLocked: le quota est locké et le débit est refusé; OverQuota: le quota est dépassé et le débit est refusé; NotEnoughCredits: pas assez de crédit sur le porte monnaie en-question; SystemFailure: erreur lors de l'exécution</returns>
		public TransactionErrorCode Debit(
			double value,
			int? izlyExtraAmount = null,
			int? izlySupportCode = null,
			int? izlySamDevice = null)
		{
			return this.Debit(value, false);
		}

		/// <summary>Retire une quantité sur un quota utilisateur</summary>
			/// <remarks>Cette opération ne peut être effectuée que si l'écriture est autorisée sur le domaine (Vérifier VO.AuthorizeWrite)</remarks>
		/// <param name="value">Montant retiré</param>
		/// <param name="doItAnyway">Forcer l'opération même si tous les crédits sont utilisés (ex: transaction à forcer)</param>
		/// <param name="izlyExtraAmount">Montant à ajouter pour les cartes IZLY expirées</param>
		/// <param name="izlySupportCode">Pour les cartes IZLY, ce champ permet d'identifier un machine du type "ticket sur internet" par opposition aux machines de type "Ticket"</param>
		/// <param name="izlySamDevice">Contient le numéro de la platine Izly (pour les machines "ticket sur internet"). Le numéro peut varier de 900 à 999.</param>
		/// <returns>Pas d'erreur: l'opération a réussi; AccountLocked: le quota est locké et le débit est refusé; OverQuota: le quota est dépassé et le débit est refusé; NotEnoughCredits: pas assez de crédit sur le porte monnaie en-question; SystemFailure: erreur lors de l'exécution</returns>
		public TransactionErrorCode Debit(
			double value,
			bool doItAnyway,
			int? izlyExtraAmount = null,
			int? izlySupportCode = null,
			int? izlySamDevice = null)
		{
			TransactionResult result = this.DebitWithResult(value, doItAnyway);
			return result.ErrorCode;
		}

		/// <summary>Retire une quantité sur un quota utilisateur</summary>
		/// <remarks>Cette opération ne peut être effectuée que si l'écriture est autorisée sur le domaine (Vérifier VO.AuthorizeWrite)</remarks>
		/// <param name="value">Montant retiré</param>
		/// <param name="doItAnyway">Forcer l'opération même si tous les crédits sont utilisés (ex: transaction à forcer)</param>
		/// <param name="izlyExtraAmount">Montant à ajouter pour les cartes IZLY expirées</param>
		/// <param name="izlySupportCode">Pour les cartes IZLY, ce champ permet d'identifier un machine du type "ticket sur internet" par opposition aux machines de type "Ticket"</param>
		/// <param name="izlySamDevice">Contient le numéro de la platine Izly (pour les machines "ticket sur internet"). Le numéro peut varier de 900 à 999.</param>
		/// <returns>Pas d'erreur: l'opération a réussi; AccountLocked: le quota est locké et le débit est refusé; OverQuota: le quota est dépassé et le débit est refusé; NotEnoughCredits: pas assez de crédit sur le porte monnaie en-question; SystemFailure: erreur lors de l'exécution</returns>
		public TransactionResult DebitWithResult(
			double value,
			bool doItAnyway,
			int? izlyExtraAmount = null,
			int? izlySupportCode = null,
			int? izlySamDevice = null)
		{
			if (value < 0) return new TransactionResult { ErrorCode = TransactionErrorCode.OperationNotAllowed };

			// est-ce que le porte-monnaie a changé depuis la dernière fois qu'on l'a lu ?
			if (CheckIfChangedSince(m_value, m_isLocked))
			{
				if (Sioux.IsVerbose) Sioux.Verbose($"Quota #{m_id} ({m_user}) changed by a third party! Refreshing infos...");
				this.Refresh();
			}

			TransactionErrorCode error = this.SimulateDebit(value);
			if (error != TransactionErrorCode.Success)
			{
				if (!doItAnyway) return new TransactionResult { ErrorCode = error };

				// Only these three codes can be forced. OperationNotAllowed and SystemFailure
				// still stop a forced debit. A forced debit can pass a lock, but a forced credit
				// cannot.
				if (error == TransactionErrorCode.NotEnoughCredits || error == TransactionErrorCode.OverQuota || error == TransactionErrorCode.AccountLocked)
				{ // on continue et on transactionne
					// OK on fait l'opération quand meme
				}
				else
				{ // on sort si pb corrigeable
					return new TransactionResult { ErrorCode = error };
				}
			}

			if (this.HasMaster)
			{
				try
				{ // imputation sur le compte master
					// The master is debited before this account, with the same doItAnyway flag. If
					// the master refuses, this account is left untouched.
					error = this.Master?.Debit(value, doItAnyway) ?? TransactionErrorCode.SystemFailure;
				}
				catch (Exception ex)
				{
					Sioux.Warning($"Could not debit the Master Quota #{m_master}: [{ex.GetType().Name}] {ex.Message}");
					throw;
				}

				if (error != TransactionErrorCode.Success)
					return new TransactionResult { ErrorCode = error };
			}

			double newValue = m_value;
			// The running total grows only for positive amounts. A zero debit leaves pmvTOTALUSED
			// unwritten. Credits never change it.
			double? totalUsed = value > 0 ? m_totalUsed + value : null; // on débite le total (qq soit le type de balance)
			// An accounting account counts usage upwards, and a wallet counts credit downwards.
			// Example: a debit of 5 takes accounting 60 to 65, and a wallet from 20 to 15.
			if (m_isAccounting)
			{
				newValue += value; // <=> newValue = (m_value + value)
			}
			else
			{
				newValue -= value; // <=> newValue = (m_value - value)
			}

			try
			{
				InternalUpdateValue(newValue, m_value, totalUsed);
			}
			catch (Exception e)
			{
				Sioux.Warning($"InternalUpdateValue({newValue},{m_value}, {totalUsed}) failed for Quota #{m_id}: {e.Message}");

				// on doit effacer le mouvement sur le master !
				if (this.HasMaster)
				{
					try
					{
						var sqlMaster = this.Master as SqlPmvAccount;
						error = (sqlMaster != null && sqlMaster.m_isAccounting) ? sqlMaster.CancelAccountingDebit(value) : (this.Master?.Credit(value) ?? TransactionErrorCode.SystemFailure);
						if (error != TransactionErrorCode.Success)
						{
							Sioux.Error($"Failed to re-credit master Quota #{m_master} of {value} units after debit failure for Quota #{m_id}: {error}");
						}
					}
					catch (Exception ex)
					{
						Sioux.Error($"Failed to re-credit master Quota #{m_master} of {value} units after debit failure for Quota #{m_id}: {ex.Message}");
					}
				}

				return new TransactionResult { ErrorCode = TransactionErrorCode.SystemFailure };
			}

			// The in-memory state changes only after the database write has succeeded, so a failed
			// write leaves this object as it was read.
			m_previousValue = m_value;
			m_value = newValue;
			if (totalUsed.HasValue) m_totalUsed = totalUsed.Value;

			var result = new TransactionResult { ErrorCode = TransactionErrorCode.Success };
			result.PmvAmountList.Add(new Tuple<string, double>(this.Code, value));

			return result;
		}

		/// <summary>Ajoute une quantité sur un quota utilisateur</summary>
		/// <param name="value">Montant ajouté</param>
		/// <returns>Pas d'erreur: l'opération a réussi; AccountLocked: le quota est locké et le débit est refusé; OverQuota: le quota est dépassé et le débit est refusé; SystemFailure: erreur lors de l'exécution</returns>
		/// <remarks>Cette opération ne peut être effectuée que si l'écriture est autorisée sur le domaine (Vérifier VO.AuthorizeWrite)</remarks>
		public TransactionErrorCode Credit(double value)
		{
			return Credit(value, false);
		}

		/// <summary>Ajoute une quantité sur un quota utilisateur</summary>
		/// <param name="value">Montant ajouté</param>
		/// <param name="doItAnyway">Force l'opération même si le compte crédité dépasse le quota</param>
		/// <returns>Pas d'erreur: l'opération a réussi; AccountLocked: le quota est locké et le débit est refusé; OverQuota: le quota est dépassé et le débit est refusé; SystemFailure: erreur lors de l'exécution</returns>
		/// <remarks>Cette opération ne peut être effectuée que si l'écriture est autorisée sur le domaine (Vérifier VO.AuthorizeWrite)</remarks>
		public TransactionErrorCode Credit(double value, bool doItAnyway)
		{
			if (value < 0) return TransactionErrorCode.OperationNotAllowed;

			// est-ce que le porte-monnaie a changé depuis la dernière fois qu'on l'a lu ?
			if (this.CheckIfChangedSince(m_value, m_isLocked))
			{
				if (Sioux.IsVerbose) Sioux.Verbose($"Quota #{m_id} ({m_user}) changed by a third party! Refreshing infos...");
				this.Refresh();
			}

			TransactionErrorCode error = this.SimulateCredit(value);
			if (error != TransactionErrorCode.Success)
			{
				if (!doItAnyway) return error;

				if (error == TransactionErrorCode.NotEnoughCredits || error == TransactionErrorCode.OverQuota)
				{ // on continue et on transactionne
					// OK on fait l'opération quand meme
				}
				else
				{ // on sort si pb corrigeable
					return error;
				}
			}

			double newValue = m_value;
			if (m_isAccounting)
			{
				// This check runs after the doItAnyway override, so a credit on an accounting
				// account is refused even when forced.
				return TransactionErrorCode.OperationNotAllowed;
			}
			else
			{
				newValue += value;
				// The quota is checked again here, after the doItAnyway override. doItAnyway
				// cannot take a wallet past its own quota. Example: value 45, quota 50, credit 10
				// gives 55, which returns OverQuota.
				if (m_hasQuota && newValue > m_quota)
				{
					return TransactionErrorCode.OverQuota;
				}
			}

			try
			{
				this.InternalUpdateValue(newValue, m_value);
			}
			catch (Exception e)
			{
				Sioux.Warning(e.Message);
				return TransactionErrorCode.SystemFailure;
			}

			m_previousValue = m_value;
			m_value = newValue;

			return TransactionErrorCode.Success;
		}

		/// <summary>Reset automatique de la valeur du profil par rapport à une règle</summary>
		/// <param name="manual">Reset de type manuel ?</param>
		/// <param name="onlyOnceIfPeriodsMissed">Rejouer le reset seulement si on a sauté plusieurs périodes?</param>
		/// <param name="delta">Retourne la différence entre l'ancienne valeur et le nouveau</param>
		/// <returns>Pas d'erreur: l'opération a réussi; AccountLocked: le quota est locké et le reset est refusé; SystemFailure: erreur lors de l'exécution</returns>
		public TransactionErrorCode Reset(bool manual, bool onlyOnceIfPeriodsMissed, out double delta)
		{
			delta = 0;
			if (m_isLocked)
				return TransactionErrorCode.AccountLocked;

			if (Manager.IsReadOnly)
				return TransactionErrorCode.OperationNotAllowed;

			// munis-nous de la règle de réinitialisation
			PmvRule rule = null;
			try
			{
				rule = Manager.Manager.GetPmvRule(this.Rule);
				if (rule == null)
					return TransactionErrorCode.SystemFailure;

				switch (rule.ResetMode)
				{
					case PmvResetMode.Set:
					{
						// Set always writes the value, even when it is unchanged. Example: value
						// 30 with a reset value of 100 gives delta 70.
						delta = rule.ResetValue - m_value;
						InternalUpdateValue(rule.ResetValue, m_value);
						m_previousValue = m_value;
						m_value = rule.ResetValue;
						break;
					}
					case PmvResetMode.Add:
					{
						// Add is capped at the quota. Example: value 45, reset value 10, quota 50
						// gives 50, so delta is 5. Nothing is written when the value would not
						// change.
						double v = m_value + rule.ResetValue;
						if (m_hasQuota && v > m_quota) v = m_quota;
						if (v != m_value)
						{
							delta = (v - m_value);
							InternalUpdateValue(v, m_value);
							m_previousValue = m_value;
							m_value = v;
						}
						break;
					}
					case PmvResetMode.Remove:
					{
						// Remove is floored at 0. Example: value 3 with a reset value of 5 gives
						// 0, so delta is -3.
						double v = m_value - rule.ResetValue;
						if (v < 0) v = 0;
						if (v != m_value)
						{
							delta = (v - m_value);
							InternalUpdateValue(v, m_value);
							m_previousValue = m_value;
							m_value = v;
						}
						break;
					}
				}

				// Scheduled resets start from the stored next-reset date, so each call catches up
				// one missed period and a later call handles the next. Manual resets and
				// onlyOnceIfPeriodsMissed start from now instead, so every missed period is
				// skipped at once. The chosen date is also written as the last-reset date.
				DateTime now = (manual || onlyOnceIfPeriodsMissed) ? DateTime.Now : m_nextReset;
				DateTime next = rule.NextReset(now);
				InternalUpdateNextReset(now, next);
				m_lastReset = now;
				m_nextReset = next;

				return TransactionErrorCode.Success;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.IsError) Sioux.Error("Failed to reset Quota #" + this.Id + " for " + this.UserDomain + "\\" + this.UserName + " with rule " + rule?.Id + " ('" + rule?.Name + "'): [" + e.GetType().Name + "] " + e.Message);
				return TransactionErrorCode.SystemFailure;
			}
		}

		/// <summary>Active la période de gel du porte-monnaie</summary>
		/// <returns><c>Success</c> si l'opération a réussie ou si le compte était déjà gelé, ou <c>SystemFailure</c> si il y a eu une erreur</returns>
		public TransactionErrorCode Lock()
		{ // nb: Lock/Unlock sont a utiliser uniquement avec précaution (opération exceptionnelle uniquement)
			// The check uses only the in-memory flag, so a lock set elsewhere is not seen until a
			// refresh.
			if (m_isLocked)
				return TransactionErrorCode.Success;

			if (Manager.IsReadOnly)
				return TransactionErrorCode.OperationNotAllowed;

			var query = Manager.SQL.CreateUpdateQuery(PmvTableName);
			query.AddSetValue("pmvLOCKED", true);
			query.AddSetValue("pmvLASTOPERATION", DateTime.Now);
			query.AddWhereEQ("pmvID", m_id);

			if (Sioux.IsDebug && SqlPmvManager.IsDebugPmv) Sioux.Debug($"Quota.Lock: {query}");

			int rows = this.Manager.ExecuteNonQuery(query);
			// An update that affects no row reports SystemFailure, and the in-memory flag stays
			// unchanged.
			if (rows == 0) return TransactionErrorCode.SystemFailure;

			m_isLocked = true;
			m_lastOperation = DateTime.Now;

			return TransactionErrorCode.Success;
		}

		/// <summary>Désactive la période de gel du porte-monnaie</summary>
		/// <returns><c>Success</c> si l'opération a réussie ou si le compte n'était pas gelé, ou <c>SystemFailure</c> si il y a eu une erreur</returns>
		public TransactionErrorCode UnLock()
		{ // nb: Lock/Unlock sont a utiliser uniquement avec précaution (opération exceptionnelle uniquement)
			if (!m_isLocked)
				return TransactionErrorCode.Success;

			if (Manager.IsReadOnly)
				return TransactionErrorCode.OperationNotAllowed;

			var query = Manager.SQL.CreateUpdateQuery(PmvTableName);
			query.AddSetValue("pmvLOCKED", false);
			query.AddSetValue("pmvLASTOPERATION", DateTime.Now);
			query.AddWhereEQ("pmvID", m_id);

			if (Sioux.IsDebug && SqlPmvManager.IsDebugPmv) Sioux.Debug($"Quota.UnLock: {query}");

			int rows = this.Manager.ExecuteNonQuery(query);
			if (rows == 0) return TransactionErrorCode.SystemFailure;

			m_isLocked = false;
			m_lastOperation = DateTime.Now;

			return TransactionErrorCode.Success;
		}

		public TransactionErrorCode PreAuthorize(string key, double value)
		{
			if (Sioux.IsDebug) Sioux.Debug($"PMV.PreAuthorize({key}, {value}) for PMV {m_id}");

			// With an older schema, the hold is reported as successful but nothing is recorded.
			if (this.Manager.DbVersion < PmvDbVersion.Version51)
			{ // DB Too old?
				return TransactionErrorCode.Success;
			}

			if (!this.IsReady || !this.Manager.IsReady) return TransactionErrorCode.SystemFailure;

			// note: on peut préautoriser 0 unité (pour pouvoir tester que le compte n'est pas locké)
			if (value == 0) return TransactionErrorCode.Success;
			if (value < 0) return TransactionErrorCode.OperationNotAllowed;

			if (m_isLocked)
				return TransactionErrorCode.AccountLocked;
			if (this.Manager.IsReadOnly)
				return TransactionErrorCode.OperationNotAllowed;

			if (m_hasMaster)
			{
				// on refresh le master pour voir si il n'a pas changé
				m_objMaster = null;
				IPmvAccount master = this.Master;
				if (master == null) return TransactionErrorCode.SystemFailure;

				// on preautorise sur le compte master
				TransactionErrorCode result = master.PreAuthorize(key, value);
				if (result != TransactionErrorCode.Success) return result;
			}

			if (m_isAccounting)
			{
				// décrémente un quota
				if (!m_hasQuota) return TransactionErrorCode.Success;

				if (m_hasMargin)
				{ // test si dépassement avec marge
					// Existing holds count against the limit. Example: quota 100, margin 0, value
					// 60, holds 30; a new hold of 15 gives 105, which returns OverQuota.
					if (m_value + m_preAuthValue + value > m_quota + m_margin)
					{
						if (m_hasMaster) this.AbortPreAuthorization(key);
						return TransactionErrorCode.OverQuota;
					}
				}
				else
				{ // test si dépassement sans marge
					if (m_value + m_preAuthValue + value > m_quota)
					{
						if (m_hasMaster) this.AbortPreAuthorization(key);
						return TransactionErrorCode.OverQuota;
					}
				}
			}
			else
			{ // décrémente un porte-monnaie
				if (m_hasMargin)
				{ // test si dépassement avec marge
					if (m_value - value - m_preAuthValue < -m_margin)
					{
						if (m_hasMaster) this.AbortPreAuthorization(key);
						return TransactionErrorCode.NotEnoughCredits;
					}
				}
				else
				{ // test si dépassement sans marge
					if (m_value - value - m_preAuthValue < 0)
					{
						if (m_hasMaster) this.AbortPreAuthorization(key);
						return TransactionErrorCode.NotEnoughCredits;
					}
				}
			}

			var query = Manager.SQL.CreateInsertQuery(PreAuthorizationsTableName);
			query.FirstIsSeed = true;
			query.AddValue(key);
			query.AddNOW();
			// When no full name is stored, FullName falls back to the user name.
			query.AddValue(this.FullName);
			query.AddValue(m_id);
			// The inserted values follow PreAuthorizationsFields after the seeded first column.
			// m_preAuthValue is not updated here, so Remaining and the state checks see the new
			// hold only after RefreshPreAuthorizations.
			query.AddValue(value);

			if (Sioux.IsDebug && SqlPmvManager.IsDebugPmv) Sioux.Debug($"PMV.PreAuthorize: {query}");

			int rows = this.Manager.ExecuteNonQuery(query);
			if (rows == 0) return TransactionErrorCode.SystemFailure;

			return TransactionErrorCode.Success;
		}

		public TransactionErrorCode AbortPreAuthorization(string key)
		{
			if (Sioux.IsDebug) Sioux.Debug($"PMV.AbortPreAuthorization({key}) for PMV {m_id}");

			if (this.Manager.DbVersion < PmvDbVersion.Version51)
			{ // DB Too old?
				return TransactionErrorCode.Success;
			}

			if (this.Manager.IsReadOnly)
				return TransactionErrorCode.OperationNotAllowed;

			var query = this.Manager.SQL.CreateDeleteQuery(PreAuthorizationsTableName);
			// Deletion is by key alone across all accounts, so master holds stored under the same
			// key are removed too. An unknown key affects no row and returns SystemFailure.
			query.AddWhereEQ("preauthKEY", key);

			if (Sioux.IsDebug && SqlPmvManager.IsDebugPmv) Sioux.Debug($"PMV.AbortPreAuthorization: {query}");

			int rows = this.Manager.ExecuteNonQuery(query);
			if (rows == 0) return TransactionErrorCode.SystemFailure;

			return TransactionErrorCode.Success;
		}

		public bool IsReady { get { return m_ready; } }

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(obj, this))
				return true;

			var objAsQuota = obj as SqlPmvAccount;
			if (objAsQuota == null)
				return false;

			// Identity is the database id, so two instances loaded from the same row are equal and
			// share a hash code.
			return objAsQuota.m_id == m_id;
		}

		public override int GetHashCode()
		{
			return m_id.GetHashCode();
		}

		public override string ToString()
		{
			return string.Format("SqlPmvAccount(id={0}, value={1}, user={2}\\{3}, rule={4}, code={5}, mode={6})",
				m_id, m_value, m_domain, m_user, m_rule, m_code,
				m_isAccounting ? "SUB" : "ADD");
		}

		private TransactionErrorCode CancelAccountingDebit(double value)
		{
			double newValue = m_value - value;
			double? totalUsed = value > 0 ? m_totalUsed - value : null;
			InternalUpdateValue(newValue, m_value, totalUsed);
			m_previousValue = m_value;
			m_value = newValue;
			if (totalUsed.HasValue) m_totalUsed = totalUsed.Value;
			return TransactionErrorCode.Success;
		}

		private void InternalUpdateValue(double value, double oldvalue, double? totalused = null)
		{
			var query = Manager.SQL.CreateUpdateQuery(PmvTableName);
			query.AddSetValue("pmvVALUE", value);
			query.AddSetValue("pmvPREVIOUSVALUE", oldvalue);
			if (totalused.HasValue) query.AddSetValue("pmvTOTALUSED", totalused.Value);
			query.AddSetValue("pmvLASTOPERATION", DateTime.Now);
			query.AddWhereEQ("pmvID", m_id);

			if (Sioux.IsDebug && SqlPmvManager.IsDebugPmv) Sioux.Debug($"Quota.UpdateValue: {query}");

			int rows = this.Manager.ExecuteNonQuery(query);
			// Every caller catches this exception and turns it into a result code.
			if (rows == 0) throw new InvalidOperationException(string.Format(
				"Updating the value of quota '{0}' ({1}) of {2}\\{3} has failed with no error code!",
				m_name, m_code, m_domain, m_user));
		}

		private void InternalUpdateNextReset(DateTime now, DateTime next)
		{
			var query = Manager.SQL.CreateUpdateQuery(PmvTableName);
			// The MinValue and MaxValue sentinels from LoadData are stored as NULL.
			if (now == DateTime.MinValue) query.AddSetNULL("pmvLASTRESET");
			else query.AddSetValue("pmvLASTRESET", now);
			if (next == DateTime.MaxValue) query.AddSetNULL("pmvNEXTRESET");
			else query.AddSetValue("pmvNEXTRESET", next);
			query.AddWhereEQ("pmvID", m_id);

			if (Sioux.IsDebug && SqlPmvManager.IsDebugPmv) Sioux.Debug($"Quota.UpdateReset: {query}");

			int rows = this.Manager.ExecuteNonQuery(query);
			if (rows == 0) throw new InvalidOperationException(
				$"Updating the next reset date of quota '{m_name}' ({m_code}) of {m_domain}\\{m_user} has failed with no error code!");
		}

		private bool CheckIfChangedSince(double previousValue, bool wasLocked)
		{
			// With the check switched off, debits and credits rely only on the values loaded in
			// memory.
			if (!SqlPmvManager.IsAcidCheck)
				return false;

			var query = Manager.SQL.CreateSelectQuery("pmvVALUE", PmvTableName);
			query.AddWhereEQ("pmvID", m_id);
			// The row is also filtered on the lock flag. A lock change made elsewhere therefore
			// yields no row, which counts as a change.
			query.AddWhereEQ("pmvLOCKED", wasLocked);

			if (Sioux.IsDebug && SqlPmvManager.IsDebugPmv) Sioux.Debug($"Quota.CheckIfChangedSince: {query}");

			object value = Manager.ExecuteScalar(query);
			if (value == null) return true;

			double n = SqlHelper.ObjectToDouble(value, double.NaN);
			// A NULL or unreadable value is treated as a change, which forces a refresh.
			if (double.IsNaN(n)) return true;

			// The comparison is exact, so any difference in the stored double triggers a refresh.
			return (n != previousValue);
		}

	}

}
