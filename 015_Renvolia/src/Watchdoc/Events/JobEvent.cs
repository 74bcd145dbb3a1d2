using System;
using Renvolia.Authentication;
using Renvolia.Globalization.Wml;
using Renvolia.Watchdoc.HAL;

namespace Renvolia.Watchdoc.Events
{
	/// <summary>
	/// Represent all events that occur on a job.
	/// The job may or may not be hosted by this instance of Watchdoc, so do not assume that it is the case...
	/// </summary>
	public abstract class JobEvent : QueueEvent
	{
		protected readonly IJob m_job;
		protected readonly Token m_token;

		/// <summary>
		/// Queue and printer come from the job's parent. The token is taken only once the job is
		/// analyzed; before that it is null and $USER uses DefaultUserFallback.
		/// </summary>
		internal JobEvent(EventManager manager, string id, IJob job) : base(manager, id, job.Parent, job.ParentPrinter)
		{
			m_job = job;
			m_token = job.IsAnalyzed ? job.Token : null;
		}

		/// <summary>
		/// An explicit token wins. Null falls back to the analyzed job's token.
		/// </summary>
		internal JobEvent(EventManager manager, string id, IJob job, Token token) : base(manager, id, job.Parent, job.ParentPrinter)
		{
			m_job = job;
			m_token = token ?? (job.IsAnalyzed ? job.Token : null);
		}

		/// <summary>
		/// Job macros are replaced first, then queue, printer and generic ones through the base
		/// chain.
		/// </summary>
		internal override string ExpandMessage(WmlLanguagePack wmlPack, string message)
		{
			message = this.Manager.ExpandMailMacrosJob(wmlPack, message, this.m_job);
			return base.ExpandMessage(wmlPack, message);
		}

		/// <summary>
		/// $USER becomes "FullName" &lt;email&gt; from the token, with the job's user name when
		/// there is no full name. Example: FullName Print Ops and EMail p@x give "Print Ops"
		/// &lt;p@x&gt;. With no token or email, $USER becomes DefaultUserFallback instead.
		/// </summary>
		internal override string ExpandMailAddress(string target)
		{
			if (target != null && target.IndexOf("$USER", StringComparison.Ordinal) >= 0)
			{
				string t = this.m_token?.EMail;
				if (!string.IsNullOrEmpty(t))
				{
					t = "\"" + (!string.IsNullOrEmpty(this.m_token.FullName) ? this.m_token.FullName : this.m_job.User) + "\" <" + t + ">";
				}
				else
				{
					t = this.DefaultUserFallback;
				}
				target = target.Replace("$USER", t);
			}
			return base.ExpandMailAddress(target);
		}

		/// <summary>
		/// $USER becomes user@stationIP. A null or empty target is returned as is, skipping the
		/// base chain.
		/// </summary>
		internal override string ExpandNetSendAddress(string target)
		{
			if (string.IsNullOrEmpty(target)) return target;
			if (target.IndexOf("$USER", StringComparison.Ordinal) >= 0)
			{
				var replacement = this.m_job.User + "@" + this.m_job.StationIP;
				target = target.Replace("$USER", replacement);
			}
			return base.ExpandNetSendAddress(target);
		}

		public override bool IsSentToAdmin => false;

		/// <summary>
		/// Must be a macro that QueueEvent.ExpandMailAddress replaces, since that runs after the
		/// $USER replacement.
		/// </summary>
		protected virtual string DefaultUserFallback => "$QUEUESUPPORT"; // send CPMS mail to Queue Support Email...

		public override string ToString()
		{
			return this.Id + "(Job[" + this.m_job.JobId + "])";
		}
	}


	/// <summary>
	/// The job has been spooled by the printer: it is now waiting to print.
	/// </summary>
	public class JobSpooledEvent : JobEvent
	{
		public JobSpooledEvent(EventManager manager, IJob job) : base(manager, "$JOBSPOOLED", job)
		{
		}

	}

	/// <summary>
	/// The job is printing...
	/// </summary>
	public class JobPrintingEvent : JobEvent
	{
		public JobPrintingEvent(EventManager manager, IJob job) : base(manager, "$JOBPRINTING", job)
		{
		}
	}

	/// <summary>
	/// The job has been printed by the printer and wil be either deleted or redirected.
	/// </summary>

	public class JobPrintedEvent : JobEvent
	{
		public JobPrintedEvent(EventManager manager, IJob job) : base(manager, "$JOBPRINTED", job)
		{
		}
	}

	/// <summary>
	/// The job has been redirected to the next queue.
	/// </summary>

	public class JobRedirectedEvent : JobEvent
	{
		public JobRedirectedEvent(EventManager manager, IJob job) : base(manager, "$JOBREDIRECTED", job)
		{
		}
	}

	/// <summary>
	/// The job has been deleted from the printer output queue - printed or aborted.
	/// </summary>

	public class JobDeletedEvent : JobEvent
	{
		public JobDeletedEvent(EventManager manager, IJob job) : base(manager, "$JOBDELETED", job)
		{
		}
	}


	/// <summary>
	/// The job has an error.
	/// The error typically occured during printing but could be an exception during analysing too.
	/// </summary>

	public class JobErrorEvent : JobEvent
	{
		public JobErrorEvent(EventManager manager, IJob job) : base(manager, "$JOBERROR", job)
		{
		}
	}


	/// <summary>
	/// The job has a PJL analyze error
	/// </summary>
	public class JobAnalyseErrorEvent : JobEvent
	{
		public JobAnalyseErrorEvent(EventManager manager, IJob job) : base(manager, "$JOBANALYSEERROR", job)
		{
		}
	}

	/// <summary>
	/// Job is past TTL and must be deleted.
	/// </summary>
	public class JobTimeoutEvent : JobEvent
	{
		public JobTimeoutEvent(EventManager manager, IJob job) : base(manager, "$JOBTIMEOUT", job)
		{
		}
	}

	/// <summary>
	/// Job reached end of quota
	/// </summary>
	[Obsolete("There is no real concept of quotas in Watchdoc")]
	public class JobOverQuotaEvent : JobEvent
	{
		public JobOverQuotaEvent(EventManager manager, IJob job) : base(manager, "$JOBOVERQUOTA", job)
		{
		}

		/// <summary>
		/// Quota mail falls back to the queue's quota contact instead of support.
		/// </summary>
		protected override string DefaultUserFallback => "$QUEUEQUOTA"; // send CPMS mail to Queue Quota Email...
	}

	/// <summary>
	/// Custom Job Event
	/// </summary>
	public class JobCustomEvent : JobEvent
	{
		public JobCustomEvent(EventManager manager, string id, IJob job) : base(manager, id, job)
		{
		}
	}
}
