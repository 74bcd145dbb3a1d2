/*
 * Reads one validation code per basic scan option from an XML response node and writes those codes
 * out as readable text. ParseFrom checks the node, creates an empty instance and fills every
 * property from its own "scan:basicOptions_<option>_validity" tag, looked up with the OXPd
 * namespace set. DumpTo reads the same properties back in declaration order and appends one
 * labeled line for each to a caller's StringBuilder. The properties are the only state the two
 * methods share, so ParseFrom (or the setters) must run before DumpTo has anything but defaults to
 * print.
 */
using System.Text;
using System.Xml;
using Renvolia.Diagnostics.Contracts;
using Renvolia.WES.HP.SoapManagement;

namespace Renvolia.WES.Scan.HP
{
	/// <summary>
	/// Each property corresponds to one option of BasicScanOptions. SerializeTo writes that option
	/// as "scan:&lt;option&gt;", and the matching code here is read from
	/// "scan:basicOptions_&lt;option&gt;_validity". The setters are public, so a caller can
	/// overwrite any code after parsing. A new instance holds default(ValidationCode) in every
	/// property until something assigns it.
	/// </summary>
	public class BasicOptionsValidity
    {
        #region Properties
        /// <summary>
        /// BackgroundCleanup
        /// background_cleanup.
        /// </summary>
        public ValidationCode BackgroundCleanupValidity
        {
            // Filled from the tag built on "backgroundCleanup", the same name
            // BasicScanOptions.SerializeTo uses for the option it encodes with
            // SerializeNumValueEnum.
            get;
            set;
        }
        /// <summary>
        /// BlankImageRemovalValidity
        /// blank_image_removal.
        /// </summary>
        public ValidationCode BlankImageRemovalValidity
        {
            // Its tag uses "blankImageRemovalMode" rather than the property's name, matching the
            // child BasicScanOptions writes for its BlankImageRemoval field.
            get;
            set;
        }
        /// <summary>
        /// Color Dropout Mode
        /// color_dropout_mode.
        /// </summary>
        public ValidationCode ColorDropoutValidity
        {
            // Its tag uses "colorDropoutMode" while the property name drops "Mode", so search for
            // the tag text to find where this code is filled.
            get;
            set;
        }
        /// <summary>
        /// Color Mode
        /// color_mode.
        /// </summary>
        public ValidationCode ColorModeValidity
        {
            get;
            set;
        }
        /// <summary>
        /// ContrastAdjustmentValidity
        /// contrast_adjustment.
        /// </summary>
        public ValidationCode ContrastAdjustmentValidity
        {
            get;
            set;
        }
        /// <summary>
        /// Crop Mode
        /// crop_mode.
        /// </summary>
        public ValidationCode CropModeValidity
        {
            get;
            set;
        }
        /// <summary>
        /// Bottom Margin (mm)
        /// custom_length.
        /// </summary>
        public ValidationCode CustomLengthValidity
        {
            // Pairs with BasicScanOptions.CustomLength. That option's customLength child is
            // written only when the nullable value is set, but ParseFrom reads this code in every
            // case.
            get;
            set;
        }
        /// <summary>
        /// Width (mm)
        /// custom_width.
        /// </summary>
        public ValidationCode CustomWidthValidity
        {
            // Pairs with BasicScanOptions.CustomWidth, which is also written only when set. Like
            // CustomLengthValidity, this code is read on every parse.
            get;
            set;
        }
        /// <summary>
        /// Darkness Adjustment
        /// darkness_adjustment.
        /// </summary>
        public ValidationCode DarknessAdjustmentValidity
        {
            get;
            set;
        }
        /// <summary>
        /// Duplex Format
        /// duplex_format.
        /// </summary>
        public ValidationCode DuplexFormatValidity
        {
            get;
            set;
        }
        /// <summary>
        /// File Type
        /// file_type.
        /// </summary>
        public ValidationCode FileTypeValidity
        {
            get;
            set;
        }
        /// <summary>
        /// Job Assembly Mode
        /// job_assembly_mode.
        /// </summary>
        public ValidationCode JobAssemblyModeValidity
        {
            // Pairs with BasicScanOptions.EnableJobAssembly, which is written under
            // jobAssemblyMode, the same name this property's tag is built on.
            get;
            set;
        }
        /// <summary>
        /// Media Orientation
        /// media_orientation.
        /// </summary>
        public ValidationCode MediaOrientationValidity
        {
            get;
            set;
        }
        /// <summary>
        /// Media Size
        /// media_size.
        /// </summary>
        public ValidationCode MediaSizeValidity
        {
            get;
            set;
        }
        /// <summary>
        /// Media Source
        /// media_source.
        /// </summary>
        public ValidationCode MediaSourceValidity
        {
            get;
            set;
        }
        /// <summary>
        /// Media Weight Adjustment
        /// media_weight_adjustment.
        /// </summary>
        public ValidationCode MediaWeightAdjustmentValidity
        {
            get;
            set;
        }
        /// <summary>
        /// Misfeed Detection Mode
        /// missfeed_detection_mode.
        /// </summary>
        public ValidationCode MissfeedDetectionModeValidity
        {
            // The property keeps the double "s" of "Missfeed", but ParseFrom reads the tag spelled
            // "misfeedDetectionMode". Renaming the property does not change the tag, and the tag
            // string must stay as the response spells it.
            get;
            set;
        }
        /// <summary>
        /// Output Quality
        /// output_quality.
        /// </summary>
        public ValidationCode OutputQualityValidity
        {
            get;
            set;
        }
        /// <summary>
        /// Plex Mode
        /// plex_mode.
        /// </summary>
        public ValidationCode PlexModeValidity
        {
            get;
            set;
        }
        /// <summary>
        /// Preview Mode
        /// preview_mode.
        /// </summary>
        public ValidationCode PreviewModeValidity
        {
            // Pairs with BasicScanOptions.EnablePreview, which is written under previewMode.
            get;
            set;
        }
        /// <summary>
        /// Progress Dialog Mode
        /// progress_dialog_mode.
        /// </summary>
        public ValidationCode ProgressDialogModeValidity
        {
            // Pairs with BasicScanOptions.EnableProgressDialog, which is written under
            // progressDialogMode.
            get;
            set;
        }
        /// <summary>
        /// Resolution
        /// resolution.
        /// </summary>
        public ValidationCode ResolutionValidity
        {
            // Pairs with BasicScanOptions.Resolution. Its tag is built on "resolution", the same
            // name SerializeTo writes.
            get;
            set;
        }
        /// <summary>
        /// Sharpness Adjustment
        /// sharpness_adjustment.
        /// </summary>
        public ValidationCode SharpnessAdjustmentValidity
        {
            get;
            set;
        }
        /// <summary>
        /// Text/Photo Optimization
        /// text_photo_optimization.
        /// </summary>
        public ValidationCode TextPhotoOptimizationValidity
        {
            get;
            set;
        }
        #endregion
        /// <summary>
        /// ParseFrom
        /// </summary>
        /// <param name="node">XMLNode</param>
        /// <returns>BasicOptionsValidity</returns>
        public static BasicOptionsValidity ParseFrom(XmlNode node)
        {
            // Checks the node before any instance is created or any tag is looked up.
            Contract.NotNull(node, "node");
            // All 24 properties are assigned below, so none keeps the default(ValidationCode) a
            // new instance starts with.
            BasicOptionsValidity basicOptionsValidity = new BasicOptionsValidity();
            // Every lookup gets the same node, the OXPd namespace set that the "scan" prefix is
            // resolved with, a prefixed tag name and ValidationCode.Ignored as its default. The
            // assignments are independent of one another, so their order does not change the
            // result.
            basicOptionsValidity.BackgroundCleanupValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:basicOptions_backgroundCleanup_validity", ValidationCode.Ignored);
            basicOptionsValidity.BlankImageRemovalValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:basicOptions_blankImageRemovalMode_validity", ValidationCode.Ignored);
            basicOptionsValidity.ColorDropoutValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:basicOptions_colorDropoutMode_validity", ValidationCode.Ignored);
            basicOptionsValidity.ColorModeValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:basicOptions_colorMode_validity", ValidationCode.Ignored);
            basicOptionsValidity.ContrastAdjustmentValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:basicOptions_contrastAdjustment_validity", ValidationCode.Ignored);
            basicOptionsValidity.CropModeValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:basicOptions_cropMode_validity", ValidationCode.Ignored);
            // The custom length and width codes are read like every other code, with no check of
            // whether the crop settings use them.
            basicOptionsValidity.CustomLengthValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:basicOptions_customLength_validity", ValidationCode.Ignored);
            basicOptionsValidity.CustomWidthValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:basicOptions_customWidth_validity", ValidationCode.Ignored);
            basicOptionsValidity.DarknessAdjustmentValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:basicOptions_darknessAdjustment_validity", ValidationCode.Ignored);
            basicOptionsValidity.DuplexFormatValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:basicOptions_duplexFormat_validity", ValidationCode.Ignored);
            basicOptionsValidity.FileTypeValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:basicOptions_fileType_validity", ValidationCode.Ignored);
            basicOptionsValidity.JobAssemblyModeValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:basicOptions_jobAssemblyMode_validity", ValidationCode.Ignored);
            basicOptionsValidity.MediaOrientationValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:basicOptions_mediaOrientation_validity", ValidationCode.Ignored);
            basicOptionsValidity.MediaSizeValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:basicOptions_mediaSize_validity", ValidationCode.Ignored);
            basicOptionsValidity.MediaSourceValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:basicOptions_mediaSource_validity", ValidationCode.Ignored);
            basicOptionsValidity.MediaWeightAdjustmentValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:basicOptions_mediaWeightAdjustment_validity", ValidationCode.Ignored);
            // This is the single-"s" spelling of the tag, which differs from the property name on
            // the left.
            basicOptionsValidity.MissfeedDetectionModeValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:basicOptions_misfeedDetectionMode_validity", ValidationCode.Ignored);
            basicOptionsValidity.OutputQualityValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:basicOptions_outputQuality_validity", ValidationCode.Ignored);
            basicOptionsValidity.PlexModeValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:basicOptions_plexMode_validity", ValidationCode.Ignored);
            basicOptionsValidity.PreviewModeValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:basicOptions_previewMode_validity", ValidationCode.Ignored);
            basicOptionsValidity.ProgressDialogModeValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:basicOptions_progressDialogMode_validity", ValidationCode.Ignored);
            basicOptionsValidity.ResolutionValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:basicOptions_resolution_validity", ValidationCode.Ignored);
            basicOptionsValidity.SharpnessAdjustmentValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:basicOptions_sharpnessAdjustment_validity", ValidationCode.Ignored);
            basicOptionsValidity.TextPhotoOptimizationValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:basicOptions_textPhotoOptimization_validity", ValidationCode.Ignored);
            // Returns a new instance on each call. Nothing is cached, so parsing the same node
            // twice gives two separate objects.
            return basicOptionsValidity;
        }
         /// <summary>
        /// DumpTo
        /// </summary>
        /// <param name="sb">Builder</param>
        public void DumpTo(StringBuilder sb)
        {
            // Checks the builder before any text is appended.
            Contract.NotNull(sb, "sb");
            // Appends a "BasicOptionsValidity : " header, then one tab-indented "Name : value"
            // line per property in declaration order. Whatever sb already holds is kept.
            // string.Format prints each enum by name, so a code parsed as Ignored appears as
            // "\tColorModeValidity : Ignored". The labels are literal strings, so renaming a
            // property does not change its label unless the string is edited too.
            sb
				.AppendLine("BasicOptionsValidity : ")
				.AppendLine(string.Format("\tBackgroundCleanupValidity : {0}", this.BackgroundCleanupValidity))
				.AppendLine(string.Format("\tBlankImageRemovalValidity : {0}", this.BlankImageRemovalValidity))
				.AppendLine(string.Format("\tColorDropoutValidity : {0}", this.ColorDropoutValidity))
				.AppendLine(string.Format("\tColorModeValidity : {0}", this.ColorModeValidity))
				.AppendLine(string.Format("\tContrastAdjustmentValidity : {0}", this.ContrastAdjustmentValidity))
				.AppendLine(string.Format("\tCropModeValidity : {0}", this.CropModeValidity))
				.AppendLine(string.Format("\tCustomLengthValidity : {0}", this.CustomLengthValidity))
				.AppendLine(string.Format("\tCustomWidthValidity : {0}", this.CustomWidthValidity))
				.AppendLine(string.Format("\tDarknessAdjustmentValidity : {0}", this.DarknessAdjustmentValidity))
				.AppendLine(string.Format("\tDuplexFormatValidity : {0}", this.DuplexFormatValidity))
				.AppendLine(string.Format("\tFileTypeValidity : {0}", this.FileTypeValidity))
				.AppendLine(string.Format("\tJobAssemblyModeValidity : {0}", this.JobAssemblyModeValidity))
				.AppendLine(string.Format("\tMediaOrientationValidity : {0}", this.MediaOrientationValidity))
				.AppendLine(string.Format("\tMediaSizeValidity : {0}", this.MediaSizeValidity))
				.AppendLine(string.Format("\tMediaSourceValidity : {0}", this.MediaSourceValidity))
				.AppendLine(string.Format("\tMediaWeightAdjustmentValidity : {0}", this.MediaWeightAdjustmentValidity))
				.AppendLine(string.Format("\tMissfeedDetectionModeValidity : {0}", this.MissfeedDetectionModeValidity))
				.AppendLine(string.Format("\tOutputQualityValidity : {0}", this.OutputQualityValidity))
				.AppendLine(string.Format("\tPlexModeValidity : {0}", this.PlexModeValidity))
				.AppendLine(string.Format("\tPreviewModeValidity : {0}", this.PreviewModeValidity))
				.AppendLine(string.Format("\tProgressDialogModeValidity : {0}", this.ProgressDialogModeValidity))
				.AppendLine(string.Format("\tResolutionValidity : {0}", this.ResolutionValidity))
				.AppendLine(string.Format("\tSharpnessAdjustmentValidity : {0}", this.SharpnessAdjustmentValidity))
				.AppendLine(string.Format("\tTextPhotoOptimizationValidity : {0}", this.TextPhotoOptimizationValidity))
				;
        }
    }
}
