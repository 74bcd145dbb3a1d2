namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Custom
{
	using System.Diagnostics;
	using System.Runtime.CompilerServices;
	using Renvolia.Serialization.Json;

	/// <summary>
	/// CurrentStatus message flag masks and definitions
	/// </summary>
	[DebuggerDisplay("{ToString(),nq}")]
	public struct HpConsumableCurrentState : IJsonBindable, IJsonPackable
	{
		#region Constants...

		// AuthLevel masks, these numbers are ordinal values, but we'll use the values we used for bit masking
		private const int AUTHLEVEL_1_MASK = 1 << 0;
		/// <summary>
		/// Bits 0 to 6 hold the auth level. No property decodes bit 7 or bits 24 to 30, and
		/// ToString never shows them.
		/// </summary>
		private const int AUTHLEVEL_2_MASK = 1 << 1;
		private const int AUTHLEVEL_3_MASK = 1 << 2;
		private const int AUTHLEVEL_4_MASK = 1 << 3;
		private const int AUTHLEVEL_5_MASK = 1 << 4;
		private const int AUTHLEVEL_6_MASK = 1 << 5;
		private const int AUTHLEVEL_7_MASK = 1 << 6;

		private const int GENUINE_HP_UNSUPPORTED = 1 << 8;
		private const int DEFECTIVE_MEMORY = 1 << 9;
		private const int MISSING_MEMORY = 1 << 10;
		private const int LOW_CONDITION = 1 << 11;
		private const int OUT_CONDITION = 1 << 12;
		private const int INCORRECT = 1 << 13;
		private const int MISSING = 1 << 14;
		private const int PAST_OUT_CONDITION = 1 << 15;
		private const int CONFIGURABLE_LOW = 1 << 16;
		private const int EXPIRED = 1 << 17;
		private const int FAILURE = 1 << 18;
		private const int LEAK = 1 << 19;
		private const int UNKNOWN_MANUFACTURER = 1 << 20;
		private const int UNSUPPORTED = 1 << 21;
		private const int UNAVAILABLE = 1 << 22;
		private const int INCOMPATIBLE = 1 << 23;
		
		/// <summary>
		/// 1 &lt;&lt; 31 is negative as an int. In Value &amp; STATUS_ARE_VALID both sides widen to
		/// long, and the sign-extended upper bits meet zeros from the uint, so only bit 31 is
		/// tested.
		/// </summary>
		private const int STATUS_ARE_VALID = 1 << 31;

		#endregion

		#region Fields & Constructors...

		/// <summary>Raw data value of the flags</summary>
		public uint Value;

		/// <summary>
		/// Any uint is stored as is, with no check for unused or conflicting bits.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public HpConsumableCurrentState(uint value)
		{
			this.Value = value;
		}

		#endregion Fields & Constructors

		#region Properties...

		/// <summary>
		/// AuthLevel (bits 0-6) - (UINT8) - Unit number.
		/// </summary>
		public HpConsumableAuthLevel? AuthLevel
		{
			get
			{
				// Levels are tested from 7 down, so when several auth bits are set the highest one
				// wins. Example: 0x05 (bits 0 and 2) gives cAuthLevel3.
				if ((this.Value & AUTHLEVEL_7_MASK) != 0)
					return HpConsumableAuthLevel.cAuthLevel7;

				if ((this.Value & AUTHLEVEL_6_MASK) != 0)
					return HpConsumableAuthLevel.cAuthLevel6;

				if ((this.Value & AUTHLEVEL_5_MASK) != 0)
					return HpConsumableAuthLevel.cAuthLevel5;

				if ((this.Value & AUTHLEVEL_4_MASK) != 0)
					return HpConsumableAuthLevel.cAuthLevel4;

				if ((this.Value & AUTHLEVEL_3_MASK) != 0)
					return HpConsumableAuthLevel.cAuthLevel3;

				if ((this.Value & AUTHLEVEL_2_MASK) != 0)
					return HpConsumableAuthLevel.cAuthLevel2;

				if ((this.Value & AUTHLEVEL_1_MASK) != 0)
					return HpConsumableAuthLevel.cAuthLevel1;

				// When none of bits 0 to 6 is set, the result is no level at all rather than a
				// level zero.
				return null;
			}
		}

		/// <summary>
		/// GenuineHPUnsupported (bit 8) - Non-HP consumable device ID supports (with a user override)
		/// "Unsupported Printer Event Code 50.1" message on non-HP consumables.
		/// </summary>
		public bool GenuineHpUnsupported
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (this.Value & GENUINE_HP_UNSUPPORTED) != 0;
		}

		/// <summary>
		/// DefectiveMemory (bit 9) - EEPROM cannot be read or written
		/// </summary>
		public bool DefectiveMemory
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (this.Value & DEFECTIVE_MEMORY) != 0;
		}

		/// <summary>
		/// MissingMemory (bit 10) - Memory does not exist
		/// </summary>
		public bool MissingMemory
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (this.Value & MISSING_MEMORY) != 0;
		}

		/// <summary>
		/// LowCondition (bit 11) - Consumable is low
		/// </summary>
		public bool LowCondition
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (this.Value & LOW_CONDITION) != 0;
		}

		/// <summary>
		/// OutCondition (bit 12) - Consumable is gone
		/// (error) which means the engine is stopped because the device is empty.
		/// </summary>
		public bool OutCondition
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (this.Value & OUT_CONDITION) != 0;
		}

		/// <summary>
		/// Incorrect (bit 13) - Printer-side consumable feature #0 != Consumable-side consumable feature #0
		/// </summary>
		public bool Incorrect
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (this.Value & INCORRECT) != 0;
		}

		/// <summary>
		/// Missing (bit 14) - Consumable not inserted
		/// </summary>
		public bool Missing
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (this.Value & MISSING) != 0;
		}

		/// <summary>
		/// PastOutCondition (bit 15) - Consumable is gone (error) but the printer ignored it and
		/// continued printing (for example, because the user overrode it) — so it plugged the
		/// estimate at 0.
		/// </summary>
		public bool PastOutCondition
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (this.Value & PAST_OUT_CONDITION) != 0;
		}

		/// <summary>
		/// ConfigurableLow (bit 16) - The percentage-full level of the consumable is below the
		/// configured low-level threshold the user chose for the device.
		/// </summary>
		public bool ConfigurableLow
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (this.Value & CONFIGURABLE_LOW) != 0;
		}

		/// <summary>
		/// Expired (bit 17) - True if past expiration date.
		/// </summary>
		public bool Expired
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (this.Value & EXPIRED) != 0;
		}

		/// <summary>
		/// Failure (bit 18) - The consumable just failed (during the current session).
		/// </summary>
		public bool Failure
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (this.Value & FAILURE) != 0;
		}

		/// <summary>
		/// Leak (bit 19) - The consumable just leaked.
		/// <para>Applies to: laser ink consumables.</para>
		/// </summary>
		public bool Leak
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (this.Value & LEAK) != 0;
		}

		/// <summary>
		/// UnknownManufacturer (bit 20) - Manufacturer is unknown.
		/// <para>UnknownManufacturer reports whether the manufacturer
		/// of this consumable is known to the printer (for printer ink consumables only).</para>
		/// <para>Note that this value only means that the printer does not have the manufacturer
		/// in its list of manufacturers and it is ignored if the value of StatusAreValid is False.</para>
		/// </summary>
		public bool UnknownManufacturer
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (this.Value & UNKNOWN_MANUFACTURER) != 0;
		}

		/// <summary>
		/// Unsupported (bit 21) - This device or attachment type is not supported by this printer.
		/// </summary>
		public bool Unsupported
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (this.Value & UNSUPPORTED) != 0;
		}

		/// <summary>
		/// Unavailable (bit 22)
		/// <para>Fax specific: Indicates the fax has been temporarily disabled due to
		/// cartridge incompatibility.</para>
		/// </summary>
		public bool Unavailable
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (this.Value & UNAVAILABLE) != 0;
		}

		/// <summary>
		/// Incompatible (bit 23)
		/// </summary>
		public bool Incompatible
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (this.Value & INCOMPATIBLE) != 0;
		}

		/// <summary>
		/// StatusAreValid (bit 31) - Are device status values valid? Only valid for devices
		/// attached to this device.
		/// </summary>
		public bool StatusAreValid
		{
			// The other flag properties read their bits whether or not this one is set, and none
			// of them consults it.
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (this.Value & STATUS_ARE_VALID) != 0;
		}
		#endregion Properties

		#region Operators...

		/// <summary>
		/// Both conversions are explicit and lossless: the raw uint passes through unchanged,
		/// unnamed bits included.
		/// </summary>
		public static explicit operator HpConsumableCurrentState(uint value) => new HpConsumableCurrentState(value);
		public static explicit operator uint(HpConsumableCurrentState value) => value.Value;

		#endregion Operators

		#region JSON...

		/// <summary>
		/// The value is packed as a bare number, so all 32 bits, including the undecoded ones,
		/// survive a round trip.
		/// </summary>
		JsonValue IJsonPackable.JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
		{
			return JsonNumber.Return(this.Value);
		}

		void IJsonBindable.JsonUnpack(JsonValue value, ICrystalJsonTypeResolver resolver)
		{
			// Only Number and RawValue are accepted. JSON null, strings and every other type throw
			// JsonBindingException.
			switch (value.Type)
			{
				case JsonType.Number:
				case JsonType.RawValue:
					this.Value = value.ToUInt32();
					return;

				default:
					throw new JsonBindingException($"Expected JSON Number but got {value.Type} while deserializing {nameof(HpConsumableCurrentState)}");
			}
		}

		public static void JsonSerialize(HpConsumableCurrentState value, CrystalJsonWriter writer)
		{
			// This gives the same shape as JsonPack: the raw uint written as a plain number.
			writer.WriteValue(value.Value);
		}

		public static HpConsumableCurrentState JsonDeserialize(JsonValue value, ICrystalJsonTypeResolver resolver)
		{
			// The rules match JsonUnpack, but this returns a new value instead of filling the
			// current one.
			switch (value.Type)
			{
				case JsonType.Number:
				case JsonType.RawValue:
					return new HpConsumableCurrentState(value.ToUInt32());

				default:
					throw new JsonBindingException($"Expected JSON Number but got {value.Type} while deserializing {nameof(HpConsumableCurrentState)}");
			}
		}

		#endregion JSON

		public override string ToString()
		{
			// A null AuthLevel prints as empty text. Example: 0x80000802 gives
			// "Valid=True.AuthLevel=cAuthLevel2.LowCondition".
			var sb = $"Valid={this.StatusAreValid}.AuthLevel={this.AuthLevel}";

			// Flags are appended in bit order, each after a dot. A clear flag adds nothing.
			if (this.GenuineHpUnsupported)
				sb += ".GenuineHpUnsupported";

			if (this.DefectiveMemory)
				sb += ".DefectiveMemory";

			if (this.MissingMemory)
				sb += ".MissingMemory";

			if (this.LowCondition)
				sb += ".LowCondition";

			if (this.OutCondition)
				sb += ".OutCondition";

			if (this.Incorrect)
				sb += ".Incorrect";

			if (this.Missing)
				sb += ".Missing";

			if (this.PastOutCondition)
				sb += ".PastOutCondition";

			if (this.ConfigurableLow)
				sb += ".ConfigurableLow";

			if (this.Expired)
				sb += ".Expired";

			if (this.Failure)
				sb += ".Failure";

			if (this.Leak)
				sb += ".Leak";

			if (this.UnknownManufacturer)
				sb += ".UnknownManufacturer";

			if (this.Unsupported)
				sb += ".Unsupported";

			if (this.Unavailable)
				sb += ".Unavailable";

			if (this.Incompatible)
				sb += ".Incompatible";

			return sb;
		}
	}
}
