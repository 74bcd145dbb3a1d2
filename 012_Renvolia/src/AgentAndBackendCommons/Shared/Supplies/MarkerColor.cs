/*
 * Colorants grouped by value: process colors 10 to 13, RGB 70 to 72, light shades 110 to 113, dark
 * shades 210 to 213. For example, Cyan 11 plus 100 gives LightCyan 111.
 */
namespace AgentAndBackendCommons.Shared.Supplies
{
    public enum MarkerColor : int
    {
        Unknown = 0,

        None = 1,

        Other = 2,

        Transparent = 3,

        Black = 10,

        Cyan = 11,

        Magenta = 12,

        Yellow = 13,

        White = 20,

        Grey = 21,

        Red = 70,

        Green = 71,

        Blue = 72,

        LightGrey = 110,

        LightCyan = 111,

        LightMagenta = 112,

        LightYellow = 113,

        DarkGrey = 210,

        DarkCyan = 211,

        DarkMagenta = 212,

        DarkYellow = 213
    }
}
