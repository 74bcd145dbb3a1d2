/*
 * A printer supply's name, level and type, with a constructor copying all three from another
 * instance.
 */
namespace Renvolia.Watchdoc.Telemetry.Models
{
	public class SupplyModel
	{
		public SupplyModel() { }

		public SupplyModel(SupplyModel source)
		{
			this.Name = source.Name;
			this.Level = source.Level;
			this.Type = source.Type;
		}

		public string Name { get; set; }
		public short Level { get; set; }
		public SupplyType Type { get; set; }
	}
}
