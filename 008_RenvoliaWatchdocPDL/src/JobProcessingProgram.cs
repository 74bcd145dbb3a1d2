/*
 * Keeps processing instructions in the order they were added; Reset empties the list so the
 * program can be refilled.
 */
using System.Collections.Generic;

namespace Renvolia.Watchdoc.PDL
{
	public sealed class JobProcessingProgram
	{
		public List<JobProcessingInstruction> Steps = new List<JobProcessingInstruction>();

		public void Reset()
		{
			this.Steps.Clear();
		}

		public void AddInstruction(JobProcessingInstruction i)
		{
			this.Steps.Add(i);
		}

		public void AddCommand(JobProcessingCommand cmd, object prm)
		{
			this.Steps.Add(new JobProcessingInstruction(cmd, prm));
		}

		/// <summary>
		/// Returns 0 if Steps, a public field, has been set to null.
		/// </summary>
		public int Count => this.Steps?.Count ?? 0;

		public JobProcessingInstruction this[int index] => this.Steps[index];

	}

}
