namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    /// <summary>Security of a printer's print channel</summary>
    public enum PrintSecurityMode
    {
        /// <summary>Jobs are printed with no security</summary>
        OPEN = 0,
    }
}
