/*
 * Each instance is a per-component logging front end that holds a fixed prefix and hands messages
 * to the static SiouxLog. Every level method first reads that level's static flag on SiouxLog, so
 * a disabled level returns before any text is formatted. Most levels have overloads for a plain
 * string, for a FormattableString formatted with the invariant culture, and obsolete params
 * overloads that use string.Format. Most Warning, Error, Fatal and Audit overloads delegate to the
 * matching SiouxLog method. The FormattableString Warning and Error overloads that take a
 * stack-trace flag instead build a suffix with FormatSuffix and call InternalTrace directly. The
 * Is* properties expose the same flags so callers can skip costly work.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Diagnostics.Logging;

namespace Renvolia.Diagnostics
{

	[DebuggerDisplay("")]
	public sealed class SiouxSink
	{
		/// <summary>
		/// Profile lines go through InternalTrace with this value of -1 as their level; a C# enum
		/// cast accepts any int, so it need not match a named LogLevel member.
		/// </summary>
		private const LogLevel ProfileLevel = (LogLevel) (-1);

		/// <summary>
		/// Kept bare, without the prefix or padding, for the component text added to event log
		/// messages.
		/// </summary>
		private readonly string m_component;
		/// <summary>
		/// Passed to every SiouxLog call as the line prefix, and also used to compute event log
		/// ids.
		/// </summary>
		private readonly string m_prefix;

		/// <summary>
		/// Reads SiouxTrace's value each time; nothing is cached on the instance.
		/// </summary>
		public bool ShouldTraceExceptIfProcessIsTerminating
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return SiouxTrace.ShouldTraceExceptIfProcessIsTerminating; }
		}

		/// <summary>
		/// Both arguments must be non-null. For example, prefix "App" and component "Db" give
		/// "App|Db", which is 6 characters and so gets 10 spaces of padding to reach 16; a longer
		/// prefix is kept unchanged.
		/// </summary>
		public SiouxSink(string prefix, string component)
		{
			Contract.NotNull(prefix, "prefix");
			Contract.NotNull(component, "component");

			m_component = component;

			m_prefix = prefix + "|" + component;
			//note: purely cosmetic to get texts lines to align, but for a consumer it doesn't makes much difference
			if (m_prefix.Length < 16) m_prefix += new string(' ', 16 - m_prefix.Length);
		}



		#region Debug...

		/// <summary>
		/// Every tag passed to InternalTrace in this class, such as "  =====", "  TRACE", "  INFO "
		/// and "  ~~~~~", is seven characters long.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Debug(string msg)
		{
			if (SiouxLog.s_isDebug) SiouxLog.InternalTrace(LogLevel.Debug, "  =====", m_prefix, msg);
		}

		/// <summary>
		/// ToString runs only inside the check, so with Debug off the arguments are captured by the
		/// caller but never formatted.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Debug(FormattableString msg)
		{
			if (SiouxLog.s_isDebug) SiouxLog.InternalTrace(LogLevel.Debug, "  =====", m_prefix, msg.ToString(CultureInfo.InvariantCulture));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Debug(Func<string> msg)
		{
			// The message is built only when the level is enabled.
			if (SiouxLog.s_isDebug) SiouxLog.InternalTrace(LogLevel.Debug, "  =====", m_prefix, msg());
		}

		[Obsolete("Use string interpolation!")]
		public void Debug(string msg, params object[] args)
		{
			// A format string whose placeholders do not match args throws FormatException, but
			// only when Debug is enabled.
			if (SiouxLog.s_isDebug) SiouxLog.InternalTrace(LogLevel.Debug, "  =====", m_prefix, string.Format(CultureInfo.InvariantCulture, msg, args));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void DebugInvariantFormat(string msg)
		{
			// Passes msg on as is, with no formatting step, by the same path as Debug(string).
			if (SiouxLog.s_isDebug) SiouxLog.InternalTrace(LogLevel.Debug, "  =====", m_prefix, msg);
		}

		#endregion

		#region Verbose...

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Verbose(string msg)
		{
			// Verbose output is written at LogLevel.Trace and is guarded by s_isVerbose, not by a
			// Trace-named flag.
			if (SiouxLog.s_isVerbose) SiouxLog.InternalTrace(LogLevel.Trace, "  TRACE", m_prefix, msg);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Verbose(FormattableString msg)
		{
			if (SiouxLog.s_isVerbose) SiouxLog.InternalTrace(LogLevel.Trace, "  TRACE", m_prefix, msg.ToString(CultureInfo.InvariantCulture));
		}

		[Obsolete("Use string interpolation!")]
		public void Verbose(string msg, params object[] args)
		{
			if (SiouxLog.s_isVerbose) SiouxLog.InternalTrace(LogLevel.Trace, "  TRACE", m_prefix, string.Format(CultureInfo.InvariantCulture, msg, args));
		}

		/// <summary>The format is only built, then filled with the invariant culture, when the level is enabled.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void VerboseC(Func<string> format, params object[] args)
		{
			if (SiouxLog.s_isVerbose) SiouxLog.InternalTrace(LogLevel.Trace, "  TRACE", m_prefix, string.Format(CultureInfo.InvariantCulture, format(), args));
		}

		#endregion

		#region Info...

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Info(string msg)
		{
			// The tag's trailing space pads "INFO" to the same seven characters as the other tags.
			if (SiouxLog.s_isInfo) SiouxLog.InternalTrace(LogLevel.Information, "  INFO ", m_prefix, msg);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Info(FormattableString msg)
		{
			if (SiouxLog.s_isInfo) SiouxLog.InternalTrace(LogLevel.Information, "  INFO ", m_prefix, msg.ToString(CultureInfo.InvariantCulture));
		}

		[Obsolete("Use string interpolation!")]
		public void Info(string msg, params object[] args)
		{
			if (SiouxLog.s_isInfo) SiouxLog.InternalTrace(LogLevel.Information, "  INFO ", m_prefix, string.Format(CultureInfo.InvariantCulture, msg, args));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void InfoC(Func<string> format, params object[] args)
		{
			// As in VerboseC, the format delegate is invoked only when the level is enabled.
			if (SiouxLog.s_isInfo) SiouxLog.InternalTrace(LogLevel.Information, "  INFO ", m_prefix, string.Format(CultureInfo.InvariantCulture, format(), args));
		}

		#endregion

		#region Warning...

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Warning(string msg)
		{
			// This overload sends no exception and never writes to the event log; only the
			// three-argument overload lets the caller set writeToEventLog.
			if (SiouxLog.s_isWarning) SiouxLog.Warning(m_prefix, msg, null, false);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Warning(FormattableString msg)
		{
			if (SiouxLog.s_isWarning) SiouxLog.Warning(m_prefix, msg.ToString(CultureInfo.InvariantCulture), null, false);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Warning(string msg, Exception e)
		{
			if (SiouxLog.s_isWarning) SiouxLog.Warning(m_prefix, msg, e, false);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Warning(FormattableString msg, Exception e)
		{
			if (SiouxLog.s_isWarning) SiouxLog.Warning(m_prefix, msg.ToString(CultureInfo.InvariantCulture), e, false);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Warning(string msg, Exception e, bool writeToEventLog)
		{
			if (SiouxLog.s_isWarning) SiouxLog.Warning(m_prefix, msg, e, writeToEventLog);
		}

		/// <summary>With <paramref name="stackTrace"/>, the caller's stack follows the message, so that the code path shows in the log.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Warning(FormattableString msg, Exception e = null, bool stackTrace = false)
		{
			// new StackTrace(1, false) skips this method's own frame and collects no file or line
			// information. A string-typed message with a bool third argument binds to
			// Warning(string, Exception, bool), which sets writeToEventLog instead of adding a
			// stack trace.
			if (SiouxLog.s_isWarning) SiouxLog.InternalTrace(LogLevel.Warning, SiouxLog.PREFIX_WARN, m_prefix, msg.ToString(CultureInfo.InvariantCulture), FormatSuffix(e, stackTrace ? new StackTrace(1, false) : null));
		}

		#endregion

		#region Error...

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Error(string msg)
		{
			// Same pattern as Warning, but guarded by s_isError and routed to SiouxLog.Error.
			if (SiouxLog.s_isError) SiouxLog.Error(m_prefix, msg, null, false);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Error(FormattableString msg)
		{
			if (SiouxLog.s_isError) SiouxLog.Error(m_prefix, msg.ToString(CultureInfo.InvariantCulture), null, false);
		}


		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Error(string msg, Exception e)
		{
			if (SiouxLog.s_isError) SiouxLog.Error(m_prefix, msg, e, false);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Error(FormattableString msg, Exception e)
		{
			if (SiouxLog.s_isError) SiouxLog.Error(m_prefix, msg.ToString(CultureInfo.InvariantCulture), e, false);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Error(string msg, Exception e, bool writeToEventLog)
		{
			if (SiouxLog.s_isError) SiouxLog.Error(m_prefix, msg, e, writeToEventLog);
		}

		[Obsolete("Use string interpolation!")]
		public void Error(string msg, params object[] args)
		{
			// Formats with the invariant culture before forwarding, with no exception and no event
			// log write.
			if (SiouxLog.s_isError) SiouxLog.Error(m_prefix, string.Format(CultureInfo.InvariantCulture, msg, args), null, false);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Error(FormattableString msg, Exception e = null, bool stackTrace = false)
		{
			// Same suffix building as the stack-trace Warning overload, but with the error tag and
			// level.
			if (SiouxLog.s_isError) SiouxLog.InternalTrace(LogLevel.Error, SiouxLog.PREFIX_ERROR, m_prefix, msg.ToString(CultureInfo.InvariantCulture), FormatSuffix(e, stackTrace ? new StackTrace(1, false) : null));
		}

		private static string FormatSuffix(Exception e, StackTrace caller)
		{
			// The exception part always comes first, and the caller's stack is appended after it.
			string suffix = SiouxLog.FormatExceptionStackTrace(e);
			if (caller == null) return suffix;
			// same "> " continuation lines as an exception's stack
			return suffix + "\r\n# Stack trace:" + SiouxLog.EXCEPTION_NEWLINE + caller.ToString().TrimEnd().Replace(Environment.NewLine, SiouxLog.EXCEPTION_NEWLINE);
		}

		#endregion

		#region Fatal...

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Fatal(string msg)
		{
			// The Fatal overloads have no writeToEventLog parameter; SiouxLog.Fatal receives only
			// the prefix, the text and the exception.
			if (SiouxLog.s_isFatal) SiouxLog.Fatal(m_prefix, msg, null);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Fatal(FormattableString msg)
		{
			if (SiouxLog.s_isFatal) SiouxLog.Fatal(m_prefix, msg.ToString(CultureInfo.InvariantCulture), null);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Fatal(string msg, Exception e)
		{
			if (SiouxLog.s_isFatal) SiouxLog.Fatal(m_prefix, msg, e);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Fatal(FormattableString msg, Exception e)
		{
			if (SiouxLog.s_isFatal) SiouxLog.Fatal(m_prefix, msg.ToString(CultureInfo.InvariantCulture), e);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Fatal(Exception e)
		{
			// Supplies a fixed message so that an exception can be logged without caller text.
			if (SiouxLog.s_isFatal) SiouxLog.Fatal(m_prefix, "A fatal exception has occurred!", e);
		}

		#endregion
		
		#region EventLog...

		/// <summary>
		/// Log a message to the event log.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void EventLog(string msg, EventLogEntryType type)
		{
			// When no event log is configured, the message is dropped, with no fallback to the
			// trace output.
			if (SiouxLog.s_eventLog != null)
			{
				// Information and SuccessAudit entries keep the caller's text as is; any other
				// type gets component, thread and task lines appended. For example, an unnamed
				// thread with managed id 7 adds "Thread: #7".
				if (type != EventLogEntryType.Information && type != EventLogEntryType.SuccessAudit)
				{
					msg += "\r\nComponent: " + m_component;
					msg += "\r\nThread: " + (Thread.CurrentThread.Name ?? ("#" + Thread.CurrentThread.ManagedThreadId.ToString()));

					int? taskId = Task.CurrentId;
					// Task.CurrentId is null outside a running task, so the Task line is then left
					// out.
					if (taskId != null)
					{
						msg += "\r\nTask: #" + taskId.Value.ToString();
					}
				}
				// The event id is computed from m_prefix with its padding included.
				SiouxLog.EventLog(msg, null, type, SiouxLog.MakeEventIdFromPrefix(m_prefix));
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void EventLog(string msg, Exception e, EventLogEntryType type)
		{
			if (SiouxLog.s_eventLog != null)
			{
				// Whatever type is passed, the text is prefixed with "Error in Component", and no
				// thread or task lines are added.
				SiouxLog.EventLog("Error in Component " + m_component + " : " + msg, e, type, SiouxLog.MakeEventIdFromPrefix(m_prefix));
			}
		}

		#endregion

		#region Audit...

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Audit(string msg, bool failure = false)
		{
			// Prefixes the outcome. For example, Audit("login", true) sends "FAILURE: login",
			// while the default sends "SUCCESS: login".
			if (SiouxLog.s_isAudit) SiouxLog.Audit(m_prefix, (failure ? "FAILURE: " : "SUCCESS: ") + msg);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Audit(FormattableString msg, bool failure)
		{
			// Unlike the string overload, failure has no default here.
			if (SiouxLog.s_isAudit) SiouxLog.Audit(m_prefix, (failure ? "FAILURE: " : "SUCCESS: ") + msg.ToString(CultureInfo.InvariantCulture));
		}
		#endregion

		#region Profile...

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Profile(string msg)
		{
			// Guarded by s_isProfile and written at the cast ProfileLevel rather than at a named
			// level.
			if (SiouxLog.s_isProfile) SiouxLog.InternalTrace(ProfileLevel, "  ~~~~~", m_prefix, msg);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Profile(FormattableString msg)
		{
			if (SiouxLog.s_isProfile) SiouxLog.InternalTrace(ProfileLevel, "  ~~~~~", m_prefix, msg.ToString(CultureInfo.InvariantCulture));
		}

		[Obsolete("Use string interpolation!")]
		public void Profile(string msg, params object[] args)
		{
			if (SiouxLog.s_isProfile) SiouxLog.InternalTrace(ProfileLevel, "  ~~~~~", m_prefix, string.Format(CultureInfo.InvariantCulture, msg, args));
		}
		#endregion

		#region QUERY...
		/// <summary>
		/// Each query property reads the same static flag that the matching methods check, so its
		/// value is shared by every SiouxSink instance.
		/// </summary>
		public bool IsDebug
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			[TargetedPatchingOptOut("Performance critical")]
			get { return SiouxLog.s_isDebug; }
		}

		public bool IsVerbose
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			[TargetedPatchingOptOut("Performance critical")]
			get { return SiouxLog.s_isVerbose; }
		}

		public bool IsInfo
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			[TargetedPatchingOptOut("Performance critical")]
			get { return SiouxLog.s_isInfo; }
		}

		public bool IsWarning
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			[TargetedPatchingOptOut("Performance critical")]
			get { return SiouxLog.s_isWarning; }
		}

		public bool IsError
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			[TargetedPatchingOptOut("Performance critical")]
			get { return SiouxLog.s_isError; }
		}

		public bool IsFatal
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			[TargetedPatchingOptOut("Performance critical")]
			get { return SiouxLog.s_isFatal; }
		}

		public bool IsAudit
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			[TargetedPatchingOptOut("Performance critical")]
			get { return SiouxLog.s_isAudit; }
		}

		public bool IsProfile
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			[TargetedPatchingOptOut("Performance critical")]
			get { return SiouxLog.s_isProfile; }
		}

		#endregion
	}
}
