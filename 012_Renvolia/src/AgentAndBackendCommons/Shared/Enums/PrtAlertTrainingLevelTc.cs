/*
 * Training levels numbered contiguously from 1 to 7; 0 is not a member.
 */
namespace AgentAndBackendCommons.Shared.Enums
{
    public enum PrtAlertTrainingLevelTc : int
    {
        Other = 1,

        Unknown = 2,

        Untrained = 3,

        Trained = 4,

        FieldService = 5,

        Management = 6,

        NoInterventionRequired = 7
    }
}
