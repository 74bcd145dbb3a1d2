/*
 * Input tray states; Unknown is 0, so it is the default value.
 */
namespace AgentAndBackendCommons.Shared.Enums
{
    public enum InputTrayState : int
    {
        Unknown = 0,

        InputTrayEmpty = 1,

        InputTrayMissing = 2,
    }
}
