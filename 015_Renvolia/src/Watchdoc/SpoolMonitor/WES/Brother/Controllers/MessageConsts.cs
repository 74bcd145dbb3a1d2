// ReSharper disable IdentifierTypo
// ReSharper disable once IdentifierTypo
// ReSharper disable StringLiteralTypo
// ReSharper disable InconsistentNaming

namespace Renvolia.Watchdoc.SpoolMonitor.WES.Brother.Controllers
{
    /// <summary>
    /// Fixed identifiers for the panel's card, login (PUK, login, PIN, password) and job screens.
    /// These are mutable static fields, so an assignment anywhere changes them for every caller.
    /// </summary>
    public static class MessageConsts
    {

        public static string CardId = "CardID";
        public static string LoginPukId = "LoginPuk";
        public static string LoginLoginId = "LoginLogin";
        public static string LoginPinId = "LoginPin";
        public static string LoginPasswordId = "LoginPassword";
        public static string JobsScr = "JobsScreen";
        public static string SelectJobScr = "SelectJobScreen";
    }
}
