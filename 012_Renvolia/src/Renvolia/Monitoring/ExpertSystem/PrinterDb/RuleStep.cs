namespace Renvolia.Monitoring.ExpertSystem.PrinterDb
{
	/// <summary>Step of the expert system that a rule selection line applies to (see RuleSelectionLine.RuleStepToString)</summary>
	public enum RuleStep
	{
		All,
		MonitoringAlerts,
		MonitoringCheckHost,
		MonitoringCounters,
		MonitoringDescription,
		MonitoringLifecycle,
		MonitoringStatus,
		MonitoringSupplies,
		ScanningStep2,
		ScanningStep3
	}
}
