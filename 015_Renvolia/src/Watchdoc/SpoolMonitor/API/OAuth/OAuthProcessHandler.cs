/*
 * Declares an empty class with no members.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.API.OAuth
{
    public class OAuthProcessHandler
    {
    }
}
