/*
 * Page-side layouts; zero, the default, is HeadToToe.
 */
namespace Renvolia.Spooling.IPP
{
    public enum Sides
    {
        HeadToToe = 0,
        Duplex = 1,
        Tmple = 2,
        OneSided = 3,
        HeadToHead = 4,
        TwoSidedShortEdge = 5,
        TwoSidedLongEdge = 6
    }
}
