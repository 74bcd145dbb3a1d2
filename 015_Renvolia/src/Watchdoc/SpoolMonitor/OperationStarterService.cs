using System;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
using Renvolia.Watchdoc.Servers;
using Renvolia.Watchdoc.SpoolMonitor.Wmps;

namespace Renvolia.Watchdoc.SpoolMonitor
{
	/// <summary>
	/// Operations started on a member server: knows whether the domain hands them on through the
	/// mailbox, and writes their logs (WmpsLogs, through WmpsOperationService) under the operation's id.
	/// </summary>
	public class OperationStarterService
	{
		private static readonly SiouxSink Sioux = new SiouxSink("WMPS", nameof(OperationStarterService));

		public OperationStarterService(WatchdocContext context)
		{
			this.Watchdoc = context;
		}

		public WatchdocContext Watchdoc { get; }

		/// <summary>True when the domain of this member server synchronises through the mailbox</summary>
		public bool IsModeMailbox { get; private set; }

		public void Init()
		{
			var memberServer = this.Watchdoc.Server as MemberServer;
			this.IsModeMailbox = memberServer != null && memberServer.GetDomainInfos().SynchMode == MasterSlaveSynchMode.MailBox;
			if (Sioux.IsInfo) Sioux.Info("Operation starter initialized, mailbox mode: " + this.IsModeMailbox);
		}

		public Task Stop()
		{
			this.IsModeMailbox = false;
			return Task.CompletedTask;
		}

		public async Task ReInit()
		{
			await Stop();
			Init();
		}

		/// <summary>Logs an information of the operation; <paramref name="endOperation"/> also ends it (step 4) with its success status</summary>
		public async Task LogInfo(string operationId, string message, CancellationToken ct, string source = null, bool endOperation = false)
		{
			await WriteLog(operationId, message, source, (int)MessageType.Information, ct);
			if (endOperation && Guid.TryParse(operationId, out var id))
			{
				await this.Watchdoc.WmpsOperationService.UpdateOperationAsync(id, (int)OperationStep.Completed, Const.STATUS_OP_SUCCESS, ct);
			}
		}

		/// <summary>Logs an error of the operation; <paramref name="endOperation"/> also ends it (step 4) without its success status</summary>
		public async Task LogFailure(string operationId, string message, CancellationToken ct, string source = null, bool endOperation = false)
		{
			await WriteLog(operationId, message, source, (int)MessageType.Error, ct);
			if (endOperation && Guid.TryParse(operationId, out var id))
			{
				await this.Watchdoc.WmpsOperationService.UpdateOperationAsync(id, (int)OperationStep.Completed, null, ct);
			}
		}

		private Task WriteLog(string operationId, string message, string source, int messageType, CancellationToken ct)
		{
			if (!Guid.TryParse(operationId, out var id))
			{
				if (Sioux.IsWarning) Sioux.Warning("[" + source + "] " + message + " (operation '" + operationId + "' is not an operation id)");
				return Task.CompletedTask;
			}
			return this.Watchdoc.WmpsOperationService.WriteLogAsync(id, message, source ?? nameof(OperationStarterService), messageType, ct);
		}
	}
}
