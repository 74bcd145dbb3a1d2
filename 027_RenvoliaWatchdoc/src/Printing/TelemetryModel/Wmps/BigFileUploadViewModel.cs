/*
 * Carries one chunk of a file upload: the bytes, their part number and size, whether this is the
 * last chunk, and the target directory, file name and hashes.
 */
namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
public class BigFileUploadViewModel
{
    public string Id
    {
        get;
        set;
    } = null!;
    public byte[] UploadPart
    {
        get;
        set;
    } = null!;
    public int Part
    {
        get;
        set;
    }
    public int Size
    {
        get;
        set;
    }
    public bool IsLast
    {
        get;
        set;
    }
    public string Directory
    {
        get;
        set;
    } = null!;
    public string FileName
    {
        get;
        set;
    } = null!;
    public string Hash
    {
        get;
        set;
    } = null!;
    /// <summary>
    /// This is a long, unlike the int Size of one part, so the whole file may pass int.MaxValue
    /// bytes even when every part fits an int.
    /// </summary>
    public long TotalSize
    {
        get;
        set;
    }
    public string TotalHash
    {
        get;
        set;
    } = null!;
}
