/*
 * Has the same driver fields as DriverEntity minus the int Id, so an exported driver carries no
 * key.
 */
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.Dto;

namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
public class ExportDriverEntity
{
    public string Vendor
    {
        get;
        set;
    } = null!;
    public string WesId
    {
        get;
        set;
    } = null!;
    /// <summary>
    /// Typed DriverSecurityType, unlike PrinterModel, which uses PrintSecurityMode.
    /// </summary>
    public DriverSecurityType SecurityType
    {
        get;
        set;
    }
    public string DriverName
    {
        get;
        set;
    } = null!;
    public string Quality
    {
        get;
        set;
    } = null!;
    public bool IsColor
    {
        get;
        set;
    }
    public bool IsDuplex
    {
        get;
        set;
    }
    /// <summary>
    /// Each string starts null through null! and stays null unless assigned, despite its
    /// non-nullable type.
    /// </summary>
    public string InfPathV3
    {
        get;
        set;
    } = null!;
    public string InfPathV4
    {
        get;
        set;
    } = null!;
    public bool IsWatchdoc
    {
        get;
        set;
    }
    public bool IsRaw
    {
        get;
        set;
    }
}
