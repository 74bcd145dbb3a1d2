using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Linq;
using Renvolia.Serialization;
using NodaTime;

namespace Renvolia.Threading.Scheduling
{

	/// <summary>Dus to BCL limitations, be carefull that .AddMonths() and .AddYears() work differently in .NET compared to other languages. For example, in Javascript, March 31 will become May 1st when adding +1 month. In .NET, it becomes April 30. This means that adding N months then removing N months is NOT the same as removing N months then adding N months. This also means that .Test(schedule.NextOccurence(date)) == false if date.Day is > 28. The Test method will only apply conditions once normalized to the lower boundary of the period.</summary>
	[DebuggerDisplay("{Minute.Value} {Hour.Value} {DayOfMonth.Value} {WeekDay.Value}")]
	public sealed class CronTabSchedule
	{
		//note: (thoughts before coding this class)
		// - ref: http://en.wikipedia.org/wiki/Cron#CRON_expression
		// - C# Regular Expression Cheat Sheet: http://regexhero.net/reference/csharp/
		// - CronTab: http://www.4guysfromrolla.com/demos/CrontabSchedule/
		// - ASP.NET original port: http://www.codeproject.com/Articles/36260/Implementing-a-CRON-Expression-Scheduler-in-ASP-NE.aspx

		private const int FIELD_MINUTES = 0;
		private const int FIELD_HOURS = 1;
		private const int FIELD_DAY_OF_MONTH = 2;
		private const int FIELD_MONTH = 3;
		private const int FIELD_DAY_OF_WEEK = 4;

		/// <summary>
		/// Indices 0 to 3 hold minute, hour, day of month and month, and 4 holds day of week.
		/// ComputeAllPossibleValues and GetNextValidDate rely on this order.
		/// </summary>
		private readonly ICronTabField[] m_fields;

		private static bool IsAny(string value)
		{
			return string.IsNullOrEmpty(value) || value == STAR;
		}

		public static CronTabSchedule FromCronTabSyntax(string cronTabSyntax)
		{
			// Null or empty gives "* * * * *", which matches every minute.
			if (cronTabSyntax == null || cronTabSyntax.Length == 0) return new CronTabSchedule(STAR, STAR, STAR, STAR, STAR);
			string[] arr = Regex.Replace(cronTabSyntax.Trim(), " {2,}", " ").Split(' ');
			// Missing trailing fields default to "*" and anything past the fifth is ignored. For
			// example, "0 3" means minute 0, hour 3, any day.
			return new CronTabSchedule(arr[0], arr.Length > 1 ? arr[1] : STAR, arr.Length > 2 ? arr[2] : STAR, arr.Length > 3 ? arr[3] : STAR, arr.Length > 4 ? arr[4] : STAR);
		}

		private static readonly string STAR = "*";
		private static readonly string INTERVAL_PREFIX = "*/";

		// ex:
		//   - *
		//   - 5
		//   - 5,10,15,20
		//   - 20-25
		//   - */15

		public CronTabSchedule(string minute, string hour, string dayOfMonth, string month, string dayOfWeek)
		{
			m_fields = new ICronTabField[5];
			m_fields[FIELD_MINUTES] = new CronTabSchedule.MinuteField(minute);
			m_fields[FIELD_HOURS] = new CronTabSchedule.HourField(hour);
			m_fields[FIELD_DAY_OF_MONTH] = new CronTabSchedule.DayOfMonthField(dayOfMonth);
			m_fields[FIELD_MONTH] = new CronTabSchedule.MonthField(month);
			m_fields[FIELD_DAY_OF_WEEK] = new CronTabSchedule.DayOfWeekField(dayOfWeek);
		}

		/// <summary>Specifies how a CronTab expression field is to be interpreted.</summary>
		public enum FieldKind
		{
			/// <summary>Match any value of the field.</summary>
			Any = 0,
			/// <summary>Match a specific value of the field.</summary>
			Single = 1,
			/// <summary>Match the last legal value of the field (e.g. the last day of the month) </summary>
			Last = 2,
			/// <summary>Match one or more values of the field, separated by commas. </summary>
			Multiple = 3,
			/// <summary>Match one or more values of the field, specified using a 'gear'. A gear is a mask which values indicate which entries in the field are valid and which are not.</summary>
			Mask = 4
		}

		/// <summary>
		/// The LAST sentinel is stored as the data for "L" and in LastArray; it is never a real
		/// field value.
		/// </summary>
		internal const int LAST = -1;

		/// <summary>Parses the expression of a single field</summary>
		public static FieldKind ParseMask(string expr, int minInclusive, int count, out object data)
		{
			data = null;
			if (string.IsNullOrEmpty(expr) || expr == STAR) return FieldKind.Any;

			//LAST
			if (expr.Equals("L", StringComparison.OrdinalIgnoreCase))
			{ // last day of the month
				data = LAST;
				return FieldKind.Last;
			}
			if (expr.StartsWith(INTERVAL_PREFIX))
			{
				int X = StringConverters.ToInt32(expr.Substring(2), -1);
				if (X <= 0) throw ParsingError(expr, "Interval must be a valid integer");
				data = X;
				return FieldKind.Multiple;
			}

			//SINGLE
			if (expr.IndexOf(',') < 0 && expr.IndexOf('-') < 0)
			{ //juste une valeur
				var value = StringConverters.ToInt32(expr);
				if (value == null) throw ParsingError(expr, "Value must be a valid integer");
				if (value < minInclusive || value >= minInclusive + count) throw ParsingError(expr, "Value is out of bound");
				data = value.Value;
				return FieldKind.Single;
			}

			//un masque
			var mask = new bool[count];
			foreach (var part in expr.Split(','))
			{
				var separator = part.IndexOf('-');
				if (separator < 0)
				{ //simple valeur
					int x = StringConverters.ToInt32(part, -1);
					if (x == -1) throw ParsingError(expr, "Values must be valid integers");
					x -= minInclusive;
					if (x < 0 || x >= count) throw ParsingError(expr, "Values must be within the allowed range");
					mask[x] = true;
				}
				else
				{ //range de valeurs
					int from = StringConverters.ToInt32(part.Substring(0, separator), -1);
					int to = StringConverters.ToInt32(part.Substring(separator + 1), -1);
					if (from == -1 || to == -1) throw ParsingError(expr, "Bounds must be valid integers");
					from -= minInclusive;
					to -= minInclusive;
					if (from < 0 || to < 0 || from >= count || to >= count) throw ParsingError(expr, "Bounds must be within the allowed range");
					while (from <= to) mask[from++] = true;
				}
			}

			data = mask;
			return FieldKind.Mask;
		}

		/// <summary>Base of all cron fields</summary>
		public abstract class FieldBase : ICronTabField
		{
			protected FieldBase(string expr, int minInclusive, int count, Func<DateTime, int> indexer, Func<DateTime, int> lastSelector)
			{
				// Empty input is stored as "*", so Value and ToString never show an empty field.
				if (string.IsNullOrEmpty(expr) || expr == STAR) expr = STAR;
				this.Value = expr;
				this.MinInclusive = minInclusive;
				this.Count = count;
				this.Indexer = indexer;
				this.LastSelector = lastSelector;
				object data;
				this.Kind = ParseMask(expr, minInclusive, count, out data);
				switch (this.Kind)
				{
					case FieldKind.Single:
					case FieldKind.Multiple:
						this.X = (int)data;
						break;
					case FieldKind.Last:
						// "L" is only accepted by fields with a last selector; here that is day of
						// month.
						if (lastSelector == null) throw new ArgumentException("Unsupported Last value in: " + expr, "expr");
						break;
					case FieldKind.Mask:
						this.Mask = (bool[])data;
						break;
				}
			}

			public FieldKind Kind { get; private set; }

			public string Value { get; private set; }

			public int X { get; private set; }

			public int MinInclusive { get; private set; }

			public int Count { get; private set; }

			protected bool[] Mask { get; private set; }

			protected Func<DateTime, int> Indexer { get; private set; }

			protected Func<DateTime, int> LastSelector { get; private set; }

			/// <summary> Test if the  date validates the pattern of the field.</summary>
			/// <param name="date">date to test.</param>
			public bool Test(DateTime date)
			{
				switch (this.Kind)
				{
					case FieldKind.Any:
						return true;
					case FieldKind.Single:
						return this.Indexer(date) == X;
					case FieldKind.Last:
						// The last value depends on the date: 28 or 29 in February, 30 in April.
						int max = this.LastSelector != null ? this.LastSelector(date) : (this.Count + this.MinInclusive - 1);
						return this.Indexer(date) == max;
					case FieldKind.Multiple:
						int r = (this.Indexer(date) - this.MinInclusive) % X;
						return r == 0;
					case FieldKind.Mask:
						int i = this.Indexer(date) - this.MinInclusive;
						// The mask index is value - MinInclusive, so day 1 reads mask[0].
						return this.Mask[i];
					default:
						throw new NotSupportedException();
				}
			}

			public int GetValue(DateTime date)
			{
				return this.Indexer(date);
			}

			private int[] m_cachedPossibleValues;

			/// <summary>Faire pas trop frequemment, result mis en cache</summary>
			public int[] GetAllPossibleValues()
			{
				// Concurrent first calls may each compute the array. The results are equal and the
				// last write wins.
				var result = m_cachedPossibleValues;
				if (result == null) m_cachedPossibleValues = result = ComputeAllPossibleValues();
				return result;
			}

			private int[] ComputeAllPossibleValues()
			{
				switch(this.Kind)
				{
					case FieldKind.Any:
					{
						return Enumerable.Range(this.MinInclusive, this.Count).ToArray();
					}
					case FieldKind.Single:
					{
						return new [] { X };
					}
					case FieldKind.Multiple:
					{
						var q = Enumerable.Range(0, Count).Where(i => (i % X) == 0);
						if (MinInclusive != 0) q = q.Select(i => i + MinInclusive);
						return q.ToArray();
					}
					case FieldKind.Last:
					{
						// Last yields the LAST sentinel rather than concrete values, because the
						// last day depends on the month.
						return LastArray;
					}
					case FieldKind.Mask:
					{
						var q = Enumerable.Range(0, Count).Where(i => this.Mask[i]);
						if (MinInclusive != 0) q = q.Select(i => i + MinInclusive);
						return q.ToArray();
					}
					default:
					{
						throw new NotSupportedException();
					}
				}
			}

		}

		/// <summary>Expression de corntab pour les minutes</summary>
		public class MinuteField : FieldBase
		{
			public MinuteField(string value) : base(value, 0, 60, s_indexer, null) { }

			private static readonly Func<DateTime, int> s_indexer = (date) => date.Minute;
		}

		/// <summary>Expression de corntab pour les heures</summary>
		public class HourField : FieldBase
		{
			public HourField(string value) : base(value, 0, 24, s_indexer, null) { }

			private static readonly Func<DateTime, int> s_indexer = (date) => date.Hour;
		}

		/// <summary>Expression de corntab pour les jours du mois</summary>
		public class DayOfMonthField : FieldBase
		{
			/// <summary>
			/// Days 1 to 31 all pass parsing. A value above the month's length simply never matches
			/// in that month.
			/// </summary>
			public DayOfMonthField(string value) : base(value, 1, 31, s_indexer, s_lastDayOfMonth) { }

			private static readonly Func<DateTime, int> s_indexer = (date) => date.Day;
			private static readonly Func<DateTime, int> s_lastDayOfMonth = (date) => DateTime.DaysInMonth(date.Year, date.Month);
		}

		/// <summary>Expression de corntab pour les mois</summary>
		public class MonthField : FieldBase
		{
			public MonthField(string value) : base(value, 1, 12, s_indexer, null) { }

			private static readonly Func<DateTime, int> s_indexer = (date) => date.Month;
		}

		/// <summary>Expression de corntab pour les jours de la semaine</summary>
		public class DayOfWeekField : FieldBase
		{
			/// <summary>
			/// Values 0 to 6 follow the DayOfWeek enum, with Sunday as 0; 7 is rejected as out of
			/// range.
			/// </summary>
			public DayOfWeekField(string value) : base(value, 0, 7, s_indexer, null) { }

			private static readonly Func<DateTime, int> s_indexer = (date) => (int)date.DayOfWeek;
		}

		/// <summary>Retourne la représentation textuelle d'une cron-expression</summary>
		public override string ToString()
		{
			return String.Join(" ", m_fields.Select(f => f.Value ?? string.Empty));
		}

		private static FormatException ParsingError(string expr, string reason)
		{
			return new FormatException(string.Format("Invalid CronTab syntax in sub-expression '{0}': {1}", expr, reason));
		}

		/// <summary>Retourne le champ qui indique les minutes</summary>
		public ICronTabField Minute
		{
			get { return m_fields[FIELD_MINUTES]; }
		}

		/// <summary>Retourne le champ qui indique les heures</summary>
		public ICronTabField Hour
		{
			get { return m_fields[FIELD_HOURS]; }
		}

		/// <summary>Retourne le champ qui indique les jours du mois</summary>
		public ICronTabField DayOfMonth
		{
			get { return m_fields[FIELD_DAY_OF_MONTH]; }
		}

		/// <summary>Retourne le champ qui indique les mois de l'année</summary>
		public ICronTabField Month
		{
			get { return m_fields[FIELD_MONTH]; }
		}

		/// <summary>Retourne le champ qui indique les jours de la semaine</summary>
		public ICronTabField WeekDay
		{
			get { return m_fields[FIELD_DAY_OF_WEEK]; }
		}

		/// <summary>Test si une date valide chaque element de la cron-date</summary>
		public bool Test(DateTime date)
		{
			return m_fields.All(field => field.Test(date));
		}

		public bool Test(DateTimeOffset date)
		{
			// The offset is converted to machine local time first, so fields are matched against
			// local wall-clock values.
			return Test(date.ToLocalTime().DateTime);
		}

		public bool Test(string date)
		{
			return Test(StringConverters.ParseDateTime(date));
		}

		private int[][] m_allPossibleValues;

		private bool[] m_possibleDaysOfWeek;

		private int[][] ComputeAllPossibleValues()
		{
			if (m_allPossibleValues == null)
			{
				// Day of week is left out because it cannot be stepped directly. GetNextValidDate
				// filters candidate dates against it instead.
				m_allPossibleValues = new int[][]
				{
					m_fields[0].GetAllPossibleValues(),
					m_fields[1].GetAllPossibleValues(),
					m_fields[2].GetAllPossibleValues(),
					m_fields[3].GetAllPossibleValues()
				};

			}
			return m_allPossibleValues;
		}

		private bool[] ComputePossibleDaysOfWeek()
		{
			if (m_possibleDaysOfWeek == null)
			{
				m_possibleDaysOfWeek = new bool[7];
				foreach (int x in m_fields[4].GetAllPossibleValues()) m_possibleDaysOfWeek[x] = true;
			}
			return m_possibleDaysOfWeek;
		}

		public Instant GetNextValidDate(Instant now)
		{
			var tz = DateTimeZoneProviders.Tzdb.GetSystemDefault();
			// Computed on the system time zone's wall clock, then mapped back leniently: a time
			// skipped by a forward clock change is shifted forward, and an ambiguous time takes
			// the earlier offset.
			var date = GetNextValidDate(now.InZone(tz).ToDateTimeUnspecified());
			return tz.AtLeniently(LocalDateTime.FromDateTime(date)).ToInstant();
		}

		public DateTimeOffset GetNextValidDate(DateTimeOffset now)
		{
			var date = GetNextValidDate(now.ToLocalTime().DateTime);
			return new DateTimeOffset(date);
		}

		public DateTime GetNextValidDate(DateTime now)
		{
			var allPossibleValues = ComputeAllPossibleValues();
			var allPossibleDaysInWeek = ComputePossibleDaysOfWeek();

			// currentValues has five entries and allPossibleValues four. Zip stops at the shorter,
			// so the weekday value is not used for indices.
			int[] currentValues = m_fields.Select(field => field.GetValue(now)).ToArray();

			int[] indices;

			if (this.Test(now))
			{ // at the current date, find its position of each element
				indices = allPossibleValues.Zip(currentValues, (gear, value) => Array.IndexOf(gear, value)).ToArray();
			}
			else
			{ // at the current date, find the closest valid value for each element (or the minimal valid value)
				// This picks the largest valid value not above the current one, or -1 when none
				// is. With -1, the "+ 1" below selects the first valid value.
				indices = allPossibleValues.Zip(currentValues, (gear, value) => Array.FindLastIndex(gear, x => x <= value)).ToArray();
			}

			// a certain point in the date, the value is not valid
			// it can because the .Net API normalize invalid dates

			int idxMinute = indices[0];
			int idxHour = indices[1];
			int idxMonthDay = indices[2];
			int idxMonth = indices[3];

			int year = now.Year;
			var minutes = allPossibleValues[0];
			var hours = allPossibleValues[1];
			var daysInMonth = allPossibleValues[2];
			var months = allPossibleValues[3];
			int maxDaysInMonth = DateTime.DaysInMonth(year, now.Month);
			idxMonthDay = Array.FindLastIndex(daysInMonth, x => ResolveDay(x, maxDaysInMonth) <= now.Day);
			bool sameMonth = idxMonth >= 0 && months[idxMonth] == now.Month;
			bool sameDay = sameMonth && idxMonthDay >= 0 && ResolveDay(daysInMonth[idxMonthDay], maxDaysInMonth) == now.Day && allPossibleDaysInWeek[(int)now.DayOfWeek];

			if (sameDay && idxHour >= 0 && hours[idxHour] == now.Hour && idxMinute + 1 < minutes.Length)
			{ // most common path
				return new DateTime(year, now.Month, now.Day, hours[idxHour], minutes[idxMinute + 1], 0);
			}
			idxMinute = 0;

			if (sameDay && idxHour + 1 < hours.Length)
			{ // common path, carry hour
				return new DateTime(year, now.Month, now.Day, hours[idxHour + 1], minutes[idxMinute], 0);
			}
			idxHour = 0;
			if (!sameMonth) idxMonthDay = daysInMonth.Length;

			// Advances the day, skipping days past the month's length (such as 31 in April) and
			// dates whose weekday is not allowed. Each overflow rolls into the next month or year.
			DateTime r;
			do
			{
				++idxMonthDay;
				if (idxMonthDay >= daysInMonth.Length || daysInMonth[idxMonthDay] > maxDaysInMonth)
				{ // month overflow
					idxMonthDay = 0;
					++idxMonth;
					if (idxMonth >= months.Length)
					{ // year overflow
						idxMonth = 0;
						++year;
						// Gives up 40 years ahead and returns DateTime.MaxValue. For example, "0 0
						// 31 2 *" never matches, because February never has 31 days.
						if (year > now.Year + 40)
						{ // too far ahead !
							return DateTime.MaxValue;
						}
					}
					maxDaysInMonth = DateTime.DaysInMonth(year, months[idxMonth]);
				}
				r = new DateTime(year, months[idxMonth], ResolveDay(daysInMonth[idxMonthDay], maxDaysInMonth), hours[idxHour], minutes[idxMinute], 0);
			} while (!allPossibleDaysInWeek[(int)r.DayOfWeek]);

			return r;
		}

		/// <summary>
		/// This is a shared static array returned to every Last field, so it must not be modified.
		/// </summary>
		internal static readonly int[] LastArray = new [] { LAST };

		private static int ResolveDay(int day, int daysInMonthCount)
		{
			return day == LAST ? daysInMonthCount : day;
		}

		// months: if no valid date is after the current date until the end of it's year, increment the years and find the first valid month


	}

	public static class PeriodicScheduleExtensions
	{

		public static bool Test(this IPeriodicSchedule schedule, DateTimeOffset date)
		{
			// The value is converted to machine local time before testing.
			return schedule.Test(date.LocalDateTime);
		}

		public static DateTimeOffset NextOccurrence(this IPeriodicSchedule schedule, DateTimeOffset date)
		{
			return new DateTimeOffset(schedule.NextOccurrence(date.LocalDateTime));
		}

	}

	/// <summary>
	/// Fires every Period counted from local midnight; for example, a 15 min period gives 00:00,
	/// 00:15 and so on. Times are rounded down to Precision before comparing.
	/// </summary>
	public class PeriodicLocalTimeDailySchedule : IPeriodicSchedule
	{
		private readonly TimeSpan m_period;
		private readonly TimeSpan m_precision;

		public PeriodicLocalTimeDailySchedule(TimeSpan period, TimeSpan precision)
		{
			// 10000 ticks is one millisecond.
			if (precision.Ticks < TimeSpan.TicksPerMillisecond) throw new ArgumentException("Precision must be at least one millisecond", nameof(precision));
			m_period = period;
			m_precision = new TimeSpan(Math.Max(precision.Ticks, TimeSpan.TicksPerMillisecond));
		}

		/// <summary>Tente de guesser la précision appropriée depuis une durée donnée</summary>
		public static TimeSpan GuessPrecisionFromPeriod(TimeSpan period)
		{
			// Returns the smallest unit present in the period: 90 s gives 1 s, 1 h 30 gives 1 min,
			// and 2 h gives 1 h. Days are not looked at.
			if (period.Seconds != 0) return TimeSpan.FromSeconds(1);
			if (period.Minutes != 0) return TimeSpan.FromMinutes(1);
			return TimeSpan.FromHours(1);
		}

		public TimeSpan Period
		{
			get { return m_period; }
		}

		public TimeSpan Precision
		{
			get { return m_precision; }
		}

		private long Normalize(long ticks)
		{
			// Rounds down to a multiple of the precision: 10:17:42 at 1 min precision becomes
			// 10:17:00.
			var tmp = ticks % m_precision.Ticks;
			return ticks - tmp;
		}

		/// <summary>Arrondi la date vers le bas</summary>
		public DateTime Normalize(DateTime date)
		{
			long ticks = date.TimeOfDay.Ticks;
			long norm = Normalize(ticks);
			return ticks != norm ? date.AddTicks(norm - ticks) : date;
		}

		/// <summary>Vérifie si la date spécifiée valide la contrainte</summary>
		public bool Test(DateTime date)
		{
			long norm = Normalize(date.TimeOfDay.Ticks);
			if (norm < 0 || norm >= TimeSpan.TicksPerDay) return false;
			// Period must be non-zero, or this modulo throws DivideByZeroException.
			var tmp = norm % m_period.Ticks;
			return tmp == 0;
		}

		public DateTime NextOccurrence(DateTime date)
		{
			var normDate = Normalize(date);
			// The remainder is measured from midnight of the same day. An aligned time jumps a
			// full period; any other time moves to the next boundary. With a 15 min period, 10:17
			// gives 10:30 and 10:30 gives 10:45.
			var rem = normDate.TimeOfDay.Ticks % m_period.Ticks;
			if (rem == 0)
			{
				normDate = normDate.AddTicks(m_period.Ticks);
			}
			else
			{
				normDate = normDate.AddTicks(m_period.Ticks - rem);
			}
			// After a step crosses midnight, the time of day may no longer be a multiple of
			// Period; for example, with 5 h, 20:00 + 5 h = 01:00. Period is then added repeatedly
			// until one is, which can take many steps when Period does not divide a day evenly.
			while (!Test(normDate))
			{
				normDate = normDate.AddTicks(m_period.Ticks);
			}
			return normDate;
		}
	}

}
