/*
 * Snapshot of one operation for monitoring: who started it, its type and start time, and the
 * current status, step and log lines grouped in RunningOperationElements. A log line's int
 * MessageTypeId can be passed to Const.GetMessageType and Const.GetMessageOperationColors to get a
 * name and a highlight.
 */
using System;
using System.Collections.Generic;

namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    public class MonitorOperationViewModel
    {
        public Guid Id { get; set; }
        public string User { get; set; }
        public int OperationTypeId { get; set; }
        public DateTime StartDate { get; set; }
        public RunningOperationElements RunningOperationElements { get; set; }
        public List<string> Errors { get; set; }
    }

    public class RunningOperationElements
    {
        public int StatusId { get; set; }
        public int StepId { get; set; }
        public List<OperationLogModel> Logs { get; set; }
    }

    public class OperationLogModel
    {
        public int Id { get; set; }
        public Guid OperationId { get; set; }
        public DateTime Date { get; set; }
        public int MessageTypeId { get; set; }
        public string Message { get; set; }
        public string Source { get; set; }
    }
}
