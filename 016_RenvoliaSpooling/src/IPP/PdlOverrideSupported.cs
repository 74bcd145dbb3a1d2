/*
 * A two-valued setting whose default value, zero, is NotAttempted.
 */
namespace Renvolia.Spooling.IPP
{
    public enum PdlOverrideSupported
    {
        Attempted = 1,
        NotAttempted = 0
    }
}
