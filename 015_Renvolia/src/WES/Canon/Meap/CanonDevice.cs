using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Logging;
using Renvolia.Web.Client;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Networking.Snmp;
using Renvolia.Watchdoc.Ticketing;
using Renvolia.WES.Java;
using Renvolia.WES.Models;
using Renvolia.Serialization.Json;
using Renvolia.Serialization;
#if NETFRAMEWORK
using System.Web;
#else
using System.Web;
using Renvolia.Text;
#endif

namespace Renvolia.WES.Canon.Meap
{
	public class CanonDevice : WesJavaDevice
	{
		public CanonDevice(PrinterQueue queue, WesJavaInstance instance)
			: base(queue, instance)
		{
			string connectMode = instance.ConfigNode.GetString("device/connectionmode", "AUTO");
			this.UseHttps = connectMode != "NOSSL";
			this.DownloadDeviceLogs = false;
		}

		public CanonDevice(WatchdocContext context, string ip)
			: base(context, ip)
		{
		}

		private static readonly SiouxSink Sioux = new SiouxSink("WES", "CanonDevice");

		protected override ValueTask<string> GetEntryPointUrl(CancellationToken ct)
		{
			return new ValueTask<string>("/Watchdoc/Admin/EntryPoint");
		}

		protected override int GetEntryPointPort()
		{
			if (this.UseHttps == false) return 8000;
			return 8443;
		}

		public override async Task<bool> UpdateConfigAsync(WES.Models.JavaBaseConfig config, CancellationToken ct)
		{
			var result = await base.UpdateConfigAsync(config, ct).ConfigureAwait(false);

			if (result && this.Queue != null)
			{
				// On vérifie si on a un Serial Number Imprimante
				if (string.IsNullOrEmpty(this.Queue.NetPodBoxId) || this.Queue.NetPodBoxId == "$AUTOSERIAL$")
				{
					// RECUPERE LES INFOS SERIAL / SERVICEMAN DEVICE
					Oid[] toRequest = new[]
					{
						Oid.FromName("printmib.prtGeneral.1.1.prtGeneralSerialNumber.1"),
						Oid.FromName("canon.canMgmt.canSupport.canServicemanInfo.4.0")
					};

					using (var snmpCon = SnmpConnection.Create(this.DeviceIp))
					{
						var snmpReturn = await snmpCon.GetAsync(toRequest, ct).ConfigureAwait(false);

						if (snmpReturn != null && snmpReturn.IsValid && snmpReturn.IsEmpty == false)
						{
							string serialNumber;
							if (snmpReturn[0].TryGetValueAsString(out serialNumber)) // Canon Device Serial Number
							{
								serialNumber = serialNumber.Trim();
							}
							else
							{
								serialNumber = null;
							}

							string serviceManSerialNumber;
							if (snmpReturn[1].TryGetValueAsString(out serviceManSerialNumber)) // Canon Serviceman SN.
							{
								serviceManSerialNumber = serviceManSerialNumber.Trim();
							}
							else
							{
								serviceManSerialNumber = null;
							}

							if (!string.IsNullOrEmpty(serialNumber) && serialNumber == serviceManSerialNumber)
							{
								this.Queue.NetPodBoxId = serialNumber.Trim();
							}
							else if (!string.IsNullOrEmpty(serialNumber) && string.IsNullOrEmpty(serviceManSerialNumber))
							{
								this.Queue.NetPodBoxId = serialNumber;
							}
							else if (!string.IsNullOrEmpty(serviceManSerialNumber) && string.IsNullOrEmpty(serialNumber))
							{
								this.Queue.NetPodBoxId = serviceManSerialNumber;
							}
						}
					}
				}

				if (!string.IsNullOrEmpty(this.Queue.NetPodBoxId) && this.Queue.NetPodBoxId != "$AUTOSERIAL$")
				{
					this.Queue.SynchConfigWithDatabase();
				}

				this.Queue.ConfigNode.SetBoolean("netpod/wes/app-installed", true);
				this.Queue.ConfigNode.SetBoolean("netpod/wes/app-error", false);
			}

			return result;
		}

		public override async Task<WesStatusResponse> CheckStatusAsync(CancellationToken ct)
		{
			if (String.IsNullOrEmpty(this.DeviceIp)) throw new InvalidOperationException("deviceIp is not set");
			if (Sioux.IsInfo) Sioux.Info("Checking WES App status on " + this.Queue?.Id + " (" + this.DeviceIp + ")");

			WesStatusResponse status = new WesStatusResponse();

			string entryPoint = await GetEntryPointUrl(ct);
			string getCommandUrl = entryPoint + "?ressource=status";
			bool retry;
			do
			{
				retry = false;
				await this.GetAsync(
					getCommandUrl,
					ct,
					false, // cacheBuster
					false, // noAutoRedirect
					this.UseHttps,
					null,
					null,
					(q) =>
					{
						// on va suivre la redirection
						if (q.Response.IsRedirectionStatusCode)
						{
							getCommandUrl = q.Response.Location;
							retry = true;
						}
						// le resultat va etre en json
						try
						{
							status = q.ResultAsJsonObject(true).Get<WesStatusResponse>("Result", true);
						}
						catch (Exception)
						{
							status.Error = "Unknown Response";
						}

						//Analyse des erreurs
						if (string.IsNullOrEmpty(status.WesVersion))
						{
							status.Error = "Unknown Response";
						}
					},
					(q, error, errorHandled) =>
					{

						if (q == null)
						{
							status.Error = error.Message;
						}
						else if (q.Response.StatusCode == HttpStatusCode.NotFound)
						{
							status.Error = "Not-Installed";
						}
						else
						{
							status.Error = q.Response.StatusCode.ToString();
						}

						// ignore the error
						return null;
					}
					);
			} while (retry == true);

			return status;
		}
	}
}
