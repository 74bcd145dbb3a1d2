/*
 * Paper levels; Unknown 0 is the default, then LowPaper 1, NoPaper 2.
 */
namespace AgentAndBackendCommons.Shared.Enums
{
    public enum PaperState : int
    {
        Unknown = 0,

        LowPaper = 1,

        NoPaper = 2
    }
}
