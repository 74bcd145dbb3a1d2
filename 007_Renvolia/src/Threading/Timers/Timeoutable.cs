namespace Renvolia.Threading.Timers
{
	using System;
	using System.Diagnostics;
	using System.Runtime.CompilerServices;
	using System.Threading;

	/// <summary>Represent an item that can be queued in a <see cref="TimerWheel"/></summary>
	public abstract class Timeoutable : ITimeoutable
	{
		protected Timeoutable()
		{
		}

		/// <summary>
		/// This is a field, not a property, so Attach, Detach and SetExpiration mutate the struct
		/// in place. A property would hand out a copy.
		/// </summary>
		internal TimerInfo Timer;

		/// <summary>Deadline for the timeout, in ticks according to the clock of the <see cref="TimerManager"/></summary>
		public long? ExpiresAt => this.Timer.ExpiresAt;

		protected abstract void HandleExpiration();

		internal void MarkAsExpired() => this.HandleExpiration();

		void ITimeoutable.MarkAsExpired() => this.HandleExpiration();
	}

	/// <summary>Expose a Timeoutable object that forwards to an external instance</summary>
	internal sealed class TimeoutableProxy : Timeoutable
	{
		private ITimeoutable Subject { get; }

		public TimeoutableProxy(ITimeoutable subject)
		{
			this.Subject = subject;
		}

		protected override void HandleExpiration()
		{
			this.Subject.MarkAsExpired();
		}
	}

	/// <summary>Expose a Timeoutable object that is defined by a thunk method that is invoked when the timer expires.</summary>
	[DebuggerDisplay("Status={m_done == 0 ? \"ARMED\" : \"")]
	internal sealed class AnonymousTimeoutable : Timeoutable, IDisposable
	{

		private Action<object?>? m_callback;
		private object? m_state;
		private int m_done;

		public AnonymousTimeoutable(Action<object?> callback, object? state)
		{
			this.m_callback = callback;
			this.m_state = state;
		}

		protected override void HandleExpiration()
		{
			// Whichever of expiration or Dispose gets here first wins, so the callback runs at
			// most once. The fields are cleared before the call so that callback and state are not
			// kept alive afterwards.
			if (Interlocked.CompareExchange(ref this.m_done, 1, 0) == 0)
			{
				var callback = this.m_callback;
				var state = this.m_state;

				this.m_callback = null;
				this.m_state = null;

				callback?.Invoke(state);
			}
		}

		/// <summary>Cancel the thunk</summary>
		public void Dispose()
		{
			// Disposing after expiration, or disposing twice, does nothing.
			if (Interlocked.Exchange(ref this.m_done, 1) == 0)
			{
				this.m_callback = null;
				this.m_state = null;
			}
		}
	}

	[DebuggerDisplay("ExpiresAt={ExpiresAt}, ClockTicks={ClockTicks}, Attached={IsAttached}")]
	internal struct TimerInfo
	{
		/// <summary>
		/// State layout: bits 0-47 hold the deadline, bits 48-55 the clock ticks, and bits 56-63
		/// the flags. FLAG_WILL_EXPIRE is bit 56 and FLAG_ATTACHED is bit 57.
		/// </summary>
		private const int BITS_EXPIRES_AT = 48; // (2^48)-1 = 281 474 976 710 655
		private const int BITS_CLOCK_TICKS = 8; // 0-255
		private const int BITS_FLAGS = 8; // 0-255

		public const long EXPIRES_AT_MASK = (1L << BITS_EXPIRES_AT) - 1;
		public const int CLOCK_TICKS_SHIFT = BITS_EXPIRES_AT;
		public const long CLOCK_TICKS_MASK = ((1L << BITS_CLOCK_TICKS) - 1) << CLOCK_TICKS_SHIFT;
		public const int FLAGS_SHIFT = BITS_EXPIRES_AT + BITS_CLOCK_TICKS;
		public const long FLAGS_MASK = ((1L << BITS_FLAGS) - 1) << FLAGS_SHIFT;

		public const long FLAG_WILL_EXPIRE = 1L << (FLAGS_SHIFT + 0);
		public const long FLAG_ATTACHED    = 1L << (FLAGS_SHIFT + 1);

		/// <summary>Links to the previous and next items in the wheel</summary>
		public Timeoutable? Next, Prev;

		/// <summary>Wheel containing this instance, if any</summary>
		public TimerWheel? Wheel;

		private long State;

		/// <summary>Deadline for the timeout, in ticks according to the clock of the <see cref="TimerManager"/></summary>
		/// <remarks>Only valid if <see cref="WillExpire"/> is true</remarks>
		public long ExpiresAt
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => this.State & EXPIRES_AT_MASK;
		}

		/// <summary>Unit value of the timer, in ticks of its parent manager</summary>
		public int ClockTicks
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (int)((this.State & CLOCK_TICKS_MASK) >> CLOCK_TICKS_SHIFT);
		}

		/// <summary>Returns true if the item has expiration, or false if it won't expire.</summary>
		public bool WillExpire => (this.State & FLAG_WILL_EXPIRE) != 0;

		/// <summary>Returns true if the item is currently being tracked by a <see cref="TimerManager"/></summary>
		public bool IsAttached => (this.State & FLAG_ATTACHED) != 0;

		internal void SetExpiration(long? expires)
		{
			var state = this.State & ~(EXPIRES_AT_MASK | FLAG_WILL_EXPIRE);
			if (expires.HasValue)
			{
				// The deadline keeps only its low 48 bits. Values above 281 474 976 710 655, or
				// negative values, lose their high bits.
				state |= expires.Value & EXPIRES_AT_MASK;
				state |= FLAG_WILL_EXPIRE;
			}

			this.State = state;
		}

		internal void Attach(TimerWheel wheel, int ticks)
		{
			var state = this.State & ~CLOCK_TICKS_MASK;
			// Ticks keep only their low 8 bits, so 300 is stored as 44.
			state |= (((long) ticks) << CLOCK_TICKS_SHIFT) & CLOCK_TICKS_MASK;
			state |= FLAG_ATTACHED;
			this.State = state;
			this.Wheel = wheel;
		}

		internal void Detach()
		{
			// Detach clears the clock ticks and the attached flag but keeps the deadline and
			// WillExpire.
			var state = this.State & ~(CLOCK_TICKS_MASK | FLAG_ATTACHED);
			this.State = state;
			this.Wheel = default;
		}

	}

}
