namespace Renvolia.WES.HP.SoapManagement
{
	using Renvolia.Web.Soap;
	using System;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;

	public static partial class HPSoapMessageParser
	{

		/// <summary>
		/// Envoie un message SOAP au device pour récupérer la configuration
		/// </summary>
		/// <param name="device">Device cible</param>
		/// <param name="ct">Jeton d'annulation</param>
		public static async Task<HPSoapMessageBuilder.ProxyConfiguration> GetProxyConfiguration(HPDevice device, CancellationToken ct)
		{
			// Checked before any request goes out, so a missing device never reaches the network.
			Contract.NotNull(device, nameof(device));

			var message = await device.SendSoapCommand(HPSoapMessageBuilder.GetConfiguration, ct);
			// The overload taking the reply does the proxy extraction; this method only sends and
			// awaits.
			return GetProxyConfiguration(message);
		}
	}
}
