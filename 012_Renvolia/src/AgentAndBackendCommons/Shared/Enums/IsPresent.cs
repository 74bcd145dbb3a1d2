/*
 * Presence flag: On is 3 and Off is 4; 0, the default, means Unknown.
 */
namespace AgentAndBackendCommons.Shared.Enums
{
    public enum IsPresent : int
    {
        Unknown = 0,

        On = 3,

        Off = 4,
    }
}
