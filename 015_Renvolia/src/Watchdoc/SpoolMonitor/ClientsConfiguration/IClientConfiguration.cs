#pragma warning disable 1591

namespace Renvolia.Watchdoc.SpoolMonitor.ClientsConfiguration
{
    /// <summary>
    /// Settings of one kind of print client, as the manager lists them.
    /// </summary>
    public interface IClientConfiguration : Renvolia.Watchdoc.HAL.IReplicableItem
    {
    }
}
