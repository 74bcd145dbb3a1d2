namespace Renvolia.Payment.Pmv
{
	using System;

	/// <summary>
	/// Amounts are double, so 0.1 + 0.2 gives 0.30000000000000004; checks like IsEmpty's "== 0" can
	/// miss values left over from sums.
	/// </summary>
	public interface IPmvAccount
	{
		/// <summary>Refresh the internal state</summary>
		void Refresh();
		/// <summary>Refresh the pre-authorizations</summary>
		void RefreshPreAuthorizations();

		/// <summary>Identifier</summary>
		string Id { get; }
		/// <summary>Name of the PMV</summary>
		string Name { get; }
		/// <summary>Short ID, or '-' if none exists</summary>
		string Code { get; }
		/// <summary>Rule Id applied to this account</summary>
		string Rule { get; }

		/// <summary>Balance remaining</summary>
		double Value { get; }
		/// <summary>Current credits that are pre-authorized but not spent yet</summary>
		double PreAuthorizationValue { get; }
		/// <summary>Balance at the start of the current period (only when resetted)</summary>
		double PreviousValue { get; }

		/// <summary>Total spent during the current period (only when resetted)</summary>
		double TotalUsed { get; }
		double Remaining { get; }
		/// <summary>Maximum balance (only when resetted)</summary>
		double Quota { get; }
		/// <summary>True if the account has a quota defined</summary>
		bool HasQuota { get; }

		/// <summary>Maximum acceptable overdraft</summary>
		double Margin { get; }
		/// <summary>True if the account has a margin defined</summary>
		bool HasMargin { get; }

		/// <summary>True if the account is a special accounting account</summary>
		bool IsAccounting { get; }

		/// <summary>True if the account is locked</summary>
		bool IsLocked { get; }

		/// <summary>Owner domain</summary>
		string UserDomain { get; }
		/// <summary>Owner name</summary>
		string UserName { get; }

		/// <summary>Master PMV, or null if none was defined</summary>
		IPmvAccount Master { get; }
		/// <summary>True if a Master PMV has been defined</summary>
		bool HasMaster { get; }
		/// <summary>List of Slaves PMV directly associated with this account (only for Master accounts)</summary>
		IPmvAccount[] Slaves { get; }
		/// <summary>True if this account is a Master for other accounts</summary>
		bool IsGroup { get; }
		/// <summary>True if the account is empty (current credits == 0)</summary>
		bool IsEmpty { get; }
		/// <summary>True if the account is critically low (current credits less that 30 % of the reset amount)</summary>
		bool IsCritical { get; }
		/// <summary>True if the account is over its configured maximum overdraft</summary>
		bool IsExceeded { get; }

		/// <summary>User's domain/name</summary>
		string FullName { get; }

		/// <summary>Last operation done on this PMV (timestamp)</summary>
		DateTime LastOperation { get; }
		/// <summary>Last time the account was resetted (timestamp)</summary>
		DateTime LastReset { get; }
		/// <summary>Next scheduled reset for this PMV (timestamp)</summary>
		DateTime NextReset { get; }

		TransactionErrorCode SimulateDebit(double value);
		TransactionErrorCode SimulateCredit(double value);
		/// <summary>
		/// Overload trap: Debit(5.0, true) binds to the doItAnyway overload, but Debit(5.0, 1)
		/// binds to this one with izlyExtraAmount = 1.
		/// </summary>
		TransactionErrorCode Debit(double value, int? izlyExtraAmount = null, int? izlySupportCode = null, int? izlySamDevice = null);
		TransactionResult DebitWithResult(double value, bool doItAnyway, int? izlyExtraAmount = null, int? izlySupportCode = null, int? izlySamDevice = null);
		TransactionErrorCode Debit(double value, bool doItAnyway, int? izlyExtraAmount = null, int? izlySupportCode = null, int? izlySamDevice = null);
		TransactionErrorCode Credit(double value);
		TransactionErrorCode Credit(double value, bool doItAnyway);
		/// <summary>
		/// delta is an out parameter, so every implementation must assign it, even when it returns
		/// an error code.
		/// </summary>
		TransactionErrorCode Reset(bool manual, bool onlyOnceIfPeriodsMissed, out double delta);
		TransactionErrorCode Lock();
		TransactionErrorCode UnLock();
		void SetMaster(IPmvAccount master);
		void ClearMaster();
		/// <summary>
		/// key is the same value later passed to AbortPreAuthorization and exposed as
		/// IPmvPreAuthorization.Key.
		/// </summary>
		TransactionErrorCode PreAuthorize(string key, double value);
		TransactionErrorCode AbortPreAuthorization(string key);
	}
}
