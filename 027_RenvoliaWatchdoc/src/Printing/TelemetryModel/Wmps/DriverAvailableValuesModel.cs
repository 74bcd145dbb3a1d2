/*
 * Groups the selectable options for five driver settings as lists of string values, plus one flag
 * for Watchdoc by default.
 */
namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
public class DriverAvailableValuesModel
{
    /// <summary>
    /// Each list starts null through null! and must be assigned before use. Every entry carries its
    /// own IsDefault flag, and nothing here ensures exactly one per list.
    /// </summary>
    public List<AvailableValueModel<string>> ColorTypes
    {
        get;
        set;
    } = null!;

    public List<AvailableValueModel<string>> DuplexModes
    {
        get;
        set;
    } = null!;

    public List<AvailableValueModel<string>> PrintModes
    {
        get;
        set;
    } = null!;

    public List<AvailableValueModel<string>> PrintQualities
    {
        get;
        set;
    } = null!;

    public List<AvailableValueModel<string>> WatchdocAuthentications
    {
        get;
        set;
    } = null!;

    public bool IsWatchdocByDefault
    {
        get;
        set;
    }
}
