/*
 * Minimal operation record: id, start date, type, status, step and user, with all ids stored as
 * plain Int32 values.
 */
using System;

namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    public class OperationLite
    {
        public Guid OperationId { get; set; }
        public DateTime StartDate { get; set; }
        public Int32 OperationTypeId { get; set; }
        public Int32 StatusId { get; set; }
        public Int32 StepId { get; set; }
        public string User { get; set; }
    }
}
