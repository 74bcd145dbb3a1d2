using System.Diagnostics;
using NodaTime;

namespace Renvolia.Scheduling.TaskStore
{
    /// <summary>
    /// One stored record of a single task run. The debugger shows its id, status, execution instant
    /// and duration.
    /// </summary>
    [DebuggerDisplay("Id={Id}, Status={Status}, Time={ExecTime}, Dur={Duration}")]
    public sealed class HistoryElement
    {

        /// <summary>Gets or sets the ID of the task</summary>
        public string Id { get; set; }

        /// <summary>Execution date and time (on the remote scheduler)</summary>
        public Instant ExecTime { get; set; }

        /// <summary>Running duration of the task</summary>
        public Duration Duration { get; set; }

        /// <summary>Execution status of the task (Ok, Warning, Errored, Fatal...)</summary>
        public ExecStatus Status { get; set; }
    }
}
