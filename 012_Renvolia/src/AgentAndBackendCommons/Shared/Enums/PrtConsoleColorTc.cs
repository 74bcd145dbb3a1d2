/*
 * Console light colors, contiguous from Other 1 to Orange 10; 0 has no name.
 */
namespace AgentAndBackendCommons.Shared.Enums
{
    public enum PrtConsoleColorTc : int
    {
        Other = 1,

        Unknown = 2,

        White = 3,

        Red = 4,

        Green = 5,

        Blue = 6,

        Cyan = 7,

        Magenta = 8,

        Yellow = 9,

        Orange = 10
    }
}
