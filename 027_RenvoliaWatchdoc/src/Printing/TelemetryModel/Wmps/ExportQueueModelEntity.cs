/*
 * Flat row linking a driver name and vendor to a model name, with duplex and colour capability and
 * a default flag.
 */
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.Dto;

namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
public class ExportQueueModelEntity
{
    public string DriverName
    {
        get;
        set;
    } = null!;
    public string Vendor
    {
        get;
        set;
    } = null!;
    public string ModelName
    {
        get;
        set;
    } = null!;
    public bool CanDuplex
    {
        get;
        set;
    }
    public bool CanColor
    {
        get;
        set;
    }
    /// <summary>
    /// Each row has its own default flag, and nothing here limits how many rows for one driver set
    /// it.
    /// </summary>
    public bool IsDefault
    {
        get;
        set;
    }
}
