namespace Renvolia.Web.Hosting
{
	using System;
	using System.Net.Mime;
	using System.Net.Security;
	using System.Net.Sockets;
	using System.Net;
	using System.Threading;
	using System.Threading.Tasks;
	using JetBrains.Annotations;

	/// <summary>Result that will cause the DSP server to return a 101 Switching Protocol</summary>
	/// <remarks>Once the response has been returned successfully, the callback will be run, and it is responsible for disposing only the tcp stream</remarks>
	[PublicAPI]
	public class DspReverseHttpResult : DspResult
	{

		private readonly string m_upgradeTo;
		private Func<DspWebConnection, bool> m_callback;

		public DspReverseHttpResult(string upgradeTo, Func<DspWebConnection, bool> upgradeCallback)
		{
			m_upgradeTo = upgradeTo;
			m_callback = upgradeCallback;
		}

		/// <inheritdoc />
		public override Task ExecuteAsync(DspWebResponse response, CancellationToken cancellationToken = default)
		{
			// "Please upgrade to this protocol !"
			response.Headers.Set(HttpRequestHeader.Upgrade.ToString(), m_upgradeTo);
			response.ConnectionMode = DspConnectionMode.Upgrade;
			// The callback is handed over and cleared, so only the first response executed with
			// this result gets it; later executions set a null UpgradeCallback.
			var upgradeCb = m_callback;
			m_callback = null;
			response.UpgradeCallback = upgradeCb;
			// The Upgrade header and connection mode must be set before the 101 response is sent.
			return response.SendSimpleResultAsync(HttpStatusCode.SwitchingProtocols, "Switching Protocols");
		}

	}
}
