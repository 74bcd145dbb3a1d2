/*
 * Tray states, contiguous from 0 to 12; Unknown 0 is the default and Ok is 1, with fill levels 5
 * to 8 and physical states 9 to 12.
 */
namespace AgentAndBackendCommons.Shared.Trays
{
    public enum TrayStatus : int
    {
        Unknown = 0,

        Ok = 1,

        Warning = 2,

        Error = 3,

        Fatal = 4,

        Full = 5,

        Empty = 6,

        AlmostFull = 7,

        AlmostEmpty = 8,

        Open = 9,

        Closed = 10,

        Jammed = 11,

        Missing = 12
    }
}
