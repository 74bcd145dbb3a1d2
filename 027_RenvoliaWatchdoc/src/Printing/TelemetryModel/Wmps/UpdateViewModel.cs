/*
 * Carries an update package and an ini file as raw bytes with their names, the target directory, a
 * CSRF token and error messages.
 */
namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
public class UpdateViewModel
{
    public List<string> Errors
    {
        get;
        set;
    } = null!;
    public byte[] UpdatePackage
    {
        get;
        set;
    } = null!;
    /// <summary>
    /// String id held beside the raw package bytes. Both start null through null! until assigned.
    /// </summary>
    public string UpdatePackageUploadId
    {
        get;
        set;
    } = null!;
    public byte[] IniFile
    {
        get;
        set;
    } = null!;
    public string PackageName
    {
        get;
        set;
    } = null!;
    public string IniFileName
    {
        get;
        set;
    } = null!;
    public string Directory
    {
        get;
        set;
    } = null!;
    public string CsrfToken
    {
        get;
        set;
    } = null!;
}
