/*
 * Item with its instance type held as a plain string, not as a WesInstanceType.
 */
namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    public class WesLight : Item
    {
        public string WesInstanceType { get; set; }
    }
}
