namespace Renvolia.Monitoring.Reporting
{
}
