/*
 * Wraps one value with an IsValid flag and an optional error reason.
 */
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.Dto;

namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
public class ExportQueuePropertyValidity<T>
{
    public T Value
    {
        get;
        set;
    } = default!;

    public bool IsValid
    {
        get;
        set;
    }

    /// <summary>
    /// Null unless set. IsValid and Reason are independent, so readers should test IsValid rather
    /// than Reason.
    /// </summary>
    public ParseQueueError? Reason
    {
        get;
        set;
    } = null;
}
