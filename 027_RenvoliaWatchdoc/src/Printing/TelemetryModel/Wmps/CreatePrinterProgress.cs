/*
 * Tracks a queue operation's stages and lists them in run order: four removal stages, then driver,
 * queue creation, configuration, the declaration stage, Wes install and a final check. The create
 * and delete methods return the two halves of that full order. Each method reads Variable, which
 * must be set first; stages left unset come back as null.
 */
using System.Collections.Generic;

namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    public class CreatePrinterProgress
    {
        public System.Guid OperationId { get; set; }
        public ActionType ActionType { get; set; }
        public int OperationTypeId { get; set; }
        public CreatePrinterProgressVariable Variable { get; set; }
        public ProgressDetails[] GetOrderedProgresses()
        {
            return new[] { Variable.UninstallWes, Variable.RemoveFromWatchdoc, Variable.RemoveQueue, Variable.DeleteCheck, Variable.Driver, Variable.CreateQueue, Variable.ApplyConfig, Variable.DeclareQueueInWatchdoc, Variable.InstallWes, Variable.CreateCheck };
        }
        public ProgressDetails[] GetOrderedProgressesCreate()
        {
            return new[] { Variable.Driver, Variable.CreateQueue, Variable.ApplyConfig, Variable.DeclareQueueInWatchdoc, Variable.InstallWes, Variable.CreateCheck };
        }
        public ProgressDetails[] GetOrderedProgressesDelete()
        {
            return new[] { Variable.UninstallWes, Variable.RemoveFromWatchdoc, Variable.RemoveQueue, Variable.DeleteCheck };
        }
        /// <summary>
        /// Uses three stages only and, unlike the full order, runs InstallWes before the
        /// declaration stage. Keep that difference in mind when showing both orders side by side.
        /// </summary>
        public ProgressDetails[] GetOrderedProgressModificationLight()
        {
            return new[] { Variable.ApplyConfig, Variable.InstallWes, Variable.DeclareQueueInWatchdoc };
        }
        public List<string> Errors { get; set; }
    }
}
