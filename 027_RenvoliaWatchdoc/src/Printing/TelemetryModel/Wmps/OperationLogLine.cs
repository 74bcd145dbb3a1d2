/*
 * One log message tied to an operation by its Guid, with an int key, a timestamp, a message type
 * id and a source.
 */
namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
public class OperationLogLine
{
    public int Id
    {
        get;
        set;
    }
    public Guid OperationId
    {
        get;
        set;
    }
    public DateTime Date
    {
        get;
        set;
    }
    public int MessageTypeId
    {
        get;
        set;
    }
    public string Message
    {
        get;
        set;
    } = null!;
    public string Source
    {
        get;
        set;
    } = null!;
}
