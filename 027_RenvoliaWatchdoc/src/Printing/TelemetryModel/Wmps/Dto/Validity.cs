namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.Dto
{
    /// <summary>Result of checking a printer's address (FQDN)</summary>
    public enum Validity
    {
        Invalid = 0,
        Valid,
        ValidButNotPingable,
        Ok,
        KoOnCurrentOperation,
    }
}
