/*
 * Full settings of one printer as flat settable properties: its network identity, the server it
 * sits on with that server's REST API URL, model and driver ids with INF paths, print defaults as
 * strings, Watchdoc options and a security mode.
 */
namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
public class PrinterModel
{
    public string Id
    {
        get;
        set;
    } = null!;

    /// <summary>
    /// May be null, and IsStoredInWmpsTable below is a separate flag that this id does not drive.
    /// </summary>
    public string? WatchdocQueueId
    {
        get;
        set;
    }
    public bool IsStoredInWmpsTable
    {
        get;
        set;
    }
 
    public string Fqdn
    {
        get;
        set;
    } = null!;

    public string ServerId
    {
        get;
        set;
    } = null!;
   
    public string? ServerName
    {
        get;
        set;
    }

    public string MasterFqdn
    {
        get;
        set;
    } = null!;
   
    public string ServerRestApiURL
    {
        get;
        set;
    } = null!;

    /// <summary>
    /// Nullable companion to the required ServerRestApiURL. Nothing ties the two values together,
    /// and this one may be absent.
    /// </summary>
    public string? OriginalServerRestApiUrl
    {
        get;
        set;
    }
   
    public string ServerFqdn
    {
        get;
        set;
    } = null!;

    /// <summary>
    /// ModelId and DriverId are ints, while DriverName and the INF paths beside them are nullable
    /// strings.
    /// </summary>
    public int ModelId
    {
        get;
        set;
    }
    public string? Location
    {
        get;
        set;
    }
   
    public int DriverId
    {
        get;
        set;
    }

    public string? DriverName
    {
        get;
        set;
    }

    public string? DriverInfPathV3
    {
        get;
        set;
    }

    public string? DriverInfPathV4
    {
        get;
        set;
    }
   
    public string Comment
    {
        get;
        set;
    } = null!;

    /// <summary>
    /// These print settings are plain strings, the same type as the values in
    /// DriverAvailableValuesModel lists.
    /// </summary>
    public string PrintMode
    {
        get;
        set;
    } = null!;

    public string PrintQuality
    {
        get;
        set;
    } = null!;

    public string ColorType
    {
        get;
        set;
    } = null!;

    public string DuplexMode
    {
        get;
        set;
    } = null!;

    public string WatchdocAuthentication
    {
        get;
        set;
    } = null!;

    public bool WatchdocAccountingEnabled
    {
        get;
        set;
    }

    public bool CardEnabled
    {
        get;
        set;
    }
    public string Name
    {
        get;
        set;
    } = null!;

    public string? QueueName
    {
        get;
        set;
    }

    /// <summary>
    /// Typed PrintSecurityMode, not the DriverSecurityType used by the driver entities.
    /// </summary>
    public PrintSecurityMode SecurityType
    {
        get;
        set;
    }
}
