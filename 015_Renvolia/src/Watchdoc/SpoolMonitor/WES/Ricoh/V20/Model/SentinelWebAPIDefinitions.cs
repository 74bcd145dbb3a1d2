namespace Renvolia.Watchdoc.SpoolMonitor.WES.Ricoh.V20.Model
{
}
