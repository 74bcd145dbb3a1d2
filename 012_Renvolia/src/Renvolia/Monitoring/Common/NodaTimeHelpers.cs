/*
 * Snaps zoned date-times to the start of calendar periods, steps them forward or back by whole
 * periods, finds a period's last instant, counts whole periods between two dates, and lists period
 * starts between two dates. BravevoLevel picks the period in every one of these operations. The
 * operations build on each other: end-of-period methods step with GetNextDateForPeriod and then
 * subtract one nanosecond, and sub-level counts step one period and then measure it with
 * GetCountBetween. Counting and listing require both dates to be in the same zone and in order,
 * and week rounding through RoundFromLevel requires a culture.
 */
namespace Renvolia.Monitoring.Common
{

	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using NodaTime;
	using NodaTime.Calendars;

	using DayOfWeek = System.DayOfWeek;

	public static class NodaTimeHelpers
	{
		/// <summary>
		/// Levels run from finest to coarsest, and GetSubLevelCount relies on that order by taking
		/// level - 1 as the next finer level. Unknown is the default value; RoundFromLevel and
		/// GetDateFromPeriod return their input unchanged for it.
		/// </summary>
		public enum BravevoLevel
		{
			Unknown = 0,
			Minute,
			FiveMinute,
			Hour,
			Day,
			Week,
			Month,
			Quarter,
			Semester,
			Year,
			Lustrum,
			Decade,
			Century
		};

		/// <summary>
		/// Prints the date's own local fields, zero-padded in the invariant culture so digits don't
		/// vary by thread culture; for example, hour 7, minute 5 and second 9 print as "07:05:09".
		/// </summary>
		public static string ToShortString(this ZonedDateTime date)
		{
			return string.Format(CultureInfo.InvariantCulture, "{0:D4}/{1:D2}/{2:D2} {3:D2}:{4:D2}:{5:D2}", date.Year, date.Month, date.Day, date.Hour, date.Minute, date.Second);
		}

		/// <summary>
		/// Prints only the UTC time of day with a Z suffix. The default Instant (the Unix epoch)
		/// prints as a placeholder rather than "00:00:00Z".
		/// </summary>
		public static string ToShortString(this Instant instant)
		{
			DateTime d = instant.ToDateTimeUtc();
			if (instant == default)
				return "--:--:--Z";
			return string.Format(CultureInfo.InvariantCulture, "{0:D2}:{1:D2}:{2:D2}Z", d.Hour, d.Minute, d.Second);
		}

		/// <summary>The same time, one day ago</summary>
		public static Instant Yesterday(this IClock clock) => clock.GetCurrentInstant() - Duration.FromDays(1);

		public static long ToMs(this ZonedDateTime date) => ToMs(date.ToInstant());

		public static long ToMs(this Instant instant) => instant.ToUnixTimeMilliseconds();

		/// <summary>
		/// TotalMilliseconds is a double, and the cast truncates toward zero, so 1.9 ms becomes 1.
		/// </summary>
		public static long ToMs(this Duration duration)
		{
			return (long)duration.TotalMilliseconds;
		}

		/// <summary>
		/// One tick is 100 nanoseconds.
		/// </summary>
		public static Instant MinusTicks(this Instant instant, long ticks)
		{
			return instant.Minus(Duration.FromTicks(ticks));
		}

		#region ROUND

		/// <summary>
		/// Only Minute, FiveMinute and Hour have their own case; every other level, Week and Month
		/// included, falls through to the end of the local day.
		/// </summary>
		public static ZonedDateTime ToEndOfPeriod(ZonedDateTime d, BravevoLevel level)
		{
			switch (level)
			{
				case BravevoLevel.Minute: return ToEndOfMinute(d);
				case BravevoLevel.FiveMinute: return ToEndOfFiveMinutes(d);
				case BravevoLevel.Hour: return ToEndOfHour(d);
				default: return ToEndOfDay(d);
			}
		}

		/// <summary>
		/// Adds one exact minute, re-resolves that local time in d's zone (the earlier offset when
		/// ambiguous, shifted forward across a gap), then subtracts one nanosecond. The result is
		/// the last instant of d's minute only when d sits on a minute boundary; for 10:30:20 it is
		/// just before 10:31:20.
		/// </summary>
		public static ZonedDateTime ToEndOfMinute(ZonedDateTime d)
		{
			var ld = GetNextDateForPeriod(d, BravevoLevel.Minute).LocalDateTime;
			return d.Zone.AtLeniently(ld).Plus(-Duration.Epsilon);
		}

		public static ZonedDateTime ToEndOfFiveMinutes(ZonedDateTime d)
		{
			var ld = GetNextDateForPeriod(d, BravevoLevel.FiveMinute).LocalDateTime;
			return d.Zone.AtLeniently(ld).Plus(-Duration.Epsilon);
		}

		public static ZonedDateTime ToEndOfHour(ZonedDateTime d)
		{
			var ld = GetNextDateForPeriod(d, BravevoLevel.Hour).LocalDateTime;
			return d.Zone.AtLeniently(ld).Plus(-Duration.Epsilon);
		}

		/// <summary>
		/// Takes the next local date and its start in d's zone, which copes with days that don't
		/// begin at midnight, then steps back one nanosecond. The result is the last instant of d's
		/// local day whatever d's time of day.
		/// </summary>
		public static ZonedDateTime ToEndOfDay(ZonedDateTime d)
		{
			var ld = GetNextDateForPeriod(d, BravevoLevel.Day).Date;
			return d.Zone.AtStartOfDay(ld).Plus(-Duration.Epsilon);
		}

		/// <summary>
		/// Treats the value as Unix milliseconds and rounds in UTC. With Hour, 5,400,000 (01:30
		/// UTC) becomes 3,600,000 (01:00 UTC).
		/// </summary>
		public static long RoundFromLevel(long milliseconds, CultureInfo culture, BravevoLevel l)
		{
			return ToMs(RoundFromLevel((Instant.FromUnixTimeMilliseconds(milliseconds)).InUtc(), culture, l));
		}

		/// <summary>
		/// Rounding happens in UTC, so day, week and month boundaries are UTC ones, not those of
		/// any local zone.
		/// </summary>
		public static Instant RoundFromLevel(Instant i, CultureInfo culture, BravevoLevel l)
		{
			return RoundFromLevel(i.InUtc(), culture, l).ToInstant();
		}

		/// <summary>
		/// Passing no culture means a Week level throws in the overload below.
		/// </summary>
		public static ZonedDateTime RoundFromLevel(ZonedDateTime d, BravevoLevel l)
		{
			return RoundFromLevel(d, null, l);
		}

		/// <summary>
		/// The Week check runs before the switch, so the null fallback inside RoundToWeek is not
		/// reached from here. Unknown and any unlisted value return d unchanged.
		/// </summary>
		public static ZonedDateTime RoundFromLevel(ZonedDateTime d, CultureInfo culture, BravevoLevel l)
		{
			if (culture == null && l == BravevoLevel.Week)
				throw new InvalidOperationException("If you want to round a week you MUST give a valid culture !");

			switch (l)
			{
				case BravevoLevel.Minute: return RoundToMinute(d);
				case BravevoLevel.FiveMinute: return RoundToFiveMinute(d);
				case BravevoLevel.Hour: return RoundToHour(d);
				case BravevoLevel.Day: return RoundToDay(d);
				case BravevoLevel.Week: return RoundToWeek(d, culture);
				case BravevoLevel.Month: return RoundToMonth(d);
				case BravevoLevel.Quarter: return RoundToQuarter(d);
				case BravevoLevel.Semester: return RoundToSemester(d);
				case BravevoLevel.Year: return RoundToYear(d);
				case BravevoLevel.Lustrum: return RoundToLustrum(d);
				case BravevoLevel.Decade: return RoundToDecade(d);
				case BravevoLevel.Century: return RoundToCentury(d);
				default: return d;
			}
		}

		/// <summary>
		/// Subtracts the ticks past the last whole minute of the local time of day as an elapsed
		/// duration, so 10:07:42.5 becomes 10:07:00.
		/// </summary>
		public static ZonedDateTime RoundToMinute(ZonedDateTime d)
		{
			return d.Minus(Duration.FromTicks(d.TimeOfDay.TickOfDay % TimeSpan.TicksPerMinute));
		}

		/// <summary>
		/// Seconds are dropped first, then minute % 5 minutes are removed: 10:17:30 becomes
		/// 10:17:00, t is 15, rest is 2 minutes, and the result is 10:15:00.
		/// </summary>
		public static ZonedDateTime RoundToFiveMinute(ZonedDateTime d)
		{
			d = d.Minus(Duration.FromTicks(d.TimeOfDay.TickOfDay % TimeSpan.TicksPerMinute));
			if (d.Minute % 5 == 0)
				return d;

			int t = (5 * (d.Minute / 5));
			long rest = TimeSpan.FromMinutes(d.Minute - t).Ticks;
			return d.Minus(Duration.FromTicks(rest));
		}

		/// <summary>
		/// Removes everything past the whole hour, so 10:47:12 becomes 10:00:00.
		/// </summary>
		public static ZonedDateTime RoundToHour(ZonedDateTime d)
		{
			return d.Minus(Duration.FromTicks(d.TimeOfDay.TickOfDay % TimeSpan.TicksPerHour));
		}

		/// <summary>
		/// Resolves local midnight of d's date leniently, so a midnight skipped by a clock change
		/// moves forward to the first valid time.
		/// </summary>
		public static ZonedDateTime RoundToDay(ZonedDateTime d)
		{
			//Goal : get the begin of the day D atZone

			return d.Date.AtMidnight().InZoneLeniently(d.Zone);
		}

		/// <summary>
		/// Moves d's local date back to the culture's first day of week (the same day if d is
		/// already on it) and returns the start of that day in d's zone. Without a culture, the
		/// invariant culture's first day, Sunday, is used.
		/// </summary>
		public static ZonedDateTime RoundToWeek(ZonedDateTime d, CultureInfo culture)
		{
			if (culture == null)
				culture = CultureInfo.InvariantCulture;

			// The week starts on the culture's first day of week on or before d's date, so near
			// 1 January the week start can fall in the previous year.
			int year = WeekYearRules.Iso.GetWeekYear(d.Date);
			int week = WeekYearRules.Iso.GetWeekOfWeekYear(d.Date);

			DayOfWeek fow = culture.DateTimeFormat.FirstDayOfWeek;

			// System.DayOfWeek and IsoDayOfWeek number days differently (Sunday is 0 in one and 7
			// in the other), so the day is mapped by name rather than by cast. IsoDayOfWeek.None
			// (0) is rejected because it is not a day.
			if (!(Enum.TryParse(fow.ToString(), out IsoDayOfWeek idayOfWeek) &&	!Equals(idayOfWeek, IsoDayOfWeek.None)))
				throw new InvalidOperationException("Cannot parse the first day of week '" + fow + "' for the culture " + culture.ThreeLetterISOLanguageName);

			// With a Monday-first culture, a Thursday moves back three days and a Monday stays
			// put.
			var ldate = d.Date.With(DateAdjusters.PreviousOrSame(idayOfWeek));

			return d.Zone.AtStartOfDay(ldate);
		}

		public static ZonedDateTime RoundToMonth(ZonedDateTime d)
		{
			return new LocalDate(d.Year, d.Month, 1).AtMidnight().InZoneLeniently(d.Zone);
		}

		/// <summary>
		/// The expression reduces to ((Month - 1) / 3) * 3 + 1. Month 8 gives 7 / 3 = 2, so the
		/// result is month 7; month 3 gives month 1.
		/// </summary>
		public static ZonedDateTime RoundToQuarter(ZonedDateTime d)
		{
			int month = ((((d.Month - 1) / 3 + 1) - 1) * 3) + 1;
			return new LocalDate(d.Year, month, 1).AtMidnight().InZoneLeniently(d.Zone);
		}

		/// <summary>
		/// Same reduction with 6: month 8 gives 7 / 6 = 1, so month 7; month 6 gives 5 / 6 = 0, so
		/// month 1.
		/// </summary>
		public static ZonedDateTime RoundToSemester(ZonedDateTime d)
		{
			int month = ((((d.Month - 1) / 6 + 1) - 1) * 6) + 1;
			return new LocalDate(d.Year, month, 1).AtMidnight().InZoneLeniently(d.Zone);
		}

		public static ZonedDateTime RoundToYear(ZonedDateTime d)
		{
			return new LocalDate(d.Year, 1, 1).AtMidnight().InZoneLeniently(d.Zone);
		}

		/// <summary>
		/// Integer division floors positive years to a multiple of 5, so a year ending in 7 becomes
		/// the one ending in 5. The early return for multiples of 5 gives the same 1 January as the
		/// formula.
		/// </summary>
		public static ZonedDateTime RoundToLustrum(ZonedDateTime d)
		{
			if (d.Year % 5 == 0)
				return RoundToYear(d);

			return new LocalDate(5 * (d.Year / 5), 1, 1).AtMidnight().InZoneLeniently(d.Zone);
		}

		/// <summary>
		/// A year ending in 47 becomes the one ending in 40.
		/// </summary>
		public static ZonedDateTime RoundToDecade(ZonedDateTime d)
		{
			if (d.Year % 10 == 0)
				return RoundToYear(d);

			return new LocalDate(10 * (d.Year / 10), 1, 1).AtMidnight().InZoneLeniently(d.Zone);
		}

		/// <summary>
		/// A year ending in 57 becomes the year ending in 00 of the same century.
		/// </summary>
		public static ZonedDateTime RoundToCentury(ZonedDateTime d)
		{
			if (d.Year % 100 == 0)
				return RoundToYear(d);

			return new LocalDate(100 * (d.Year / 100), 1, 1).AtMidnight().InZoneLeniently(d.Zone);
		}

		#endregion

		#region COUNT

		/// <summary>
		/// Zero-based position of begin inside its parent period. Minute gives the minute of the
		/// hour, Day the day of the month minus 1, Month the month minus 1, Year the year within
		/// its century (a year ending in 24 gives 24), and Century the year / 100. Hour counts
		/// elapsed hours since the start of the local day, so on a day with an offset change it can
		/// differ from the clock hour. Other levels throw.
		/// </summary>
		public static int GetDateOffset(ZonedDateTime begin, BravevoLevel level)
		{
			switch (level)
			{
				case BravevoLevel.Minute:
					return begin.Minute;
				case BravevoLevel.Hour:
					return GetCountBetween(RoundToDay(begin), begin, BravevoLevel.Hour);
				case BravevoLevel.Day:
					return begin.Day - 1;
				case BravevoLevel.Month:
					return begin.Month - 1;
				case BravevoLevel.Year:
					return begin.Year % 100;
				case BravevoLevel.Century:
					return begin.Year / 100;
				default:
					throw new NotSupportedException($"The level: '{level}' is not supported");
			}
		}

		/// <summary>
		/// Hour, Month, Year and Century get fixed sub-levels. Any other level uses the next finer
		/// enum value, such as Week to Day, Day to Hour, Quarter to Month or Decade to Lustrum. For
		/// Minute that value is Unknown, which GetCountBetween rejects.
		/// </summary>
		public static int GetSubLevelCount(ZonedDateTime begin, BravevoLevel level)
		{
			switch (level)
			{
				case BravevoLevel.Hour:
					return GetSubLevelCount(begin, level, BravevoLevel.Minute);
				case BravevoLevel.Month:
					return GetSubLevelCount(begin, level, BravevoLevel.Day);
				case BravevoLevel.Year:
					return GetSubLevelCount(begin, level, BravevoLevel.Month);
				case BravevoLevel.Century:
					return GetSubLevelCount(begin, level, BravevoLevel.Year);
				default:
					return GetSubLevelCount(begin, level, level - 1);
			}
		}

		/// <summary>
		/// Pairs of constant length return fixed numbers without date arithmetic. Every other pair
		/// steps one period from begin and counts sub-level units up to that point. A Day counted
		/// in Hours gives 24, or 23 or 25 across a clock change; a Month starting on the first of a
		/// 30-day month gives 30 Days.
		/// </summary>
		private static int GetSubLevelCount(ZonedDateTime begin, BravevoLevel level, BravevoLevel subLevel)
		{
			if (level == BravevoLevel.Hour && subLevel == BravevoLevel.FiveMinute)
				return 12;

			if (level == BravevoLevel.FiveMinute && subLevel == BravevoLevel.Minute)
				return 5;

			if (level == BravevoLevel.Week && subLevel == BravevoLevel.Day)
				return NodaConstants.DaysPerWeek;
			if (level == BravevoLevel.Hour && subLevel == BravevoLevel.Minute)
				return NodaConstants.MinutesPerHour;
			if (level == BravevoLevel.Year && subLevel == BravevoLevel.Month)
				return 12;
			if (level == BravevoLevel.Century && subLevel == BravevoLevel.Year)
				return 100;
			if (level == BravevoLevel.Century && subLevel == BravevoLevel.Lustrum)
				return 20;
			if (level == BravevoLevel.Century && subLevel == BravevoLevel.Decade)
				return 10;

			var end = GetNextDateForPeriod(begin, level);

			return GetCountBetween(begin, end, subLevel);
		}

		public static ZonedDateTime GetFirstDayForMonth(ZonedDateTime from)
		{
			return new LocalDate(from.Year, from.Month, 1)
				.AtMidnight().InZoneLeniently(from.Zone);
		}

		/// <summary>
		/// Returns midnight at the start of the month's last day, not the end of it. The day count
		/// comes from from's calendar, so February gives 28 or 29.
		/// </summary>
		public static ZonedDateTime GetLastDayForMonth(ZonedDateTime from)
		{
			return new LocalDate(from.Year, from.Month, from.Calendar.GetDaysInMonth(from.Year, from.Month))
				.AtMidnight().InZoneLeniently(from.Zone);
		}

		/// <summary>
		/// Returns whole units between the two dates, truncated toward zero; for example, 10:00 to
		/// 11:59 is 1 hour. It throws if from is later than to or if the zone ids differ.
		/// </summary>
		public static int GetCountBetween(ZonedDateTime from, ZonedDateTime to, BravevoLevel level)
		{
			if (from.ToInstant() > to.ToInstant())
			{
				throw new InvalidOperationException(
					$"The begin date '{from}' cannot be superior to the end date '{to}'");
			}

			if (from.Zone.Id != to.Zone.Id)
				throw new InvalidOperationException("The begin date and the end date MUST BE IN THE SAME ZONE !");

			// Lenient resolution maps an ambiguous local time to its earlier offset. For a date
			// already valid in its zone, that only changes dates in the later half of an overlap.
			ZonedDateTime localBegin = from.Zone.AtLeniently(from.LocalDateTime);
			ZonedDateTime localEnd = to.Zone.AtLeniently(to.LocalDateTime);

			switch (level)
			{
				case BravevoLevel.Minute:
					{
						// Up to Hour, both ends are read as UTC wall times, so the count is
						// elapsed time, unaffected by local offset changes.
						var utcBegin = from.ToInstant().InUtc().LocalDateTime;
						var utcEnd = localEnd.ToInstant().InUtc().LocalDateTime;
						var period = Period.Between(utcBegin, utcEnd, PeriodUnits.Minutes);
						return (int)period.Minutes;
					}
				case BravevoLevel.FiveMinute:
					{
						var utcBegin = from.ToInstant().InUtc().LocalDateTime;
						var utcEnd = localEnd.ToInstant().InUtc().LocalDateTime;
						var period = Period.Between(utcBegin, utcEnd, PeriodUnits.Minutes);
						// The long minute count is cast to int before the division, so 14 minutes
						// give 2.
						return (int)period.Minutes / 5;
					}
				case BravevoLevel.Hour:
					{
						var utcBegin = from.ToInstant().InUtc().LocalDateTime;
						var utcEnd = localEnd.ToInstant().InUtc().LocalDateTime;
						var period = Period.Between(utcBegin, utcEnd, PeriodUnits.Hours);
						return (int)period.Hours;
					}
				// From Day up, counts use the local calendar fields, so a 23-hour or 25-hour day
				// still counts as one day. Quarter, Semester and the multi-year levels divide
				// whole months or years: 8 months give 2 Quarters and 1 Semester.
				case BravevoLevel.Day:
					return Period.Between(localBegin.LocalDateTime, localEnd.LocalDateTime, PeriodUnits.Days).Days;
				case BravevoLevel.Week:
					return Period.Between(localBegin.LocalDateTime, localEnd.LocalDateTime, PeriodUnits.Weeks).Weeks;
				case BravevoLevel.Month:
					return Period.Between(localBegin.LocalDateTime, localEnd.LocalDateTime, PeriodUnits.Months).Months;
				case BravevoLevel.Quarter:
					return Period.Between(localBegin.LocalDateTime, localEnd.LocalDateTime, PeriodUnits.Months).Months / 3;
				case BravevoLevel.Semester:
					return Period.Between(localBegin.LocalDateTime, localEnd.LocalDateTime, PeriodUnits.Months).Months / 6;
				case BravevoLevel.Year:
					return Period.Between(localBegin.LocalDateTime, localEnd.LocalDateTime, PeriodUnits.Years).Years;
				case BravevoLevel.Lustrum:
					return Period.Between(localBegin.LocalDateTime, localEnd.LocalDateTime, PeriodUnits.Years).Years / 5;
				case BravevoLevel.Decade:
					return Period.Between(localBegin.LocalDateTime, localEnd.LocalDateTime, PeriodUnits.Years).Years / 10;
				case BravevoLevel.Century:
					return Period.Between(localBegin.LocalDateTime, localEnd.LocalDateTime, PeriodUnits.Years).Years / 100;
				default:
					throw new NotSupportedException($"The level: '{level}' is not supported.");
			}
		}

		#endregion


		#region GET

		public static ZonedDateTime GetNextDateForPeriod(ZonedDateTime from, BravevoLevel level, int value = 1)
		{
			return GetDateFromPeriod(from, level, value);
		}

		/// <summary>
		/// Steps backward by negating value before stepping.
		/// </summary>
		public static ZonedDateTime GetPreviousDateForPeriod(ZonedDateTime from, BravevoLevel level, int value = 1)
		{
			return GetDateFromPeriod(from, level, -value);
		}

		/// <summary>
		/// Minute, FiveMinute and Hour add exact elapsed durations, so across an offset change the
		/// local clock moves by a different amount. Day and coarser do calendar arithmetic on the
		/// local date-time and resolve the result leniently, keeping the wall-clock time where it
		/// exists. Month-based steps clamp the day: the 31st plus one month in a 30-day month gives
		/// the 30th. Unknown returns from unchanged, and any other value throws.
		/// </summary>
		private static ZonedDateTime GetDateFromPeriod(ZonedDateTime from, BravevoLevel level, int value)
		{
			switch (level)
			{
				case BravevoLevel.Unknown:
					return from;
				case BravevoLevel.Minute:
					return from.Plus(Duration.FromMinutes(value));
				case BravevoLevel.FiveMinute:
					return from.Plus(Duration.FromMinutes(value * 5));
				case BravevoLevel.Hour:
					return from.Plus(Duration.FromHours(value));
				case BravevoLevel.Day:
					{
						var ld = from.LocalDateTime;
						ld = ld.PlusDays(value);
						return ld.InZoneLeniently(from.Zone);
					}
				case BravevoLevel.Week:
					{
						var ld = from.LocalDateTime;
						ld = ld.PlusWeeks(value);
						return ld.InZoneLeniently(from.Zone);
					}
				case BravevoLevel.Month:
					{
						var ld = from.LocalDateTime;
						ld = ld.PlusMonths(value);
						return ld.InZoneLeniently(from.Zone);
					}
				case BravevoLevel.Quarter:
					{
						var ld = from.LocalDateTime;
						ld = ld.PlusMonths(value * 3);
						return ld.InZoneLeniently(from.Zone);
					}
				case BravevoLevel.Semester:
					{
						var ld = from.LocalDateTime;
						ld = ld.PlusMonths(value * 6);
						return ld.InZoneLeniently(from.Zone);
					}
				case BravevoLevel.Year:
					{
						var ld = from.LocalDateTime;
						ld = ld.PlusYears(value);
						return ld.InZoneLeniently(from.Zone);
					}
				case BravevoLevel.Lustrum:
					{
						var ld = from.LocalDateTime;
						ld = ld.PlusYears(value * 5);
						return ld.InZoneLeniently(from.Zone);
					}
				case BravevoLevel.Decade:
					{
						var ld = from.LocalDateTime;
						ld = ld.PlusYears(value * 10);
						return ld.InZoneLeniently(from.Zone);
					}
				case BravevoLevel.Century:
					{
						var ld = from.LocalDateTime;
						ld = ld.PlusYears(value * 100);
						return ld.InZoneLeniently(from.Zone);
					}

				default:
					throw new InvalidOperationException($"The level: '{level}' is not supported !");
			}
		}

		/// <summary>
		/// A struct of public fields, so each copy is independent.
		/// </summary>
		public struct ManagedDate
		{
			public string RawDate;
			public CultureInfo Culture;
			public DateTimeZone Zone;
			public ZonedDateTime ZonedDateTime;
		}

		/// <summary>
		/// GetDateFromNowForPeriod fills the culture, zone and five date fields; it leaves the raw
		/// strings, Level and LevelIndex at their defaults.
		/// </summary>
		public struct ManagedDates
		{
			public string RawBeginDate;
			public string RawEndDate;
			public CultureInfo Culture;
			public DateTimeZone Zone;
			public ZonedDateTime Begin;
			public ZonedDateTime End;
			public ZonedDateTime RoundBegin;
			public ZonedDateTime RoundEnd;
			public ZonedDateTime RoundExcludedEnd;

			public string RawLevel;
			public BravevoLevel Level;
			public int LevelIndex;
		}

		/// <summary>
		/// Builds a window that ends at endDate and reaches back offset periods. retDate is endDate
		/// rounded down (to the hour for Day, and otherwise to the day or month when
		/// roundExcludedDate is true). The local named end holds the window's earliest point and
		/// fills both Begin and RoundBegin. The local named begin, one hour or one day before
		/// retDate and then moved to the end of its local day, fills RoundEnd. For example, Week
		/// with offset 1 and endDate Wednesday 15:20 gives retDate Wednesday 00:00, RoundEnd the
		/// last nanosecond of Tuesday, and Begin the previous Wednesday 00:00.
		/// </summary>
		private static ManagedDates GetDateFromNowForPeriod(ZonedDateTime endDate, DateTimeZone zone, CultureInfo culture, BravevoLevel period,
			int offset = 1, bool roundExcludedDate = true)
		{
			ZonedDateTime begin, end, result, retDate;

			switch (period)
			{
				case BravevoLevel.Day:
					// Both branches round to the hour, so roundExcludedDate has no effect for Day.
					retDate = roundExcludedDate ? RoundFromLevel(endDate, culture, BravevoLevel.Hour) : RoundFromLevel(endDate, culture, BravevoLevel.Hour);
					begin = GetPreviousDateForPeriod(retDate, BravevoLevel.Hour, 1);
					end = GetPreviousDateForPeriod(retDate, BravevoLevel.Hour, NodaConstants.HoursPerDay * offset);
					result = end;
					break;
				case BravevoLevel.Week:
					retDate = roundExcludedDate ? RoundFromLevel(endDate, culture, BravevoLevel.Day) : RoundFromLevel(endDate, culture, BravevoLevel.Hour);
					begin = GetPreviousDateForPeriod(retDate, BravevoLevel.Day, 1);
					end = GetPreviousDateForPeriod(retDate, BravevoLevel.Day, NodaConstants.DaysPerWeek * offset);
					result = end;
					break;
				case BravevoLevel.Month:
					retDate = roundExcludedDate ? RoundFromLevel(endDate, culture, BravevoLevel.Day) : RoundFromLevel(endDate, culture, BravevoLevel.Hour);
					begin = GetPreviousDateForPeriod(retDate, BravevoLevel.Day, 1);
					end = GetPreviousDateForPeriod(retDate, BravevoLevel.Day, 30 * offset);
					result = end;
					break;
				case BravevoLevel.Quarter:
					retDate = roundExcludedDate ? RoundFromLevel(endDate, culture, BravevoLevel.Month) : RoundFromLevel(endDate, culture, BravevoLevel.Hour);
					begin = GetPreviousDateForPeriod(retDate, BravevoLevel.Day, 1);
					end = GetPreviousDateForPeriod(retDate, BravevoLevel.Month, 3 * offset);
					result = end;
					break;
				case BravevoLevel.Semester:
					retDate = roundExcludedDate ? RoundFromLevel(endDate, culture, BravevoLevel.Month) : RoundFromLevel(endDate, culture, BravevoLevel.Hour);
					begin = GetPreviousDateForPeriod(retDate, BravevoLevel.Day, 1);
					end = GetPreviousDateForPeriod(retDate, BravevoLevel.Month, 6 * offset);
					result = end;
					break;
				case BravevoLevel.Year:
					retDate = roundExcludedDate ? RoundFromLevel(endDate, culture, BravevoLevel.Month) : RoundFromLevel(endDate, culture, BravevoLevel.Hour);
					begin = GetPreviousDateForPeriod(retDate, BravevoLevel.Day, 1);
					end = GetPreviousDateForPeriod(retDate, BravevoLevel.Month, 12 * offset);
					result = end;
					break;
				case BravevoLevel.Lustrum:
					retDate = roundExcludedDate ? RoundFromLevel(endDate, culture, BravevoLevel.Month) : RoundFromLevel(endDate, culture, BravevoLevel.Hour);
					begin = GetPreviousDateForPeriod(retDate, BravevoLevel.Day, 1);
					end = GetPreviousDateForPeriod(retDate, BravevoLevel.Month, 60 * offset);
					result = end;
					break;
				default:
					throw new ArgumentException($"The period {period} is not supported !", nameof(period));
			}

			// None of the supported periods has its own ToEndOfPeriod case, so this always takes
			// the end of the local day.
			begin = ToEndOfPeriod(begin, period);

			return new ManagedDates()
			{
				Culture = culture,
				Zone = zone,
				Begin = end,
				End = endDate,
				RoundBegin = result,
				RoundEnd = begin,
				RoundExcludedEnd = retDate
			};
		}

		#endregion

		#region PAIR

		/// <summary>
		/// Lists period starts from from up to but excluding to, stepping from from's exact value
		/// without rounding it first. from equal to to gives an empty list, and Unknown returns
		/// null instead of throwing.
		/// </summary>
		public static List<ZonedDateTime> GetAllDatesBetweenByLevel(ZonedDateTime from, ZonedDateTime to,
			BravevoLevel level)
		{
			if (from.ToInstant() > to.ToInstant())
				throw new InvalidOperationException("The begin date cannot be superior to the end date");

			if (from.Zone.Id != to.Zone.Id)
				throw new InvalidOperationException("The begin date and the end date MUST BE IN THE SAME ZONE !");

			switch (level)
			{
				case BravevoLevel.Minute:
					return GetAllDatesBetweenByMinute(from, to);
				case BravevoLevel.FiveMinute:
					return GetAllDatesBetweenByMinute(from, to, 5);
				case BravevoLevel.Hour:
					return GetAllDatesBetweenByHour(from, to);
				case BravevoLevel.Day:
					return GetAllDatesBetweenByDay(from, to);
				case BravevoLevel.Week:
					return GetAllDatesBetweenByWeek(from, to);
				case BravevoLevel.Month:
					return GetAllDatesBetweenByMonth(from, to);
				case BravevoLevel.Quarter:
					return GetAllDatesBetweenByMonth(from, to, 3);
				case BravevoLevel.Semester:
					return GetAllDatesBetweenByMonth(from, to, 6);
				case BravevoLevel.Year:
					return GetAllDatesBetweenByYear(from, to);
				case BravevoLevel.Lustrum:
					return GetAllDatesBetweenByYear(from, to, 5);
				case BravevoLevel.Decade:
					return GetAllDatesBetweenByYear(from, to, 10);
				case BravevoLevel.Century:
					return GetAllDatesBetweenByYear(from, to, 100);
				default:
					return null;
			}
		}

		/// <summary>
		/// Steps by exact durations on the timeline, value minutes at a time: 10:00 to 10:12 by 5
		/// gives 10:00, 10:05 and 10:10.
		/// </summary>
		private static List<ZonedDateTime> GetAllDatesBetweenByMinute(ZonedDateTime from, ZonedDateTime to, int value = 1)
		{
			var list = new List<ZonedDateTime>();

			while (from.ToInstant() < to.ToInstant())
			{
				list.Add(from);
				from = from.Plus(Duration.FromMinutes(value));
			}

			if (list.Count > 0 && list[(list.Count - 1)].ToInstant() > from.ToInstant())
			{
				throw new InvalidOperationException(
					$"The last value {list[(list.Count - 1)]} should not be greater than the end value: {to}");
			}

			return list;
		}

		/// <summary>
		/// Steps by exact hours, so across a clock change the local hour labels jump or repeat
		/// while the spacing stays one hour.
		/// </summary>
		private static List<ZonedDateTime> GetAllDatesBetweenByHour(ZonedDateTime from, ZonedDateTime to, int value = 1)
		{
			var list = new List<ZonedDateTime>();

			while (from.ToInstant() < to.ToInstant())
			{
				list.Add(from);
				from = from.Plus(Duration.FromHours(value));
			}

			if (list.Count > 0 && list[(list.Count - 1)].ToInstant() > from.ToInstant())
				throw new InvalidOperationException(
					$"The last value {list[(list.Count - 1)]} should not be greater than the end value: {to}");

			return list;
		}

		/// <summary>
		/// Steps the local date-time and resolves each item leniently in from's zone, comparing
		/// wall-clock values. Items keep from's time of day, so Monday 06:00 to Wednesday 06:00
		/// gives Monday and Tuesday.
		/// </summary>
		private static List<ZonedDateTime> GetAllDatesBetweenByDay(ZonedDateTime from, ZonedDateTime to, int value = 1)
		{
			var list = new List<ZonedDateTime>();

			var f = from.LocalDateTime;
			var t = to.LocalDateTime;

			while (f < t)
			{
				list.Add(f.InZoneLeniently(from.Zone));
				f = f.PlusDays(value);
			}

			if (list.Count > 0 && list[(list.Count - 1)].LocalDateTime > t)
				throw new InvalidOperationException(
					$"The last value {list[(list.Count - 1)]} should not be greater than the end value: {to}");

			return list;
		}

		/// <summary>
		/// Same wall-clock stepping as by day, seven days at a time.
		/// </summary>
		private static List<ZonedDateTime> GetAllDatesBetweenByWeek(ZonedDateTime from, ZonedDateTime to, int value = 1)
		{
			var list = new List<ZonedDateTime>();

			var f = from.LocalDateTime;
			var t = to.LocalDateTime;

			while (f < t)
			{
				list.Add(f.InZoneLeniently(from.Zone));
				f = f.PlusWeeks(value);
			}

			if (list.Count > 0 && list[(list.Count - 1)].LocalDateTime > t)
				throw new InvalidOperationException(
					$"The last value {list[(list.Count - 1)]} should not be greater than the end value: {to}");

			return list;
		}

		/// <summary>
		/// Each step adds months to the previous result, so a start on the 31st drops to the last
		/// day of a shorter month and keeps that smaller day afterwards.
		/// </summary>
		private static List<ZonedDateTime> GetAllDatesBetweenByMonth(ZonedDateTime from, ZonedDateTime to, int value = 1)
		{
			var list = new List<ZonedDateTime>();

			var f = from.LocalDateTime;
			var t = to.LocalDateTime;

			while (f < t)
			{
				list.Add(f.InZoneLeniently(from.Zone));
				f = f.PlusMonths(value);
			}

			if (list.Count > 0 && list[(list.Count - 1)].LocalDateTime > t)
				throw new InvalidOperationException(
					$"The last value {list[(list.Count - 1)]} should not be greater than the end value: {to}");

			return list;
		}

		/// <summary>
		/// Each step adds years to the previous result, so a start on 29 February becomes 28
		/// February in a non-leap year and stays on the 28th afterwards.
		/// </summary>
		private static List<ZonedDateTime> GetAllDatesBetweenByYear(ZonedDateTime from, ZonedDateTime to, int value = 1)
		{
			var list = new List<ZonedDateTime>();

			var f = from.LocalDateTime;
			var t = to.LocalDateTime;

			while (f < t)
			{
				list.Add(f.InZoneLeniently(from.Zone));
				f = f.PlusYears(value);
			}

			if (list.Count > 0 && list[(list.Count - 1)].LocalDateTime > t)
				throw new InvalidOperationException(
					$"The last value {list[(list.Count - 1)]} should not be greater than the end value: {to}");

			return list;
		}

		/// <summary>
		/// Compares instants only; on a tie, t2 is returned even if its zone differs.
		/// </summary>
		public static ZonedDateTime Min(ZonedDateTime t1, ZonedDateTime t2)
		{
			if (t1.ToInstant() < t2.ToInstant())
				return t1;
			return t2;
		}

		/// <summary>
		/// Compares instants only; on a tie, t2 is returned.
		/// </summary>
		public static ZonedDateTime Max(ZonedDateTime t1, ZonedDateTime t2)
		{
			if (t1.ToInstant() > t2.ToInstant())
				return t1;
			return t2;
		}

		#endregion
	}

}
