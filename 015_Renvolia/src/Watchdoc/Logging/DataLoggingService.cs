using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Tools;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Statistics;
using Renvolia.Threading.Tasks;
using Renvolia;
using Renvolia.Watchdoc.SpoolMonitor;

namespace Renvolia.Watchdoc.Logging
{
	/// <summary>Background service that stores performance metrics periodically into the database</summary>
	/// <remarks>This service runs on 3 different levels, each with a different precision and data set</remarks>
	public class DataLoggingService
	{

		private static readonly SiouxSink Sioux = new SiouxSink("DATA", "DataLoggingService");

		/// <summary>Default Date Origin for time slots</summary>
		internal static readonly DateTime DateOrigin = new DateTime(2005, 1, 1, 0, 0, 0);

		/// <summary>Interval between two 'Grab' operation using System Timer</summary>
		public static readonly TimeSpan DefaultGrabQuanta = TimeSpan.FromMinutes(1);

		/// <summary>Interval between two 'Store' operation using System Timer</summary>
		public static readonly TimeSpan DefaultStoreQuanta = TimeSpan.FromMinutes(5);

		/// <summary>Interval between two 'Collect' operation using System Timer</summary>
		public static readonly TimeSpan DefaultCrunchQuanta = TimeSpan.FromMinutes(60);

		/// <summary>Interval between two 'Archive' operation using System Timer</summary>
		public static readonly TimeSpan DefaultArchiveQuanta = TimeSpan.FromHours(24);
		     
		/// <summary>Duration before a stored value is deleted (e.g. 7 days + 1 hour)</summary>
		public static readonly TimeSpan DefaultDeleteStoredQuanta = TimeSpan.FromHours(24 * 7 + 1);

		/// <summary>Duration before a crunched value is deleted (e.g.: 1 year + 1 week)</summary>
		public static readonly TimeSpan DefaultDeleteCrunchedQuanta = TimeSpan.FromDays(365 + 7);

		/// <summary>Interval between two 'Grab' operation using System Timer</summary>
		private static readonly TimeSpan s_quantaGrab = DefaultGrabQuanta;

		/// <summary>Interval between two 'Store' operation using System Timer</summary>
		private static readonly TimeSpan s_quantaStore = DefaultStoreQuanta;

		/// <summary>Interval between two 'Collect' operation using System Timer</summary>
		private static readonly TimeSpan s_quantaCrunch = DefaultCrunchQuanta;

		/// <summary>Interval between two 'Archive' operation using System Timer</summary>
		private static readonly TimeSpan s_quantaArchive = DefaultArchiveQuanta;

		/// <summary>Duration before a stored value is deleted (e.g. 7 days + 1 hour)</summary>
		private static readonly TimeSpan s_quantaDeleteStored = DefaultDeleteStoredQuanta;

		/// <summary>Duration before a crunched value is deleted (e.g.: 1 year + 1 week)</summary>
		private static readonly TimeSpan s_quantaDeleteCrunched = DefaultDeleteCrunchedQuanta;
		
		public WatchdocContext Context { get; }

		/// <summary>
		/// Keys are compared case-insensitively. Queue values use the key "queueId.name", built by
		/// the three-argument getters.
		/// </summary>
		private readonly Dictionary<string, MonitoredValue> m_values = new Dictionary<string, MonitoredValue>(StringComparer.OrdinalIgnoreCase);

		private bool m_hasCrashed;

		private int m_crashCount;

		private Thread m_thread;

		private bool m_firstTime;

		private bool m_isInitialized;

		private bool m_isRunning;

		private CancellationTokenSource m_lifetime;

		private Timeslot m_currentStoreTimeSlot;

		private DateTime m_lastStore;

		private DateTime m_lastCrunch;

		private DateTime m_lastArchive;

		private DateTime m_beforeAll;

		private TimeSpan m_remaining;

		private bool m_isDebug;

		private readonly object m_lock = new object();


		public DataLoggingService(WatchdocContext context)
		{
			this.Context = context;
			// Every stage is timed from construction, so no stage is due before InitLogger reads
			// the real times.
			this.m_lastStore = this.m_lastCrunch = this.m_lastArchive = this.m_beforeAll = DateTime.Now;
		}

		/// <summary>Returns True if the service has crashed</summary>
		public bool HasCrashed => m_hasCrashed;

		/// <summary>Numbers of times the thread has crashed since the service started</summary>
		public int CrashCounter => m_crashCount;

		internal bool IsDebug => m_isDebug;

		internal bool WillProcessServer => true;

		internal bool WillProcessQueues
		{
			get
			{
				var license = this.Context.License;
				// With a null license or another family code, queue counters are not grabbed,
				// stored, compacted or cleaned up. Server counters are always processed.
				return license != null && (license.FamilyCode == WatchdocFamilyCode.SE || license.FamilyCode == WatchdocFamilyCode.SENTINEL || license.FamilyCode == WatchdocFamilyCode.TAKEAWAY);
			}
		}

		#region Start/Stop ...

		/// <summary>Starts (or restarts) the monitoring service</summary>
		public void Start()
		{
			lock (m_lock)
			{
				this.m_isDebug = this.Context.ConfigStats.GetBoolean("datalogger/datalogger-debug", this.m_isDebug);
				var thread = m_thread;

				if (thread != null)
				{ //already running ?
					// A live thread that has not crashed makes Start do nothing; only a crashed
					// thread is replaced.
					if (!this.m_hasCrashed)
					{ //still running, ok !
						if (Sioux.IsVerbose) { Sioux.Verbose("DataLogger is already running"); }
						return;
					}

					//has crashed but did not properly stop ?
					if (Sioux.IsVerbose) { Sioux.Verbose("Restarting DataLogger..."); }
					this.m_thread = null;
					// The old token is cancelled before the abort, so the old loops also stop at
					// their next check.
					this.m_lifetime?.Cancel();
					thread.Abort();
					if (!thread.Join(TimeSpan.FromSeconds(5)))
					{
						Sioux.Warning("Failed to stop previous DataLogger thread!");
					}
				}

				this.m_hasCrashed = false;
				// Run reads m_lifetime.Token when it starts, so a fresh source must be in place
				// before the thread is launched. Reusing the cancelled one would end the new
				// thread at once.
				this.m_lifetime = new CancellationTokenSource();
				Renvolia.Threading.ThreadMaster.Launch(out this.m_thread, this.Run, "DataLogger", ThreadPriority.BelowNormal, true);
			}
		}

		/// <summary>Stops the monitoring service</summary>
		public void Stop()
		{
			lock (m_lock)
			{
				// Cancelling first lets the loops exit at their next check, and Abort then
				// interrupts any sleep in progress.
				this.m_lifetime?.Cancel();

				var thread = m_thread;

				if (thread == null) return;
				
				if (Sioux.IsDebug)
					Sioux.Debug("Stopping datalogger thread...");
				thread.Abort();
				// The join waits 2 s, then 3 s more, for 5 s in all. m_thread is cleared even if
				// the thread has not ended.
				if (!thread.Join(TimeSpan.FromSeconds(2)))
				{
					Sioux.Warning("Failed to stop the Datalogger thread in time!");
					if (!thread.Join(TimeSpan.FromSeconds(3)))
					{
						Sioux.Error("Failed to stop the Datalogger thread in time!");
					}
				}

				m_thread = null;
				if (Sioux.IsVerbose)
					Sioux.Verbose("Datalogger has been stopped");

			}
		}

		/// <summary>Empties the list of all monitored values</summary>
		public void Clear()
		{
			lock (m_values)
			{
				m_values.Clear();
			}
		}

		/// <summary>Thread main loop</summary>
		private void Run()
		{
			int sleepSeconds = 1;
			
			const int MAX_SLEEP_SEC = 60;

			var ct = this.m_lifetime.Token;

			//wait for watchdoc server to be online
			if (!Context.Statistics.Ping())
			{
				while (!ct.IsCancellationRequested)
				{
					try
					{
						Thread.Sleep(TimeSpan.FromSeconds(sleepSeconds));
						if (Context.Statistics.Ping()) break;
						// The wait doubles from 1 s up to the 60 s cap. The waits are 1, 2, 4, 8,
						// 16, 32 and 64 s, then 60 s each time, because 32 is still below the cap
						// when it is doubled.
						sleepSeconds = (sleepSeconds < MAX_SLEEP_SEC) ? (sleepSeconds << 1) : MAX_SLEEP_SEC;
					}
					catch (ThreadAbortException)
					{
						// ResetAbort lets the thread end by returning, instead of the abort being
						// raised again at the end of the catch.
						Thread.ResetAbort();
						return;
					}
				}
				if (ct.IsCancellationRequested)
					return;
			}

			// InitLogger replaces these times with ones read from the database. m_beforeAll is the
			// reference time it uses to find the current slots, and m_lastArchive keeps the
			// constructor's value until then.
			m_lastStore = m_lastCrunch = m_beforeAll = DateTime.Now;
			m_isInitialized = false;

			while (!ct.IsCancellationRequested)
			{
				try
				{
					while (!this.m_isInitialized && !ct.IsCancellationRequested)
					{
						InitLogger(ct);
						if (this.m_isInitialized) break;
						// A failed initialization is retried every minute until it succeeds or the
						// service is cancelled.
						if (!ct.IsCancellationRequested) Thread.Sleep(TimeSpan.FromMinutes(1));
					}

					if (ct.IsCancellationRequested)
						break;
					
					m_isRunning = true;
					m_firstTime = true;
					
					//main loop
					while (m_isRunning && !ct.IsCancellationRequested)
					{
						Tick(ct);
						// Thread.Sleep does not watch the cancellation token, so Stop relies on
						// Thread.Abort to interrupt this wait. A tick that overran leaves
						// m_remaining negative, and the sleep is skipped because Thread.Sleep
						// throws on a negative span other than -1 ms.
						if (m_remaining.TotalMilliseconds >= 0 && !ct.IsCancellationRequested)
							Thread.Sleep(m_remaining);
					}

					// After a crash in Tick, m_isInitialized stays true. After this one-minute
					// pause the outer loop goes back into the main loop without initializing
					// again, and HasCrashed stays true until Start is called.
					if (!ct.IsCancellationRequested)
						Thread.Sleep(TimeSpan.FromMinutes(1));
				}
				catch (ThreadAbortException)
				{ //will stop the thread
					Thread.ResetAbort();	// required for .Join() to work properly on some platforms
					if (Sioux.IsInfo)
						Sioux.Info("DataLogging thread stopped!");
					m_isRunning = false;
					break;
				}
				catch (Exception e)
				{
					// Errors raised during cancellation or machine shutdown are logged at info
					// level without the stack.
					if (!ct.IsCancellationRequested && !Diagnostics.HardwareInfo.ComputerShutdownStarted)
					{ // no logging during shutdown!
						Sioux.Error("Internal DataLogger error", e);
					}
					else
					{
						Sioux.Info("DataLogging thread stopped: [" + e.GetType().Name + "] " + e.Message);
					}
				}
			}
		}

		private void InitLogger(CancellationToken ct)
		{
			if (ct.IsCancellationRequested) return;

			m_isRunning = false;
			m_firstTime = true;
			try
			{
				m_currentStoreTimeSlot = new Timeslot(m_beforeAll, PrecisionLevel.Store);
				var storeTimeSlot = Context.Statistics.GetLastTimeslot(PrecisionLevel.Store);
				// Once clamped, the slot equals the current slot, so the branch below clears the
				// current slot's rows.
				if (storeTimeSlot > m_currentStoreTimeSlot)
				{
					Sioux.Warning("Timeslot store #" + storeTimeSlot + " in the future! Please correct the database!");
					storeTimeSlot = m_currentStoreTimeSlot;
				}

				if (storeTimeSlot != m_currentStoreTimeSlot) //should not happen normaly
				{ //find last log time
					// An empty slot means the database has no store rows. The store clock then
					// starts at the current five-minute slot.
					if (!storeTimeSlot.IsEmpty)
					{
						m_lastStore = storeTimeSlot.Date;
						if (Sioux.IsDebug && IsDebug)
							Sioux.Debug("Last store happened at " + StringConverters.ToDateTimeString(storeTimeSlot.Date));
					}
					else
					{
						var now = new Timeslot(DateTime.Now, PrecisionLevel.Store);
						m_lastStore = now.Date;
						if (Sioux.IsDebug && IsDebug)
							Sioux.Debug("No store detected. Assuming DateTime.Now : " + now);
					}
				}
				else
				{ //last store happened in the past few minutes ! bad !
					// The current slot already holds rows from before this start. They are cleared
					// so the slot is written only by this run, and the next store is due one
					// quantum from now.
					if (Sioux.IsDebug && IsDebug)
						Sioux.Debug("Last store happened recently and will be cleared");
					CleanUpLevels(PrecisionLevel.Store, m_currentStoreTimeSlot, Timeslot.EmptyStore);
					var now = new Timeslot(DateTime.Now, PrecisionLevel.Store);
					m_lastStore = now.Date;
				}

				// find last crunch
				var currentCrunch = new Timeslot(m_beforeAll, PrecisionLevel.Crunch);
				var lastCrunch = Context.Statistics.GetLastTimeslot(PrecisionLevel.Crunch);
				if (lastCrunch > currentCrunch)
				{
					Sioux.Warning("Timeslot crunch #" + lastCrunch + " in the future! Please correct the database!");
					lastCrunch = currentCrunch;
				}

				if (!lastCrunch.IsEmpty)
				{
					m_lastCrunch = lastCrunch.Date;
					if (Sioux.IsDebug && IsDebug)
						Sioux.Debug("Last crunch happened at " + StringConverters.ToDateTimeString(lastCrunch.Date));
				}
				else
				{
					var now = new Timeslot(DateTime.Now, PrecisionLevel.Crunch);
					m_lastCrunch = now.Date;
					if (Sioux.IsDebug && IsDebug)
						Sioux.Debug($"No crunch detected. Assuming DateTime.Now: {now}");
				}

				// find last archive
				var currentArchive = new Timeslot(m_beforeAll, PrecisionLevel.Archive);
				Timeslot lastArchive = Context.Statistics.GetLastTimeslot(PrecisionLevel.Archive);
				if (lastArchive > currentArchive)
				{
					Sioux.Warning("Timeslot archive #" + lastArchive + " in the future! Please correct the database!");
					lastArchive = currentArchive;
				}

				if (!lastArchive.IsEmpty)
				{
					m_lastArchive = lastArchive.Date;
					if (Sioux.IsDebug && IsDebug)
						Sioux.Debug("Last archive happened at " + StringConverters.ToDateTimeString(lastArchive.Date));
				}
				else
				{
					var now = new Timeslot(DateTime.Now, PrecisionLevel.Archive);
					m_lastArchive = now.Date;
					if (Sioux.IsDebug && IsDebug)
						Sioux.Debug($"No archive detected. Assuming DateTime.Now: {now}");
				}

				if (ct.IsCancellationRequested)
					return;

				// The last recorded hourly and daily slots are compacted again before ticking
				// resumes.
				CompactLevels(new Timeslot(m_lastCrunch, PrecisionLevel.Crunch), ct);
				CompactLevels(new Timeslot(m_lastArchive, PrecisionLevel.Archive), ct);

				var currentDate = DateTime.Now;
				var grabSlot = new Timeslot(currentDate, PrecisionLevel.Grab);
				DateTime time = grabSlot.NextDate;
				var timeSpan = time.Subtract(currentDate);

				if (ct.IsCancellationRequested)
					return;

				// This waits for the next one-minute boundary plus 0 to 4 random seconds, because
				// Random.Next(5) excludes 5. At 10:15:42 the wait is 18 to 22 s.
				Thread.Sleep(timeSpan.Add(TimeSpan.FromSeconds(new Random().Next(5))));
				m_firstTime = true;
				m_isInitialized = true;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (e.IsLikelyBug())
				{
					if (Sioux.IsError) Sioux.Error("Init() : Error while initializing DataLoggingService, retry !", e);
				}
				else if (Sioux.IsWarning)
				{
					Sioux.Warning("Init() : Error while initializing DataLoggingService, retry ! [" + e.GetType().Name + "] " + e.Message);
				}
				m_isInitialized = false;
			}
		}

		#endregion

		/// <summary>Main Logic loop of the DataLogger</summary>
		private void Tick(CancellationToken ct)
		{
			try
			{
				// This ends the main loop; Run then pauses a minute and, if not initialized,
				// retries InitLogger.
				if (!m_isInitialized || ct.IsCancellationRequested)
				{ // die !
					m_isRunning = false;
					return;
				}

				// Is it too late?
				// - ticks on minute mark
				// - timeslot 15:37 include all values between 15:37:00 and 15:37:59
				// - small drift (e.g: 0-10sec) is taken into account
				// - large drift (e.g: 11-50sec) will cause Tick() to be moved back to the start of the minute
				// - too late (51-59sec) will wait until the start of the next minute
				m_beforeAll = DateTime.Now;
				// Worked numbers: at :51 the sleep is 12 s and at :59 it is 4 s, and both land at
				// about :03 of the next minute.
				if (m_beforeAll.Second > 50)
				{
					if (Sioux.IsDebug)
						Sioux.Debug(string.Format("Bumping Tick() from {0} to the next minute!", m_beforeAll.TimeOfDay));
					if (!ct.IsCancellationRequested)
						Thread.Sleep(1000 * (63 - m_beforeAll.Second));
					m_beforeAll = DateTime.Now;
				}
				else if (m_beforeAll.Second > 10)
				{
					if (Sioux.IsDebug)
						Sioux.Debug("Tick() has drifted too far at " + m_beforeAll.TimeOfDay + ", advancing to start of the minute!");
					// Pinning to :03 keeps this tick's slot and quantum checks in the current
					// minute.
					m_beforeAll = new DateTime(m_beforeAll.Year, m_beforeAll.Month, m_beforeAll.Day, m_beforeAll.Hour, m_beforeAll.Minute, 3); // ":3" is in case timers used... not sure its really needed
				}

				{
					if (m_firstTime)
					{
						// Previous values are loaded once per initialization, before the first
						// grab, using the current store slot.
						LoadPreviousLevels(m_currentStoreTimeSlot);
						m_firstTime = false;
					}

					// grab counter level

					try
					{
						GrabLevels();
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						if (e.IsLikelyBug())
						{
							if (Sioux.IsError) Sioux.Error("Data logging Grab levels error!", e);
						}
						else if (Sioux.IsError)
						{
							Sioux.Error("Data logging Grab levels error! [" + e.GetType().Name + "] " + e.Message);
						}
					}


					if (m_beforeAll.Subtract(m_lastStore) >= s_quantaStore)
					{ // time to store data!

						var slot = new Timeslot(m_beforeAll, PrecisionLevel.Store);
						{
							try
							{
								// StoreLevels must run before ResetLevels, which clears the values
								// it reads. StoreLevels catches its own non-fatal errors, so the
								// reset also runs after a failed store and that period's measures
								// are dropped.
								StoreLevels(slot);
								ResetLevels();
							}
							catch (Exception e) when (!e.IsFatalError())
							{
								if (e.IsLikelyBug())
								{
									if (Sioux.IsError) Sioux.Error("Data logging Store levels error!", e);
								}
								else if (Sioux.IsError)
								{
									Sioux.Error("Data logging Store levels error! [" + e.GetType().Name + "] " + e.Message);
								}
							}
						}

						// The store time moves forward even when storing failed. A failed period
						// is therefore not retried every minute; the next attempt waits a full
						// store quantum.
						m_lastStore = slot.Date;
					}

					if (m_beforeAll.Subtract(m_lastCrunch) >= s_quantaCrunch)
					{ // time to crunch data!
						var slot = new Timeslot(m_beforeAll, PrecisionLevel.Crunch);
						{
							try
							{
								// Compaction into the hourly slot runs before the cleanup, so
								// five-minute rows are summed before any of them are deleted. Rows
								// are kept for 7 days and 1 hour (169 hours) before this slot. A
								// server cleanup error is not caught in CleanUpLevels, so it lands
								// in the catch below.
								CompactLevels(slot, ct);
								CleanUpLevels(PrecisionLevel.Store, Timeslot.EmptyStore, slot.ChangeLevel(PrecisionLevel.Store).Subtract(s_quantaDeleteStored));
							}
							catch (Exception e) when (!e.IsFatalError())
							{
								if (e.IsLikelyBug())
								{
									if (Sioux.IsError) Sioux.Error("Data logging Crunch levels error!", e);
								}
								else if (Sioux.IsError)
								{
									Sioux.Error("Data logging Crunch levels error! [" + e.GetType().Name + "] " + e.Message);
								}
							}
						}
						m_lastCrunch = slot.Date;
					}

					if (m_beforeAll.Subtract(m_lastArchive) >= s_quantaArchive)
					{ // time to aggregate daily data
						var slot = new Timeslot(m_beforeAll, PrecisionLevel.Archive);
						{
							try
							{
								// The daily level follows the same order: compact first, then
								// delete hourly rows older than 372 days before this slot.
								CompactLevels(slot, ct);
								CleanUpLevels(PrecisionLevel.Crunch, Timeslot.EmptyCrunch, slot.ChangeLevel(PrecisionLevel.Crunch).Subtract(s_quantaDeleteCrunched));
							}
							catch (Exception e) when (!e.IsFatalError())
							{
								if (e.IsLikelyBug())
								{
									if (Sioux.IsError) Sioux.Error("Data logging Archive levels error!", e);
								}
								else if (Sioux.IsError)
								{
									Sioux.Error("Data logging Archive levels error! [" + e.GetType().Name + "] " + e.Message);
								}
							}
						}
						m_lastArchive = slot.Date;
					}

					// If m_beforeAll is past :10 here, the next tick is pulled 10 s earlier. For
					// example, 12:00:15 aims at 12:01:05 instead of 12:01:15.
					var dtNext = m_beforeAll.Add(s_quantaGrab);
					if (dtNext.Second > 10) dtNext = dtNext.AddSeconds(-10); // default polling quantum compensates drift!
					m_remaining = dtNext.Subtract(DateTime.Now);
				}
				m_isRunning = true;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				// Any non-fatal error that escapes the per-stage catches lands here. It notifies
				// administrators, counts the crash and ends the main loop for this round.
				Sioux.Fatal("DataLogging thread crashed! Status data will be lost until next reboot :(", e);
				// Notify administrators
				Context.Notifications.SendAdminErrorEvent("The DataLogging thread crashed with the following error: " + e.Message + "\r\nAll data logging will be lost until the next reboot!!!", e);

				++m_crashCount;
				m_hasCrashed = true;
				m_isRunning = false;
			}
		}

		private List<PrinterQueue> GetLoggedQueues() => Context.SelectPrinterQueues<PrinterQueue>(q => q.IsEnabled && q.HasMonitoredDevices, false);

		/// <summary>Collect levels for each queue</summary>
		private void GrabLevels()
		{
			if (!WillProcessQueues) return;

			if (Sioux.IsDebug && IsDebug)
				Sioux.Debug("Grabbing levels...");

			foreach (var queue in GetLoggedQueues())
			{
				// One queue's failure is logged and the remaining queues are still grabbed.
				try
				{
					queue.UpdateMonitoringData();
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					if (Sioux.IsWarning) Sioux.Warning("GrabLevels() failed for queue '" + queue.Id + "' !", e);
				}
			}
		}

		private void LoadPreviousLevels(Timeslot slot)
		{
			if (!WillProcessQueues) return;

			if (Sioux.IsDebug && IsDebug)
				Sioux.Debug("Grabbing OLD levels...");

			var server = this.Context.ServerId;
			var stats = this.Context.Statistics;
			foreach (var queue in GetLoggedQueues())
			{
				stats.LevelsLoadPreviousValues(server, queue, slot);
			}
		}

		/// <summary>Event raised whenever monitoring counters have been reset</summary>
		public event EventHandler LevelReset;

		/// <summary>Raise the <see cref="LevelReset"/> event</summary>
		protected virtual void OnLevelReset(EventArgs e) => this.LevelReset?.Invoke(this, e);

		/// <summary>Reset level values</summary>
		private void ResetLevels()
		{
			try
			{
				// Values are reset under the values lock, and the event is raised only after the
				// lock is released.
				lock (this.m_values)
				{
					foreach (var value in this.m_values.Values)
					{
						value.Reset();
					}
				}
				this.OnLevelReset(EventArgs.Empty);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.IsWarning) Sioux.Warning("ResetLevels() failed", e);
			}
		}

		private void StoreLevels(Timeslot slot)
		{
			try
			{
				if (Sioux.IsDebug && IsDebug)
					Sioux.Debug($"StoreLevels({slot})");

				var server = this.Context.ServerId;
				if (WillProcessServer)
				{
					LevelsAddServer(server, slot);
				}

				if (WillProcessQueues)
				{
					LevelsBeginUpdate();
					try
					{
						foreach (var queue in GetLoggedQueues())
						{
							// One queue's failure is logged and does not stop the others.
							try
							{
								LevelsAddQueues(server, queue.Id, queue.GroupId, slot);
							}
							catch (Exception e) when (!e.IsFatalError())
							{
								if (Sioux.IsWarning) Sioux.Warning("Failed to process counters for '" + queue.Id + "': [" + e.GetType().Name + "] " + e.Message);
							}
						}
					}
					finally
					{
						LevelsEndUpdate();
					}
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				// oopsla!
				if (Sioux.IsWarning) Sioux.Warning($"StoreLevels({slot})", e);
 			}
 		}

 		private void CompactLevels(Timeslot slot, CancellationToken ct)
		{
			if (ct.IsCancellationRequested) return;

			if (Sioux.IsDebug && IsDebug)
				Sioux.Debug($"CompactLevels({slot})");

			var server = this.Context.ServerId;
			// A server compaction failure is only logged; the queues are still compacted.
			if (WillProcessServer && !this.Context.Statistics.LevelsSumServer(server, slot) && Sioux.IsWarning)
				Sioux.Warning($"Failed to compact counters for the server at {slot}");

			if (WillProcessQueues)
			{
				int error = 0;
				foreach (var queue in GetLoggedQueues())
				{
					// Cancellation leaves the remaining queues uncompacted.
					if (ct.IsCancellationRequested) break;
					
					// A failing queue is counted and the loop goes on; a single warning reports
					// the total.
					if (!this.Context.Statistics.LevelsSumQueues(server, queue.Id, queue.GroupId, slot))
						++error;
					
					// On SQLite each queue is followed by a 25 ms pause, so 200 queues add 5 s to
					// a compaction.
					if (this.Context.Statistics.ServerType.IsSQLite)
						System.Threading.Thread.Sleep(25);
				}
				if (error > 0 && Sioux.IsWarning)
					Sioux.Warning($"Failed to compact counters for at least {error:N0} queue(s) at {slot}");
			}
		}

		private void CleanUpLevels(PrecisionLevel level, Timeslot from, Timeslot to)
		{
			// Both ends must be at the given level. Either may be empty, as the callers pass one,
			// but not both.
			if (from.Level != level)
				throw new ArgumentException($"From level incorrect ({from.Level} != {level})", nameof(from));
			if (to.Level != level)
				throw new ArgumentException($"To level incorrect ({to.Level} != {level})", nameof(to));

			if (Sioux.IsDebug && IsDebug)
				Sioux.Debug($"CleanUpLevels({level}, {from}, {to})");

			if (from.IsEmpty && to.IsEmpty)
				throw new ArgumentException("Timeslot not initialized !", nameof(from));

			var server = this.Context.ServerId;
			if (WillProcessServer)
			{
				this.Context.Statistics.LevelsCleanUpServer(server, from, to);
			}
			if (WillProcessQueues)
			{
				// Queue cleanup errors are logged here, while server cleanup errors propagate to
				// the caller.
				try
				{
					this.Context.Statistics.LevelsCleanUpQueues(server, null, from, to);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					if (e.IsLikelyBug())
					{
						if (Sioux.IsWarning) Sioux.Warning("Failed to cleanup queuescounters", e);
					}
					else if (Sioux.IsWarning)
					{
						Sioux.Warning("Failed to cleanup queuescounters: [" + e.GetType().Name + "] " + e.Message);
					}
				}
			}
		}

		private void LevelsBeginUpdate()
		{
			this.Context.Statistics.LevelsBeginUpdate();
		}

		private void LevelsEndUpdate()
		{
			this.Context.Statistics.LevelsEndUpdate();
		}

		private bool LevelsAddServer(string serverId, Timeslot slot)
		{
			return this.Context.Statistics.LevelsInsertServerCounter(
				serverId,
				slot,
				GetValueLevel("SERVER.LOCAL.MEMORY", -1),
				GetDurationLevel("SERVER.LOCAL.UPTIME", TimeSpan.Zero),
				(int) GetDeltaLevel("SERVER.LOCAL.SQLQUERIES", 0),
				(int) GetDeltaLevel("SERVER.LOCAL.DOCSSPOOLED", 0),
				(int) GetDeltaLevel("SERVER.LOCAL.PAGESSPOOLED", 0),
				(int) GetDeltaLevel("SERVER.LOCAL.DOCSPRINTED", 0),
				(int) GetDeltaLevel("SERVER.LOCAL.PAGESPRINTED", 0),
				(int) GetDeltaLevel("SERVER.LOCAL.DOCSDELETED", 0),
				(int) GetDeltaLevel("SERVER.LOCAL.PAGESDELETED", 0),
				(int) GetValueLevel("SERVER.LOCAL.STATIONS", 0),
				GetValueLevel("SERVER.LOCAL.SPOOLDISKFREE", 0),
				GetValueLevel("SERVER.LOCAL.FREEMEMORY", 0),
				(int) GetAverageLevel("SERVER.LOCAL.LOADAVERAGE", 0),
				(int) GetValueLevel("SERVER.LOCAL.QUEUEDJOBS", 0),
				AWDSpoolMonitor.ServerVersion,
				0, 0, 0, 0,
				(int) GetAverageLevel("SERVER.LOCAL.WDLOADAVERAGE", 0),
				(int) GetAverageLevel("SERVER.LOCAL.SPLLOADAVERAGE", 0),
				(int) GetAverageLevel("SERVER.LOCAL.SQLLOADAVERAGE", 0),
				(int) GetAverageLevel("SERVER.LOCAL.LDAPLOADAVERAGE", 0),
				(int) GetSumLevel("SERVER.LOCAL.PRINTAPICALLS", 0),
				GetSumLevel("SERVER.LOCAL.PRINTAPISIZEIN", 0),
				GetSumLevel("SERVER.LOCAL.PRINTAPISIZEOUT", 0),
				(int) GetSumLevel("SERVER.LOCAL.PRINTAPIDISTINCTUSERS", 0),
				(int) GetSumLevel("SERVER.LOCAL.PRINTAPIDISTINCTDEVICES", 0),
				(int) GetSumLevel("SERVER.LOCAL.PRINTAPIOUTDATEDCLIENTS", 0),
				(int) GetSumLevel("SERVER.LOCAL.WESAUTH", 0),
				null,
				null,
				0f
			);
		}

		private bool LevelsAddQueues(string serverId, string queueId, string queueGroupId, Timeslot slot)
		{
			var counters = GenerateCounters(serverId, queueId, queueGroupId);

			return this.Context.Statistics.LevelsInsertQueuesCounter(slot, counters);
		}

		/// <summary> Collect and Store the counters for each queues</summary>
		public HALQueuesCounters GenerateCounters(string serverId, string queueId, string queueGroupId)
		{
			var stats = new HALQueuesCounters(serverId, queueId, queueGroupId);
			stats.HasSnmp = GetValueLevel(queueId, "SNMP", -1) > 0;
			stats.Uptime = GetDurationLevel(queueId, "UPTIME", TimeSpan.MinValue);
			stats.NetworkInbound = GetDeltaLevel(queueId, "NETWORKINBOUND", -1);
			// Network deltas are clamped to 0 when missing or negative. Other missing counters
			// keep -1, and missing durations keep TimeSpan.MinValue.
			if (stats.NetworkInbound < 0) stats.NetworkInbound = 0;
			stats.NetworkOutbound = GetDeltaLevel(queueId, "NETWORKOUTBOUND", -1);
			if (stats.NetworkOutbound < 0) stats.NetworkOutbound = 0;
			stats.PingTime = GetDurationLevel(queueId, "PINGTIME", TimeSpan.MinValue);
			stats.PacketLoss = (short) GetValueLevel(queueId, "PACKETLOSS", -1);
			stats.StorageFree = GetValueLevel(queueId, "STORAGEFREE", -1);
			stats.JobsQueued = (int) GetValueLevel(queueId, "JOBSQUEUED", -1);
			stats.PagesQueued = (int) GetValueLevel(queueId, "PAGESQUEUED", -1);
			stats.CounterTotal = (int) GetValueLevel(queueId, "SHEETSTOTAL", -1);
			stats.CounterMono = (int) GetValueLevel(queueId, "SHEETSBLACK", -1);
			stats.CounterColor = (int) GetValueLevel(queueId, "SHEETSCOLOR", -1);
			stats.CounterDuplexSheets = (int) GetValueLevel(queueId, "SHEETSDUPLEX", -1);
			stats.CounterA4 = (int) GetValueLevel(queueId, "SHEETSA4", -1);
			stats.CounterA3 = (int) GetValueLevel(queueId, "SHEETSA3", -1);
			stats.CounterPrint = (int) GetValueLevel(queueId, "SHEETSPRINT", -1);
			stats.CounterCopy = (int) GetValueLevel(queueId, "SHEETSCOPY", -1);
			stats.CounterScan = (int) GetValueLevel(queueId, "SHEETSSCAN", -1);
			stats.CounterFax = (int) GetValueLevel(queueId, "SHEETSFAX", -1);
			stats.CounterPrintMono = (int) GetValueLevel(queueId, "SHEETSBLACKPRINT", -1);
			stats.CounterPrintColor = (int) GetValueLevel(queueId, "SHEETSCOLORPRINT", -1);
			stats.CounterCopyMono = (int) GetValueLevel(queueId, "SHEETSBLACKCOPY", -1);
			stats.CounterCopyColor = (int) GetValueLevel(queueId, "SHEETSCOLORCOPY", -1);
			stats.CounterSession = (int) GetValueLevel(queueId, "SHEETSSESSION", -1);
			stats.StatusUnreachable = GetDurationLevel(queueId, "STATUSUNREACHABLE", TimeSpan.MinValue);
			stats.StatusError = GetDurationLevel(queueId, "STATUSERROR", TimeSpan.MinValue);
			stats.StatusOffline = GetDurationLevel(queueId, "STATUSOFFLINE", TimeSpan.MinValue);
			stats.StatusPaused = GetDurationLevel(queueId, "STATUSPAUSED", TimeSpan.MinValue);
			stats.StatusPowerSave = GetDurationLevel(queueId, "STATUSPOWERSAVE", TimeSpan.MinValue);
			stats.StatusReady = GetDurationLevel(queueId, "STATUSREADY", TimeSpan.MinValue);
			stats.StatusWarmingUp = GetDurationLevel(queueId, "STATUSWARMINGUP", TimeSpan.MinValue);
			stats.StatusProcessing = GetDurationLevel(queueId, "STATUSPROCESSING", TimeSpan.MinValue);
			stats.SupplyTonerBlack = (short) GetValueLevel(queueId, "INKLEVEL.0", -1);
			stats.SupplyTonerCyan = (short) GetValueLevel(queueId, "INKLEVEL.1", -1);
			stats.SupplyTonerMagenta = (short) GetValueLevel(queueId, "INKLEVEL.2", -1);
			stats.SupplyTonerYellow = (short) GetValueLevel(queueId, "INKLEVEL.3", -1);
			stats.SupplyDrumBlack = (short) GetValueLevel(queueId, "INKLEVEL.4", -1);
			stats.SupplyDrumCyan = (short) GetValueLevel(queueId, "INKLEVEL.5", -1);
			stats.SupplyDrumMagenta = (short) GetValueLevel(queueId, "INKLEVEL.6", -1);
			stats.SupplyDrumYellow = (short) GetValueLevel(queueId, "INKLEVEL.7", -1);
			stats.SupplyFuser = (short) GetValueLevel(queueId, "INKLEVEL.8", -1);
			stats.SupplyTransfer = (short) GetValueLevel(queueId, "INKLEVEL.9", -1);
			stats.SupplyWaste = (short) GetValueLevel(queueId, "INKLEVEL.10", -1);
			stats.SupplyStaples = (short) GetValueLevel(queueId, "INKLEVEL.11", -1);
			stats.InputTray1 = (short) GetValueLevel(queueId, "TRAYLEVEL.0", -1);
			stats.InputTray2 = (short) GetValueLevel(queueId, "TRAYLEVEL.1", -1);
			stats.InputTray3 = (short) GetValueLevel(queueId, "TRAYLEVEL.2", -1);
			stats.InputTray4 = (short) GetValueLevel(queueId, "TRAYLEVEL.3", -1);
			stats.InputManual = (short) GetValueLevel(queueId, "TRAYLEVEL.4", -1);
			stats.InputOther = (short) GetValueLevel(queueId, "TRAYLEVEL.5", -1);
			stats.OutputBin1 = (short) GetValueLevel(queueId, "BINLEVEL.0", -1);
			stats.OutputBin2 = (short) GetValueLevel(queueId, "BINLEVEL.1", -1);
			stats.OutputOther = (short) GetValueLevel(queueId, "BINLEVEL.2", -1);
			stats.CoverageAvg = (short) GetValueLevel(queueId, "COVERAGE.0", -1);
			stats.CoverageBlack = (short) GetValueLevel(queueId, "COVERAGE.1", -1);
			stats.CoverageCyan = (short) GetValueLevel(queueId, "COVERAGE.2", -1);
			stats.CoverageMagenta = (short) GetValueLevel(queueId, "COVERAGE.3", -1);
			stats.CoverageYellow = (short) GetValueLevel(queueId, "COVERAGE.4", -1);

			stats.SupplyTonerBlack = (short) GetValueLevel(queueId, "INKLEVEL.0", -1);
			stats.SupplyTonerCyan = (short) GetValueLevel(queueId, "INKLEVEL.1", -1);
			stats.SupplyTonerMagenta = (short) GetValueLevel(queueId, "INKLEVEL.2", -1);
			stats.SupplyTonerYellow = (short) GetValueLevel(queueId, "INKLEVEL.3", -1);
			stats.SupplyDrumBlack = (short) GetValueLevel(queueId, "INKLEVEL.4", -1);
			stats.SupplyDrumCyan = (short) GetValueLevel(queueId, "INKLEVEL.5", -1);
			stats.SupplyDrumMagenta = (short) GetValueLevel(queueId, "INKLEVEL.6", -1);
			stats.SupplyDrumYellow = (short) GetValueLevel(queueId, "INKLEVEL.7", -1);
			stats.SupplyFuser = (short) GetValueLevel(queueId, "INKLEVEL.8", -1);
			stats.SupplyTransfer = (short) GetValueLevel(queueId, "INKLEVEL.9", -1);
			stats.SupplyWaste = (short) GetValueLevel(queueId, "INKLEVEL.10", -1);
			stats.SupplyStaples = (short) GetValueLevel(queueId, "INKLEVEL.11", -1);
			stats.InputTray1 = (short) GetValueLevel(queueId, "TRAYLEVEL.0", -1);
			stats.InputTray2 = (short) GetValueLevel(queueId, "TRAYLEVEL.1", -1);
			stats.InputTray3 = (short) GetValueLevel(queueId, "TRAYLEVEL.2", -1);
			stats.InputTray4 = (short) GetValueLevel(queueId, "TRAYLEVEL.3", -1);
			stats.InputManual = (short) GetValueLevel(queueId, "TRAYLEVEL.4", -1);
			stats.InputOther = (short) GetValueLevel(queueId, "TRAYLEVEL.5", -1);
			stats.OutputBin1 = (short) GetValueLevel(queueId, "BINLEVEL.0", -1);
			stats.OutputBin2 = (short) GetValueLevel(queueId, "BINLEVEL.1", -1);
			stats.OutputOther = (short) GetValueLevel(queueId, "BINLEVEL.2", -1);
			stats.CoverageAvg = (short) GetValueLevel(queueId, "COVERAGE.0", -1);
			stats.CoverageBlack = (short) GetValueLevel(queueId, "COVERAGE.1", -1);
			stats.CoverageCyan = (short) GetValueLevel(queueId, "COVERAGE.2", -1);
			stats.CoverageMagenta = (short) GetValueLevel(queueId, "COVERAGE.3", -1);
			stats.CoverageYellow = (short) GetValueLevel(queueId, "COVERAGE.4", -1);

			var queue = Context.GetQueue(queueId, false);
			stats.IpAddress = queue?.IpAddress;

			stats.CounterColorLow = 0;
			stats.CounterColorMedium = 0;
			stats.CounterColorHigh = 0;

			//id=146
			stats.CounterExtra1 = null;
			stats.CounterExtra2 = null;

			//id=349
			stats.Serial = queue?.SerialNumber;
			stats.MacAddress = queue?.MacAddress;
			stats.cntSHEETSSMALLTOTAL = null;
			stats.cntSHEETSSMALLTOTALBLACK = null;
			stats.cntSHEETSSMALLTOTALCOLOR = null;
			stats.cntSHEETSSMALLIMPRESSIONBLACK = null;
			stats.cntSHEETSSMALLIMPRESSIONCOLOR = null;
			stats.cntSHEETSSMALLCOPYBLACK = null;
			stats.cntSHEETSSMALLCOPYCOLOR = null;
			stats.cntSHEETSSMALLFAXINBLACK = null;
			stats.cntSHEETSSMALLFAXINCOLOR = null;
			stats.cntSHEETSLARGETOTAL = null;
			stats.cntSHEETSLARGETOTALBLACK = null;
			stats.cntSHEETSLARGETOTALCOLOR = null;
			stats.cntSHEETSLARGEIMPRESSIONBLACK = (int) GetValueLevel(queueId, "SHEETSLARGEIMPRESSIONBLACK", -1);
			stats.cntSHEETSLARGEIMPRESSIONCOLOR = (int) GetValueLevel(queueId, "SHEETSLARGEIMPRESSIONCOLOR", -1);
			stats.cntSHEETSLARGECOPYBLACK = null;
			stats.cntSHEETSLARGECOPYCOLOR = null;
			stats.cntSHEETSLARGEFAXINBLACK = null;
			stats.cntSHEETSLARGEFAXINCOLOR = null;


			return stats;
		}
		#region Values Management

		/// <summary>Creates a new value to monitor</summary>
		/// <param name="value">Value to monitor</param>
		public void RegisterValue(MonitoredValue value)
		{
			Contract.NotNull(value, nameof(value));
			if (value.Type == MonitoredType.Null) throw new ArgumentException("Cannot regiter Null type value!", nameof(value));
			lock (m_values)
			{
				// A duplicate id, compared case-insensitively, throws instead of replacing the
				// registered value.
				if (m_values.ContainsKey(value.Id))
					throw new ArgumentException($"Value '{value.Id}' is already registered!");
				m_values[value.Id] = value;
			}
		}

		/// <summary>Remove a value from the monitoring list</summary>
		/// <param name="value">Value to stop monitoring</param>
		public void UnregisterValue(MonitoredValue value)
		{
			Contract.NotNull(value, nameof(value));
			lock (m_values)
			{
				m_values.Remove(value.Id);
			}
		}

		/// <summary>Remove all the values associated with a queue</summary>
		/// <param name="queueId">Id of the queue to remove</param>
		public void WipeQueue(string queueId)
		{
			lock (m_values)
			{
				// The ids are copied to a list first, because removing from the dictionary while
				// enumerating its Values would throw.
				var toRemove = m_values.Values.Where(val => String.Equals(val.Queue, queueId, StringComparison.OrdinalIgnoreCase)).Select(val => val.Id).ToList();
				if (toRemove.Count == 0)
				{
					return;
				}
				foreach (string id in toRemove)
				{
					m_values.Remove(id);
				}
			}
		}
		#endregion

		#region Values Recall

		/// <summary>Returns a value that is monitored, or null if not present...</summary>
		/// <param name="id">Id of the value (ex: MonitoredValue.TYPE_SPOOLDISKFREE)</param>
		/// <returns>MonitoredValue if found, or null</returns>
		public MonitoredValue GetValue(string id)
		{
			MonitoredValue val;
			lock (m_values)
			{
				if (!m_values.TryGetValue(id, out val)) return null;
			}
			return val;
		}

		/// <summary>Returns a value that is monitored, or null if not present...</summary>
		/// <param name="queueId">Id of the queue (ex: UUID)</param>
		/// <param name="name">Name of the value (ex: MonitoredValue.TYPE_INKLEVEL)</param>
		/// <returns>MonitoredValue if found, or null</returns>
		public MonitoredValue GetValue(string queueId, string name)
		{
			return GetValue(queueId + "." + name);
		}

		/// <summary>Returns the current value level for a monitored value, or null if not present...</summary>
		/// <param name="id">Id of the value (ex: MonitoredValue.TYPE_SPOOLDISKFREE)</param>
		/// <param name="dflt">Default value</param>
		/// <returns>Value of the monitored value, or default</returns>
		public long GetValueLevel(string id, long dflt)
		{
			MonitoredValue val;
			lock (m_values)
			{
				if (!m_values.TryGetValue(id, out val)) return dflt;
			}
			if (val == null) return dflt;
			if (val.Measures == 0)
			{
				if (!val.HasValue) return dflt;
				return val.Level;
			}
			return val.Level;
		}

		/// <summary>Returns the current average level for a monitored value, or null if not present...</summary>
		/// <param name="id">Id of the value (ex: MonitoredValue.TYPE_LOADAVERAGE)</param>
		/// <param name="dflt">Default value</param>
		/// <returns>Average value of the monitored value, or default</returns>
		public long GetAverageLevel(string id, long dflt)
		{
			MonitoredValue val;
			lock (m_values)
			{
				if (!m_values.TryGetValue(id, out val) || val == null) return dflt;
			}
			// With no measures, the raw level is returned without averaging.
			if (val.Measures <= 0)
			{
				if (!val.HasValue) return dflt;
				return val.Level;
			}
			// Integer division truncates, so a level of 250 over 4 measures gives 62.
			return val.Level/val.Measures;
		}

		/// <summary>Retourne le delta du level d'une valeur surveillee, ou null si pas presente...</summary>
		/// <param name="id">Id de la valeur (ex: MonitoredValue.TYPE_SPOOLDISKFREE)</param>
		/// <param name="dflt">Valeur par defaut</param>
		/// <returns>Valeur du delta de la valeur surveillee, ou default</returns>
		public long GetDeltaLevel(string id, long dflt)
		{
			MonitoredValue val;
			lock (m_values)
			{
				if (!m_values.TryGetValue(id, out val) || val == null) return dflt;
			}
			if (val.Measures == 0)
			{
				if (!val.HasValue) return dflt;
				return val.Delta;
			}
			return val.Delta;
		}

		
		public long GetSumLevel(string id, long dflt)
		{
			MonitoredValue val;
			lock (m_values)
			{
				if (!m_values.TryGetValue(id, out val) || val == null) return dflt;
			}
			if (val.Measures == 0)
			{
				if (!val.HasValue) return dflt;
				return val.Level;
			}
			return val.Level;
		}

		public TimeSpan GetDurationLevel(string id, TimeSpan dflt)
		{
			MonitoredValue val;
			lock (m_values)
			{
				if (!m_values.TryGetValue(id, out val) || val == null) return dflt;
			}
			if (val.Measures == 0)
			{
				if (!val.HasValue) return dflt;
				// The level of a duration value is held in ticks.
				return TimeSpan.FromTicks(val.Level);
			}
			// Once measured, a level of -1 means no reading and yields the default.
			if (val.Level != -1) return TimeSpan.FromTicks(val.Level);
			return dflt;
		}

		//Other stats

		/// <summary>Return the current level for a monitored value, or null if not present...</summary>
		/// <param name="queueId">Id of the queue (ex: UUID)</param>
		/// <param name="name">Name of the value (ex: MonitoredValue.TYPE_INKLEVEL)</param>
		/// <param name="dflt">Default value</param>
		/// <returns>Average value of the monitored value, or default</returns>
		public long GetValueLevel(string queueId, string name, long dflt)
		{
			return GetValueLevel(queueId + "." + name, dflt);
		}

		/// <summary>Return the current average level for a monitored value, or null if not present...</summary>
		/// <param name="queueId">Id of the queue (ex: UUID)</param>
		/// <param name="name">Name of the value (ex: MonitoredValue.TYPE_PINGTIME)</param>
		/// <param name="dflt">Default value</param>
		/// <returns>Average value of the monitored value, or default</returns>
		public long GetAverageLevel(string queueId, string name, long dflt)
		{
			return GetAverageLevel(queueId + "." + name, dflt);
		}

		/// <summary>Return the diff from the level of a monitored value, or null if not present...</summary>
		/// <param name="queueId">Id of the queue (ex: UUID)</param>
		/// <param name="name">Name of the value (ex: MonitoredValue.TYPE_PAGESPRINTED)</param>
		/// <param name="dflt">Default value</param>
		/// <returns>Diffrence between the level and the old level of the monitored value, or default</returns>
		public long GetDeltaLevel(string queueId, string name, long dflt)
		{
			return GetDeltaLevel(queueId + "." + name, dflt);
		}

		public TimeSpan GetDurationLevel(string queueId, string name, TimeSpan dflt)
		{
			return GetDurationLevel(queueId + "." + name, dflt);
		}
		#endregion

		/// <summary>Returns the time between two quanta for a specific level</summary>
		internal static TimeSpan GetQuantaByLevel(PrecisionLevel scale)
		{
			switch (scale)
			{
				case PrecisionLevel.Grab:
					return s_quantaGrab;
				case PrecisionLevel.Store:
					return s_quantaStore;
				case PrecisionLevel.Crunch:
					return s_quantaCrunch;
				case PrecisionLevel.Archive:
					return s_quantaArchive;
				default:
					throw new ArgumentException($"Invalid level '{scale}'", nameof(scale));
			}
		}

		/// <summary>Returns the timeslot at the specified level, for a dateTime at another level</summary>
		/// <remarks>Ex: timeslot for a 5-min level, for a specific date at the 1-min level</remarks>
		internal static int GetTimeSlotFromDate(DateTime date, PrecisionLevel scale)
		{
			return KTL.Date2Timeslot(date, DateOrigin, GetQuantaByLevel(scale));
		}

		internal static DateTime GetDateFromTimeSlot(int timeSlot, PrecisionLevel scale)
		{
			return KTL.Timeslot2Date(timeSlot, DateOrigin, GetQuantaByLevel(scale));
		}

		/// <summary>Returns the number of timeslot equivalent to duration, a specific level</summary>
		/// <remarks>Ex: the number of 5-mins slots will be required to cover a duration of 1 hour</remarks>
		internal static int GetTimeSlotsInInterval(TimeSpan interval, PrecisionLevel scale)
		{
			TimeSpan quanta = GetQuantaByLevel(scale);
			// This rounds up to whole slots. One hour at the store level is 3600 / 300 = 12 slots,
			// and 62 minutes gives 12.4, so 13.
			return (int) Math.Ceiling(interval.TotalSeconds/quanta.TotalSeconds);
		}

	}

}
