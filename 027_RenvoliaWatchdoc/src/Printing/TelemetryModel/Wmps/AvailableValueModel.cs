/*
 * Holds a generic value with a string Id and a flag marking it as the default choice.
 */
namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
public class AvailableValueModel<T>
{
    public string Id
    {
        get;
        set;
    } = null!;

    public T Value
    {
        get;
        set;
    } = default!;

    public bool IsDefault
    {
        get;
        set;
    }
}
