/*
 * Carries the step and status ids of a driver operation plus one ProgressDetails slot per stage,
 * which CreateDriverProgress arranges into ordered arrays. Every action slot has a matching
 * synchronize slot except AddUniversalQueue.
 */
using System.Collections.Generic;

namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    public class CreateDriverProgressVariable
    {
        public int StepId { get; set; }
        public int StatusId { get; set; }
        public ProgressDetails DeleteDriver { get; set; }
        public ProgressDetails SynchronizeDeleteDriver { get; set; }
        public ProgressDetails ModifyDriver { get; set; }
        public ProgressDetails SynchronizeModifyDriver { get; set; }
        public ProgressDetails AddDriver { get; set; }
        public ProgressDetails SynchronizeAddDriver { get; set; }
        public ProgressDetails AddModel { get; set; }
        public ProgressDetails SynchronizeAddModel { get; set; }
        public ProgressDetails AddUniversalQueue { get; set; }
        public List<string> Errors { get; set; }
    }
}
