/*
 * Declares four job events that only differ by the fixed identifier each one passes, along with
 * the event manager and the job, to the JobEvent base class: "$JOBSCANNED", "$JOBSCANERROR",
 * "$JOBSCANERRORFILETOOLARGE" and "$JOBSCANQUEUEERROR". None of them adds state or behaviour of
 * its own.
 */
#nullable enable
using Renvolia.Watchdoc.Events;
using Renvolia.Watchdoc.HAL;

namespace Renvolia.Watchdoc.SpoolMonitor.Events
{
    public class JobScannedEvent : JobEvent
    {
        public JobScannedEvent(EventManager manager, IJob job)
            : base(manager, "$JOBSCANNED", job)
        {
        }
    }

    public class JobScanError : JobEvent
    {
        public JobScanError(EventManager manager, IJob job)
            : base(manager, "$JOBSCANERROR", job)
        {
        }
    }

    public class JobScanErrorFileTooLarge : JobEvent
    {
        public JobScanErrorFileTooLarge(EventManager manager, IJob job)
            : base(manager, "$JOBSCANERRORFILETOOLARGE", job)
        {
        }
    }

    public class JobScanQueueError : JobEvent
    {
        public JobScanQueueError(EventManager manager, IJob job)
            : base(manager, "$JOBSCANQUEUEERROR", job)
        {
        }
    }
}
