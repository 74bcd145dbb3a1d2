using System;
using System.Diagnostics;

namespace Renvolia.Printing.Ipp
{

	/// <summary>Response to a Print-Job request</summary>
	[DebuggerDisplay("Job #{JobUri} ({JobState})")]
	public sealed class IppPrintJobResponse : IppResponseMessage
	{

		/// <summary>Job Object Attributes</summary>
		internal readonly IppCollection _Job;

		public override IppOperationId Operation => IppOperationId.PrintJob;

		public IppPrintJobResponse(IppCollection attributes, IppCollection? job)
			: base(attributes)
		{
			// _Job is never null after construction, so the property accessors read it without
			// checks.
			_Job = job ?? new IppCollection();
		}

		public IppPrintJobResponse()
			: base(null)
		{
			_Job = new IppCollection();
		}

		/// <summary>Unique identifier of the job</summary>
		public int? JobId { get => _Job.Integer("job-id"); set => _Job.Integer("job-id", value); }

		/// <summary>URI of the newly created job that the printer has accepted (MAY be different from the target printer URI)</summary>
		public Uri? JobUri { get => _Job.Uri("job-uri"); set => _Job.Uri("job-uri", value); }

		/// <summary>Current state of the job</summary>
		public IppJobState? JobState { get => _Job.Enum<IppJobState>("job-state"); set => _Job.Enum<IppJobState>("job-state", value); }

		/// <summary>Additional information about the job's current state</summary>
		public IReadOnlyList<string>? JobStateReasons { get => _Job.Keywords("job-state-reasons"); set => _Job.Keywords("job-state-reasons", value); }

		/// <summary>Additional information about the job's state, that can be shown to a user or operator</summary>
		public string? JobStateMessage { get => _Job.Text("job-state-message"); set => _Job.Text("job-state-message", value); }

		/// <summary>Number of jobs that have a state of 'pending' and that will be run before this job</summary>
		public int? NumberOfInterveningJobs { get => _Job.Integer("number-of-intervening-jobs"); set => _Job.Integer("number-of-intervening-jobs", value); }


		#region Serialization...

		private static readonly string[] SerializedAttributes =
		[
			"job-id",
			"job-uri",
			"job-state",
			"job-state-reasons",
			"job-state-message",
			"number-of-intervening-jobs"
		];

		protected override void Serialize(IppMessageBuilder builder)
		{
			// create the job group, and copy the known attributes
			var job = builder.AddJob();
			// Only the listed job attributes are written, and others held in _Job are dropped. The
			// job group is added even when none of them is set.
			_Job.CopyTo(job, SerializedAttributes);
		}

		public static IppPrintJobResponse Parse(IppResponseFrame frame)
		{
			var op = frame.OperationAttributes;
			// Only the first job group is used. When the frame has none this is null, which yields
			// an empty _Job.
			var job = frame.JobAttributes?.FirstOrDefault();

			return new IppPrintJobResponse(op, job)
			{
				Version = frame.Version,
				RequestId = frame.RequestId,
			};
		}

		#endregion

	}

}
