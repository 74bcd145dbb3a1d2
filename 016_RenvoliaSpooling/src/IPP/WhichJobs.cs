/*
 * Job filter; zero, the default, selects Completed.
 */
namespace Renvolia.Spooling.IPP
{
    public enum WhichJobs
    {
        Completed = 0,
        NotCompleted = 1
    }
}
