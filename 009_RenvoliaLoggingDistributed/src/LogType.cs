namespace Renvolia.Logging.Distributed
{
	/// <summary>Enumerate differents kind of logs</summary>
	public enum LogType
	{
		/// <summary>Undefined type</summary>
		INVALID = 0,
		/// <summary>Text message (like a standard log file)</summary>
		TEXT = 1,
		/// <summary>Log is a message sent by the network stack</summary>
		PACKET = 2,
		/// <summary>Log is a message to keep track of a long running process</summary>
		WATCHDOC = 3,
		/// <summary>Log is a message exchanged with the debug server</summary>
		DSP = 4,
		/// <summary>Log is a message containing the details of an sent SQL Statement</summary>
		SQL = 5,
		/// <summary>Log is a message containing telemetry counters</summary>
		TELEMETRY = 6,
		/// <summary>Log is a message containing an assert statement</summary>
		ASSERT = 7,
	}
}
