/*
 * Job events that also carry a payment account. The abstract base stores the account and adds its
 * macros to message expansion, and two concrete events raise accounting warnings and errors. Each
 * event passes an explicit token to JobEvent, which prefers it over the job's own token when
 * resolving $USER. Message text is expanded with payment macros first, then job, queue, printer
 * and generic macros through the base chain.
 */
using System;
using Renvolia.Authentication;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Globalization.Wml;
using Renvolia.Payment.Pmv;
using Renvolia.Watchdoc.HAL;

namespace Renvolia.Watchdoc.Events
{
    public abstract class PaymentEvent : JobEvent
    {
        internal PaymentEvent(EventManager manager, string id, IJob job, Token token, IPmvAccount pmv) : base(manager, id, job, token)
        {
            Contract.NotNull(pmv, nameof(pmv));
            m_pmv = pmv;
        }

        /// <summary>
        /// Payment macros are substituted before the job-level expansion, so the job, queue and
        /// generic passes only see text the account did not claim.
        /// </summary>
        internal override string ExpandMessage(WmlLanguagePack wmlPack, string message)
        {
            message = this.Manager.ExpandMailMacrosPmv(wmlPack, message, this.m_pmv);
            return base.ExpandMessage(wmlPack, message);
        }

        /// <summary>
        /// When the token has no e-mail, JobEvent puts this in place of $USER, and QueueEvent then
        /// turns it into the queue's quota contact. Payment mail therefore goes to that contact
        /// instead of the support contact used by other job events.
        /// </summary>
        protected override string DefaultUserFallback => "$QUEUEQUOTA"; // send CPMS mail to Queue Quota Email...

        protected IPmvAccount m_pmv;

    }

    /// <summary>Accounting/Payment issue</summary>
    public class JobAccountingWarningEvent : PaymentEvent
    {
        public JobAccountingWarningEvent(EventManager manager, IJob job, Token token, IPmvAccount pmv) : base(manager, "$JOBACCOUNTINGWARNING", job, token, pmv)
        {
        }

        [Obsolete("PMV server has been discontinued. COllecting payment information is no longer possible, and this event will never be raised.")]
        public static void Execute(EventManager manager, IJob job, Token token, IPmvAccount pmv)
        {
            // The job, token and account are checked up front, so a missing one fails before the
            // event is built and run. The constructor checks the account again.
            Contract.NotNull(job, nameof(job));
            Contract.NotNull(token, nameof(token));
            Contract.NotNull(pmv, nameof(pmv));
            new JobAccountingWarningEvent(manager, job, token, pmv).Execute();
        }

    }

    /// <summary>Accounting/Payment issue</summary>
    public class JobAccountingErrorEvent : PaymentEvent
    {
        public JobAccountingErrorEvent(EventManager manager, IJob job, Token token, IPmvAccount pmv) : base(manager, "$JOBACCOUNTINGERROR", job, token, pmv)
        {
        }

        [Obsolete("PMV server has been discontinued. COllecting payment information is no longer possible, and this event will never be raised.")]
        public static void Execute(EventManager manager, IJob job, Token token, IPmvAccount pmv)
        {
            Contract.NotNull(job, nameof(job));
            Contract.NotNull(token, nameof(token));
            Contract.NotNull(pmv, nameof(pmv));
            new JobAccountingErrorEvent(manager, job, token, pmv).Execute();
        }

    }


}
