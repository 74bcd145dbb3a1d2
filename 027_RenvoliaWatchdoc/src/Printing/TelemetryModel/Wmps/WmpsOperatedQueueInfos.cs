/*
 * Snapshot of a queue under an operation: its WMPS status, optional WMPS and Watchdoc queue ids,
 * printer details, and the operation's Guid, step, status, begin and end dates and user.
 */
using Renvolia.Watchdoc.HAL;

namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
public class WmpsOperatedQueueInfos
{
    public WmpsOperatedQueueInfos()
    {
    }
   
    public WmpsOperatedQueueStatus WmpsOperatedQueueStatus
    {
        get;
        set;
    }

    /// <summary>
    /// Both queue ids are nullable, so either may be absent.
    /// </summary>
    public string? WmpsQueueId
    {
        get;
        set;
    }
    public string? WdQueueId
    {
        get;
        set;
    }
    public int QueueStatusId
    {
        get;
        set;
    }

    public string ServerFqdn
    {
        get;
        set;
    } = null!;

    public string IpAddress
    {
        get;
        set;
    } = null!;

    public string Name
    {
        get;
        set;
    } = null!;

    public string ModelName
    {
        get;
        set;
    } = null!;

    public string Comment
    {
        get;
        set;
    } = null!;

    public string Location
    {
        get;
        set;
    } = null!;

    public bool IsDuplex
    {
        get;
        set;
    }

    public bool IsColor
    {
        get;
        set;
    }

    public string VendorId
    {
        get;
        set;
    } = null!;

    /// <summary>
    /// The operation fields are non-nullable, so an unset OperationId is Guid.Empty and unset dates
    /// are DateTime.MinValue.
    /// </summary>
    public Guid OperationId {
        get;
        set;
    }

    public int OperationStepId
    {
        get;
        set;
    }

    public int OperationStatusId
    {
        get;
        set;
    }

    public DateTime OperationBeginDate
    {
        get;
        set;
    }

    /// <summary>
    /// Not nullable, so an unfinished operation cannot mark its end date as null here.
    /// </summary>
    public DateTime OperationEndDate
    {
        get;
        set;
    }

    public string OperationUser
    {
        get;
        set;
    } = null!;
}
