using Renvolia.Collections.Generic;

namespace Renvolia.FinishingEdition.IppAttributes.ExpertSystemTypes
{
	// Define path to access elements in the dom
	// The structure of this dom is not supposed to ever change so there is no risk in using hard coded paths
	public static class IppAttrComputerKeys
	{
		/// <summary>
		/// Dots separate levels of the dom path, so "temp.FinishingTemplates.Trays" sits two levels
		/// below "temp".
		/// </summary>
		public const string PrinterAttributes = "temp.PrinterAttributes";

		public const string Vendor = "Vendor";
		public const string Model = "Model";

		public const string ModelRulesVersion = "ModelRulesVersion";
		public const string ModelCacheVersion = "ModelCacheVersion";
		public const string IsSupported = "IsSupported";
		public const string FirmwareVersion = "FirmwareVersion";

		public const string IppAttrCapabilities = "IppAttrCapabilities";
		/// <summary>
		/// Lookups use the string value exactly as written, so changing a value breaks matching
		/// entries even when the constant name stays.
		/// </summary>
		public const string ColorSupported = "ColorSuppored";
		public const string NumberUpSupported = "NumberUpSupported";
		public const string SidesSupported = "SidesSupported";
		public const string CopiesSupported = "CopiesSupported";
		public const string MediaSupported = "MediaSupported";
		public const string PageRangeSupported = "PageRangeSupported";
		public const string MediaSourceSupported = "MediaSourceSupported";
		public const string CreationAttributesSupported = "CreationAttributesSupported";
		public const string DocTypesSupported = "DocTypesSupported";

		// Information required by the model rules
		public const string NbCopiesMode = "temp.NbCopiesMode";
		public const string MediaSelected = "temp.MediaSelected";
		public const string PagesToDelete = "temp.PagesToDelete";
		/// <summary>
		/// Inside this class, DuplexMode and NbCopiesMode mean these strings, not the enums;
		/// qualify the enum types here.
		/// </summary>
		public const string DuplexMode = "temp.DuplexMode";
		public const string ColorMode = "temp.ColorMode";
		public const string TraySelected = "temp.TraySelected";
		public const string FinishingTemplateTrays = "temp.FinishingTemplates.Trays";

		// Mapping of ipp-attr entries
		public const string NbCopies = "ippattr.JobAttributes.NbCopies";
		public const string Tray = "ippattr.JobAttributes.Tray";
		public const string Color = "ippattr.JobAttributes.Color";
		public const string Duplex = "ippattr.JobAttributes.Duplex";
		public const string Media = "ippattr.JobAttributes.Media";
	}

}
