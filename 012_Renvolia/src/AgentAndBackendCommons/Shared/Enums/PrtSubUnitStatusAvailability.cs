/*
 * Availability states numbered 0 to 6; Idle is 0, so an unset value reads as Idle.
 */
namespace AgentAndBackendCommons.Shared.Enums
{
    public enum PrtSubUnitStatusAvailability : int
    {
        Idle = 0,

        Unavailable = 1,

        StandBy = 2,

        Broken = 3,

        Active = 4,

        Unknown = 5,

        Busy = 6
    }
}
