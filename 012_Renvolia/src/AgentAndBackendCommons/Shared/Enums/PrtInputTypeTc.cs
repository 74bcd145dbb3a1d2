/*
 * Input feed types, contiguous from 1 to 7; 3 to 5 are sheet-fed, 6 and 7 continuous.
 */
namespace AgentAndBackendCommons.Shared.Enums
{
    public enum PrtInputTypeTc : int
    {
        Other = 1,

        Unknown = 2,

        SheetFeedAutoRemovableTray = 3,

        SheetFeedAutoNonRemovableTray = 4,

        SheetFeedManual = 5,

        ContinuousRoll = 6,

        ContinuousFanFold = 7
    }
}
