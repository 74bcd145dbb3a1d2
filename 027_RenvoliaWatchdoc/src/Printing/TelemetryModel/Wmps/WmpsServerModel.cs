/*
 * Identifies a server by id, name and REST API URL, with an optional FQDN and geosite and a
 * WatchdocServerType.
 */
using Renvolia.Watchdoc.HAL;

namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
public class WmpsServerModel
{
    public string Id
    {
        get;
        set;
    } = null!;
    public string Name
    {
        get;
        set;
    } = null!;
    public string RestApiURL
    {
        get;
        set;
    } = null!;
    /// <summary>
    /// May be null here, while PrinterModel.ServerFqdn is required.
    /// </summary>
    public string? Fqdn
    {
        get;
        set;
    }

    public string? GeoSite
    {
        get;
        set;
    }

    public WatchdocServerType ServerType
    {
        get;
        set;
    }
}
