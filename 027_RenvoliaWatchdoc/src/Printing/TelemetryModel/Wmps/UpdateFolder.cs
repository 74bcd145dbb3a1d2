/*
 * Three names: a folder, a package and an ini file.
 */
namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
public class UpdateFolder
{
    public string FolderName
    {
        get;
        set;
    } = null!;
    public string PackageName
    {
        get;
        set;
    } = null!;
    public string IniName
    {
        get;
        set;
    } = null!;
}
