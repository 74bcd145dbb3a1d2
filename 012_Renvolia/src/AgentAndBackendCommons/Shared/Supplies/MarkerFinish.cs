/*
 * Marker finishes; Standard is 0, so an unset value reads as Standard.
 */
namespace AgentAndBackendCommons.Shared.Supplies
{
    public enum MarkerFinish : int
    {
        Standard = 0,

        Other = 1,

        Glossy = 2,

        Matte = 3
    }
}
