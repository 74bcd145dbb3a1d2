/*
 * Holds a driver operation's identity and per-stage progress, and returns the stages of Variable
 * in run order, either for the full run or for create, modify or delete alone. Every ordering
 * method reads Variable directly, so Variable must be set first or a NullReferenceException
 * follows. Stages left unset come back as null array entries.
 */
using System.Collections.Generic;

namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    public class CreateDriverProgress
    {
        public System.Guid OperationId { get; set; }
        public ActionType ActionType { get; set; }
        public int OperationTypeId { get; set; }
        public CreateDriverProgressVariable Variable { get; set; }
        /// <summary>
        /// Deletion comes before addition, each action is followed by its synchronize stage, and
        /// the universal queue comes last. The modify stages are left out.
        /// </summary>
        public ProgressDetails[] GetOrderedProgresses()
        {
            return new[] { Variable.DeleteDriver, Variable.SynchronizeDeleteDriver, Variable.AddDriver, Variable.SynchronizeAddDriver, Variable.AddModel, Variable.SynchronizeAddModel, Variable.AddUniversalQueue };
        }
        public ProgressDetails[] GetOrderedProgressesModify()
        {
            return new[] { Variable.ModifyDriver, Variable.SynchronizeModifyDriver };
        }
        public ProgressDetails[] GetOrderedProgressesCreate()
        {
            return new[] { Variable.AddDriver, Variable.SynchronizeAddDriver, Variable.AddModel, Variable.SynchronizeAddModel, Variable.AddUniversalQueue };
        }
        public ProgressDetails[] GetOrderedProgressesDelete()
        {
            return new[] { Variable.DeleteDriver, Variable.SynchronizeDeleteDriver };
        }
        public List<string> Errors { get; set; }
    }
}
