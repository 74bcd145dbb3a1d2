using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using AgentAndBackendCommons.Shared.Supplies;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo.Helpers;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.KonicaMinolta.Supplies.Qms;
using Renvolia.Networking.Snmp.MIB;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.KonicaMinolta.Custom
{
	/// <summary>
	/// Combines the standard Printer MIB supply rows with the vendor consumable table into one list
	/// of detected supplies.
	/// </summary>
	public static class KonicaSuppliesHelpers
	{
		/// <summary>
		/// Both input lists are changed. Index mode removes matched entries from qmsSupplies, and
		/// the fallback removes them from prtSupplies. Pass copies if the caller still needs the
		/// originals.
		/// </summary>
		public static List<DetectedSupply> MergePrintMibAndQmsSupplies(List<PrintMibSupply> prtSupplies, List<QmsConsumableMerged> qmsSupplies, bool shouldReverseWasteLevel)
		{
			List<DetectedSupply> result = new List<DetectedSupply>();

			// One qms entry whose PrintMibSupplyIndex exists among prtSupplies is enough to switch
			// every row to index matching.
			bool anyMatched = false;
			foreach(QmsConsumableMerged qmsSupply in qmsSupplies)
			{
				// se connaÃ®t l'index
				if(qmsSupply.PrintMibSupplyIndex.HasValue && prtSupplies.FirstOrDefault(x => x.Index == qmsSupply.PrintMibSupplyIndex) != null)
				{
					anyMatched = true;
				}
			}

			// Index mode returns exactly one result per prtSupply and drops qms entries with no
			// matching index. The fallback never adds prtSupplies it leaves unmatched.
			if(anyMatched)
			{
				foreach(PrintMibSupply prtSupply in prtSupplies)
				{
					// This is null when no qms entry carries the index. Remove(null) then does
					// nothing, and the row is converted unchanged.
					QmsConsumableMerged qmsSupply = qmsSupplies.FirstOrDefault(x => x.PrintMibSupplyIndex == prtSupply.Index);
					// Removing the match pairs each qms entry with at most one row, so a second
					// row with the same index takes the next qms entry.
					qmsSupplies.Remove(qmsSupply);

					result.Add(MergePrintMibAndQmsSupply(prtSupply, qmsSupply, shouldReverseWasteLevel));
				}
			}
			else
			{
				// on va faire du mieux possible
				foreach(QmsConsumableMerged qmsSupply in qmsSupplies)
				{
					// Entries without a type are ignored in the fallback.
					if(!qmsSupply.Type.HasValue)
					{
						continue;
					}

					// on trouve le prtMibSuppy correspondant
					if(qmsSupply.Type.Value == QmsConsumableType.Toner && !string.IsNullOrEmpty(qmsSupply.Name))
					{
						PrintMibSupply prtSupply;
						// Only the first character picks the colour, and case matters. "Cyan"
						// gives Cyan, but "cyan" or "Blue" gives no match and adds nothing.
						switch(qmsSupply.Name[0])
						{
							case 'C':
								prtSupply = prtSupplies.FirstOrDefault(x => x.Color == MarkerColor.Cyan);
								break;
							case 'M':
								prtSupply = prtSupplies.FirstOrDefault(x => x.Color == MarkerColor.Magenta);
								break;
							case 'Y':
								prtSupply = prtSupplies.FirstOrDefault(x => x.Color == MarkerColor.Yellow);
								break;
							case 'K':
								prtSupply = prtSupplies.FirstOrDefault(x => x.Color == MarkerColor.Black);
								break;
							default:
								prtSupply = null;
								break;
						}

						// Removing the row lets a later toner with the same letter take the next
						// row of that colour. It also shrinks the list tested by Count, so once
						// toner matches use up every row, later non-toner entries get created. The
						// order of qmsSupplies therefore matters.
						if(prtSupply != null)
						{
							// on merge et on enlÃ¨ve des 2 listes
							prtSupplies.Remove(prtSupply);
							result.Add(MergePrintMibAndQmsSupply(prtSupply, qmsSupply, shouldReverseWasteLevel));
						}
					}
					else
					{
						// on peut avoir un fusible (exemple DI751) qui a le mÃªme type
						if(prtSupplies.Count == 0)
						{
							// on n'arrive pas Ãƒ  retrouver le bon prtSupply, on va en crÃ©er un nouveau
							PrintMibSupply prtSupply = CreateMarkerSupplyFromQmsSupply(qmsSupply, shouldReverseWasteLevel);
							if(prtSupply != null)
							{
								result.Add(prtSupply.CreateBravevoSupply(shouldReverseWasteLevel));
							}
						}
						else
						{
							// Non-toner entries, and toners with an empty name, are skipped while
							// rows remain. The break only fires under a debugger.
							if(Debugger.IsAttached) Debugger.Break();
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Writes the qms level and capacity onto prtSupply in place, then converts it. With a null
		/// qmsSupply the row is converted as read.
		/// </summary>
		public static DetectedSupply MergePrintMibAndQmsSupply(PrintMibSupply prtSupply, QmsConsumableMerged qmsSupply, bool shouldReverseWasteLevel)
		{
			if(qmsSupply != null)
			{
				prtSupply.MaxCapacity = qmsSupply.MaximumLevel;
				prtSupply.Level = qmsSupply.Level;

				// on devrait surcharger SupplyUnit mais ca contredit la spec ietfPrinterSNMPMIBSpecs RFC 3805
				if(qmsSupply.Unit != null && qmsSupply.Unit.IndexOf("pages", StringComparison.OrdinalIgnoreCase) >= 0)
				{
					// Any unit containing "pages" in any case, such as "Pages", becomes sheets.
					// Other units keep the row's own Unit.
					prtSupply.Unit = PrtMarkerSuppliesSupplyUnitTC.sheets;
				}
				else if(Debugger.IsAttached) Debugger.Break();
				// The notes are not copied and only stop an attached debugger.
				if(!string.IsNullOrEmpty(qmsSupply.Note1) && Debugger.IsAttached) Debugger.Break();
				if(!string.IsNullOrEmpty(qmsSupply.Note2) && Debugger.IsAttached) Debugger.Break();
			}

			return prtSupply.CreateBravevoSupply(shouldReverseWasteLevel);
		}

		/// <summary>
		/// Create PrintMibSupply from QmsSupplies if qms are not in printMibSupply table
		/// the main problem is to fill supplyType and Class -> typeof(PrintMibSupplyDescription) and typeof(PrintMibSupplyClass)
		/// </summary>
		/// <param name="qmsSupply"></param>
		/// <param name="shouldReverseWasteLevel"></param>
		/// <returns></returns>
		private static PrintMibSupply CreateMarkerSupplyFromQmsSupply(QmsConsumableMerged qmsSupply, bool shouldReverseWasteLevel)
		{
			if(qmsSupply == null)
			{
				return null;
			}

			// on crÃ©Ã© une marker supply dans le Printmib model sachant qu'on ne connait pas les index
			// on va lÃ©zarder la plupart des champs
			// le but est d'avoir un min
			PrintMibSupply prtSupply = new PrintMibSupply
									   {
			                                   Index = qmsSupply.Index, // index de qms
									           Description = qmsSupply.Name,
									           Level = qmsSupply.Level,
									           MaxCapacity = qmsSupply.MaximumLevel,
									           Alerts = new List<PrintMib.PrtAlert>(),

									           // on lÃ©zarde ces infos puisqu'elles seront recalculÃ©es Ã  l'arrache Ãƒ  partir du printing effectif
									           Color = MarkerColor.Unknown,
														   Finish = MarkerFinish.Standard,
														   Role = PrtMarkerColorantRoleTC.other,
														   Tonality = null
									   };

			// The merge above filters out a null Type. Toner reaches this switch only when its
			// name is empty.
			switch(qmsSupply.Type)
			{
				case null:
					prtSupply.SupplyClass = default(PrtMarkerSuppliesClassTC);
					prtSupply.SupplyType = default(PrtMarkerSuppliesTypeTC);
					break;
				case QmsConsumableType.Toner:
					prtSupply.SupplyType = PrtMarkerSuppliesTypeTC.tonerCartridge;
					prtSupply.SupplyClass = PrtMarkerSuppliesClassTC.supplyThatIsConsumed;
					break;
				case QmsConsumableType.FuserUnit:
					prtSupply.SupplyType = PrtMarkerSuppliesTypeTC.fuserOiler;
					prtSupply.SupplyClass = PrtMarkerSuppliesClassTC.supplyThatIsConsumed;
					break;
				case QmsConsumableType.FuserCRoller:
					prtSupply.SupplyType = PrtMarkerSuppliesTypeTC.fuserOilWick;
					prtSupply.SupplyClass = PrtMarkerSuppliesClassTC.supplyThatIsConsumed;
					break;
				case QmsConsumableType.FuserOil:
					prtSupply.SupplyType = PrtMarkerSuppliesTypeTC.fuserOil;
					prtSupply.SupplyClass = PrtMarkerSuppliesClassTC.supplyThatIsConsumed;
					break;
				case QmsConsumableType.Opc:
					prtSupply.SupplyType = PrtMarkerSuppliesTypeTC.opc;
					prtSupply.SupplyClass = PrtMarkerSuppliesClassTC.supplyThatIsConsumed;
					break;
				case QmsConsumableType.WasteToner:
					prtSupply.SupplyType = PrtMarkerSuppliesTypeTC.wasteToner;
					prtSupply.SupplyClass = PrtMarkerSuppliesClassTC.receptacleThatIsFilled;
					break;
				case QmsConsumableType.Invalid:
				case QmsConsumableType.InputBin:
				case QmsConsumableType.OutputBin:
				case QmsConsumableType.PmService:
				default:
					if(Debugger.IsAttached) Debugger.Break();
					prtSupply.SupplyClass = PrtMarkerSuppliesClassTC.other;
					prtSupply.SupplyType = PrtMarkerSuppliesTypeTC.other;
					break;
			}
			if(string.IsNullOrEmpty(qmsSupply.Unit))
			{
				prtSupply.Unit = PrtMarkerSuppliesSupplyUnitTC.other;
			}
			else
			{
				// This is an exact match after lower-casing. "Pages" becomes impressions, but
				// "pages/toner" falls to the default.
				switch(qmsSupply.Unit.ToLowerInvariant())
				{
					case "pages":
						prtSupply.Unit = PrtMarkerSuppliesSupplyUnitTC.impressions;
						break;
					case "images":
						prtSupply.Unit = PrtMarkerSuppliesSupplyUnitTC.impressions;
						break;
					case "sheets":
						prtSupply.Unit = PrtMarkerSuppliesSupplyUnitTC.sheets;
						break;
					default:
						if(Debugger.IsAttached) Debugger.Break();
						prtSupply.Unit = PrtMarkerSuppliesSupplyUnitTC.unknown;
						break;
				}
			}
			return prtSupply;
		}
	}
}
