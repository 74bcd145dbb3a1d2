using System;

namespace Renvolia.Watchdoc.DSP.Rest
{
	/// <summary>Marks an API action whose calls are logged, at the given level</summary>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class LogAttribute : Attribute
	{
		public LogAttribute()
		{ }

		public LogAttribute(LogLevel level)
		{
			this.Level = level;
		}

		public LogLevel? Level { get; }
	}
}
