namespace Renvolia.Watchdoc.SpoolMonitor.Language.Analysis
{
}
