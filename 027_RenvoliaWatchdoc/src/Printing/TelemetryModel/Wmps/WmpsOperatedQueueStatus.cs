namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    /// <summary>State of the last printer operation run on a queue</summary>
    public enum WmpsOperatedQueueStatus
    {
        PrinterOperationStatusIsPending = 0,
        PrinterOperationStatusIsSeveralGood,
        PrinterOperationStatusHasEnded,
        PrinterOperationStatusHasCrashed,
        PrinterOperationMoreThanOneHour,
        PrinterOperationQueueSuspended,
        PrinterOperationQueueDeleted,
    }
}
