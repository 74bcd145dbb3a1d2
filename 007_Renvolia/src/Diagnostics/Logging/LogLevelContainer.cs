/*
 * Holds a logger's minimum level as a mutable integer and answers threshold checks with plain
 * integer comparisons against it. Extension methods build logger names from a component type plus
 * an optional module and tag, and forward time formatting to LogProviders. A provider that
 * discards everything hands out loggers with a fresh container set to LogLevel.None.
 */
#region Using DEBUG ...

#define TRACE

#endregion

namespace Renvolia.Diagnostics.Logging
{
	using System;
	using System.Diagnostics;
	using System.Runtime.CompilerServices;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Memory.Unmanaged;
	using Renvolia.Serialization;
	using NodaTime;

	/// <summary>
	/// Lower stored values let more through, and SetValue can change the value after construction.
	/// </summary>
	[DebuggerDisplay("{m_level}")]
	public sealed class LogLevelContainer
	{
		/// <summary>Level of the profile messages, below Debug.</summary>
		public const LogLevel LEVEL_PROFILE = LogLevel.Profile;

		private PaddedInt32 m_level;

		public LogLevelContainer(LogLevel level)
		{
			m_level = new PaddedInt32((int) level);
		}

		public void SetValue(LogLevel level)
		{
			m_level.Value = (int) level;
		}

		public LogLevel Value
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return (LogLevel) m_level.Value; }
		}

		/// <summary>
		/// True when the stored value is at or below the given level's value; with 2 stored, a
		/// level valued 3 passes and one valued 1 does not.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool AtLeast(LogLevel level)
		{
			return m_level.Value <= (int) level;
		}

		/// <summary>
		/// Each Is* property compares the stored value with a fixed integer, from -1 here up to 5
		/// for IsFatal, not with a LogLevel member.
		/// </summary>
		public bool IsProfile
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_level.Value <= -1; }
		}

		public bool IsDebug
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_level.Value <= 0; }
		}

		public bool IsVerbose
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_level.Value <= 1; }
		}

		public bool IsInfo
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_level.Value <= 2; }
		}

		public bool IsWarning
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_level.Value <= 3; }
		}

		public bool IsError
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_level.Value <= 4; }
		}

		public bool IsFatal
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_level.Value <= 5; }
		}

	}

	public static class LogProviderExtensions
	{

		public static Logger CreateLogger<TComponent>(this ILogProvider logger)
		{
			return logger.CreateLogger(TypeHelper.GetFriendlyName(typeof(TComponent)));
		}

		/// <summary>
		/// The name is module, a colon, then the friendly name of self's runtime type when self is
		/// non-null, otherwise of TComponent; a subclass instance passed as its base type is named
		/// after the subclass.
		/// </summary>
		public static Logger CreateLogger<TComponent>(this ILogProvider logger, string module, TComponent self)
		{
			return logger.CreateLogger(module + ":" + TypeHelper.GetFriendlyName(self != null ? self.GetType() : typeof(TComponent)));
		}

		/// <summary>
		/// Same as above with a colon and the tag appended.
		/// </summary>
		public static Logger CreateLogger<TComponent>(this ILogProvider logger, string module, TComponent self, string tag)
		{
			return logger.CreateLogger(module + ":" + TypeHelper.GetFriendlyName(self != null ? self.GetType() : typeof(TComponent)) + ":" + tag);
		}

		/// <summary>
		/// These extensions only forward to LogProviders, which decides the output format.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static string FormatDuration(this TimeSpan duration)
		{
			return LogProviders.FormatDuration(duration);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static string FormatTime(this DateTime time)
		{
			return LogProviders.FastFormatTime(time);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static string FormatShortTime(this DateTime time)
		{
			return LogProviders.FastFormatShortTime(time);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static string FormatDate(this DateTime date)
		{
			return LogProviders.FastFormatDate(date);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static string FormatShortDate(this DateTime date)
		{
			return LogProviders.FastFormatShortDate(date);
		}
	}

	/// <summary>Logger qui ne fait rien</summary>
	public sealed class NullLogProvider : ILogProvider, ILogSink
	{
		/// <summary>
		/// Shared instance, though each CreateLogger call still builds a new container set to
		/// LogLevel.None.
		/// </summary>
		public static readonly ILogProvider Instance = new NullLogProvider();

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Logger CreateLogger(string name)
		{
			Contract.NotNull(name, nameof(name));
			return new Logger(this, new LogLevelContainer(LogLevel.None), name);
		}

		ILogProvider ILogSink.Provider { get { return this; } }

		/// <summary>
		/// Drops every message, including its exception.
		/// </summary>
		public void WriteMessage(LogLevel level, string source, string message, Exception error) 
		{
			//do nothing !
		}

	}
}
