/*
 * Summary of one printer with string identifiers, descriptive text and a HALDeviceStatus. Required
 * strings start null through null!, and optional ones are nullable.
 */
using Renvolia.Watchdoc.HAL;

namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
public class PrinterInfos
{
    public string Id
    {
        get;
        set;
    } = null!;
    public string ServerId
    {
        get;
        set;
    } = null!;
    /// <summary>
    /// Name and IpAddress are both nullable, so a printer may appear with neither.
    /// </summary>
    public string? Name
    {
        get;
        set;
    }
    public string? IpAddress
    {
        get;
        set;
    }
    public string Brand
    {
        get;
        set;
    } = null!;
    public string Model
    {
        get;
        set;
    } = null!;
    public string Driver
    {
        get;
        set;
    } = null!;
    public HALDeviceStatus Status
    {
        get;
        set;
    }
    public string? Location
    {
        get;
        set;
    }
    public string? GeoSite
    {
        get;
        set;
    }
    public string? Description
    {
        get;
        set;
    }
}
