/*
 * Describes one print queue to create or lightly modify: printer address and model, target server,
 * naming, placement, pool and group, Wes, sharing, spool protocol and device details. Nullable
 * booleans and Seed let a request leave a value unset instead of forcing false or zero. ToString
 * gives a one-line trace of selected fields for logs.
 */
using Renvolia.Watchdoc.Telemetry.Models;

namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    public class CreateQueueRequest
    {
        // CreateQueueRequest
        public string Id { get; set; }
        public string Ip { get; set; }
        public string Model { get; set; }
        public string ConfigFile { get; set; }
        public string ServerId { get; set; }
        /// <summary>
        /// Nullable so that "no seed" differs from 0; ToString prints nothing between the quotes
        /// when it is null.
        /// </summary>
        public int? Seed { get; set; }
        public string PrinterName { get; set; }
        public bool IsNameWithNumberSuffix { get; set; }
        public string Location { get; set; }
        public string WindowsLocation { get; set; }
        public string Pool { get; set; }
        public string Group { get; set; }
        public Renvolia.Watchdoc.HAL.InstanceType? InstanceType { get; set; }
        public string WesId { get; set; }
        public bool DisableWesPush { get; set; }
        public bool IsShared { get; set; }
        public bool IsPublished { get; set; }
        public string[] Tags { get; set; }
        public bool IsVirtual { get; set; }
        public PrintTestPageMode PrintTestPageMode { get; set; }
        public SendSpoolProtocol Protocol { get; set; }
        public string LprName { get; set; }
        public bool? IsColor { get; set; }
        public bool? IsDuplex { get; set; }
        public string DataType { get; set; }
        public bool? ClientSideRendering { get; set; }
        public string Comment { get; set; }
        public string Vendor { get; set; }
        public string ModelName { get; set; }
        public string SerialNumber { get; set; }
        public string MacAddress { get; set; }
        /// <summary>
        /// IsLightModification is a flag kept apart from the LightQueueModification object below;
        /// nothing here ties the two together.
        /// </summary>
        public bool IsLightModification { get; set; }
        public LightQueueModification LightQueueModification { get; set; }
        /// <summary>
        /// Prints only some fields and leaves out the config file, instance type and device detail
        /// fields, among others. Null strings and nullable booleans print as empty quotes. A null
        /// Tags array prints NULL ARRAY, while an empty array prints empty quotes. The last two
        /// fields use '=' rather than ':' as their separator.
        /// </summary>
        public override string ToString()
        {
            return $"CreateQueueRequest(Id:'{Id}';PrinterName:'{PrinterName}';Pool:'{Pool}';Group:'{Group}';WesId:'{WesId}';Location:'{Location}';WindowsLocation:'{WindowsLocation}';Protocol:{Protocol};IsColor:'{IsColor}';IsDuplex:'{IsDuplex}';IsShared:'{IsShared}';IsPublished:'{IsPublished}';IsVirtual:'{IsVirtual}';Tags:'{(Tags != null ? string.Join(";", Tags) : "NULL ARRAY")}';PrintTestPageMode:'{PrintTestPageMode}';Location:'{Location}';Ip:'{Ip}';Model:'{Model}';ServerId='{ServerId}';Seed='{Seed?.ToString()}')";
        }
    }
}
