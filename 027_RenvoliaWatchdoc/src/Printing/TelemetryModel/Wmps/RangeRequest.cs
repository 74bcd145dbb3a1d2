/*
 * Address range string tied to a geo site id; it has the same shape as Range.
 */
namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    public class RangeRequest
    {
        public string IpRange { get; set; }
        public string GeoSiteId { get; set; }
    }
}
