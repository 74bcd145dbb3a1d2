using System;

using Renvolia.Payment.Pmv;

namespace Renvolia.Watchdoc.Quotas
{
    public sealed partial class DoublePmv
    {
        /// <summary>
        /// A simulated credit is checked on First, the account that a credit goes to.
        /// </summary>
        public TransactionErrorCode SimulateCredit(double value)
        {
            if (value < 0)
                return TransactionErrorCode.OperationNotAllowed;
            if (Manager.Manager.IsReadOnly)
                return TransactionErrorCode.OperationNotAllowed;

            return First.SimulateCredit(value);
        }

        /// <summary>
        /// A credit goes to First, the account that charges are taken from first.
        /// </summary>
        public TransactionErrorCode Credit(double value, bool doItAnyway)
        {
            if (value < 0)
                return TransactionErrorCode.OperationNotAllowed;
            if (Manager.Manager.IsReadOnly)
                return TransactionErrorCode.OperationNotAllowed;

            return First.Credit(value, doItAnyway);
        }

        /// <summary>
        /// Both accounts are reset; the delta is the sum of both. The first error is returned.
        /// </summary>
        public TransactionErrorCode Reset(bool manual, bool onlyOnceIfPeriodsMissed, out double delta)
        {
            var error = First.Reset(manual, onlyOnceIfPeriodsMissed, out var firstDelta);
            var secondError = Second.Reset(manual, onlyOnceIfPeriodsMissed, out var secondDelta);
            delta = firstDelta + secondDelta;
            return error != TransactionErrorCode.Success ? error : secondError;
        }

        public TransactionErrorCode Lock()
        {
            var error = First.Lock();
            var secondError = Second.Lock();
            return error != TransactionErrorCode.Success ? error : secondError;
        }

        public TransactionErrorCode UnLock()
        {
            var error = First.UnLock();
            var secondError = Second.UnLock();
            return error != TransactionErrorCode.Success ? error : secondError;
        }

        /// <summary>
        /// The pair has no master (Master is null): each of its accounts keeps its own.
        /// </summary>
        public void SetMaster(IPmvAccount master)
        {
            throw new NotSupportedException("A double account cannot have a master account.");
        }

        public void ClearMaster()
        {
        }
    }
}
