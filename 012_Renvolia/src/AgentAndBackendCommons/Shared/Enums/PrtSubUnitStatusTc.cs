/*
 * Wraps a printer sub-unit status integer as a bit field and exposes its parts: the low three bits
 * give the availability, and bits 3 to 6 each flag one condition. The value goes to and from JSON
 * as a plain number, through either the IJsonPackable/IJsonBindable pair or the static
 * JsonSerialize/JsonDeserialize pair, so only the raw integer is ever stored.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;

namespace AgentAndBackendCommons.Shared.Enums
{
    /// <summary>
    /// Printer toner status, based on the prtSubUnitStatusTC type.
    /// Prefer using properties <see cref="Availability"/>, <see cref="HasNonCriticalAlerts"/>, <see cref="HasCriticalAlerts"/>, <see cref="IsOffline"/> and <see  cref="IsTransitionning"/> rather than looking at the value itself.
    /// </summary>
    [DebuggerDisplay("Value={Value}, Avail.={Availability}")]
    public struct PrtSubUnitStatusTc : IJsonBindable, IJsonPackable
    {

        /// <summary>
        /// Bits 0-2 hold the availability. For example, a value of 41 (32+8+1) yields availability
        /// 1, HasNonCriticalAlerts true and IsOffline true, with the critical and transitioning
        /// flags false.
        /// </summary>
        private const int AVAILABILITY_MASK = 0x07;
        /// <summary>
        /// These offsets are bit positions, not masks: each flag getter shifts right by its offset
        /// and tests the lowest bit.
        /// </summary>
        private const int NON_CRITICAL_OFFSET = 0x03; //8
        private const int CRITICAL_OFFSET = 0x04; //16
        private const int OFFLINE_OFFSET = 0x05; //32
        private const int TRANSITIONNING_OFFSET = 0x06; //64

        /// <summary>
        /// Any int is accepted here, and every getter ignores bits above 6.
        /// </summary>
        public int Value;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public PrtSubUnitStatusTc(int value)
        {
            Value = value;
        }

        public PrtSubUnitStatusAvailability Availability
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => (PrtSubUnitStatusAvailability)(this.Value & AVAILABILITY_MASK);
        }

        public bool HasNonCriticalAlerts
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => ((this.Value >> NON_CRITICAL_OFFSET) & 1) != 0;
        }

        public bool HasCriticalAlerts
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => ((this.Value >> CRITICAL_OFFSET) & 1) != 0;
        }

        public bool IsOffline
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => ((this.Value >> OFFLINE_OFFSET) & 1) != 0;
        }

        public bool IsTransitionning
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => ((this.Value >> TRANSITIONNING_OFFSET) & 1) != 0;
        }

        public static explicit operator PrtSubUnitStatusTc(int value) => new(value);

        public static explicit operator int(PrtSubUnitStatusTc value) => value.Value;

        /// <summary>
        /// Only the availability is printed, so two values that differ only in their flags look the
        /// same here.
        /// </summary>
        public override string ToString() => Availability.ToString();

        JsonValue IJsonPackable.JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
            => JsonNumber.Return(Value);

        void IJsonBindable.JsonUnpack(JsonValue value, ICrystalJsonTypeResolver resolver)
        {
            // A JSON null passes this check and reaches ToInt32; strings, booleans and other kinds
            // throw.
            if (value.Type != JsonType.Null && value.Type != JsonType.Number)
                throw new JsonBindingException($"Expected JSON Number but got {value.Type} while unpacking {nameof(PrtSubUnitStatusTc)}");
            this.Value = value.ToInt32();
        }

        public static void JsonSerialize(PrtSubUnitStatusTc value, CrystalJsonWriter writer)
        {
            writer.WriteValue(value.Value);
        }

        public static PrtSubUnitStatusTc JsonDeserialize(JsonValue value, ICrystalJsonTypeResolver resolver)
        {
            if (value.Type != JsonType.Null && value.Type != JsonType.Number) throw new JsonBindingException($"Expected JSON Number but got {value.Type} while deserializing {nameof(PrtSubUnitStatusTc)}");
            return new PrtSubUnitStatusTc(value.ToInt32());
        }

    }
}
