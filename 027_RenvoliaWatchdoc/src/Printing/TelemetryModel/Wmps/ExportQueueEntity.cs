/*
 * Flat, mostly string row describing one print queue for export. Required strings start null
 * through null!, and optional ones are nullable and may stay null.
 */
namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
public class ExportQueueEntity
{
    public string Name
    {
        get;
        set;
    } = null!;

    /// <summary>
    /// This is named Address here but Fqdn in ExportQueueEntityValidity. Every other property name
    /// matches between the two classes.
    /// </summary>
    public string Address
    {
        get;
        set;
    } = null!;

    public string? ServerId
    {
        get;
        set;
    }

    public bool DisableTransfert
    {
        get;
        set;
    }

    public string ModelName
    {
        get;
        set;
    } = null!;

    public string DriverName
    {
        get;
        set;
    } = null!;

    /// <summary>
    /// Nullable here, while the matching entry in ExportQueueEntityValidity is typed string, not
    /// string?.
    /// </summary>
    public string? DriverVersion
    {
        get;
        set;
    }

    public string? Location
    {
        get;
        set;
    }

    public string? CustomLocation
    {
        get;
        set;
    }

    public bool IsShared
    {
        get;
        set;
    }

    public bool IsPublished
    {
        get;
        set;
    }

    public string? Pool
    {
        get;
        set;
    }

    public string? Group
    {
        get;
        set;
    }
    
    public string? ConfigDat
    {
        get;
        set;
    }
    
    public string? Wes
    {
        get;
        set;
    }
    
    public bool DisableWesPush
    {
        get;
        set;
    }
    
    /// <summary>
    /// Tags is one string here, whereas ModelConfig holds tags as a list.
    /// </summary>
    public string? Tags
    {
        get;
        set;
    }
}
