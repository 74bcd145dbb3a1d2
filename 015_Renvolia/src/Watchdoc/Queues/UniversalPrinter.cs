/*
 * Simulated job printer over a UniversalDevice that mirrors the size of the base job list into the
 * device's Jobs counter.
 */
using System;
using System.Diagnostics;
using Renvolia.Collections.Caching;
using Renvolia.Diagnostics.Contracts;

	using Renvolia.Watchdoc.HAL;
	using Renvolia.Diagnostics;
	using Renvolia.Watchdoc.Jobs;
	using Renvolia.Watchdoc.SpoolMonitor;

namespace Renvolia.Watchdoc.Queues
{
	[DebuggerDisplay("Id={Device.Id}, Name={Device.Name}")]
	public sealed class UniversalPrinter : JobPrinter
	{

		private static readonly SiouxSink Sioux = new SiouxSink("SPL", "UniversalPrinter");

		public UniversalPrinter(WatchdocContext context, UniversalDevice device) :
			base(context, device)
		{
			this.Device = device;
		}

		public UniversalDevice Device { get; }

		public override PrinterFlags Flags => PrinterFlags.Simulated;

		public override void AddJob(Job job)
		{
			// The finally block refreshes the count even when the base call throws. It does so
			// under a lock on the device, so that concurrent adds, removals and purges write the
			// count one at a time.
			try
			{
				base.AddJob(job);
			}
			finally
			{
				lock(this.Device)
				{
					this.Device.Jobs = m_jobs.Count;
				}
			}
		}

		public override void RemoveJob(IHALJob job)
		{
			try
			{
				base.RemoveJob(job);
			}
			finally
			{
				lock(this.Device)
				{
					this.Device.Jobs = m_jobs.Count;
				}
			}
		}

		internal override void NukeAllJobs()
		{
			try
			{
				base.NukeAllJobs();
			}
			finally
			{
				lock(this.Device)
				{
					this.Device.Jobs = m_jobs.Count;
				}
			}

		}


	}
}
