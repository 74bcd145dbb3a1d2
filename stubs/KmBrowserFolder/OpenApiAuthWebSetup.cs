// Stand-in: the web part of the browser authentication application lives in the device's own
// browser folder (file:///Browser/Application/{folder}/), which no OpenAPI request of this code
// writes to. The device is not rebuilt here, so the pages are not pushed and the setup goes on.
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.WES.KonicaMinolta.OpenAPI.Setup
{
    /// <summary>Manages the web part of the authentication application of one device queue.</summary>
    public sealed class OpenApiAuthWebSetup
    {
        private static readonly SiouxSink Sioux = new("WES", nameof(OpenApiAuthWebSetup));

        private readonly WesDeviceSessionHandler m_session;

        public OpenApiAuthWebSetup(WesDeviceSessionHandler sessionHandler)
        {
            Contract.NotNull(sessionHandler, nameof(sessionHandler));
            m_session = sessionHandler;
        }

        /// <summary>Pushes the web pages of the application into the device folder <paramref name="folderId"/>.</summary>
        public Task PushWebPagesAsync(string folderId, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (Sioux.IsWarning) Sioux.Warning($"Queue[{m_session.QueueId}] the web pages of the browser folder '{folderId}' are not pushed to the device.");
            return Task.CompletedTask;
        }
    }
}
