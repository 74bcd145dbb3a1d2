/*
 * Gives one rule that finds the monitored device's MAC address. It walks the SNMP interface table
 * and lets a helper pick the address from the rows.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Renvolia.ExpertSystem;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
using Renvolia.Monitoring.ExpertSystem.Models.ManagementMib;
using Renvolia.Networking.Snmp;
using Renvolia.Serialization.Json;
using Renvolia.Text;
using NodaTime;

namespace Renvolia.Monitoring.ExpertSystem.Rules
{
	public sealed class IfacesMib : IMonitoringRuleSet
	{
		public string RuleSetName => "IfacesMIB";

		public IEnumerable<MonitoringRule> GetRules()
		{
			// Runs only when the "snmp" prerequisite is true, since it needs a live SNMP walk.
			yield return new MonitoringRule
			{
				#region SnmpPhysAddress...

				Id = "SnmpPhysAddress",
				Key = "checkpoint.macaddress",
				Reliability = 0.8,
				Prerequisites = Prerequisite.True("snmp", true),
				Execution = async (param, ctx, ct) =>
				{
					// récupèrer toutes les Interfaces de l'équipement
					var ifaces = await ctx.Snmp.WalkTableAsync<Interfaces>(KnownOids.Interfaces.InterfacesEntries, Interfaces.GetPropertyFromPdu, ct, ctx.Encodings).ConfigureAwait(false);

					// Extarier l'adresse mac de L'équipement surveillé
					var macAdress = BravevoHelpers.GetMacAddress(ifaces);

					// A null or empty address becomes an invalid detection; otherwise the address
					// is reported as a pretty good value, not a sure one.
					return string.IsNullOrEmpty(macAdress) ? DetectedValue.Invalid : DetectedValue.MakePrettyGoodValue(macAdress);

				}
				#endregion
			};
		}
	}

}
