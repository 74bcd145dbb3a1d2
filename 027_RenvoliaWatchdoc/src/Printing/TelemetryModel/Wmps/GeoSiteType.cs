namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    /// <summary>
    /// Kind of a geosite, from the widest area to the narrowest. The order matters: a geosite whose
    /// type comes at or after Site allows devices and can be selected by users unless its
    /// configuration says otherwise.
    /// </summary>
    public enum GeoSiteType
    {
        Unknown = 0,
        Root,
        World,
        Cloud,
        CloudSubNet,
        WorldPart,
        Continent,
        Country,
        CountryPart,
        State,
        Region,
        City,
        CityPart,
        District,
        Campus,
        Site,
        SitePart,
        Building,
        /// <summary>Created on the fly for an id that the configuration does not hold</summary>
        Auto,
        /// <summary>Site of the intranet, never listed to the print clients</summary>
        Intranet,
        /// <summary>Used by PrinterQueue.Identity</summary>
        Company,
        /// <summary>Used by PrinterQueue.Monitoring</summary>
        POD,
    }
}
