/*
 * Job options a PrintAPI client can attach to a print job, as JSON. Every field is a string or
 * nullable, so omitted options stay null.
 */
using Renvolia.Serialization.Json;
using Renvolia;
using Renvolia.FinishingEdition;

namespace Renvolia.Watchdoc.SpoolMonitor.API
{
    public class PrintAPIJobTicket
    {
        [JsonProperty("mediaSize")]
        public string MediaSize { get; set; }

        [JsonProperty("inputTray")]
        public string InputTray { get; set; }

        [JsonProperty("plexingMode")]
        public PlexingMode? PlexingMode { get; set; }

        [JsonProperty("colorMode")]
        public ColorMode? ColorMode { get; set; }

        [JsonProperty("copies")]
        public int? Copies { get; set; }
    }
}
