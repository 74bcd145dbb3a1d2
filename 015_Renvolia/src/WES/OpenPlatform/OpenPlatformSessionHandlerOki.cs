/*
 * Oki version of the OpenPlatform session handler. It reports the WesOkiOP instance type, turns
 * MDS mode off, and supplies an Oki device when the base class calls
 * GetNewOpenPlatformDeviceInstance.
 */
using System;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Watchdoc.Queues;
using Renvolia.Authentication;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Diagnostics;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Collections.Caching;
using Renvolia.WES.OpenPlatform.SoapManagement;
using System.Data.Common;
using Renvolia.Watchdoc.HAL;
using Renvolia.WES.Models;

namespace Renvolia.WES.OpenPlatform
{
	public class OpenPlatformSessionHandlerOki : OpenPlatformSessionHandler
	{
		public OpenPlatformSessionHandlerOki(JobQueue queue, string netPodId, WesInstance instance)
			: base(queue, netPodId, instance)
		{
		}

		/// <summary>
		/// Rejects a null queue through Contract.NotNull before reading its Id, which is then used
		/// as the net pod id.
		/// </summary>
		public static OpenPlatformSessionHandlerOki CreateFromQueue(JobQueue queue, WesInstance instance)
		{
			Contract.NotNull(queue, nameof(queue));
			return new OpenPlatformSessionHandlerOki(queue, queue.Id, instance);
		}

		public override bool IsMDSMode { get { return false; } }

		public override InstanceType Type => InstanceType.WesOkiOP;

		protected override OpenPlatformDevice GetNewOpenPlatformDeviceInstance()
		{
			return new OpenPlatformDeviceOki(this);
		}
	}
}
