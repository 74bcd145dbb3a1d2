/*
 * Turns an install-queue request into the parameters used to create a print queue, and returns
 * them with an authentication type and the request's spool id. Most fields are copied from the
 * request. The domain comes from the running server, the tray rank is fixed at 1, feeders are an
 * empty JSON object and the site is an empty Guid.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Logging;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Tools;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
using Renvolia.Watchdoc.Servers;
using Renvolia.Web;
using NodaTime;
using NodaTime.Extensions;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps.QueueInstaller
{
	public partial class QueueInstallerService
	{
		async Task<(CreateQueueParams,string,int)> CreateQueueParamsFromRequest(InstallerHttpServerAnswerInstallQueueRequest request, PowerShellAuthMethod auth_method, CancellationToken ct)
		{
			var (qname, default_lpt) = (request.QueueName, 1);

			var createQueueParams = new CreateQueueParams();
			createQueueParams.queue_name = qname;
			createQueueParams.Domain = watchdoc.Context.Server.ActiveDomain;
			createQueueParams.TrayRank = default_lpt;
			createQueueParams.Feeders = "{}";
			createQueueParams.IPPPrinterURL = request.IPPPrinterUrl;
			createQueueParams.PCurl = request.PCUrl;
			createQueueParams.TCP_HostAndPort = request.TcpHostAndPort;
			createQueueParams.Site = Guid.Empty;
			createQueueParams.FeeDing = request.FeeDing;
			// A null place of printing becomes an empty string, while the other request fields are
			// copied as they are.
			createQueueParams.PlaceOfPrinting = request.PlaceOfPrinting ?? "";
			createQueueParams.ManageAsDemoWHenPossible = false;
			createQueueParams.KerberosSSO_SPN = request.KerberosSSO_SPN;
			createQueueParams.prt = new FileDescriptorMetaData(); // Default w_prt is nothing

			string default_auth_type;

			// Only KerberosSSO maps to "sso"; every other auth method falls through to
			// "printer_printer".
			if(auth_method==PowerShellAuthMethod.KerberosSSO)
			{
				default_auth_type = "sso";
			}
			else
			{
				default_auth_type = "printer_printer";
			}

			KTLog.LogInfo("The spool_id before creating the queue  is: " + request.SpoolId);

			return (createQueueParams, default_auth_type, request.SpoolId);
		}				
	}
}
