/*
 * Lists the available servers and update folders alongside the selected update and servers, plus
 * error messages.
 */
namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
public class PropagateUpdateViewModel
{
    public List<string> Errors
    {
        get;
        set;
    } = null!;
    public List<WmpsServerModel> AvailableServers
    {
        get;
        set;
    } = null!;
    public List<UpdateFolder> AvailableUpdates
    {
        get;
        set;
    } = null!;
    /// <summary>
    /// The update is selected by a string, not by an UpdateFolder reference.
    /// </summary>
    public string SelectedUpdate
    {
        get;
        set;
    } = null!;
    public List<WmpsServerModel> SelectedServers
    {
        get;
        set;
    } = null!;
}
