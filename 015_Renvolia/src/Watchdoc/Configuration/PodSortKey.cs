/*
 * Fixed set of two pod sort keys, "date" and "-date". The private constructor prevents new values,
 * and converting null to a string yields "date", so ascending is the fallback.
 */
using System;

namespace Renvolia.Watchdoc.Configuration
{
    public sealed class PodSortKey
    {
        public static readonly PodSortKey DateAscending = new PodSortKey("date");
        public static readonly PodSortKey DateDescending = new PodSortKey("-date");

        private PodSortKey(string value)
        {
            this.Value = value;
        }

        public string Value { get; private set; }

        public static implicit operator String(PodSortKey sortkey)
            => sortkey?.Value ?? DateAscending.Value;
    }
}
