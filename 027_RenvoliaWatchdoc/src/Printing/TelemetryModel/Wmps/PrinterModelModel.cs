/*
 * Links a model name to a driver through int ids, with a default flag.
 */
namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
public class PrinterModelModel
{
    public int Id
    {
        get;
        set;
    }

    public int DriverId
    {
        get;
        set;
    }

    public bool IsDefault
    {
        get;
        set;
    }

    public string Model
    {
        get;
        set;
    } = null!;
}
