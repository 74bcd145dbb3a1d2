/*
 * Toner levels; Unknown 0 is the default, then LowToner 1, NoToner 2.
 */
namespace AgentAndBackendCommons.Shared.Enums
{
    public enum TonerState : int
    {
        Unknown = 0,

        LowToner = 1,

        NoToner = 2
    }
}
