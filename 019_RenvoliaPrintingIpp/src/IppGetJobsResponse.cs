/*
 * Typed response listing the jobs returned for a Get-Jobs request. Each job is an
 * `IppJobAttributes` wrapping one job attribute group of the frame. Null elements are rejected in
 * the constructor and again when serializing, because `Jobs` can be replaced after construction.
 */
namespace Renvolia.Printing.Ipp
{
	using System;

	/// <summary>Response with the list of jobs in a queue of a printer</summary>
	public sealed class IppGetJobsResponse : IppResponseMessage
	{
		public override IppOperationId Operation => IppOperationId.GetJobs;

		/// <summary>
		/// A null `jobs` array is accepted. An array holding any null element throws before
		/// anything is stored.
		/// </summary>
		public IppGetJobsResponse(IppCollection op, IppJobAttributes[] jobs)
			: base(op, null)
		{
			if (jobs != null)
			{
				foreach (var job in jobs)
				{
					if (job == null)
						throw new ArgumentException("Collection of job attributes cannot contain a null element.");
				}
			}

			// The caller's array is stored as is. Later writes into it by the caller show up here,
			// which is why `Serialize` checks for nulls again.
			this.Jobs = jobs;
		}

		public IppGetJobsResponse()
			: base(new IppCollection(), null)
		{ }

		/// <summary>
		/// Setting this property skips the constructor's null-element check.
		/// </summary>
		public IppJobAttributes[] Jobs { get; set; }

		protected override void Serialize(IppMessageBuilder builder)
		{
			if (this.Jobs != null)
			{
				foreach (var job in this.Jobs)
				{
					// Throws partway through: jobs before the null one have already been added to
					// the builder.
					if (job == null) throw new ArgumentException("List of Jobs cannot contain a null reference.");
					builder.AddJob(job);
				}
			}
		}

		public static IppGetJobsResponse Parse(IppResponseFrame frame)
		{
			var attributes = frame.OperationAttributes;

			IppJobAttributes[] jobs;
			var x = frame.JobAttributes?.ToArray();
			// Both a missing and an empty job list give an empty array, so a parsed response never
			// has null `Jobs`.
			if (x == null || x.Length == 0)
			{
				jobs = Array.Empty<IppJobAttributes>();
			}
			else
			{
				// One wrapper per group, in frame order. For example, three job groups give a
				// three-element array with `jobs[0]` wrapping the first group.
				jobs = new IppJobAttributes[x.Length];
				for (int i = 0; i < x.Length; i++)
				{
					jobs[i] = new IppJobAttributes(x[i]);
				}
			}

			return new IppGetJobsResponse(attributes, jobs)
			{
				Version = frame.Version,
				RequestId = frame.RequestId,
			};
		}
	}
}
