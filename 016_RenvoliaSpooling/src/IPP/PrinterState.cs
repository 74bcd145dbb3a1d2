/*
 * Printer states are numbered 3 to 5, so a zero value matches no member.
 */
namespace Renvolia.Spooling.IPP
{
    public enum PrinterState
    {
        Idle = 0x03,
        Processing = 0x4,
        Stopped = 0x05

    }
}
