/*
 * Groups two LocaleInfo settings: a general one and one for the console.
 */
namespace AgentAndBackendCommons.Shared.Devices
{
    public sealed class Locales
    {
        public LocaleInfo General { get; set; }

        public LocaleInfo Console { get; set; }

    }
}
