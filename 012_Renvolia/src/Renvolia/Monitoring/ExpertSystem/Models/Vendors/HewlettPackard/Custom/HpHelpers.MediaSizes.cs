/*
 * Translates an HP media-size enum value into the shared MediaSize entry the rest of the expert
 * system uses, through one switch in which every branch returns an indexed lookup in
 * CommonHelpers. Most branches index KnownMediaPerSize by a MediaSizeCode, while one branch looks
 * up MediaByName by a string key instead. Many HP values share one target: rotated (R), W and WR
 * variants return the same entry as their base size, and custom, any-size, roll and unknown values
 * return the Unknown entry. The method writes no state, so its result depends only on the argument
 * and what the two CommonHelpers lookups hold.
 */
namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Custom
{
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Common;

	public static partial class HpHelpers
	{
		/// <summary>
		/// Nothing is constructed here: each path returns whatever CommonHelpers holds for the
		/// chosen key, and any value outside the listed cases falls to the default and gets the
		/// Unknown entry. The mapping is many-to-one, so a caller cannot tell from the result which
		/// HP variant came in; for example, eUSLetter, eUSLetterR, eUSLetterW and eUSLetterWR all
		/// yield the NA_LETTER entry.
		/// </summary>
		public static MediaSize ConvertHpMediaSizeToBravevoMediaSize(HpMediaSize hpMediaSize)
		{
			switch (hpMediaSize)
			{
				// eUSExecutive is the one case keyed by name through MediaByName rather than by a
				// MediaSizeCode, so its result depends on an entry existing under that exact
				// string. The rotated eUSExecutiveR further down reaches a Monarch entry through
				// the code NA_MONARCH instead.
				case HpMediaSize.eUSExecutive:
					return CommonHelpers.MediaByName["Monarch"];

				case HpMediaSize.eUSLetter:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_LETTER];
				case HpMediaSize.eUSLegal:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_LEGAL];
				case HpMediaSize.eUSGovernmentLetter:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_GOVT_LETTER];
				case HpMediaSize.eUSGovernmentLegal:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_GOVT_LEGAL];
				// eFolio and eFoolscap share the NA_FOOLSCAP entry, so both report as the same
				// size.
				case HpMediaSize.eFolio:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_FOOLSCAP];
				case HpMediaSize.eFoolscap:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_FOOLSCAP];
				case HpMediaSize.eLedger:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_LEDGER];
				case HpMediaSize.eCSize:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ANSI_C];
				case HpMediaSize.eDSize:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ANSI_D];
				case HpMediaSize.eESize:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ANSI_E];
				// eStatement maps to NA_HALF_LETTER, and so do its variants eStatementR,
				// eStatementW and eStatementWR below.
				case HpMediaSize.eStatement:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_HALF_LETTER];
				case HpMediaSize.eSuperB:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.US_PHOTO_SUPER_B];
				case HpMediaSize.eROC16K:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ROC_16K];

				case HpMediaSize.eJISExecutive:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JIS_EXEC];
				case HpMediaSize.eROC8K:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ROC_8K];

				// Each combined ISO/JIS A size maps to its ISO_A code, from A10 up to A0, and then
				// on to the DIN 2A0 and 4A0 codes.
				case HpMediaSize.eISOandJISA10:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A10];
				case HpMediaSize.eISOandJISA9:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A9];
				case HpMediaSize.eISOandJISA8:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A8];
				case HpMediaSize.eISOandJISA7:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A7];
				case HpMediaSize.eISOandJISA6:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A6];
				case HpMediaSize.eISOandJISA5:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A5];
				case HpMediaSize.eISOandJISA4:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A4];
				case HpMediaSize.eISOandJISA3:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A3];
				case HpMediaSize.eISOandJISA2:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A2];
				case HpMediaSize.eISOandJISA1:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A1];
				case HpMediaSize.eISOandJISA0:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A0];
				case HpMediaSize.eISOandJIS2A0:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.DIN_2A0];
				case HpMediaSize.eISOandJIS4A0:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.DIN_4A0];

				// The PRC 8K and 16K sizes that carry dimensions in their names reuse the ROC_8K
				// and ROC_16K entries, so eROC8K and ePRC8K270X390 give the same result. The
				// 260x368 variant has no named code and uses UNKNOWN_260X368, which is a separate
				// entry from the Unknown one.
				case HpMediaSize.ePRC8K270X390:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ROC_8K];
				case HpMediaSize.ePRC16K195X270:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ROC_16K];
				case HpMediaSize.ePRC8K260X368:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.UNKNOWN_260X368];
				case HpMediaSize.eISORA4:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_RA4];
				case HpMediaSize.eISOSRA4:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_SRA4];
				case HpMediaSize.eISOSRA3:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_SRA3];
				case HpMediaSize.eISORA3:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_RA3];

				// JIS B and ISO B sizes stay in separate series (JIS_B* versus ISO_B*), so a JIS
				// B5 and an ISO B5 return different entries.
				case HpMediaSize.eJISB10:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JIS_B10];                
				case HpMediaSize.eJISB9:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JIS_B9];
				case HpMediaSize.eJISB8:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JIS_B8];
				case HpMediaSize.eJISB7:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JIS_B7];
				case HpMediaSize.eJISB6:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JIS_B6];
				case HpMediaSize.eJISB5:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JIS_B5];
				case HpMediaSize.eJISB4:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JIS_B4];
				case HpMediaSize.eJISB3:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JIS_B3];
				case HpMediaSize.eJISB2:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JIS_B2];
				case HpMediaSize.eJISB1:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JIS_B1];
				case HpMediaSize.eJISB0:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JIS_B0];

				case HpMediaSize.eISOB10:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_B10];
				case HpMediaSize.eISOB9:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_B9];
				case HpMediaSize.eISOB8:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_B8];
				case HpMediaSize.eISOB7:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_B7];
				case HpMediaSize.eISOB6:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_B6];
				case HpMediaSize.eISOB5:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_B5];
				case HpMediaSize.eISOB4:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_B4];
				case HpMediaSize.eISOB3:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_B3];
				case HpMediaSize.eISOB2:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_B2];
				case HpMediaSize.eISOB1:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_B1];
				case HpMediaSize.eISOB0:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_B0];

				case HpMediaSize.eJapansePostcardSingle:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JPN_HAGAKI];
				case HpMediaSize.eJapansePostcardDouble:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JPN_HAGAKI_DOUBLE];

				// The A6 postcard has no entry of its own and returns the same ISO_A6 entry as
				// eISOandJISA6.
				case HpMediaSize.eISOA6Postcard:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A6];

				case HpMediaSize.eIndexCard4x6:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_INDEX_4X6];

				case HpMediaSize.eIndexCard5x8:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_INDEX_5X8];

				// US_PHOTO_4R is shared by ePhoto4x6 here and by ePhoto10x15 and ePhotoKGSizeCard
				// below, so all three report the same size.
				case HpMediaSize.ePhoto4x6:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.US_PHOTO_4R];

				case HpMediaSize.eIndexCard3x5:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_INDEX_3X5];

				case HpMediaSize.eCommercial9:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.US_COMERCIAL_9];

				case HpMediaSize.eMonarch:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_MONARCH];

				// eCommercial10 and eNo10Envelope both return US_COMERCIAL_10.
				case HpMediaSize.eCommercial10:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.US_COMERCIAL_10];
				case HpMediaSize.eNo10Envelope:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.US_COMERCIAL_10];

				// Like the 260x368 case, this PRC 16K variant uses its own UNKNOWN_184X260 entry
				// rather than the general Unknown one.
				case HpMediaSize.ePRC16K184X260:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.UNKNOWN_184X260];

				case HpMediaSize.eInternationalDL:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.UK_ENVELOPE_DL];
				case HpMediaSize.eInternationalC5:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.UK_ENVELOPE_C5];
				case HpMediaSize.eInternationalC6:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.UK_ENVELOPE_C6];
				case HpMediaSize.eInternationalC4:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.UK_ENVELOPE_C4];
				// eInternationalB5 reuses the ISO_B5 entry, the same one eISOB5 returns, rather
				// than a UK envelope code.
				case HpMediaSize.eInternationalB5:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_B5];

				// eCustom carries no size of its own, so it maps to the Unknown entry, as
				// eCustomCard does below.
				case HpMediaSize.eCustom:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.Unknown];

				case HpMediaSize.eEnvelope9:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.UK_ENVELOPE_C9];
				case HpMediaSize.eCustomCard:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.Unknown];
				case HpMediaSize.eUSEnvelopeA2:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.US_ENVELOPE_A2];
				case HpMediaSize.eJapanseEnvLong3:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JPN_CHOU3];
				case HpMediaSize.eJapanseEnvLong4:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JPN_CHOU4];
				case HpMediaSize.ePhoto10x15:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.US_PHOTO_4R];
				case HpMediaSize.ePhotoCabinet:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.US_PHOTO_CABINET];
				case HpMediaSize.eTabloidExtra:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_TABLOID_EXTRA];
				case HpMediaSize.ePhotoLSizeCard:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.US_PHOTO_3R];
				case HpMediaSize.eIndexCard5x7:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_INDEX_5X7];
				case HpMediaSize.ePhotoESizeCard:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JPN_PHOTO_E];
				case HpMediaSize.ePhotoKGSizeCard:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.US_PHOTO_4R];
				case HpMediaSize.ePhoto2LSizeCard:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.US_PHOTO_5R];
				// eLegal216x340 and eOficio216x340 both return SA_OFICIO.
				case HpMediaSize.eLegal216x340:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.SA_OFICIO];


				// Rotated (R) variants return their base size's entry, so orientation is dropped.
				// The exception is eUSExecutiveR, which gets the NA_MONARCH entry by code while
				// eUSExecutive is looked up by name.
				case HpMediaSize.eUSExecutiveR:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_MONARCH];

				case HpMediaSize.eUSLetterR:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_LETTER];

				case HpMediaSize.eROC16KR:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ROC_16K];
				case HpMediaSize.eISOandJISA6R:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A6];
				case HpMediaSize.eISOandJISA5R:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A5];
				case HpMediaSize.eISOandJISA4R:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A4];
				case HpMediaSize.eJISB6R:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JIS_B6];
				case HpMediaSize.eJISB5R:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JIS_B5];

				case HpMediaSize.eStatementR:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_HALF_LETTER];
				case HpMediaSize.eJapanseOufuku148x200:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JPN_OUFUKU];
				case HpMediaSize.eOficio216x340:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.SA_OFICIO];

				// Values that name no fixed size (any custom size, any size, custom roll, unknown)
				// all return the Unknown entry.
				case HpMediaSize.eAnyCustomSize:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.Unknown];
				case HpMediaSize.eAnySize:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.Unknown];
				case HpMediaSize.eCustomRoll:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.Unknown];
				case HpMediaSize.eUnknownMediaSize:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.Unknown];
				// The WR and W variants follow the same rule as R: each returns its base size's
				// entry, for example eISOandJISA4WR, eISOandJISA4W and eISOandJISA4R all give
				// ISO_A4.
				case HpMediaSize.eStatementWR:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_HALF_LETTER];
				case HpMediaSize.eJISB5WR:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JIS_B5];
				case HpMediaSize.eISOandJISA4WR:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A4];
				case HpMediaSize.eISOandJISA5WR:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A5];
				case HpMediaSize.eUSLetterWR:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_LETTER];
				case HpMediaSize.eJISB4W:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JIS_B4];
				case HpMediaSize.eJISB5W:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JIS_B5];
				case HpMediaSize.eISOandJISA3W:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A3];
				case HpMediaSize.eISOandJISA4W:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A4];
				case HpMediaSize.eISOandJISA5W:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A5];

				case HpMediaSize.eStatementW:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_HALF_LETTER];
				case HpMediaSize.eLedgerW:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_LEDGER];
				case HpMediaSize.eUSLetterW:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_LETTER];

				// In C# the position of default among the case labels does not matter; it catches
				// only values with no case of their own and returns the Unknown entry.
				default:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.Unknown];

				// These values are listed explicitly but return the same Unknown entry as default,
				// so removing this group would not change any result; giving one of them a real
				// size means moving it into its own case.
				case HpMediaSize.eUSEDP:
				case HpMediaSize.eEuropeanEDP:
				case HpMediaSize.eReservedDoNotUse:
				case HpMediaSize.eJapanesePostcardWithTab:
				case HpMediaSize.eCatalog:
				case HpMediaSize.eJapaneseEnv2:
				case HpMediaSize.ePhoto2ESizeCard:
					return CommonHelpers.KnownMediaPerSize[MediaSizeCode.Unknown];
			}
		}
	}
}
