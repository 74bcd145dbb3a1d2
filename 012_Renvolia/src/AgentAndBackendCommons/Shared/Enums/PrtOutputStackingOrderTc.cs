/*
 * Stacking order; Unknown is 2, so the default 0 has no name.
 */
namespace AgentAndBackendCommons.Shared.Enums
{
    public enum PrtOutputStackingOrderTc : int
    {
        Unknown = 2,

        FirstToLast = 3,
        
        LastToFirst = 4
    }
}
