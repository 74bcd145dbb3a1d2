/*
 * Converts printer MIB input and output tray rows (PrtInput, PrtOutput) into the shared InputTray
 * and OutputTray models. Each row's fields are copied directly, and enum-typed fields pass through
 * the Convert methods below. Those methods return an Unknown member for null or unmapped values,
 * except ConvertStatus, which returns null. The MIB sentinel values -3, -2 and -1 for current
 * level or remaining capacity become a null level plus a LevelStatus, and a negative MaxCapacity
 * becomes null.
 */
using System.Collections.Generic;
using AgentAndBackendCommons.Shared.Enums;
using AgentAndBackendCommons.Shared.Trays;
using Renvolia.Monitoring.ExpertSystem.Models.PrintMib;
using Renvolia.Networking.Snmp.MIB;

namespace Renvolia.Monitoring.ExpertSystem.Models.Bravevo.Helpers
{
	public static class BravevoTraysHelpers
	{
		/// <summary>
		/// Null and empty input both give an empty list, never null.
		/// </summary>
		public static List<InputTray> ConvertPrtInputToInputTray(List<PrtInput> prtInputs)
		{
			if (prtInputs == null || prtInputs.Count == 0)
			{
				return new List<InputTray>(0);
			}

			var inputTrays = new List<InputTray>(prtInputs.Count);
			foreach (var input in prtInputs)
			{
				var inputTray = new InputTray()
				                {
								Index = input.Index,
				                CapacityUnit = ConvertPrtCapacityUnitTc(input.CapacityUnit),
					            Description = input.Description,
					            DimUnit = ConvertDimUnit(input.DimUnit),
					            MediaColor = input.MediaColor,
					            MediaDimFeedDirChosen = input.MediaDimFeedDirChosen,
					            MediaDimFeedDirDeclared = input.MediaDimFeedDirDeclared,
					            MediaDimXFeedDirChosen = input.MediaDimXFeedDirChosen,
					            MediaDimXFeedDirDeclared = input.MediaDimXFeedDirDeclared,
					            MediaFormParts = input.MediaFormParts,
					            MediaLoadTimeout = input.MediaLoadTimeout,
					            MediaName = input.MediaName,
					            MediaType = input.MediaType,
					            MediaWeight = input.MediaWeight,
					            Model = input.Model,
					            Name = input.Name,
					            NextIndex = input.NextIndex,
					            Security = ConvertPresentOnOff(input.Security),
					            SerialNumber = input.SerialNumber,
					            Status = ConvertStatus(input.Status),
					            Type = ConvertInputType(input.Type),
					            VendorName = input.VendorName,
					            Version = input.Version
				                };

				// In the Printer MIB, -3 means at least one unit remains, so the level is Ok
				// though unmeasured. -2 (unknown), -1 (other) and null give Unknown. For example,
				// -3 gives (null, Ok), -1 gives (null, Unknown), and 250 gives (250, Ok). Any
				// other negative value falls to default and is copied with Ok.
				switch (input.CurrentLevel)
				{
					case -3:
					{ 
						inputTray.CurrentLevel = null;
						inputTray.LevelStatus = TrayLevelStatus.Ok;
						break;
					}
					case null:
					case -2:
					case -1:
					{
						inputTray.CurrentLevel = null;
						inputTray.LevelStatus = TrayLevelStatus.Unknown;
						break;
					}
					default:
						inputTray.CurrentLevel = input.CurrentLevel;
						inputTray.LevelStatus = TrayLevelStatus.Ok;
						break;
				}
				
				// Negative sentinels such as -2 become null. A null MaxCapacity fails the lifted
				// comparison and is copied as null; 500 stays 500.
				if (input.MaxCapacity < 0)
				{
					inputTray.MaxCapacity = null;
				}
				else
				{
					inputTray.MaxCapacity = input.MaxCapacity;
				}
				inputTrays.Add(inputTray);
			}

			return inputTrays;
		}

		public static List<OutputTray> ConvertPrtOutputToOutputTray(List<PrtOutput> prtOutputs)
		{
			if (prtOutputs == null || prtOutputs.Count == 0)
			{
				return new List<OutputTray>(0);
			}

			var outputTrays = new List<OutputTray>(prtOutputs.Count);
			foreach (var output in prtOutputs)
			{
				var outputTray = new OutputTray()
				                 {
								 Index = output.Index,
					             CapacityUnit = ConvertPrtCapacityUnitTc(output.CapacityUnit),
					             Description = output.Description,
					             DimUnit = ConvertDimUnit(output.DimUnit),
					             Model = output.Model,
					             Name = output.Name,
					             Security = ConvertPresentOnOff(output.Security),
					             SerialNumber = output.SerialNumber,
					             Status = ConvertStatus(output.Status),
					             VendorName = output.VendorName,
					             Version = output.Version,
					             Type = ConvertOutputType(output.Type),
					             MaxDimFeedDir = output.MaxDimFeedDir,
					             MaxDimXFeedDir = output.MaxDimXFeedDir,
					             MinDimFeedDir = output.MinDimFeedDir,
					             MinDimXFeedDir = output.MinDimXFeedDir,
					             StackingOrder = ConvertStackingOrder(output.StackingOrder),
					             PageDeliveryOrientation =
						             ConvertPageDeliveryOrientation(output.PageDeliveryOrientation),
					             Bursting = ConvertPresentOnOff(output.Bursting),
					             Decollating = ConvertPresentOnOff(output.Decollating),
					             PageCollated = ConvertPresentOnOff(output.PageCollated),
					             OffsetStacking = ConvertPresentOnOff(output.OffsetStacking)
				                 };

				// Same sentinel handling as the input level: -3 gives (null, Ok), null, -2 and -1
				// give (null, Unknown), and other values are copied with Ok.
				switch (output.RemainingCapacity)
				{
					case -3:
					{ 
						outputTray.RemainingCapacity = null;
						outputTray.LevelStatus = TrayLevelStatus.Ok;
						break;
					}
					case null:
					case -2:
					case -1:
					{
						outputTray.RemainingCapacity = null;
						outputTray.LevelStatus = TrayLevelStatus.Unknown;
						break;
					}
					default:
						outputTray.RemainingCapacity = output.RemainingCapacity;
						outputTray.LevelStatus = TrayLevelStatus.Ok;
						break;
				}
				
				// Negative maximum capacities become null; null and non-negative values are copied
				// unchanged.
				if (output.MaxCapacity < 0)
				{
					outputTray.MaxCapacity = null;
				}
				else
				{
					outputTray.MaxCapacity = output.MaxCapacity;
				}

				outputTrays.Add(outputTray);
			}

			return outputTrays;
		}

		/// <summary>
		/// Maps each MIB capacity unit to the member of the same name; a null or unlisted numeric
		/// value such as a cast 99 gives Unknown.
		/// </summary>
		public static PrtCapacityUnitTc ConvertPrtCapacityUnitTc(PrtCapacityUnitTC? capacity)
		{
			if(!capacity.HasValue)
				return PrtCapacityUnitTc.Unknown;

			switch (capacity)
			{
				case PrtCapacityUnitTC.other:
					return PrtCapacityUnitTc.Other;
				case PrtCapacityUnitTC.sheets:
					return PrtCapacityUnitTc.Sheets;
				case PrtCapacityUnitTC.feet:
					return PrtCapacityUnitTc.Feet;
				case PrtCapacityUnitTC.meters:
					return PrtCapacityUnitTc.Meters;
				case PrtCapacityUnitTC.items:
					return PrtCapacityUnitTc.Items;
				case PrtCapacityUnitTC.percent:
					return PrtCapacityUnitTc.Percent;
				case PrtCapacityUnitTC.tenThousandthsOfInches:
					return PrtCapacityUnitTc.TenThousandthsOfInches;
				case PrtCapacityUnitTC.micrometers:
					return PrtCapacityUnitTc.Micrometers;
				default:
					return PrtCapacityUnitTc.Unknown;
			}
		}

		/// <summary>
		/// Both "other" and a null value map to Unknown, and notPresent maps to Off. The result
		/// therefore cannot tell an absent feature from one that is switched off.
		/// </summary>
		public static IsPresent ConvertPresentOnOff(PresentOnOff? present)
		{
			if(!present.HasValue)
				return IsPresent.Unknown;

			switch (present)
			{
				case PresentOnOff.other:
					return IsPresent.Unknown;
				case PresentOnOff.on:
					return IsPresent.On;
				case PresentOnOff.off:
					return IsPresent.Off;
				case PresentOnOff.notPresent:
					return IsPresent.Off;
				default:
					return IsPresent.Unknown;
			}
		}

		/// <summary>
		/// Only the two MIB media units are mapped; any other value gives Unknown.
		/// </summary>
		public static PrtMediaUnitTc ConvertDimUnit(PrtMediaUnitTC? dimUnit)
		{
			if(!dimUnit.HasValue)
				return PrtMediaUnitTc.Unknown;

			switch (dimUnit)
			{
				case PrtMediaUnitTC.tenThousandthsOfInches:
					return PrtMediaUnitTc.TenThousandthsOfInches;
				case PrtMediaUnitTC.micrometers:
					return PrtMediaUnitTc.Micrometers;
				default:
					return PrtMediaUnitTc.Unknown;
			}
		}

		/// <summary>
		/// Unlike the enum converters, a null status gives null. Otherwise the wrapped raw value is
		/// passed unchanged to the shared status type, so no bits are reinterpreted.
		/// </summary>
		public static PrtSubUnitStatusTc? ConvertStatus(PrtSubUnitStatusTC? status)
		{
			if (!status.HasValue)
				return null;

			return new PrtSubUnitStatusTc(status.Value.Value);
		}

		/// <summary>
		/// Maps MIB input tray types by name; unlisted values give Unknown.
		/// </summary>
		public static PrtInputTypeTc ConvertInputType(PrtInputTypeTC? inputType)
		{
			if (!inputType.HasValue)
				return PrtInputTypeTc.Unknown;

			switch (inputType)
			{
				case PrtInputTypeTC.other:
					return PrtInputTypeTc.Other;
				case PrtInputTypeTC.sheetFeedAutoRemovableTray:
					return PrtInputTypeTc.SheetFeedAutoRemovableTray;
				case PrtInputTypeTC.sheetFeedAutoNonRemovableTray:
					return PrtInputTypeTc.SheetFeedAutoNonRemovableTray;
				case PrtInputTypeTC.sheetFeedManual:
					return PrtInputTypeTc.SheetFeedManual;
				case PrtInputTypeTC.continuousRoll:
					return PrtInputTypeTc.ContinuousRoll;
				case PrtInputTypeTC.continuousFanFold:
					return PrtInputTypeTc.ContinuousFanFold;
				default:
					return PrtInputTypeTc.Unknown;
			}
		}

		/// <summary>
		/// Maps MIB output bin types by name; unlisted values give Unknown.
		/// </summary>
		public static PrtOutputTypeTc ConvertOutputType(PrtOutputTypeTC? outputType)
		{
			if (!outputType.HasValue)
				return PrtOutputTypeTc.Unknown;

			switch (outputType)
			{
				case PrtOutputTypeTC.other:
					return PrtOutputTypeTc.Other;
				case PrtOutputTypeTC.removableBin:
					return PrtOutputTypeTc.RemovableBin;
				case PrtOutputTypeTC.unRemovableBin:
					return PrtOutputTypeTc.UnRemovableBin;
				case PrtOutputTypeTC.continuousRollDevice:
					return PrtOutputTypeTc.ContinuousRollDevice;
				case PrtOutputTypeTC.mailBox:
					return PrtOutputTypeTc.MailBox;
				case PrtOutputTypeTC.continuousFanFold:
					return PrtOutputTypeTc.ContinuousFanFold;
				default:
					return PrtOutputTypeTc.Unknown;
			}
		}

		/// <summary>
		/// Both null and the MIB "unknown" value give Unknown, as does any unlisted value.
		/// </summary>
		public static PrtOutputStackingOrderTc ConvertStackingOrder(Monitoring.Common.PrtOutputStackingOrderTC? stackingOrder)
		{
			if(stackingOrder == null)
				return PrtOutputStackingOrderTc.Unknown;

			switch (stackingOrder)
			{
				case Monitoring.Common.PrtOutputStackingOrderTC.unknown:
					return PrtOutputStackingOrderTc.Unknown;
				case Monitoring.Common.PrtOutputStackingOrderTC.firstToLast:
					return PrtOutputStackingOrderTc.FirstToLast;
				case Monitoring.Common.PrtOutputStackingOrderTC.lastToFirst:
					return PrtOutputStackingOrderTc.LastToFirst;
				default:
					return PrtOutputStackingOrderTc.Unknown;
			}
		}

		/// <summary>
		/// Null, "unknown" and unlisted orientations all give Unknown; only faceUp and faceDown are
		/// kept.
		/// </summary>
		public static PrtOutputPageDeliveryOrientationTc ConvertPageDeliveryOrientation(
			Monitoring.Common.PrtOutputPageDeliveryOrientationTC? pageDeliveryOrientation)
		{
			if(pageDeliveryOrientation == null)
				return PrtOutputPageDeliveryOrientationTc.Unknown;

			switch (pageDeliveryOrientation)
			{
				case Monitoring.Common.PrtOutputPageDeliveryOrientationTC.unknown:
					return PrtOutputPageDeliveryOrientationTc.Unknown;
				case Monitoring.Common.PrtOutputPageDeliveryOrientationTC.faceUp:
					return PrtOutputPageDeliveryOrientationTc.FaceUp;
				case Monitoring.Common.PrtOutputPageDeliveryOrientationTC.faceDown:
					return PrtOutputPageDeliveryOrientationTc.FaceDown;
				default:
					return PrtOutputPageDeliveryOrientationTc.Unknown;
			}
		}
	}
}
