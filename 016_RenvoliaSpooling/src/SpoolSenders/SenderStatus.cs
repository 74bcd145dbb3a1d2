/*
 * There are no explicit values, so Initializing is 0 and the default, Ready is 1 and ConfigError
 * is 2.
 */
namespace Renvolia.Spooling.SpoolSenders
{
    public enum SenderStatus
    {
        Initializing,
        Ready,
        ConfigError,

    }
}
