/*
 * Turns SOAP responses from an HP scanner's scan service into plain result objects: the options
 * the device supports, its current status, and a per-property verdict on a submitted scan ticket.
 * Each class has a static ParseFrom that first checks the SoapRequest for failure. It then selects
 * one result node under the message body using the shared OXPd namespace table, and reads child
 * tags into properties that mostly have private setters, so only ParseFrom fills them. The
 * required flag chooses how failures are reported: an exception when true, a null result when
 * false. BasicOptionsSupported also groups file types by colour mode, and the validation result
 * sorts each property verdict into one of two dictionaries.
 */
namespace Renvolia.WES.Scan.HP
{
	#region usings

	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using System.Text;
	using System.Xml;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;
	using Renvolia.Tools;
	using Renvolia.Web.Soap;
	using Renvolia.WES.HP.SoapManagement;

	#endregion

	/// <summary>BasicOptionsSupported SOAP class for HP Scanner</summary>
	[PublicAPI]
	public class BasicOptionsSupported : HpOptionsSupported
	{
		/// <summary>
		/// Logger for the SCAN category, used here only to warn about fileTypesByColorMode entries
		/// whose colour mode cannot be read.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("SCAN", nameof(BasicOptionsSupported));

		#region constructors

		/// <summary>
		/// Public so callers can create an instance, but every property setter is private, so a
		/// directly built instance keeps null lists and (0, 0) ranges; only ParseFrom fills it.
		/// </summary>
		public BasicOptionsSupported() { }

		#endregion

		#region properties

		/// <summary>Min/Max threshold for cleanup</summary>
		public (int Min, int Max) BackgroundCleanups { get; private set; }

		/// <summary>Blank image removal authorized or not</summary>
		public List<bool> BlankImageRemovals { get; private set; }

		/// <summary>Color dropout supported</summary>
		public List<bool> ColorDropoutSupported { get; private set; }

		/// <summary>Min/Max contrast</summary>
		public (int Min, int Max) ContrastAdjustments { get; private set; }

		/// <summary>List of possible Crop Mode for Basic Options</summary>
		public List<CropMode> CropModes { get; private set; }

		/// <summary>Length in inches of the paper</summary>
		public (float Min, float Max) CustomLengthRange { get; private set; }

		/// <summary>Width in inches of the paper</summary>
		public (float Min, float Max) CustomWidthRange { get; private set; }

		/// <summary>Min/Max of darkness</summary>
		public (int Min, int Max) DarknessAdjustments { get; private set; }

		/// <summary>List of possible of DuplexFormats for Basic Options</summary>
		public List<ScanDuplexFormat> DuplexFormats { get; private set; }

		/// <summary>List of possible of file type by color for Basic Options</summary>
		public Dictionary<ScanColorMode, List<FileType>> FileTypesByColorMode { get; private set; }

		/// <summary>Job Assembly or not</summary>
		public List<bool> JobAssemblies { get; private set; }

		/// <summary>List of possible Media Orientation for Basic Options</summary>
		public List<MediaOrientation> MediaOrientations { get; private set; }

		/// <summary>List of possible MediaSize for Basic Options</summary>
		public List<MediaSize> MediaSizes { get; private set; }

		/// <summary>List of possible MediaSource for Basic Options</summary>
		public List<MediaSource> MediaSources { get; private set; }

		/// <summary>List of possible MediaWeightAdjustment for Basic Options</summary>
		public List<MediaWeightAdjustment> MediaWeightAdjustments { get; private set; }

		/// <summary>MisfeedDetectionMode authorized or not</summary>
		public List<bool> MisfeedDetectionModes { get; private set; }

		/// <summary>List of possible Output Quality for Basic Options</summary>
		public List<OutputQuality> OutputQualities { get; private set; }

		/// <summary>List of possible of Plex Mode for Basic Options</summary>
		public List<PlexMode> PlexModes { get; private set; }

		/// <summary>List of possible Preview in basic Options</summary>
		public List<bool> PreviewModes { get; private set; }

		/// <summary>List of possible Resolution for Basic Options</summary>
		public List<ScanResolution> Resolutions { get; private set; }

		/// <summary>Min/Max of sharpness</summary>
		public (int Min, int Max) SharpnessAdjustments { get; private set; }

		/// <summary>Text photo optimization type</summary>
		public List<TextPhotoOptimization> TextPhotoOptimizations { get; private set; }

		#endregion

		#region methods

		/// <summary>Parse a SoapRequest to get the xml and set the supported basic options from the value</summary>
		/// <param name="req"> SoapRequest get from a GetSupportedBasicOptions operation </param>
		/// <param name="required">if true and parsing fails, an exception is thrown</param>
		/// <returns>BasicOptionsSupported corresponding to the soap content</returns>
		[Pure, ContractAnnotation("=>req:canbenull, notnull; =>required:false,null; =>required:true, notnull")]
		public static BasicOptionsSupported ParseFrom([AssertNotNull] SoapRequest req, bool required = false)
		{
			// The request must be checked before any of its members are read below.
			Contract.NotNull(req, nameof(req));

			// A failed request, a faulted request, or one with no result message all mean there is
			// no body to parse, so they share one path; the required flag alone decides between
			// throwing and returning null.
			if (req.HasFailed || req.HasFaulted || req.ResultMessage == null) {
				if (required) {
					// When an error box is attached it is asked to throw the request's own error
					// first; the InvalidOperationException covers the case where there is none.
					if (req.ErrorBox != null) req.ErrorBox.Throw();
					throw new System.InvalidOperationException($"Cannot parse SupportedBasicOptions from failed request: {req.Code}|{req.Status}");
				}
				return null;
			}

			//get the result
			var resultNode = req.ResultMessage.BodyNode.SelectSingleNode("scan:GetBasicOptionsProfile2Response/scan:GetBasicOptionsProfileResult", HPSoapMessageBuilder.OXPdNamespaces);
			// A response without GetBasicOptionsProfileResult under
			// GetBasicOptionsProfile2Response is treated like a failure: it throws when required
			// and returns null otherwise.
			if (resultNode == null) {
				if (required) throw new System.InvalidOperationException($"Cannot parse {nameof(BasicOptionsSupported)}, result node not found...");
				return null;
			}

			//parse the results to build the object
			var info = new BasicOptionsSupported();
			// Ranges are built by collecting every numeric BackgroundCleanup value and reducing
			// them to a (Min, Max) pair, so the device may list discrete steps and callers still
			// get only the bounds.
			info.BackgroundCleanups = ParseMinMax(ParseNumericValues(resultNode, "scan:backgroundCleanups/scan:BackgroundCleanup", HPSoapMessageBuilder.OXPdNamespaces));
			// Boolean option lists keep the values the device offers, so a list holding both true
			// and false means the option can be switched either way.
			info.BlankImageRemovals = ParseBoolValues(resultNode, "scan:blankImageRemovalModes/scan:BlankImageRemovalMode", HPSoapMessageBuilder.OXPdNamespaces);
			info.ColorDropoutSupported = ParseBoolValues(resultNode, "scan:colorDropoutModes/scan:ColorDropoutMode", HPSoapMessageBuilder.OXPdNamespaces);
			info.ContrastAdjustments = ParseMinMax(ParseNumericValues(resultNode, "scan:contrastAdjustments/scan:ContrastAdjustment", HPSoapMessageBuilder.OXPdNamespaces));
			// Crop modes and media sizes are read from the CropMode2 and MediaSize2 tags rather
			// than from CropMode and MediaSize, and the same enum parser is used for every enum
			// list below.
			info.CropModes = ParseEnumValues<CropMode>(resultNode, "scan:cropModes/scan:CropMode2", HPSoapMessageBuilder.OXPdNamespaces);
			// Custom paper dimensions are single tags rather than lists. 0f is passed as the
			// fallback value, so a device that omits them reports a (0, 0) range.
			info.CustomLengthRange = (resultNode.GetTagFloat(HPSoapMessageBuilder.OXPdNamespaces, "scan:customMinLength", 0f),
				resultNode.GetTagFloat(HPSoapMessageBuilder.OXPdNamespaces, "scan:customMaxLength", 0f));
			info.CustomWidthRange = (resultNode.GetTagFloat(HPSoapMessageBuilder.OXPdNamespaces, "scan:customMinWidth", 0f),
				resultNode.GetTagFloat(HPSoapMessageBuilder.OXPdNamespaces, "scan:customMaxWidth", 0f));
			info.DarknessAdjustments = ParseMinMax(ParseNumericValues(resultNode, "scan:darknessAdjustments/scan:DarknessAdjustment", HPSoapMessageBuilder.OXPdNamespaces));
			info.DuplexFormats = ParseEnumValues<ScanDuplexFormat>(resultNode, "scan:duplexFormats/scan:DuplexFormat", HPSoapMessageBuilder.OXPdNamespaces);
			info.JobAssemblies = ParseBoolValues(resultNode, "scan:jobAssemblyModes/scan:JobAssemblyMode", HPSoapMessageBuilder.OXPdNamespaces);
			info.MediaOrientations = ParseEnumValues<MediaOrientation>(resultNode, "scan:mediaOrientations/scan:MediaOrientation", HPSoapMessageBuilder.OXPdNamespaces);
			info.MediaSizes = ParseEnumValues<MediaSize>(resultNode, "scan:mediaSizes/scan:MediaSize2", HPSoapMessageBuilder.OXPdNamespaces);
			info.MediaSources = ParseEnumValues<MediaSource>(resultNode, "scan:mediaSources/scan:MediaSource", HPSoapMessageBuilder.OXPdNamespaces);
			info.MediaWeightAdjustments = ParseEnumValues<MediaWeightAdjustment>(resultNode, "scan:mediaWeightAdjustments/scan:MediaWeightAdjustment", HPSoapMessageBuilder.OXPdNamespaces);
			info.MisfeedDetectionModes = ParseBoolValues(resultNode, "scan:misfeedDetectionModes/scan:MisfeedDetectionMode", HPSoapMessageBuilder.OXPdNamespaces);
			info.OutputQualities = ParseEnumValues<OutputQuality>(resultNode, "scan:outputQualities/scan:OutputQuality", HPSoapMessageBuilder.OXPdNamespaces);
			info.PlexModes = ParseEnumValues<PlexMode>(resultNode, "scan:plexModes/scan:PlexMode", HPSoapMessageBuilder.OXPdNamespaces);
			info.PreviewModes = ParseBoolValues(resultNode, "scan:previewModes/scan:PreviewMode", HPSoapMessageBuilder.OXPdNamespaces);
			info.Resolutions = ParseEnumValues<ScanResolution>(resultNode, "scan:resolutions/scan:Resolution", HPSoapMessageBuilder.OXPdNamespaces);
			info.SharpnessAdjustments = ParseMinMax(ParseNumericValues(resultNode, "scan:sharpnessAdjustments/scan:SharpnessAdjustment", HPSoapMessageBuilder.OXPdNamespaces));
			info.TextPhotoOptimizations = ParseEnumValues<TextPhotoOptimization>(resultNode, "scan:textPhotoOptimizations/scan:TextPhotoOptimization", HPSoapMessageBuilder.OXPdNamespaces);

			// File types depend on the colour mode, so they sit in their own repeated elements and
			// are parsed last, after every flat option above has been set.
			XmlNodeList fileTypeNodes = resultNode.SelectNodes("scan:fileTypesByColorModes/scan:fileTypesByColorMode", HPSoapMessageBuilder.OXPdNamespaces);
			// When the device lists no colour-mode groups, the dictionary is set to an empty one
			// and the object is returned early, so after a successful parse FileTypesByColorMode
			// is never null.
			if (fileTypeNodes == null || fileTypeNodes.Count == 0) {
				info.FileTypesByColorMode = new Dictionary<ScanColorMode, List<FileType>>();
				return info;
			}
			// The capacity is the number of group nodes, an upper bound, because groups with an
			// unreadable colour mode are skipped below.
			info.FileTypesByColorMode = new Dictionary<ScanColorMode, List<FileType>>(fileTypeNodes.Count);
			foreach (XmlNode fileTypeByColor in fileTypeNodes) {
				var colorModeNode = fileTypeByColor.SelectSingleNode("scan:colorMode", HPSoapMessageBuilder.OXPdNamespaces);
				// Enum.TryParse is case-sensitive here and also accepts numeric text. A missing
				// colorMode child or a name that is not a ScanColorMode member is logged and
				// skipped rather than failing the whole parse.
				if (colorModeNode == null || !System.Enum.TryParse(colorModeNode.InnerText, out ScanColorMode colorMode)) {
					if (Sioux.IsWarning) Sioux.Warning("unexpected fileTypeByColorMode tag, colorMode was " + (colorModeNode == null ? "<null>" : colorModeNode.InnerText));
					continue;
				}
				// File types are read relative to this group node, so each colour mode gets only
				// the fileType entries nested under it.
				var formats = ParseEnumValues<FileType>(fileTypeByColor, "scan:fileTypes/scan:fileType", HPSoapMessageBuilder.OXPdNamespaces);
				// The indexer is used instead of Add, so if the device repeats a colour mode the
				// later group replaces the earlier one instead of throwing.
				info.FileTypesByColorMode[colorMode] = formats;
			}
			// Reaching this return means at least one colour-mode group node existed, even if
			// every one of them was skipped and the dictionary is still empty.
			return info;
		}

		/// <inheritdoc />
		public override string ToString()
		{
			// Builds a multi-line, human-readable dump with one line per option.
			var sb = new StringBuilder();
			sb.AppendLine("BasicOptions supported : ");
			// Range lines are always written because a tuple cannot be null; an unparsed or
			// unreported range shows as "0 to 0".
			sb.AppendLine($"background cleanup range : {this.BackgroundCleanups.Min} to {this.BackgroundCleanups.Max}");
			// List lines are written only when the list is non-null and non-empty, so an instance
			// built with the constructor alone prints just the heading and the range lines.
			if (this.BlankImageRemovals != null && this.BlankImageRemovals.Count > 0)
				sb.AppendLine("blank image removal : " + string.Join("|", this.BlankImageRemovals));
			if (this.ColorDropoutSupported != null && this.ColorDropoutSupported.Count > 0)
				sb.AppendLine("color dropout supported : " + string.Join("|", this.ColorDropoutSupported));
			if (this.CropModes != null && this.CropModes.Count > 0)
				sb.AppendLine("CropModes supported : " + string.Join("|", this.CropModes));
			// Darkness uses the same always-printed range format as background cleanup.
			sb.AppendLine($"DarknessAdjustments range : {this.DarknessAdjustments.Min} to {this.DarknessAdjustments.Max}");
			if (this.DuplexFormats != null && this.DuplexFormats.Count > 0)
				sb.AppendLine("DuplexFormats supported : " + string.Join("|", this.DuplexFormats));
			if (this.JobAssemblies != null && this.JobAssemblies.Count > 0)
				sb.AppendLine("JobAssemblies supported : " + string.Join("|", this.JobAssemblies));
			if (this.MediaOrientations != null && this.MediaOrientations.Count > 0)
				sb.AppendLine("MediaOrientations supported : " + string.Join("|", this.MediaOrientations));
			if (this.MediaSizes != null && this.MediaSizes.Count > 0)
				sb.AppendLine("MediaSizes supported : " + string.Join("|", this.MediaSizes));
			if (this.MediaSources != null && this.MediaSources.Count > 0)
				sb.AppendLine("MediaSources supported : " + string.Join("|", this.MediaSources));
			if (this.MediaWeightAdjustments != null && this.MediaWeightAdjustments.Count > 0)
				sb.AppendLine("MediaWeightAdjustments supported : " + string.Join("|", this.MediaWeightAdjustments));
			if (this.MisfeedDetectionModes != null && this.MisfeedDetectionModes.Count > 0)
				sb.AppendLine("MisfeedDetectionModes supported : " + string.Join("|", this.MisfeedDetectionModes));
			if (this.OutputQualities != null && this.OutputQualities.Count > 0)
				sb.AppendLine("OutputQualities supported : " + string.Join("|", this.OutputQualities));
			if (this.PlexModes != null && this.PlexModes.Count > 0)
				sb.AppendLine("PlexModes supported : " + string.Join("|", this.PlexModes));
			if (this.PreviewModes != null && this.PreviewModes.Count > 0)
				sb.AppendLine("PreviewModes supported : " + string.Join("|", this.PreviewModes));
			if (this.Resolutions != null && this.Resolutions.Count > 0)
				sb.AppendLine("Resolutions supported : " + string.Join("|", this.Resolutions));
			// The sharpness range is printed unconditionally, like the other tuple ranges.
			sb.AppendLine($"sharpness adjustments range : {this.SharpnessAdjustments.Min} to {this.SharpnessAdjustments.Max}");
			if (this.TextPhotoOptimizations != null && this.TextPhotoOptimizations.Count > 0)
				sb.AppendLine("TextPhotoOptimizations supported : " + string.Join("|", this.TextPhotoOptimizations));
			// The custom paper ranges are printed as floats, so a device that omitted them shows
			// "0 to 0".
			sb.AppendLine($"CustomLength range : {this.CustomLengthRange.Min} to {this.CustomLengthRange.Max}");
			sb.AppendLine($"CustomWidth range : {this.CustomWidthRange.Min} to {this.CustomWidthRange.Max}");
			// Each colour mode gets its own line listing its file types, for example "Color :
			// Pdf|Jpeg" when those members were parsed.
			if (this.FileTypesByColorMode != null && this.FileTypesByColorMode.Count > 0) {
				sb.AppendLine("FileTypesByColorModes : ");
				foreach (var fileFormats in this.FileTypesByColorMode) {
					sb.AppendLine($"{fileFormats.Key} : {string.Join("|", fileFormats.Value)}");
				}
			}
			// The text ends with a line break, because every part is added with AppendLine.
			return sb.ToString();
		}

		#endregion
	}

	/// <summary>Scanner Status</summary>
	[PublicAPI]
	public class ScannerStatusResult
	{
		#region properties

		/// <summary>Is ADF Out Bin Full</summary>
		public ThreeStateBool IsAdfOutBinFull { get; private set; }

		/// <summary>Scanner IsBusy</summary>
		public bool IsBusy { get; private set; }

		/// <summary>Scanner IsOnline</summary>
		public bool IsOnline { get; private set; }

		/// <summary>Is Paper In Adf</summary>
		public ThreeStateBool IsPaperInAdf { get; private set; }

		/// <summary>Is Paper In Flatbed</summary>
		public ThreeStateBool IsPaperInFlatbed { get; private set; }

		#endregion

		#region Methods

		/// <summary>Detect if the scanner is in a scannable status </summary>
		/// <returns>true if the scanner is in a scannable status</returns>
		public bool IsScannerAvailable()
		{
			// Only an out bin reported as True blocks scanning, so any other ThreeStateBool value
			// counts as available. The scanner must also be online and not busy, and paper
			// presence is not checked. For example, online true, busy false and out bin False
			// gives true, while the same values with busy true give false.
			return IsAdfOutBinFull != ThreeStateBool.True && !IsBusy && IsOnline;
		}

		/// <summary>Parse a SoapRequest to get the xml and set the ScannerStatusResult from the value</summary>
		/// <param name="req"> SoapRequest get from a GetScannerStatus operation </param>
		/// <param name="required">if true and parsing fails, an exception is thrown</param>
		/// <returns>ScannerStatusResult corresponding to the soap content</returns>
		[Pure, ContractAnnotation("=>req:canbenull, notnull; =>required:false,null; =>required:true, notnull")]
		public static ScannerStatusResult ParseFrom([AssertNotNull] SoapRequest req, bool required = false)
		{
			// As in the other parsers, the request is checked before its state is inspected.
			Contract.NotNull(req, nameof(req));

			// A failed, faulted or result-less request has nothing to parse.
			if (req.HasFailed || req.HasFaulted || req.ResultMessage == null) {
				// When required, the request's own Error is rethrown in preference to a generic
				// exception, which keeps the original failure type.
				if (required && req.Error != null) throw req.Error;
				if (required) throw new System.InvalidOperationException($"Cannot parse {nameof(ScannerStatusResult)} from failed request: {req.Code}|{req.Status}");
				return null;
			}

			//get the result
			var resultNode = req.ResultMessage.BodyNode.SelectSingleNode("scan:GetScannerStatusResponse/scan:GetScannerStatusResult", HPSoapMessageBuilder.OXPdNamespaces);
			// A missing GetScannerStatusResult node is reported the same way as a failed request.
			if (resultNode == null) {
				if (required) throw new System.InvalidOperationException($"Cannot parse {nameof(ScannerStatusResult)}, result node not found...");
				return null;
			}

			//parse the results to build the object
			var info = new ScannerStatusResult();
			// Each tag has a fallback for when it cannot be read: the paper and bin flags fall
			// back to False, isOnline to true and isBusy to false. With these fallbacks, an empty
			// result node makes IsScannerAvailable return true.
			info.IsAdfOutBinFull = resultNode.GetTagEnum(HPSoapMessageBuilder.OXPdNamespaces, "scan:isAdfOutputBinFull", ThreeStateBool.False);
			info.IsOnline = resultNode.GetTagBool(HPSoapMessageBuilder.OXPdNamespaces, "scan:isOnline", true);
			info.IsBusy = resultNode.GetTagBool(HPSoapMessageBuilder.OXPdNamespaces, "scan:isBusy", false);
			// Paper-in-ADF and paper-in-flatbed are stored for callers but are not used by
			// IsScannerAvailable.
			info.IsPaperInAdf = resultNode.GetTagEnum(HPSoapMessageBuilder.OXPdNamespaces, "scan:isPaperInAdf", ThreeStateBool.False);
			info.IsPaperInFlatbed = resultNode.GetTagEnum(HPSoapMessageBuilder.OXPdNamespaces, "scan:isPaperInFlatbed", ThreeStateBool.False);

			// The returned object is new and its setters are private, so its status cannot change
			// after parsing.
			return info;
		}

		#endregion
	}

	/// <summary>ScanTicketValidationResult SOAP class for HP Scanner</summary>
	[PublicAPI]
	public class ScanTicketValidationResult
	{
		/// <summary>Is the whole scan ticket valid</summary>
		public bool IsScanTicketValid { get; set; }

		#region properties with private setters

		/// <summary>Invalid properties and their error code</summary>
		public IReadOnlyDictionary<string, ValidationCode> InvalidProperties { get; private set; }

		/// <summary>Valid or ignored properties and their state</summary>
		public IReadOnlyDictionary<string, ValidationCode> ValidOrIgnoredProperties { get; private set; }

		#endregion

		/// <summary>Parse a SoapRequest to get the xml and set the ScanTicketValidationResult from the value</summary>
		/// <param name="req"> SoapRequest get from a ValidateScanTicket operation </param>
		/// <param name="required">if true and parsing fails, an exception is thrown</param>
		/// <returns>ScanTicketValidationResult corresponding to the soap content</returns>
		[Pure, ContractAnnotation("=>req:canbenull, notnull; =>required:false,null; =>required:true, notnull")]
		public static ScanTicketValidationResult ParseFrom([AssertNotNull] SoapRequest req, bool required = false)
		{
			// The request is checked before any of its state is read.
			Contract.NotNull(req, nameof(req));

			// A failed, faulted or result-less request has no validation result to read.
			if (req.HasFailed || req.HasFaulted || req.ResultMessage == null) {
				// When required, the request's own Error is preferred over a generic
				// InvalidOperationException.
				if (required && req.Error != null) throw req.Error;
				if (required) throw new System.InvalidOperationException($"Cannot parse SupportedBasicOptions from failed request: {req.Code}|{req.Status}");
				return null;
			}

			//get the result
			var resultNode = req.ResultMessage.BodyNode.SelectSingleNode("scan:ValidateScanTicket2Response/scan:ValidateScanTicketResult", HPSoapMessageBuilder.OXPdNamespaces);
			// The verdicts are expected under
			// ValidateScanTicket2Response/ValidateScanTicketResult, and a missing node is handled
			// like a failed request.
			if (resultNode == null) {
				if (required) throw new System.InvalidOperationException($"Cannot parse {nameof(BasicOptionsSupported)}, result node not found...");
				return null;
			}

			// Two separate dictionaries are filled, so that every property checked below lands in
			// exactly one of them.
			var validOrIgnored = new Dictionary<string, ValidationCode>();
			var invalid = new Dictionary<string, ValidationCode>();

			//parse the results to build the object
			ParseAndAppendProperty(Tokens.BackgroundCleanup, resultNode, "scan:basicOptions_backgroundCleanup_validity", validOrIgnored, invalid);
			ParseAndAppendProperty(Tokens.BlankImageRemoval, resultNode, "scan:basicOptions_blankImageRemovalMode_validity", validOrIgnored, invalid);
			ParseAndAppendProperty(Tokens.ColorDropoutMode, resultNode, "scan:basicOptions_colorDropoutMode_validity", validOrIgnored, invalid);
			ParseAndAppendProperty(Tokens.ColorMode, resultNode, "scan:basicOptions_colorMode_validity", validOrIgnored, invalid);
			ParseAndAppendProperty(Tokens.ContrastAdjustment, resultNode, "scan:basicOptions_contrastAdjustment_validity", validOrIgnored, invalid);
			ParseAndAppendProperty(Tokens.CropMode, resultNode, "scan:basicOptions_cropMode_validity", validOrIgnored, invalid);
			ParseAndAppendProperty(Tokens.CustomLength, resultNode, "scan:basicOptions_customLength_validity", validOrIgnored, invalid);
			ParseAndAppendProperty(Tokens.CustomWidth, resultNode, "scan:basicOptions_customWidth_validity", validOrIgnored, invalid);
			ParseAndAppendProperty(Tokens.DarknessAdjustment, resultNode, "scan:basicOptions_darknessAdjustment_validity", validOrIgnored, invalid);
			ParseAndAppendProperty(Tokens.DuplexFormat, resultNode, "scan:basicOptions_duplexFormat_validity", validOrIgnored, invalid);
			ParseAndAppendProperty(Tokens.FileType, resultNode, "scan:basicOptions_fileType_validity", validOrIgnored, invalid);
			ParseAndAppendProperty(Tokens.EnableJobAssembly, resultNode, "scan:basicOptions_jobAssemblyMode_validity", validOrIgnored, invalid);
			ParseAndAppendProperty(Tokens.MediaOrientation, resultNode, "scan:basicOptions_mediaOrientation_validity", validOrIgnored, invalid);
			ParseAndAppendProperty(Tokens.MediaSize, resultNode, "scan:basicOptions_mediaSize_validity", validOrIgnored, invalid);
			ParseAndAppendProperty(Tokens.MediaSource, resultNode, "scan:basicOptions_mediaSource_validity", validOrIgnored, invalid);
			ParseAndAppendProperty(Tokens.MediaWeightAdjustment, resultNode, "scan:basicOptions_mediaWeightAdjustment_validity", validOrIgnored, invalid);
			ParseAndAppendProperty(Tokens.MissfeedDetectionMode, resultNode, "scan:basicOptions_misfeedDetectionMode_validity", validOrIgnored, invalid);
			ParseAndAppendProperty(Tokens.OutputQuality, resultNode, "scan:basicOptions_outputQuality_validity", validOrIgnored, invalid);
			ParseAndAppendProperty(Tokens.PlexMode, resultNode, "scan:basicOptions_plexMode_validity", validOrIgnored, invalid);
			ParseAndAppendProperty(Tokens.EnablePreview, resultNode, "scan:basicOptions_previewMode_validity", validOrIgnored, invalid);
			// Progress dialog mode is validated even though BasicOptionsSupported does not list it
			// as a supported option.
			ParseAndAppendProperty(Tokens.EnableProgressDialog, resultNode, "scan:basicOptions_progressDialogMode_validity", validOrIgnored, invalid);
			ParseAndAppendProperty(Tokens.Resolution, resultNode, "scan:basicOptions_resolution_validity", validOrIgnored, invalid);
			ParseAndAppendProperty(Tokens.SharpnessAdjustment, resultNode, "scan:basicOptions_sharpnessAdjustment_validity", validOrIgnored, invalid);
			ParseAndAppendProperty(Tokens.TextPhotoOptimization, resultNode, "scan:basicOptions_textPhotoOptimization_validity", validOrIgnored, invalid);

			// File option verdicts come from the fileOptions_ tags but go into the same two
			// dictionaries as the basic options, keyed only by token.
			ParseAndAppendProperty(Tokens.OcrLanguage, resultNode, "scan:fileOptions_ocrLanguage_validity", validOrIgnored, invalid);
			ParseAndAppendProperty(Tokens.PdfCompressionMode, resultNode, "scan:fileOptions_pdfCompressionMode_validity", validOrIgnored, invalid);
			ParseAndAppendProperty(Tokens.PdfEncryptionPassword, resultNode, "scan:fileOptions_pdfEncryptionPassword_validity", validOrIgnored, invalid);
			ParseAndAppendProperty(Tokens.TiffCompressionMode, resultNode, "scan:fileOptions_tiffCompressionMode_validity", validOrIgnored, invalid);
			ParseAndAppendProperty(Tokens.XpsCompressionMode, resultNode, "scan:fileOptions_xpsCompressionMode_validity", validOrIgnored, invalid);

			// The overall flag comes from its own isScanTicketValid tag and is not derived from
			// the dictionaries. It falls back to false when it cannot be read, so the ticket can
			// be reported invalid even when the invalid dictionary is empty.
			var info = new ScanTicketValidationResult
			{
				IsScanTicketValid = resultNode.GetTagBool(HPSoapMessageBuilder.OXPdNamespaces, "scan:isScanTicketValid", false),
				ValidOrIgnoredProperties = validOrIgnored,
				InvalidProperties = invalid,
			};

			return info;
		}

		/// <summary>Parse and Append Property in the right dic </summary>
		/// <param name="propertyCode">token replacing node name during serialization </param>
		/// <param name="node">node to parse in order to find the property </param>
		/// <param name="xpath">path to the validity node </param>
		/// <param name="validDic">dic of validOrIgnored properties </param>
		/// <param name="invalidDic">dic of invalid properties </param>
		private static void ParseAndAppendProperty(
			string propertyCode,
			XmlNode node,
			string xpath,
			Dictionary<string, ValidationCode> validDic,
			Dictionary<string, ValidationCode> invalidDic)
		{
			// A validity tag that cannot be read falls back to Ignored, so a property the device
			// does not mention ends up among the valid-or-ignored entries, never among the invalid
			// ones.
			var result = node.GetTagEnum(HPSoapMessageBuilder.OXPdNamespaces, xpath, ValidationCode.Ignored);
			// Valid and Ignored both count as acceptable; any other ValidationCode goes into the
			// invalid dictionary together with its code.
			if (result == ValidationCode.Valid || result == ValidationCode.Ignored) {
				// Dictionary.Add throws ArgumentException on a repeated key, so each call in
				// ParseFrom must pass a different propertyCode.
				validDic.Add(propertyCode, result);
				return;
			}
			// The specific error code is kept as the value, so callers can tell why each property
			// was rejected.
			invalidDic.Add(propertyCode, result);
		}

		/// <inheritdoc />
		public override string ToString()
		{
			// Only the overall validity flag is printed; the per-property dictionaries are not
			// included in the text.
			var sb = new StringBuilder();
			sb.AppendLine($"ScanTicketIsValid : {this.IsScanTicketValid}");
			return sb.ToString();
		}
	}
}
