/*
 * Contract for the rule that decides when a task may run: it tests or finds the next valid date,
 * as an Instant or as local time in TimeZone, and lists the valid dates within a range.
 */
using System;
using System.Collections.Generic;
using Renvolia.Serialization.Json;
using NodaTime;

namespace Renvolia.Scheduling.OccurenceCalculator
{
	public interface IOccurenceCalculator : IJsonSerializable, IJsonBindable, IJsonPackable
	{
		DateTimeZone TimeZone { get; set; }

		Duration Precision { get; }
		bool IsValidDate(Instant now);
		Instant GetNextValidDate(Instant now);

		bool IsValidDate(LocalDateTime now);
		LocalDateTime GetNextValidDate(LocalDateTime now);

		List<LocalDateTime> GetValidDatesInPeriod(LocalDateTime begin, LocalDateTime end);

		List<Instant> GetValidDatesInPeriod(Instant begin, Instant end);
	}
}
