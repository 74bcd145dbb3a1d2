/*
 * Record of a started OSA job, stored by OsaJsonDb under its Uid. Two jobs are equal when all four
 * string fields match.
 */
using System;

namespace Renvolia.WES.Sharp
{
	[System.Diagnostics.DebuggerDisplay("Uid={Uid}, Type={JobType}, UiSessionId={UiSessionId}")]
	public sealed class OsaStartedJob : IEquatable<OsaStartedJob>
	{
		public string Uid { get; set; }

		public string JobType { get; set; }

		public string UiSessionId { get; set; }

		public string Title { get; set; }

        public override bool Equals(object obj)
        {
            return Equals(obj as OsaStartedJob);
        }

        /// <summary>
        /// Uses only Uid, which stays consistent with Equals because equal jobs always share a Uid.
        /// A null Uid hashes to -1.
        /// </summary>
        public override int GetHashCode()
        {
	        return Uid?.GetHashCode() ?? -1;
        }

        public bool Equals(OsaStartedJob job)
        {
            if (ReferenceEquals(job, this))
                return true;

            if ((object) job == null)
                return false;

            // The comparison is ordinal and case-sensitive, and two null values count as equal.
            return string.Equals(job.Uid, Uid)
                   && string.Equals(job.UiSessionId, UiSessionId)
                   && string.Equals(job.Title, Title)
                   && string.Equals(job.JobType, JobType);
        }

        public static bool operator ==(OsaStartedJob left, OsaStartedJob right)
        {
            // A null left side gives true only when the right side is also null.
            return left?.Equals(right) ?? (object) right == null;
        }

        public static bool operator !=(OsaStartedJob left, OsaStartedJob right)
        {
            // The mirror of ==, written out so that a null left side never calls Equals.
            return (object) left != null ? !left.Equals(right) : (object) right != null;
        }

        public override string ToString()
        {
            // Title is never printed, and UiSessionId is left out when it is empty.
            if (!string.IsNullOrEmpty(UiSessionId))
            {
               return "Started Job : UID=" + Uid + ";Type=" + JobType + ";UiSessionId=" + UiSessionId;
            }

            return "Started Job : UID=" + Uid + ";Type=" + JobType;
        }

    }
}
