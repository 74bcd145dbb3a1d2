/*
 * Overall printer status codes, numbered contiguously from 0 to 11 with no gaps; Unknown is 0 and
 * is therefore the value of an unset field.
 */
namespace AgentAndBackendCommons.Shared.Enums
{
    public enum OverallPrinterStatus : int
    {
        Unknown = 0,

        NonCriticalAlertActive = 1,
        
        CriticalAlertActive = 2,
        
        Unavailable = 3,
        
        MovingOnLine = 4,
        
        MovingOffLine = 5,
        
        Offline = 6,
        
        Standby = 7,
        
        Available = 8,
        
        Idle = 9,
        
        Active = 10,
        
        Busy = 11,
    }
}
