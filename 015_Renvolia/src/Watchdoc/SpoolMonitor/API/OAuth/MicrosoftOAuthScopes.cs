/*
 * Constant Microsoft OAuth scope names: offline access, reading the user, and reading basic data
 * of all users.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.API.OAuth
{
    public class MicrosoftOAuthScopes
    {
        public const string SCOPE_OFFLINE_ACCESS = "offline_access";
        public const string SCOPE_USER_R = "User.Read";
        public const string SCOPE_USER_READBASIC_ALL = "User.ReadBasic.All";
    }
}
