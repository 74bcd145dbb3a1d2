using Renvolia.Watchdoc.HAL;

namespace Renvolia.Watchdoc.SpoolMonitor;

public partial class WatchdocContext : IWatchdocContext
{
}
