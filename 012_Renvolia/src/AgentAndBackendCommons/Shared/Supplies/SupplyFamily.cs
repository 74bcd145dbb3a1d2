/*
 * Supply families, contiguous from 0 to 6; Unknown 0 is the default.
 */
namespace AgentAndBackendCommons.Shared.Supplies
{
    public enum SupplyFamily : int
    {
        Unknown = 0,

        Other = 1,

        Marker = 2,

        Opc = 3,

        Developer = 4,

        Waste = 5,

        Maintenance = 6
    }
}
