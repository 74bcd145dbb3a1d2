namespace Renvolia.Integration
{
	using System;
	using System.IO;
	using System.Threading;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Provides helpers for tracking the state of a service</summary>
	public static class StatusLock
	{
		private static readonly SiouxSink Sioux = new ("SRV", "StatusLock");

		private static string s_lockFilePath;

		private static State s_previousState;

		private static State s_currentState;

		/// <summary>Initialize the status monitoring</summary>
		/// <param name="lockFilePath">Path to the file that stores the state of the service (starting, started, stopped). Will be reset to 'U' (unknown) each time the service starts</param>
		public static void Init(string lockFilePath)
		{
			Contract.NotNull(lockFilePath);

			// Both start equal. The first state write moves the loaded value into PreviousState.
			s_lockFilePath = lockFilePath;
			s_currentState = ReadState();
			s_previousState = s_currentState;
		}

		/// <summary>Path to the status file</summary>
		public static string Path => s_lockFilePath;

		/// <summary>Current state of the service</summary>
		public static State CurrentState => s_currentState;

		/// <summary>Previous state of the service</summary>
		public static State PreviousState => s_previousState;

		private static State ReadState()
		{
			if (Sioux.IsProfile)
			{
				Sioux.Profile($"StatusLock.ReadingState: Loading {s_lockFilePath} ...");
			}

			// A missing file means Unknown, with no retry.
			if (!File.Exists(s_lockFilePath))
			{
				if (Sioux.IsDebug) Sioux.Debug("StatusLock.ReadState(): lock file not found");
				return State.Unknown;
			}


			int retryCount = 0;
			Exception? error = null;

			// Up to 5 attempts, 100 ms apart. A file that stays unreadable delays the caller by
			// about 500 ms before falling back to Unknown.
			while (retryCount < 5)
			{

				try
				{
					string state = File.ReadAllText(s_lockFilePath);
					// Parsing ignores case because WriteState stores names in upper case, e.g.
					// 'STARTED'. Content that does not parse also lands in the catch and is
					// retried.
					var previousState = (State) Enum.Parse(typeof(State), state, true);
					if (Sioux.IsDebug) Sioux.Debug($"StatusLock.ReadState(): Previous state was {previousState}");
					return previousState;
				}
				catch (Exception e)
				{
					error = e;
					Sioux.Warning($"StatusLock.ReadState() from {s_lockFilePath} failed: [{e.GetType().Name}] {e.Message}");
				}

				// Error Reading file, retrying. This generally means the file is in transit, or locked by another
				//  process, and should be short-lived. The more probable cause here is a QA service picking up
				//  a test-suite processing (generally file manipulations) as it is being executed by its own branch.
				retryCount++;
				Thread.Sleep(100);
			}

			// Cannot recover the file from its state.
			// -> most likely means an integration test failed in the middle
			// we shouldn't stop the service for all hosted applications because of this...
			Sioux.Error($"Failed to read status lock file after {retryCount} retries!", error);
			return State.Unknown;
		}

		private static void WriteState(State state)
		{
			// Before Init nothing is recorded, not even in memory.
			if (s_lockFilePath == null) return;

			// Memory is updated before the file write, so CurrentState reflects the request even
			// if every write attempt fails.
			s_previousState = s_currentState;
			s_currentState = state;

			if (Sioux.IsProfile)
			{
				Sioux.Profile($"StatusLock.WriteState: Setting {s_lockFilePath} to state {state} ...");
			}

			int retryCount = 0;
			Exception? error = null;

			while (retryCount < 5)
			{
				try
				{
					File.WriteAllText(s_lockFilePath, state.ToString().ToUpperInvariant());
					if (Sioux.IsDebug) Sioux.Debug($"StatusLock.WriteState({state})");
					return;
				}
				catch (IOException e)
				{
					error = e;
					Sioux.Warning($"StatusLock.WriteState({state}) to {s_lockFilePath} failed: {e.Message}");

					// error writing file, retrying (error is generally because the state file is being temporarly used by someone else, like a monitoring service
					retryCount++;
					// Only IOException pauses between attempts. Any other exception still uses up
					// one of the 5 attempts, with no pause.
					Thread.Sleep(20);
					continue;
				}
				catch (Exception e)
				{
					error = e;
					Sioux.Warning($"StatusLock.WriteState({state}) to {s_lockFilePath} failed (will not retry)", e);
					retryCount++;
					continue;
				}
			}

			Sioux.Error($"Failed to update status lock file to state {state} after {retryCount} retries!", error);
		}

		/// <summary>Update the file to reflect the Starting state</summary>
		public static void Starting()
		{
			WriteState(State.Starting);
		}

		/// <summary>Update the file to reflect the Started state</summary>
		public static void Started()
		{
			WriteState(State.Started);
		}

		/// <summary>Update the file to reflect the Stopped state</summary>
		public static void Stopped()
		{
			// A stop during machine shutdown is recorded as Shutdown instead of Stopped.
			WriteState(HardwareInfo.ComputerShutdownStarted ? State.Shutdown : State.Stopped);
		}

		/// <summary>Update the file to reflect when a service has crashed</summary>
		/// <remarks>This should only be used for non-Windows services</remarks>
		public static void Crashed()
		{
			WriteState(State.Crashed);
		}

		public enum State
		{
			Unknown,
			Starting,
			Started,
			Stopped,
			Shutdown, // => stopped by system shutdown
			Crashed,
		}

	}

}
