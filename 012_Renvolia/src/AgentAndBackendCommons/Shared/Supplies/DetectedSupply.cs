/*
 * Provides four toner templates, one per process color, and CopySupply, which turns a template
 * into a concrete supply with a caller-given id, description, unit and levels.
 */
using AgentAndBackendCommons.Shared.Interfaces;

namespace AgentAndBackendCommons.Shared.Supplies
{
    public sealed class DetectedSupply : SupplyBase
    {
        /// <summary>
        /// Index, Kind, Type and Color come from this instance, and any other property, such as
        /// State, stays at its default. ValuePercent uses integer division before widening to
        /// double, so value 37 of 40 gives 92, not 92.5, and a maxValue of 0 throws
        /// DivideByZeroException.
        /// </summary>
        public DetectedSupply CopySupply(string id, string desc, SupplyUnit unit, int maxValue, int value)
        {
            return new DetectedSupply
            {
                Id = id,
                Index = this.Index,
                Kind = this.Kind,
                Description = desc,
                Type = this.Type,
                Color = this.Color,
                MaxCapacity = maxValue,
                Unit = unit,
                Level = value,
                ValuePercent = value * 100 / maxValue
            };
        }

        public static readonly DetectedSupply CyanToner = new()
        {
            Kind = SupplyKind.Consumed,
            Type = SupplyType.Toner,
            Color = MarkerColor.Cyan
        };

        public static readonly DetectedSupply MagentaToner = new()
        {
            Kind = SupplyKind.Consumed,
            Type = SupplyType.Toner,
            Color = MarkerColor.Magenta
        };

        public static readonly DetectedSupply YellowToner = new()
        {
            Kind = SupplyKind.Consumed,
            Type = SupplyType.Toner,
            Color = MarkerColor.Yellow
        };

        public static readonly DetectedSupply BlackToner = new()
        {
            Kind = SupplyKind.Consumed,
            Type = SupplyType.Toner,
            Color = MarkerColor.Black
        };
    }
}
