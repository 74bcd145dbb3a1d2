using Renvolia.Diagnostics.Contracts;
using System;
using System.Collections.Generic;
using System.Xml;

using Renvolia.Authentication;
using Renvolia.Payment.Pmv;
using Renvolia.Tools;
using Renvolia.Watchdoc.Filters;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Servers;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.Statistics;

namespace Renvolia.Watchdoc.Quotas
{

	/// <summary>
	/// Creates, looks up and resets quota accounts for users and their roles, all backed by
	/// Context.Bank.
	/// </summary>
	public sealed class QuotaManager
	{
		private static readonly Renvolia.Diagnostics.SiouxSink Sioux = new Renvolia.Diagnostics.SiouxSink("PMV", "QuotaManager");

		public WatchdocContext Context { get; }

		public QuotaManager(WatchdocContext context)
		{
			this.Context = context;
		}

		#region Configuration...

		public void NotifyPmvRulesConfigChange()
		{
			this.Context.Server.ConfigHasChanged("pmv-rules", false);
		}

		public void NotifyPmvCodesConfigChange()
		{
			this.Context.Server.ConfigHasChanged("pmv-codes", false);
		}

		/// <summary>Indiquer si le thread de réinitialisation des quotas doit être lancé</summary>
		public bool IsPmvPeriodicCheckEnabled
		{
			get
			{
				// The setting is lower-cased, so values match case-insensitively. A missing
				// setting means "auto".
				string mode = this.Context.GetConfigNode("pmv", true).GetString("pmv-config/periodic-check", "auto").ToLowerInvariant();
				switch (mode)
				{
					case "off":
					case "false":
					case "disable":
					case "disabled":
					{
						return false;
					}
					case "on":
					case "true":
					case "enable":
					case "enabled":
					{
						return true;
					}
					case "auto":
					{ // si Mode Diffuseur, on éteint le thread si le Secondaire est un Gestionnaire
						var server = this.Context.Server;
						// Auto is off only on a slave server whose bank manager refuses periodic
						// checks. With no server it stays on.
						if (server != null && server.Type == WatchdocServerType.Slave &&  !this.Context.Bank.Manager.CanSlaveDoPeriodicChecks())
						{
							return false;
						}
						return true;
					}
					// Any unrecognised value enables the periodic check, the same as "on".
					default:
					{
						return true;
					}
				}
			}
		}

		/// <summary>Indiquer si la tâche périodique de vérification et réinitialisationdes quotas doit réinitialiser uniquement les quotas qui l'ont raté le coup d'avant.</summary>
		public bool DoPmvPeriodicCheckOnlyOnceIfMissed
		{
			get
			{
				return this.Context.GetConfigNode("pmv", true).GetBoolean("pmv-config/periodic-check-only-once-if-missed", false);
			}
		}

		/// <summary>Indique si on utilise le format de document dit "Format Breakdown".</summary>
		/// <remarks>Le "Format Breakdown Document" détaille le décompte du travail par format de papier.</remarks>
		public bool UseFormatBreakdownTable { get { return this.Context.ConfigCheckout.GetBoolean("use-formatbreakdowntable", defaultValue: false); } }

		#endregion

		#region Listing...

		public List<PmvRule> EnumPmvRules()
		{
			return this.Context.Bank.GetPmvRules();
		}

		public List<PmvCode> EnumPmvCodes()
		{
			return this.Context.Bank.GetPmvCodes();
		}

		#endregion
		
		#region PMV*...
		
		/// <summary>Return the Rule for a specific id, if it has been previously configured.</summary>
		/// <param name="id">Id of the Rule being requested.</param>
		/// <param name="required">If the id is not found in database, throw if true, return null if false.</param>
		/// <returns>Rule instance, or null if not found and not desired.</returns>
		/// <exception cref="ArgumentException">If a required id is missing, or for any other non recoverable error.</exception>
		public PmvRule GetPmvRule(string id, bool required = false)
		{
			// A null or empty id fails here whatever required says, before the bank is queried.
			Contract.NotNullOrEmpty(id, nameof(id));
			var rule = this.Context.Bank.GetPmvRule(id);
			if (rule == null)
			{
				if (required) throw ThrowHelper.ArgumentException(nameof(id), "The required PMV Rule '" + id + "' was not found.");
				return null;
			}
			return rule;
		}

		public PmvCode GetPmvCode(string id, bool required = false)
		{
			Contract.NotNullOrEmpty(id, nameof(id));
			PmvCode code = this.Context.Bank.GetPmvCode(id);
			if (code == null)
			{
				if (required) throw ThrowHelper.ArgumentException(nameof(id), "The required PMV Code '" + id + "' was not found.");
				return null;
			}
			return code;
		}

		public IPmvAccount GetAccount(string id)
		{
			return this.Context.Bank.Manager.GetPmv(id);
		}

		public IPmvAccount GetUserAccount(Token token, string code)
		{
			return this.Context.Bank.Manager.GetUserPmv(token, code);
		}

		public IPmvAccount GetUserAccount(string domain, string name, string code)
		{
			return this.Context.Bank.Manager.GetUserPmv(domain, name, code);
		}

		/// <summary>Crée un nouveau quota à partir d'un PMV Code en fonction d'un utilisateur</summary>
		/// <param name="token">Utilisateur pour lequel tu veux un quota de ce style la</param>
		/// <param name="code">Code du PMV qui sert de layout</param>
		/// <returns>Interface IPmvAccount permettant de controler le quota (null si une erreur a eu lieu)</returns>
		public IPmvAccount CreateUserAccount(Token token, PmvCode code)
		{
			// With the quota database off, nothing is created and null is returned instead of
			// throwing.
			if (!this.Context.Bank.IsEnabled)
			{
				Sioux.Warning(string.Format("Could not create quota for user {0} because the SQL Quota Database is unavailable!", token));
				return null;
			}

			// récupération de la configuration...
			var rule = FindUserAccountPmvRule(code, token);
			if (rule != null)
			{ // création du premier quota...
				string id = this.Context.Bank.Manager.CreatePmv(token, code.Id, rule, code.Name, token.IsGroup);

				// récupération de la nouvelle l'interface IPmvAccount...
				var account = this.Context.Bank.Manager.GetPmv(id);
				// The new id could not be read back. This is treated as a database inconsistency
				// and thrown rather than returned as null.
				if (account == null)
				{
					throw new InvalidOperationException($"Failed to get newly created quota #{id} for user {token}. Check the quota database!");
				}

				if (Sioux.IsInfo)
				{
					Sioux.Info($"Created quota #{id} '{code.Name}' for user {token.Account} using rule '{rule.Name}' ({rule.Id}): {(account.IsAccounting ? "ADD" : "SUB")}, value={account.Value}, next_reset={account.NextReset:O}");
				}
				
				// Création des quotas de groupe...
				if (code.IsGroup)
				{ // il faut récupérer le rôle le plus important...
					var roles = this.Context.Filters.ListUserRoles(token, false);
					if (roles.Count > 0)
					{
						// C'est le rôle ayant le plus fort poid qui est choisie (par defaut si un utilisateur apparait dans 2 rôles `role1`=10 et `role2`12 alors c'est `role2` le rôle chef ... donc le mot chef c'est role2-1 ...)
						// -> Ne PAS créer si déjà existant.
						// -> Créer le MAÎTRE si on le connaît.
						Filter filter = null;
						if (roles.Count == 1)
						{
							filter = roles[0];
							if (Sioux.IsVerbose) Sioux.Verbose(string.Format("Using role '{0}' for the group quota of user {1}", filter.Name, token));
						}
						else
						{
							// The highest weight wins. Because the comparison is strict, ties keep
							// the first role listed: weights 10, 12, 12 pick the first role of
							// weight 12.
							int topWeight = int.MinValue;
							foreach (var item in roles)
							{
								if (item.Weight > topWeight)
								{
									filter = item;
									topWeight = item.Weight;
								}
							}
							if (!(filter == null) && Sioux.IsVerbose)
							{
								Sioux.Verbose($"Using role '{filter.Name}' with weight {topWeight} for the group quota of user {token}");
							}
						}

						IPmvAccount groupAccount = null;
						if (filter != null)
						{
							// The key is the upper-cased role domain and filter id, so concurrent
							// users sharing a role cannot create its group account twice. When
							// reached from GetUserAccountByCode, the user lock is already held, so
							// the locks nest user then role.
							lock (this.Context.PmvUserLocks[(FilterManager.RoleDomain + "\\" + filter.Id).ToUpperInvariant()])
							{
								// An existing group account for this role and code is reused,
								// never recreated.
								groupAccount = Context.Bank.Manager.GetUserPmv(FilterManager.RoleDomain, filter.Id, code.Id);
								if (groupAccount == null)
								{
									var roleToken = filter.GetToken();
									// on cherche le rule a utiliser
									var groupRule = FindUserAccountGroupPmvRule(code, roleToken);
									if (groupRule != null)
									{
										string groupAccountId = Context.Bank.Manager.CreatePmv(roleToken, code.Id, groupRule, code.Name, roleToken.IsGroup);
										// An empty id is only logged and leaves groupAccount null, so
										// the user account gets no master.
										if (string.IsNullOrEmpty(groupAccountId))
										{ // erreur, je ne crée pas
											Sioux.Warning("Did not create quota '" + code.Name + "' of group '" + roleToken.Account + "' (role '" + filter.Name + "') using rule '" + groupRule.Name + "' (" + groupRule.Id + ")");
										}
										else
										{
											if (Sioux.IsInfo)
											{
												Sioux.Info("Created quota #" + groupAccountId + " '" + code.Name + "' of group '" + roleToken.Account + "' (role '" + roleToken.Account + "') using rule '" + groupRule.Name + "' (" + groupRule.Id + ")");
											}
											groupAccount = Context.Bank.Manager.GetPmv(groupAccountId);
										}
									}
									else
									{
										if (Sioux.IsVerbose) Sioux.Verbose("No group quota created because no rule was found for group " + roleToken);
									}
								}
							}
						}

						// The master is set whether the group account was just created or already
						// existed.
						if (groupAccount != null)
						{ // MAÎTRE
							account.SetMaster(groupAccount);
						}
					}
					else
					{
						if (Sioux.IsVerbose) Sioux.Verbose("No group quota created because no role was found for user " + token);
					}
				}
				// The user account is returned even when no group account could be attached.
				return account;
			}
			// No rule applied, so nothing was created and null is returned.
			if (Sioux.IsWarning)
				Sioux.Warning($"No quota available for code {code.Name}({code.Id}) and user {token}");
			return null;
		}

		public Token GetUserAccountToken(IPmvAccount account)
		{
			Contract.NotNull(account, nameof(account));

			// Role-domain accounts are resolved through the filters, using the user name as the
			// filter id. Other accounts are resolved through the directory of their domain.
			if (account.UserDomain == FilterManager.RoleDomain)
			{
				var role = this.Context.Filters[account.UserName];
				if (role == null) return null;
				return role.GetToken();
			}

			var directory = Context.Directories[account.UserDomain];
			if (directory == null) return null;

			// Non-fatal directory failures yield null instead of propagating.
			try
			{
				var info = directory.GetUserInfo(account.UserName, LoginOptions.None);
				return info.GetToken();
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				return null;
			}
		}

		/// <summary>Retourne les quotas valides d'un utilisateur (crée les quotas inexistants avec success_rule)</summary>
		/// <param name="token">Utilisateur</param>
		/// <returns>Liste des quotas valides</returns>
		public List<IPmvAccount> GetUserAccountList(Token token)
		{
			// No quota available: SQL Quota not enabled
			if (!this.Context.Bank.IsEnabled) return new List<IPmvAccount>();
			// Each code yields at most one account. Missing accounts are created on the way, and
			// codes with no applicable rule are skipped.
			List<PmvCode> codes = this.EnumPmvCodes();
			var result = new List<IPmvAccount>(codes.Count);
			if (codes.Count > 0)
			{
				foreach (PmvCode code in codes)
				{
					IPmvAccount account = this.GetUserAccountByCode(code, token);
					if (account != null) result.Add(account);
				}
			}
			return result;
		}

		/// <summary>Retourner un quota à partir d'un code</summary>
		/// <param name="code">Code intrême à retrouver</param>
		/// <param name="token">Token de l'utilisateur</param>
		/// <returns>Quota</returns>
		public IPmvAccount GetUserAccountByCode(PmvCode code, Token token)
		{
			Contract.NotNull(code, nameof(code));
			Contract.NotNull(token, nameof(token));

			IPmvAccount account;
			// Locking on the upper-cased account makes lookup-then-create atomic per user
			// regardless of case. Without it, two concurrent calls could both create the account.
			lock (this.Context.PmvUserLocks[token.Account.ToUpperInvariant()])
			{
				// Act up if user Pmv doesn't exit !
				account = this.GetUserAccount(token, code.Id);
				if (account == null) account = this.CreateUserAccount(token, code);
			}

			// The reset runs outside the user lock, once the scheduled local reset time is now or
			// past.
			if (account != null && account.NextReset <= DateTime.Now)
			{
				try
				{
					double tmp;
					// tmp receives an amount from Reset. It is logged and recorded as the
					// transaction amount.
					TransactionErrorCode errorCode = account.Reset(false, this.Context.Quotas.DoPmvPeriodicCheckOnlyOnceIfMissed, out tmp);
					if (errorCode != TransactionErrorCode.Success)
						Sioux.Error(string.Format("Unable to reset the quota #{0} of user {1}: {2}", account.Id, token.Account, errorCode));
					else
						Sioux.Info(string.Format("Quota #{0} of user {1} as been implicitely reset to {2} ({3}) using rule {4}. The next reset is scheduled at {5:O}", account.Id, token.Account, account.Value, tmp, account.Rule, account.NextReset));
					// The transaction is recorded only when statistics are ready and writable. It
					// is aborted with the error code on a failed reset, so the failure still
					// leaves a trace.
					if (this.Context.Statistics.IsReady && !this.Context.Statistics.IsReadOnly)
					{
						IPaymentTransaction transaction = this.Context.Statistics.TransactionStart(account.UserDomain, account.UserName, account.FullName, "ADMIN", "", tmp, account.PreviousValue, account.Value, "PMV" + account.Code, TransactionOperationCode.Gift, "127.0.0.1", Oem.Misc.UserAgent);
						if (errorCode != TransactionErrorCode.Success)
						{
							if (transaction != null) transaction.Abort(errorCode.ToString());
						}
						else
						{
							if (transaction != null) transaction.Commit();
						}
					}
				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
					Sioux.Error("TODO: AWDSpoolMonitor.UserAccountGetList(" + token.Account + ")/Exception [" + ex.GetType().Name + "] " + ex.Message);
				}
			}
			return account;
		}

		/// <summary>Matching des quotas users vs rules, donne la règle à utiliser pour la création d'un quota.</summary>
		/// <param name="code">Code PMV de référence</param>
		/// <param name="token">Token de l'utilisateur</param>
		/// <returns>Règle qu'il faut utiliser pour construire le quota</returns>
		/// <remarks>1. règle par défaut <see cref="P:Renvolia.Payment.Pmv.PmvCode.DefaultRule" />.
		/// 2. matching des filtres <see cref="P:Renvolia.Payment.Pmv.PmvCode.Conditions" />.
		/// </remarks>
		public PmvRule FindUserAccountPmvRule(PmvCode code, Token token)
		{
			Contract.NotNull(code, nameof(code));

			// A default rule takes precedence. Conditions are consulted only when no default rule
			// is set.
			PmvRule rule = code.DefaultRule;
			if (rule != null) return rule;
			var conditions = code.Conditions;
			// Conditions are tried in document order, and the first whose filter matches wins.
			// Nodes lacking either attribute are skipped. A matching condition naming an unknown
			// rule returns null without trying later ones.
			foreach (XmlNode node in conditions)
			{
				string filterId = node.GetAttribute("filter", string.Empty);
				string ruleId = node.GetAttribute("type", string.Empty);
				if (filterId.Length > 0 && ruleId.Length > 0 && this.Context.Filters.Match(filterId, token, null, null, null)) return GetPmvRule(ruleId);
			}
			// pas de match...
			return null;
		}

		/// <summary>Matching des quotas users vs rules, donne la règle à utiliser pour la création d'un quota de groupe.</summary>
		/// <param name="code">Code PMV de référence</param>
		/// <param name="token">Token du rôle</param>
		/// <returns>Règle qu'il faut utiliser pour construire le quota</returns>
		/// <remarks>1. règle par défaut <see cref="P:Renvolia.Payment.Pmv.PmvCode.DefaultGroupRule" />.
		/// 2. matching des filtres <see cref="P:Renvolia.Payment.Pmv.PmvCode.GroupConditions" />.
		/// </remarks>
		public PmvRule FindUserAccountGroupPmvRule(PmvCode code, Token token)
		{
			// Same order as FindUserAccountPmvRule, but over the group default rule and group
			// conditions, for a role token.
			PmvRule rule = code.DefaultGroupRule;
			if (rule != null) return rule;
			var groupConditions = code.GroupConditions;
			foreach (XmlNode node in groupConditions)
			{
				string filterId = node.GetAttribute("filter", string.Empty);
				string ruleId = node.GetAttribute("type", string.Empty);
				if (filterId.Length > 0 && ruleId.Length > 0 && this.Context.Filters.Match(filterId, token, null, null, null)) return GetPmvRule(ruleId);
			}
			// pas de match...
			return null;
		}

		#endregion
		
		#region Double PMV...
		
		/// <summary>Créer un interface de double quota</summary>
		/// <param name="first">Quota 1</param>
		/// <param name="second">Quota 2 (doit appartenir au même utilisateur que le premier)</param>
		/// <returns>Interface du double quota</returns>
		/// <remarks>À utiliser pour vérifier si les 2 sont autorisés ou non avant de réaliser un travail</remarks>
		public DoublePmv CreateDoublePmv(IPmvAccount first, IPmvAccount second)
		{
			Contract.NotNull(first, nameof(first));

			Contract.NotNull(second, nameof(second));

			// Only non-accounting (SUB) quotas can be paired.
			if (first.IsAccounting) throw new ArgumentException("Accounting quota not supported.", nameof(first));
			if (second.IsAccounting) throw new ArgumentException("Accounting quota not supported.", nameof(second));
			// Ids are compared exactly. User names are compared case-insensitively, and domains
			// are not compared.
			if (String.Equals(first.Id, second.Id, StringComparison.Ordinal)) throw new ArgumentException("Quotas must be different.");
			if (!String.Equals(first.UserName, second.UserName, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Quotas must belong to the same user.");

			return new DoublePmv(Context, Context.Bank, first, second);
		}

		/// <summary>Créer un interface de double quota à partir des 2 codes</summary>
		/// <param name="token">Utilisateur</param>
		/// <param name="firstCode">Quota 1</param>
		/// <param name="secondCode">Quota 2</param>
		/// <returns>Interface du double quota</returns>
		/// <remarks>À utiliser pour vérifier si les 2 sont autorisés ou non avant de réaliser un travail</remarks>
		public DoublePmv CreateDoublePmv(Token token, string firstCode, string secondCode)
		{
			Contract.NotNullOrEmpty(firstCode, nameof(firstCode));

			Contract.NotNullOrEmpty(secondCode, nameof(secondCode));

			// Codes are trimmed before lookup, but the error messages quote the input as given.
			var code1 = GetPmvCode(firstCode.Trim(), false);
			if (code1 == null) throw new InvalidOperationException("The first PMV code '" + firstCode + "' does not exist!");
			var code2 = GetPmvCode(secondCode.Trim(), false);
			if (code2 == null) throw new InvalidOperationException("The second PMV code '" + secondCode + "' does not exist!");
			return CreateDoublePmv(token, code1, code2);
		}

		/// <summary>Créer un interface de double quota à partir des 2 codes</summary>
		/// <param name="token">Utilisateur</param>
		/// <param name="firstCode">Code du quota 1</param>
		/// <param name="secondCode">Code du quota 2</param>
		/// <returns>Interface du double quota</returns>
		/// <remarks>À utiliser pour vérifier si les 2 sont autorisés ou non avant de réaliser un travail</remarks>
		public DoublePmv CreateDoublePmv(Token token, PmvCode firstCode, PmvCode secondCode)
		{
			Contract.NotNull(token, nameof(token));

			Contract.NotNull(firstCode, nameof(firstCode));

			Contract.NotNull(secondCode, nameof(secondCode));

			// Missing accounts are created directly here, and expired accounts are not reset on
			// this path.
			IPmvAccount first, second;
			lock (this.Context.PmvUserLocks[token.Account.ToUpperInvariant()])
			{
				first = this.GetUserAccount(token, firstCode.Id);
				second = this.GetUserAccount(token, secondCode.Id);
				if (first == null) first = this.CreateUserAccount(token, firstCode);
				if (second == null) second = this.CreateUserAccount(token, secondCode);
			}
			// If either code has no applicable rule, null is returned rather than a partial pair.
			if (first == null || second == null) return null;
			return CreateDoublePmv(first, second);
		}

		#endregion
	}
}
