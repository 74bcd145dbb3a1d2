/*
 * Refers to a driver by id, name and version; each property is null until set.
 */
namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    public sealed record DriverLite
    {
        public string Id { get; set; } = null!;

        public string DriverName { get; set; } = null!;

        public string DriverVersion { get; set; } = null!;
    }
}
