/*
 * Output bin types, contiguous from 1 to 7; ContinuousFanFold is 7, as in PrtInputTypeTc.
 */
namespace AgentAndBackendCommons.Shared.Enums
{
    public enum PrtOutputTypeTc : int
    {
        Other = 1,

        Unknown = 2,

        RemovableBin = 3,

        UnRemovableBin = 4,

        ContinuousRollDevice = 5,

        MailBox = 6,

        ContinuousFanFold = 7
    }
}
