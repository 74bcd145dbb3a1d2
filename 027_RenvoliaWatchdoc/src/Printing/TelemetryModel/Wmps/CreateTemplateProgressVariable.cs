/*
 * Holds step and status ids plus action and synchronize slots for adding, modifying and deleting a
 * model. CreateTemplateProgress runs delete first, so the order of declaration here is not the run
 * order.
 */
using System.Collections.Generic;

namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    public class CreateTemplateProgressVariable
    {
        public int StepId { get; set; }
        public int StatusId { get; set; }
        public ProgressDetails AddModel { get; set; }
        public ProgressDetails SynchronizeAddModel { get; set; }
        public ProgressDetails ModifyModel { get; set; }
        public ProgressDetails SynchronizeModifyModel { get; set; }
        public ProgressDetails DeleteModel { get; set; }
        public ProgressDetails SynchronizeDeleteModel { get; set; }
        public List<string> Errors { get; set; }
    }
}
