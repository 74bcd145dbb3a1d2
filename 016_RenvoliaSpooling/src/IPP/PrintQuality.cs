/*
 * Quality levels are numbered 3 to 5, so a zero value matches no member.
 */
namespace Renvolia.Spooling.IPP
{
    public enum PrintQuality
    {
        Draft = 3,
        Normal = 4,
        Hight = 5
    }
}
