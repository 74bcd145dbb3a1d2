/*
 * Media size units; Unknown is 0, and the others equal SupplyUnit's 3 and 4.
 */
namespace AgentAndBackendCommons.Shared.Enums
{
    public enum PrtMediaUnitTc : int
    {
        Unknown = 0,

        TenThousandthsOfInches = 3,

        Micrometers = 4,
    }
}
