/*
 * Turns Lexmark data read over SNMP into the monitoring model's own types: model name and serial
 * number, paper sizes, counter units, scan function types, supply records and click, sheet and
 * page counters. Every method is static and stateless, so the methods can be called in any order,
 * and several build on each other. ConvertLexmarkSupply uses the supply type, class and unit
 * converters. HandleLexmarkScanCounters uses TryGetPageSize and the scan type converter to build
 * keys for each scan row. HandleLexmarkGeneralCounters works alone on one GeneralCounters snapshot
 * and returns a fresh list, never null.
 */
#pragma warning disable 1591

using Renvolia.Monitoring.Common;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo.Helpers;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Common;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Lexmark.Counters;
using SnmpMIB = Renvolia.Tools.Networking.SNMP.SnmpMIB;
using System;
using System.Collections.Generic;
using AgentAndBackendCommons.Shared.Supplies;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Lexmark.Custom
{

	/// <summary>
	/// Each converter maps unlisted enum values to an Unknown, other or default result instead of
	/// throwing. The only exception is TryConvertLexmarkUnitToBravevoCounterUnit, which reports
	/// them by returning false.
	/// </summary>
	public static class LexmarkHelpers
	{

		/// <summary>
		/// Takes the first non-empty source in this order: the MPS model, then the printer general
		/// name, then the model parsed from the IEEE 1284 peripheral ID string. The result is
		/// lowercased and has any vendor prefix removed. Returns null when both inputs are null or
		/// no source yields text.
		/// </summary>
		public static string GetModelName(LexmarkMpsDevice deviceMpsInfos, LexmarkPrtGenInfos devicePrtGenInfos)
		{
			// Either argument may be null alone, and the checks below handle that case. Only both
			// being null ends the lookup here.
			if (deviceMpsInfos == null && devicePrtGenInfos == null)
			{
				return null;
			}
			string model = null;
			if (deviceMpsInfos != null)
			{
				model = deviceMpsInfos.Model;
			}
			// The PeripheralId parse is only attempted when Name is empty, so a present Name
			// always wins over the parsed ID.
			if (String.IsNullOrEmpty(model))
			{
				if (devicePrtGenInfos != null)
				{
					if (!String.IsNullOrEmpty(devicePrtGenInfos.Name))
					{
						model = devicePrtGenInfos.Name;
					}
					else if (!String.IsNullOrEmpty(devicePrtGenInfos.PeripheralId))
					{
						model = IEEHelpers.GetModel(IEEHelpers.ParseIEEE1284String(devicePrtGenInfos.PeripheralId));
					}
				}
			}
			if (String.IsNullOrEmpty(model))
			{
				return null;
			}
			// Lowercasing happens before the prefix strip, so callers always get lowercase model
			// names whatever the device reports.
			model = model.ToLowerInvariant();
			if (model.StartsWith("lexmark", StringComparison.OrdinalIgnoreCase))
			{
				// Drops the seven prefix letters plus the next character, which is the separator.
				// For example, "Lexmark MS810" becomes "lexmark ms810" and then "ms810".
				model = model.Substring(8);
			}
			return model;
		}

		/// <summary>
		/// Prefers the MPS serial number and falls back to the printer general serial number only
		/// when the MPS one is null or empty. An empty string from either source is returned as
		/// null, not as "".
		/// </summary>
		public static String GetSerialNumber(LexmarkMpsDevice deviceMpsInfos, LexmarkPrtGenInfos devicePrtGenInfos)
		{
			if (deviceMpsInfos == null && devicePrtGenInfos == null)
			{
				return null;
			}
			string serialNumber = null;
			if (deviceMpsInfos != null)
			{
				serialNumber = deviceMpsInfos.SerialNumber;
			}
			if (String.IsNullOrEmpty(serialNumber))
			{
				if (devicePrtGenInfos != null)
				{
					if (!String.IsNullOrEmpty(devicePrtGenInfos.SerialNumber))
					{
						serialNumber = devicePrtGenInfos.SerialNumber;
					}
				}
			}
			if (String.IsNullOrEmpty(serialNumber))
			{
				return null;
			}
			return serialNumber;
		}

		/// <summary>
		/// Maps a Lexmark paper size value to the shared PageSize enum and returns true for every
		/// input. Values with no case here, including new enum members, give PageSize.Unknown, so
		/// callers must check res and not just the return value.
		/// </summary>
		public static Boolean TryGetPageSize(SnmpMIB.LexmarkPaperSizeTC val, out PageSize res)
		{
			switch (val)
			{
				case SnmpMIB.LexmarkPaperSizeTC.Other:
					res = PageSize.Other;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.Letter:
					res = PageSize.Letter;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.Legal:
					res = PageSize.Legal;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.Executive:
					res = PageSize.Executive;
					break;
				// BookOriginal has no PageSize of its own and is reported as Folio.
				case SnmpMIB.LexmarkPaperSizeTC.Folio:
				case SnmpMIB.LexmarkPaperSizeTC.BookOriginal:
					res = PageSize.Folio;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.Statement:
					res = PageSize.Statement;
					break;
				// Tabloid is reported as TabloidExtra and Oficio as GovLegal. These names differ,
				// so check them before changing either side.
				case SnmpMIB.LexmarkPaperSizeTC.Tabloid:
					res = PageSize.TabloidExtra;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.Oficio:
					res = PageSize.GovLegal;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.BusinessCard:
					res = PageSize.IntIndexCard;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IdCard:
					res = PageSize.UsIdCard;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.Card3x5:
					res = PageSize.IndexCard3x5;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.Card4x6:
					res = PageSize.IndexCard4x6;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.Hagaki:
					res = PageSize.Hagaki;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.Envelope7threequarters:
					res = PageSize.Monarch;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.Envelope9:
					res = PageSize.Env9;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.Envelope10:
					res = PageSize.Env10;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.EnvelopeDL:
					res = PageSize.DL;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.EnvelopeOther:
					res = PageSize.Envelopes;
					break;
				// ISO sheet sizes and their ISO envelope twins map to the same PageSize, so the
				// two cannot be told apart after conversion.
				case SnmpMIB.LexmarkPaperSizeTC.IsoA0:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeA0:
					res = PageSize.A0;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoA1:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeA1:
					res = PageSize.A1;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoA2:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeA2:
					res = PageSize.A2;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoA3:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeA3:
					res = PageSize.A3;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoA4:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeA4:
					res = PageSize.A4;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoA5:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeA5:
					res = PageSize.A5;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoA6:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeA6:
					res = PageSize.A6;
					break;
				// The ISO B, ISO envelope B and JIS B sizes all collapse to the JIS-named value.
				// For example, IsoB4, IsoEnvelopeB4 and JisB4 all give B4JIS.
				case SnmpMIB.LexmarkPaperSizeTC.IsoB0:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeB0:
				case SnmpMIB.LexmarkPaperSizeTC.JisB0:
					res = PageSize.B0JIS;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoB1:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeB1:
				case SnmpMIB.LexmarkPaperSizeTC.JisB1:
					res = PageSize.B1JIS;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoB2:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeB2:
				case SnmpMIB.LexmarkPaperSizeTC.JisB2:
					res = PageSize.B2JIS;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoB3:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeB3:
				case SnmpMIB.LexmarkPaperSizeTC.JisB3:
					res = PageSize.B3JIS;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoB4:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeB4:
				case SnmpMIB.LexmarkPaperSizeTC.JisB4:
					res = PageSize.B4JIS;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoB5:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeB5:
				case SnmpMIB.LexmarkPaperSizeTC.JisB5:
					res = PageSize.B5JIS;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoB6:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeB6:
				case SnmpMIB.LexmarkPaperSizeTC.JisB6:
					res = PageSize.B6JIS;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoC0:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeC0:
					res = PageSize.C0;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoC1:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeC1:
					res = PageSize.C1;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoC2:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeC2:
					res = PageSize.C2;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoC3:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeC3:
					res = PageSize.C3;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoC4:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeC4:
					res = PageSize.C4;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoC5:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeC5:
					res = PageSize.C5;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoC6:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeC6:
					res = PageSize.C6;
					break;
				default:
					res = PageSize.Unknown;
					break;
			}
			return true;
		}

		/// <summary>
		/// Returns false, with res set to Unknown, only for integers that are not defined in
		/// LexmarkPaperSizeTC. A defined value with no mapping still returns true with Unknown.
		/// </summary>
		public static Boolean TryGetPageSize(Int32 val, out PageSize res)
		{
			// res is set before the range check so that a false return still leaves a defined out
			// value.
			res = PageSize.Unknown;
			// Rejects raw integers with no named member in the Lexmark enum. For example, a value
			// read from the device that is outside the MIB's list takes this path.
			if (!Enum.IsDefined(typeof(SnmpMIB.LexmarkPaperSizeTC), val))
			{
				return false;
			}
			// The cases give the same mapping as the enum overload above, only listed in a
			// different order. A change to one overload's table needs the same change in the
			// other.
			switch ((SnmpMIB.LexmarkPaperSizeTC)val)
			{
				case SnmpMIB.LexmarkPaperSizeTC.Other:
					res = PageSize.Other;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.Letter:
					res = PageSize.Letter;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.Legal:
					res = PageSize.Legal;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.Executive:
					res = PageSize.Executive;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.Folio:
					res = PageSize.Folio;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.Statement:
					res = PageSize.Statement;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.Oficio:
					res = PageSize.GovLegal;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.Tabloid:
					res = PageSize.TabloidExtra;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.BusinessCard:
					res = PageSize.IntIndexCard;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IdCard:
					res = PageSize.UsIdCard;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.Card3x5:
					res = PageSize.IndexCard3x5;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.Card4x6:
					res = PageSize.IndexCard4x6;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.BookOriginal:
					res = PageSize.Folio;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.Hagaki:
					res = PageSize.Hagaki;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.Envelope7threequarters:
					res = PageSize.Monarch;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.Envelope9:
					res = PageSize.Env9;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.Envelope10:
					res = PageSize.Env10;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.EnvelopeDL:
					res = PageSize.DL;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.EnvelopeOther:
					res = PageSize.Envelopes;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoA0:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeA0:
					res = PageSize.A0;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoA1:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeA1:
					res = PageSize.A1;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoA2:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeA2:
					res = PageSize.A2;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoA3:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeA3:
					res = PageSize.A3;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoA4:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeA4:
					res = PageSize.A4;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoA5:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeA5:
					res = PageSize.A5;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoA6:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeA6:
					res = PageSize.A6;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoB0:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeB0:
				case SnmpMIB.LexmarkPaperSizeTC.JisB0:
					res = PageSize.B0JIS;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoB1:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeB1:
				case SnmpMIB.LexmarkPaperSizeTC.JisB1:
					res = PageSize.B1JIS;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoB2:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeB2:
				case SnmpMIB.LexmarkPaperSizeTC.JisB2:
					res = PageSize.B2JIS;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoB3:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeB3:
				case SnmpMIB.LexmarkPaperSizeTC.JisB3:
					res = PageSize.B3JIS;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoB4:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeB4:
				case SnmpMIB.LexmarkPaperSizeTC.JisB4:
					res = PageSize.B4JIS;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoB5:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeB5:
				case SnmpMIB.LexmarkPaperSizeTC.JisB5:
					res = PageSize.B5JIS;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoB6:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeB6:
				case SnmpMIB.LexmarkPaperSizeTC.JisB6:
					res = PageSize.B6JIS;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoC0:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeC0:
					res = PageSize.C0;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoC1:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeC1:
					res = PageSize.C1;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoC2:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeC2:
					res = PageSize.C2;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoC3:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeC3:
					res = PageSize.C3;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoC4:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeC4:
					res = PageSize.C4;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoC5:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeC5:
					res = PageSize.C5;
					break;
				case SnmpMIB.LexmarkPaperSizeTC.IsoC6:
				case SnmpMIB.LexmarkPaperSizeTC.IsoEnvelopeC6:
					res = PageSize.C6;
					break;
				default:
					res = PageSize.Unknown;
					break;
			}
			return true;
		}

		/// <summary>
		/// Only the Sides unit (as page) and the Sheets unit (as sheet) convert. Every other unit
		/// returns false, with the out value left at click, so callers must test the result before
		/// using it.
		/// </summary>
		public static Boolean TryConvertLexmarkUnitToBravevoCounterUnit(SnmpMIB.LexmarkUnitsTC counterUnit, out CounterUnit bravevoCounterUnit)
		{
			bravevoCounterUnit = CounterUnit.click;
			switch (counterUnit)
			{
				case SnmpMIB.LexmarkUnitsTC.Sides:
					bravevoCounterUnit = CounterUnit.page;
					return true;
				case SnmpMIB.LexmarkUnitsTC.Sheets:
					bravevoCounterUnit = CounterUnit.sheet;
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Maps the scan job kind to a function type. Copy counts as copyAndPrint and Fax as
		/// faxOut. Any other kind, including new ones, becomes other.
		/// </summary>
		public static FunctionType ConvertLexmarkScanTypeToBravevoFunctionType(SnmpMIB.LexmarkBaseScanCountType lexmarkScanType)
		{
			switch (lexmarkScanType)
			{
				case SnmpMIB.LexmarkBaseScanCountType.Copy:
					return FunctionType.copyAndPrint;
				case SnmpMIB.LexmarkBaseScanCountType.Fax:
					return FunctionType.faxOut;
				case SnmpMIB.LexmarkBaseScanCountType.ScanToEmail:
					return FunctionType.scanToMail;
				case SnmpMIB.LexmarkBaseScanCountType.ScanToNet:
					return FunctionType.scanSent;
				case SnmpMIB.LexmarkBaseScanCountType.ScanToLocalHost:
					return FunctionType.scanToHDD;
				case SnmpMIB.LexmarkBaseScanCountType.ScanToUsb:
					return FunctionType.scanToUsb;
				case SnmpMIB.LexmarkBaseScanCountType.ScanToFtp:
					return FunctionType.scanToFtp;
				default:
					return FunctionType.other;
			}
		}

		/// <summary>
		/// Builds a detected supply from an MPS statistics row, or returns null for a null row. A
		/// missing level or capacity becomes 0, so a supply with no data reads as 0 of 0. Kind,
		/// Type and Unit are only set when the row carries them, and otherwise keep the
		/// DetectedSupply defaults.
		/// </summary>
		public static DetectedSupply ConvertLexmarkSupply(LexmarkMpsSuppliesStats lexmarkMpsSupplies)
		{
			if (lexmarkMpsSupplies == null)
			{
				return null;
			}
			DetectedSupply supply = new DetectedSupply()
			{
				Index = lexmarkMpsSupplies.Index,
				SerialNumber = lexmarkMpsSupplies.SerialNumber,
				Description = lexmarkMpsSupplies.Description,
				Model = lexmarkMpsSupplies.PartNumber,
				Level = lexmarkMpsSupplies.CurrentLevel ?? 0,
				MaxCapacity = lexmarkMpsSupplies.Capacity ?? 0
			};
			if (!String.IsNullOrEmpty(lexmarkMpsSupplies.ColorantValue))
			{
				// The colorant name is lowercased before the lookup, so the keys in ColorNames
				// must be lowercase for a match. A name with no entry falls back to Unknown colour
				// with Standard finish.
				bool colorFound = BravevoSuppliesHelpers.ColorNames.TryGetValue(lexmarkMpsSupplies.ColorantValue.ToLowerInvariant(), out (MarkerColor Color, MarkerFinish Finish) color);
				if (colorFound)
				{
					supply.Color = color.Color;
					supply.Finish = color.Finish;
				}
				else
				{
					supply.Color = MarkerColor.Unknown;
					supply.Finish = MarkerFinish.Standard;
				}
			}
			else
			{
				supply.Color = MarkerColor.Unknown;
				supply.Finish = MarkerFinish.Standard;
			}
			// Class, Type and CapacityUnit go through the converters further down, each of which
			// turns unlisted values into Unknown.
			if (lexmarkMpsSupplies.Class.HasValue)
			{
				supply.Kind = ConvertLexmarkSupplyClassToBravevoSupplyKind(lexmarkMpsSupplies.Class.Value);
			}
			if (lexmarkMpsSupplies.Type.HasValue)
			{
				supply.Type = ConvertLexmarkSupplyTypeToBravevoSupplyType(lexmarkMpsSupplies.Type.Value);
			}
			if (lexmarkMpsSupplies.CapacityUnit.HasValue)
			{
				supply.Unit = ConvertLexmarkSupplyUnitToBravevoSupplyUnit(lexmarkMpsSupplies.CapacityUnit.Value);
			}
			return supply;
		}

		/// <summary>
		/// Builds a lighter supply record from an inventory row: only Index, Description, colour,
		/// possibly Finish, and Type are filled. Level, capacity, kind, unit and serial number stay
		/// at their defaults.
		/// </summary>
		public static DetectedSupply ConvertLexmarkSupply(LexmarkMpsSuppliesInventory lexmarkMpsSupplies)
		{
			if (lexmarkMpsSupplies == null)
			{
				return null;
			}
			DetectedSupply supply = new DetectedSupply()
			{
				Index = lexmarkMpsSupplies.Index,
				Description = lexmarkMpsSupplies.Description,
			};
			if (!String.IsNullOrEmpty(lexmarkMpsSupplies.ColorantValue))
			{
				bool colorFound = BravevoSuppliesHelpers.ColorNames.TryGetValue(lexmarkMpsSupplies.ColorantValue.ToLowerInvariant(), out (MarkerColor Color, MarkerFinish Finish) color);
				if (colorFound)
				{
					supply.Color = color.Color;
					supply.Finish = color.Finish;
				}
				else
				{
					// Unlike the statistics overload, Finish is not forced to Standard here when
					// the colour is unknown, so it keeps whatever default DetectedSupply gives it.
					supply.Color = MarkerColor.Unknown;
				}
			}
			else
			{
				supply.Color = MarkerColor.Unknown;
			}
			// finish is not provided in LexmarkMpsSuppliesInventory
			if (lexmarkMpsSupplies.Type.HasValue)
			{
				supply.Type = ConvertLexmarkSupplyTypeToBravevoSupplyType(lexmarkMpsSupplies.Type.Value);
			}
			return supply;
		}

		/// <summary>
		/// None and Unknown both become SupplyType.Unknown, as does any value not listed. The
		/// remaining cases map one to one.
		/// </summary>
		public static SupplyType ConvertLexmarkSupplyTypeToBravevoSupplyType(SnmpMIB.LexmarkSupplyTypeTC supplyType)
		{
			switch (supplyType)
			{
				case SnmpMIB.LexmarkSupplyTypeTC.None:
				case SnmpMIB.LexmarkSupplyTypeTC.Unknown:
					return SupplyType.Unknown;
				case SnmpMIB.LexmarkSupplyTypeTC.Other:
					return SupplyType.Other;
				case SnmpMIB.LexmarkSupplyTypeTC.InkCartridge:
					return SupplyType.InkCartridge;
				case SnmpMIB.LexmarkSupplyTypeTC.InkBottle:
					return SupplyType.InkBottle;
				case SnmpMIB.LexmarkSupplyTypeTC.InkPrinthead:
					return SupplyType.InkPrinthead;
				case SnmpMIB.LexmarkSupplyTypeTC.Toner:
					return SupplyType.Toner;
				case SnmpMIB.LexmarkSupplyTypeTC.Photoconductor:
					return SupplyType.Photoconductor;
				case SnmpMIB.LexmarkSupplyTypeTC.TransferModule:
					return SupplyType.TransferModule;
				case SnmpMIB.LexmarkSupplyTypeTC.Fuser:
					return SupplyType.Fuser;
				case SnmpMIB.LexmarkSupplyTypeTC.WastetonerBox:
					return SupplyType.WasteTonerBox;
				case SnmpMIB.LexmarkSupplyTypeTC.Staples:
					return SupplyType.Staples;
				case SnmpMIB.LexmarkSupplyTypeTC.HolepunchBox:
					return SupplyType.HolepunchBox;
				default:
					return SupplyType.Unknown;
			}
		}

		/// <summary>
		/// A class that is neither Consumed nor Filled, including None, is reported as
		/// SupplyKind.Unknown.
		/// </summary>
		public static SupplyKind ConvertLexmarkSupplyClassToBravevoSupplyKind(SnmpMIB.LexmarkSupplyClass supplyClass)
		{
			switch (supplyClass)
			{
				case SnmpMIB.LexmarkSupplyClass.None:
					return SupplyKind.Unknown;
				case SnmpMIB.LexmarkSupplyClass.Consumed:
					return SupplyKind.Consumed;
				case SnmpMIB.LexmarkSupplyClass.Filled:
					return SupplyKind.Filled;
				default:
					return SupplyKind.Unknown;
			}
		}

		/// <summary>
		/// Each listed unit maps to the SupplyUnit of the same meaning, with Item becoming the
		/// plural Items. Values with no case here become Unknown.
		/// </summary>
		public static SupplyUnit ConvertLexmarkSupplyUnitToBravevoSupplyUnit(SnmpMIB.LexmarkUnitsTC supplyUnit)
		{
			switch (supplyUnit)
			{
				case SnmpMIB.LexmarkUnitsTC.Unknown:
					return SupplyUnit.Unknown;
				case SnmpMIB.LexmarkUnitsTC.Other:
					return SupplyUnit.Other;
				case SnmpMIB.LexmarkUnitsTC.Item:
					return SupplyUnit.Items;
				case SnmpMIB.LexmarkUnitsTC.Sides:
					return SupplyUnit.Sides;
				case SnmpMIB.LexmarkUnitsTC.Sheets:
					return SupplyUnit.Sheets;
				case SnmpMIB.LexmarkUnitsTC.Millimeters:
					return SupplyUnit.Millimeters;
				case SnmpMIB.LexmarkUnitsTC.Centimeters:
					return SupplyUnit.Centimeters;
				case SnmpMIB.LexmarkUnitsTC.Meters:
					return SupplyUnit.Meters;
				case SnmpMIB.LexmarkUnitsTC.Inches:
					return SupplyUnit.Inches;
				case SnmpMIB.LexmarkUnitsTC.Feet:
					return SupplyUnit.Feet;
				case SnmpMIB.LexmarkUnitsTC.Grams:
					return SupplyUnit.Grams;
				case SnmpMIB.LexmarkUnitsTC.Ounces:
					return SupplyUnit.Ounces;
				case SnmpMIB.LexmarkUnitsTC.Nanoseconds:
					return SupplyUnit.Nanoseconds;
				case SnmpMIB.LexmarkUnitsTC.Microseconds:
					return SupplyUnit.Microseconds;
				case SnmpMIB.LexmarkUnitsTC.Milliseconds:
					return SupplyUnit.Milliseconds;
				case SnmpMIB.LexmarkUnitsTC.Seconds:
					return SupplyUnit.Seconds;
				case SnmpMIB.LexmarkUnitsTC.Minutes:
					return SupplyUnit.Minutes;
				case SnmpMIB.LexmarkUnitsTC.Hours:
					return SupplyUnit.Hours;
				case SnmpMIB.LexmarkUnitsTC.Days:
					return SupplyUnit.Days;
				case SnmpMIB.LexmarkUnitsTC.Months:
					return SupplyUnit.Months;
				case SnmpMIB.LexmarkUnitsTC.Years:
					return SupplyUnit.Years;
				default:
					return SupplyUnit.Unknown;
			}
		}

		/// <summary>
		/// Expands one general counter snapshot into total, mono and colour clicks, then copy,
		/// fax-out, fax-in, scan and derived print counters. It returns an empty list for a null
		/// snapshot or when all thirteen source values are missing. Entries are appended in a fixed
		/// order, and some keys can be added more than once.
		/// </summary>
		public static List<Counter> HandleLexmarkGeneralCounters(GeneralCounters genCounters)
		{
			List<Counter> counters = new List<Counter>();

			if (genCounters == null)
			{
				return counters;
			}
			// Only this guard inspects all thirteen fields, so a snapshot with any one value
			// present still produces output below.
			if (!genCounters.Total.HasValue && !genCounters.Mono.HasValue && !genCounters.Color.HasValue
				&& !genCounters.Copy.HasValue && !genCounters.MonoCopy.HasValue && !genCounters.ColorCopy.HasValue
				&& !genCounters.Fax.HasValue && !genCounters.MonoFax.HasValue && !genCounters.ColorFax.HasValue
				&& !genCounters.Scan.HasValue && !genCounters.FlatbedScan.HasValue && !genCounters.SimplexAdfScan.HasValue && !genCounters.DuplexAdfScan.HasValue)
			{
				return counters;
			}

			// totalPrint adds up only the mono and colour clicks that are accepted below. It is
			// later compared with the device Total and used to derive the print counters.
			var totalPrint = 0;

			// Print & children
			if (genCounters.Mono.HasValue)
			{
				// A mono value of zero or less is treated as not reported. Mono is then derived as
				// Total minus Color. For example, Mono 0, Total 500 and Color 120 give mono 380,
				// which is still marked fromDevice.
				if (genCounters.Mono.Value > 0)
				{
					totalPrint += genCounters.Mono.Value;
					counters.Add(Counter.Make(CounterKey.Clicks.Total().InMonochrome(), genCounters.Mono.Value, ValueFiability.fromDevice));
				}
				else
				{
					// compute with Color
					int mono = (genCounters.Total.GetValueOrDefault() - genCounters.Color.GetValueOrDefault());
					// A derived mono of zero or less, such as when Total is missing, adds nothing
					// and emits no mono counter.
					if (mono > 0)
					{
						totalPrint += mono;
						counters.Add(Counter.Make(CounterKey.Clicks.Total().InMonochrome(), mono, ValueFiability.fromDevice));
					}
				}
			}
			if (genCounters.Color.HasValue)
			{
				// A colour value of zero is dropped entirely, so devices reporting Color 0 emit no
				// colour counter.
				if (genCounters.Color.Value > 0)
				{
					totalPrint += genCounters.Color.Value;
					counters.Add(Counter.Make(CounterKey.Clicks.Total().InColor(), genCounters.Color.Value, ValueFiability.fromDevice));
				}
			}

			// Total
			if (totalPrint > 0)
			{
				// The device Total is kept as fromDevice only when it equals the summed parts. For
				// example, mono 380 plus colour 120 gives 500, which matches Total 500. A Total of
				// 510 would instead give a calculated counter of 500.
				if (genCounters.Total.HasValue && genCounters.Total.Value == totalPrint)
				{
					counters.Add(Counter.Make(CounterKey.Clicks.Total(), genCounters.Total.Value, ValueFiability.fromDevice));
				}
				else
				{
					counters.Add(Counter.Make(CounterKey.Clicks.Total(), totalPrint, ValueFiability.calculated));
				}
			}
			else if (genCounters.Total.HasValue)
			{
				counters.Add(Counter.Make(CounterKey.Clicks.Total(), genCounters.Total.Value, ValueFiability.fromDevice));
			}

			// Copy & children
			if (genCounters.Copy.HasValue)
			{
				counters.Add(Counter.Make(CounterKey.Clicks.Copy(), genCounters.Copy.Value, ValueFiability.fromDevice));
			}
			if (genCounters.MonoCopy.HasValue)
			{
				counters.Add(Counter.Make(CounterKey.Clicks.Copy().InMonochrome(), genCounters.MonoCopy.Value, ValueFiability.fromDevice));
			}
			if (genCounters.ColorCopy.HasValue)
			{
				counters.Add(Counter.Make(CounterKey.Clicks.Copy().InColor(), genCounters.ColorCopy.Value, ValueFiability.fromDevice));
			}

			// Fax-out
			if (genCounters.Fax.HasValue)
			{
				counters.Add(Counter.Make(CounterKey.Clicks.FaxOut(), genCounters.Fax.Value, ValueFiability.fromDevice));
			}

			// Fax-in & children
			int totalFaxIn = 0;
			if (genCounters.MonoFax.HasValue)
			{
				totalFaxIn += genCounters.MonoFax.Value;
				counters.Add(Counter.Make(CounterKey.Clicks.FaxIn().InMonochrome(), genCounters.MonoFax.Value, ValueFiability.fromDevice));
			}
			if (genCounters.ColorFax.HasValue)
			{
				totalFaxIn += genCounters.ColorFax.Value;
				counters.Add(Counter.Make(CounterKey.Clicks.FaxIn().InColor(), genCounters.ColorFax.Value, ValueFiability.fromDevice));
			}
			if (totalFaxIn > 0)
			{
				counters.Add(Counter.Make(CounterKey.Clicks.FaxIn(), totalFaxIn, ValueFiability.fromDevice));
			}

			// Scan & children
			// gather total scan
			var totalScan = 0;
			// Duplex ADF scans count twice in the scan total, one for each side, while simplex and
			// flatbed count once. For example, simplex 100, duplex 50 and flatbed 10 give 100 +
			// 100 + 10 = 210.
			if (genCounters.SimplexAdfScan.HasValue)
			{
				totalScan += genCounters.SimplexAdfScan.Value;
				counters.Add(Counter.Make(CounterKey.Clicks.OfType(FunctionType.scanADF).InSimplex(), genCounters.SimplexAdfScan.Value, ValueFiability.fromDevice));
			}
			if (genCounters.DuplexAdfScan.HasValue)
			{
				totalScan += genCounters.DuplexAdfScan.Value * 2;
				counters.Add(Counter.Make(CounterKey.Clicks.OfType(FunctionType.scanADF).InDuplex(), genCounters.DuplexAdfScan.Value, ValueFiability.fromDevice));
			}
			if (genCounters.FlatbedScan.HasValue)
			{
				totalScan += genCounters.FlatbedScan.Value;
				counters.Add(Counter.Make(CounterKey.Clicks.OfType(FunctionType.scanFlatbed), genCounters.FlatbedScan.Value, ValueFiability.fromDevice));
			}
			if (totalScan > 0)
			{
				// As with the print total, the device Scan value is only trusted when it equals
				// the computed 210-style sum. Otherwise the computed sum is sent as calculated.
				if (genCounters.Scan.HasValue && genCounters.Scan.Value == totalScan)
				{
					counters.Add(Counter.Make(CounterKey.Clicks.Scan(), genCounters.Scan.Value, ValueFiability.fromDevice));
				}
				else
				{
					counters.Add(Counter.Make(CounterKey.Clicks.Scan(), totalScan, ValueFiability.calculated));
				}
			}
			else if (genCounters.Scan.HasValue)
			{
				counters.Add(Counter.Make(CounterKey.Clicks.Scan(), genCounters.Scan.Value, ValueFiability.fromDevice));
			}

			// calculate real print
			if (genCounters.Copy.HasValue)
			{
				counters.Add(Counter.Make(CounterKey.Clicks.Print(), (totalPrint - genCounters.Copy.Value), ValueFiability.fromDevice));
			}
			else if (genCounters.MonoCopy.HasValue && genCounters.ColorCopy.HasValue)
			{
				counters.Add(Counter.Make(CounterKey.Clicks.Copy(), genCounters.MonoCopy.Value + genCounters.ColorCopy.Value, ValueFiability.fromDevice));
				counters.Add(Counter.Make(CounterKey.Clicks.Print(), (totalPrint - (genCounters.MonoCopy.Value + genCounters.ColorCopy.Value)), ValueFiability.fromDevice));
			}
			// When ColorCopy exists, colour print is Color minus ColorCopy, using 0 for a missing
			// Color. When Color exists without ColorCopy, nothing is emitted. Mono print, as
			// totalPrint minus MonoCopy, is emitted only when neither colour value exists.
			if (genCounters.Color.HasValue || genCounters.ColorCopy.HasValue)
			{ 
				if (genCounters.ColorCopy.HasValue)
				{
					counters.Add(Counter.Make(CounterKey.Clicks.Print().InColor(), ((genCounters.Color ?? 0) - (genCounters.ColorCopy ?? 0)), ValueFiability.fromDevice));
				}
			}
			else
			{
				counters.Add(Counter.Make(CounterKey.Clicks.Print().InMonochrome(), (totalPrint - (genCounters.MonoCopy ?? 0)), ValueFiability.fromDevice));
			}
			return counters;
		}

		/// <summary>
		/// Totals per-row scan counts by function, duplex mode, paper size and source (ADF or
		/// flatbed) into sheet, page and click counters. It returns an empty list for null or empty
		/// input. Rows with no Type or no Size are skipped entirely, so their sheets and sides
		/// reach no total.
		/// </summary>
		public static List<Counter> HandleLexmarkScanCounters(List<ScanCount> scanCounters)
		{
			List<Counter> counters = new List<Counter>();

			if (scanCounters == null || scanCounters.Count == 0)
			{
				return counters;
			}

			var totalADFSheets = 0;
			var totalADFPages = 0;
			var totalFlatbedSheets = 0;
			var totalFlatbedPages = 0;
			var flatbedSimplexSheets = 0;
			var flatbedSimplexPages = 0;
			var flatbedDuplexSheets = 0;
			var flatbedDuplexPages = 0;
			var adfSimplexSheets = 0;
			var adfSimplexPages = 0;
			var adfDuplexSheets = 0;
			var adfDuplexPages = 0;
			// counterMap sums values per key across rows, because several rows can share a
			// function and differ only in size or duplex mode. It is read once after the loop.
			var counterMap = new Dictionary<CounterKey, Int32>();
			foreach (ScanCount sc in scanCounters)
			{
				if (!sc.Type.HasValue)
				{
					continue;
				}
				if (!sc.Size.HasValue)
				{
					continue;
				}

				var isDuplex = sc.Type.Value.IsDuplex;
				// The boolean result is ignored. An undefined size integer leaves tmpPageSize as
				// Unknown, so those rows still count, just under an Unknown size key.
				TryGetPageSize(sc.Size.Value, out PageSize tmpPageSize);
				var function = ConvertLexmarkScanTypeToBravevoFunctionType(sc.Type.Value.Type);
				CounterKey sheetKey = CounterKey.Sheets.OfType(function);
				CounterKey pageKey = CounterKey.Pages.OfType(function);

				// Each Sides value is added under three keys: the function's page key, that key
				// narrowed to simplex or duplex, and that narrowed key further narrowed to the
				// paper size. For example, 40 duplex A4 copy sides add 40 to each of the three.
				if (sc.Sides.HasValue)
				{
					// allways use pageKey
					if (counterMap.ContainsKey(pageKey))
					{
						counterMap[pageKey] += sc.Sides.Value;
					}
					else
					{
						counterMap.Add(pageKey, sc.Sides.Value);
					}
					CounterKey sPageKey = (isDuplex ? pageKey.InDuplex() : pageKey.InSimplex());
					CounterKey sPageTypeKey = sPageKey.In(tmpPageSize);
					if (counterMap.ContainsKey(sPageKey))
					{
						counterMap[sPageKey] += sc.Sides.Value;
					}
					else
					{
						counterMap.Add(sPageKey, sc.Sides.Value);
					}
					if (counterMap.ContainsKey(sPageTypeKey))
					{
						counterMap[sPageTypeKey] += sc.Sides.Value;
					}
					else
					{
						counterMap.Add(sPageTypeKey, sc.Sides.Value);
					}
				}

				// Sheets follow the same three-level accumulation as sides, but under the sheet
				// keys.
				if (sc.Sheets.HasValue)
				{
					// allways use sheetKey
					if (counterMap.ContainsKey(sheetKey))
					{
						counterMap[sheetKey] += sc.Sheets.Value;
					}
					else
					{
						counterMap.Add(sheetKey, sc.Sheets.Value);
					}
					CounterKey sSheetKey = (isDuplex ? sheetKey.InDuplex() : sheetKey.InSimplex());
					CounterKey sSheetTypeKey = sSheetKey.In(tmpPageSize);
					if (counterMap.ContainsKey(sSheetKey))
					{
						counterMap[sSheetKey] += sc.Sheets.Value;
					}
					else
					{
						counterMap.Add(sSheetKey, sc.Sheets.Value);
					}
					if (counterMap.ContainsKey(sSheetTypeKey))
					{
						counterMap[sSheetTypeKey] += sc.Sheets.Value;
					}
					else
					{
						counterMap.Add(sSheetTypeKey, sc.Sheets.Value);
					}
				}

				// The ADF and flatbed flags are tested independently, so a row flagged as both
				// would be added to both source totals.
				var isADF = sc.Type.Value.FromAutoDocumentFeeder;
				var isFlatbed = sc.Type.Value.FromFlatbed;

				if (isADF)
				{
					if (sc.Sheets.HasValue)
					{
						totalADFSheets += sc.Sheets.Value;
						if (isDuplex)
						{
							adfDuplexSheets += sc.Sheets.Value;
						}
						else
						{
							adfSimplexSheets += sc.Sheets.Value;
						}
					}

					if (sc.Sides.HasValue)
					{
						totalADFPages += sc.Sides.Value;
						if (isDuplex)
						{
							adfDuplexPages += sc.Sides.Value;
						}
						else
						{
							adfSimplexPages += sc.Sides.Value;
						}
					}
				}
				if (isFlatbed)
				{
					if (sc.Sheets.HasValue)
					{
						totalFlatbedSheets += sc.Sheets.Value;
						if (isDuplex)
						{
							flatbedDuplexSheets += sc.Sheets.Value;
						}
						else
						{
							flatbedSimplexSheets += sc.Sheets.Value;
						}
					}
					if (sc.Sides.HasValue)
					{
						totalFlatbedPages += sc.Sides.Value;
						if (isDuplex)
						{
							flatbedDuplexPages += sc.Sides.Value;
						}
						else
						{
							flatbedSimplexPages += sc.Sides.Value;
						}
					}
				}
			}

			// These grand totals add flatbed and ADF counts and are marked calculated. Rows from
			// neither source still count in counterMap but not here.
			if(totalFlatbedSheets > 0 || totalADFSheets > 0)
			{
				counters.Add(Counter.Make(CounterKey.Sheets.Scan(), (totalFlatbedSheets + totalADFSheets), ValueFiability.calculated));
			}
			if (totalFlatbedPages > 0 || totalADFPages > 0)
			{
				counters.Add(Counter.Make(CounterKey.Pages.Scan(), (totalFlatbedPages + totalADFPages), ValueFiability.calculated));
			}

			// Both flags start false and stay false. While false, the loop only emits map entries
			// whose key has no paper size and a duplex mode of both, that is, the plain
			// per-function totals. The flatbed and ADF simplex/duplex blocks below are also
			// skipped.
			var sendTotal = false;
			var sendSimplexDuplex = false;
			foreach (var counter in counterMap)
			{
				if (!sendTotal && counter.Key.PageSize != PageSize.None)
				{
					continue;
				}
				if (!sendSimplexDuplex && counter.Key.Duplex != DuplexMode.both)
				{
					continue;
				}
				// Zero and negative sums are dropped, so a function whose rows all reported 0
				// emits nothing.
				if (counter.Value > 0)
				{
					counters.Add(Counter.Make(counter.Key, counter.Value, ValueFiability.fromDevice));
				}
			}

			// flatbed total
			if (totalFlatbedSheets > 0)
			{
				counters.Add(Counter.Make(CounterKey.Sheets.OfType(FunctionType.scanFlatbed), totalFlatbedSheets, ValueFiability.calculated));
			}
			if (totalFlatbedPages > 0)
			{
				counters.Add(Counter.Make(CounterKey.Pages.OfType(FunctionType.scanFlatbed), totalFlatbedPages, ValueFiability.calculated));
			}
			if (sendSimplexDuplex)
			{
				// flatbed simplex
				if (flatbedSimplexSheets > 0)
				{
					counters.Add(Counter.Make(CounterKey.Sheets.OfType(FunctionType.scanFlatbed).InSimplex(), flatbedSimplexSheets, ValueFiability.calculated));
				}
				if (flatbedSimplexPages > 0)
				{
					counters.Add(Counter.Make(CounterKey.Pages.OfType(FunctionType.scanFlatbed).InSimplex(), flatbedSimplexPages, ValueFiability.calculated));
				}

				// flatbed duplex
				if (flatbedDuplexSheets > 0)
				{
					counters.Add(Counter.Make(CounterKey.Sheets.OfType(FunctionType.scanFlatbed).InDuplex(), flatbedDuplexSheets, ValueFiability.calculated));
				}
				if (flatbedDuplexPages > 0)
				{
					counters.Add(Counter.Make(CounterKey.Pages.OfType(FunctionType.scanFlatbed).InDuplex(), flatbedDuplexPages, ValueFiability.calculated));
				}
			}

			// sheet total
			if (totalADFSheets > 0)
			{
				counters.Add(Counter.Make(CounterKey.Sheets.OfType(FunctionType.scanADF), totalADFSheets, ValueFiability.calculated));
			}
			if (totalADFPages > 0)
			{
				counters.Add(Counter.Make(CounterKey.Pages.OfType(FunctionType.scanADF), totalADFPages, ValueFiability.calculated));
			}


			if (sendSimplexDuplex)
			{
				// sheet simplex
				if (adfSimplexSheets > 0)
				{
					counters.Add(Counter.Make(CounterKey.Sheets.OfType(FunctionType.scanADF).InSimplex(), adfSimplexSheets, ValueFiability.calculated));
				}
				if (adfSimplexPages > 0)
				{
					counters.Add(Counter.Make(CounterKey.Pages.OfType(FunctionType.scanADF).InSimplex(), adfSimplexPages, ValueFiability.calculated));
				}

				// sheet duplex
				if (adfDuplexSheets > 0)
				{
					counters.Add(Counter.Make(CounterKey.Sheets.OfType(FunctionType.scanADF).InDuplex(), adfDuplexSheets, ValueFiability.calculated));
				}
				if (adfDuplexPages > 0)
				{
					counters.Add(Counter.Make(CounterKey.Pages.OfType(FunctionType.scanADF).InDuplex(), adfDuplexPages, ValueFiability.calculated));
				}
			}

			// The scan click count equals the page total sent above, flatbed plus ADF sides, under
			// a Clicks key instead of a Pages key.
			if (totalFlatbedPages > 0 || totalADFPages>0)
			{
				counters.Add(Counter.Make(CounterKey.Clicks.Scan(), (totalFlatbedPages + totalADFPages), ValueFiability.calculated));
			}
			return counters;
		}
	}
}
