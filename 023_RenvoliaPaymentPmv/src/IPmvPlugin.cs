/*
 * Declares what an account backend must provide: fetching and listing accounts by id, owner, code,
 * rule or page; creating, locking, renaming, deleting and re-ruling them; managing
 * pre-authorizations; and reporting on its connection and request statistics. Account lookups
 * return IPmvAccount objects, which then carry the debit, credit and reset operations. The NotNull
 * and CanBeNull attributes come from JetBrains.Annotations and are only checked by analysis tools,
 * so an implementation still has to handle null itself.
 */
using System;
using System.Collections.Generic;
using Renvolia.Authentication;
using JetBrains.Annotations;

namespace Renvolia.Payment.Pmv
{
	public interface IPmvPlugin
	{
		void Init();
		void Shutdown();
		bool IsReady { get; }

		IPmvAccount GetPmv(string id);
		ICollection<IPmvAccount> ListUserPmv(Token token);
		ICollection<IPmvAccount> ListUserPmv(string domain, string name);
		IPmvAccount GetUserPmv(Token token, string code);
		IPmvAccount GetUserPmv(string domain, string name, string code);
		double GetUserPmvValue(Token token, string code);
		double GetUserPmvPreAuthValue(Token token, string code);

		IEnumerable<string> ListDomains();
		IEnumerable<string> ListDomainUsers(string domain);
		/// <summary>
		/// The rule id must be non-null, and the result is a concrete List rather than a read-only
		/// collection.
		/// </summary>
		List<IPmvAccount> ListPmvByRule([NotNull] string ruleId);
		ICollection<IPmvAccount> ListPmvSlaves(string id);
		void DeleteAllPreAuthorizations();
		/// <summary>
		/// This overload identifies a pre-authorization by its key alone; the next one takes a
		/// pre-authorization id together with the account id.
		/// </summary>
		void DeletePreAuthorization(string preauth_key);
		void DeletePreAuthorization(string preauth_id, string pmv_id);
		void CleanUpExpiredPreAuthorizations();

		[NotNull]
		string CreatePmv([NotNull] Token user, [NotNull] string code, [NotNull] PmvRule rule, [CanBeNull] string name, bool group);
		[NotNull]
		List<IPmvAccount> ListAccounts([CanBeNull] string domain, [CanBeNull] string user, [CanBeNull] string fullname, [CanBeNull] string pmvCode, [NotNull] string pmvStatus, int start, int count, [NotNull] string sort, out long total);
		[NotNull]
		List<IPmvAccount> ListPmvToReset();
		[NotNull]
		List<IPmvPreAuthorization> ListPreAuthorizations([CanBeNull] string pmvId = null);
		void DeletePmvByCode(string code);
		void DeletePmvById(string id);
		void LockPmvByCode(string code);
		void LockPmvById(string id);
		int LockPmvByUser(string domain, string user);
		void RenamePmvByCode(string code, [NotNull] string newName);
		void UpdatePmvRule([NotNull] PmvRule rule);
		void UpdatePmvRuleById([NotNull] string id, [NotNull] PmvRule rule);
		void UpdatePmvRuleByCode([NotNull] string code, [NotNull] PmvRule rule);
		/// <summary>
		/// The account is passed as id, code and rule together rather than as an IPmvAccount.
		/// </summary>
		void UpdateNextReset(string pmvId, string pmvCode, string pmvRule, DateTime nextReset);

		[NotNull]
		string GetVolumetryByCode();
		[NotNull]
		string GetVolumetryByRule();

		bool Ping();
		string ServerType { get; }
		Version ServerVersion { get; }
		string LastErrorMessage { get; }
		bool IsReadOnly { get; }
		long RequestsCount { get; }
		long FailuresCount { get; }
		long FreezesCount { get; }
		TimeSpan FreezesDuration { get; }
		TimeSpan TotalDuration { get; }
		TimeSpan MaxDuration { get; }
		bool CanSlaveDoPeriodicChecks();
	}
}
