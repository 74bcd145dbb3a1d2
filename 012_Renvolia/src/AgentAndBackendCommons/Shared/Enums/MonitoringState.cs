/*
 * Monitoring states; Active is 0, so an unset value reads as Active.
 */
namespace AgentAndBackendCommons.Shared.Enums
{
    public enum MonitoringState : int
    {
        Active = 0,
        Pause = 1,
        Stop = 2,
    }
}
