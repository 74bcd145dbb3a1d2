#if !SAMPLE && !PUBLIC
#nullable enable
using System.Web;
using Renvolia;

using NodaTime;

namespace Renvolia.Watchdoc.Servers;

public sealed class AlertConfiguration
{
	public int ReminderDays { get; set; }
	public int ReminderIntervalDays { get; set; }
	public int ExpiredIntervalHours { get; set; }
}
#endif
