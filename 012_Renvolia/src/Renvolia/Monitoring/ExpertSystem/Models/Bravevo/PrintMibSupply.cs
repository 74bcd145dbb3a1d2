/*
 * Holds the values read for one marker supply, typed with the old Printer MIB enums, together with
 * the alerts tied to it. It renders them as one summary line, which the debugger display also
 * uses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using AgentAndBackendCommons.Shared.Supplies;
using Renvolia.Monitoring.ExpertSystem.Models.PrintMib;
using Renvolia.Networking.Snmp.MIB;

namespace Renvolia.Monitoring.ExpertSystem.Models.Bravevo
{
	[DebuggerDisplay("{ToString(),nq}")]
	public sealed class PrintMibSupply
	{

		#region Old attributes

		public int Index { get; set; }
		public PrtMarkerSuppliesClassTC SupplyClass { get; set; }
		public PrtMarkerSuppliesTypeTC SupplyType { get; set; }
		public string Description { get; set; }
		public PrtMarkerSuppliesSupplyUnitTC Unit { get; set; }
		/// <summary>
		/// MaxCapacity and Level are null when no value is set, not zero. ToString prints a null as
		/// empty text, giving for example "Level=/100".
		/// </summary>
		public int? MaxCapacity { get; set; }
		public int? Level { get; set; }
		public PrtMarkerColorantRoleTC Role { get; set; }
		public MarkerColor Color { get; set; }
		public MarkerFinish Finish { get; set; }
		public int? Tonality { get; set; }

		public List<PrtAlert> Alerts { get; set; }
	
		#endregion
		
		public override string ToString()
		{
			// Index, Finish and Color lead as a dotted key, followed by named fields. Level and
			// MaxCapacity are joined as a fraction, such as "40/100".
			return $"{Index}.{Finish}.{Color}, Class={SupplyClass}, Type={SupplyType}, Color={Color}, Level={Level}/{MaxCapacity}, Desc={Description}";
		}
	}
}
