namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    /// <summary>Security type of a printer driver, stored as its number in the drvSECURITYTYPE column</summary>
    public enum DriverSecurityType
    {
    }
}
