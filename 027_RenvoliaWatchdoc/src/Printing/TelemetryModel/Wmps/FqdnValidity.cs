/*
 * Holds a validity verdict and error code for an FQDN, and pairs that result with a best geosite
 * string.
 */
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.Dto;

namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
public class FqdnValidityModel
{
    public Validity Validity
    {
        get;
        set;
    }
    public ErrorCode Code
    {
        get;
        set;
    }
}
public class FqdnValidityAndBestGeosite
{
    public FqdnValidityModel FqdnValidity
    {
        get;
        set;
    } = null!;
    /// <summary>
    /// Starts null through null! until assigned.
    /// </summary>
    public string BestGeosite
    {
        get;
        set;
    } = null!;
}
