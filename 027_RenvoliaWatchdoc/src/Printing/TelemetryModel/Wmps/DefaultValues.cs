/*
 * Plain data record of default values, compared by value.
 */
using Renvolia.Watchdoc.HAL;

namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    public sealed record DefaultValues
    {
        public string Group { get; set; }

        public bool IsShared { get; set; }

        public bool IsPublished { get; set; }

        public string Pool { get; set; }

        /// <summary>
        /// Record equality compares this array by reference, not by its tags.
        /// </summary>
        public string[] Tags { get; set; }

        public InstanceType? InstanceType { get; set; }

        public string WesId { get; set; }
    }
}
