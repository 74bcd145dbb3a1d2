/*
 * Driver option with a string value, a default flag and an added secure flag.
 */
namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
public class DriverModel : AvailableValueModel<string>
{
    public bool IsSecure
    {
        get;
        set;
    }
}
