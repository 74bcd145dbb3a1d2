/*
 * Reverses the pull-print and authentication setup on several Xerox-family device models, then
 * records how each step went. Each uninstall method runs a fixed, model-specific sequence of
 * device calls and appends one WesTaskReport per step to the caller's list. A non-fatal exception
 * becomes a failed report, so later steps still run. The methods return true whenever they return,
 * so real outcomes live only in the reports. The Versalink paths then call OnUninstallAppEnd,
 * which rewrites the queue's "modules" config from those reports and derives the registration-done
 * flag. FillConfigNodeWithAppStatus sets the same flag from a live status response instead.
 */
namespace Renvolia.WES.Xerox.EIP.Configurators
{
	using System;
	using System.Linq;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Xml;
	using System.Security.Authentication;
	using Renvolia.Configuration;
	using Renvolia.Diagnostics;
	using Renvolia.Logging;
	using Renvolia.Networking.Snmp.Networking.SNMP;
	using Renvolia.Security;
	using Renvolia.Serialization.Json;
	using Renvolia.Serialization.Xml;
	using Renvolia.Tools;
	using Renvolia.WES.Java;
	using Renvolia.WES.Models;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Soap;
	using Renvolia.IO.Compression;
	using CliWrap;
	using static Renvolia.Oem.Wes;

	/// <summary>
	/// Class defining Eip Configurator.
	/// </summary>
	public partial class XeroxEipWesInstaller : WesJavaDevice
	{
		#region Private Fields

		private static readonly string DEFAULT_PP_ACTION_NAME = "RedirectToJobs";

		private static readonly string DEFAULT_SCAN_ACTION_NAME = "RedirectToScan"; 

		private static readonly SiouxSink Sioux = new SiouxSink("WES", "XeroxEipWesInstaller");
		#endregion

		#region Public Methods

		/// <summary>
		/// Versalink sequence: reset the app pathway, clean up top-level buttons, reopen access
		/// with jobRetentionDelay, clear the XSA/CAS server, disable local logon and CAS, turn off
		/// JBA, reboot over HTTP, then persist every report.
		/// </summary>
		protected async Task<bool> VersalinkUninstallAsync(List<WesTaskReport> reports, int jobRetentionDelay, CancellationToken ct, EipSecurityConfig security = null, bool authByWd = true)
		{
			using (var device = new XeroxEIPDevice(DeviceIp, SoapPort, SecureSoapCalls, DeviceLogin, DevicePassword, QueueId, Logger, this.WesInstance.SslProtocols))
			{
				// This empty report is replaced in the try or the catch. A fatal exception skips
				// both, yet the finally still adds this empty report before the exception
				// propagates.
				var report = new WesTaskReport();
				try
				{
					var eip = new XeroxEipSecurityConfigurator(this.Context, this.DeviceIp, QueueId, DeviceLogin, DevicePassword, this.SecureSoapCalls, WesInstance.SslProtocols, this.SoapPort);
					report = await eip.SetApplicationPathway("Services", "Home", "temp", false, ct);		
				}
				catch (Exception e) when(!e.IsFatalError())
				{
					report = new WesTaskReport
					{
						TaskName = "ApplicationPathway",
						IsSuccess = false,
						Message = e.Message,
					};
				}
				finally
				{
					reports.Add(report);
				}			
				// This call has no try block, so any exception here leaves the method before the
				// security, XSA, JBA and reboot steps and before OnUninstallAppEnd.
				report = await this.CleanupTopLevelButtons(device, ct);
				reports.Add(report);
				

				var cas = new XeroxCasConfigurator(this.DeviceIp, this.SnmpConfig, this.Logger);
				// IsSuccess starts true and is ANDed with each sub-result, so one failure marks
				// the whole step failed: true && true && false gives false.
				report = new WesTaskReport
				{
					TaskName = "security",
					Subreports = new List<WesTaskReport>(),
					IsSuccess = true,
				};
				// The delay takes no ct, so cancellation is only seen by the calls that follow.
				await Task.Delay(500); // Il faut le temps qu'il recharge les anciennes valeurs avant de les modifier
				try
				{
					var r = await device.SetAccessConfigurationAsync(jobRetentionDelay, ct, "Open", "Services", "true", "AllUsers");
					report.Subreports.Add(r);
					report.IsSuccess = report.IsSuccess && r.IsSuccess;
					r = await device.FeaturesAccessConfigAsync(security, ct);
					report.Subreports.Add(r);
					report.IsSuccess = report.IsSuccess && r.IsSuccess;
				}
				catch (Exception e) when(!e.IsFatalError())
				{
					report.IsSuccess = false;
					report.Message = e.Message;
				}
				finally
				{
					reports.Add(report);
				}

				report = new WesTaskReport
				{
					TaskName = "AuthenticationSystem(XSA)",
					Subreports = new List<WesTaskReport>(),
					IsSuccess = true,
				};

				try
				{
					// The three calls run in order. If one throws, the subreports already added
					// stay in the list, and the catch marks the whole step failed with that
					// message.
					report.Subreports.Add(await cas.ConfigureServerAsync(null, string.Empty, ct));
					report.Subreports.Add(await cas.SetLocalLogonVersalinkAsync(false, DevicePassword, ct));
					report.Subreports.Add(await cas.SetCasAsync(false, ct));
					// Folding runs only after all three calls succeed without throwing; a returned
					// failure still turns IsSuccess false here.
					foreach(var r in report.Subreports)
					{
						report.IsSuccess = report.IsSuccess && r.IsSuccess;
					}
				}
				catch(Exception e) when(!e.IsFatalError())
				{
					report.IsSuccess = false;
					report.Message = e.Message;
				}
				finally
				{
					reports.Add(report);
				}

				try
				{
					// The JBA report replaces the XSA report object, which was already added in
					// the finally above.
					report = await device.ChangeJBAStatusVersalinkAsync(false, ct); 
				}
				catch (Exception e) when(!e.IsFatalError())
				{
					report = new WesTaskReport
					{
						TaskName = "jba",
						IsSuccess = false,
						Message = e.Message,
					};
				}
				finally
				{
					reports.Add(report);
				}

				// The reboot comes after every configuration step in this sequence and has no try
				// block, so its exceptions escape.
				reports.Add(await cas.RebootVersalinkDeviceWithHttp(this.Logger, this.WesInstance.SslProtocols, ct, this.DevicePassword, true));

				// Every entry in reports is persisted, including any the caller added before this
				// method ran.
				this.OnUninstallAppEnd(reports);
				return true;
			}
		}

		/// <summary>
		/// Same flow as VersalinkUninstallAsync, except that it removes only the pull-print EIP
		/// button and skips the top-level cleanup and the 500 ms wait. It also passes a fixed
		/// "4320" in place of a retention argument.
		/// </summary>
		protected async Task<bool> VersalinkNoScanUninstallAsync(List<WesTaskReport> reports, CancellationToken ct, EipSecurityConfig security = null)
		{
			using (var device = new XeroxEIPDevice(DeviceIp, SoapPort, SecureSoapCalls, DeviceLogin, DevicePassword, QueueId, Logger, this.WesInstance.SslProtocols))
			{
				var report = new WesTaskReport();
				try
				{
					var eip = new XeroxEipSecurityConfigurator(this.Context, this.DeviceIp, QueueId, DeviceLogin, DevicePassword, this.SecureSoapCalls, WesInstance.SslProtocols, this.SoapPort);
					report = await eip.SetApplicationPathway("Services", "Home", "temp", false, ct);		
				}
				catch (Exception e) when(!e.IsFatalError())
				{
					report = new WesTaskReport
					{
						TaskName = "ApplicationPathway",
						IsSuccess = false,
						Message = e.Message,
					};
				}
				finally
				{
					reports.Add(report);
				}

				report = new WesTaskReport
				{
					TaskName = "eip",
				};
				try
				{
					// The step's success is the bool returned by RemoveEipButtonAsync; a false
					// result is recorded without a message.
					report.IsSuccess = await this.RemoveEipButtonAsync(Xerox.PullPrintAppName, device, ct);
				}
				catch (Exception e) when(!e.IsFatalError())
				{
					report.IsSuccess = false;
					report.Message = e.Message;
				}
				finally
				{
					reports.Add(report);
				}

				var cas = new XeroxCasConfigurator(this.DeviceIp, this.SnmpConfig, this.Logger);

				report = new WesTaskReport
				{
					TaskName = "security",
					Subreports = new List<WesTaskReport>(),
					IsSuccess = true,
				};
				try
				{
					var r = await device.SetAccessConfigurationNoScannerAsync(ct, "Open", "Services", "4320", "AllUsers");
					report.Subreports.Add(r);
					report.IsSuccess = report.IsSuccess && r.IsSuccess;
					r = await device.FeaturesAccessConfigAsync(security, ct);
					report.Subreports.Add(r);
					report.IsSuccess = report.IsSuccess && r.IsSuccess;
				}
				catch (Exception e) when(!e.IsFatalError())
				{
					report.IsSuccess = false;
					report.Message = e.Message;
				}
				finally
				{
					reports.Add(report);
				}

				report = new WesTaskReport
				{
					TaskName = "AuthenticationSystem(XSA)",
					Subreports = new List<WesTaskReport>(),
					IsSuccess = true,
				};

				try
				{
					report.Subreports.Add(await cas.ConfigureServerAsync(null, string.Empty, ct));
					report.Subreports.Add(await cas.SetLocalLogonVersalinkAsync(false, DevicePassword, ct));
					report.Subreports.Add(await cas.SetCasAsync(false, ct));
					foreach(var r in report.Subreports)
					{
						report.IsSuccess = report.IsSuccess && r.IsSuccess;
					}
				}
				catch(Exception e) when(!e.IsFatalError())
				{
					report.IsSuccess = false;
					report.Message = e.Message;
				}
				finally
				{
					reports.Add(report);
				}

				try
				{
					report = await device.ChangeJBAStatusVersalinkAsync(false, ct);
				}
				catch (Exception e) when(!e.IsFatalError())
				{
					report = new WesTaskReport
					{
						TaskName = "jba",
						IsSuccess = false,
						Message = e.Message,
					};
				}
				finally
				{
					reports.Add(report);
				}

				reports.Add(await cas.RebootVersalinkDeviceWithHttp(this.Logger, this.WesInstance.SslProtocols, ct, this.DevicePassword, true));

				this.OnUninstallAppEnd(reports);
				return true;
			}
		}

		/// <summary>
		/// Fuji variant. The pathway target is "Services Home", and the security, XSA and reboot
		/// steps run only when authByWd is true. secureProtocols is used only for the reboot call.
		/// </summary>
		protected async Task<bool> FujiUninstallAsync(SslProtocols secureProtocols, List<WesTaskReport> reports, CancellationToken ct, EipSecurityConfig security = null, bool authByWd = true, bool codesEnabled = false)
		{
			using (var device = new XeroxEIPDevice(DeviceIp, SoapPort, SecureSoapCalls, DeviceLogin, DevicePassword, QueueId, Logger, WesInstance.SslProtocols))
			{
				var report = new WesTaskReport();
				try
				{
					var eip = new XeroxEipSecurityConfigurator(Context, DeviceIp, QueueId, DeviceLogin, DevicePassword, SecureSoapCalls, WesInstance.SslProtocols, SoapPort);
					report = await eip.SetApplicationPathway("Services", "Services Home", "temp", false, ct);
				}
				catch (Exception e) when(!e.IsFatalError())
				{
					report = new WesTaskReport
					{
						TaskName = "ApplicationPathway",
						IsSuccess = false,
						Message = e.Message,
					};
				}
				finally
				{
					reports.Add(report);
				}
				report = new WesTaskReport
				{
					TaskName = "eip",
				};
				try
				{
					report.IsSuccess = await this.RemoveEipButtonAsync(Xerox.PullPrintAppName, device, ct);
				}
				catch (Exception e) when(!e.IsFatalError())
				{
					report.IsSuccess = false;
					report.Message = e.Message;
				}
				finally
				{
					reports.Add(report);
				}

				// When authByWd is false, only the pathway, eip and jba reports are added.
				if(authByWd)
				{
					var cas = new XeroxCasConfigurator(DeviceIp, SnmpConfig, Logger);
					report = new WesTaskReport
					{
						TaskName = "security",
						Subreports = new List<WesTaskReport>()
					};
					try
					{
						// The three false flags are passed to reset panel security;
						// FeaturesAccessConfigAsync runs in addition only when a security config
						// is supplied.
						report.Subreports.Add(await cas.SetPanelSecurityAsync(this.DevicePassword, ct, false, false, false));
						if(security != null)
						{
							report.Subreports.Add(await device.FeaturesAccessConfigAsync(security, ct));
						}
						// Unlike the Versalink paths, IsSuccess here means only that no exception
						// was thrown. appendReport still ANDs in the subreports if these reports
						// are persisted later.
						report.IsSuccess = true;
					}
					catch(Exception e) when(!e.IsFatalError())
					{
						report.IsSuccess = false;
						report.Message = e.Message;
					}
					finally
					{
						reports.Add(report);
					}
					report = new WesTaskReport
					{
						TaskName = "AuthenticationSystem(XSA)",
						Subreports = new List<WesTaskReport>()
					};
					try
					{
						report.Subreports.Add(await cas.ConfigureServerAsync(null, string.Empty, ct));
						report.Subreports.Add(await cas.ConfigureLogonScrAsync(string.Empty, string.Empty, ct));
						report.Subreports.Add(await cas.SetCasAsync(false, ct));
						report.IsSuccess = true;
					}
					catch(Exception e) when(!e.IsFatalError())
					{
						report.IsSuccess = false;
						report.Message = e.Message;
					}
					finally
					{
						reports.Add(report);
					}

					// The reboot sits inside the authByWd block, so no reboot happens when
					// authentication was not touched.
					reports.Add(await cas.RebootFujiDeviceWithHttp(secureProtocols, ct, DevicePassword, this.SoapPort));
				}

				// This report is added on every return path and is flagged success plus warning:
				// network accounting cannot be changed here and must be disabled by hand.
				report = new WesTaskReport
				{
					TaskName = "jba",
					IsSuccess = true,
					IsWarning = true,
					Message = "Cannot configure network accounting on this device. Please disable it on the device.",
				};
				// The method returns without writing reports to the queue config; they stay in the
				// caller's list.
				reports.Add(report);
				return true;
			}
		}

		/// <summary>
		/// WorkCentre 6400 path: remove the pull-print button, then, when authByWd is true, reset
		/// security and disable CAS. This path has no pathway step, no JBA step and no reboot.
		/// </summary>
		protected async Task<bool> Wc6400UninstallAsync(List<WesTaskReport> reports, CancellationToken ct, EipSecurityConfig security = null, bool authByWd = true)
		{
			using (var device = new XeroxEIPDevice(DeviceIp, SoapPort, SecureSoapCalls, DeviceLogin, DevicePassword, QueueId, Logger, WesInstance.SslProtocols))
			{
				var report = new WesTaskReport
				{
					TaskName = "eip",
				};
				try
				{
					report.IsSuccess = await this.RemoveEipButtonAsync(Xerox.PullPrintAppName, device, ct);
				}
				catch (Exception e) when(!e.IsFatalError())
				{
					report.IsSuccess = false;
					report.Message = e.Message;
				}
				finally
				{
					reports.Add(report);
				}

				if(authByWd)
				{
					var cas = new XeroxCasConfigurator(DeviceIp, this.SnmpConfig, Logger);

					report = new WesTaskReport
					{
						TaskName = "security",
						Subreports = new List<WesTaskReport>()
					};
					try
					{
						// The two branches are exclusive: the panel security reset runs only when
						// no security config is supplied, and the features-access call only when
						// one is.
						if(security == null)
						{
							report.Subreports.Add(await cas.SetPanelSecurityAsync(this.DevicePassword, ct, false, false, false));
						}
						else
						{
							report.Subreports.Add(await device.FeaturesAccessConfigAsync(security, ct));
						}
						report.IsSuccess = true;
					}
					catch(Exception e) when(!e.IsFatalError())
					{
						report.IsSuccess = false;
						report.Message = e.Message;
					}
					finally
					{
						reports.Add(report);
					}

					// The CAS step is reported under the id "cas" here, where the other paths use
					// "AuthenticationSystem(XSA)".
					report = new WesTaskReport
					{
						TaskName = "cas",
						Subreports = new List<WesTaskReport>(),
					};
					try
					{
						report.Subreports.Add(await cas.ConfigureServerAsync(null, string.Empty, ct));
						report.Subreports.Add(await cas.ConfigureLogonScrAsync(string.Empty, string.Empty, ct));
						report.Subreports.Add(await cas.SetCasAsync(false, ct));	
						report.IsSuccess = true;
					}
					catch(Exception e) when(!e.IsFatalError())
					{
						report.IsSuccess = false;
						report.Message = e.Message;
					}
					finally
					{
						reports.Add(report);
					}
				}
				return true;
			}
		}

		/// <summary>
		/// WorkCentre 4265 path: only the security and XSA steps, both gated by authByWd. With
		/// authByWd false, nothing is added to reports.
		/// </summary>
		protected async Task<bool> Wc4265UninstallAsync(List<WesTaskReport> reports, CancellationToken ct, EipSecurityConfig security = null, bool authByWd = true)
		{
			using (var device = new XeroxEIPDevice(DeviceIp, SoapPort, SecureSoapCalls, DeviceLogin, DevicePassword, QueueId, Logger, WesInstance.SslProtocols))
			{
				if(authByWd)
				{
					var cas = new XeroxCasConfigurator(DeviceIp, this.SnmpConfig, Logger);

					var report = new WesTaskReport
					{
						TaskName = "security",
						Subreports = new List<WesTaskReport>()
					};
					try
					{
						if(security == null)
						{
							report.Subreports.Add(await cas.SetPanelSecurityAsync(this.DevicePassword, ct, false, false, false));
						}
						else
						{
							report.Subreports.Add(await device.FeaturesAccessConfigAsync(security, ct));
						}
						report.IsSuccess = true;
					}
					catch(Exception e) when(!e.IsFatalError())
					{
						report.IsSuccess = false;
						report.Message = e.Message;
					}
					finally
					{
						reports.Add(report);
					}

					report = new WesTaskReport
					{
						TaskName = "AuthenticationSystem(XSA)",	
						Subreports = new List<WesTaskReport>()
					};
					try
					{
						report.Subreports.Add(await cas.ConfigureServerAsync(null, string.Empty, ct));
						report.Subreports.Add(await cas.ConfigureLogonScrAsync(string.Empty, string.Empty, ct));
						report.Subreports.Add(await cas.SetCasAsync(false, ct));
						report.IsSuccess = true;
					}
					catch(Exception e) when(!e.IsFatalError())
					{
						report.IsSuccess = false;
						report.Message = e.Message;
					}
					finally
					{
						reports.Add(report);
					}
				}
				return true;
			}
		}

		/// <summary>
		/// Disables CAS through a single HTTP call, reported by the configurator itself, when
		/// authByWd is true.
		/// </summary>
		protected async Task<bool> XsaOnlyUninstallAsync(SslProtocols secureProtocols, List<WesTaskReport> reports, CancellationToken ct, EipSecurityConfig security = null, bool authByWd = true)
		{
			if(authByWd)
			{
				var cas = new XeroxCasConfigurator(DeviceIp, this.SnmpConfig, Logger);
				try
				{
					var report = await cas.UnsetCaswithHttp(secureProtocols, DevicePassword, ct);
					reports.Add(report);
				}
				catch (Exception e)
				{
					reports.Add(new WesTaskReport() { TaskName = "SecureSettings", IsSuccess = false, Message = e.Message });
				}
			}
			return true;
		}

		/// <summary>
		/// Marks the queue's config with the uninstall action and the current local time, then
		/// schedules a save. It does nothing when there is no queue.
		/// </summary>
		protected void OnBeforeUninstallApp()
		{
			if(this.Queue == null)
				return;
			var config = this.Queue.ConfigNode;
			config.SetString("netpod/wes/last-action", "uninstall");
			config.SetDate("netpod/wes/last-action-date", DateTime.Now);
			Config.SaveLater();
		}

		/// <summary>
		/// Rebuilds the modules node from scratch, so reports from earlier runs are dropped.
		/// registration-done is the AND of every top-level result, each already combined with its
		/// nested results. An empty list gives true; [ok, failed] gives false.
		/// </summary>
		protected void OnUninstallAppEnd(IList<WesTaskReport> reports)
		{
			if (this.Queue == null)
			{
				return;
			}
			var config = Queue.ConfigNode;
			var modulesNode = config.GetOrCreateNode(WES_XPATH, "modules");
			modulesNode.RemoveAll();
			var registrationDone = true;
			foreach(var r in reports)
			{
				var success = this.appendReport(modulesNode, r);
				registrationDone &= success;
			}
			config.SetBoolean("netpod/wes/registration-done", registrationDone);
			Config.SaveLater();
		}

		/// <summary>
		/// Writes one "module" element per report, recursing into a nested "modules" element for
		/// its subreports. Returns the report's own IsSuccess ANDed with every descendant's result.
		/// </summary>
		private bool appendReport(XmlNode parentNode, WesTaskReport report)
		{
			if (parentNode.OwnerDocument == null)
			{
				// Without an owner document no element can be created, so the method throws
				// instead of returning a result.
				throw new InvalidEnumArgumentException("parentNode.OwnerDocument is null...");
			}

			var node = parentNode.OwnerDocument.CreateElement("module");
			node.SetAttribute("id", report.TaskName);
			node.InnerText = XmlEncoder.Encode(report.Message);

			// With no subreports nested stays true, so the result is just report.IsSuccess.
			var nested = true;
			if( report.Subreports != null && report.Subreports.Count > 0)
			{
				var subNode = parentNode.OwnerDocument.CreateElement("modules");
				foreach(var r in report.Subreports)
				{
					var success = this.appendReport(subNode, r);
					nested &= success;
				}
				node.AppendChild(subNode);
			}
			// Example: a parent with IsSuccess true and subreports [true, false] is written with
			// success false. This is how Fuji and WorkCentre steps with failed sub-results still
			// read as failed.
			var final = report.IsSuccess && nested;
			node.SetAttribute("success", final);
			node.SetAttribute("warning", report.IsWarning);
			parentNode.AppendChild(node);
			return final;
		}

		/// <summary>
		/// Turns a device status response into CAS and pull-print error codes plus the
		/// registration-done flag. Both error fields are cleared first so stale errors vanish.
		/// Nothing is written when config.XPath is null.
		/// </summary>
		public void FillConfigNodeWithAppStatus(ConfigNode config, EipStatusResponse status)
		{
			if(config.XPath == null)
				return;

			var casSuccess = true;
			var pullSuccess = true;
			config.SetString("netpod/wes/CAS-error", null);
			config.SetString("netpod/wes/pull-print-error", null);
			config.SetString("netpod/wes/last-action", "status");
			config.SetDate("netpod/wes/last-action-date", DateTime.Now);
			
			// CAS checks run in precedence order: Disabled, then the auth error message, then
			// NotFound. The server and path checks apply only when a server config exists.
			if(!status.CasEnabled)
			{
				casSuccess = false;
				config.SetString("netpod/wes/CAS-error", "Disabled");
			}
			else if(status.AuthError != null)
			{
				casSuccess = false;
				config.SetString("netpod/wes/CAS-error", status.AuthError.Message);
			}
			else
			{
				var cas = status.AuthServerConfig;
				if(cas == null)
				{
					casSuccess = false;
					config.SetString("netpod/wes/CAS-error", "NotFound");
				}
				else
				{
					// && binds tighter than ||, so this reads (HostName set and it differs from
					// the HTTP server name, or there is no HTTP server) or the IP differs. An IP
					// mismatch alone flags WrongServer even when the host name matches.
					if(cas.HostName != null && (Context.HttpServer == null || cas.HostName != Context.HttpServer.ServerName) || cas.IpAddress != Context.ServerPublicIp)
					{
						casSuccess = false;
						config.SetString("netpod/wes/CAS-error", "WrongServer");
					}

					// Both checks can fire; the later SetString wins, so WrongPath overwrites
					// WrongServer.
					if(!string.Equals(cas.Path, m_authPath))
					{
						casSuccess = false;
						config.SetString("netpod/wes/CAS-error", "WrongPath");
					}
				}
			}

			if(status.PullPrintError != null)
			{
				pullSuccess = false;
				config.SetString("netpod/wes/pull-print-error", status.PullPrintError.Message);
			}
			else
			{
				var ppApp = status.PullPrintApp;
				if(ppApp == null)
				{
					pullSuccess = false;
					config.SetString("netpod/wes/pull-print-error", "NotFound");
				}
				else
				{
					var url = ppApp.Url;
					// The URL must contain the queue id and either the public IP or the HTTP
					// server name. For example, a URL with the right IP but another queue id is
					// WrongServer.
					if(!url.Contains(QueueId) || ( !url.Contains(this.Context.ServerPublicIp) && (this.Context.HttpServer == null || !url.Contains(this.Context.HttpServer.ServerName))))
					{
						pullSuccess = false;
						config.SetString("netpod/wes/pull-print-error", "WrongServer");
					}
					// Disabled is checked only after the server check passed, so a wrong server is
					// reported in place of Disabled.
					if(pullSuccess && ppApp.IsDisabled)
					{
						pullSuccess = false;
						config.SetString("netpod/wes/pull-print-error", "Disabled");
					}
				}
			}

			// registration-done is true only when both the CAS and pull-print checks passed.
			if(casSuccess && pullSuccess)
			{
				config.SetBoolean("netpod/wes/registration-done", true);
			}
			else
			{
				config.SetBoolean("netpod/wes/registration-done", false);
			}
			Config.SaveLater();
		}

		#endregion
	}
}
