namespace Renvolia.Integration
{
	using System;
	using System.Diagnostics;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Diagnostics.Logging;
	using Renvolia.Time;

	/// <summary>Event arguments when the circuit breaker changed state</summary>
	public sealed class CircuitBreakerEventArgs : EventArgs
	{
		public CircuitBreakerEventArgs(CircuitBreakerStatus status)
		{
			this.Status = status;
		}

		public CircuitBreakerStatus Status { get; }
	}

	/// <summary>Circuit breaker that protects against an excessive failure rate (errors or timeouts)</summary>
	[DebuggerDisplay("Id={m_id}, Status={m_status}")]
	public sealed class CircuitBreaker
	{
		private static readonly SiouxSink Sioux = new ("SCHED", "CircuitBreaker");

		/// <summary>
		/// Number of most recent completed requests kept for the rolling error count and average
		/// time.
		/// </summary>
		public static readonly int DefaultRunningLength = 5;

		#region Public Events ...

		public event CircuitBreakerEventHandler? BreakerClosed;

		public event CircuitBreakerEventHandler? BreakerFailed;

		#endregion

		private readonly string m_id;

		private CircuitBreakerStatus m_status;
		private int m_requestsInFlight;
		private int m_thresholdErrors;
		private int m_orangeErrors;
		private TimeSpan m_thresholdTime;
		private TimeSpan m_orangeTime;
		private int m_maxInFlightRequests;

		private TimeSpan m_retryDelay = TimeSpan.FromMinutes(1);
		/// <summary>
		/// MaxValue means no automatic retry time is set.
		/// </summary>
		private DateTime m_tryAgainAfter = DateTime.MaxValue;

		private ITimeProvider? m_clock;

		private int m_totalRequests;
		private TimeSpan m_totalTime;
		private readonly int m_runningLength;
		/// <summary>
		/// Ring buffers holding the last m_runningLength results. TimeSpan.MaxValue in
		/// m_runningTimes marks a timeout sample.
		/// </summary>
		private readonly TimeSpan[] m_runningTimes;
		/// <summary>
		/// Number of non-timeout samples in the window. The average time is divided by it.
		/// </summary>
		private int m_runningSuccess;
		private readonly bool[] m_runningErrors;
		private TimeSpan m_averageTime;
		private int m_averageErrors;

		public CircuitBreaker(string id, CircuitBreakerStatus status = CircuitBreakerStatus.Closed, int runningLength = 0, ITimeProvider? timeProvider = null)
		{
			this.m_id = id;
			this.m_status = status;
			this.m_runningLength = runningLength <= 0 ? DefaultRunningLength : runningLength;
			this.m_runningTimes = new TimeSpan[this.m_runningLength];
			this.m_runningErrors = new bool[this.m_runningLength];
			this.m_clock = timeProvider;
		}

		public string Id => m_id;

		public CircuitBreakerStatus Status => m_status;

		public CircuitBreakerLoad Load
		{
			get
			{
				// Any open status is Red. Half-closed, or exactly at MaxInFlightRequests, is
				// Orange.
				if (m_status == CircuitBreakerStatus.HalfClosedWillRetry) return CircuitBreakerLoad.Orange;
				if (m_status != CircuitBreakerStatus.Closed) return CircuitBreakerLoad.Red;
				if (m_maxInFlightRequests > 0 && m_requestsInFlight == m_maxInFlightRequests) return CircuitBreakerLoad.Orange;

				// Green needs zero errors and, when a time threshold is set, an average below two
				// thirds of it. Once the average reaches that mark, zero errors gives Yellow.
				if (m_thresholdTime == TimeSpan.Zero || m_averageTime < m_orangeTime)
				{
					if (m_averageErrors == 0) return CircuitBreakerLoad.Green;

					if (m_thresholdErrors > 0 && m_averageErrors >= m_orangeErrors) return CircuitBreakerLoad.Orange;
					// Yellow up to half the window, e.g. 2 errors out of 5.
					if (m_averageErrors <= (m_runningLength / 2)) return CircuitBreakerLoad.Yellow;
					return CircuitBreakerLoad.Orange;
				}

				if (m_thresholdErrors > 0 && m_averageErrors >= m_orangeErrors) return CircuitBreakerLoad.Orange;
				if (m_averageErrors <= (m_runningLength / 2)) return CircuitBreakerLoad.Yellow;
				return CircuitBreakerLoad.Orange;
			}
		}

		public int RequestsInFlight => m_requestsInFlight;

		public int TotalRequests => m_totalRequests;

		public TimeSpan AverageTime => m_averageTime;

		public int AverageErrors => m_averageErrors;

		public bool IsFailed => m_status != CircuitBreakerStatus.Closed && m_status != CircuitBreakerStatus.HalfClosedWillRetry;

		/// <summary>
		/// A failed breaker allows the next request only if an admin did not open it, its retry
		/// time has passed, and there is spare capacity. While Closed or half-closed this is true
		/// even when saturated.
		/// </summary>
		public bool WillAllowNext => !IsFailed || (m_status != CircuitBreakerStatus.OpenedByAdmin &&
			                                       this.Clock.Now >= m_tryAgainAfter &&
			                                       (m_maxInFlightRequests == 0 || m_requestsInFlight < m_maxInFlightRequests));

		public bool IsSaturated => m_maxInFlightRequests > 0 && m_requestsInFlight >= m_maxInFlightRequests;

		/// <summary>Set the threshold on the number of errors that will cause the circuit breaker to trip</summary>
		public int ThresholdError
		{
			get { return m_thresholdErrors; }
			set
			{
				// Clamped to the window size, because no more errors than samples can be counted.
				// Orange level: 1 or 2 gives 1, 3 gives 2, 5 gives 4.
				if (value > m_runningLength) value = m_runningLength;
				m_thresholdErrors = value;
				m_orangeErrors = value == 0 ? 0 : value < 3 ? 1 : ((value + 1) * 2 / 3);
			}
		}

		/// <summary>Set the threadshold on the average execution time that will cause the circuit breaker to trip.</summary>
		public TimeSpan ThresholdTimeout
		{
			get { return m_thresholdTime; }
			set
			{
				if (value < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(value), value, "Threshold timeout must be positive or zero");
				m_thresholdTime = value;
				// E.g. a 3 s threshold turns the load Orange at a 2 s average. Zero disables the
				// time trip.
				m_orangeTime = TimeSpan.FromTicks(value.Ticks * 2 / 3);
			}
		}

		/// <summary>Set the absolute maximum number of concurrent requests</summary>
		public int MaxInFlightRequests
		{
			get { return m_maxInFlightRequests; }
			set
			{
				if (value < 0) throw new ArgumentOutOfRangeException(nameof(value), value, "Limit must be positive or zero");
				// Zero means no limit.
				m_maxInFlightRequests = value;
			}
		}

		public TimeSpan RetryDelay
		{
			get { return m_retryDelay; }
			set
			{
				if (value < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(value), value, "Retry delay must be positive or zero");
				// Zero means a tripped breaker sets no retry time.
				m_retryDelay = value;
			}
		}

		public void SetTimeProvider(ITimeProvider? provider) { m_clock = provider; }

		/// <summary>Global time provider, used to calculate ellapsed times</summary>
		public ITimeProvider Clock => m_clock ?? GlobalTime.Default;

		/// <summary>Open the circuit breaker when an administrator <b>MUST</b> force the service to be failed (due to global outage, scheduled maintenance, ...)</summary>
		public void ForceOpen()
		{
			// Read before the lock. Only a transition from Closed raises BreakerFailed.
			var oldStatus = m_status;

			lock (this)
			{
				// don't do anything if already manually opened
				if (m_status == CircuitBreakerStatus.OpenedByAdmin) return;

				Sioux.Fatal("Circuit breaker '" + m_id + "' has been manually opened by an administrator! ALL FUTURE REQUESTS WILL FAIL!!!");
				m_status = CircuitBreakerStatus.OpenedByAdmin;
				m_tryAgainAfter = DateTime.MaxValue;
			}

			// if it was already open, no need to send another signal ?
			if (oldStatus == CircuitBreakerStatus.Closed) OnFail();
		}

		/// <summary>Reset and close the breaker after a manual reconnection (or server bounce) by an administrator</summary>
		public void Reconnect(string? reason = null)
		{
			lock (this)
			{
				// Ignore calls when we are already connected
				if (m_status == CircuitBreakerStatus.Closed) return;

				if (Sioux.IsInfo) Sioux.Info("Circuit breaker '" + m_id + "' was re-armed (" + (reason ?? "unspecified reason") + "). Processing will resume");
				m_status = CircuitBreakerStatus.Closed;
				m_tryAgainAfter = DateTime.MaxValue;
				// Counters restart so that old errors cannot trip the breaker again right after it
				// closes.
				RazTimes();
			}

			// Raised outside the lock.
			OnClose();
		}

		internal void BeginRequest(string? label = null)
		{
			label = label == null ? "[unknown]" : "[" + label + "]";

			lock (this)
			{
				if (m_status == CircuitBreakerStatus.Closed || m_status == CircuitBreakerStatus.HalfClosedWillRetry)
				{ // once we have passed the threshold, we only allow one request to go through to test the load. Any additional request will be rejected until the last one completed successfully.

					if (m_maxInFlightRequests > 0 && m_requestsInFlight >= m_maxInFlightRequests)
					{
						Sioux.Error($"Circuit breaker '{m_id}' is saturated and had to reject request {label} because too many are currently processing ({m_requestsInFlight}).");
						throw new InvalidOperationException("The circuit breaker '" + m_id + "' is saturated and cannot accept more connections (max " + m_maxInFlightRequests + ")");
					}

					++m_requestsInFlight;
					return;
				}

				if (m_status == CircuitBreakerStatus.OpenedByAdmin)
				{ // the FS app has been manually closed by sysadmin. This not allow anything to go through without a manual reset first
					Sioux.Error("Circuit breaker '" + m_id + "' rejected request " + label + " because it was manually opened by an administrator.");
					throw new InvalidOperationException("The circuit breaker '" + m_id + "' has been opened manually by the administrator.");
				}

				if (WillAllowNext)
				{ // we need to check if we have waited for the retry delay, then switch to HalfClosed
					Sioux.Info("Circuit breaker '" + m_id + "' will retry the next request " + label + " and reconnect if it succeeds...");
					// The first request after the retry time becomes the probe. Statistics restart
					// so that earlier samples do not decide its outcome.
					m_status = CircuitBreakerStatus.HalfClosedWillRetry;
					++m_requestsInFlight;
					RazTimes();
					return;
				}

				switch (m_status)
				{
					case CircuitBreakerStatus.OpenedAfterFailure:
					{
						Sioux.Error("Circuit breaker '" + m_id + "' rejected request " + label + " because it was opened by too many errors in a row.");
						throw new InvalidOperationException("The circuit breaker '" + m_id + "' is failed due to too many errors in a row.");
					}
					case CircuitBreakerStatus.OpenedAfterTimeout:
					{
						Sioux.Error("Circuit breaker '" + m_id + "' rejected request " + label + " because it was opened by an exceeded maximum average latency.");
						throw new InvalidOperationException("The circuit breaker '" + m_id + "' is failed due to too many timeouts in a row.");
					}
					default:
					{
						Sioux.Error($"Circuit breaker '{m_id}' internal state incorrect for request {label} : status = {m_status}");
						throw new InvalidOperationException("The circuit breaker '" + m_id + "' has been opened for an unknown reason.");
					}
				}
			}
		}

		internal void EndRequest(bool error, TimeSpan time, string? label = null)
		{
			bool wasFailed = false;
			bool wasClosed = false;

			label = label == null ? "[unspecifed]" : "[" + label + "]";

			lock (this)
			{
				--m_requestsInFlight;

				// The first m_runningLength results fill the slots in order. Stale contents left
				// by RazTimes are overwritten without being read, so the arrays need no clearing.
				if (m_totalRequests < m_runningLength)
				{ // we are still inside the 'initial' phase where there are no 'previous values' to substract
					m_runningTimes[m_totalRequests] = time;
					m_runningErrors[m_totalRequests] = error;
					if (time != TimeSpan.MaxValue)
					{
						m_totalTime = m_totalTime.Add(time);
						++m_runningSuccess;
					}
					if (error) ++m_averageErrors;
				}
				else
				{ // now we are inside the 'rolling average', we have to readjust ourself for each req, by 'forgetting' the oldest value.
					// Later results overwrite the oldest slot. With length 5, the sixth result
					// (total 5) replaces slot 0, and that slot's old time and error are removed
					// first.
					int index = m_totalRequests % m_runningLength;
					TimeSpan oldS = m_runningTimes[index];
					bool oldE = m_runningErrors[index];
					m_runningTimes[index] = time;
					m_runningErrors[index] = error;

					// Timeouts are never added to m_totalTime, so they are never subtracted
					// either.
					if (oldS != TimeSpan.MaxValue)
					{ //note: correctly handles timeouts (MaxValue) by ignoring them
						m_totalTime = m_totalTime.Subtract(oldS);
						--m_runningSuccess;
					}
					if (time != TimeSpan.MaxValue)
					{
						m_totalTime = m_totalTime.Add(time);
						++m_runningSuccess;
					}
					if (oldE) --m_averageErrors;
					if (error) ++m_averageErrors;
				}

				++m_totalRequests;

				// Average over non-timeout samples only. E.g. 100 ms, 200 ms and a timeout give
				// 300 ms / 2 = 150 ms.
				m_averageTime = m_runningSuccess == 0 ? TimeSpan.Zero : TimeSpan.FromTicks(m_totalTime.Ticks / m_runningSuccess);

				// there's only 2 states were we want to trigger the state machine:
				// - we were in HalfClose, and now there was an error which means we need to go back to Opened
				// - we were HalfClose and now we are moving from Opened to Closed
				// and we are OK if this is because the service (circuit breaker) has been disabled or require manual reconnection

				if (error && m_status == CircuitBreakerStatus.HalfClosedWillRetry)
				{ // Half-Opened: last request was a error, re-open breaker
					// Checked before any threshold, so an error while half-closed always reopens
					// the breaker.
					Sioux.Error("Circuit breaker '" + m_id + "' has tripped again after retrying the last request " + label + " failed. ALL FUTURE REQUESTS WILL FAIL AGAIN!!!" + (m_retryDelay == TimeSpan.Zero ? " An admin will need to manually reconnect the breaker." : " Requests will be allowed again in " + m_retryDelay.FormatDuration()));
					m_status = CircuitBreakerStatus.OpenedAfterFailure;
					wasFailed = true;
					m_tryAgainAfter = m_retryDelay == TimeSpan.Zero ? DateTime.MaxValue : this.Clock.Delay(m_retryDelay);
				}
				else if (m_thresholdErrors > 0 && m_averageErrors >= m_thresholdErrors)
				{
					if (m_status == CircuitBreakerStatus.Closed || m_status == CircuitBreakerStatus.HalfClosedWillRetry)
					{ // Close: failed because of too many errors
						// The error threshold applies from the very first sample.
						Sioux.Fatal($"Circuit breaker '{m_id}' has tripped because too many errors ({m_averageErrors}) occurred in a row after rest {label}. ALL FUTURE REQUESTS WILL FAIL!!!{(m_retryDelay == TimeSpan.Zero ? " An admin will need to manually reconnect the breaker." : " Requests will be allowed again in " + m_retryDelay.FormatDuration())}");
						m_status = CircuitBreakerStatus.OpenedAfterFailure;
						wasFailed = true;
						m_tryAgainAfter = m_retryDelay == TimeSpan.Zero ? DateTime.MaxValue : this.Clock.Delay(m_retryDelay);
					}
				}
				else if (m_thresholdTime > TimeSpan.Zero && m_totalRequests >= m_runningLength && m_averageTime > m_thresholdTime)
				{
					if (m_status == CircuitBreakerStatus.Closed || m_status == CircuitBreakerStatus.HalfClosedWillRetry)
					{ // Close: failed because of too many timeouts
						// Only checked once the window has been filled, so a few slow first calls
						// cannot trip it.
						Sioux.Fatal($"Circuit breaker '{m_id}' has tripped because the average execution time was too high ({m_averageTime} > {m_thresholdTime}) after request {label}. ALL FUTURE REQUESTS WILL FAIL!!!{(m_retryDelay == TimeSpan.Zero ? " An admin will need to manually reconnect the breaker." : " Requests will be allowed again in " + m_retryDelay.FormatDuration())}");
						m_status = CircuitBreakerStatus.OpenedAfterTimeout;
						wasFailed = true;
						m_tryAgainAfter = m_retryDelay == TimeSpan.Zero ? DateTime.MaxValue : this.Clock.Delay(m_retryDelay);
					}
				}
				else if (m_status != CircuitBreakerStatus.Closed && m_status != CircuitBreakerStatus.OpenedByAdmin)
				{ // Re-open: success after previous error
					// Every status except Closed and OpenedByAdmin is closed here. This includes
					// the opened states when a request begun earlier ends without crossing a
					// threshold.
					Sioux.Info("Circuit breaker '" + m_id + "' was reconnected after a successful attempt " + label + ". Processing will resume and counters will be reset.");
					m_status = CircuitBreakerStatus.Closed;
					wasClosed = true;
					RazTimes();
					m_tryAgainAfter = DateTime.MaxValue;
				}
			}

			// Events fire after the lock is released.
			if (wasFailed)
				OnFail();
			else if (wasClosed)
				OnClose();
		}

		public CircuitBreakerRequest CreateNewRequest(bool failedByDefault, string? label = null)
		{
			// A rejected request throws here, before any request object exists. Nothing then calls
			// EndRequest, so the in-flight count stays balanced.
			this.BeginRequest(label);
			return new CircuitBreakerRequest(this, failedByDefault, label);
		}

		public void RazTimes()
		{
			lock (this)
			{
				// m_requestsInFlight is left untouched so that running requests still decrement it
				// correctly.
				m_totalRequests = 0;
				m_totalTime = TimeSpan.Zero;
				m_averageTime = TimeSpan.Zero;
				m_averageErrors = 0;
				m_runningSuccess = 0;
			}
		}

		private void OnClose()
		{
			var conn = this.BreakerClosed;
			// The handlers are queued on the thread pool, so the breaker does not wait for
			// them.
			if (conn != null)
			{
				var args = new CircuitBreakerEventArgs(m_status);
				_ = Task.Run(() => conn(this, args));
			}
		}

		private void OnFail()
		{
			var connFail = this.BreakerFailed;
			if (connFail != null)
			{
				var args = new CircuitBreakerEventArgs(m_status);
				_ = Task.Run(() => connFail(this, args));
			}
		}

	}

	/// <summary>Helper class used to protect a circuit breaker with 'using' statements</summary>
	[DebuggerDisplay("Label={m_label}, Failure?={m_failure}, Breaker.Id={m_breaker == null ? String.Empty : m_breaker.Id}, Breaker.Status={m_breaker == null ? String.Empty : m_breaker.Status.ToString()}, Acquired?={IsAcquired}")]
	public sealed class CircuitBreakerRequest : IDisposable
	{
		/// <summary>Circuit Breaker</summary>
		private readonly CircuitBreaker? m_breaker; // can only be null if [disposed]

		private readonly string? m_label;
		private bool m_failure;
		private readonly ITimeProvider? m_timeProvider;
		private readonly DateTime m_startTime;
		private bool m_disposed;

		internal CircuitBreakerRequest(CircuitBreaker? breaker, bool failedByDefault = false, string? label = null)
		{
			// A fake request has no breaker and times itself with GlobalTime.Default.
			m_timeProvider = breaker?.Clock ?? GlobalTime.Default;
			Contract.Debug.Requires(m_timeProvider != null);

			m_startTime = m_timeProvider.Now;

			m_breaker = breaker;
			// With failedByDefault true, the request counts as failed unless Success is called. An
			// exception that skips Success is therefore reported as an error.
			m_failure = failedByDefault;
			m_label = label;
		}

		public static CircuitBreakerRequest CreateFake(bool failedByDefault, string? label = null)
		{
			return new(null, failedByDefault, label);
		}

		public CircuitBreaker? Breaker => m_breaker;

		public ITimeProvider? TimeProvider => m_timeProvider;

		public bool HasFailed
		{
			get => m_failure;
			set => m_failure = value;
		}

		public DateTime StartTime => m_startTime;

		public TimeSpan ElapsedTime => m_timeProvider!.ElapsedSince(m_startTime);

		/// <summary>Indique si le compteur a été acquis</summary>
		public bool IsAcquired => m_breaker != null && !m_disposed;

		public void Success()
		{
			ThrowIfDisposed();
			m_failure = false;
		}

		public void Failure()
		{
			ThrowIfDisposed();
			m_failure = true;
		}

		private void ThrowIfDisposed()
		{
			if (m_disposed) ThrowHelper.ThrowObjectDisposedException(this.GetType());
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			try
			{
				if (disposing)
				{
					if (!m_disposed)
					{
						if (m_breaker != null)
						{
							// Reports to the breaker once. Fake requests report nothing.
							m_breaker.EndRequest(m_failure, this.ElapsedTime);
						}
					}
				}
			}
			finally
			{
				// Set in finally so that, even if EndRequest throws, a later Dispose does not
				// report the request again.
				m_disposed = true;
			}
		}
	}

}
