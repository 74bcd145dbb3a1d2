/*
 * Turns log calls into single text lines and hands them to a subclass-chosen output. WriteMessage
 * takes the UTC time of day from an injectable clock, picks a prefix by level, formats the time
 * without division, appends source, message and any exception, then calls WriteLine. Subclasses
 * target a TextWriter, System.Diagnostics.Trace, or nothing.
 */
#define TRACE

namespace Renvolia.Diagnostics.Logging
{
	using System;
	using System.Collections.Concurrent;
	using System.IO;
	using System.Runtime.CompilerServices;
	using System.Text;
	using Renvolia.Diagnostics.Contracts;
	using NodaTime;

	public static class LogProviderHelpers
	{

		/// <summary>
		/// Multiply-and-shift replaces division: each product gives the quotient for the divisor
		/// subtracted right after it, and (x*13)&gt;&gt;7 yields the tens digit. For 3723456 ms: hh
		/// 1, mn 2, ss 3, remainder 456, written 01:02:03.456.
		/// </summary>
		public static void FastFormatTime(StringBuilder sb, TimeSpan time)
		{
			// Reducing modulo one day makes a 25-hour span print as 01:00:00.000.
			int tod = (int) ((time.Ticks / TimeSpan.TicksPerMillisecond) % NodaConstants.MillisecondsPerDay);

			int hh = (int) (((long) (tod >> 7) * 9773437) >> 38);
			tod -= 3600000 * hh;
			int mn = (int) (((long) (tod >> 5) * 2290650) >> 32);
			tod -= 60000 * mn;
			int ss = (tod >> 3) * 67109 >> 23;
			tod -= 1000 * ss;
			//note: si nécessaire, on peut récupérer les ticks en multipliant tod par 10000...
			int d = ((hh * 13) >> 7);
			sb.Append((char) (d + '0'));
			sb.Append((char) (hh - 10 * d + '0'));
			sb.Append(':');
			d = ((mn * 13) >> 7);
			sb.Append((char) (d + '0'));
			sb.Append((char) (mn - 10 * d + '0'));
			sb.Append(':');
			d = ((ss * 13) >> 7);
			sb.Append((char) (d + '0'));
			sb.Append((char) (ss - 10 * d + '0'));
			sb.Append('.');
			// Hundreds, tens and units are emitted separately so the fraction always has three
			// digits.
			d = (tod * 41) >> 12;
			sb.Append((char) (d + '0'));
			tod -= 100 * d;
			d = (tod * 205) >> 11;
			sb.Append((char) (d + '0'));
			tod -= 10 * d;
			sb.Append((char) (tod + '0'));
		}
	}

	public abstract class TextLogProviderBase : ILogProvider, ILogSink
	{

		/// <summary>
		/// Per-thread, so WriteMessage calls on different threads never share a builder.
		/// </summary>
		[ThreadStatic]
		private static StringBuilder CachedInstance;

		/// <summary>
		/// Indexed by the level's integer plus one, so values -1 to 5 map to these seven entries;
		/// any other value throws IndexOutOfRangeException.
		/// </summary>
		private static readonly string[] Prefixes = new string[]
		{
			" ~~~~~ ",
			" ===== ",
			" TRACE ",
			" INFO  ",
			" WARN! ",
			"!ERROR ",
			"*FATAL "
		};

		public IClock Clock { get; }

		private LogLevelContainer Level { get; }

		protected TextLogProviderBase(LogLevel level = LogLevel.Debug, IClock clock = null)
		{
			this.Level = new LogLevelContainer(level);
			this.Clock = clock ?? SystemClock.Instance;
		}

		public void SetLevel(LogLevel level)
		{
			this.Level.SetValue(level);
		}

		/// <summary>
		/// Every logger gets this provider's one container, so a later SetLevel changes the value
		/// they all hold.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Logger CreateLogger(string name)
		{
			Contract.NotNull(name, nameof(name));
			return new Logger(this, this.Level, name);
		}

		ILogProvider ILogSink.Provider { get { return this; } }

		protected abstract void WriteLine(string line);

		public virtual void WriteMessage(LogLevel level, string source, string message, Exception error)
		{
			// HH:MM:SS.mmms

			var sourceDate = this.Clock.GetCurrentInstant().InUtc();

			var time = sourceDate.ToDateTimeUtc().TimeOfDay;

			string prefix = Prefixes[(int) level + 1];

			// On réutilise un StringBuilder en cache pour éviter de trop/à ré-allouer.
			var sb = CachedInstance;
			// Without a cached builder one of capacity 256 is allocated; otherwise the cached one
			// is cleared.
			if (sb == null)
			{ // lazy alloc
				sb = new StringBuilder(256);
			}
			else
			{ // is probably already large enough
				sb.Clear();
			}
			sb.Append(prefix);
			LogProviderHelpers.FastFormatTime(sb, time);
			sb.Append(" [").Append(source).Append("] ");
			sb.Append(message);
			if (error != null)
			{
				sb.Append(": ");
				// Each CRLF in the exception text gets a following '>' to mark continuation lines.
				sb.Append(error.ToString().Replace("\r\n", "\r\n>"));
			}

			var line = sb.ToString();
			this.WriteLine(line);

			// If the buffer is getting too big, we will loose the thread-static cache and let us be collected, mostly to accomodate tests that record large number of small messages,
			// or tests that print very large strings in the log...
			if (sb.Capacity > 1024)
			{
				// A builder whose capacity passed 1024 is removed from the thread-static field.
				CachedInstance = null;
			}
		}

	}

	public sealed class TextLogProvider : TextLogProviderBase
	{

		/// <summary>
		/// Console factories default to Info, the constructors to Debug.
		/// </summary>
		public static ILogProvider StdOut(LogLevel level = LogLevel.Info)
		{
			return new TextLogProvider(Console.Out, level);
		}

		public static ILogProvider StdError(LogLevel level = LogLevel.Info)
		{
			return new TextLogProvider(Console.Error, level);
		}

		public TextWriter Output { get; }

		public TextLogProvider(TextWriter output, LogLevel level = LogLevel.Debug, IClock clock = null)
			: base(level, clock)
		{
			this.Output = output;
		}

		protected override void WriteLine(string line)
		{
			this.Output.WriteLine(line);
		}

	}

	public sealed class TraceLogProvider : TextLogProviderBase
	{

		public TraceLogProvider(LogLevel level = LogLevel.Debug, IClock clock = null)
			: base(level, clock)
		{ }

		protected override void WriteLine(string line)
		{
			System.Diagnostics.Trace.WriteLine(line);
		}

	}

	public sealed class DebugLogProvider : TextLogProviderBase
	{

		public DebugLogProvider(LogLevel level = LogLevel.Debug, IClock clock = null)
			: base(level, clock)
		{ }

		/// <summary>
		/// Discards every message without formatting it.
		/// </summary>
		public override void WriteMessage(LogLevel level, string source, string message, Exception error)
		{
		}

		protected override void WriteLine(string line)
		{
			// on ne l'appelle jamais ?
		}

	}

}
