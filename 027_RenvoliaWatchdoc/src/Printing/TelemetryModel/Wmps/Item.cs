/*
 * Generic entry with an id, a name and a description; WesLight extends it.
 */
namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    public class Item
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
