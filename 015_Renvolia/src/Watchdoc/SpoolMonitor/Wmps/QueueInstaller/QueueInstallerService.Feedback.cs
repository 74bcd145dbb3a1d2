/*
 * Reports queue-creation progress as feedback. It forwards PowerShell feedback to another server
 * when this one is not the valid target, and flattens a nested WES task report into indented
 * feedback lines. It also dispatches a driver's configuration file to the matching apply routine
 * by its declared type. Every message goes through SendFeedback or SendProgressFeedback with the
 * same operation id and feedback counter.
 */
using Renvolia.Diagnostics;
using Renvolia.Web.Client;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
using Renvolia.WES;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps.QueueInstaller
{
	public partial class QueueInstallerService
	{
		private static readonly SiouxSink Sioux = new SiouxSink("PnP", "QueueInstallerService");

		/// <summary>
		/// Returns true whenever this server is not the valid target, so a send was attempted, even
		/// if the POST failed or threw. False means the feedback stays on this server.
		/// </summary>
		private async Task<Boolean> SendToMaster(PowerShellFeedback psFeedback, CancellationToken ct)
		{
			(bool IsValidTarget, string TargetUrl) isValidTargetResult = IsServerValidTarget();

			if(!isValidTargetResult.IsValidTarget)
			{
				try
				{
					using var client = CreateWebClient(isValidTargetResult.TargetUrl, 300, 300, 300);

					var targetServiceUri = GenerateSendPowershellFeedbackUrl(psFeedback.OperationId);

					if(Sioux.IsInfo) Sioux.Info($"Sending powershell feedback to master: Uri: '{isValidTargetResult.TargetUrl}' Service: '{targetServiceUri}' Verb:'POST'");

					var response = await client.PostJsonAsync(targetServiceUri, psFeedback, ct);

					// A null response or a missing inner response is neither logged nor treated as
					// a failure.
					if(response?.Response is not null)
					{
						if(response.Response.IsSuccessStatusCode)
						{
							if(Sioux.IsInfo) Sioux.Info($"server: '{isValidTargetResult.TargetUrl}' successfully called to send powershell feedback.");
						}
						else
						{
							if(Sioux.IsWarning) Sioux.Warning($"An error occurred while contacting server: '{isValidTargetResult.TargetUrl}' in order to send powershell feedback, status code is: '{response.Response.StatusCode}' error is: '{response.Response.ReasonPhrase}'");
						}
					}
				}
				catch(Exception ex)
				{
					// Every exception is logged and swallowed, including cancellation through ct,
					// so the method still returns true.
					if(Sioux.IsWarning) Sioux.Warning($"An error occurred while contacting server: '{isValidTargetResult.TargetUrl}' in order to send powershell feedback, error is: '{ex.Message}'", ex);
				}
			}
			else
			{
				if(Sioux.IsInfo) Sioux.Info("Powershell feedback will be handled on this server because we are master or single.");
			}

			return !isValidTargetResult.IsValidTarget;
		}

		/// <summary>
		/// Depth is pre-incremented before the first call. With depth 0, the root line gets one
		/// "&lt;&gt;&lt;&gt;&lt;&gt;" prefix and its subreports get two.
		/// </summary>
		private async Task LogWesTaskReport(WesTaskReport wesTaskReport, Int32 depth, Guid operationId, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
		{
			async Task SendFeedbackRecursiveInternal(WesTaskReport wesTaskReport, int depth)
			{
				var messageIndentation = String.Empty;

				for(int i = 0; i < depth; ++i)
				{
					messageIndentation += "<><><>";
				}
				// The increment comes after the prefix is built, so children indent one level
				// deeper. Siblings share the same depth because it is a local parameter.
				++depth;
				// Only IsSuccess with no IsWarning is tagged [SUCCESS] as information. A failed
				// task is also labelled [WARNING] and sent as CreateQueueWarning.
				await SendFeedback($"{messageIndentation} [{wesTaskReport.TaskName}] {(wesTaskReport.IsSuccess && !wesTaskReport.IsWarning ? "[SUCCESS]" : "[WARNING]")} [ {(wesTaskReport.Message != null ? $"Message: '{wesTaskReport.Message}'. " : "")} {(wesTaskReport.Error != null ? $"Error: '{wesTaskReport.Error}'" : "")} ]", 0, wesTaskReport.IsSuccess && !wesTaskReport.IsWarning ? FeedbackType.CreateQueueInformation : FeedbackType.CreateQueueWarning, operationId, feedbackCounter, ct);

				if(wesTaskReport.Subreports != null)
				{
					foreach(var subTaskReport in wesTaskReport.Subreports)
					{
						// Each call is awaited in turn, so lines arrive in depth-first order with
						// every parent before its children.
						await SendFeedbackRecursiveInternal(subTaskReport, depth);
					}
				}
			}

			await SendFeedbackRecursiveInternal(wesTaskReport, ++depth);
		}

		private async Task ApplyConfig(CreateQueueParams createQueueParameters, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
		{
			await SendFeedback($"Looking config file to apply of type '{createQueueParameters.Driver.ModelDescription?.ConfigType}'", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);

			// A null ModelDescription or config type falls to the default branch.
			switch(createQueueParameters.Driver.ModelDescription?.ConfigType)
			{
				case "own_dat":
					await ApplyOwnDat(createQueueParameters, feedbackCounter, ct);
					break;
				case "config_xml":
					await ApplyXml(createQueueParameters, feedbackCounter, ct);
					break;
				case "config_dat":
					await ApplyDat(createQueueParameters, feedbackCounter, ct);
					break;
				case "none":
					await SendProgressFeedback(new() { Key = "ApplyConfig", Advancement = ItemProgress.Success, Value = createQueueParameters.Driver.ModelDescription.ConfigType }, 0, createQueueParameters.OperationId, feedbackCounter, ct);
					break;
				case "unknown":
				// "unknown", null and any unrecognised type report ApplyConfig as Failed instead
				// of throwing.
				default:
					await SendProgressFeedback(new() { Key = "ApplyConfig", Advancement = ItemProgress.Failed, Value = createQueueParameters.Driver.ModelDescription?.ConfigType, Reason = $"Unknown config file type: '{createQueueParameters.Driver.ModelDescription?.ConfigType}'" }, 0, createQueueParameters.OperationId, feedbackCounter, ct);
					break;
			}
		}
	}
}
