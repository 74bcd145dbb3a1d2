/*
 * Holds the step and status ids of a queue operation plus one ProgressDetails slot per stage, four
 * for removal and six for creation. The removal slots are declared in a different order from the
 * one CreatePrinterProgress runs them in, so take the run order from that class.
 */
using System.Collections.Generic;

namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    public class CreatePrinterProgressVariable
    {
        public int StepId { get; set; }
        public int StatusId { get; set; }
        public ProgressDetails UninstallWes { get; set; }
        public ProgressDetails RemoveQueue { get; set; }
        public ProgressDetails RemoveFromWatchdoc { get; set; }
        public ProgressDetails DeleteCheck { get; set; }
        public ProgressDetails Driver { get; set; }
        public ProgressDetails CreateQueue { get; set; }
        public ProgressDetails ApplyConfig { get; set; }
        public ProgressDetails DeclareQueueInWatchdoc { get; set; }
        public ProgressDetails InstallWes { get; set; }
        public ProgressDetails CreateCheck { get; set; }
        public List<string> Errors { get; set; }
    }
}
