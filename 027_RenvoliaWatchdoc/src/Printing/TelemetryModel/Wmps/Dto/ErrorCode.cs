namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.Dto
{
    /// <summary>Why a printer's address (FQDN) is refused</summary>
    public enum ErrorCode
    {
        NoError = 0,
        PingNotOk,
        DuplicatedPrinterOperationFqdn,
        Ipv4NotFound,
    }
}
