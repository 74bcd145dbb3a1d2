/*
 * Cover states; 2 is skipped, and values 3 to 6 equal PrtAlertCodeTc's cover and interlock codes.
 */
namespace AgentAndBackendCommons.Shared.Enums
{
    public enum PrtCoverStatusTc : int
    {
        Other = 1,

        CoverOpen = 3,

        CoverClosed = 4,

        InterlockOpen = 5,

        InterlockClosed = 6
    }
}
