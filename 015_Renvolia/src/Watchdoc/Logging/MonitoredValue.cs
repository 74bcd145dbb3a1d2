/*
 * Holds one monitored measurement of a queue, identified as "queue.name", with a current level, a
 * reference level and their difference. Set records a reading under a lock, the Inc overloads add
 * to Level through Set, and Reset starts a new period. MinMax tracks a range; every other type
 * keeps the last reading.
 */
using System;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Watchdoc.Logging
{
	public sealed class MonitoredValue
	{
		public string Id;
		public string Queue;
		public MonitoredType Type;
		public long Level;
		public long PreviousLevel;
		public long Delta;
		public DateTime LastReset;
		public DateTime LastUpdate;
		public int Measures;
		public bool HasValue;

		public MonitoredValue(string queueId, string name, MonitoredType type) : this(queueId, name, type, 0, false)
		{			
		}
		
		public MonitoredValue(string queueId, string name, MonitoredType type, long value) : this(queueId, name, type, value, true)
		{
		}
		
		public MonitoredValue(string queueId, string name, MonitoredType type, TimeSpan value) : this(queueId, name, type, value.Ticks, true)
		{
		}
		
		public MonitoredValue(string queueId, string name, MonitoredType type, long value, bool filled)
		{
			Contract.NotNull(queueId, "queueId");
			Contract.NotNull(name, "name");
	
			this.Queue         = queueId;
			// For example, queue "Q1" and name "Jobs" give the id "Q1.Jobs".
			this.Id            = queueId + "." + name;
			this.Type          = type;
			this.PreviousLevel = this.Level = value;
			this.LastReset     = this.LastUpdate = DateTime.Now;
	
			// A value given at construction counts as the first measure; the plain constructor
			// leaves Level at 0 with no value.
			if (filled)
			{
				this.Measures = 1;
				this.HasValue = true;
			}
		}
		

		public void Set(long value)
		{
			lock (this)
			{
				// The first reading becomes the reference, so for non-MinMax types the first Delta
				// is 0.
				if (!this.HasValue)
				{
					this.PreviousLevel = value;
					this.HasValue      = true;
				}
		
				// For MinMax, PreviousLevel holds the lowest reading and Level the highest:
				// readings 5, 2, 8 give 2 and 8, with Delta 6.
				if (this.Type == MonitoredType.MinMax)
				{
					if (value < this.PreviousLevel) this.PreviousLevel = value;
					if (value > this.Level) this.Level = value;
				
				}
				else if (this.Type == MonitoredType.Counter)
				{
					this.Level = value;
				
				}
				else if (this.Type == MonitoredType.ResettableCounter)
				{
					this.Level = value;
				
				}
				else if (this.Type == MonitoredType.Duration)
				{
					this.Level = value;
				}
				else if (this.Type == MonitoredType.Percentage)
				{
					this.Level = value;
				}
				else
				{
					this.Level = value;
				}
		
				this.Measures++;
				this.LastUpdate = DateTime.Now;
				// For other types PreviousLevel moves only on the first reading or at Reset, so
				// Delta is the change since then: 10 then 15 gives 5.
				this.Delta      = this.Level - this.PreviousLevel;
			}
		}

		public void Set(int value)
		{
			Set((long)value);
		}

		public void Set(bool value)
		{
			Set(value ? (long)1 : 0);
		}

		public void Set(TimeSpan value)
		{
			Set(value.Ticks);
		}

		/// <summary>
		/// Only for counter
		/// </summary>
		public void Inc()
		{
			Inc(1);
		}

		/// <summary>
		/// Only for counter
		/// </summary>
		public void Inc(long value)
		{
			// The lock spans reading Level and calling Set, so concurrent increments are not lost;
			// Set's lock on the same object is reentrant.
			lock (this)
			{
				Set(this.Level + value);
			}
		}

		/// <summary>
		/// Only for counter
		/// </summary>
		public void Inc(int value)
		{
			lock (this)
			{
				Set(this.Level + value);
			}
		}

		/// <summary>
		/// Only for counter
		/// </summary>
		public void Inc(TimeSpan value)
		{
			lock (this)
			{
				Set(this.Level + value.Ticks);
			}
		}

		internal void Reset()
		{
			lock (this)
			{
				// Duration and AverageLevel restart from 0 each period; other types keep their
				// level as the new reference.
				if (this.Type == MonitoredType.Duration || this.Type == MonitoredType.AverageLevel)
				{
					this.Level = 0;
				}

				this.LastReset = DateTime.Now;
				this.Measures = 0;
		        this.PreviousLevel = this.Level;
			}
		}

		public bool IsClimbing
		{
			get { return this.Level > this.PreviousLevel; }
		}

		public bool IsFalling
		{
			get { return this.Level < this.PreviousLevel; }
		}
	}
}
