/*
 * Pairs a processing command with its parameter as one step of a JobProcessingProgram.
 */
namespace Renvolia.Watchdoc.PDL
{
	public struct JobProcessingInstruction
	{
		public JobProcessingCommand Command;
		public object Param;

		public JobProcessingInstruction(JobProcessingCommand cmd, object prm)
		{
			this.Command = cmd;
			this.Param = prm;
		}
	}
}
