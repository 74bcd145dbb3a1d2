/*
 * Carries a driver's name and version, a model name and its config file, with a one-line string
 * form.
 */
namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    public sealed record ModelInfos
    {
        public string DriverName { get; set; }

        public string DriverVersion { get; set; }

        public string ModelName { get; set; }

        public string ConfigFile { get; set; }

        /// <summary>
        /// Null properties print as empty quotes.
        /// </summary>
        public override string ToString() =>
            $"ModelInfo(DriverName='{DriverName}', DriverVersion='{DriverVersion}', ModelName='{ModelName}';ConfigFile='{ConfigFile}')"
        ;
    }
}
