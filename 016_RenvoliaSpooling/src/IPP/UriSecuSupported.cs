/*
 * The default value, zero, is TLS; None is 1, not 0.
 */
namespace Renvolia.Spooling.IPP
{
    public enum UriSecuSupported
    {
        TLS = 0,
        SSL3 = 2,
        None = 1
    }
}
