namespace Renvolia.Diagnostics.Logging
{
	using System;

	/// <summary>Target of the messages that a <see cref="Logger"/> lets through its level.</summary>
	public interface ILogSink
	{
		ILogProvider Provider { get; }

		void WriteMessage(LogLevel level, string source, string message, Exception error);
	}

}
