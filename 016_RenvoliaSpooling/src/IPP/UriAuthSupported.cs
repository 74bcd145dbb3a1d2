/*
 * The default value, zero, is Digest; None is 1, not 0.
 */
namespace Renvolia.Spooling.IPP
{
    public enum UriAuthSupported
    {
        Digest = 0,
        Certificate = 2,
        Basic = 3,
        None = 1,
        RequestingUserName = 4
    }
}
