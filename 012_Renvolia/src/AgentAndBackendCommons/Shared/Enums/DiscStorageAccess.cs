/*
 * Disc access modes; no member is 0, so default(DiscStorageAccess) has no name.
 */
namespace AgentAndBackendCommons.Shared.Enums
{
    public enum DiscStorageAccess : int
    {
        ReadWrite = 1,

        ReadOnly = 2
    }
}
