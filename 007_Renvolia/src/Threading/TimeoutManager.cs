/*
 * Runs one background thread that polls every registered TimeoutQueue, fires expired tokens and
 * sleeps until the earliest remaining expiration. Queues are held only through weak references:
 * new ones go to s_newQueues under its lock, and the worker moves them into s_aliveQueues,
 * dropping entries whose queue was collected. Pulse is the entry point that starts the thread, by
 * moving s_state from idle to running, and wakes it through s_hasNewEvent when a new expiration is
 * earlier than the published s_nextDueTime. The thread returns to idle after IdleLifetime with
 * nothing pending; Kill and UltraKill stop it through s_killEvent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Tools;

namespace Renvolia.Threading
{

	public static class TimeoutManager
	{
		private static readonly ManualResetEvent s_killEvent = new ManualResetEvent(false);
		private static readonly AutoResetEvent s_hasNewEvent = new AutoResetEvent(false);
		/// <summary>
		/// WaitAny reports the lowest signaled index, so with the kill event first a kill wins over
		/// a pending wake-up.
		/// </summary>
		private static readonly WaitHandle[] s_events = { s_killEvent, s_hasNewEvent };

		private static int s_state = StateIdle;
		private static long s_idleLifetime = HiPerfTimer.ToTimestamp(TimeSpan.FromSeconds(30.0));
		/// <summary>
		/// Earliest wake-up the worker is currently sleeping toward; long.MaxValue while it is not
		/// waiting on a due time, which makes every Pulse signal it.
		/// </summary>
		private static long s_nextDueTime = long.MaxValue;

		private static readonly Dictionary<long, WeakReference> s_queuesByDuration = new Dictionary<long, WeakReference>();
		private static readonly LinkedList<WeakReference> s_newQueues = new LinkedList<WeakReference>();
		private static readonly LinkedList<WeakReference> s_aliveQueues = new LinkedList<WeakReference>();

		private const int StateIdle = 0;
		private const int StateRunning = 1;
		private const int StateKilled = 2;

		private static AutoResetEvent? s_ultraKillEvent;

		/// <summary>
		/// The static initializer hooks domain unload, so the worker is killed when the domain goes
		/// away.
		/// </summary>
		private static readonly EventHandler DomainUnloadHandler = RegisterForAppDomainUnload();

		private static int s_cleanupCounter;
		private static int s_threadsCounter;

		private static EventHandler RegisterForAppDomainUnload()
		{
			var handler = new EventHandler(CurrentDomain_DomainUnload);
			AppDomain.CurrentDomain.DomainUnload += handler;
			return handler;
		}

		private static void CurrentDomain_DomainUnload(object? sender, EventArgs e)
		{
			try
			{
				Kill();
				if (DomainUnloadHandler != null)
				{
					AppDomain.CurrentDomain.DomainUnload -= DomainUnloadHandler;
				}
			}
			catch (Exception)
			{
				// just in case..
			}
		}

		private static void Kill()
		{
			// Killed is not Idle, so later Pulse calls do not launch a new thread until UltraKill
			// resets the state.
			Interlocked.Exchange(ref s_state, StateKilled);
			s_killEvent.Set();
		}

		internal static void UltraKill()
		{
			// Only a running worker signals s_ultraKillEvent at the end of Run, so the wait is
			// skipped otherwise.
			if (s_state == StateRunning)
			{ // we need to wait
				try
				{
					s_ultraKillEvent = new AutoResetEvent(false);
					Kill();
					// Waits up to two seconds; after that the reset below goes ahead anyway.
					if (!s_ultraKillEvent.WaitOne(TimeSpan.FromSeconds(2)))
					{ // still running :(
						Trace.WriteLine("WARNING: TimeoutManager did not stop in time :(");
					}
				}
				finally
				{
					if (s_ultraKillEvent != null)
					{
						s_ultraKillEvent.Dispose();
						s_ultraKillEvent = null;
					}
				}
			}

			// Returns everything to its initial state, including the 30-second idle lifetime, so
			// the next Pulse starts a fresh thread.
			s_queuesByDuration.Clear();
			s_newQueues.Clear();
			s_aliveQueues.Clear();
			s_state = StateIdle;
			IdleLifetime = TimeSpan.FromSeconds(30);
			s_killEvent.Reset();
			s_hasNewEvent.Reset();
		}

		/// <summary>État du thread</summary>
		public static int RunningState => s_state;

		/// <summary>Idle time before termination of the manager thread</summary>
		public static TimeSpan IdleLifetime
		{
			get { return HiPerfTimer.GetDuration(s_idleLifetime); }
			set
			{
				if (value <= TimeSpan.Zero) ThrowHelper.ThrowArgumentOutOfRangeException(nameof(value));
				// Stored with HiPerfTimer.ToTimestamp so Run can compare it directly with
				// differences of HiPerfTimer.Ticks.
				s_idleLifetime = HiPerfTimer.ToTimestamp(value);
			}
		}

		public static TimeoutQueue GetGlobalQueue(int durationMilliseconds)
		{
			return GetGlobalQueue(TimeSpan.FromMilliseconds(durationMilliseconds));
		}

		public static TimeoutQueue GetGlobalQueue(TimeSpan duration)
		{
			// Zero and TimeSpan.MaxValue both mean no timeout and share the Infinite queue, whose
			// tokens are never queued.
			if (duration == TimeSpan.Zero || duration == TimeSpan.MaxValue)
			{
				return TimeoutQueue.Infinite;
			}

			if (duration < TimeSpan.Zero) ThrowHelper.ThrowArgumentOutOfRangeException(nameof(duration), duration, "Duration must be greater than ZERO");

			long durationInTicks = duration.Ticks;

			TimeoutQueue? queue;
			lock (s_queuesByDuration)
			{
				// A cached entry counts only while its target is alive; for example two calls with
				// 500 ms share one queue keyed 5,000,000 ticks and named "GLOBAL:5000000" until
				// nothing else references it.
				if (!s_queuesByDuration.TryGetValue(durationInTicks, out var wr) || (queue = (TimeoutQueue?) wr.Target) == null)
				{
					queue = new TimeoutQueue(durationInTicks, "GLOBAL:" + (durationInTicks.ToString(CultureInfo.InvariantCulture)));
					wr = new WeakReference(queue);
					lock (s_newQueues)
					{
						s_newQueues.AddLast(wr);
					}
					s_queuesByDuration[durationInTicks] = wr;

					// every 32 insertions, we should cleanup zombie queues (i.e: queue that were collected)
					if ((++s_cleanupCounter & 31) == 0)
					{ // cleanup zombie queues (queue that have died but whose key is still here)
						CleanupZombieQueues_NeedsLocking();
					}
				}
			}
			return queue;
		}

		public static TimeoutQueue CreateQueue(int durationMilliseconds, string name)
		{
			return CreateQueue(TimeSpan.FromMilliseconds(durationMilliseconds), name);
		}

		public static TimeoutQueue CreateQueue(TimeSpan duration, string name)
		{
			if (duration < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(duration), duration, "Duration must be greater than ZERO");
			Diagnostics.Contracts.Contract.NotNull(name, nameof(name));

			var queue = new TimeoutQueue(duration.Ticks, name);

			var wr = new WeakReference(queue);
			lock (s_newQueues)
			{
				s_newQueues.AddLast(wr);
			}

			return queue;
		}

		private static void CleanupZombieQueues_NeedsLocking()
		{
			// need to be called while locking!
			Debug.Assert(Monitor.IsEntered(s_queuesByDuration));

			// Dead keys are gathered first because a Dictionary cannot be modified while it is
			// being enumerated.
			List<long>? dead = null;

			foreach (var kvp in s_queuesByDuration)
			{
				if (kvp.Value.Target == null)
				{
					if (dead == null) dead = new List<long>();
					dead.Add(kvp.Key);
				}
			}

			if (dead != null)
			{
				foreach (long k in dead)
				{
					s_queuesByDuration.Remove(k);
				}
			}
		}

		internal static bool IsTickBetween(long start, long end, long value)
		{
			// Tests whether value lies in the half-open range [start, end) on a clock that may
			// wrap. Example with start 10 and end 20: 15 gives true, while 20 and 25 give false;
			// with start 100 and end 5 after a wrap, 110 gives true.
			return !(((start <= value) == (end <= value)) == (start <= end));
		}

		internal static void Pulse(long dueTime)
		{
			long oldDueTime = Interlocked.Read(ref s_nextDueTime);
			// A due time at or before the one the worker is sleeping toward wakes it so it
			// recomputes its wait.
			if (dueTime <= oldDueTime)
			{
				s_hasNewEvent.Set();
			}
			// Only the caller that wins the idle-to-running transition launches a thread, so one
			// worker starts per transition.
			if (Interlocked.CompareExchange(ref s_state, StateRunning, StateIdle) == StateIdle)
			{
				ThreadMaster.Launch(out _, TimeoutManager.Run, "TimeoutManagerQueue#" + (++s_threadsCounter).ToString(), ThreadPriority.AboveNormal, true);
			}
		}

		private static void Run()
		{
			lock (s_aliveQueues)
			{
				// Reads the state without changing it; a Kill between launch and here makes the
				// thread exit at once.
				if (Interlocked.CompareExchange(ref s_state, StateRunning, StateRunning) == StateRunning)
				{ // we will actually do the work...
					bool first = true;

					while (first)
					{
						try
						{
							// Cleared before scanning; a Pulse arriving during the scan sets it
							// again and cuts the next wait short.
							s_hasNewEvent.Reset();
							while (true)
							{
								// pick all the new items
								if (s_newQueues.Count > 0)
								{
									lock (s_newQueues)
									{
										foreach (var wr in s_newQueues)
										{
											s_aliveQueues.AddLast(wr);
										}
										s_newQueues.Clear();
									}
								}
								long now = HiPerfTimer.Ticks;
								long dueTime = 0;
								bool hasDueTime = false;

								var node = s_aliveQueues.First;
								while (node != null)
								{
									var queue = (TimeoutQueue?) node.Value.Target;
									if (queue == null)
									{ // remove zombie nodes
										var nextNode = node.Next;
										s_aliveQueues.Remove(node);
										node = nextNode;
										continue;
									}

									// Fire returns false once a queue is empty, so only queues
									// with pending tokens take part in choosing the next due time.
									if (queue.Fire(out var next))
									{ // this queue has more timeouts left

										// next replaces the current choice when it falls between
										// now and that choice, meaning it comes sooner, using the
										// wrap-aware comparison.
										if (!hasDueTime || IsTickBetween(now, dueTime, next))
										{ // this queue will be due earlier than all other seen before
											dueTime = next;
											hasDueTime = true;
										}
									}
									node = node.Next;
								}

								now = HiPerfTimer.Ticks;

								// how much time until the next event or the next timeout?

								long timeout;
								if (hasDueTime)
								{
									// Capped at the idle lifetime. Example: next due 5 s away with
									// the default 30 s lifetime gives 5 s; a due time already past
									// gives a negative value, which is raised to 1 ms below.
									timeout = Math.Min(dueTime - now, s_idleLifetime);
								}
								else
								{
									timeout = s_idleLifetime;
								}

								Interlocked.Exchange(ref s_nextDueTime, hasDueTime ? now + timeout : long.MaxValue);
								// Rounded up so the thread does not wake just before the due time,
								// and never waits less than 1 ms.
								int millis = (int) Math.Ceiling(HiPerfTimer.ToMilliseconds(timeout));
								int handle = WaitHandle.WaitAny(s_events, (millis < 1 ? 1 : millis), false);
								// Reset right after waking so that any Pulse during the scan
								// signals the event.
								Interlocked.Exchange(ref s_nextDueTime, long.MaxValue);
								if (handle == 0)
								{ // kill event was signaled
									first = false;
									break;
								}

								if (handle == WaitHandle.WaitTimeout && !hasDueTime)
								{
									// Going idle first and then checking the event closes the race
									// with a Pulse that saw the running state and only set the
									// event.
									Interlocked.CompareExchange(ref s_state, StateIdle, StateRunning);
									if (s_hasNewEvent.WaitOne(0, false))
									{ // but we just got a new event right after !
										if (Interlocked.CompareExchange(ref s_state, StateRunning, StateIdle) == StateIdle)
										{ // resume work!
											continue;
                                        }
									}
									// exiting...
									break;
								}
							}
							first = false;
						}
						catch (Exception e) when (!e.IsFatalError())
						{
							// After an unexpected error the worker pauses one second and restarts
							// the loop, since first is still true.
							Thread.Sleep(1000);
						}
					}
				}
			}
			// Lets UltraKill stop waiting once the worker has left.
			var old = s_ultraKillEvent;
			if (old != null)
			{
				old.Set();
			}
		}

	}
}
