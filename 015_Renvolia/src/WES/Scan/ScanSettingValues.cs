/*
 * Describes the values one scan setting accepts: either a closed list of JSON values or a numeric
 * range with Min and Max, together with a default, a flag allowing null, and display hints. The
 * constructor is private and the static factories build instances, filling CanBeNull so that a
 * missing default still passes IsValid. IsValid checks the default against the list or the bounds.
 * GetDefaultValue runs that check first and throws when it fails. IsValueAvailable tests a
 * candidate value the same way. Copy, CopyWithDefault and FromScanSettingValues derive new
 * instances, and JsonPack and JsonUnpack move the setting to and from a JSON object keyed by
 * property names, writing the list or the bounds according to Type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Renvolia;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;

namespace Renvolia.WES.Scan
{
	[DebuggerDisplay("{ToString(),nq}")]
	public sealed class ScanSettingValues : IJsonBindable, IJsonPackable
	{
		/// <summary> Enumerate the different way the possibles values can be listed. </summary>
		public enum ScanSettingType
		{
			/// <summary> Only chose from the different values available </summary>
			ClosedSet = 0,
			/// <summary> The values are Integer longs. The value can be any integer inside of the range defined by min and max </summary>
			RangeInteger = 1,
			/// <summary> The values are rational numbers. The value can be any numbers inside of each of the ranges. </summary>
			RangeFloat = 2
		}

		/// <summary> Describes the type of the values. </summary>
		public ScanSettingType Type { get; set; }

		/// <summary> Sets the 1 indexed display position of the closedSet values. </summary>
		public int? DisplayPosition { get; set; }

		/// <summary>
		/// Read by the closed-set checks and packed only for ClosedSet; the range types keep their
		/// limits in Min and Max instead.
		/// </summary>
		public List<JsonValue> AvailableValues { get; set; }

		/// <summary>
		/// Inclusive bounds for the two range types; IsValid fails while either one is null.
		/// </summary>
		public JsonNumber Min { get; set; }
		public JsonNumber Max { get; set; }

		public JsonValue DefaultValue { get; set; }

		public bool ShouldBeDisplayed { get; set; }

		/// <summary>
		/// Lets a null or JSON null candidate pass IsValueAvailable whatever the type, and lets a
		/// null default pass IsValid.
		/// </summary>
		public bool CanBeNull { get; set; }

		private ScanSettingValues()
		{
		}

		/// <summary>
		/// Both helpers call IsValid first, so this throws InvalidOperationException on an invalid
		/// setting rather than return a default that the list or bounds reject; range types return
		/// the default as a number.
		/// </summary>
		public JsonValue GetDefaultValue()
		{
			switch (Type)
			{
				case ScanSettingType.ClosedSet:
					return GetDefaultClosedSetValue();
				case ScanSettingType.RangeInteger:
				case ScanSettingType.RangeFloat:
					return GetDefaultRangeValue();
				default:
					throw new InvalidOperationException($"Unknown {nameof(ScanSettingType)} {Type}");
			}
			
		}

		public bool IsValid()
		{
			switch (Type)
			{
				case ScanSettingType.ClosedSet:
					// Taken together, the first two clauses make any list, even a null or empty
					// one, valid when null is allowed and the default is null or JSON null;
					// otherwise the default must be found in a non-empty list. Example: values
					// [300, 600] with CanBeNull false pass with default 600 and fail with default
					// 1200.
					return (AvailableValues == null || AvailableValues.Count == 0) && CanBeNull && (DefaultValue?.IsNull ?? true) 
					       || AvailableValues != null && AvailableValues.Count > 0 && CanBeNull && (DefaultValue?.IsNull ?? true) 
					       || AvailableValues != null && AvailableValues.Count > 0 && AvailableValues.Contains(DefaultValue);
				case ScanSettingType.RangeInteger:
				case ScanSettingType.RangeFloat:
					// Both bounds must be set, and then either CanBeNull covers a null default, or
					// the default is numeric and lies between the bounds, ends included. Example:
					// Min 1, Max 10 accepts a default of 10 and rejects 11.
					return Min != null && Max != null && 
					       (CanBeNull && (DefaultValue?.IsNull ?? true) || DefaultValue?.AsNumberOrDefault() != null && Min <= DefaultValue && DefaultValue <= Max);
				default:
					throw new InvalidOperationException($"Invalid type {Type}");
			}
		}
		public bool IsValueAvailable(JsonValue value)
		{
			// A null reference and JSON null are decided by CanBeNull alone, before the type is
			// looked at, so a closed set with CanBeNull accepts null even when its list holds no
			// null entry.
			if (value == null || value.IsNull)
			{
				return CanBeNull;
			}
			switch (Type)
			{
				case ScanSettingType.ClosedSet:
					return IsValueAvailableInClosedSet(value);
				case ScanSettingType.RangeInteger:
				case ScanSettingType.RangeFloat:
					return IsValueAvailableInRange(value);
				default:
					throw new InvalidOperationException($"Unknown {nameof(ScanSettingType)} {Type}");
			}
		}

		public bool HasSeveralValues()
		{
			switch (Type)
			{
				case ScanSettingType.ClosedSet:
					// A null list gives a null count, which compares as false; a JSON null entry
					// counts as one of the values, so [600, null] has several.
					return AvailableValues?.Count > 1;
				case ScanSettingType.RangeInteger:
				case ScanSettingType.RangeFloat:
					// With Max null the first test yields null, which does not equal false, so the
					// result is false. Min 1, Max 1 gives false; Min 1, Max 2 gives true.
					return Max?.Equals(Min) == false && Max > Min;
				default:
					throw new InvalidOperationException($"Unknown type : {Type}");
			}
		}

		private JsonValue GetDefaultClosedSetValue()
		{
			if (Type != ScanSettingType.ClosedSet)
			{
				throw new InvalidOperationException($"Cannot retrieve default closed set value when type is {Type}");
			}

			if (!IsValid())
			{
				throw new InvalidOperationException("Trying to get default value on invalid ScanSettingValues");
			}

			return DefaultValue;
		}

		private JsonNumber GetDefaultRangeValue()
		{
			if (Type != ScanSettingType.RangeFloat && Type != ScanSettingType.RangeInteger)
			{
				throw new InvalidOperationException($"Cannot retrieve default range value when type is {Type}");
			}

			if (!IsValid())
			{
				throw new InvalidOperationException("Trying to get default value on invalid ScanSettingValues");
			}

			return DefaultValue.AsNumberOrDefault();
		}

		private bool IsValueAvailableInClosedSet(JsonValue value)
		{
			Contract.NotNull(value, nameof(value));
			// Membership uses the list's Contains, so it follows the equality the JsonValue types
			// define; a null list accepts nothing.
			return AvailableValues?.Contains(value)??false;
		}
		

		private bool IsValueAvailableInRange(JsonValue value)
		{
			Contract.NotNull(value, nameof(value));

			// Only a JsonNumber instance can match, so a string holding digits is rejected; both
			// bounds are included.
			var number = value as JsonNumber;
			return number != null && number <= Max && number >= Min;
		}

		public override string ToString()
		{
			switch (Type)
			{
				case ScanSettingType.ClosedSet:
					// The cast gives both sides of ?? a common type, so a null list prints as an
					// empty pair of braces.
					return "{ " + string.Join(", ", (IEnumerable<JsonValue>) AvailableValues ?? Array.Empty<JsonValue>()) + " }";
				case ScanSettingType.RangeInteger:
					return $"[{Min} .. {Max}]";
				case ScanSettingType.RangeFloat:
					return $"[{Min} .. {Max}]";
				default:
					return base.ToString();
			}
		}

		/// <summary>
		/// Builds a new list from Copy(true) of each entry, so adding or removing entries on the
		/// copy leaves this list alone; Min and Max are assigned the same references.
		/// </summary>
		public ScanSettingValues Copy()
		{
			return new ScanSettingValues()
			{
				DefaultValue = JsonValue.FromValue(DefaultValue),
				AvailableValues = this.AvailableValues?.Select(v => v.Copy(true)).ToList(),
				ShouldBeDisplayed = this.ShouldBeDisplayed,
				CanBeNull = this.CanBeNull,
				DisplayPosition = DisplayPosition,
				Max = this.Max,
				Min = this.Min,
				Type = this.Type,
			};
		}

		public ScanSettingValues CopyWithDefault(JsonValue defaultValue)
		{
			// Null becomes allowed when it already was, or when the new default is null, JSON null
			// or missing, so the flag is kept or turned on here.
			var canBeNull = CanBeNull || defaultValue.IsNullOrMissing();
			// The result always gets a fresh list, even for the range types, whose bounds carry
			// over unchanged.
			var available = new List<JsonValue>();
			if (canBeNull && !CanBeNull)
			{
				// If CanBeNull has been added during this process, the AvailableValues remain the same, but with a null value added
				if (AvailableValues != null)
				{
					available.AddRange(AvailableValues);
				}
				// Example: CanBeNull false, values [300, 600] and a JSON null default give [300,
				// 600, null] with CanBeNull true.
				available.Add(JsonNull.Null);
				
			}
			else if(!canBeNull && CanBeNull && AvailableValues != null)
			{
				// If CanBeNull has been removed during this process, the AvailableValues remain the same, apart from the value "null".
				foreach (var value in AvailableValues)
				{
					if (value != null && !value.IsNull)
					{
						available.Add(value);
					}
				}
			}
			else if(AvailableValues != null)
			{
				// A non-null default is not added to the list, so the copy passes IsValid as a
				// closed set only if that value is already among the entries.
				available.AddRange(AvailableValues);
			}
			// If CanBeNull remains the same during this process, we keep the available values,
			// Or if we require Type to be "range", we keep Min and Max
			return new ScanSettingValues()
			{
				AvailableValues = available,
				CanBeNull = CanBeNull || (defaultValue == null || defaultValue.IsNull),
				DefaultValue = defaultValue,
				DisplayPosition = this.DisplayPosition,
				Max = Max,
				Min = Min,
				ShouldBeDisplayed = ShouldBeDisplayed,
				Type = Type,
			};
		}

		/// <summary>
		/// Builds a one-entry closed set whose only entry is also the default; CanBeNull is true
		/// only when the argument is null, which a non-nullable value type never is.
		/// </summary>
		public static ScanSettingValues FromValue<T>(T value, bool shouldBeDisplayed = true, int? displayPosition = null)
		{
			var jsonValue = JsonValue.FromValue(value);
			return new ScanSettingValues()
			{
				AvailableValues = new List<JsonValue>() { jsonValue },
				DefaultValue = jsonValue,
				Type = ScanSettingType.ClosedSet,
				ShouldBeDisplayed = shouldBeDisplayed,
				DisplayPosition = displayPosition,
				CanBeNull = value == null,
			};
		}

		public static ScanSettingValues FromValuesAllowingNull<T>(List<T> values, bool shouldBeDisplayed = true, int? defaultValueIndex = null, int? displayPosition = null)
		{
			var available = values.Select(v => JsonValue.FromValue(v)).ToList();
			// An index outside the list throws from the list indexer; without an index the default
			// is JSON null.
			var defaultVal = defaultValueIndex.HasValue ? JsonValue.FromValue(values[defaultValueIndex.Value]) : JsonNull.Null;
			// Example: [300, 600] with index 1 becomes [300, 600, null] with default 600; a list
			// that already holds null is not given a second one.
			if (!available.Contains(JsonNull.Null))
			{
				available.Add(JsonNull.Null);
			}
			return new ScanSettingValues()
			{
				AvailableValues = available,
				DefaultValue = defaultVal,
				CanBeNull = true,
				Type = ScanSettingType.ClosedSet,
				ShouldBeDisplayed = shouldBeDisplayed,
				DisplayPosition = displayPosition,
			};
		}

		/// <summary>
		/// The caller's list is stored as is, not copied, and no null entry is added; CanBeNull
		/// follows from the default or from a null already in the list. The default is not checked
		/// against the list, so IsValid is what catches a default outside it.
		/// </summary>
		public static ScanSettingValues FromValues(List<JsonValue> values, bool shouldBeDisplayed, JsonValue defaultValue, int? displayPosition = null)
		{
			Contract.NotNull(values, nameof(values));
			var canBeNull = defaultValue == null || defaultValue.IsNull || values.Contains(JsonNull.Null);
			return new ScanSettingValues()
			{
				AvailableValues = values,
				DefaultValue = defaultValue,
				CanBeNull = canBeNull,
				Type = ScanSettingType.ClosedSet,
				ShouldBeDisplayed = shouldBeDisplayed,
				DisplayPosition = displayPosition,
			};
		}

		public static ScanSettingValues FromValues<T>(List<T> values, bool shouldBeDisplayed = true, int? defaultValueIndex = null, int? displayPosition = null)
		{
			Contract.NotNull(values, nameof(values));
			var available = values.Select(v => JsonValue.FromValue(v)).ToList();
			var defaultValue = defaultValueIndex.HasValue ? JsonValue.FromValue(values[defaultValueIndex.Value]) : JsonNull.Null;
			// Unlike FromValuesAllowingNull, this adds null only when the default is null.
			// Example: ["A4", "A3"] with no index becomes ["A4", "A3", null] with a null default;
			// with index 0 no null is added, CanBeNull stays false and the default is "A4".
			var canBeNull = available.Contains(JsonNull.Null);
			if (defaultValue.IsNull)
			{
				if (!canBeNull)
				{
					available.Add(JsonNull.Null);
				}
				canBeNull = true;
			}
			return new ScanSettingValues()
			{
				AvailableValues = available,
				DefaultValue = defaultValue,
				CanBeNull = canBeNull,
				Type = ScanSettingType.ClosedSet,
				ShouldBeDisplayed = shouldBeDisplayed,
				DisplayPosition = displayPosition
			};
		}

		/// <summary>
		/// A closed set whose default is the given value rather than an index: the value must be in
		/// the list for the set to be valid.
		/// </summary>
		public static ScanSettingValues FromValues<T>(List<T> values, T defaultValue, bool shouldBeDisplayed = true, int? displayPosition = null)
		{
			Contract.NotNull(values, nameof(values));
			return FromValues(values.Select(v => JsonValue.FromValue(v)).ToList(), shouldBeDisplayed, JsonValue.FromValue(defaultValue), displayPosition);
		}

		/// <summary>
		/// Integer bounds give a RangeInteger setting, while the float and double overloads give
		/// RangeFloat.
		/// </summary>
		public static ScanSettingValues FromRange(int min, int max, bool shouldBeDisplayed = true, int? defaultValue = null, bool canBeNull = false, int? displayPosition = null)
		{
			return FromRange(
				JsonNumber.Return(min),
				JsonNumber.Return(max),
				shouldBeDisplayed,
				defaultValue != null ? JsonNumber.Return(defaultValue.Value) : null,
				ScanSettingType.RangeInteger,
				canBeNull || defaultValue == null,
				displayPosition);
		}

		/// <summary>
		/// Here canBeNull comes before defaultValue, the reverse of the int and double overloads,
		/// so positional arguments must follow this order.
		/// </summary>
		public static ScanSettingValues FromRange(float min, float max, bool shouldBeDisplayed = true, bool canBeNull = false, float? defaultValue = null, int? displayPosition = null)
		{
			return FromRange(
				JsonNumber.Return(min),
				JsonNumber.Return(max),
				shouldBeDisplayed,
				defaultValue != null ? JsonNumber.Return(defaultValue.Value) : null,
				ScanSettingType.RangeFloat,
				canBeNull || defaultValue == null,
				displayPosition);
		}

		public static ScanSettingValues FromRange(double min, double max, bool shouldBeDisplayed = true, double? defaultValue = null, bool canBeNull = false, int? displayPosition = null)
		{
			return FromRange(
				JsonNumber.Return(min),
				JsonNumber.Return(max),
				shouldBeDisplayed,
				defaultValue != null ? JsonNumber.Return(defaultValue.Value) : null,
				ScanSettingType.RangeFloat,
				canBeNull || defaultValue == null,
				displayPosition);
		}

		/// <summary>
		/// A missing or JSON null default always turns on CanBeNull, so a range built without a
		/// default passes IsValid. Without a type, the range takes any number between its bounds.
		/// </summary>
		public static ScanSettingValues FromRange(JsonNumber min, JsonNumber max, bool shouldBeDisplayed = true, JsonValue defaultValue = null, ScanSettingType rangeSettingType = ScanSettingType.RangeFloat,
			bool canBeNull = false, int? displayPosition = null)
		{
			return new ScanSettingValues()
			{
				Min = min,
				Max = max,
				DefaultValue = defaultValue,
				Type = rangeSettingType,
				ShouldBeDisplayed = shouldBeDisplayed,
				DisplayPosition = displayPosition,
				CanBeNull = canBeNull || (defaultValue == null || defaultValue.IsNull)
			};
		} 

		/// <summary>
		/// Unlike Copy, this shares the source's AvailableValues list and bound objects and
		/// replaces only ShouldBeDisplayed, so changes to the shared list show in both.
		/// </summary>
		public static ScanSettingValues FromScanSettingValues(ScanSettingValues values, bool shouldBeDisplayed)
		{
			Contract.NotNull(values, nameof(values));

			return new ScanSettingValues()
			{
				AvailableValues = values.AvailableValues,
				Min = values.Min,
				Max = values.Max,
				CanBeNull = values.CanBeNull,
				DefaultValue = values.DefaultValue,
				Type = values.Type,
				DisplayPosition = values.DisplayPosition,
				ShouldBeDisplayed = shouldBeDisplayed,
			};
		}

		/// <summary>
		/// With no list, a JSON null default and CanBeNull set, this passes IsValid, reports no
		/// several values, and GetDefaultValue returns JSON null.
		/// </summary>
		public static ScanSettingValues DefaultClosedSet()
		{
			return new ScanSettingValues()
			{
				Type = ScanSettingType.ClosedSet,
				CanBeNull = true,
				DefaultValue = JsonNull.Null,
			};
		}

		/// <summary>
		/// Valid only when both bounds are non-null, because the range check in IsValid requires
		/// them.
		/// </summary>
		public static ScanSettingValues DefaultRange(ScanSettingType type, JsonNumber min, JsonNumber max)
		{
			return new ScanSettingValues()
			{
				Type = type,
				CanBeNull = true,
				DefaultValue = JsonNull.Null,
				Max = max,
				Min = min,
			};
		}

		/// <summary>
		/// The common members are read first because the Type just read decides whether the list or
		/// the two bounds follow; members the chosen branch does not read keep their current
		/// values, and an unknown Type reads neither.
		/// </summary>
		public void JsonUnpack(JsonValue value, ICrystalJsonTypeResolver resolver)
		{
			var obj = value.AsObject(true);
			Type = obj.Get<ScanSettingType>(nameof(Type));
			ShouldBeDisplayed = obj.Get<bool>(nameof(ShouldBeDisplayed));
			DisplayPosition = obj.Get<int?>(nameof(DisplayPosition), false);
			DefaultValue = obj.Get<JsonValue>(nameof(DefaultValue));
			CanBeNull = obj.Get<bool>(nameof(CanBeNull), false);
			switch (this.Type)
			{
				case ScanSettingType.ClosedSet:
					// The null-conditional leaves AvailableValues null when GetArray returns no
					// array.
					var avValues = obj.GetArray(nameof(AvailableValues))?.ToList();
					AvailableValues = avValues;
					return;
				case ScanSettingType.RangeInteger:
				case ScanSettingType.RangeFloat:
					Min = obj.GetValue(nameof(Min)).AsNumber();
					Max = obj.GetValue(nameof(Max)).AsNumber();
					return;
			}
		}


		/// <summary>
		/// Keys come from nameof, as in JsonUnpack, so renaming a property changes the JSON format
		/// on both sides. Only the members matching Type are written, so a range's AvailableValues
		/// and a closed set's bounds are dropped.
		/// </summary>
		public JsonValue JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
		{
			var obj = JsonObject.Empty;
			obj.Add(nameof(Type), JsonValue.FromValue(this.Type, settings, resolver));
			obj.Add(nameof(DefaultValue), this.DefaultValue);
			obj.Add(nameof(ShouldBeDisplayed), this.ShouldBeDisplayed);
			obj.Add(nameof(DisplayPosition), this.DisplayPosition);
			obj.Add(nameof(CanBeNull), this.CanBeNull);
			switch (this.Type)
			{
				case ScanSettingType.ClosedSet:
					obj.Add(nameof(AvailableValues), JsonValue.FromValue(this.AvailableValues, settings, resolver));
					break;
				case ScanSettingType.RangeInteger:
				case ScanSettingType.RangeFloat:
					obj.Add(nameof(Min), Min);
					obj.Add(nameof(Max), Max);
					break;
			}
			return obj;
		}
	}
}
