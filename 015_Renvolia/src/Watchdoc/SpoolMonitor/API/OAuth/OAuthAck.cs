/*
 * Groups an optional authorization code, state, provider and two URIs as settable properties.
 */
#nullable enable

namespace Renvolia.Watchdoc.SpoolMonitor.API.OAuth
{
    public class OAuthAck
    {
        public string? AuthorizationCode { get; set; }

        public string? State { get; set; }

        public string? CheckStateUri { get; set; }

        public string? CodeExchangeUri { get; set; }

        public string? Provider { get; set; }
    }
}
