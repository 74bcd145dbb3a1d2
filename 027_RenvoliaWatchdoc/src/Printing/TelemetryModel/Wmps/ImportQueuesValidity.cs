using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps.Dto;

namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
public class ImportQueuesValidity
{
    public List<CreateQueueRequestImport> ToCreate
    {
        get;
        set;
    } = null!;
    /// <summary>
    /// Each update pairs the imported request (actual) with the existing queue it replaces (original).
    /// </summary>
    public List<(CreateQueueRequestImport actual, CreateQueueRequestImport original)> ToUpdate
    {
        get;
        set;
    } = null!;
    public List<ExportQueueEntityValidity> Invalids
    {
        get;
        set;
    } = null!;
}
