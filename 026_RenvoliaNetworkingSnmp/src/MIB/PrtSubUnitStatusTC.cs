/*
 * Wraps the integer subunit status of the Printer MIB textual convention and splits it into an
 * availability code in the low three bits plus four flag bits. Explicit int casts and JSON packing
 * keep the raw integer as the serialized form.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Renvolia.Serialization.Json;

namespace Renvolia.Networking.Snmp.MIB
{

	/// <summary>Textual Convention: The availability status of a subunit</summary>
	/// <remarks>
	/// <para>See https://tools.ietf.org/html/rfc3805#page-51 for the definition of this TC</para>
	/// </remarks>
	[DebuggerDisplay("Value={Value}, Avail.={Availability}")]
	public struct PrtSubUnitStatusTC : IJsonPackable
	{

		/// <summary>
		/// Raw status integer. Every property below decodes it on read, so assigning it directly
		/// changes all of them at once.
		/// </summary>
		public int Value;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public PrtSubUnitStatusTC(int value)
		{
			this.Value = value;
		}

		/// <summary>
		/// Bits 0 to 2 carry the availability code and bits 3 to 6 are single flags. For example,
		/// 42 (32+8+2) gives availability 2 with non-critical alerts and offline set, while the
		/// critical and transitioning flags are clear.
		/// </summary>
		private const int AVAILABILITY_MASK = 0b111;
		private const int NON_CRITICAL_OFFSET = 3;
		private const int CRITICAL_OFFSET = 4;
		private const int OFFLINE_OFFSET = 5;
		private const int TRANSITIONING_OFFSET = 6;

		public PrtSubUnitStatusAvailability Availability
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return (PrtSubUnitStatusAvailability) (this.Value & AVAILABILITY_MASK); }
		}

		public bool HasNonCriticalAlerts
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return (this.Value & (1 << NON_CRITICAL_OFFSET)) != 0; }
		}
		public bool HasCriticalAlerts
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return (this.Value & (1 << CRITICAL_OFFSET)) != 0; }
		}
		public bool IsOffline
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return (this.Value & (1 << OFFLINE_OFFSET)) != 0; }
		}
		public bool IsTransitionning
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return (this.Value & (1 << TRANSITIONING_OFFSET)) != 0; }
		}

		public static explicit operator PrtSubUnitStatusTC(int value) => new PrtSubUnitStatusTC(value);

		public static explicit operator int(PrtSubUnitStatusTC value) => value.Value;

		/// <summary>
		/// Shows only the availability part; the flag bits are left out of the text.
		/// </summary>
		public override string ToString()
		{
			return this.Availability.ToString();
		}

		#region JSON Serialization...

		JsonValue IJsonPackable.JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
		{
			return JsonNumber.Return(this.Value);
		}

		private static void JsonSerialize(PrtSubUnitStatusTC value, CrystalJsonWriter writer)
		{
			writer.WriteValue(value.Value);
		}

		/// <summary>
		/// Numbers and booleans are both turned into the raw value through ToInt32. Any other JSON
		/// type raises JsonBindingException.
		/// </summary>
		private static PrtSubUnitStatusTC JsonDeserialize(JsonValue value, ICrystalJsonTypeResolver resolver)
		{
			switch (value.Type)
			{
				case JsonType.Number:
				case JsonType.Boolean: return new PrtSubUnitStatusTC(value.ToInt32());
				default: throw new JsonBindingException($"Expected JSON Number but got {value.Type} while deserializing {nameof(PrtSubUnitStatusTC)}");
			}
		}

		#endregion

	}

}
