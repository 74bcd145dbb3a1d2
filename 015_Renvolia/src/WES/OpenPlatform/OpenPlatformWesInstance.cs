/*
 * WES instance for open-platform devices that picks a vendor session handler for each job queue.
 */
using System;
using System.Collections.Immutable;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.WES.OpenPlatform.SoapManagement;
using NodaTime;

namespace Renvolia.WES.OpenPlatform
{
	public class OpenPlatformWesInstance : WesInstance
	{
		public OpenPlatformWesInstance(WatchdocContext context, string id) : base(context, id)
		{
		}

		public override WesDeviceSessionHandler CreateSessionHandler(JobQueue queue)
		{
			// Only the Oki instance type gets the Oki handler; every other type, including unknown
			// ones, gets the Toshiba handler.
			if (Type == InstanceType.WesOkiOP)
				return OpenPlatformSessionHandlerOki.CreateFromQueue(queue, this);
			else
				return OpenPlatformSessionHandlerToshiba.CreateFromQueue(queue, this);
		}
	}
}
