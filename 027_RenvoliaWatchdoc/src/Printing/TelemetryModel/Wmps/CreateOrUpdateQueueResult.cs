/*
 * Counters for planned and completed creations and updates, with a queue variant that adds a Guid
 * for a parent operation.
 */
namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
/// <summary>
/// The four counters are independent, and nothing here keeps Created at or below ToCreate.
/// </summary>
public class CreateOrUpdateResult
{
    public int ToCreate
    {
        get;
        set;
    }
    public int Created
    {
        get;
        set;
    }
    public int ToUpdate
    {
        get;
        set;
    }
    public int Updated
    {
        get;
        set;
    }
}
public class CreateOrUpdateQueueResult : CreateOrUpdateResult
{
    public Guid MotherOperationId
    {
        get;
        set;
    }
}
