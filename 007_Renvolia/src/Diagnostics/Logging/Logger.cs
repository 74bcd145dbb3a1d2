using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Renvolia.Diagnostics.Logging
{

	/// <summary>
	/// default(Logger) has no level and no sink. The Is* checks and write methods treat it as
	/// disabled, GetLevel and IsEnabled throw NullReferenceException, and Provider throws
	/// InvalidOperationException.
	/// </summary>
	[DebuggerDisplay("Name={" + nameof(Name) + "}, Level={" + nameof(Level) + "}")]
	public readonly struct Logger
	{

		/// <summary>
		/// The container is shared, so a level change takes effect in every copy of this struct
		/// without rebuilding it.
		/// </summary>
		private readonly LogLevelContainer? Level;
		private readonly ILogSink? Sink;

		public readonly string Name;

		/// <param name="level">An object that exposes the current (and if necessary changing) log level</param>
		/// <param name="sink">Target of the logger</param>
		/// <param name="name">Name of the logger, passed along with each message.</param>
		public Logger(ILogSink? sink, LogLevelContainer? level, string name)
		{
			this.Level = level;
			this.Sink = sink;
			this.Name = name;
		}

		/// <summary>
		/// Unlike the Is* properties, this does not check for a null Level.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public LogLevel GetLevel() => this.Level!.Value;

		/// <summary>
		/// A level is enabled when the configured value is numerically at or above it.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool IsEnabled(LogLevel level) => this.Level!.Value >= level;

		public ILogProvider Provider => this.Sink?.Provider ?? YouForgotToAssignTheLoggerInstance();

		/// <summary>
		/// Stops in an attached debugger before throwing.
		/// </summary>
		private static ILogProvider YouForgotToAssignTheLoggerInstance()
		{
			if (Debugger.IsAttached) Debugger.Break(); // you're going to have a bad time...
			throw new InvalidOperationException("This Logger instance was not properly initialized!");
		}

		/// <summary>Enabled if the log is <see cref="LogLevel.Profile"/></summary>
		/// <remarks>Use this to immediately adapt the code flow if this level is not active!</remarks>
		public bool IsProfile
		{
			// A null Level reads as disabled, here and in every check below.
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => this.Level?.IsProfile == true;
		}

		/// <summary>Write a string message at the profile level</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Profile(string message)
		{
			// Sink is dereferenced whenever Level is set. A Logger built with a level but no sink
			// throws NullReferenceException on the first enabled write, so pass both or neither.
			if (this.Level?.IsProfile == true)
				this.Sink!.WriteMessage(LogLevel.Profile, this.Name, message, null);
		}

		/// <summary>Write an interpolated message at the profile level</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ProfileInv(FormattableString message)
		{
			// The caller builds the FormattableString and boxes its arguments before this check,
			// and only the formatting is skipped when disabled. Hot paths should test IsProfile
			// first. Formatting uses the invariant culture, whatever the thread's culture.
			if (this.Level?.IsProfile == true)
				this.Sink!.WriteMessage(LogLevel.Profile, this.Name, message.ToString(CultureInfo.InvariantCulture), null);
		}

		/// <summary>Enabled if the log is <see cref="LogLevel.Debug"/></summary>
		/// <remarks>Use this to immediately adapt the code flow if this level is not active!</remarks>
		public bool IsDebug
		{
			// The getter is inlined and the write methods are not, so a guard at the call site
			// stays small.
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => this.Level?.IsDebug == true;
		}

		/// <summary>Write a string message at the debug level</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Debug(string message)
		{
			if (this.Level?.IsDebug == true)
				this.Sink!.WriteMessage(LogLevel.Debug, this.Name, message, null);
		}

		/// <summary>Write an interpolated message at the debug level</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void DebugInv(FormattableString message) //note: Inv means "InvariantCulture", to shorten the method name
		{
			if (this.Level?.IsDebug == true)
				this.Sink!.WriteMessage(LogLevel.Debug, this.Name, message.ToString(CultureInfo.InvariantCulture), null);
		}

		/// <summary>Enabled if the log is <see cref="LogLevel.Verbose"/></summary>
		/// <remarks>Use this to immediately adapt the code flow if this level is not active!</remarks>
		public bool IsVerbose
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => this.Level?.IsVerbose == true;
		}

		/// <summary>Write a string message at the verbose level</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Verbose(string message)
		{
			if (this.Level?.IsVerbose == true)
				this.Sink!.WriteMessage(LogLevel.Verbose, this.Name, message, null);
		}

		/// <summary>Write an interpolated message at the verbose level</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void VerboseInv(FormattableString message)
		{
			if (this.Level?.IsVerbose == true)
				this.Sink!.WriteMessage(LogLevel.Verbose, this.Name, message.ToString(CultureInfo.InvariantCulture), null);
		}

		/// <summary>Enabled if the log is <see cref="LogLevel.Info"/></summary>
		/// <remarks>Use this to immediately adapt the code flow if this level is not active!</remarks>
		public bool IsInfo
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => this.Level?.IsInfo == true;
		}

		/// <summary>Write a string message at the info level</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Info(string message)
		{
			if (this.Level?.IsInfo == true)
				this.Sink!.WriteMessage(LogLevel.Info, this.Name, message, null);
		}

		/// <summary>Write an interpolated message at the info level</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void InfoInv(FormattableString message)
		{
			if (this.Level?.IsInfo == true)
				this.Sink!.WriteMessage(LogLevel.Info, this.Name, message.ToString(CultureInfo.InvariantCulture), null);
		}

		/// <summary>Enabled if the log is <see cref="LogLevel.Warning"/></summary>
		/// <remarks>Use this to immediately adapt the code flow if this level is not active!</remarks>
		public bool IsWarning
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => this.Level?.IsWarning == true;
		}

		/// <summary>Write a string message at the warning level</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Warning(string message, Exception? error = null)
		{
			// Only warning, error and fatal carry an exception. Lower levels always pass null.
			if (this.Level?.IsWarning == true)
				this.Sink!.WriteMessage(LogLevel.Warning, this.Name, message, error);
		}

		/// <summary>Write an interpolated message at the warning level</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void WarningInv(FormattableString message, Exception? error = null)
		{
			if (this.Level?.IsWarning == true)
				this.Sink!.WriteMessage(LogLevel.Warning, this.Name, message.ToString(CultureInfo.InvariantCulture), error);
		}

		/// <summary>Enabled if the log is <see cref="LogLevel.Error"/></summary>
		/// <remarks>Use this to immediately adapt the code flow if this level is not active!</remarks>
		public bool IsError
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => this.Level?.IsError == true;
		}

		/// <summary>Write a string message at the error level</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Error(string message, Exception? error = null)
		{
			if (this.Level?.IsError == true)
				this.Sink!.WriteMessage(LogLevel.Error, this.Name, message, error);
		}

		/// <summary>Write an interpolated message at the error level</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ErrorInv(FormattableString message, Exception? error = null)
		{
			if (this.Level?.IsError == true)
				this.Sink!.WriteMessage(LogLevel.Error, this.Name, message.ToString(CultureInfo.InvariantCulture), error);
		}

		/// <summary>Enabled if the log is <see cref="LogLevel.Fatal"/></summary>
		/// <remarks>Use this to immediately adapt the code flow if this level is not active!</remarks>
		public bool IsFatal
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => this.Level?.IsFatal == true;
		}

		/// <summary>Write a string message at the fatal level</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Fatal(string message, Exception? error = null)
		{
			if (this.Level?.IsFatal == true)
				this.Sink!.WriteMessage(LogLevel.Fatal, this.Name, message, error);
		}

		/// <summary>Write an interpolated message at the fatal level</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void FatalInv(FormattableString message, Exception? error = null)
		{
			if (this.Level?.IsFatal == true)
				this.Sink!.WriteMessage(LogLevel.Fatal, this.Name, message.ToString(CultureInfo.InvariantCulture), error);
		}
	}

}
