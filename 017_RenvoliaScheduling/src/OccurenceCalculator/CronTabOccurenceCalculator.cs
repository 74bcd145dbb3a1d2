/*
 * Parses a five-part cron pattern (minute, hour, day of month, month, day of week) into one
 * CronTabField per part, then uses them to test a date or find the next matching minute.
 * ParseSyntax splits the pattern, and GetCronTabField turns each part, through ParseMask, into a
 * kind plus a value or a mask. The resulting array is indexed by the FIELD_* constants, in the
 * same order as m_valueSelectors. GetNextValidDate builds the allowed values of each field and
 * moves forward through month, day, hour and minute until every field matches. The Instant
 * overloads convert through TimeZone, and the JSON members store either the parsed fields or only
 * the pattern.
 */
#pragma warning disable 1591

namespace Renvolia.Scheduling.OccurenceCalculator
{
	using System.Collections.Generic;
	using System.Linq;
	using NodaTime;
	using NodaTime.TimeZones;
	using System.Runtime.CompilerServices;
	using System;
	using System.Globalization;
	using System.Text.RegularExpressions;
	using Renvolia.Diagnostics;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;

	public sealed class CronTabOccurenceCalculator : IOccurenceCalculator, IJsonSerializable, IJsonBindable, IJsonPackable
	{

		private const string Star = "*";
		private const string IntervalPrefix = Star + "/";

		[System.Obsolete("Utiliser des int? a la place!")]
		private const int NOT_FOUND = -1;

		/// <summary>
		/// Logger that IsCronValid uses to report which part of a rejected pattern failed.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("CTOC", "CronTabOccurenceCalculator");

		/// <summary>
		/// The numeric values equal the FIELD_* indexes below, so a field's type and its slot in
		/// Fields agree.
		/// </summary>
		public enum FieldType
		{
			Minute = 0,
			Hour = 1,
			DayMonth = 2,
			Month = 3,
			DayWeek = 4,
		}

		/// <summary>
		/// How a field matches. Any accepts every value, Single accepts the one value in Value,
		/// Last accepts the top of the range, Multiple accepts every Value-th step from Min, and
		/// Mask accepts the entries set in Mask.
		/// </summary>
		public enum FieldKind
		{
			Any,
			Single,
			Last,
			Multiple,
			Mask,
		}

		/// <summary>
		/// Parsed form of one pattern part. Min is the lowest allowed value and Last is exclusive
		/// (Min plus count), so for hours Min is 0 and Last is 24. Mask entry i stands for the
		/// value Min + i.
		/// </summary>
		public struct CronTabField
		{
			public FieldType Field;
			public FieldKind Kind;
			public bool[] Mask;
			public int Value;
			public int Last;
			public int Min;
		}

		public string CronTabString { get; private set; }

		public DateTimeZone TimeZone { get; set; }

		public Duration Precision { get { return Duration.FromMinutes(1); } }

		private CronTabField[] Fields { get; set; }

		/// <summary>
		/// Indexes into both Fields and m_valueSelectors; both arrays must keep this order.
		/// </summary>
		private const int FIELD_MINUTES = 0;
		private const int FIELD_HOURS = 1;
		private const int FIELD_DAY_OF_MONTH = 2;
		private const int FIELD_MONTH = 3;
		private const int FIELD_DAY_OF_WEEK = 4;

		/// <summary>
		/// Every parse failure becomes a FormatException that names the bad sub-expression.
		/// </summary>
		private static Exception ParsingError(string expr, string reason)
		{
			return new System.FormatException("Invalid CronTab syntax in sub-expression '" + expr + "': " + reason);
		}

		public CronTabField Minute { get { return this.Fields[FIELD_MINUTES]; } }

		public CronTabField Hour { get { return this.Fields[FIELD_HOURS]; } }

		public CronTabField DayOfMonth { get { return this.Fields[FIELD_DAY_OF_MONTH]; } }

		public CronTabField Month { get { return this.Fields[FIELD_MONTH]; } }

		public CronTabField WeekDay { get { return this.Fields[FIELD_DAY_OF_WEEK]; } }

		public static FieldKind ParseMask(string expr, int minInclusive, int count, out object data)
		{
			data = null;
			if (string.IsNullOrEmpty(expr) || expr == Star) return FieldKind.Any;

			if (expr == "L" || expr == "l")
			{
				data = -1;
				return FieldKind.Last;
			}

			if (expr.StartsWith(IntervalPrefix, StringComparison.Ordinal))
			{
				var interval = StringConverters.ToInt32(expr.Substring(2), NOT_FOUND);
				if (interval <= 0)
				{
					throw ParsingError(expr, "Interval must be a valid integer");
				}
				data = interval;
				return FieldKind.Multiple;
			}

			// A lone value is checked against [minInclusive, minInclusive + count). For days of
			// month, 1 to 31 are accepted, while 0 and 32 throw.
			if (expr.IndexOf(',') < 0 && expr.IndexOf('-') < 0)
			{ // check for single value
				var value = StringConverters.ToInt32(expr);
				if (value == null)
				{
					throw ParsingError(expr, "Value must be a valid integer");
				}
				if (value < minInclusive || value >= minInclusive + count)
				{
					throw ParsingError(expr, "Value is out of bound");
				}
				data = value.Value;
				return FieldKind.Single;
			}

			var mask = new bool[count];

			// Each comma entry is either a range "a-b" or one value, and both are shifted by
			// minInclusive to give mask indexes. For months, "3-5" sets entries 2, 3 and 4.
			foreach (var curEntry in expr.Split(new[] { ',' }))
			{
				var dashPos = curEntry.IndexOf('-');
				if (dashPos >= 0)
				{
					var start = StringConverters.ToInt32(curEntry.Substring(0, dashPos), NOT_FOUND);
					var end = StringConverters.ToInt32(curEntry.Substring(dashPos + 1), NOT_FOUND);

					if (start == NOT_FOUND || end == NOT_FOUND)
					{
						throw ParsingError(expr, "Bounds must be valid integers");
					}

					start = start - minInclusive;
					end = end - minInclusive;

					if (!(start >= 0 && end >= 0 && start < count && end < count))
					{
						throw ParsingError(expr, "Bounds must be within the allowed range");
					}
					// A range whose start is above its end passes the bound check but sets no
					// entry.
					while (start <= end)
						mask[start++] = true;
				}
				else
				{ // single
					var value = StringConverters.ToInt32(curEntry, NOT_FOUND);
					if (value == NOT_FOUND)
					{
						throw ParsingError(expr, "Values must be valid integers");
					}
					value = value - minInclusive;
					if (value < 0 || value >= count)
					{
						throw ParsingError(expr, "Values must be within the allowed range");
					}

					mask[value] = true;
				}
			}
			data = mask;
			return FieldKind.Mask;
		}

		/// <summary>
		/// Reads each field's value from a date, in FIELD_* order. NodaTime numbers Monday 1 to
		/// Sunday 7, so % 7 turns Sunday into 0 to fit the 0 to 6 day-of-week range.
		/// </summary>
		private readonly Func<LocalDateTime, int>[] m_valueSelectors = {
            d => d.Minute,
            d => d.Hour,
            d => d.Day,
            d => d.Month,
            d => (int) d.DayOfWeek % 7
        };

		/// <summary>
		/// Leaves Fields and CronTabString unset, so members that read Fields rely on JsonUnpack
		/// having filled them.
		/// </summary>
		private CronTabOccurenceCalculator()
		{

		}

		/// <summary>
		/// A null zone falls back to the system default zone from the TZDB provider.
		/// </summary>
		private CronTabOccurenceCalculator(string pattern, CronTabField[] fields, DateTimeZone zone = null)
		{
			this.Fields = fields;
			this.CronTabString = pattern;
			this.TimeZone = zone ?? DateTimeZoneProviders.Tzdb.GetSystemDefault();
		}

		/// <summary>
		/// Wraps the ParseMask result. Last and Min are stored for every kind so that candidate
		/// lists and tests can use the field's range.
		/// </summary>
		private static CronTabField GetCronTabField(string value, int minInclusive, int count, FieldType type)
		{
			object data;
			var kind = ParseMask(value, minInclusive, count, out data);

			// Mask kinds keep the array. The other kinds store the parsed integer in Value, with
			// Any stored as 0 and Last as -1; Value is not read for either of those two.
			if (kind == FieldKind.Mask)
				return new CronTabField
				{
					Field = type,
					Kind = kind,
					Mask = (bool[])data,
					Last = minInclusive + count,
					Min = minInclusive
				};
			else
				return new CronTabField
				{
					Field = type,
					Kind = kind,
					Value = kind == FieldKind.Any ? 0 : (int)data,
					Last = minInclusive + count,
					Min = minInclusive
				};
		}

		/// <summary>
		/// This needs exactly five fields. A run of spaces separates two fields like a single one.
		/// </summary>
		public static bool IsCronValid(string syntax)
		{
			if (string.IsNullOrEmpty(syntax)) return false;
			// Runs of two or more spaces collapse to one before splitting, so "0  12 * * *" still
			// gives five parts. Only spaces count as separators.
			string[] fields = Regex.Replace(syntax.Trim(), " {2,}", " ")
			.Split(' ');
			if (fields.Length != 5) return false;
			object temp;
			// Each part is parsed with the same range ParseSyntax uses. Any exception is logged as
			// a warning when warnings are enabled and reported as false instead of being thrown.
			try
			{
				ParseMask(fields[0], 0, 60, out temp);
			}
			catch (Exception ex)
			{
				if (Sioux.IsWarning) Sioux.Warning("The crontab: '" + syntax + "' is invalid on the minutes part: " + ex.Message + ".");
				return false;
			}
			try
			{
				ParseMask(fields.Length > FIELD_HOURS ? fields[FIELD_HOURS] : Star, 0, 24, out temp);
			}
			catch (Exception ex)
			{
				if (Sioux.IsWarning) Sioux.Warning("The crontab: '" + syntax + "' is invalid on the hours part: " + ex.Message + ".");
				return false;
			}
			try
			{
				ParseMask(fields.Length > FIELD_DAY_OF_MONTH ? fields[FIELD_DAY_OF_MONTH] : Star, 1, 31, out temp);
			}
			catch (Exception ex)
			{
				if (Sioux.IsWarning) Sioux.Warning("The crontab: '" + syntax + "' is invalid on the dayInMonth part: " + ex.Message + ".");
				return false;
			}
			try
			{
				ParseMask(fields.Length > FIELD_MONTH ? fields[FIELD_MONTH] : Star, 1, 12, out temp);
			}
			catch (Exception ex)
			{
				if (Sioux.IsWarning) Sioux.Warning("The crontab: '" + syntax + "' is invalid on the month part: " + ex.Message + ".");
				return false;
			}
			try
			{
				ParseMask(fields.Length > FIELD_DAY_OF_WEEK ? fields[FIELD_DAY_OF_WEEK] : Star, 0, 7, out temp);
			}
			catch (Exception ex)
			{
				if (Sioux.IsWarning) Sioux.Warning("The crontab: '" + syntax + "' is invalid on the dayOfWeek part: " + ex.Message + ".");
				return false;
			}
			return true;
		}


		public static CronTabOccurenceCalculator FromPatternSyntax(string syntax, DateTimeZone timeZone = null)
		{
			// A null or blank pattern means every minute.
			if (string.IsNullOrWhiteSpace(syntax))
			{
				syntax = Star + " " + Star + " " + Star + " " + Star + " " + Star;
			}
			return new CronTabOccurenceCalculator(syntax, ParseSyntax(syntax), timeZone);
		}

		/// <summary>
		/// The part count is not enforced here, unlike in IsCronValid: missing parts after the
		/// minute default to "*" and extra parts are ignored. The minute part always exists because
		/// Split returns at least one element.
		/// </summary>
		private static CronTabField[] ParseSyntax(string pattern)
		{
			string[] fields = Regex.Replace(pattern.Trim(), " {2,}", " ")
				.Split(' ');
			var result = new CronTabField[]
			{
				GetCronTabField(fields[FIELD_MINUTES], 0, 60, FieldType.Minute),
				GetCronTabField(fields.Length > FIELD_HOURS ? fields[FIELD_HOURS] : Star, 0, 24, FieldType.Hour),
				GetCronTabField(fields.Length > FIELD_DAY_OF_MONTH ? fields[FIELD_DAY_OF_MONTH] : Star, 1, 31, FieldType.DayMonth),
				GetCronTabField(fields.Length > FIELD_MONTH ? fields[FIELD_MONTH] : Star, 1, 12, FieldType.Month),
				GetCronTabField(fields.Length > FIELD_DAY_OF_WEEK ? fields[FIELD_DAY_OF_WEEK] : Star, 0, 7, FieldType.DayWeek)
			};

			return result;
		}

		/// <summary>
		/// Checks each non-Any field against the matching part of now; seconds are not looked at.
		/// Day of month and day of week must both match. Day of month goes through TestDayOfMonth
		/// so that "L" means the month's final day rather than 31.
		/// </summary>
		public bool IsValidDate(LocalDateTime now)
		{
			var idx = 0;
			foreach (var field in this.Fields)
			{
				if (field.Kind == FieldKind.Any)
				{//ignore everything set on any
					idx++;
					continue;
				}
				if (idx == FIELD_DAY_OF_MONTH)
				{
					if (!TestDayOfMonth(field, this.m_valueSelectors[idx](now), now))
						return false;
				}
				else if (!Test(field, this.m_valueSelectors[idx](now)))
					return false;
				idx++;
			}
			return true;
		}

		/// <summary>
		/// Returns the first minute strictly after now that matches every field, with seconds at
		/// zero. It lists each field's allowed values and notes which of now's parts are allowed.
		/// It then acts on the first failing field, checking month, then day, then hour; when all
		/// three match, it advances the minute. A day counts only if both the day-of-month and
		/// day-of-week fields allow it, as ComputeNextDay requires.
		/// </summary>
		public LocalDateTime GetNextValidDate(LocalDateTime now)
		{

			var fieldsTest = new bool[5];
			var fieldAvailableValues = new List<int>[5];
			var valuesIdx = 0;
			foreach (var field in this.Fields)
			{
				fieldAvailableValues[valuesIdx] = ComputeCandidatesForField(field, now);
				fieldsTest[valuesIdx] = fieldAvailableValues[valuesIdx].Contains(this.m_valueSelectors[valuesIdx](now));
				valuesIdx++;
			}
			var hourTest = fieldsTest[FIELD_HOURS];
			var DayOfMonthTest = fieldsTest[FIELD_DAY_OF_MONTH];
			var monthtest = fieldsTest[FIELD_MONTH];
			var dayOfWeekTest = fieldsTest[FIELD_DAY_OF_WEEK];



			// Month not allowed: take the next allowed month (wrapping into the next year), then
			// its first fitting day at the smallest allowed hour and minute. For example, "0 9 * 6
			// *" in March gives June 1 at 09:00. The loop skips months that have no fitting day.
			if (!monthtest)
			{
				var nextMinute = ComputeNextValue(-1, fieldAvailableValues[FIELD_MINUTES]);
				var nextHour = ComputeNextValue(-1, fieldAvailableValues[FIELD_HOURS]);

				var nextYear = now.Year;
				var nextMonth = ComputeNextValue(this.m_valueSelectors[FIELD_MONTH](now), fieldAvailableValues[FIELD_MONTH]);

				if (nextMonth == -1)
				{
					nextYear = nextYear + 1;
					nextMonth = ComputeNextValue(-1, fieldAvailableValues[FIELD_MONTH]);
				}
				// Day 1 serves only as an anchor, so ComputeNextDay can read the month's length
				// and weekdays. Passing -1 lets day 1 itself qualify.
				var today = new LocalDateTime(nextYear, nextMonth, 1, nextHour, nextMinute);

				var nextDay = ComputeNextDay(-1,
					ComputeCandidatesForField(this.DayOfMonth, today),
					ComputeCandidatesForField(this.WeekDay, today),
					today);
				while (nextDay == -1)
				{
					nextMonth = ComputeNextValue(nextMonth, fieldAvailableValues[FIELD_MONTH]);
					if (nextMonth == -1)
					{
						nextYear = nextYear + 1;
						nextMonth = ComputeNextValue(-1, fieldAvailableValues[FIELD_MONTH]);
					}
					today = new LocalDateTime(nextYear, nextMonth, 1, nextHour, nextMinute);
					nextDay =
						ComputeNextDay(-1,
						ComputeCandidatesForField(this.DayOfMonth, today),
						ComputeCandidatesForField(this.WeekDay, today),
						today);
				}
				return new LocalDateTime(nextYear, nextMonth, nextDay, nextHour, nextMinute);
			}
			else if (!(DayOfMonthTest && dayOfWeekTest))
			{
				var nextMinute = ComputeNextValue(-1, fieldAvailableValues[FIELD_MINUTES]);
				var nextHour = ComputeNextValue(-1, fieldAvailableValues[FIELD_HOURS]);
				var nextYear = now.Year;
				var nextMonth = (this.m_valueSelectors[FIELD_MONTH](now));
				var today = new LocalDateTime(nextYear, nextMonth, (this.m_valueSelectors[FIELD_DAY_OF_MONTH](now)), nextHour, nextMinute);
				var nextDay =
					ComputeNextDay(this.m_valueSelectors[FIELD_DAY_OF_MONTH](now),
					ComputeCandidatesForField(this.DayOfMonth, today),
					ComputeCandidatesForField(this.WeekDay, today),
					today);
				while (nextDay == -1)
				{
					nextMonth = ComputeNextValue(nextMonth, fieldAvailableValues[FIELD_MONTH]);
					if (nextMonth == -1)
					{
						nextYear = nextYear + 1;
						nextMonth = ComputeNextValue(-1, fieldAvailableValues[FIELD_MONTH]);
					}
					today = new LocalDateTime(nextYear, nextMonth, 1, nextHour, nextMinute);
					nextDay =
						ComputeNextDay(-1,
						ComputeCandidatesForField(this.DayOfMonth, today),
						ComputeCandidatesForField(this.WeekDay, today),
						today);
				}
				return new LocalDateTime(nextYear, nextMonth, nextDay, nextHour, nextMinute);
			}
			else if (!hourTest)
			{
				var nextMinute = ComputeNextValue(-1, fieldAvailableValues[FIELD_MINUTES]);
				var nextHour = ComputeNextValue(this.m_valueSelectors[FIELD_HOURS](now), fieldAvailableValues[FIELD_HOURS]);

				var nextYear = now.Year;
				var nextMonth = this.m_valueSelectors[FIELD_MONTH](now);
				var nextDay = this.m_valueSelectors[FIELD_DAY_OF_MONTH](now);
				if (nextHour == -1)
				{//no more hours today
					var today = new LocalDateTime(nextYear, nextMonth, 1, 0, nextMinute);
					nextDay =
						ComputeNextDay(nextDay,
						ComputeCandidatesForField(this.DayOfMonth, today),
						ComputeCandidatesForField(this.WeekDay, today),
						today);
					while (nextDay == -1)
					{
						nextMonth = ComputeNextValue(nextMonth, fieldAvailableValues[FIELD_MONTH]);
						if (nextMonth == -1)
						{
							nextYear = nextYear + 1;
							nextMonth = ComputeNextValue(-1, fieldAvailableValues[FIELD_MONTH]);
						}
						today = new LocalDateTime(nextYear, nextMonth, 1, 0, nextMinute);
						nextDay =
							ComputeNextDay(-1,
							ComputeCandidatesForField(this.DayOfMonth, today),
							ComputeCandidatesForField(this.WeekDay, today),
							today);
					}
					//we can calculate only now hour
					nextHour = ComputeNextValue(-1, fieldAvailableValues[FIELD_HOURS]);
				}
				return new LocalDateTime(nextYear, nextMonth, nextDay, nextHour, nextMinute);
			}
			else//after 23:55 we have 00:00 we need to move to next day
			{
				var nextMinute = ComputeNextValue(this.m_valueSelectors[FIELD_MINUTES](now), fieldAvailableValues[FIELD_MINUTES]);
				var nextHour = this.m_valueSelectors[FIELD_HOURS](now);
				var nextDay = this.m_valueSelectors[FIELD_DAY_OF_MONTH](now);
				var nextMonth = this.m_valueSelectors[FIELD_MONTH](now);
				var nextYear = now.Year;
				if (nextMinute == -1)
				{
					nextHour = ComputeNextValue(nextHour, fieldAvailableValues[FIELD_HOURS]);
					if (nextHour == -1)
					{//no more hours
						var todayDate = new LocalDateTime(nextYear, nextMonth, nextDay, 0, 0);
						nextDay = ComputeNextDay(nextDay,
							ComputeCandidatesForField(this.DayOfMonth, todayDate),
							ComputeCandidatesForField(this.WeekDay, todayDate),
							todayDate);
						while (nextDay == -1)
						{
							nextMonth = ComputeNextValue(nextMonth, fieldAvailableValues[FIELD_MONTH]);
							if (nextMonth == -1)
							{
								nextYear = nextYear + 1;
								nextMonth = ComputeNextValue(-1, fieldAvailableValues[FIELD_MONTH]);
							}
							todayDate = new LocalDateTime(nextYear, nextMonth, 1, 0, 0);
							nextDay = ComputeNextDay(-1,
								ComputeCandidatesForField(this.DayOfMonth, todayDate),
								ComputeCandidatesForField(this.WeekDay, todayDate),
								todayDate);
						}
						nextHour = ComputeNextValue(-1, fieldAvailableValues[FIELD_HOURS]);
					}
					nextMinute = ComputeNextValue(-1, fieldAvailableValues[FIELD_MINUTES]);
				}
				return new LocalDateTime(nextYear, nextMonth, nextDay, nextHour, nextMinute);
			}
		}

		/// <summary>
		/// Lists the matches strictly after begin and strictly before end, feeding each result back
		/// in. Each result is later than its input, so the loop always moves forward.
		/// </summary>
		public List<LocalDateTime> GetValidDatesInPeriod(LocalDateTime begin, LocalDateTime end)
		{
			var candidate = GetNextValidDate(begin);
			var result = new List<LocalDateTime>();
			while (candidate < end)
			{
				result.Add(candidate);
				candidate = GetNextValidDate(candidate);
			}
			return result;
		}

		/// <summary>
		/// Judges the instant by its local time in TimeZone.
		/// </summary>
		public bool IsValidDate(Instant now)
		{
			return IsValidDate(now.InZone(this.TimeZone).LocalDateTime);
		}

		/// <summary>
		/// Searches in local time, then maps the result back with AtLeniently. That call moves a
		/// local time skipped by a clock change forward and takes the earlier of two ambiguous
		/// offsets.
		/// </summary>
		public Instant GetNextValidDate(Instant now)
		{
			var ldt = now.InZone(this.TimeZone).LocalDateTime;
			var valid = GetNextValidDate(ldt);
			return this.TimeZone.AtLeniently(valid).ToInstant();
		}

		/// <summary>
		/// Same scheme as the local overload, with each step going through the zone conversion
		/// above.
		/// </summary>
		public List<Instant> GetValidDatesInPeriod(Instant begin, Instant end)
		{
			var candidate = GetNextValidDate(begin);
			var result = new List<Instant>();
			while (candidate < end)
			{
				result.Add(candidate);
				candidate = GetNextValidDate(candidate);
			}
			return result;
		}

		/// <summary>
		/// Multiple matches when the distance from Min is a multiple of the step; with Min 1 and
		/// step 10, days 1, 11, 21 and 31 pass. Last compares with the top of the range, so for
		/// days of week it matches only 6. Mask reads entry value - Min.
		/// </summary>
		private bool Test(CronTabField field, int value)
		{
			switch (field.Kind)
			{
				case FieldKind.Any: return true;
				case FieldKind.Single: return field.Value == value;
				case FieldKind.Last: return field.Last - 1 == value;
				case FieldKind.Multiple: return ((value - field.Min) % field.Value) == 0;
				case FieldKind.Mask: return field.Mask[value - field.Min];
				default: throw new NotSupportedException();
			}
		}

		/// <summary>
		/// For day of month, "L" means the month's own final day: 29 in a leap February, 30 in
		/// April.
		/// </summary>
		private bool TestDayOfMonth(CronTabField field, int value, LocalDateTime date)
		{
			if (field.Kind != FieldKind.Last)
				return Test(field, value);
			return value == date.Calendar.GetDaysInMonth(date.Year, date.Month);
		}

		/// <summary>
		/// Lists, in ascending order, the values a field allows for the month of date; only Last on
		/// day of month depends on date. Any yields Min to Last - 1, so days of month always
		/// include 29 to 31, and ComputeNextDay drops the ones past the month's end.
		/// </summary>
		private List<int> ComputeCandidatesForField(CronTabField field, LocalDateTime date)
		{
			var list = new List<int>();
			switch (field.Kind)
			{
				case FieldKind.Any:
					for (var i = field.Min; i < field.Last; i++)
					{
						list.Add(i);
					}
					return list;
				case FieldKind.Single:
					list.Add(field.Value);
					return list;
				case FieldKind.Last:
					if (field.Field == FieldType.DayMonth)
					{
						list.Add(date.Calendar.GetDaysInMonth(date.Year, date.Month));
					}
					else if (field.Field == FieldType.DayWeek)
					{
						list.Add(field.Last - 1);
					}
					else
					{
						// Only the two day fields give "L" a meaning when listing candidates.
						throw new NotSupportedException("Last is only supported for DayWeek and DayMonth");
					}
					return list;
				case FieldKind.Multiple:
					// Steps are counted from Min. For months (Min 1) with step 3, the indexes 0,
					// 3, 6 and 9 become 1, 4, 7 and 10.
					var multipleEnumerable = Enumerable
						.Range(0, field.Last - field.Min)
						.Where(i => (i % field.Value) == 0);

					if (field.Min != 0)
						multipleEnumerable = multipleEnumerable.Select(i => i + field.Min);

					return multipleEnumerable.ToList();
				case FieldKind.Mask:
					var maskEnumerable = Enumerable.Range(0, field.Last - field.Min).Where(i => field.Mask[i]);
					if (field.Min != 0)
						maskEnumerable = maskEnumerable.Select(i => i + field.Min);
					return maskEnumerable.ToList();
				default: throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Returns the smallest allowed value strictly above currentValue, or -1 when none is left.
		/// Passing -1 returns the smallest allowed value, since every value is at least 0.
		/// </summary>
		private int ComputeNextValue(int currentValue, List<int> possibleValues)
		{

			var candidates = possibleValues.Where(m => m > currentValue).ToList();
			if (candidates.Count > 0)
			{
				return candidates.Min();
			}
			return -1;
		}

		/// <summary>
		/// Returns the smallest day above currentDay that exists in date's month and whose weekday
		/// is in possibleDaysInWeek, or -1 if there is none. Only date's year and month affect the
		/// result; its day is replaced by each candidate.
		/// </summary>
		private int ComputeNextDay(int currentDay, List<int> possibleDaysInMonth, List<int> possibleDaysInWeek, LocalDateTime date)
		{

			var daysInMonth = date.Calendar.GetDaysInMonth(date.Year, date.Month);
			var candidates = possibleDaysInMonth
				.Where(d => d > currentDay && !(d > daysInMonth))
				.Where(d => possibleDaysInWeek.Contains(this.m_valueSelectors[FIELD_DAY_OF_WEEK](new LocalDateTime(date.Year, date.Month, d, date.Hour, date.Minute)))).ToList();
			if (candidates.Count > 0)
			{
				return candidates.Min();
			}
			return -1;
		}

		#region Json Serialization...

		/// <summary>
		/// Writes the pattern, each parsed field under its own name, and the zone. JsonUnpack reads
		/// this shape when a CronTabString entry is present.
		/// </summary>
		void IJsonSerializable.JsonSerialize(CrystalJsonWriter writer)
		{
			var o = writer.BeginObject();
			writer.WriteClassId(typeof(CronTabOccurenceCalculator));
			writer.WriteField(nameof(CronTabString), this.CronTabString);
			writer.WriteField("Minutes", this.Fields[0]);
			writer.WriteField("Hours", this.Fields[1]);
			writer.WriteField("DaysMonth", this.Fields[2]);
			writer.WriteField(nameof(Month), this.Fields[3]);
			writer.WriteField("DayWeek", this.Fields[4]);
			writer.WriteField(nameof(TimeZone), this.TimeZone);
			writer.EndObject(o);
		}

		void IJsonSerializable.JsonDeserialize(JsonObject value, Type declaredType, ICrystalJsonTypeResolver resolver)
		{
			((IJsonBindable)this).JsonUnpack(value, resolver);
		}

		#endregion

		#region IJsonPackable...

		/// <summary>
		/// Packs only the pattern and zone, under "Pattern" and TimeZone. Unpacking this shape
		/// parses the pattern again.
		/// </summary>
		JsonValue IJsonPackable.JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
		{
			var obj = JsonObject.Empty;
			obj.SetClassId<CronTabOccurenceCalculator>(resolver);
			obj.Set("Pattern", this.CronTabString);
			obj.Set(nameof(this.TimeZone), this.TimeZone);
			return obj;
		}

		/// <summary>
		/// Takes the stored fields when a CronTabString entry exists, otherwise parses the
		/// "Pattern" entry. A missing zone falls back to the system default, as in the constructor.
		/// </summary>
		void IJsonBindable.JsonUnpack(JsonValue value, ICrystalJsonTypeResolver resolver)
		{
			var obj = value.AsObject(true);
			var pattern = obj.Get<string>(nameof(CronTabString));
			CronTabField[] fields;
			if (!string.IsNullOrEmpty(pattern))
			{
				fields = new CronTabField[]
				{
					obj.Get<CronTabField>("Minutes"),
					obj.Get<CronTabField>("Hours"),
					obj.Get<CronTabField>("DaysMonth"),
					obj.Get<CronTabField>(nameof(Month)),
					obj.Get<CronTabField>("DayWeek")
				};
			}
			else
			{// Reconstitution via Json mode strict
				pattern = obj.Get<string>("Pattern");
				fields = ParseSyntax(pattern);
			}
			this.CronTabString = pattern;
			this.Fields = fields;
			var zone = obj.Get<DateTimeZone>(nameof(TimeZone)) ?? DateTimeZoneProviders.Tzdb.GetSystemDefault();
			this.TimeZone = zone;
		}

		#endregion

	}

}
