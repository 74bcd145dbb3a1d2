/*
 * Lists the scan-setting rules for a KyoceraScanModel, each an id plus a `when` predicate and a
 * `check` predicate on the model. The rules form two groups: turning auto-cropping ON rules out a
 * set of other settings, and the chosen FileFormat decides which of the two nullable quality
 * fields must be set. Because the method is an iterator, every enumeration builds fresh Constraint
 * objects, in the same order.
 */
using System.Collections.Generic;

using Renvolia.WES.Scan;

namespace Renvolia.WES.Kyocera
{
	public static class KyoceraConstraintsHelper
	{
		public static IEnumerable<Constraint> GetKyoConstraints()
		{
			// Every rule in this group has the same `when` (AutoCropping ON), so with cropping OFF
			// none of these checks constrain the model.
			yield return Constraint.Make<KyoceraScanModel>(
				id: "AutoCroppingImpliesNoAutoColor",
				check: x => x.ScanColorMode != ScanColorMode.AUTO_COLOR,
				when: x => x.AutoCropping == OnOff.ON
			);
			yield return Constraint.Make<KyoceraScanModel>(
				id: "AutoCroppingImpliesNoTwoSidedLong",
				check: x => x.ScanSides != ScanSides.TWO_SIDED_LONG_EDGE,
				when: x => x.AutoCropping == OnOff.ON
			);
			yield return Constraint.Make<KyoceraScanModel>(
				id: "AutoCroppingImpliesNoTwoSidedShort",
				check: x => x.ScanSides != ScanSides.TWO_SIDED_SHORT_EDGE,
				when: x => x.AutoCropping == OnOff.ON
			);
			yield return Constraint.Make<KyoceraScanModel>(
				id: "AutoCroppingImpliesNoBookRight",
				check: x => x.ScanSides != ScanSides.BOOK_RIGHT_BIND,
				when: x => x.AutoCropping == OnOff.ON
			);
			yield return Constraint.Make<KyoceraScanModel>(
				id: "AutoCroppingImpliesNoBookLeft",
				check: x => x.ScanSides != ScanSides.BOOK_LEFT_BIND,
				when: x => x.AutoCropping == OnOff.ON
			);
			// The check demands OFF exactly, so an unknown background density mode fails as well
			// as AUTO.
			yield return Constraint.Make<KyoceraScanModel>(
				id: "AutoCroppingImpliesNoAutoBackgroundDensityAdj",
				check: x => x.BackgroundDensityAdjMode == AutoOffUnknown.OFF,
				when: x => x.AutoCropping == OnOff.ON
			);
			yield return Constraint.Make<KyoceraScanModel>(
				id: "AutoCroppingImpliesNoClippingOutsideErase",
				check: x => x.ClippingOutsideErase == OnOff.OFF,
				when: x => x.AutoCropping == OnOff.ON
			);
			yield return Constraint.Make<KyoceraScanModel>(
				id: "AutoCroppingImpliesNoDocx",
				check: x => x.FileFormat != FileFormat.DOCX,
				when: x => x.AutoCropping == OnOff.ON
			);
			yield return Constraint.Make<KyoceraScanModel>(
				id: "AutoCroppingImpliesNoHcpdf",
				check: x => x.FileFormat != FileFormat.HCPDF,
				when: x => x.AutoCropping == OnOff.ON
			);
			yield return Constraint.Make<KyoceraScanModel>(
				id: "AutoCroppingImpliesNoPptx",
				check: x => x.FileFormat != FileFormat.PPTX,
				when: x => x.AutoCropping == OnOff.ON
			);
			yield return Constraint.Make<KyoceraScanModel>(
				id: "AutoCroppingImpliesNoXlsx",
				check: x => x.FileFormat != FileFormat.XLSX,
				when: x => x.AutoCropping == OnOff.ON
			);
			// OCR must be false with auto-cropping, alongside the ban on DOCX, HCPDF, PPTX and
			// XLSX output above.
			yield return Constraint.Make<KyoceraScanModel>(
				id: "AutoCroppingImpliesNoOcr",
				check: x => x.OCR == false,
				when: x => x.AutoCropping == OnOff.ON
			);
			yield return Constraint.Make<KyoceraScanModel>(
				id: "AutoCroppingImpliesNoPreventBleed",
				check: x => x.PreventBleedThrough == OnOff.OFF,
				when: x => x.AutoCropping == OnOff.ON
			);
			yield return Constraint.Make<KyoceraScanModel>(
				id: "AutoCroppingImpliesNoMixedSize",
				check: x => x.MixedSizeMode == MixedSizeMode.OFF,
				when: x => x.AutoCropping == OnOff.ON
			);
			yield return Constraint.Make<KyoceraScanModel>(
				id: "AutoCroppingImpliesNoSkipBlank",
				check: x => x.ScanSkipBlankPage == ScanSkipBlankPage.OFF,
				when: x => x.AutoCropping == OnOff.ON
			);

			// HCPDF must have HCPDFImageQuality set and ImageQuality null, and every other format
			// must leave HCPDFImageQuality null. For example, PDF with HCPDFImageQuality set fails
			// NoHCPDFImpliesNoHCPDFQuality.
			yield return Constraint.Make<KyoceraScanModel>(
				id: "HCPDFImpliesHCPDFQuality",
				check: x => x.HCPDFImageQuality != null,
				when: x => x.FileFormat == FileFormat.HCPDF
			);
			yield return Constraint.Make<KyoceraScanModel>(
				id: "HCPDFImpliesNoQuality",
				check: x => x.ImageQuality == null,
				when: x => x.FileFormat == FileFormat.HCPDF
			);
			yield return Constraint.Make<KyoceraScanModel>(
				id: "NoHCPDFImpliesNoHCPDFQuality",
				check: x => x.HCPDFImageQuality == null,
				when: x => x.FileFormat != FileFormat.HCPDF
			);
			// PDF, XPS, OPENXPS, TIFF and JPEG need an ImageQuality; PDF with ImageQuality null
			// fails PdfImpliesQuality. Formats not named in these rules have no rule about
			// ImageQuality.
			yield return Constraint.Make<KyoceraScanModel>(
				id: "PdfImpliesQuality",
				check: x => x.ImageQuality != null,
				when: x => x.FileFormat == FileFormat.PDF
			);
			yield return Constraint.Make<KyoceraScanModel>(
				id: "XpsImpliesQuality",
				check: x => x.ImageQuality != null,
				when: x => x.FileFormat == FileFormat.XPS
			);
			yield return Constraint.Make<KyoceraScanModel>(
				id: "OpenXpsImpliesQuality",
				check: x => x.ImageQuality != null,
				when: x => x.FileFormat == FileFormat.OPENXPS
			);
			yield return Constraint.Make<KyoceraScanModel>(
				id: "TiffImpliesQuality",
				check: x => x.ImageQuality != null,
				when: x => x.FileFormat == FileFormat.TIFF
			);
			yield return Constraint.Make<KyoceraScanModel>(
				id: "JpegImpliesQuality",
				check: x => x.ImageQuality != null,
				when: x => x.FileFormat == FileFormat.JPEG
			);
			// Office formats (PPTX, XLSX, DOCX) must leave ImageQuality null, as HCPDF does.
			yield return Constraint.Make<KyoceraScanModel>(
				id: "PptxImpliesNoQuality",
				check: x => x.ImageQuality == null,
				when: x => x.FileFormat == FileFormat.PPTX
			);
			yield return Constraint.Make<KyoceraScanModel>(
				id: "XlsxImpliesNoQuality",
				check: x => x.ImageQuality == null,
				when: x => x.FileFormat == FileFormat.XLSX
			);
			yield return Constraint.Make<KyoceraScanModel>(
				id: "DocxImpliesNoQuality",
				check: x => x.ImageQuality == null,
				when: x => x.FileFormat == FileFormat.DOCX
			);
		}
	}
}
