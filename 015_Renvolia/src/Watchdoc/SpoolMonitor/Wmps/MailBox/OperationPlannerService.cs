/*
 * Spreads one operation sent to many servers over time, so each category of operation stays within
 * a configured per-minute rate. Init copies three rates and an initial delay from the member
 * server's mailbox config. GetPlannedDispatch picks the rate for the operation type and gives each
 * server a dispatch time, evenly spaced after that delay. Until Init succeeds every value stays 0,
 * and every dispatch is unplanned.
 */
using System;
using Renvolia.Watchdoc.Servers;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps.MailBox
{
	public class OperationPlannerService
    {
		public WatchdocContext Watchdoc { get;  }

		public int DriverVelocity { get; private set; }

		public int LightVelocity { get; private set; }  
		
		public int WatchdocUpdateVelocity { get; private set; }

		/// <summary>
		/// Seconds added to the current UTC time before the first planned dispatch.
		/// </summary>
		public int WaitBeforeDispatch { get; private set; }

		public OperationPlannerService(WatchdocContext context)
		{
			Watchdoc = context;
		}

		public void Init() 
		{
			var memberServer = Watchdoc.Server as MemberServer;
			if (memberServer == null)
			{
				Sioux.Warning("Trying to init OperationPlannerService while server is not a member server, doing nothing...");
				return;
			}

			var mailBoxConfig = memberServer.GetDomainInfos().MailBoxConfig;

			if (mailBoxConfig == null)
			{
				Sioux.Warning("Trying to init OperationPlannerService with null MailBoxConfig");
				return;
			}

			LightVelocity = mailBoxConfig.OperationsPerMinutesLight;
			DriverVelocity = mailBoxConfig.OperationsPerMinutesDrivers;
			WatchdocUpdateVelocity = mailBoxConfig.OperationsPerMinutesUpdate;
			WaitBeforeDispatch = mailBoxConfig.MaxWaitSec;
		}

		/// <summary>
		/// Returns for each serverId the planned DateTimeOffset to dispatch operation to server in order to comply with operationsPerMinuteConfig
		/// </summary>
		/// <param name="operationType"></param>
		/// <param name="serverIds"></param>
		/// <returns></returns>
		public (DateTimeOffset? planned, string serverId)[] GetPlannedDispatch(int operationType, string[] serverIds)
		{
			var configVelocity = GetVelocity(operationType);

			var res = new (DateTimeOffset? planned, string serverId)[serverIds.Length];

			// A rate of zero or less, or no more servers than the rate, means no throttling and
			// every planned time is null; for example, 20 servers at a rate of 30 are all
			// dispatched unplanned.
			if (configVelocity <= 0 || serverIds.Length <= configVelocity)
            {
				for (var i = 0; i < serverIds.Length; i++)
					res[i] = (null, serverIds[i]);

				return res;
            }

			//No rounding : eg: 900 servers with velocity of 30 => time between each will be 2 seconds

			var firstDispatchTime = DateTimeOffset.UtcNow.AddSeconds(WaitBeforeDispatch);
			// The spacing is 60 divided by the rate, in seconds: at a rate of 30, server i is
			// planned at delay plus 2i seconds, so with 900 servers the last one goes 1798 seconds
			// after the first.
			var waitTime = TimeSpan.FromSeconds(60d / configVelocity);

			for (var i = 0; i < serverIds.Length; i++)
            {
				res[i] = (firstDispatchTime + MultiplyTimeSpan(i, waitTime), serverIds[i]);
			}

			return res;
		}

		private int GetVelocity(int operationType)
        {
			// The three driver types use DriverVelocity, the three import types use
			// WatchdocUpdateVelocity, and any other type uses LightVelocity.
			switch (operationType)
            {
				case 63://SrtAdd
				case 65://SrtProperties
				case 75://SrtAddEditor
					return DriverVelocity;
                case 79://SrtImportAbcDataRead
				case 81://SrtImportAbcDataSend
				case 82://SrtImportFavoriteRead
					return WatchdocUpdateVelocity;
				default:
					return LightVelocity;
            }
		}

		private static TimeSpan MultiplyTimeSpan(int i, TimeSpan timeSpan)
        {
			// Scales the spacing by the index in whole ticks; index 0 gives zero, so the first
			// server is planned exactly at the initial delay.
			return TimeSpan.FromTicks(timeSpan.Ticks * i);
        }

		private static readonly Diagnostics.SiouxSink Sioux = new Diagnostics.SiouxSink("PnP", "OperationPlannerService");
	}
}
