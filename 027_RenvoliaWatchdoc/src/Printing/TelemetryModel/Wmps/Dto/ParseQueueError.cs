namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.Dto
{
    /// <summary>Why an imported queue line is refused</summary>
    public enum ParseQueueError
    {
        ContainsDuplicateInsideInput = 1,
        DoesNotReferenceSite,
        SiteDoesNotExists,
        SiteDoesNotAllowDevices,
        GroupInexistant,
        PoolInexistant,
        WesDoesNotExists,
    }
}
