/*
 * Combines two IPmvAccount instances, First and Second, into one account. Most reads add up or
 * merge the two, and identity fields come from First alone. SimulateDebit, DebitWithResult and
 * DebitWithResultWithoutIzly reject negative amounts and a read-only Manager.Manager before
 * touching either account. They then debit First before Second, and when a wallet amount is passed
 * they send any shortfall to Context.Izly through DebitFromIzly, crediting Second back with what
 * the wallet took when it reports errors. Pre-authorizations are split across the two accounts
 * under the caller's key with "_1" and "_2" appended. The static DoBreakdown turns a debit's
 * PmvAmountList into per-account format statistics rows.
 */
using System;
using System.Linq;
using System.Threading;

using Renvolia.Payment.Pmv;

using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.SpoolMonitor.API.CapMonetique;

using Renvolia;
using Renvolia.Diagnostics;

namespace Renvolia.Watchdoc.Quotas
{
    public sealed partial class DoublePmv : IPmvAccount
    {
        /// <summary>
        /// Shared by every instance; each log call below first checks the matching level flag
        /// (IsInfo, IsDebug, IsWarning, IsError).
        /// </summary>
        private static readonly SiouxSink Sioux = new SiouxSink("DoublePmv", "DoublePmv");

        public WatchdocContext Context { get; }

        public Bank Manager { get; }

        public IPmvAccount First { get; }

        public IPmvAccount Second { get; }

        /// <summary>
        /// Stores the four references as given, with no null checks. Every member below reads First
        /// and Second directly, so both must be set.
        /// </summary>
        internal DoublePmv(WatchdocContext context, Bank manager, IPmvAccount first, IPmvAccount second)
        {
            Context = context;
            Manager = manager;
            First = first;
            Second = second;
        }

        /// <summary>
        /// First is refreshed before Second, so an exception from First means Second is not
        /// refreshed.
        /// </summary>
        public void Refresh()
        {
            First.Refresh();
            Second.Refresh();
        }

        public void RefreshPreAuthorizations()
        {
            First.RefreshPreAuthorizations();
            Second.RefreshPreAuthorizations();
        }

        /// <summary>
        /// Joins both ids with "|", so ids "a" and "b" give "a|b". Name and Code below follow the
        /// same pattern.
        /// </summary>
        public string Id
        {
            get { return First.Id + "|" + Second.Id; }
        }

        public string Name
        {
            get { return First.Name + "|" + Second.Name; }
        }

        public string Code
        {
            get { return First.Code + "|" + Second.Code; }
        }

        /// <summary>
        /// The combined account has no rule and no quota of its own: Rule is empty, Quota is 0 and
        /// HasQuota is false.
        /// </summary>
        public string Rule
        {
            get { return String.Empty; }
        }

        /// <summary>
        /// Value, PreviousValue, TotalUsed, Remaining and Margin are plain sums of the two
        /// accounts, so First.Remaining 4 and Second.Remaining 6 report Remaining 10.
        /// </summary>
        public double Value
        {
            get { return First.Value + Second.Value; }
        }

        public double PreAuthorizationValue { get; }

        public double PreviousValue
        {
            get { return First.PreviousValue + Second.PreviousValue; }
        }

        public double TotalUsed
        {
            get { return First.TotalUsed + Second.TotalUsed; }
        }

        /// <summary>
        /// Adds both balances even when one account is locked. PreAuthorize relies on this sum,
        /// while DebitWithResult counts a locked account as 0.
        /// </summary>
        public double Remaining
        {
            get { return First.Remaining + Second.Remaining; }
        }

        public double Quota
        {
            get { return 0; }
        }

        public bool HasQuota
        {
            get { return false; }
        }

        public double Margin
        {
            get { return First.Margin + Second.Margin; }
        }

        /// <summary>
        /// True as soon as either account has a margin.
        /// </summary>
        public bool HasMargin
        {
            get { return First.HasMargin || Second.HasMargin; }
        }

        /// <summary>
        /// Reported as non-accounting whatever the two accounts report.
        /// </summary>
        public bool IsAccounting
        {
            get { return false; }
        }

        /// <summary>
        /// Locked only when both are locked. Otherwise the combined account still accepts debits
        /// through the unlocked one.
        /// </summary>
        public bool IsLocked
        {
            get { return First.IsLocked && Second.IsLocked; }
        }

        /// <summary>
        /// UserDomain, UserName and FullName come from First only, and Second's values are never
        /// consulted.
        /// </summary>
        public string UserDomain
        {
            get { return First.UserDomain; }
        }

        public string UserName
        {
            get { return First.UserName; }
        }

        public string FullName
        {
            get { return First.FullName; }
        }

        /// <summary>
        /// The combined account is never part of a master/slave group. Slaves returns null, not an
        /// empty array, so callers must check for null.
        /// </summary>
        public IPmvAccount Master
        {
            get { return null; }
        }

        public bool HasMaster
        {
            get { return false; }
        }

        public IPmvAccount[] Slaves
        {
            get { return null; }
        }

        public bool IsGroup
        {
            get { return false; }
        }

        /// <summary>
        /// IsEmpty and IsCritical require both accounts to be in that state.
        /// </summary>
        public bool IsEmpty
        {
            get { return First.IsEmpty && Second.IsEmpty; }
        }

        public bool IsCritical
        {
            get { return First.IsCritical && Second.IsCritical; }
        }

        /// <summary>
        /// Reads Second only, since Second is the account that can be pushed past its balance by
        /// the forced debits below.
        /// </summary>
        public bool IsExceeded
        {
            get { return Second.IsExceeded; }
        }

        /// <summary>
        /// Returns the later of the two times. When they are equal, Second's value is returned,
        /// which is the same time. LastReset and NextReset work the same way.
        /// </summary>
        public DateTime LastOperation
        {
            get { return First.LastOperation > Second.LastOperation ? First.LastOperation : Second.LastOperation; }
        }

        public DateTime LastReset
        {
            get { return First.LastReset > Second.LastReset ? First.LastReset : Second.LastReset; }
        }

        public DateTime NextReset
        {
            get { return First.NextReset > Second.NextReset ? First.NextReset : Second.NextReset; }
        }

        /// <summary>
        /// Simulates the same split a real debit would use, without debiting anything.
        /// </summary>
        public TransactionErrorCode SimulateDebit(double value)
        {
            if (value < 0)
                return TransactionErrorCode.OperationNotAllowed;
            // A read-only manager refuses every debit path, even a simulation.
            if (Manager.Manager.IsReadOnly)
                return TransactionErrorCode.OperationNotAllowed;

            var error = First.SimulateDebit(value);

            // Success means First alone covers the amount. SystemFailure is returned unchanged so that a
            // failed call on First is not hidden by trying Second.
            if (error == TransactionErrorCode.Success || error == TransactionErrorCode.SystemFailure)
                return error;

            // A locked First contributes nothing, so Second is tested for the whole amount.
            if (error == TransactionErrorCode.AccountLocked)
                return Second.SimulateDebit(value);

            // For any other refusal First is counted at its balance and Second is tested for the
            // rest: value 10 with First.Remaining 4 tests Second with 6.
            return Second.SimulateDebit(value - First.Remaining);
        }

        /// <summary>
        /// Unforced debit. It is the same as calling the next overload with doItAnyway false.
        /// </summary>
        public TransactionErrorCode Debit(double value, int? izlyExtraAmount = null, int? izlySupportCode = null, int? izlySamDevice = null)
        {
            return Debit(value, false, izlyExtraAmount, izlySupportCode, izlySamDevice);
        }

        /// <summary>
        /// Keeps only the error code and drops the per-account amount list that DebitWithResult
        /// builds.
        /// </summary>
        public TransactionErrorCode Debit(double value, bool doItAnyway, int? izlyExtraAmount = null, int? izlySupportCode = null, int? izlySamDevice = null)
        {
            var result = DebitWithResult(value, doItAnyway, izlyExtraAmount, izlySupportCode, izlySamDevice);
            return result.ErrorCode;
        }

        /// <summary>
        /// Splits value across First, Second and, when izlyExtraAmount is given, the wallet behind
        /// Context.Izly. The PmvAmountList it returns is what DoBreakdown later reads, with one
        /// entry per account or wallet touched.
        /// </summary>
        public TransactionResult DebitWithResult(double value, bool doItAnyway, int? izlyExtraAmount = null, int? izlySupportCode = null, int? izlySamDevice = null)
        {
            if (value < 0)
                return new TransactionResult { ErrorCode = TransactionErrorCode.OperationNotAllowed };
            if (Manager.Manager.IsReadOnly)
                return new TransactionResult { ErrorCode = TransactionErrorCode.OperationNotAllowed };

            // Null or 0 means no wallet credit is available, so only the two accounts are used.
            if (izlyExtraAmount == null || izlyExtraAmount == 0)
            {
                return DebitWithResultWithoutIzly(value, doItAnyway);
            }

            // The wallet is left untouched whenever the unlocked accounts together can pay.
            if ((First.IsLocked ? 0 : First.Remaining) + (Second.IsLocked ? 0 : Second.Remaining) >= value)
            {
                return DebitWithResultWithoutIzly(value, doItAnyway);
            }

            // Neither account can pay anything, so the whole value must come from the wallet.
            if ((First.IsLocked || First.IsEmpty)
                && (Second.IsLocked || Second.IsEmpty))
            {
                // The wallet amount is compared directly with value. If it is smaller, the wallet
                // is not used at all.
                if ((double?)izlyExtraAmount < value)
                {
                    // Forcing puts the whole value on Second even though Second is locked or
                    // empty, and Second's own result is returned.
                    if (doItAnyway)
                    {
                        if (Sioux.IsInfo)
                            Sioux.Info("No enough credit available on Izly wallet ({0}) for user: '{1}/{2}', force debit of: '{3}' on: {4} quota.", izlyExtraAmount, UserDomain, UserName, value, Second.Name);

                        return Second.DebitWithResult(value, doItAnyway);
                    }

                    if (Sioux.IsInfo)
                        Sioux.Info("No enough credit available on Izly wallet ({0}) for user: '{1}/{2}'.", izlyExtraAmount, UserDomain, UserName);

                    return new TransactionResult { ErrorCode = TransactionErrorCode.NotEnoughCredits };
                }

                // DebitFromIzly takes an integer amount in hundredths, so value is multiplied by
                // 100, passed through KTL.Round2Dec, and any fraction left is dropped by the cast.
                var amountToPay = (int)Renvolia.Tools.KTL.Round2Dec(value * 100, 2);
                // DebitFromIzly reads .Value on both nullable codes, so a null support code or
                // device here throws InvalidOperationException.
                var result = DebitFromIzly(amountToPay, izlySupportCode, izlySamDevice);
                if (result.ErrorCode == TransactionErrorCode.Success)
                    return result;

                // A partly failed Izly charge reports SystemFailure. Its list holds only the
                // re-credit entry, and only if that re-credit succeeded.
                var finalResult = new TransactionResult { ErrorCode = TransactionErrorCode.SystemFailure };

                // The "Izly" entry holds the part the wallet did take without error. That amount
                // is credited back to Second with Credit(amount, true).
                var izlyResult = result.PmvAmountList.FirstOrDefault(x => x.Item1 == "Izly");
                if (izlyResult != null)
                {
                    var creditAmount = izlyResult.Item2;
                    if (Sioux.IsDebug)
                        Sioux.Debug("Izly debit error. Crediting user: '{0}/{1}' quota: {2} with {3}.", UserDomain, UserName, Second, creditAmount);

                    var creditResult = Second.Credit(creditAmount, true);
                    if (creditResult == TransactionErrorCode.Success)
                    {
                        if (Sioux.IsInfo)
                            Sioux.Info("User: '{0}/{1}' quota: {2} have been successfully credited with {3}.", UserDomain, UserName, Second, creditAmount);

                        // The credit is recorded as a negative amount under Second.Code, so the
                        // list nets it against the charge.
                        finalResult.PmvAmountList.Add(new Tuple<string, double>(Second.Code, -creditAmount));
                    }
                    else if (Sioux.IsError)
                        Sioux.Error("Failed to re-credit user: '{0}/{1}' quota: {2} with {3}.", UserDomain, UserName, Second, creditAmount);
                }

                return finalResult;
            }

            // From here at least one account is usable, but together they cannot cover value. Each
            // usable account is drained to zero and only the rest is asked of the wallet.
            var resultAccumulator = new TransactionResult();

            // First cannot pay, so Second must be usable. With value 10 and Second.Remaining 6,
            // Second is debited 6 and extraAmount is 4.
            if ((First.IsLocked || First.IsEmpty))
            {
                var extraAmount = value - Second.Remaining;
                var firstResult = Second.DebitWithResult(Second.Remaining, doItAnyway);
                // A failed drain of Second is returned before the wallet is touched.
                if (firstResult.ErrorCode != TransactionErrorCode.Success)
                    return firstResult;

                resultAccumulator.PmvAmountList.Add(firstResult.PmvAmountList.FirstOrDefault());
                // The wallet covers the rest, so it is charged extraAmount in hundredths.
                if ((double?)izlyExtraAmount >= extraAmount)
                {
                    var secondAmountToPay = (int)Renvolia.Tools.KTL.Round2Dec(extraAmount * 100, 2);
                    var secondResult = DebitFromIzly(secondAmountToPay, izlySupportCode.Value, izlySamDevice.Value);
                    if (secondResult.ErrorCode == TransactionErrorCode.Success)
                    {
                        var izlyResult2 = secondResult.PmvAmountList.FirstOrDefault(x => x.Item1 == "Izly");
                        resultAccumulator.PmvAmountList.Add(new Tuple<string, double>(izlyResult2.Item1, izlyResult2.Item2));
                        // On success the list holds Second's debit followed by the wallet's "Izly"
                        // amount.
                        return resultAccumulator;
                    }

                    // On a wallet error, the part the wallet did take is credited to Second. The
                    // returned accumulator keeps Second's debit entry and, if the credit worked, a
                    // negative entry for it.
                    var izlyResult = secondResult.PmvAmountList.FirstOrDefault(x => x.Item1 == "Izly");
                    var amount = izlyResult.Item2;
                    if (Sioux.IsDebug)
                        Sioux.Debug("Izly debit error. Crediting user quota: {0} with {1}.", Second, amount);

                    var errorCode = Second.Credit(amount, true);
                    if (errorCode == TransactionErrorCode.Success)
                    {
                        if (Sioux.IsInfo)
                            Sioux.Info("User quota: {0} have been successfully credited with {1}.", Second, amount);

                        resultAccumulator.PmvAmountList.Add(new Tuple<string, double>(Second.Code, -amount));
                    }
                    else if (Sioux.IsError)
                        Sioux.Error("Failed to re-credit user quota: {0} with {1}.", Second, amount);

                    return resultAccumulator;
                }

                // The wallet is too small. Forcing puts extraAmount on Second on top of the
                // balance it was already drained of.
                if (doItAnyway)
                {
                    if (Sioux.IsInfo)
                        Sioux.Info("No enough credit available on Izly wallet ({0}) for user: '{1}/{2}', force debit of: '{3}' on: {4} quota.", izlyExtraAmount, UserDomain, UserName, extraAmount, Second.Name);

                    var forcedResult = Second.DebitWithResult(extraAmount, doItAnyway);
                    if (forcedResult.ErrorCode != TransactionErrorCode.Success)
                        return forcedResult;

                    resultAccumulator.PmvAmountList.Add(forcedResult.PmvAmountList.FirstOrDefault());
                    return resultAccumulator;
                }

                if (Sioux.IsInfo)
                    Sioux.Info("No enough credit available on Izly wallet ({0}) for user: '{1}/{2}'.", izlyExtraAmount, UserDomain, UserName);

                // Without forcing, NotEnoughCredits is returned. The drain of Second made above
                // stays in place, and the accumulator that recorded it is not returned.
                return new TransactionResult { ErrorCode = TransactionErrorCode.NotEnoughCredits };
            }

            // First is usable and is drained first. Value 10 with First.Remaining 3 leaves
            // extraAmount1 at 7.
            var extraAmount1 = value - First.Remaining;
            var firstResult1 = First.DebitWithResult(First.Remaining, doItAnyway);
            if (firstResult1.ErrorCode != TransactionErrorCode.Success)
                return firstResult1;

            resultAccumulator.PmvAmountList.Add(firstResult1.PmvAmountList.FirstOrDefault());

            // Second cannot take anything, so the 7 goes to the wallet or, when forced, onto
            // Second anyway.
            if (Second.IsLocked || Second.IsEmpty)
            {
                if ((double?)izlyExtraAmount >= extraAmount1)
                {
                    var izlyAmountToPay = (int)Renvolia.Tools.KTL.Round2Dec(extraAmount1 * 100, 2);
                    var result = DebitFromIzly(izlyAmountToPay, izlySupportCode.Value, izlySamDevice.Value);
                    if (result.ErrorCode == TransactionErrorCode.Success)
                    {
                        var izlyResult = result.PmvAmountList.FirstOrDefault(x => x.Item1 == "Izly");
                        resultAccumulator.PmvAmountList.Add(new Tuple<string, double>(izlyResult.Item1, izlyResult.Item2));
                        return resultAccumulator;
                    }

                    var izlyResult1 = result.PmvAmountList.FirstOrDefault(x => x.Item1 == "Izly");
                    var creditAmount = izlyResult1.Item2;
                    if (Sioux.IsDebug)
                        Sioux.Debug("Izly debit error. Crediting user quota: {0} with {1}.", Second, creditAmount);

                    // Even in this branch, where First was the account drained, the amount the
                    // wallet took is credited to Second.
                    var errorCode = Second.Credit(creditAmount, true);
                    if (errorCode == TransactionErrorCode.Success)
                    {
                        if (Sioux.IsInfo)
                            Sioux.Info("User quota: {0} have been successfully credited with {1}.", Second, creditAmount);

                        resultAccumulator.PmvAmountList.Add(new Tuple<string, double>(Second.Code, -creditAmount));
                    }
                    else if (Sioux.IsError)
                        Sioux.Error("Failed to re-credit user quota: {0} with {1}.", Second, creditAmount);

                    return resultAccumulator;
                }

                if (doItAnyway)
                {
                    if (Sioux.IsInfo)
                        Sioux.Info("No enough credit available on Izly wallet ({0}) for user: '{1}/{2}', force debit of: '{3}' on: {4} quota.", izlyExtraAmount, UserDomain, UserName, extraAmount1, Second.Name);

                    var secondResult = Second.DebitWithResult(extraAmount1, doItAnyway);
                    if (secondResult.ErrorCode != TransactionErrorCode.Success)
                        return secondResult;

                    resultAccumulator.PmvAmountList.Add(secondResult.PmvAmountList.FirstOrDefault());
                    return resultAccumulator;
                }

                if (Sioux.IsInfo)
                    Sioux.Info("No enough credit available on Izly wallet ({0}) for user: '{1}/{2}'.", izlyExtraAmount, UserDomain, UserName);

                return new TransactionResult { ErrorCode = TransactionErrorCode.NotEnoughCredits };
            }

            // Both accounts are usable, so Second is drained next. With Second.Remaining 5, the 7
            // left drops to 2 for the wallet. A successful path ends with three entries: First,
            // Second and "Izly".
            extraAmount1 -= Second.Remaining;
            var secondResult1 = Second.DebitWithResult(Second.Remaining, doItAnyway);
            if (secondResult1.ErrorCode != TransactionErrorCode.Success)
                return secondResult1;

            resultAccumulator.PmvAmountList.Add(secondResult1.PmvAmountList.FirstOrDefault());
            // Same wallet charge and re-credit handling as above, applied to what First and Second
            // could not cover.
            if ((double?)izlyExtraAmount >= extraAmount1)
            {
                var amountToPay = (int)Renvolia.Tools.KTL.Round2Dec(extraAmount1 * 100, 2);
                var result = DebitFromIzly(amountToPay, izlySupportCode.Value, izlySamDevice.Value);
                if (result.ErrorCode == TransactionErrorCode.Success)
                {
                    var izlyResult = result.PmvAmountList.FirstOrDefault(x => x.Item1 == "Izly");
                    resultAccumulator.PmvAmountList.Add(new Tuple<string, double>(izlyResult.Item1, izlyResult.Item2));
                    return resultAccumulator;
                }

                var izlyResult1 = result.PmvAmountList.FirstOrDefault(x => x.Item1 == "Izly");
                var creditAmount = izlyResult1.Item2;
                if (Sioux.IsDebug)
                    Sioux.Debug("Izly debit error. Crediting user quota: {0} with {1}.", Second, creditAmount);

                var errorCode = Second.Credit(creditAmount, true);
                if (errorCode == TransactionErrorCode.Success)
                {
                    if (Sioux.IsInfo)
                        Sioux.Info("User quota: {0} have been successfully credited with {1}.", Second, creditAmount);

                    resultAccumulator.PmvAmountList.Add(new Tuple<string, double>(Second.Code, -creditAmount));
                }
                else if (Sioux.IsError)
                    Sioux.Error("Failed to re-credit user quota: {0} with {1}.", Second, creditAmount);

                return resultAccumulator;
            }

            // Forcing puts the remainder on Second beyond its balance, after Second was already
            // drained.
            if (doItAnyway)
            {
                if (Sioux.IsInfo)
                    Sioux.Info("No enough credit available on Izly wallet ({0}) for user: '{1}/{2}', force debit of: '{3}' on: {4} quota.", izlyExtraAmount, UserDomain, UserName, extraAmount1, Second.Name);

                var secondResult = Second.DebitWithResult(extraAmount1, doItAnyway);
                if (secondResult.ErrorCode != TransactionErrorCode.Success)
                    return secondResult;

                resultAccumulator.PmvAmountList.Add(secondResult.PmvAmountList.FirstOrDefault());
                return resultAccumulator;
            }

            // Both earlier drains stay in place when this NotEnoughCredits is returned.
            if (Sioux.IsInfo)
                Sioux.Info("No enough credit available on Izly wallet ({0}) for user: '{1}/{2}'.", izlyExtraAmount, UserDomain, UserName);

            return new TransactionResult { ErrorCode = TransactionErrorCode.NotEnoughCredits };
        }

        /// <summary>
        /// Debits the two accounts only, First before Second, and never touches the wallet. It
        /// returns one entry when one account pays and two when the amount is split.
        /// </summary>
        public TransactionResult DebitWithResultWithoutIzly(double value, bool doItAnyway)
        {
            if (value < 0)
                return new TransactionResult { ErrorCode = TransactionErrorCode.OperationNotAllowed };
            if (Manager.Manager.IsReadOnly)
                return new TransactionResult { ErrorCode = TransactionErrorCode.OperationNotAllowed };

            // When First cannot pay, it gets a forced zero-amount debit if its PreviousValue is
            // positive, and then the whole value goes to Second.
            if (First.IsLocked || First.IsEmpty)
            {
                if (First.PreviousValue > 0)
                    First.Debit(0, true);

                return Second.DebitWithResult(value, doItAnyway);
            }

            var firstRemaining = First.Remaining;
            // First alone covers the amount, so the result has a single entry.
            if (firstRemaining >= value)
            {
                return First.DebitWithResult(value, doItAnyway);
            }

            // Value 10 with First.Remaining 4 gives extraValue 6 for Second.
            var extraValue = value - firstRemaining;
            // Without forcing, Second is checked before First is touched, so nothing is debited
            // when Second cannot take the rest or is locked.
            if (!doItAnyway)
            {
                if (extraValue > Second.Remaining || Second.IsLocked)
                    return new TransactionResult { ErrorCode = TransactionErrorCode.NotEnoughCredits };
            }

            // First is drained to zero. If that fails, its result is returned and Second is not
            // debited.
            var firstResult = First.DebitWithResult(firstRemaining, doItAnyway);
            if (firstResult.ErrorCode != TransactionErrorCode.Success)
                return firstResult;

            var secondResult = Second.DebitWithResult(extraValue, doItAnyway);
            var finalResult = new TransactionResult();
            // The combined code is Second's. First's debit stands even when Second's fails, and
            // both entries are still listed.
            finalResult.ErrorCode = secondResult.ErrorCode;
            finalResult.PmvAmountList.Add(firstResult.PmvAmountList.FirstOrDefault());
            finalResult.PmvAmountList.Add(secondResult.PmvAmountList.FirstOrDefault());

            return finalResult;
        }

        /// <summary>
        /// Charges the wallet behind Context.Izly an amount in hundredths and reports the result in
        /// units. The list always has an "Izly" entry, plus an "IzlyError" entry when some
        /// transactions failed.
        /// </summary>
        public TransactionResult DebitFromIzly(int izlyAmountToPay, int? izlySupportCode = null, int? izlySamDevice = null)
        {
            // Starts as Success and turns to SystemFailure as soon as any single wallet transaction
            // carries an error message.
            TransactionResult izlyResult = new TransactionResult { ErrorCode = TransactionErrorCode.Success };
            double izlyDebitedAmountWithoutError = 0;
            double izlyDebitedAmountWithError = 0;

            // Both nullable arguments are read with .Value, so a null one throws
            // InvalidOperationException despite the null defaults. The call blocks until the async
            // debit completes and cannot be cancelled.
            var izlyTransactions = Context.Izly.DebitUserAccount(izlySamDevice.Value, izlySupportCode.Value, izlyAmountToPay, 1, CancellationToken.None).GetAwaiter().GetResult();
            foreach (var izlyTransaction in izlyTransactions)
            {
                // Hundredths are turned back into units, so 250 becomes 2.5.
                var izlyAmountToDebit = izlyTransaction.AmountDebited / 100.0;
                // An empty or null error label counts the transaction as debited without error.
                if (String.IsNullOrEmpty(izlyTransaction.Result.sLibelleErreur))
                {
                    izlyDebitedAmountWithoutError += izlyAmountToDebit;
                }
                else
                {
                    if (Sioux.IsInfo)
                        Sioux.Info("Error while trying to debit an Izly user account for an amount of: {0}. Error is: {1}.", izlyAmountToDebit, izlyTransaction.Result.sLibelleErreur);

                    izlyResult.ErrorCode = TransactionErrorCode.SystemFailure;
                    izlyDebitedAmountWithError += izlyAmountToDebit;
                }
            }
            
            // The "Izly" entry is added even when it is 0. Transactions of 300 without error and
            // 200 with an error give "Izly" 3.0, "IzlyError" 2.0 and SystemFailure.
            izlyResult.PmvAmountList.Add(new Tuple<string, double>("Izly", izlyDebitedAmountWithoutError));
            if (izlyDebitedAmountWithError > 0)
                izlyResult.PmvAmountList.Add(new Tuple<string, double>("IzlyError", izlyDebitedAmountWithError));

            return izlyResult;
        }

        /// <summary>
        /// Forwards to the two-argument Credit overload with false as the second argument.
        /// </summary>
        public TransactionErrorCode Credit(double value)
        {
            return Credit(value, false);
        }

        /// <summary>
        /// Places holds under key + "_1" on First and key + "_2" on Second, taking as much as First
        /// can hold and the rest from Second.
        /// </summary>
        public TransactionErrorCode PreAuthorize(string key, double value)
        {
            if (value < 0)
                return TransactionErrorCode.OperationNotAllowed;

            // The gate uses the summed Remaining, which includes a locked account's balance, so a
            // lock only shows up when that account refuses its part.
            if (Remaining >= value)
            {
                var secondValue = value;
                // Value 10 with First.Remaining 4 holds 4 on First and 6 on Second. If
                // First.Remaining is 12, First holds all 10 and Second is not asked.
                var firstValue = Math.Min(First.Remaining, value);

                // Stays NotEnoughCredits when First holds nothing, so the rollback below aborts First
                // only if First's hold succeeded.
                TransactionErrorCode errorCode = TransactionErrorCode.NotEnoughCredits;
                if (firstValue > 0)
                {
                    errorCode = First.PreAuthorize(key + "_1", firstValue);
                    if (errorCode == TransactionErrorCode.Success)
                    {
                        secondValue -= firstValue;
                    }
                    else
                    {
                        // First refused, so secondValue is still the full value. The method goes
                        // on with Second only if Second can cover all of it.
                        if (Second.Remaining < secondValue)
                        {
                            // AccountLocked is reported only when the other account is locked too.
                            // Otherwise the caller sees NotEnoughCredits.
                            if (errorCode == TransactionErrorCode.AccountLocked && !Second.IsLocked)
                                errorCode = TransactionErrorCode.NotEnoughCredits;

                            return errorCode;
                        }
                    }
                }

                if (secondValue > 0)
                {
                    var secondErrorCode = Second.PreAuthorize(key + "_2", secondValue);
                    if (secondErrorCode != TransactionErrorCode.Success)
                    {
                        // First's hold is released. The abort's code is stored in errorCode, but
                        // the method returns Second's code.
                        if (errorCode == TransactionErrorCode.Success)
                            errorCode = First.AbortPreAuthorization(key + "_1");

                        // AccountLocked is reported only when First is locked too; otherwise the
                        // caller sees NotEnoughCredits.
                        if (secondErrorCode == TransactionErrorCode.AccountLocked && !First.IsLocked)
                            secondErrorCode = TransactionErrorCode.NotEnoughCredits;

                        return secondErrorCode;
                    }
                }

                return TransactionErrorCode.Success;
            }

            return TransactionErrorCode.NotEnoughCredits;
        }

        /// <summary>
        /// Both legs are always aborted. A pre-authorization that used only one account makes the
        /// other abort fail, so Success is returned when either succeeds and SystemFailure only
        /// when both fail.
        /// </summary>
        public TransactionErrorCode AbortPreAuthorization(string key)
        {
            var firstErrorCode = First.AbortPreAuthorization(key + "_1");
            var secondErrorCode = Second.AbortPreAuthorization(key + "_2");
            if (firstErrorCode != TransactionErrorCode.Success && secondErrorCode != TransactionErrorCode.Success)
                return TransactionErrorCode.SystemFailure;

            return TransactionErrorCode.Success;
        }

        /// <summary>
        /// Writes format statistics rows for a finished debit, one per PmvAmountList entry,
        /// splitting the job's pages and cost between the accounts that paid.
        /// </summary>
        public static void DoBreakdown(TransactionResult result, IJob job, Renvolia.Authentication.Token token, Queues.PrinterQueue queue, bool isPrinted = true)
        {
            // Does nothing except log a warning when the format breakdown table is not enabled.
            if (!queue.Context.Quotas.UseFormatBreakdownTable)
            {
                if(Sioux.IsWarning)
                    Sioux.Warning("Error in code... Calling DoBreakdown without a proper UseFormatBreakdownTable configuration!");

                return;
            }

            // Used only when a single account paid. The split branches work from the first entry's
            // amount instead.
            var totalCost = job.UnblockCost;

            // Throws InvalidOperationException when no pricing scheme matches the token, job and
            // queue.
            var pricingScheme = queue.SelectPricingScheme(token, job) ?? throw new InvalidOperationException(String.Format("Can't find pricing scheme for job {0}, user {1} and queue {2}", job, token, queue.Id));

            var isLargeFormat = job.IsLargeFormat;

            double a4BwPageCount = 0;
            double a4BwColorCount = 0;
            double a3BwPageCount = 0;
            double a3BwColorCount = 0;

            double a4BwCost = 0;
            double a4ColorCost = 0;
            double a3BwCost = 0;
            double a3ColorCost = 0;

            // One account paid everything. Its row gets the page counts and totalCost, split into
            // a priced part and the remainder.
            if (result.PmvAmountList.Count == 1)
            {
                if (isLargeFormat)
                {
                    // With 3 colour pages, 2 copies and 10 logical pages, a3BwColorCount is 6 and
                    // a3BwPageCount is 14. A per-page price of 0.5 from EvaluateOnePage(A3, true,
                    // false) makes a3BwCost 3, and a totalCost of 5 leaves a3ColorCost at 2.
                    a3BwColorCount = job.ColorPages*job.Copies;
                    a3BwPageCount = (job.LogicalPages - job.ColorPages) * job.Copies;

                    a3BwCost = (a3BwColorCount > 0) ? pricingScheme.EvaluateOnePage(Watchdoc.PDL.PageFormat.A3, true, false) * a3BwColorCount : 0;

                    a3ColorCost = totalCost - a3BwCost;
                }
                else
                {
                    a4BwColorCount = job.ColorPages * job.Copies;
                    a4BwPageCount = (job.LogicalPages - job.ColorPages)*job.Copies;

                    a4BwCost = (a4BwColorCount > 0) ? pricingScheme.EvaluateOnePage(Watchdoc.PDL.PageFormat.A4, true, false) * a4BwColorCount : 0;

                    a4ColorCost = totalCost - a4BwCost;
                }

                // The false argument marks an unsplit row, while the split rows below pass true.
                queue.Context.Statistics.AddFormatBreakdown(token, queue.Id, DateTime.Now, result.PmvAmountList[0].Item1, result.PmvAmountList[0].Item2, 
                    a4BwPageCount, a4BwColorCount, a3BwPageCount, a3BwColorCount, a4ColorCost, a4BwCost, a3ColorCost, a3BwCost, job.StatId, false, isPrinted);
            }
            else if (result.PmvAmountList.Count == 2)
            {
                // Two accounts paid. The first entry's amount is turned into page counts at
                // per-page prices, and the pages it cannot pay for go on the second entry's row.
                double secondA4BwPageCount = 0;
                double secondA4BwColorCount = 0;
                double secondA3BwPageCount = 0;
                double secondA3BwColorCount = 0;

                double secondA4BwCost = 0;
                double secondA4ColorCost = 0;
                double secondA3BwCost = 0;
                double secondA3ColorCost = 0;

                var toBreakdown1Cost = result.PmvAmountList[0].Item2;

                if (isLargeFormat)
                {
                    var a3ColCost = pricingScheme.EvaluateOnePage(Watchdoc.PDL.PageFormat.A3, true, false);
                    var a3BwCost1 = pricingScheme.EvaluateOnePage(Watchdoc.PDL.PageFormat.A3, false, false);

                    // This is a double division, so a zero per-page price gives Infinity or NaN
                    // instead of throwing. NaN compares false and falls into the else branch.
                    var computedColorCount = toBreakdown1Cost / a3ColCost;
                    if (computedColorCount > job.ColorPages * job.Copies)
                    {
                        // The first amount pays for more than all colour pages. With amount 4,
                        // price 0.5 and 6 colour pages, the first row takes all 6 pages for 3. The
                        // remaining 1 at a price of 0.1 adds 10 other pages, and the second row
                        // gets the other 4 of the 14 pages, costing 0.4.
                        a3BwColorCount = job.ColorPages*job.Copies;
                        a3BwCost = a3ColCost*job.ColorPages*job.Copies;

                        a3BwPageCount = (toBreakdown1Cost - a3BwCost)/a3BwCost1;
                        a3ColorCost = a3BwCost1*a3BwPageCount;

                        secondA3BwPageCount = (job.LogicalPages - job.ColorPages)*job.Copies - a3BwPageCount;
                        secondA3ColorCost = a3BwCost1*secondA3BwPageCount;
                    }
                    else
                    {
                        // The first amount covers only some colour pages and the count can be
                        // fractional. Amount 2 at 0.5 gives 4 pages, so the second row gets the
                        // other 2 colour pages and all 14 other pages.
                        a3BwColorCount = computedColorCount;
                        a3BwCost = toBreakdown1Cost;

                        secondA3BwColorCount = (job.ColorPages*job.Copies - a3BwColorCount);
                        secondA3BwCost = (a3ColCost*secondA3BwColorCount);

                        secondA3BwPageCount = (job.LogicalPages - job.ColorPages)*job.Copies;
                        secondA3ColorCost = a3BwCost1 * secondA3BwPageCount;
                    }
                }
                else
                {
                    // Same split as the A3 branch, using A4 prices.
                    var a4ColCost = pricingScheme.EvaluateOnePage(Watchdoc.PDL.PageFormat.A4, true, false);
                    var a4BwCost1 = pricingScheme.EvaluateOnePage(Watchdoc.PDL.PageFormat.A4, false, false);

                    var computedColorCount = toBreakdown1Cost / a4ColCost;
                    if (computedColorCount > job.ColorPages * job.Copies)
                    {
                        a4BwColorCount = job.ColorPages * job.Copies;
                        a4BwCost = a4ColCost * job.ColorPages * job.Copies;

                        a4BwPageCount = (toBreakdown1Cost - a4BwCost) / a4BwCost1;
                        a4ColorCost = a4BwCost1 * a4BwPageCount;

                        secondA4BwPageCount = (job.LogicalPages - job.ColorPages) * job.Copies - a4BwPageCount;
                        secondA4ColorCost = a4BwCost1 * secondA4BwPageCount;
                    }
                    else
                    {
                        a4BwColorCount = computedColorCount;
                        a4BwCost = toBreakdown1Cost;

                        secondA4BwColorCount = (job.ColorPages * job.Copies - a4BwColorCount);
                        secondA4BwCost = (a4ColCost * secondA4BwColorCount);

                        secondA4BwPageCount = (job.LogicalPages - job.ColorPages) * job.Copies;
                        secondA4ColorCost = a4BwCost1 * secondA4BwPageCount;
                    }
                }

                // Both rows share one timestamp so they stay paired.
                var dateTime = DateTime.Now;

                queue.Context.Statistics.AddFormatBreakdown(token, queue.Id, dateTime, result.PmvAmountList[0].Item1, result.PmvAmountList[0].Item2,
                    a4BwPageCount, a4BwColorCount, a3BwPageCount, a3BwColorCount, a4ColorCost, a4BwCost, a3ColorCost, a3BwCost, job.StatId, true, isPrinted);

                queue.Context.Statistics.AddFormatBreakdown(token, queue.Id, dateTime, result.PmvAmountList[1].Item1, result.PmvAmountList[1].Item2,
                    secondA4BwPageCount, secondA4BwColorCount, secondA3BwPageCount, secondA3BwColorCount, secondA4ColorCost, secondA4BwCost, secondA3ColorCost, secondA3BwCost, job.StatId, true, isPrinted);
            }
            else
            {
                // Any other count lands here. Rows are written for indexes 0 to 2 only, every
                // count and cost is zero, and the rows differ only in account name and amount.
                double otherA4ColorCount = 0;
                double otherA4BwColorCount = 0;
                double otherA3BwColorCount = 0;
                double otherA3ColorCount = 0;

                double otherA4ColorCost = 0;
                double otherA4BwColorCost = 0;
                double otherA3BwColorCost = 0;
                double otherA3ColorCost = 0;

                var date = DateTime.Now;

                queue.Context.Statistics.AddFormatBreakdown(token, queue.Id, date, result.PmvAmountList[0].Item1, result.PmvAmountList[0].Item2,
                    a4BwPageCount, a4BwColorCount, a3BwPageCount, a3BwColorCount, a4ColorCost, a4BwCost, a3ColorCost, a3BwCost, job.StatId, true, isPrinted);

                queue.Context.Statistics.AddFormatBreakdown(token, queue.Id, date, result.PmvAmountList[1].Item1, result.PmvAmountList[1].Item2,
                    otherA4ColorCount, otherA4BwColorCount, otherA3BwColorCount, otherA3ColorCount, otherA4ColorCost, otherA4BwColorCost, otherA3BwColorCost, otherA3ColorCost, job.StatId, true, isPrinted);

                queue.Context.Statistics.AddFormatBreakdown(token, queue.Id, date, result.PmvAmountList[2].Item1, result.PmvAmountList[2].Item2,
                    otherA4ColorCount, otherA4BwColorCount, otherA3BwColorCount, otherA3ColorCount, otherA4ColorCost, otherA4BwColorCost, otherA3BwColorCost, otherA3ColorCost, job.StatId, true, isPrinted);
            }
        }
    }
}
