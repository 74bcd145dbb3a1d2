using System;

namespace Renvolia.Web.Hosting
{

	/// <summary>Marks an action whose calls are logged, at a given level</summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
	public sealed class LogAttribute : Attribute
	{

		public LogAttribute()
		{ }

		public LogAttribute(LogLevel level)
		{
			this.Level = level;
		}

		/// <summary>Level of the log, or null for the default one</summary>
		public LogLevel? Level { get; }

	}

}
