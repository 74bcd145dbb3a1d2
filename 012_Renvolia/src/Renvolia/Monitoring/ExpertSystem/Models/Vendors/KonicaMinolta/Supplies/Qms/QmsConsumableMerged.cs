/*
 * Holds the values of one consumable gathered from the separate QMS tables (name, level, maximum
 * level, unit, type, two notes and supply index) under one shared Index.
 */
using System;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.KonicaMinolta.Custom;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.KonicaMinolta.Supplies.Qms
{
	public sealed class QmsConsumableMerged
	{
		public int Index { get; set; }
		
		public string? Name { get; set; }

		public int? Level { get; set; }

		public int? MaximumLevel { get; set; }

		public string? Unit { get; set; }

		public QmsConsumableType? Type { get; set; }

		public string? Note1 { get; set; }

		public string? Note2 { get; set; }

		public int? PrintMibSupplyIndex { get; set; }

	}
}
