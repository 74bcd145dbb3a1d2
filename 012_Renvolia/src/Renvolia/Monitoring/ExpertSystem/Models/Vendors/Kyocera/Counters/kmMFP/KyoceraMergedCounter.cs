/*
 * Groups five CounterValue results (total, monochrome, color, mono color and full color) for one
 * Kyocera counter set; it only stores them.
 */
using Renvolia.Monitoring.ExpertSystem.Rules;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Kyocera.Counters.kmMFP
{
	using CounterValue = Rules.CounterValue;

	public class KyoceraMergedCounter
	{
		public CounterValue Total { get; set; }
		public CounterValue Monochrome { get; set; }
		public CounterValue Color { get; set; }
		public CounterValue MonoColor { get; set; }
		public CounterValue FullColor { get; set; }
	}
}
