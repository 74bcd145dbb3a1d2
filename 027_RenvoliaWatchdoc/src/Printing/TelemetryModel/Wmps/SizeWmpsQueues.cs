/*
 * Four int counts of queues: creating, failed, timed out and total. Nothing here ties the total to
 * the other three.
 */
namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
public class SizeWmpsQueues
{
    public int sizeWmpsQueuesCreating
    {
        get;
        set;
    }
    public int sizeWmpsQueuesFailed
    {
        get;
        set;
    }
    public int sizeWmpsQueuesTimeout
    {
        get;
        set;
    }
    public int sizeWmpsQueuesTotal
    {
        get;
        set;
    }
}
