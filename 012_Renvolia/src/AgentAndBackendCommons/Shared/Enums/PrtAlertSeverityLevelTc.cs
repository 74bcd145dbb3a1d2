/*
 * Alert severities; 2 is skipped and no member is 0.
 */
namespace AgentAndBackendCommons.Shared.Enums
{
    public enum PrtAlertSeverityLevelTc : int
    {
        Other = 1,

        Critical = 3,
        
        Warning = 4,

        WarningBinaryChangeEvent = 5,
    }
}
