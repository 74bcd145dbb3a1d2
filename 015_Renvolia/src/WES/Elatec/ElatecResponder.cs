/*
 * Handles one badge read. It finds the reader's Elatec session, checks its license, logs the card
 * in, pays and unblocks the user's jobs, then ends the session. Every failure is logged and
 * swallowed except fatal errors and a token already cancelled on entry, so the caller only sees
 * completion.
 */
namespace Renvolia.WES.Elatec
{
	using System;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Tools;
	using Renvolia.WES.Elatec.Server;
	using Renvolia.WES.Models;
	using Renvolia.Watchdoc.SpoolMonitor;

	public class ElatecResponder : IElatecResponder
	{
		private static readonly SiouxSink Sioux = new SiouxSink("WES", "ElatecResponder");

		public ElatecResponder(WatchdocContext context)
		{
			Contract.NotNull(context, nameof(context));

			this.Context = context;
		}

		public WatchdocContext Context { get; }

		public async Task TryLoginCard(string deviceIp, string card, CancellationToken ct)
		{
			// This check is outside the try, so a token already cancelled reaches the caller as
			// OperationCanceledException instead of being logged.
			ct.ThrowIfCancellationRequested();
			try
			{
				var session = ElatecHelper.GetSessionHandler(this.Context, deviceIp);

				if (session == null)
				{
					if (Sioux.IsError) Sioux.Error("No session for deviceIp="+deviceIp);
					return;
				}

				if (!session.CheckLicenseValidity())
				{
					if (Sioux.IsError) Sioux.Error("No WES license available for queueIP " + deviceIp);
					return;
				}

				// An error or a null result returns early, so nothing is paid or unblocked and
				// this method does not end the session.
				var (wesResult, error) = await session.Login(LoginMode.card, card, null, null, deviceIp, ct, true, false);
				if (error != null)
				{
					if (Sioux.IsError)
					{
						Sioux.Error($"Error while connecting card={card} : {error.Message} ({error.Code}");
					}
					return;
				}
				if (wesResult == null)
				{
					if (Sioux.IsError) Sioux.Error("Error while connecting card=" + card + " : no result");
					return;
				}

				await session.PayAndUnblockAll(ct, false); // pay and unblock all for the user 

				await session.EndCurrentSessionAsync(ct);
			}
			catch (Exception x) when (!x.IsFatalError())
			{
				if (Sioux.IsError)
					Sioux.Error("Error occurred for parameters deviceIp=" + (deviceIp ?? "<null>") + " / card=" + (card ?? "<null>"), x);
			}
		}
	}
}
