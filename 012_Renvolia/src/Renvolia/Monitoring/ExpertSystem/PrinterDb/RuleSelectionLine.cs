/*
 * Describes one rule-selection line: for a product vendor, vendor and model tag and a rule step,
 * whether the rule with a given id is used. Lines convert to and from six-item tuples in which the
 * step is written as a dotted string, and the two static methods map between those strings and
 * RuleStep values.
 */
using System;
using System.Diagnostics;
using Renvolia.Collections.Tuples;
using Renvolia.Monitoring.ExpertSystem.Helpers;

namespace Renvolia.Monitoring.ExpertSystem.PrinterDb
{
	[DebuggerDisplay("{ProductVendor}, {Vendor}, {Model}, {Step}, {RuleId}, {UseRule}")]
	public sealed class RuleSelectionLine
	{
		public string ProductVendor { get; set; }
		public string Vendor { get; set; }
		public string Model { get; set; }
		public RuleStep Step { get; set; }
		public string RuleId { get; set; }
		public bool UseRule { get; set; }

		public static RuleSelectionLine Unpack(IVarTuple tuple)
		{
			var x = new RuleSelectionLine();
			x.FromTuple(tuple);
			return x;
		}

		public void FromTuple(IVarTuple tuple)
		{
			tuple.OfSize(6);
			ProductVendor = tuple.Get<string>(0);
			Vendor = tuple.Get<string>(1);
			Model = tuple.Get<string>(2);
			// The step travels as text, so an unrecognized string throws NotImplementedException
			// here.
			Step = StringToRuleStep(tuple.Get<string>(3));
			RuleId = tuple.Get<string>(4);
			UseRule = tuple.Get<bool>(5);
		}

		public IVarTuple ToTuple()
		{
			// Item order matches FromTuple: three tag strings, step string, rule id, then the
			// flag.
			return STuple.Create(ProductVendor, Vendor, Model, RuleStepToString(Step), RuleId, UseRule);
		}

		public static string RuleStepToString(RuleStep step)
		{
			switch (step)
			{
				// All is written as null and null reads back as All, so every listed step
				// round-trips through the two methods.
				case RuleStep.All: return null;
				case RuleStep.MonitoringAlerts: return "monitoring.alerts";
				case RuleStep.MonitoringCheckHost: return "monitoring.checkhost";
				case RuleStep.MonitoringCounters: return "monitoring.counters";
				case RuleStep.MonitoringDescription: return "monitoring.description";
				case RuleStep.MonitoringLifecycle: return "monitoring.lifecycle";
				case RuleStep.MonitoringStatus: return "monitoring.status";
				case RuleStep.MonitoringSupplies: return "monitoring.supplies";
				case RuleStep.ScanningStep2: return "scanning.step2";
				case RuleStep.ScanningStep3: return "scanning.step3";
				// Any RuleStep value not listed throws NotImplementedException.
				default: throw new NotImplementedException();
			}
		}

		public static RuleStep StringToRuleStep(string step)
		{
			switch (step)
			{
				case null: return RuleStep.All;
				case "monitoring.alerts": return RuleStep.MonitoringAlerts;
				case "monitoring.checkhost": return RuleStep.MonitoringCheckHost;
				case "monitoring.counters": return RuleStep.MonitoringCounters;
				case "monitoring.description": return RuleStep.MonitoringDescription;
				case "monitoring.lifecycle": return RuleStep.MonitoringLifecycle;
				case "monitoring.status": return RuleStep.MonitoringStatus;
				case "monitoring.supplies": return RuleStep.MonitoringSupplies;
				case "scanning.step2": return RuleStep.ScanningStep2;
				case "scanning.step3": return RuleStep.ScanningStep3;
				// Matching is exact and case-sensitive, so "Monitoring.Alerts" throws.
				default: throw new NotImplementedException();
			}

		}
	}
}
