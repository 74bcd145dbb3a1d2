/*
 * Supply levels; VeryLow is 3 and Low is 2, so numeric order does not put VeryLow between Empty
 * and Low.
 */
namespace AgentAndBackendCommons.Shared.Supplies
{
    public enum SupplyState : int
    {
        Unknown = 0,

        Empty = 1,

        Low = 2,

        VeryLow = 3,

        Ok = 4
    }
}
