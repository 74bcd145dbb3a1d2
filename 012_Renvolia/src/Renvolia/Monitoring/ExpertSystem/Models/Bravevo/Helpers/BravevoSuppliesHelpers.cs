/*
 * Turns printer supply data read through the Printer MIB into DetectedSupply records. A table of
 * colour words in several languages, plus abbreviations, sets each supply's marker colour and
 * finish from its free-text description, and other description keywords guess a supply type that
 * maps to a supply class. The list methods change PrintMibSupply objects in place: one sets
 * colours and one can reverse waste levels. CreateBravevoSupply converts one supply, turning
 * negative sentinel values into null and letting alerts override the state. CheckSupplyCoherence
 * then sets level, unit and capacity consistently and computes the percentage.
 */
namespace Renvolia.Monitoring.ExpertSystem.Models.Bravevo.Helpers
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using AgentAndBackendCommons.Shared.Supplies;
	using Renvolia.Networking.Snmp.MIB;

	public static class BravevoSuppliesHelpers
	{

		#region Colors

		/// <summary>
		/// Keys are matched as case-insensitive substrings of a description, so several keys can
		/// hit the same text; callers try the longest keys first, so "lightcyan" wins over "cyan"
		/// and "darkgrey" over "grey". Only "matteblack" and "photoblack" give a finish other than
		/// Standard.
		/// </summary>
		public static Dictionary<string, (MarkerColor, MarkerFinish)> ColorNames { get; } = new Dictionary<string, (MarkerColor, MarkerFinish)>()
		{
			{ "black", (MarkerColor.Black, MarkerFinish.Standard) },
			{ "cyan", (MarkerColor.Cyan, MarkerFinish.Standard) },
			{ "magenta", (MarkerColor.Magenta, MarkerFinish.Standard) },
			{ "yellow", (MarkerColor.Yellow, MarkerFinish.Standard) },
			{ "green", (MarkerColor.Green, MarkerFinish.Standard) },
			{ "white", (MarkerColor.White, MarkerFinish.Standard) },
			{ "red", (MarkerColor.Red, MarkerFinish.Standard) },
			{ "blue", (MarkerColor.Blue, MarkerFinish.Standard) },
			{ "gray", (MarkerColor.Grey, MarkerFinish.Standard) },
			{ "grey", (MarkerColor.Grey, MarkerFinish.Standard) },

			{ "noir", (MarkerColor.Black, MarkerFinish.Standard) },
			{ "jaune", (MarkerColor.Yellow, MarkerFinish.Standard) },
			{ "vert", (MarkerColor.Green, MarkerFinish.Standard) },
			{ "verte", (MarkerColor.Green, MarkerFinish.Standard) },
			{ "blanc", (MarkerColor.White, MarkerFinish.Standard) },
			{ "blanche", (MarkerColor.White, MarkerFinish.Standard) },
			{ "rouge", (MarkerColor.Red, MarkerFinish.Standard) },
			{ "bleu", (MarkerColor.Blue, MarkerFinish.Standard) },
			{ "bleue", (MarkerColor.Blue, MarkerFinish.Standard) },
			{ "gris", (MarkerColor.Grey, MarkerFinish.Standard) },
			{ "grise", (MarkerColor.Grey, MarkerFinish.Standard) },

			{ "zwarte", (MarkerColor.Black, MarkerFinish.Standard) },
			{ "cyaan", (MarkerColor.Cyan, MarkerFinish.Standard) },
			{ "gelb", (MarkerColor.Yellow, MarkerFinish.Standard) },
			{ "zwart", (MarkerColor.Black, MarkerFinish.Standard) },
			{ "geel", (MarkerColor.Yellow, MarkerFinish.Standard) },
			{ "nero", (MarkerColor.Black, MarkerFinish.Standard) },
			{ "cyano", (MarkerColor.Cyan, MarkerFinish.Standard) },
			{ "giallo", (MarkerColor.Yellow, MarkerFinish.Standard) },
			{ "negro", (MarkerColor.Black, MarkerFinish.Standard) },
			{ "amarillo", (MarkerColor.Yellow, MarkerFinish.Standard) },

			{ "pgbk", (MarkerColor.Black, MarkerFinish.Standard) },
			{ "[k]", (MarkerColor.Black, MarkerFinish.Standard) },
			{ "[c]", (MarkerColor.Cyan, MarkerFinish.Standard) },
			{ "[m]", (MarkerColor.Magenta, MarkerFinish.Standard) },
			{ "[y]", (MarkerColor.Yellow, MarkerFinish.Standard) },

			{ "lightcyan", (MarkerColor.LightCyan, MarkerFinish.Standard) },
			{ "lightmagenta", (MarkerColor.LightMagenta, MarkerFinish.Standard) },
			{ "lightyellow", (MarkerColor.LightYellow, MarkerFinish.Standard) },
			{ "darkgray", (MarkerColor.DarkGrey, MarkerFinish.Standard) },
			{ "darkgrey", (MarkerColor.DarkGrey, MarkerFinish.Standard) },
			{ "lightgray", (MarkerColor.LightGrey, MarkerFinish.Standard) },
			{ "lightgrey", (MarkerColor.LightGrey, MarkerFinish.Standard) },

			{ "matteblack", (MarkerColor.Black, MarkerFinish.Matte) },

			{ "photoblack", (MarkerColor.Black, MarkerFinish.Glossy) },
			{ "photo blue", (MarkerColor.Blue, MarkerFinish.Standard) },

		};

		/// <summary>Modify the PrintMibSupply color/finish depending on the serialized description.</summary>
		/// <param name="supplies">The list of supplies.</param>
		public static void TryGetSuppliesColorFromDescription(this List<PrintMibSupply> supplies)
		{
			// Supplies with a null or empty description keep whatever Color and Finish they
			// already had.
			foreach (var supply in supplies)
			{
				if (!string.IsNullOrEmpty(supply.Description))
				{
					// Longest key first: for "PhotoBlack" the 10-letter "photoblack" is tested
					// before "black", giving Black with Glossy finish. "Photo Black" with a space
					// contains no such key, so it matches "black" and gets Standard.
					foreach (var color in ColorNames.OrderByDescending(c => c.Key.Length))
					{
						if (supply.Description.IndexOf(color.Key, StringComparison.OrdinalIgnoreCase) >= 0)
						{
							supply.Color = color.Value.Item1;
							supply.Finish = color.Value.Item2;
							// Only the first, longest match is applied to this supply.
							break;
						}

					}
				}
			}
		}

		/// <summary>Get the color and the finish that are contained in the supply description, if there are.  And if there is any.</summary>
		/// <param name="description">The supply description.</param>
		/// <returns>Both color and finish that are contained in the description, and if there is any.</returns>
		public static (MarkerColor Color, MarkerFinish Finish) TryGetSupplyColorAndFinishFromDescription(this string description)
		{
			// Gives the same result as the no-match case below, so callers cannot tell an empty
			// description from one with no known colour word.
			if (string.IsNullOrEmpty(description))
			{
				return (MarkerColor.Unknown, MarkerFinish.Standard);
			}

			// Uses the same longest-first order as the list version, so both return the same
			// colour for the same description.
			foreach (var color in ColorNames.OrderByDescending(c => c.Key.Length))
			{
				if (description.IndexOf(color.Key, StringComparison.OrdinalIgnoreCase) >= 0)
				{
					return (color.Value.Item1, color.Value.Item2);
				}
			}

			return (MarkerColor.Unknown, MarkerFinish.Standard);
		}

		#endregion

		#region Waste Tonner

		/// <summary>All the waste supplies for which the level should be computed as MaxCapacity - RemainingCapacity.</summary>
		/// <param name="supplies">The list of supplies.</param>
		public static void ReverseWasteSuppliesLevel(this List<PrintMibSupply> supplies)
		{
			// Turns a receptacle's fill amount into the space still free, e.g. MaxCapacity 100 and
			// Level 30 become Level 70. Each call reverses again, so calling it twice on the same
			// list restores the first values.
			foreach (var supply in supplies)
			{
				switch (supply.SupplyType)
				{
					case PrtMarkerSuppliesTypeTC.wasteToner:
					case PrtMarkerSuppliesTypeTC.wasteInk:
					case PrtMarkerSuppliesTypeTC.wasteWax:
					case PrtMarkerSuppliesTypeTC.wasteWater:
					case PrtMarkerSuppliesTypeTC.wastePaper:
						// A null or negative sentinel level is left as it is. If MaxCapacity is
						// null, the lifted subtraction sets Level to null.
						if (supply.Level >= 0)
						{
							supply.Level = supply.MaxCapacity - supply.Level;
						}

						break;
					default:
						// Supplies typed otherwise are still reversed when the description ends
						// with "waste" in any case, such as "Toner Waste". Text with "waste"
						// elsewhere, such as "Waste Toner", is not reversed by this branch.
						if (supply.Description != null && supply.Description.EndsWith("waste", StringComparison.OrdinalIgnoreCase))
						{
							if (supply.Level >= 0)
							{
								supply.Level = supply.MaxCapacity - supply.Level;
							}
						}

						break;
				}
			}
		}
		#endregion

		#region Specs

		/// <summary>
		/// True only for the seven types that lay down marking material; waste, OPC, fuser and the
		/// other types give false.
		/// </summary>
		public static bool IsMarkerSupply(this PrtMarkerSuppliesTypeTC supplyType)
		{
			return
				 supplyType == PrtMarkerSuppliesTypeTC.toner
				|| supplyType == PrtMarkerSuppliesTypeTC.ink
				|| supplyType == PrtMarkerSuppliesTypeTC.inkCartridge
				|| supplyType == PrtMarkerSuppliesTypeTC.inkRibbon
				|| supplyType == PrtMarkerSuppliesTypeTC.solidWax
				|| supplyType == PrtMarkerSuppliesTypeTC.ribbonWax
				|| supplyType == PrtMarkerSuppliesTypeTC.tonerCartridge;
		}

		/// <summary>
		/// A null Level fails the &gt;= 0 test, so only marker or waste supplies with a real,
		/// non-negative level qualify.
		/// </summary>
		public static bool IsUsableToCheckRemainingPercent(DetectedSupply supply)
		{
			return
				(supply.Family == SupplyFamily.Marker || supply.Family == SupplyFamily.Waste) &&
				supply.Level >= 0;
		}

		#endregion

		#region SupplyType creation

		/// <summary>
		/// Returns null for a null input. Otherwise it copies the raw fields, converts class, type
		/// and unit to the Bravevo enums, and then works out capacity, level, state and missing
		/// flag in that order.
		/// </summary>
		public static DetectedSupply CreateBravevoSupply(this PrintMibSupply supply, bool shouldReverseWasteToner)
		{
			if (supply == null)
			{
				return null;
			}

			var toReturn = new DetectedSupply()
			{
				Index = supply.Index,
				Color = supply.Color,
				Description = supply.Description,
				Kind = supply.SupplyClass.ConvertPrintMibSupplyClassToBravevoSupplyKind(),
				Type = supply.SupplyType.ConvertPrintMibSupplyTypeToBravevoSupplyType(),
				Unit = supply.Unit.ConvertPrintMibSupplyUnitToBravevoSupplyUnit(),
				MaybeState = false,
			};

			// Type + Color + Index, idealement l'index suffirait, mais parfois il envoi 0 pour tout !
			toReturn.Id = $"{toReturn.Type}.{toReturn.Color}.{supply.Index}";

			// Uses the converted type. GetSupplyFamily throws for any type it does not list, so
			// that exception comes out of this method.
			toReturn.Family = GetSupplyFamily(toReturn.Type);
			// Null and the negative sentinels -1, -2 and -3 all mean there is no usable capacity.
			// Zero is kept as 0, and any other value, including other negatives, is copied
			// unchanged.
			switch (supply.MaxCapacity)
			{
				case null:
				case -1:
				case -2:
				case -3:
					toReturn.MaxCapacity = null;
					break;
				case 0:
					toReturn.MaxCapacity = 0;
					break;
				default:
					toReturn.MaxCapacity = supply.MaxCapacity;
					break;
			}

			// Sets the state from the raw level. MaybeState marks states that rest on a sentinel
			// rather than a measured number.
			switch (supply.Level)
			{
				case null:
					toReturn.State = SupplyState.Unknown;
					toReturn.Level = null;
					toReturn.MaybeState = false;
					break;
				// -3 gives no number but is still taken as Ok, flagged with MaybeState.
				case -3:
					toReturn.State = SupplyState.Ok;
					toReturn.Level = null;
					toReturn.MaybeState = true;
					break;
				// -2 is Unknown flagged with MaybeState, while -1 just below is Unknown without
				// it.
				case -2:
					toReturn.State = SupplyState.Unknown;
					toReturn.Level = null;
					toReturn.MaybeState = true;
					break;
				case -1:
					toReturn.State = SupplyState.Unknown;
					toReturn.Level = null;
					toReturn.MaybeState = false;
					break;
				// For a consumed supply, zero means empty. For a filled receptacle the caller's
				// flag decides how zero is read.
				case 0:
					if (toReturn.Kind == SupplyKind.Filled)
					{
						// We need to know if it's for wastebin/waste cartridge or for normal supply . The SNMP specification has no way to be precise enough to tell the difference.
						if (shouldReverseWasteToner)
						{
							toReturn.Level = null;
							toReturn.State = SupplyState.Ok;
						}
						else
						{
							toReturn.Level = 0;
							toReturn.State = SupplyState.Empty;
						}
					}
					else
					{
						toReturn.Level = 0;
						toReturn.State = SupplyState.Empty;
					}
					break;
				// Any other value is kept as the level with state Ok, including negatives below -3
				// such as -4. CheckSupplyCoherence later sets those to null.
				default:
					toReturn.Level = supply.Level;
					toReturn.State = SupplyState.Ok;
					break;
			}

			// On peut aussi trouver dans les alerts!
			if (supply.Alerts != null && supply.Alerts.Count > 0)
			{
				// Alerts run in list order, and each matching one overwrites State. A level-based
				// Ok can become Low, and a later Low alert can turn an earlier Empty back into
				// Low. IsMissing is only ever set to true here.
				foreach (var alert in supply.Alerts)
				{
					if (alert.Code != null)
					{
						switch (alert.Code)
						{
							case PrtAlertCodeTC.CoverOpen:
							case PrtAlertCodeTC.CoverClosed:
							case PrtAlertCodeTC.InterlockOpen:
							case PrtAlertCodeTC.InterlockClosed:
							case PrtAlertCodeTC.ConfigurationChange:
							case PrtAlertCodeTC.Jam:
								// On ignore les changements d'état des portes/couvercles
								break;
							// Generic codes carry no meaning of their own, so the alert text
							// decides the state.
							case PrtAlertCodeTC.None:
							case PrtAlertCodeTC.Other:
							case PrtAlertCodeTC.Unknown:
								// Printhead is low on ink
								// Cartridge is low on ink
								if (!string.IsNullOrEmpty(alert.Description))
								{
									// The first two tests are case-insensitive substring checks.
									// The third needs the exact, case-sensitive whole message, so
									// any variation of it leaves the state alone.
									if (alert.Description.IndexOf("cartridge is low on ink", StringComparison.OrdinalIgnoreCase) >= 0)
									{
										toReturn.State = SupplyState.Low;
									}
									else if (alert.Description.IndexOf("printhead is low on ink", StringComparison.OrdinalIgnoreCase) >= 0)
									{
										toReturn.State = SupplyState.Low;
									}
									else if (alert.Description == "Cartouche d'encre jaune : niveau bas")
									{
										toReturn.State = SupplyState.Low;
									}
								}
								break;
							// Marks the supply as absent without changing its State.
							case PrtAlertCodeTC.SubunitMissing:
								toReturn.IsMissing = true;
								break;

							// "Almost" alerts lower the state to Low. For receptacles, almost full
							// counts the same as almost empty.
							case PrtAlertCodeTC.SubunitLifeAlmostOver:
							case PrtAlertCodeTC.SubunitAlmostEmpty:
							case PrtAlertCodeTC.SubunitAlmostFull:
							case PrtAlertCodeTC.SubunitNearLimit:
								toReturn.State = SupplyState.Low;
								break;
							// Alerts that the limit has been reached set Empty, whether the supply
							// is a consumable that ran out or a receptacle that filled up.
							case PrtAlertCodeTC.SubunitLifeOver:
							case PrtAlertCodeTC.SubunitEmpty:
							case PrtAlertCodeTC.SubunitFull:
							case PrtAlertCodeTC.SubunitAtLimit:
								toReturn.State = SupplyState.Empty;
								break;

							case PrtAlertCodeTC.MarkerTonerAlmostEmpty:
							case PrtAlertCodeTC.MarkerInkAlmostEmpty:
							case PrtAlertCodeTC.MarkerPrintRibbonAlmostEmpty:
							case PrtAlertCodeTC.MarkerWasteTonerReceptacleAlmostFull:
							case PrtAlertCodeTC.MarkerWasteInkReceptacleAlmostFull:
							case PrtAlertCodeTC.MarkerOpcLifeAlmostOver:
							case PrtAlertCodeTC.MarkerDeveloperAlmostEmpty:
								toReturn.State = SupplyState.Low;
								break;

							case PrtAlertCodeTC.MarkerTonerEmpty:
							case PrtAlertCodeTC.MarkerInkEmpty:
							case PrtAlertCodeTC.MarkerPrintRibbonEmpty:
							case PrtAlertCodeTC.MarkerWasteTonerReceptacleFull:
							case PrtAlertCodeTC.MarkerWasteInkReceptacleFull:
							case PrtAlertCodeTC.MarkerOpcLifeOver:
							case PrtAlertCodeTC.MarkerDeveloperEmpty:
								toReturn.State = SupplyState.Empty;
								break;

							// Alert codes not listed in this switch leave the supply unchanged.
							case PrtAlertCodeTC.MarkerTonerCartridgeMissing:
								toReturn.IsMissing = true;
								break;
						}
					}

				}
			}

			return toReturn;
		}

		/// <summary>
		/// Call this after CreateBravevoSupply. It fixes level, unit and capacity before computing
		/// ValuePercent, so that computation sees the final values.
		/// </summary>
		public static void CheckSupplyCoherence(this DetectedSupply supply)
		{
			// If we count less than 0 (-1, -2, -3), then there is no level
			if (supply.Level < 0)
			{
				// Clears negative levels that CreateBravevoSupply kept, such as -4 from its
				// default branch.
				supply.Level = null;
			}

			if (supply.Level == 0)
			{
				// A zero level forces Empty, even over a Low state set by an alert.
				supply.State = SupplyState.Empty;
			}

			// We deal with %
			if (supply.Unit == SupplyUnit.Percent)
			{
				if (supply.MaxCapacity != 100)
				{
					// A percent unit always implies a capacity of 100, whatever the device
					// reported.
					supply.MaxCapacity = 100;
				}
			}

			// If there is a maxcapacity of 100, it may be what we are looking for
			// but... some printers send % => 100
			if (supply.MaxCapacity == 100 && supply.Unit != SupplyUnit.Percent && !(supply.Level > 100))
			{
				// Example: MaxCapacity 100 with Level 45 becomes Percent, but Level 250 keeps its
				// unit. A null level also passes, because null > 100 is false.
				supply.Unit = SupplyUnit.Percent;
			}

			// Runs last so the percentage uses the corrected level, unit and capacity.
			supply.ValuePercent = supply.ComputeRemainingPercent();
		}

		#endregion

		#region SupplyType TryGet

		/// <summary>
		/// Guesses a type from keywords, testing them in priority order. "Waste Toner Box" gives
		/// wasteToner, "Black Ink Cartridge" gives inkCartridge, and "Black Toner" gives toner. It
		/// can only return the waste, toner, cartridge, ribbon and ink types below, or unknown.
		/// </summary>
		public static PrtMarkerSuppliesTypeTC TryGetSupplyType(this string description)
		{
			if (string.IsNullOrEmpty(description))
			{
				return PrtMarkerSuppliesTypeTC.unknown;
			}
			else
			{
				// "waste" is checked first so that waste receptacles are not taken for the
				// consumables they hold. Waste text without ink, toner or wax falls through to the
				// later checks.
				if (description.IndexOf("waste", StringComparison.OrdinalIgnoreCase) >= 0)
				{
					if (description.IndexOf("ink", StringComparison.OrdinalIgnoreCase) >= 0)
					{
						return PrtMarkerSuppliesTypeTC.wasteInk;
					}
					else if (description.IndexOf("toner", StringComparison.OrdinalIgnoreCase) >= 0)
					{
						return PrtMarkerSuppliesTypeTC.wasteToner;
					}
					else if (description.IndexOf("wax", StringComparison.OrdinalIgnoreCase) >= 0)
					{
						return PrtMarkerSuppliesTypeTC.wasteWax;
					}
				}

				// The compound "tonercartridge" forms are tested before the bare "cartridge" and
				// "toner" words, so they take priority.
				if (description.IndexOf("tonercartridge", StringComparison.OrdinalIgnoreCase) >= 0)
				{
					return PrtMarkerSuppliesTypeTC.tonerCartridge;
				}
				else if (description.IndexOf("toner cartridge", StringComparison.OrdinalIgnoreCase) >= 0)
				{
					return PrtMarkerSuppliesTypeTC.tonerCartridge;
				}
				else if (description.IndexOf("cartridge", StringComparison.OrdinalIgnoreCase) >= 0)
				{
					// A cartridge with neither "ink" nor "toner" in its text drops through to the
					// later checks and can end up unknown.
					if (description.IndexOf("ink", StringComparison.OrdinalIgnoreCase) >= 0)
					{
						return PrtMarkerSuppliesTypeTC.inkCartridge;
					}
					else if (description.IndexOf("toner", StringComparison.OrdinalIgnoreCase) >= 0)
					{
						return PrtMarkerSuppliesTypeTC.tonerCartridge;
					}
				}

				if (description.IndexOf("toner", StringComparison.OrdinalIgnoreCase) >= 0)
				{
					return PrtMarkerSuppliesTypeTC.toner;
				}
				else if (description.IndexOf("inkribbon", StringComparison.OrdinalIgnoreCase) >= 0)
				{
					return PrtMarkerSuppliesTypeTC.inkRibbon;
				}
				else if (description.IndexOf("ink ribbon", StringComparison.OrdinalIgnoreCase) >= 0)
				{
					return PrtMarkerSuppliesTypeTC.inkRibbon;
				}
				else if (description.IndexOf("ink", StringComparison.OrdinalIgnoreCase) >= 0)
				{
					return PrtMarkerSuppliesTypeTC.ink;
				}
			}

			return PrtMarkerSuppliesTypeTC.unknown;
		}

		/// <summary>
		/// Consumables and other used-up parts map to supplyThatIsConsumed, and waste receptacles
		/// map to receptacleThatIsFilled. Every other type, including unknown, maps to unknown
		/// through the default label.
		/// </summary>
		public static PrtMarkerSuppliesClassTC TryGetSupplyClass(this PrtMarkerSuppliesTypeTC supplyType)
		{
			switch (supplyType)
			{
				case PrtMarkerSuppliesTypeTC.toner:
				case PrtMarkerSuppliesTypeTC.ink:
				case PrtMarkerSuppliesTypeTC.inkCartridge:
				case PrtMarkerSuppliesTypeTC.inkRibbon:
				case PrtMarkerSuppliesTypeTC.tonerCartridge:
					return PrtMarkerSuppliesClassTC.supplyThatIsConsumed;

				case PrtMarkerSuppliesTypeTC.opc:
				case PrtMarkerSuppliesTypeTC.developer:
				case PrtMarkerSuppliesTypeTC.fuser:
				case PrtMarkerSuppliesTypeTC.staples:
					return PrtMarkerSuppliesClassTC.supplyThatIsConsumed;

				case PrtMarkerSuppliesTypeTC.wasteToner:
				case PrtMarkerSuppliesTypeTC.wasteInk:
				case PrtMarkerSuppliesTypeTC.wasteWax:
				case PrtMarkerSuppliesTypeTC.wasteWater:
				case PrtMarkerSuppliesTypeTC.wastePaper:
					return PrtMarkerSuppliesClassTC.receptacleThatIsFilled;

				default:
				case PrtMarkerSuppliesTypeTC.unknown:
					return PrtMarkerSuppliesClassTC.unknown;
			}
		}

		/// <summary>
		/// Every listed SupplyType has an explicit family. Any value not listed throws, so a new
		/// SupplyType member needs its own case here or CreateBravevoSupply will fail for it.
		/// </summary>
		public static SupplyFamily GetSupplyFamily(SupplyType type)
		{
			switch (type)
			{
				case SupplyType.Other:
					return SupplyFamily.Other;
				case SupplyType.Unknown:
					return SupplyFamily.Unknown;
				case SupplyType.Toner:
					return SupplyFamily.Marker;
				case SupplyType.WasteToner:
					return SupplyFamily.Waste;
				case SupplyType.Ink:
					return SupplyFamily.Marker;
				case SupplyType.InkCartridge:
					return SupplyFamily.Marker;
				case SupplyType.InkRibbon:
					return SupplyFamily.Marker;
				case SupplyType.WasteInk:
					return SupplyFamily.Waste;
				case SupplyType.Opc:
					return SupplyFamily.Opc;
				case SupplyType.Developer:
					return SupplyFamily.Developer;
				case SupplyType.FuserOil:
					return SupplyFamily.Maintenance;
				case SupplyType.SolidWax:
					return SupplyFamily.Marker;
				case SupplyType.RibbonWax:
					return SupplyFamily.Marker;
				case SupplyType.WasteWax:
					return SupplyFamily.Waste;
				case SupplyType.Fuser:
					return SupplyFamily.Maintenance;
				case SupplyType.CoronaWire:
					return SupplyFamily.Maintenance;
				case SupplyType.FuserOilWick:
					return SupplyFamily.Maintenance;
				case SupplyType.CleanerUnit:
					return SupplyFamily.Maintenance;
				case SupplyType.FuserCleaningPad:
					return SupplyFamily.Maintenance;
				case SupplyType.TransferUnit:
					return SupplyFamily.Maintenance;
				case SupplyType.TonerCartridge:
					return SupplyFamily.Marker;
				case SupplyType.FuserOiler:
					return SupplyFamily.Maintenance;
				case SupplyType.Water:
					return SupplyFamily.Other;
				case SupplyType.WasteWater:
					return SupplyFamily.Waste;
				case SupplyType.GlueWaterAdditive:
					return SupplyFamily.Other;
				case SupplyType.WastePaper:
					return SupplyFamily.Waste;
				case SupplyType.BindingSupply:
					return SupplyFamily.Other;
				case SupplyType.BandingSupply:
					return SupplyFamily.Other;
				case SupplyType.StitchingWire:
					return SupplyFamily.Other;
				case SupplyType.ShrinkWrap:
					return SupplyFamily.Other;
				case SupplyType.PaperWrap:
					return SupplyFamily.Other;
				case SupplyType.Staples:
					return SupplyFamily.Other;
				case SupplyType.Inserts:
					return SupplyFamily.Other;
				case SupplyType.Covers:
					return SupplyFamily.Other;
				case SupplyType.InkBottle:
					return SupplyFamily.Marker;
				case SupplyType.InkPrinthead:
					return SupplyFamily.Marker;
				case SupplyType.Photoconductor:
					return SupplyFamily.Opc;
				case SupplyType.TransferModule:
					return SupplyFamily.Maintenance;
				case SupplyType.WasteTonerBox:
					return SupplyFamily.Waste;
				case SupplyType.HolepunchBox:
					return SupplyFamily.Waste;
				default:
					throw new ArgumentOutOfRangeException(nameof(type), type, null);
			}
		}

		#endregion
	}
}
