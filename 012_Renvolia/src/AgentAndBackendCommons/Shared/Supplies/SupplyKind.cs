/*
 * Supply kinds; 2 is skipped, Consumed is 3 and Filled is 4.
 */
namespace AgentAndBackendCommons.Shared.Supplies
{
    public enum SupplyKind : int
    {
        Unknown = 0,

        Other = 1,

        Consumed = 3,

        Filled = 4
    }
}
