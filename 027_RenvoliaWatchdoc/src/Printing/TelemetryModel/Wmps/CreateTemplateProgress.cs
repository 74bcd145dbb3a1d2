/*
 * Tracks a printer model operation's stages and returns them in run order: delete, modify, then
 * add, each followed by its synchronize stage. The create, modify and delete methods return just
 * their own pair. Each method reads Variable, which must be set first; stages left unset come back
 * as null.
 */
using System.Collections.Generic;

namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    public class CreateTemplateProgress
    {
        public System.Guid OperationId { get; set; }
        public ActionType ActionType { get; set; }
        public int OperationTypeId { get; set; }
        public CreateTemplateProgressVariable Variable { get; set; }
        public ProgressDetails[] GetOrderedprogresses()
        {
            return new[] { Variable.DeleteModel, Variable.SynchronizeDeleteModel, Variable.ModifyModel, Variable.SynchronizeModifyModel, Variable.AddModel, Variable.SynchronizeAddModel };
        }
        public ProgressDetails[] GetOrderedProgressesModify()
        {
            return new[] { Variable.ModifyModel, Variable.SynchronizeModifyModel };
        }
        public ProgressDetails[] GetOrderedProgressesDelete()
        {
            return new[] { Variable.DeleteModel, Variable.SynchronizeDeleteModel };
        }
        public ProgressDetails[] GetOrderedProgressesCreate()
        {
            return new[] { Variable.AddModel, Variable.SynchronizeAddModel };
        }
        public List<string> Errors { get; set; }
    }
}
