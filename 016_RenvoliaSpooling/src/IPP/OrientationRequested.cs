/*
 * Page orientations are numbered 3 to 6, so a zero value matches no member.
 */
namespace Renvolia.Spooling.IPP
{
    public enum OrientationRequested
    {
        Portrait = 3,
        Landscape = 4,
        ReverseLandscape = 5,
        ReversePortrait = 6
    }
}
