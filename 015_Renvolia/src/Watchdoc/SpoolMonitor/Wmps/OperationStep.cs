using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
	/// <summary>
	/// Step of an operation; members reuse the STEP_ ids.
	/// </summary>
	public enum OperationStep
	{
		Completed = Const.STEP_END
	}
}
