/*
 * Installs the pull-print custom service on a device and, when authByWd is set, also configures
 * the device's authentication web service. An EIP device session and a CAS configurator share the
 * same device address. The method builds an eip report and an optional authentication report and
 * appends them to the caller's list. Non-fatal exceptions become failed reports instead of
 * propagating.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Renvolia.Logging;
using Renvolia.Tools;

using Renvolia.Watchdoc.Queues;
using Renvolia.WES.Java;

namespace Renvolia.WES.Xerox.EIP.Configurators
{
	public partial class XeroxEipWesInstaller : WesJavaDevice
	{
		public enum XeroxModels
		{
			Uninitialized = 0,
			Unknown = 1,
			Phaser36XX = 2,
			WC6400 = 3,
			WC57XX = 4,
			WC75XX = 5,
			CQ89XX = 6,
			CQ93XX = 7,
			WC53XX = 8,
			WC71XX = 9,
			WC58XX = 10,
			WC78XX = 11,
			C550 = 12,
			DC263EFI = 13,
			WC4265 = 14,
			WC3615 = 15,
			WC3325 = 16,
			WC6605 = 17,
			C70 = 18,
			VERSALINK = 19,
			VERSALINK_NOSCAN = 20,
			ALTALINK = 21,
			PRIMELINK = 22,
		}

		public async Task<bool> Phaser36XXInstallAsync(string authPrompt, string authTitle, List<WesTaskReport> reports, bool authByWd, CancellationToken ct)
		{
			// The queue id is passed to the device session, so a null queue throws before any
			// report is written.
			if (this.Queue == null)
			{
				throw new InvalidOperationException("Queue is null...");
			}

			using (var device = new XeroxEIPDevice(this.DeviceIp, this.SoapPort, this.SecureSoapCalls, this.DeviceLogin, this.DevicePassword, this.Queue.Id, this.Logger, this.WesInstance.SslProtocols))
			{
				var casConf = new XeroxCasConfigurator(this.DeviceIp, this.SnmpConfig, this.Logger);

				var r = new WesTaskReport() { TaskName = "eip", Subreports = new List<WesTaskReport>() };

				try
				{
					// The registration web service is enabled only when it is off, and its result
					// is kept as a subreport. The eip report is marked successful once the custom
					// service call returns without an exception.
					if (!await casConf.IsRegistrationWsEnabledAsync(ct))
					{
						r.Subreports.Add(await casConf.EnableRegistrationWebServiceAsync(this.DevicePassword, ct));
					}

					var customServiceDef = GetDefaultServiceInfo(Renvolia.Oem.Wes.Xerox.PullPrintAppName, XeroxEipWesInstaller.DEFAULT_PP_ACTION_NAME);

					r.IsSuccess = true;
					r.Message = await device.CreateOrUpdateCustomServiceAsync(customServiceDef, ct) ? "created" : "updated";
				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
					r.IsSuccess = false;
					r.Message = ex.Message;
				}
				finally
				{
					reports.Add(r);
				}

				if (authByWd)
				{
					r = new WesTaskReport() { TaskName = "AuthenticationSystem(XSA)", Subreports = new List<WesTaskReport>() };
					// Set before any XSA step, so the flag stays set even if those steps fail.
					this.Queue?.ConfigNode.SetBoolean("netpod/wes/numericpromptsupported", true);
					try
					{
						if (!await casConf.IsXsaWebServiceEnabledAsync(ct))
						{
							r.Subreports.Add(await casConf.EnableXsaWebServiceAsync(this.DevicePassword, ct));
						}

						r.Subreports.Add(await casConf.SetCasAsync(true, ct));
						r.Subreports.Add(await casConf.ConfigureServerAsync(this.Server, "/" + this.m_authPath, ct));
						r.Subreports.Add(await casConf.ConfigureLogonScrAsync(authPrompt, authTitle, ct));

						r.IsSuccess = true;
						// Success is the AND of every subreport, with three or four depending on
						// whether XSA had to be enabled. One false subreport makes the report
						// false even though nothing threw.
						foreach (var sub in r.Subreports)
						{
							r.IsSuccess &= sub.IsSuccess;
						}
					}
					catch (Exception ex) when (!ex.IsFatalError())
					{
						r.IsSuccess = false;
						r.Message = ex.Message;
					}
					finally
					{
						reports.Add(r);
					}
				}
			}

			// Reached after any caught failure too, so outcomes are carried only in reports.
			return true;
		}
	}
}
