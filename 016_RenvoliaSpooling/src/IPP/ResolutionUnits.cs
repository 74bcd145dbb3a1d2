/*
 * Resolution units are numbered 3 and 4, so a zero value matches no member.
 */
namespace Renvolia.Spooling.IPP
{
    public enum ResolutionUnits
    {
        DotsPerInch = 3,
        DotsPerCentimeter = 4
    }
}
