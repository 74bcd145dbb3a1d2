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
    /// Each update pairs two requests. The tuple elements have no names, so only their order tells
    /// them apart.
    /// </summary>
    public List<(CreateQueueRequestImport, CreateQueueRequestImport)> ToUpdate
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
