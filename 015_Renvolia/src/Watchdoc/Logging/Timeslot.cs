namespace Renvolia.Watchdoc.Logging
{
	using System;
	using Renvolia.Serialization;

	/// <summary>This is a timeslot, as defined at a specified precision</summary>
	public readonly struct Timeslot : IEquatable<Timeslot>, IComparable<Timeslot>
	{
		/// <summary>Empty timeslot</summary>
		public static readonly Timeslot Empty = default(Timeslot);

		/// <summary>Empty timeslot at the Store level</summary>
		public static readonly Timeslot EmptyStore = new Timeslot(0, PrecisionLevel.Store);

		/// <summary>Empty timeslot at the Crunch level</summary>
		public static readonly Timeslot EmptyCrunch = new Timeslot(0, PrecisionLevel.Crunch);

		/// <summary>Empty timeslot at the Archive level</summary>
		public static readonly Timeslot EmptyArchive = new Timeslot(0, PrecisionLevel.Archive);

		/// <summary>Value of this timeslot</summary>
		public readonly int Value;

		/// <summary>Level of this timeslot</summary>
		public readonly PrecisionLevel Level;

		/// <summary>Create a timeslot from a value and level</summary>
		public Timeslot(int value, PrecisionLevel level)
		{
			// No range check is made, and 0 means empty at every level: Empty, EmptyStore,
			// EmptyCrunch and EmptyArchive all report IsEmpty, yet == tells them apart because
			// their levels differ.
			this.Value = value;
			this.Level = level;
		}

		/// <summary>Create a timeslot from a date and level</summary>
		public Timeslot(DateTime date, PrecisionLevel level)
		{
			this.Level = level;
			// The slot number depends on the level, so the same date gives different values at
			// different levels.
			this.Value = DataLoggingService.GetTimeSlotFromDate(date, level);
		}

		/// <summary>Date of this timeslot</summary>
		public DateTime Date
		{
			get { return DataLoggingService.GetDateFromTimeSlot(this.Value, this.Level); }
		}

		/// <summary>Duration of this timeslot</summary>
		public TimeSpan Quanta
		{
			get { return DataLoggingService.GetQuantaByLevel(this.Level); }
		}

		/// <summary>Tells if this timeslot is empty</summary>
		public bool IsEmpty
		{
			get { return this.Value == 0; }
		}

		/// <summary>Get the next timeslot after this one</summary>
		public Timeslot Next
		{
			get { return new Timeslot(this.Value + 1, this.Level); }
		}

		/// <summary>Get the previous timeslot before this one</summary>
		public Timeslot Previous
		{
			get { return new Timeslot(this.Value - 1, this.Level); }
		}

		/// <summary>Get the date of the next timeslot after this one</summary>
		public DateTime NextDate
		{
			get { return DataLoggingService.GetDateFromTimeSlot(this.Value + 1, this.Level); }
		}

		/// <summary>Get the date of the previous timeslot before this one</summary>
		public DateTime PreviousDate
		{
			get { return DataLoggingService.GetDateFromTimeSlot(this.Value - 1, this.Level); }
		}

		/// <summary>Offset the current timeslot by a specified duration</summary>
		public Timeslot Add(TimeSpan duration)
		{
			// The result is recomputed from the shifted date, so it is whatever slot that date
			// falls in at this level, not a count of whole slots.
			return new Timeslot(this.Date.Add(duration), this.Level);
		}

		/// <summary>Offset the current timeslot by a number of slots</summary>
		public Timeslot Add(int slots)
		{
			// Pure slot arithmetic that never consults dates; Add(3) on value 10 gives value 13 at
			// the same level.
			return new Timeslot(this.Value + slots, this.Level);
		}

		/// <summary>Offset the current timeslot by a specified duration</summary>
		public Timeslot Subtract(TimeSpan duration)
		{
			return new Timeslot(this.Date.Subtract(duration), this.Level);
		}

		/// <summary>Offset the current timeslot by a number of slots</summary>
		public Timeslot Subtract(int slots)
		{
			return new Timeslot(this.Value - slots, this.Level);
		}

		public Timeslot GetLevelBelow()
		{
			if (this.Level == PrecisionLevel.Grab) throw new InvalidOperationException("Timeslot is already at the smallest level");
			// Going through Date selects the slot of the level below that contains this slot's
			// start date.
			return new Timeslot(this.Date, this.Level - 1);
		}

		public Timeslot GetLevelAbove()
		{
			// Archive is the highest level accepted here; the new slot is the one of the level
			// above that contains this slot's start date.
			if (this.Level == PrecisionLevel.Archive) throw new InvalidOperationException("Timeslot is already at the smallest level");
			return new Timeslot(this.Date, this.Level + 1);
		}

		/// <summary>Change the precision level of the timeslot</summary>
		/// <remarks>Use this method when jumping between levels using the Archived/Crunched dates</remarks>
		public Timeslot ChangeLevel(PrecisionLevel newLevel)
		{
			// Returning this skips the round trip through Date when the level is unchanged.
			if (this.Level == newLevel) return this;
			return new Timeslot(this.Date, newLevel);
		}

		/// <summary>Return the amount of time that must elapse before hitting this timeslot</summary>
		/// <returns>Remaining time to wait before hitting this timeslot. Can return a negative value, if already gone by.</returns>
		public TimeSpan DelayUntilStart
		{
			// Measured against local time, so the result is negative once the slot's start has
			// passed.
			get { return this.Date.Subtract(DateTime.Now); }
		}

		public static bool operator ==(Timeslot a, Timeslot b)
		{
			return a.Value == b.Value && a.Level == b.Level;
		}

		public static bool operator !=(Timeslot a, Timeslot b)
		{
			return a.Value != b.Value || a.Level != b.Level;
		}

		public override bool Equals(object? obj)
		{
			if (obj is null) return false;
			if (!(obj is Timeslot)) return false;
			return this == (Timeslot)obj;
		}

		public bool Equals(Timeslot other)
		{
			return other.Value == this.Value && other.Level == this.Level;
		}

		public int CompareTo(Timeslot other)
		{
			// Orders by level first, then by value, so a sorted mix groups each level together.
			// The relational operators below throw on mixed levels instead.
			int c = this.Level.CompareTo(other.Level);
			return c != 0 ? c : this.Value.CompareTo(other.Value);
		}

		public static bool operator >=(Timeslot a, Timeslot b)
		{
			// The relational operators refuse to compare timeslots from different levels, because
			// their values are not on the same scale.
			if (a.Level != b.Level) throw new InvalidOperationException("Cannot compare two timeslots from different levels");
			return a.Value >= b.Value;
		}

		public static bool operator >(Timeslot a, Timeslot b)
		{
			if (a.Level != b.Level) throw new InvalidOperationException("Cannot compare two timeslots from different levels");
			return a.Value > b.Value;
		}

		public static bool operator <=(Timeslot a, Timeslot b)
		{
			if (a.Level != b.Level) throw new InvalidOperationException("Cannot compare two timeslots from different levels");
			return a.Value <= b.Value;
		}

		public static bool operator <(Timeslot a, Timeslot b)
		{
			if (a.Level != b.Level) throw new InvalidOperationException("Cannot compare two timeslots from different levels");
			return a.Value < b.Value;
		}

		public override int GetHashCode()
		{
			// Only Value is hashed, so equal values at different levels collide, but Equals still
			// tells them apart.
			return this.Value;
		}

		public override string ToString()
		{
			return this.Level.ToString() + "-" + this.Value + "/" + StringConverters.ToDateTimeString(this.Date);
		}
	}

}
