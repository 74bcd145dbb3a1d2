using System;
using System.Collections.Generic;
using System.Linq;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;

namespace Renvolia.WES.Scan
{
	public static class ScanSettingsComputer
	{
		public static readonly List<String> RenvoliaCommandSettingsNames = new List<string> { "PostProcessorId", "PostProcessorCommand" };
		
		private static readonly Diagnostics.SiouxSink Sioux = new Diagnostics.SiouxSink("SCAN", "ScanSettingsComputer");

		public static
		Dictionary<String, ScanSettingValues>
		GetAvailableSettings(JsonObject defaultValues, Dictionary<String, ScanSettingValues> adminSelectedValues, Dictionary<String, ScanSettingValues> deviceSupportedValues, ConstraintSet constraintSet = null, Boolean addNotAvailableValues = false, Boolean missingSettingIsNotSupported = true)
		{
			// Keys compare ordinally, so setting names are case-sensitive.
			Dictionary<String, ScanSettingValues> res = new Dictionary<String, ScanSettingValues>(adminSelectedValues.Count, System.StringComparer.Ordinal);

			// Iterate over the device supported values
			foreach (KeyValuePair<String, ScanSettingValues> currentDeviceSupportedValue in deviceSupportedValues)
			{
				// It never should be, but just in case...
				if (currentDeviceSupportedValue.Value == null)
				{
					// if an admin specified a value for a setting that isn't supported when it shouldn't be configured
					if (adminSelectedValues.TryGetValue(currentDeviceSupportedValue.Key, out ScanSettingValues valueFromProfile))
					{
						// A null device entry still lets the profile value through, unfiltered.
						res.Add(currentDeviceSupportedValue.Key, valueFromProfile);
					}
				}
				else if (!currentDeviceSupportedValue.Value.IsValid())
				{
					if (Sioux.IsWarning == true)
					{
						Sioux.Warning("Key[" + currentDeviceSupportedValue.Key + "] deviceSupportedValues is invalid, ignoring it...");
					}
				}
				else
				{
					String settingName = currentDeviceSupportedValue.Key;
					ScanSettingValues supportedValue = currentDeviceSupportedValue.Value;
					Boolean defaultValuesContainKey = defaultValues.TryGetValue(settingName, out JsonValue defaultValue);

					// if an admin specified a value for a setting that is supported
					if (adminSelectedValues.TryGetValue(settingName, out ScanSettingValues valueFromProfile))
					{
						// When the key is absent from defaultValues, this passes whatever
						// TryGetValue left in defaultValue, not JsonNull.Null as the branch below
						// does.
						ScanSettingValues supportedSetting = FilterSupported(settingName, valueFromProfile, supportedValue, defaultValue);
						if (supportedSetting == null)
						{
							if (Sioux.IsWarning == true)
							{
								Sioux.Warning("Key[" + currentDeviceSupportedValue.Key + "] could not filter supported, ignoring it...");
							}
						}
						else
						{
							res.Add(settingName, supportedSetting);
						}
					}
					else // add the device supported setting
					{
						// try to apply the default value from global configuration file
						res.Add(settingName, AssignDeviceSupported(settingName, supportedValue, defaultValuesContainKey ? defaultValue : JsonNull.Null));
					}
				}
			}

			// add Renvolia command settings to res
			foreach (String name in RenvoliaCommandSettingsNames)
			{
				if (adminSelectedValues.TryGetValue(name, out ScanSettingValues valueFromProfile))
				{
					// This Add throws if a device setting already used this name, so these names
					// must not appear in deviceSupportedValues. They also skip any device
					// filtering.
					res.Add(name, valueFromProfile);
				}
			}

			// if the missing config settings are not considered unsupported
			if (!missingSettingIsNotSupported)
			{
				// iterate over the profile settings
				foreach (KeyValuePair<String, ScanSettingValues> profileSetting in adminSelectedValues)
				{
					// if the sytem status doesn't contain the profil setting add it
					if (deviceSupportedValues.ContainsKey(profileSetting.Key) == false && res.ContainsKey(profileSetting.Key) == false)
					{
						// Profile settings the device never reports pass through unfiltered. The
						// check on res avoids a duplicate with the command settings added above.
						res.Add(profileSetting.Key, profileSetting.Value);
					}
				}
			}

			if (addNotAvailableValues)
			{
				// This runs after all device and profile entries, so global defaults only fill
				// names still missing and never replace them.
				foreach (KeyValuePair<String, JsonValue> element in defaultValues)
				{
					if (!res.ContainsKey(element.Key))
					{
						res.Add(element.Key, ScanSettingValues.FromValue(element.Value));
					}
				}
			}	
			// Constraints run last so they see every entry, including those filled from defaults.
			if (constraintSet != null)
			{
				ApplyConstraintsToFindDefaultValues(res, constraintSet);
			}
			return res;
		}

		public static
		Dictionary<String, ScanProfile>
		GetFilteredProfiles(Dictionary<String, ScanProfile> profiles, Dictionary<String, ScanSettingValues> supportedValues)
		{
			Dictionary<String, ScanProfile> profilesArgument = new Dictionary<String, ScanProfile>();

			// A profile is kept only if every must-be value is available and no must-not value is.
			// A null list imposes nothing, and an empty value list only requires the setting to
			// exist.
			foreach (KeyValuePair<String, ScanProfile> profile in profiles)
			{
#pragma warning disable S3776
				Boolean isValid = true; // for each profile to evaluate which is valid
				if (profile.Value.MustBeSupportedSettings != null)
				{
					foreach (KeyValuePair<String, List<JsonValue>> mustBeSupportedSetting in profile.Value.MustBeSupportedSettings)
					{
						// first check we haven't fail any previous test
						if (isValid == false) { break; }

						// if the profile setting is also in the device settings
						if (supportedValues.ContainsKey(mustBeSupportedSetting.Key) == false)
						{
							isValid = false;
							break; // setting mandatory haven't been found in the device
						}

						// check every values of the profile must be supported so
						foreach (JsonValue v in mustBeSupportedSetting.Value) // we evaluated from only one value
						{
							if (supportedValues[mustBeSupportedSetting.Key].IsValueAvailable(v) == false)
							{
								isValid = false;
								break; // the value is not supported... invalid profile
							}
						}
					}
				}

				if (isValid == true)
				{
					// if we haven't fail yet, continue to evaluate the 'not-supported-settings'
					if (profile.Value.MustNotBeSupportedSettings != null)
					{
						foreach (KeyValuePair<String, List<JsonValue>> notToBeSupported in profile.Value.MustNotBeSupportedSettings)
						{
							// first check we haven't fail any previous test
							if (isValid == false) { break; }

							// if the system contains the setting who is declared 'not-supported' by the profile
							if (supportedValues.ContainsKey(notToBeSupported.Key))
							{
								// check the not-supported setting isn't supported
								foreach (JsonValue v in notToBeSupported.Value) // we evaluated from only one value
								{
									if (supportedValues[notToBeSupported.Key].IsValueAvailable(v) == true)
									{
										isValid = false;
										break; // at least one value is supported... invalid profile
									}
								}
							}
						}
					}

					if (isValid == true)
					{
						profilesArgument.Add(profile.Key, profile.Value);
					}
				}
			}
#pragma warning restore S3776

			return profilesArgument;
		}

		/// <summary>
		/// Only hidden closed sets with exactly two values are touched. If a constraint names the
		/// setting, the other value is tried and kept only when the re-check raises nothing for
		/// this setting. Otherwise the default and jsonRun stay as they were.
		/// </summary>
		private static
		void
		ApplyConstraintsToFindDefaultValues(Dictionary<String, ScanSettingValues> settings, ConstraintSet constraintSet)
		{
			// build a fake json with defauts values
			JsonObject jsonRun = new JsonObject(settings.Select(element => new KeyValuePair<String, JsonValue>(element.Key, element.Value.DefaultValue)));

			List<Constraint> constraints = null;

			foreach (KeyValuePair<String, ScanSettingValues> availableSetting in settings)
			{
				if (availableSetting.Value.ShouldBeDisplayed == false && availableSetting.Value.Type == ScanSettingValues.ScanSettingType.ClosedSet)
				{
					if (availableSetting.Value.AvailableValues != null && availableSetting.Value.AvailableValues.Count == 2)
					{
						if (constraints == null)
						{
							// This is evaluated once, lazily, against the defaults before any
							// swap. Later settings are matched against this first list, while the
							// re-check below also sees swaps already kept in jsonRun.
							constraints = constraintSet.Evaluate(jsonRun);
						}
						
						foreach (Constraint constraint in constraints)
						{
							if (constraint.Setting == availableSetting.Key)
							{
								JsonValue v = availableSetting.Value.AvailableValues.Find(candidate => candidate.Equals(availableSetting.Value.DefaultValue) == false);

								jsonRun[availableSetting.Key] = v;

								List<Constraint> constraints2 = constraintSet.Evaluate(jsonRun);

								Boolean dismissMove = true;

								foreach (Constraint constraint2 in constraints2)
								{
									if (constraint2.Setting == availableSetting.Key)
									{
										// the chosen solution for default value raise constraint violation
										jsonRun[availableSetting.Key] = availableSetting.Value.DefaultValue;
										if (Sioux.IsWarning == true)
										{
											Sioux.Warning($"Invalid setting '{availableSetting.Key}'. This setting can be either '{availableSetting.Value.AvailableValues[0]}' or '{availableSetting.Value.AvailableValues[1]}' but neither is valid.");
										}
										dismissMove = false;
										break;
									}
								}

								if (dismissMove == false)
								{
									break;
								}

								if (Sioux.IsInfo == true)
								{
									Sioux.Info($"We change default value for {availableSetting.Key} to ensure constraint compliancy. It was: '{availableSetting.Value.DefaultValue}' and now is: '{v}");
								}

								// This changes the object held in settings in place. Entries that
								// came straight from adminSelectedValues (the null-device, command
								// and missing-setting paths) are the caller's own objects, so the
								// caller's dictionary sees the new default too.
								availableSetting.Value.DefaultValue = v;

								break;
							}
						}
					}
				}
			}
		}

		public static
		ScanSettingValues
		FilterSupported(String settingName, ScanSettingValues vals, ScanSettingValues deviceSupportedValues, JsonValue defaultValue)
		{
			// The copy carries the profile's ShouldBeDisplayed, so every branch below follows the
			// profile's visibility.
			ScanSettingValues deviceSupportedValuesWithOurDisplay = ScanSettingValues.FromScanSettingValues(deviceSupportedValues, vals.ShouldBeDisplayed);

			// all device supported values haven't same type than declared in our admin profile section
			if (vals.Type != deviceSupportedValuesWithOurDisplay.Type)
			{
				// A profile range against a device closed set keeps the device values inside the
				// range. The reverse has no conversion.
				switch (vals.Type)
				{
					case ScanSettingValues.ScanSettingType.ClosedSet:
						if (Sioux.IsWarning == true)
						{
							Sioux.Warning($"Error cannot compute supported setting subset for {settingName}, admin profile specifies a {vals.Type} when device declared a {deviceSupportedValues.Type}...");
						}
						// The throw escapes GetAvailableSettings, so one admin closed set against
						// a device range fails the whole computation instead of dropping the
						// setting.
						throw new NotImplementedException("Conversion from ClosedSetSetting to RangeSetting not implemented.");
					case ScanSettingValues.ScanSettingType.RangeInteger:
					case ScanSettingValues.ScanSettingType.RangeFloat:
						{
							// like resolution for open xps, device supporte [0,200,600] and profile specify 600 to 2000 step 400
							// In other cases, you can filter [300,700] on [0,200,600] -> [600]
							return FilterRangeWithClosedSet(vals, deviceSupportedValuesWithOurDisplay, defaultValue);
						}
				}
			}

			switch (vals.Type)
			{
				case ScanSettingValues.ScanSettingType.ClosedSet:
					return FilterClosedSetSupported(vals, deviceSupportedValuesWithOurDisplay, defaultValue);
				case ScanSettingValues.ScanSettingType.RangeInteger:
				case ScanSettingValues.ScanSettingType.RangeFloat:
					return FilterRangeScanSettingValues(vals, deviceSupportedValuesWithOurDisplay, defaultValue);

				default:
					throw new InvalidOperationException($"Unknown value type {vals.Type}");
			}
		}

		public static
		ScanSettingValues
		AssignDeviceSupported(String key, ScanSettingValues deviceSupported, JsonValue defaultValue)
		{
			Contract.NotNull(deviceSupported, nameof(deviceSupported));

			// The global default is kept only if the device accepts it; otherwise the copy carries
			// JsonNull.Null as default.
			if (defaultValue.IsNull == false && deviceSupported.IsValueAvailable(defaultValue))
			{
				return deviceSupported.CopyWithDefault(defaultValue);
			}

			if (Sioux.IsProfile == true)
			{
				Sioux.Profile("Key[" + key + "] no defaultValue or default value is not assignable, falling back to JsonNull.Null");
			}

			return deviceSupported.CopyWithDefault(JsonNull.Null);
		}

		/// <summary>
		/// When supportedValues rejects defaultValue the input is returned as is, so
		/// shouldBeDisplayed and displayPosition are not applied.
		/// </summary>
		public static
		ScanSettingValues
		TryAssignDefaultValue(ScanSettingValues supportedValues, JsonValue defaultValue, Boolean shouldBeDisplayed, int? displayPosition = null)
		{
			Contract.NotNull(supportedValues, nameof(supportedValues));

			switch (supportedValues.Type)
			{
				case ScanSettingValues.ScanSettingType.ClosedSet:
					if (supportedValues.IsValueAvailable(defaultValue))
					{
						if (supportedValues.AvailableValues == null)
						{
							throw new InvalidOperationException($"Type is ClosedSet but could not retrieve available values");
						}
						
						return ScanSettingValues.FromValues(supportedValues.AvailableValues, shouldBeDisplayed, defaultValue, displayPosition);
					}
					return supportedValues;

				case ScanSettingValues.ScanSettingType.RangeInteger:
				case ScanSettingValues.ScanSettingType.RangeFloat:
					if (supportedValues.IsValueAvailable(defaultValue))
					{
						if (supportedValues.Min is null || supportedValues.Max is null)
						{
							throw new InvalidOperationException($"Type is Range but could not retrieve min or max");
						}
							
						return ScanSettingValues.FromRange(supportedValues.Min, supportedValues.Max, shouldBeDisplayed, defaultValue, supportedValues.Type, supportedValues.CanBeNull, displayPosition);
					}
					return supportedValues;

				default:
					throw new InvalidOperationException($"Unsupported ScanSettingValue type : {supportedValues.Type}");
			}
		}

		private static
		ScanSettingValues
		FilterClosedSetSupported(ScanSettingValues vals, ScanSettingValues deviceSupportedValues, JsonValue defaultValue)
		{
			Contract.NotNull(vals, nameof(vals));
			Contract.NotNull(deviceSupportedValues, nameof(deviceSupportedValues));

			if (deviceSupportedValues.AvailableValues == null || deviceSupportedValues.AvailableValues.Count == 0)
			{
				// Returning null makes GetAvailableSettings drop this setting with a warning.
				return null; // not coherent at all, default values or materiel base values
			}

			if (vals.AvailableValues == null || vals.AvailableValues.Count == 0)
			{
				// With no profile values, or none the device accepts (below), the device's own set
				// is offered. It becomes a single-value setting when the device accepts the global
				// default.
				return DefaultOrDeviceSupported(deviceSupportedValues, defaultValue);
			}
			
			List<JsonValue> validValues = new List<JsonValue>(vals.AvailableValues.Count);
			Int32 availableIndex = 0;
			Int32? defaultValueIndex = null;

			// Kept values follow profile order, not device order, and the default index counts
			// positions among kept values only.
			for (Int32 i = 0; i<vals.AvailableValues.Count; i++)
			{
				JsonValue v = vals.AvailableValues[i];

				// ask for an available value
				if (deviceSupportedValues.IsValueAvailable(v))
				{
					validValues.Add(v);

					// put our default value on top of list!
					if (!(v is null) && v.Equals(vals.DefaultValue))
					{
						defaultValueIndex = availableIndex;
					}

					availableIndex += 1;
				}
			}

			if (validValues.Count == 0)
			{
				return DefaultOrDeviceSupported(deviceSupportedValues, defaultValue);
			}

			if (defaultValueIndex.HasValue == false)
			{
				if (Sioux.IsWarning == true)
				{               
					Sioux.Warning($"Detected incompatibility between device supported values and default value wished by profile. Wished default value: {vals.DefaultValue}. But device only support : '{(deviceSupportedValues.AvailableValues != null ? String.Join(",", deviceSupportedValues.AvailableValues) : "Nothing")}'. We will try to find a compatible default value based on Available values order defined by porfile."); 
				}
					
				// Fallback in profile order: the first kept value that the device list contains by
				// equality becomes the default. Example: profile [1,2,3] with default 3 against
				// device [1,2] keeps [1,2] with default 1.
				for (Int32 i = 0; i < validValues.Count; i += 1)
				{
					if (deviceSupportedValues.AvailableValues.Contains(validValues[i]))
					{
						defaultValueIndex = i;
						break;
					}
				}

				if (defaultValueIndex.HasValue == false && Sioux.IsWarning == true)
				{
					Sioux.Warning("Detected fatal incompatibility between values defined by profile and supported values: Profil values: '" + String.Join(",", vals.AvailableValues) + "'. Device supported values: '" + String.Join(",", deviceSupportedValues.AvailableValues) + "'");
				}
			}

			return ScanSettingValues.FromValues(validValues, vals.ShouldBeDisplayed, defaultValueIndex, vals.DisplayPosition);
		}

		/// <summary>
		/// Filter a range setting from the initial config with the device supported values.
		/// </summary>
		/// <param name="vals">The range from scan profile.</param>
		/// <param name="deviceSupportedValues">The range from device. We must take care about the step.</param>
		/// <returns>A readonly instance of the range setting filtered from device supported values.</returns>
		/// 
		private static
		ScanSettingValues
		FilterRangeScanSettingValues(ScanSettingValues vals, ScanSettingValues deviceSupportedValues, JsonValue defaultValue)
		{
			Contract.NotNull(vals, nameof(vals));
			Contract.NotNull(deviceSupportedValues, nameof(deviceSupportedValues));

			if (vals.Min is null || deviceSupportedValues.Min is null || vals.Max is null || deviceSupportedValues.Max is null)
			{
				throw new InvalidOperationException($"cannot process range scan settings, at least one min or max is null...");
			}

			/**
			* open xps is wrong I thinks (XPS: 200/100/50/...5000)
			* 
			* We do have global parameters define in scan profile for range:
			*   resolution: range 100-400 with 100 step
			*
			* The device is supported [200, 600]/50
			* 
			* we have to put the max value on device range limit. in this case: resolution [200-400]/50
			*/

			JsonNumber min = vals.Min >= deviceSupportedValues.Min ? vals.Min : deviceSupportedValues.Min;
			// Together with min this intersects both ranges, so profile 100–400 against device
			// 200–600 gives 200–400.
			JsonNumber max = vals.Max >= deviceSupportedValues.Max ? deviceSupportedValues.Max : vals.Max;

			if (max.Equals(min))
			{
				return ScanSettingValues.FromValue(max, vals.ShouldBeDisplayed, vals.DisplayPosition);
			}
			// max value can't be less than minimum value
			if (max < min)
			{
				if (deviceSupportedValues.IsValid())
				{
					return TryAssignDefaultValue(deviceSupportedValues, defaultValue, vals.ShouldBeDisplayed, vals.DisplayPosition);
				}
				
				if (Sioux.IsWarning == true)
				{
					Sioux.Warning($"values are incoherent, returning only default value {defaultValue}");
				}
				
				return ScanSettingValues.FromValue(defaultValue, vals.ShouldBeDisplayed, vals.DisplayPosition);;
			}

			JsonValue calculatedDefaultValue = JsonNull.Null;

			// A missing or non-numeric profile default leaves the result without a default. The
			// global default is consulted only when a numeric profile default falls outside [min,
			// max].
			if (!(vals.DefaultValue is null) && vals.DefaultValue.Type == JsonType.Number)
			{
				// the default value defined in the global parameter is out of available range defined by user in the profile
				JsonNumber v = vals.DefaultValue.AsNumber();
				if (v < min || v > max)
				{
					if (Sioux.IsWarning == true)
					{
						Sioux.Warning($"Wrong configuration for setting with values: Min: '{vals.Min}' Max: '{vals.Max}' Default value: '{vals.DefaultValue}'. The system will fallback on default values configured globally.");
					}
					// we try to set the value on a gobal default value
					if (!(defaultValue is null) && defaultValue.Type == JsonType.Number)
					{
						// we check if value is inside the available range
						v = defaultValue.AsNumber();
						if (v < min || v > max)
						{
							// we command a very bad user configuration on value
							if (Sioux.IsWarning == true)
							{
								Sioux.Warning($"Wrong configuration for setting with values: Min: '{vals.Min}' Max: '{vals.Max}' Default value defined globally: '{defaultValue}'. The system will fallback on default value equal to min value. But you must fix this configuration");
							}
							// worst case, so we set the min, to be sure to get a setting value in range we will send to device
							calculatedDefaultValue = vals.Min;
						}
						else
						{
							calculatedDefaultValue = defaultValue;
						}
					}
				}
				else
				{
					// good, setting value is inside the available range
					calculatedDefaultValue = vals.DefaultValue;
				}
			}

			if (calculatedDefaultValue.IsNull == false)
			{
				// if calculated value is out of range we force it inside
				if (calculatedDefaultValue < min)
				{
					if (Sioux.IsWarning == true)
					{
						Sioux.Warning($"DefaultValue for range setting is out of the possible available value. Was '{calculatedDefaultValue}' But it must be between'{min}' and '{max}'.\n We set default value to: '{min}'");
					}
					calculatedDefaultValue = min;
				}
				else if (calculatedDefaultValue > max)
				{
					if (Sioux.IsWarning == true)
					{
						Sioux.Warning($"DefaultValue for range setting is out of the possible available value. Was '{calculatedDefaultValue}' But it must be between'{min}' and '{max}'.\n Wes set default value to: '{max}'");
					}
					calculatedDefaultValue = max;
				}
			}
			
			// Null is allowed only if both the profile and the device allow it.
			return ScanSettingValues.FromRange(min, max, vals.ShouldBeDisplayed, calculatedDefaultValue, vals.Type, vals.CanBeNull && deviceSupportedValues.CanBeNull, vals.DisplayPosition);
		}

		/// <summary>
		/// Filter a range setting from the initial config with closed set supported values.
		/// </summary>
		/// <param name="vals">The range from scan profile.</param>
		/// <param name="deviceSupportedValues">The closed set from device.</param>
		/// <returns>A readonly instance of the closed set setting filtered from device supported values. The closed set contains only values supported by device and inside available range from profile.</returns>
		///
		private static
		ScanSettingValues
		FilterRangeWithClosedSet(ScanSettingValues vals, ScanSettingValues deviceSupportedValues, JsonValue defaultValue)
		{
			List<JsonValue> validValues = new List<JsonValue>();
			Boolean hasNull = false;

			if (deviceSupportedValues.AvailableValues == null)
			{
				return null;
			}

			foreach (JsonValue value in deviceSupportedValues.AvailableValues)
			{
				if (value.IsNull)
				{
					hasNull = true;
					validValues.Add(JsonNull.Null);  // we have a null value allowed
				}
				else
				{
					JsonNumber deviceValue = value as JsonNumber;
					if (deviceValue is null)
					{
						if (Sioux.IsWarning == true)
						{
							Sioux.Warning($"Received a closed set supported values for a range setting, with non decimal value: '{value}'. The value will be ignored.");
						}
						continue;
					}

					// Device values outside the profile range are dropped, so profile 300–700 over
					// device [0,200,600] keeps [600]. Device nulls are always kept.
					if (vals.Min <= deviceValue && vals.Max >= deviceValue)
					{
						validValues.Add(deviceValue);
					}
				}
			}

			if (validValues.Count == 0)
			{
				return DefaultOrDeviceSupported(deviceSupportedValues, defaultValue);
			}

			Int32? defaultValueIndex = null;

			for (Int32 i = 0; i < validValues.Count; i++)
			{
				// Without a null entry the index follows the loop, so an unmatched profile default
				// ends on the last kept value. With a null entry the index stays null unless the
				// profile default matches.
				if (hasNull == false)
				{
					defaultValueIndex = i;
				}

				// put our default value on top of list!
				if (validValues[i].Equals(vals.DefaultValue))
				{
					defaultValueIndex = i;
					break;
				}
			}

			return ScanSettingValues.FromValues(validValues, vals.ShouldBeDisplayed, defaultValueIndex);
		}

		private static
		ScanSettingValues
		DefaultOrDeviceSupported(ScanSettingValues deviceSupported, JsonValue defaultValue)
		{
			// The global default alone becomes a single-value setting when the device accepts it;
			// otherwise the device values are returned unchanged.
			if (!(defaultValue is null) && deviceSupported.IsValueAvailable(defaultValue))
			{
				return ScanSettingValues.FromValue(defaultValue);
			}
			return deviceSupported;
		}
	}
}
