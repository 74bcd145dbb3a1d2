using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
	/// <summary>
	/// Type of an operation's log line; members reuse the MESSAGE_TYPE_ ids, as WriteLogAsync
	/// stores them.
	/// </summary>
	public enum MessageType
	{
		Failure = Const.MESSAGE_TYPE_FAILURE,
		Warning = Const.MESSAGE_TYPE_WARNING,
		Information = Const.MESSAGE_TYPE_INFO,
		Error = Const.MESSAGE_TYPE_ERROR,
		Debug = Const.MESSAGE_TYPE_DEBUG
	}
}
