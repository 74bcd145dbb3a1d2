using System.Collections.Generic;

using Renvolia.WES.Scan;

namespace Renvolia.WES.Kyocera
{
	public static class KyoceraConstraintsHelper
	{
		public static IEnumerable<Constraint> GetKyoConstraints()
		{
			yield return Constraint.Make<KyoceraScanModel>(
				name: "AutoCroppingImpliesNoAutoColor",
				expectedVal: x => x.ScanColorMode != ScanColorMode.AUTO_COLOR,
				conditions: x => x.AutoCropping == OnOff.ON
			);
			yield return Constraint.Make<KyoceraScanModel>(
				name: "AutoCroppingImpliesNoTwoSidedLong",
				expectedVal: x => x.ScanSides != ScanSides.TWO_SIDED_LONG_EDGE,
				conditions: x => x.AutoCropping == OnOff.ON
			);
			yield return Constraint.Make<KyoceraScanModel>(
				name: "AutoCroppingImpliesNoTwoSidedShort",
				expectedVal: x => x.ScanSides != ScanSides.TWO_SIDED_SHORT_EDGE,
				conditions: x => x.AutoCropping == OnOff.ON
			);
			yield return Constraint.Make<KyoceraScanModel>(
				name: "AutoCroppingImpliesNoBookRight",
				expectedVal: x => x.ScanSides != ScanSides.BOOK_RIGHT_BIND,
				conditions: x => x.AutoCropping == OnOff.ON
			);
			yield return Constraint.Make<KyoceraScanModel>(
				name: "AutoCroppingImpliesNoBookLeft",
				expectedVal: x => x.ScanSides != ScanSides.BOOK_LEFT_BIND,
				conditions: x => x.AutoCropping == OnOff.ON
			);
			yield return Constraint.Make<KyoceraScanModel>(
				name: "AutoCroppingImpliesNoAutoBackgroundDensityAdj",
				expectedVal: x => x.BackgroundDensityAdjMode == AutoOffUnknown.OFF,
				conditions: x => x.AutoCropping == OnOff.ON
			);
			yield return Constraint.Make<KyoceraScanModel>(
				name: "AutoCroppingImpliesNoClippingOutsideErase",
				expectedVal: x => x.ClippingOutsideErase == OnOff.OFF,
				conditions: x => x.AutoCropping == OnOff.ON
			);
			yield return Constraint.Make<KyoceraScanModel>(
				name: "AutoCroppingImpliesNoDocx",
				expectedVal: x => x.FileFormat != FileFormat.DOCX,
				conditions: x => x.AutoCropping == OnOff.ON
			);
			yield return Constraint.Make<KyoceraScanModel>(
				name: "AutoCroppingImpliesNoHcpdf",
				expectedVal: x => x.FileFormat != FileFormat.HCPDF,
				conditions: x => x.AutoCropping == OnOff.ON
			);
			yield return Constraint.Make<KyoceraScanModel>(
				name: "AutoCroppingImpliesNoPptx",
				expectedVal: x => x.FileFormat != FileFormat.PPTX,
				conditions: x => x.AutoCropping == OnOff.ON
			);
			yield return Constraint.Make<KyoceraScanModel>(
				name: "AutoCroppingImpliesNoXlsx",
				expectedVal: x => x.FileFormat != FileFormat.XLSX,
				conditions: x => x.AutoCropping == OnOff.ON
			);
			yield return Constraint.Make<KyoceraScanModel>(
				name: "AutoCroppingImpliesNoOcr",
				expectedVal: x => x.OCR == false,
				conditions: x => x.AutoCropping == OnOff.ON
			);
			yield return Constraint.Make<KyoceraScanModel>(
				name: "AutoCroppingImpliesNoPreventBleed",
				expectedVal: x => x.PreventBleedThrough == OnOff.OFF,
				conditions: x => x.AutoCropping == OnOff.ON
			);
			yield return Constraint.Make<KyoceraScanModel>(
				name: "AutoCroppingImpliesNoMixedSize",
				expectedVal: x => x.MixedSizeMode == MixedSizeMode.OFF,
				conditions: x => x.AutoCropping == OnOff.ON
			);
			yield return Constraint.Make<KyoceraScanModel>(
				name: "AutoCroppingImpliesNoSkipBlank",
				expectedVal: x => x.ScanSkipBlankPage == ScanSkipBlankPage.OFF,
				conditions: x => x.AutoCropping == OnOff.ON
			);

			yield return Constraint.Make<KyoceraScanModel>(
				name: "HCPDFImpliesHCPDFQuality",
				expectedVal: x => x.HCPDFImageQuality != null,
				conditions: x => x.FileFormat == FileFormat.HCPDF
			);
			yield return Constraint.Make<KyoceraScanModel>(
				name: "HCPDFImpliesNoQuality",
				expectedVal: x => x.ImageQuality == null,
				conditions: x => x.FileFormat == FileFormat.HCPDF
			);
			yield return Constraint.Make<KyoceraScanModel>(
				name: "NoHCPDFImpliesNoHCPDFQuality",
				expectedVal: x => x.HCPDFImageQuality == null,
				conditions: x => x.FileFormat != FileFormat.HCPDF
			);
			yield return Constraint.Make<KyoceraScanModel>(
				name: "PdfImpliesQuality",
				expectedVal: x => x.ImageQuality != null,
				conditions: x => x.FileFormat == FileFormat.PDF
			);
			yield return Constraint.Make<KyoceraScanModel>(
				name: "XpsImpliesQuality",
				expectedVal: x => x.ImageQuality != null,
				conditions: x => x.FileFormat == FileFormat.XPS
			);
			yield return Constraint.Make<KyoceraScanModel>(
				name: "OpenXpsImpliesQuality",
				expectedVal: x => x.ImageQuality != null,
				conditions: x => x.FileFormat == FileFormat.OPENXPS
			);
			yield return Constraint.Make<KyoceraScanModel>(
				name: "TiffImpliesQuality",
				expectedVal: x => x.ImageQuality != null,
				conditions: x => x.FileFormat == FileFormat.TIFF
			);
			yield return Constraint.Make<KyoceraScanModel>(
				name: "JpegImpliesQuality",
				expectedVal: x => x.ImageQuality != null,
				conditions: x => x.FileFormat == FileFormat.JPEG
			);
			yield return Constraint.Make<KyoceraScanModel>(
				name: "PptxImpliesNoQuality",
				expectedVal: x => x.ImageQuality == null,
				conditions: x => x.FileFormat == FileFormat.PPTX
			);
			yield return Constraint.Make<KyoceraScanModel>(
				name: "XlsxImpliesNoQuality",
				expectedVal: x => x.ImageQuality == null,
				conditions: x => x.FileFormat == FileFormat.XLSX
			);
			yield return Constraint.Make<KyoceraScanModel>(
				name: "DocxImpliesNoQuality",
				expectedVal: x => x.ImageQuality == null,
				conditions: x => x.FileFormat == FileFormat.DOCX
			);
		}
	}
}
