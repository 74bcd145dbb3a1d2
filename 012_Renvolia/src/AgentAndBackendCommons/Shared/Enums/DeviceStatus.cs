/*
 * Device status codes with explicit values; 2 is skipped, so a cast 2 has no name.
 */
namespace AgentAndBackendCommons.Shared.Enums
{
    public enum DeviceStatus : int
    {
        Unknown = 0,

        Offline = 1,

        Ready = 3,

        Processing = 4,

        Error = 5,

        Unreachable = 6,

        WarmingUp = 7,

        PowerSave = 8
    }
}
