namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    /// <summary>Progress of one item (driver, printer or template) of an operation</summary>
    public enum ItemProgress
    {
        Unknown = 0,
        Waiting,
        Success,
        Failed,
        Processing,
        Warning,
        PartialSuccess,
        Added,
        Deleted,
    }
}
