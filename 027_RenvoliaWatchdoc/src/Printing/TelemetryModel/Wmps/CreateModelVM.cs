/*
 * Bundles a model, its queue configurations and error messages; each property stays null until
 * assigned.
 */
using System.Collections.Generic;

namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    public sealed record CreateModelVM
    {
        public ModelConfig Model { get; set; } = null!;

        public QueuesConfigs QueuesConfigs { get; set; } = null!;

        public List<string> Errors { get; set; } = null!;
    }
}
