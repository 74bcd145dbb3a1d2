/*
 * Named action outcome with a status and a message key; Info and Success statuses both count as
 * success.
 */
using Renvolia.WES;

namespace Renvolia.WES.OpenPlatform
{
    public struct ActionResult
    {
        public string Name;
        public ActionStatus Status;
        public string MessageKey;

        public bool Success
        {
            get { return Status == ActionStatus.Info || Status == ActionStatus.Success; }
        }
    }
}
