/*
 * Translates between a flat JSON map of scan settings and the device's scan interface.
 * ToStartJobRequest reads each setting from a JsonObject by its Tokens key and builds a
 * StartJobRequest for a scan-transmission job. ParseDeviceSupportedValues reads the device's
 * ScanFunctionInformation XML into a dictionary that maps the same keys to the values or ranges
 * the device offers. The Tokens strings link the two directions, so a setting handled on both
 * sides must use one constant. Parsing walks fixed XPath sections one after another and skips
 * sections the device leaves out; all members are static and share no mutable state, so calls need
 * no particular order.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Tools;
using Renvolia.WES.KonicaMinolta.OpenAPI;
using Renvolia.WES.KonicaMinolta.Scan.Models;
using Renvolia.WES.Scan;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Renvolia.WES.KonicaMinolta
{
	/// <summary>Settings values for Scan function</summary>
	/// <remarks>
	/// <para>null value means "default device value" (no override)</para>
	/// </remarks>
	public class KmScanSettings
	{
		#region Tokens

		/// <summary>Tokens used as key for scan settings</summary>
		public static class Tokens
		{
			#region Metadata
			/// <summary>
			/// ToStartJobRequest copies this key into ControlFileSettings.JobTicketId, read as a
			/// string.
			/// </summary>
			public static readonly string TicketId = "Id";
			public static readonly string OutputType = "OutputType";
			public static readonly string OutputLockedToMe = "OutputLockedToMe";
			#endregion

			#region Settings
			/// <summary>
			/// Read as a non-nullable bool straight onto StartJobRequest.ShowPreview, unlike most
			/// settings, which are read as nullable types so that a missing value can stay null.
			/// </summary>
			public static readonly string ShowPreview = "ShowPreview";
			public static readonly string Sharpness = "Sharpness";
			/// <summary>
			/// Read as a non-nullable KmScanResolution; the parser fills it only with integers that
			/// are defined members of that enum.
			/// </summary>
			public static readonly string ScanResolution = "ScanResolution";
			/// <summary>
			/// Read as a nullable KmScanColorSettings; the parser keeps only ColorMode values
			/// defined in that enum.
			/// </summary>
			public static readonly string ScanColorSettings = "ScanColorSettings";
			public static readonly string ScanDirection = "ScanDirection";
			/// <summary>
			/// Read as a nullable KmScanDuplexSettings and filled from DuplexModeList/DuplexMode.
			/// </summary>
			public static readonly string ScanDuplexSettings = "ScanDuplexSettings";
			public static readonly string ScanBindingSettings = "ScanBindingSettings";
			public static readonly string DespeckleEnabled = "DespeckleEnabled";
			public static readonly string BlankPageRemoval = "BlankPageRemoval";
			public static readonly string SeparateScan = "SeparateScan";
			/// <summary>
			/// ParseDeviceSupportedValues fills this key from TransferProtocolList, but
			/// ToStartJobRequest sets ImgTransfertProtocol.WebDav itself and does not look this key
			/// up.
			/// </summary>
			public static readonly string TransfertProtocol = "TransfertProtocol";
			#endregion

			#region OutFileType
			/// <summary>
			/// Read as a non-nullable FileTypeValue into FileTypeSettings.FileType; the parser
			/// lists only FileType values defined in that enum.
			/// </summary>
			public static readonly string OutFileType = "OutFileType";
			//tiff group
			public static readonly string OutlinePdf = "OutlinePdf";
			//pdf & xps group
			public static readonly string OutPdfWebOptimisation = "OutPdfWebOptimisation";
			/// <summary>
			/// PageSettingsValue read into PageSettings.Value; its companion OutPageSeparation
			/// becomes a nullable int SeparationNumber in the same PageSettings object.
			/// </summary>
			public static readonly string OutPageSettings = "OutPageSettings";
			/// <summary>
			/// The parser stores this as a MIN..MAX range read from PageSettingList/PageSeparation,
			/// not as a list of choices.
			/// </summary>
			public static readonly string OutPageSeparation = "OutPageSeparation";
			//pdf only
			public static readonly string OutEncryptionType = "OutEncryptionType";
			/// <summary>
			/// OutPasswordType and the OutEncryptionType key above it are filled by the parser from
			/// EncryptionTypeSettingList; ToStartJobRequest does not read either of them into the
			/// request.
			/// </summary>
			public static readonly string OutPasswordType = "OutPasswordType";
			/// <summary>
			/// Read as a non-nullable bool, while the sibling encryption keys below it are read as
			/// nullable types into the same PdfEncryption object.
			/// </summary>
			public static readonly string OutPdfEncryptionEnabled = "OutPdfEncryptionEnabled";
			public static readonly string OutPdfEncryptionLevel = "OutPdfEncryptionLevel";
			/// <summary>
			/// The key is named for permission, but its values are PrintingAllowedLevel members,
			/// and the request writes them to PdfEncryption.PrintingPermissionLevel.
			/// </summary>
			public static readonly string OutPrintingPermitted = "OutPrintingPermitted";
			public static readonly string OutExtractionEnabled = "OutExtractionEnabled";
			public static readonly string OutEncryptionTarget = "OutEncryptionTarget";
			public static readonly string OutChangePermissionLevel = "OutChangePermissionLevel";
			public static readonly string OutEncryptedPassword = "OutEncryptedPassword";
			public static readonly string OutDocumentPermissionPassword = "OutDocumentPermissionPassword";
			/// <summary>
			/// Read as a non-nullable bool into Signature.Value; the parser turns it true only for
			/// EnableBooleanValue.Enable, not OnOffValue.On.
			/// </summary>
			public static readonly string OutSignatureEnabled = "OutSignatureEnabled";
			public static readonly string OutSignatureType = "OutSignatureType";
			/// <summary>
			/// Read as a non-nullable bool into PdfViewModeSetting.Value, next to the nullable
			/// PdfViewMode key below.
			/// </summary>
			public static readonly string OutPdfViewModeEnabled = "OutPdfViewModeEnabled";
			public static readonly string OutPdfViewMode = "OutPdfViewMode";
			public static readonly string OutSearchablePdfEnabled = "OutSearchablePdfEnabled";
			public static readonly string OutSearchablePdfLangCode = "OutSearchablePdfLangCode";
			public static readonly string OutSearchablePdfAdjustRotation = "OutSearchablePdfAdjustRotation";
			public static readonly string OutSearchablePdfNameExtraction = "OutSearchablePdfNameExtraction";
			/// <summary>
			/// The key string keeps the spelling "Tile"; ToStartJobRequest reads it into
			/// PdfDocProperties.FileNameSetToTitle, and renaming it would break JSON that is
			/// already stored.
			/// </summary>
			public static readonly string FileNameSetToTile = "FileNameSetToTile";
			public static readonly string Title = "Title";
			public static readonly string CreatedBy = "CreatedBy";
			public static readonly string Subtitle = "Subtitle";
			public static readonly string Keyword = "Keyword";
			//SVF OCR
			public static readonly string OcrEnabled = "OcrEnabled";
			/// <summary>
			/// Lists for OcrLangCode and OutSearchablePdfLangCode both come from
			/// LanguageSelectionList nodes, but under different parent nodes (Ocr versus
			/// SearchablePDF), so the two keys can hold different sets.
			/// </summary>
			public static readonly string OcrLangCode = "OcrLangCode";
			public static readonly string OcrAdjustRotation = "OcrAdjustRotation";
			/// <summary>
			/// Filled from Ocr/OutputMethodList; a separate BookOutputMethod key reads an
			/// OutputMethodList path under BookOriginal.
			/// </summary>
			public static readonly string OcrOutputMethod = "OcrOutputMethod";
			#endregion

			#region OriginalSettings
			//Format OriginaL
			public static readonly string ScanSizeValue = "ScanSizeValue";
			/// <summary>
			/// Read as a non-nullable FixedFormSize into ScanSizeSettings.FormSize.
			/// </summary>
			public static readonly string ScanSizeFixedSize = "ScanSizeFixedSize";
			public static readonly string ScanSizePhotoSizeValue = "ScanSizePhotoSizeValue";
			/// <summary>
			/// ScanSizeCustomSizeX and ScanSizeCustomSizeY reach the request only together, as one
			/// (X, Y) float tuple; the parser stores each as its own range from
			/// ScanSizeInfo/CustomSize.
			/// </summary>
			public static readonly string ScanSizeCustomSizeX = "ScanSizeCustomSizeX";
			public static readonly string ScanSizeCustomSizeY = "ScanSizeCustomSizeY";

			// Original Type
			public static readonly string ScanOriginalType = "ScanOriginalType";
			/// <summary>
			/// Read as a nullable PhotoType; the parser takes it from
			/// OriginalTypeInfo/PhotoTypeList.
			/// </summary>
			public static readonly string ScanOriginalPhotoType = "ScanOriginalPhotoType";
			//Background Removal settings
			public static readonly string BgRemovalValue = "BgRemovalValue";
			/// <summary>
			/// The parser either counts up levels from a single BackgroundRemovalLevel element or
			/// lists raw integers from several; the request reads it as a non-nullable
			/// BgRemovalLevel.
			/// </summary>
			public static readonly string BgRemovalLevel = "BgRemovalLevel";
			/// <summary>
			/// Unlike most list keys, the parser builds this one with ScanSettingValues.FromValues
			/// instead of FromValuesAllowingNull.
			/// </summary>
			public static readonly string BgRemovalType = "BgRemovalType";
			//Density settings
			public static readonly string ScanDensityValue = "ScanDensityValue";
			/// <summary>
			/// The parser stores these levels as JsonValue items with shouldBeDisplayed set to true
			/// and defaultValue 0; the request reads them as a nullable DensityLevel.
			/// </summary>
			public static readonly string ScanDensityLevel = "ScanDensityLevel";
			// Originals SettingDetails
			public static readonly string ScanMixedOriginalValue = "ScanMixedOriginalValue";
			/// <summary>
			/// ThinPaperOriginal, ZFoldedOriginal and LongOriginal are each read as nullable bools
			/// into SettingDetails; the parser maps OnOffValue.On to true.
			/// </summary>
			public static readonly string ThinPaperOriginal = "ThinPaperOriginal";
			public static readonly string ZFoldedOriginal = "ZFoldedOriginal";
			public static readonly string LongOriginal = "LongOriginal";
			//SVF BookO riginal
			public static readonly string BookOriginalEnabled = "BookOriginalEnabled";
			/// <summary>
			/// Read as a nullable BookOutputMethod from BookOriginal/OutputMethodList, distinct
			/// from the OCR output method key.
			/// </summary>
			public static readonly string BookOutputMethod = "BookOutputMethod";
			public static readonly string BookOpeningMethod = "BookOpeningMethod";
			/// <summary>
			/// Paired with BookCenterEraseAmount by ExtractEnableTupleIfValid into one (enabled,
			/// amount) tuple, so neither reaches the request alone.
			/// </summary>
			public static readonly string BookCenterEraseSettings = "BookCenterEraseSettings";
			public static readonly string BookFrameEraseEnabled = "BookFrameEraseEnabled";
			public static readonly string BookFrameEraseType = "BookFrameEraseType";
			/// <summary>
			/// The parser gives this key one MIN..MAX range from the FrameAll settings, read as
			/// floats.
			/// </summary>
			public static readonly string BookFrameEraseAmount = "BookFrameEraseAmount";
			public static readonly string BookCenterEraseAmount = "BookCenterEraseAmount";
			/// <summary>
			/// The four separate-side keys are each read as a nullable float into
			/// SeparateEraseSettings, and the parser gives each its own MIN..MAX range from
			/// FrameSeparate/Top, Bottom, Left or Right.
			/// </summary>
			public static readonly string BookSeparateEraseSettingsTop = "BookSeparateEraseSettingsTop";
			public static readonly string BookSeparateEraseSettingsBottom = "BookSeparateEraseSettingsBottom";
			public static readonly string BookSeparateEraseSettingsLeft = "BookSeparateEraseSettingsLeft";
			public static readonly string BookSeparateEraseSettingsRight = "BookSeparateEraseSettingsRight";
			#endregion
		}
		#endregion
		/// <summary>
		/// Builds the job request from a settings JsonObject, using the Tokens keys for every
		/// value. Title, keyword, subtitle and userName come from the parameters and go into
		/// PdfDocProperties, with userName as CreatedBy; keyword and subtitle default to null.
		/// Settings read as nullable types leave their fields null when absent. Direct Get calls
		/// rely on Get's default for its required parameter, while the two tuple helpers pass
		/// required: false explicitly. Missing keys on the non-nullable reads (ShowPreview,
		/// OutFileType, ScanResolution and others) therefore behave as Get decides.
		/// </summary>
		public static StartJobRequest ToStartJobRequest(JsonObject settings, string appId, uint appNb, string panelSessionId, KmFunctionVersion functionVersion, WebDavConfiguration webDavConfig, string userName, string title, string hashToken, string keyword = null, string subtitle = null)
		{
			// Some parts of the request do not come from settings: JobType is always
			// ScanTransmission, image transfer encryption is always disabled, the protocol is
			// always WebDav using webDavConfig, and ControlFileSettings carries hashToken under
			// both the custom value id and the single list entry named "hashtoken". CustomSize and
			// CenterEraseSettings are filled by the tuple helpers, so each is null unless both of
			// its keys hold values.
			return new StartJobRequest
			{
				ApplicationRegistration = new KmApplicationRegistration
				{
					AppId = appId,
					AppNo = appNb,
				},
				SessionId = panelSessionId,
				FunctionVersion = functionVersion,
				JobType = KmJobType.ScanTransmission,
				ShowPreview = settings.Get<bool>(Tokens.ShowPreview),
				ScanSettings = new ScanSettings
				{
					FileTypeSettings = new FileTypeSettings
					{
						FileType = settings.Get<FileTypeValue>(Tokens.OutFileType),
						PageSettings = new PageSettings
						{
							SeparationNumber = settings.Get<int?>(Tokens.OutPageSeparation),
							Value = settings.Get<PageSettingsValue>(Tokens.OutPageSettings)
						},
						PdfEncryption = new PdfEncryption
						{
							Enabled = settings.Get<bool>(Tokens.OutPdfEncryptionEnabled),
							Level = settings.Get<EncryptionLevel?>(Tokens.OutPdfEncryptionLevel),
							PrintingPermissionLevel = settings.Get<PrintingAllowedLevel?>(Tokens.OutPrintingPermitted),
							Extraction = settings.Get<bool?>(Tokens.OutExtractionEnabled),
							EncryptionTarget = settings.Get<EncryptionTarget?>(Tokens.OutEncryptionTarget),
							ChangePermissionLevel = settings.Get<ChangePermissionLevel?>(Tokens.OutChangePermissionLevel),
						},
						Signature = new Signature
						{
							Value = settings.Get<bool>(Tokens.OutSignatureEnabled),
							Type = settings.Get<SignatureType?>(Tokens.OutSignatureType),
						},
						OutlinePdf = settings.Get<bool?>(Tokens.OutlinePdf),
						PdfViewModeSetting = new PdfViewModeSetting
						{
							Value = settings.Get<bool>(Tokens.OutPdfViewModeEnabled),
							ViewMode = settings.Get<PdfViewMode?>(Tokens.OutPdfViewMode),
						},
						PdfWebOptimizationValue = settings.Get<bool?>(Tokens.OutPdfWebOptimisation),
						SearchablePdf = new SearchablePdf
						{
							Enabled = settings.Get<bool?>(Tokens.OutSearchablePdfEnabled),
							AdjustRotation = settings.Get<bool?>(Tokens.OutSearchablePdfAdjustRotation),
							LangCode = settings.Get<KmLanguageCode?>(Tokens.OutSearchablePdfLangCode),
							NameAutoExtraction = settings.Get<bool?>(Tokens.OutSearchablePdfNameExtraction),
						},
						OcrSettings = new OcrSettings
						{
							Enabled = settings.Get<bool>(Tokens.OcrEnabled),
							AdjustRotation = settings.Get<bool?>(Tokens.OcrAdjustRotation),
							LangCode = settings.Get<KmLanguageCode?>(Tokens.OcrLangCode),
							OutputMethod = settings.Get<OcrOutputMethod?>(Tokens.OcrOutputMethod),
						},
						PdfDocProperties = new PdfDocumentProperties
						{
							FileNameSetToTitle = settings.Get<bool?>(Tokens.FileNameSetToTile),
							CreatedBy = userName,
							Keyword = keyword,
							Subtitle = subtitle,
							Title = title,
						},
					},
					Sharpness = settings.Get<int?>(Tokens.Sharpness),
					Resolution = settings.Get<KmScanResolution>(Tokens.ScanResolution),
					ColorSettings = settings.Get<KmScanColorSettings?>(Tokens.ScanColorSettings),
					ScanSizeSettings = new KmScanSizeSettings
					{
						Value = settings.Get<ScanSize>(Tokens.ScanSizeValue),
						FormSize = settings.Get<FixedFormSize>(Tokens.ScanSizeFixedSize),
						PhotoSize = settings.Get<PhotoSize>(Tokens.ScanSizePhotoSizeValue),
						CustomSize = ExtractDoubleValueTupleIfValid<float>(settings, Tokens.ScanSizeCustomSizeX, Tokens.ScanSizeCustomSizeY),
					},
					Direction = settings.Get<KmScanDirection?>(Tokens.ScanDirection),
					Duplex = settings.Get<KmScanDuplexSettings?>(Tokens.ScanDuplexSettings),
					Binding = settings.Get<KmScanBindingSettings?>(Tokens.ScanBindingSettings),
					OriginalTypeSettings = new OriginalTypeSettings
					{
						OriginalType = settings.Get<OriginalType>(Tokens.ScanOriginalType),
						PhotoType = settings.Get<PhotoType?>(Tokens.ScanOriginalPhotoType),
					},
					BackgroundRemovalSettings = new BackgroundRemovalSettings
					{
						Value = settings.Get<AutoManualEnum?>(Tokens.BgRemovalValue),
						Level = settings.Get<BgRemovalLevel>(Tokens.BgRemovalLevel),
						Type = settings.Get<BgRemovalType?>(Tokens.BgRemovalType),
					},
					DensitySettings = new DensitySettings
					{
						Value = settings.Get<AutoManualEnum?>(Tokens.ScanDensityValue),
						Level = settings.Get<DensityLevel?>(Tokens.ScanDensityLevel),
					},
					OriginalsSettings = new SettingDetails
					{
						LongOriginal = settings.Get<bool?>(Tokens.LongOriginal),
						MixedOriginal = settings.Get<MixedOriginal?>(Tokens.ScanMixedOriginalValue),
						ThinPaperOriginal = settings.Get<bool?>(Tokens.ThinPaperOriginal),
						ZFoldedOriginal = settings.Get<bool?>(Tokens.ZFoldedOriginal),
					},
					DespeckleEnabled = settings.Get<bool?>(Tokens.DespeckleEnabled),
					BlankPagesRemoval = settings.Get<bool?>(Tokens.BlankPageRemoval),
					BookOriginalSettings = new BookOriginal
					{
						Enabled = settings.Get<bool?>(Tokens.BookOriginalEnabled),
						CenterEraseSettings = ExtractEnableTupleIfValid<float>(settings, Tokens.BookCenterEraseSettings, Tokens.BookCenterEraseAmount),
						FrameEraseSettings = new FrameErase
						{
							Enable = settings.Get<bool?>(Tokens.BookFrameEraseEnabled),
							EraseAmount = settings.Get<float?>(Tokens.BookFrameEraseAmount),
							FrameEraseType = settings.Get<FrameEraseType?>(Tokens.BookFrameEraseType),
							Separate = new SeparateEraseSettings
							{
								Bottom = settings.Get<float?>(Tokens.BookSeparateEraseSettingsBottom),
								Left = settings.Get<float?>(Tokens.BookSeparateEraseSettingsLeft),
								Right = settings.Get<float?>(Tokens.BookSeparateEraseSettingsRight),
								Top = settings.Get<float?>(Tokens.BookSeparateEraseSettingsTop),
							}
						},
						OpeningMethod = settings.Get<OpeningMethod?>(Tokens.BookOpeningMethod),
						OutputMethod = settings.Get<BookOutputMethod?>(Tokens.BookOutputMethod),
					},
					SeparateScan = settings.Get<bool?>(Tokens.SeparateScan)
				},
				ControlFileSettings = new ControlFileSettings
				{
					JobTicketId = settings.Get<string>(Tokens.TicketId),
					CustomValue = new CustomValue
					{
						Id = "hashtoken",
						ValueListList = new List<(string, List<string>)>
						{
							("hashtoken", new List<string> { hashToken })
						}
					}
				},
				ImageTransferProtocolSettings = new ImageTransferProtocolSettings
				{
					Encription = new EncryptionSettings
					{
						Enable = false,
					},
					WebDavConfiguration = webDavConfig,
					Protocol = ImgTransfertProtocol.WebDav
				}
			};
		}

		#region Retrieve Default JSON settings from a device

		// Create a list of Value for each XML Element and add it to the ScanSettings
		public static Dictionary<string, ScanSettingValues> ParseDeviceSupportedValues(KmOpenApiMessage response)
		{
			Contract.NotNull(response);

			// A failed message gives null instead of an empty dictionary, so callers can tell "no
			// answer" apart from "device offers nothing".
			if (response.HasFailed)
			{ // Bad xml
				return null;
			}

			// A reply that lacks the ScanFunctionInformation element also yields null; every XPath
			// in the XmlNode overload is relative to this element.
			var dictRoot = KTL.SelectSingleNode(response.Result, "ScanFunctionInformation");
			if (dictRoot == null)
			{
				return null;
			}

			// Hands the element to the overload below, which can also be called directly with a
			// node already positioned at ScanFunctionInformation.
			return ParseDeviceSupportedValues(dictRoot);
		}

		// Create a list of Value for each XML Element and add it to the ScanSettings
		public static Dictionary<string, ScanSettingValues> ParseDeviceSupportedValues(XmlNode scanNode)
		{
			// Unlike the message overload, this one always returns a dictionary and never null; it
			// is empty when none of the sections it looks for is present.
			Contract.NotNull(scanNode);

			// The 63 is only an initial capacity, and more entries simply grow the dictionary.
			// Dictionary.Add throws on a repeated key, so every section must add a distinct token,
			// and each token is added at most once per call.
			var settingsToAdd = new Dictionary<string, ScanSettingValues>(63);

			// Both variables are reassigned at the start of each section and reused, so a section
			// never reads another section's nodes.
			XmlNodeList nodeInfo;
			XmlNode node;
			#region ScanFunctionInformation/

			#region ScanFunctionInformation/FileTypeInfo
			// Shared pattern for list sections: take each element's InnerText through ToInt32,
			// which gives a nullable int, drop texts that do not parse and integers that are not
			// defined in the target enum, then cast. With texts "2", "x" and "250", where only 2
			// is defined, the list becomes [2]. The key is still added when every entry is
			// dropped, holding an empty list.
			node = KTL.SelectSingleNode(scanNode, "FileTypeList");
			if (node != null)
			{
				nodeInfo = node.SelectNodes("FileType"); //FileTypeValue
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					settingsToAdd.Add(Tokens.OutFileType, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue && Enum.IsDefined(typeof(FileTypeValue), i.Value))
						.Select((v) => (FileTypeValue) v.Value)
						.ToList()
						)
					);
				}
			}
			#endregion ScanFunctionInformation/FileTypeInfo

			#region ScanFunctionInformation/PageSettingList
			// The page setting choices and the PageSeparation range both sit under this one node;
			// if it is missing, neither key is added.
			node = KTL.SelectSingleNode(scanNode, "PageSettingList");
			if (node != null)
			{
				nodeInfo = node.SelectNodes("PageSetting"); //PageSettingsValue
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					settingsToAdd.Add(Tokens.OutPageSettings, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue && Enum.IsDefined(typeof(PageSettingsValue), i.Value))
						.Select((v) => (PageSettingsValue)v.Value)
						.ToList()
						)
					);
				}

				var pageSeparationNode = KTL.SelectSingleNode(node, "PageSeparation");
				if (pageSeparationNode != null)
				{
					// PageSeparation becomes a range rather than a list, with 1 and 999 passed to
					// GetTagInt as the second argument for MIN and MAX.
					settingsToAdd.Add(Tokens.OutPageSeparation, ScanSettingValues.FromRange(pageSeparationNode.GetTagInt("MIN", 1), pageSeparationNode.GetTagInt("MAX", 999)));
				}
			}
			#endregion ScanFunctionInformation/PageSettingList

			#region ScanFunctionInformation/PdfEncryptionList
			node = KTL.SelectSingleNode(scanNode, "PdfEncryptionList");
			if (node != null)
			{
				// On/off lists become bools: a parsed integer equal to OnOffValue.On gives true,
				// and any other integer gives false. Unparseable text is dropped, so the list can
				// hold false more than once.
				nodeInfo = node.SelectNodes("EnableList/Enable"); //OnOffValue
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					settingsToAdd.Add(Tokens.OutPdfEncryptionEnabled, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue)
						.Select((i) => i == (int)OnOffValue.On)
						.ToList()
						)
					);
				}

				nodeInfo = node.SelectNodes("EncryptionLevelList/EncryptionLevel"); //EncryptionLevel
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					settingsToAdd.Add(Tokens.OutPdfEncryptionLevel, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue && Enum.IsDefined(typeof(EncryptionLevel), i.Value))
						.Select((v) => (EncryptionLevel)v.Value)
						.ToList()
						)
					);
				}

				nodeInfo = node.SelectNodes("PrintingAllowedLevelList/PrintingAllowedLevel"); //PrintingAllowedLevel
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					settingsToAdd.Add(Tokens.OutPrintingPermitted, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue && Enum.IsDefined(typeof(PrintingAllowedLevel), i.Value))
						.Select((v) => (PrintingAllowedLevel)v.Value)
						.ToList()
						)
					);
				}

				nodeInfo = node.SelectNodes("ExtractionList/Extraction"); //OnOffValue
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					settingsToAdd.Add(Tokens.OutExtractionEnabled, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue)
						.Select((i) => i == (int)OnOffValue.On)
						.ToList()
						)
					);
				}

				nodeInfo = node.SelectNodes("EncryptionTargetList/EncryptionTarget"); //EncryptionTarget
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					settingsToAdd.Add(Tokens.OutEncryptionTarget, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue && Enum.IsDefined(typeof(EncryptionTarget), i.Value))
						.Select((v) => (EncryptionTarget)v.Value)
						.ToList()
						)
					);
				}

				nodeInfo = node.SelectNodes("ChangePermissionLevelList/ChangePermissionLevel"); //ChangePermissionLevel
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					settingsToAdd.Add(Tokens.OutChangePermissionLevel, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue && Enum.IsDefined(typeof(ChangePermissionLevel), i.Value))
						.Select((v) => (ChangePermissionLevel)v.Value)
						.ToList()
						)
					);
				}

				// Both encryption-type and password-type lists sit one level deeper, under
				// EncryptionTypeSettingList.
				nodeInfo = node.SelectNodes("EncryptionTypeSettingList/EncryptionTypeList/EncryptionType"); //EncryptionType
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					settingsToAdd.Add(Tokens.OutEncryptionType, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue && Enum.IsDefined(typeof(EncryptionTypes), i.Value))
						.Select((v) => (EncryptionTypes)v.Value)
						.ToList()
						)
					);
				}

				nodeInfo = node.SelectNodes("EncryptionTypeSettingList/PasswordTypeList/PasswordType"); //PasswordTypes
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					settingsToAdd.Add(Tokens.OutPasswordType, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue && Enum.IsDefined(typeof(PasswordTypes), i.Value))
						.Select((v) => (PasswordTypes)v.Value)
						.ToList()
						)
					);
				}
			}
			#endregion ScanFunctionInformation/PdfEncryptionList

			#region ScanFunctionInformation/SignatureList
			node = KTL.SelectSingleNode(scanNode, "SignatureList");
			if (node != null)
			{
				// Signature's enable list compares against EnableBooleanValue.Enable, not
				// OnOffValue.On; each section uses the enum its element expects, and mixing them
				// would change which integers become true.
				nodeInfo = node.SelectNodes("EnableList/Enable"); //EnableBooleanValue
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					settingsToAdd.Add(Tokens.OutSignatureEnabled, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue)
						.Select((i) => i == (int)EnableBooleanValue.Enable)
						.ToList()
						)
					);
				}

				nodeInfo = node.SelectNodes("SignatureTypeList/SignatureType"); //SignatureType
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					settingsToAdd.Add(Tokens.OutSignatureType, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue && Enum.IsDefined(typeof(SignatureType), i.Value))
						.Select((v) => (SignatureType)v.Value)
						.ToList()
						)
					);
				}
			}
			#endregion ScanFunctionInformation/SignatureList

			#region ScanFunctionInformation/OutlinePdfList
			// OutlinePdf is looked up straight from scanNode without a parent check; if the path
			// does not match, the selection is empty and no key is added.
			nodeInfo = scanNode.SelectNodes("OutlinePdfList/OutlinePdf"); //OnOffValue
			if (nodeInfo != null && nodeInfo.Count > 0)
			{
				settingsToAdd.Add(Tokens.OutlinePdf, ScanSettingValues.FromValuesAllowingNull(
					 nodeInfo
					.AsNodes()
					.Select((n) => n.InnerText.ToInt32())
					.Where((i) => i.HasValue)
					.Select((i) => i == (int)OnOffValue.On)
					.ToList()
					)
				);
			}
			#endregion ScanFunctionInformation/OutlinePdfList

			#region ScanFunctionInformation/PdfViewModeSettingList
			// Both view-mode keys need the PdfViewModeSettingList parent; without it the
			// PdfViewModeSetting fields in a request read no device-offered choices.
			node = KTL.SelectSingleNode(scanNode, "PdfViewModeSettingList");
			if (node != null)
			{
				nodeInfo = node.SelectNodes("EnableList/Enable"); //EnableBooleanValue
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					settingsToAdd.Add(Tokens.OutPdfViewModeEnabled, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue)
						.Select((i) => i == (int)EnableBooleanValue.Enable)
						.ToList()
						)
					);
				}

				nodeInfo = node.SelectNodes("PdfViewModeList/PdfViewMode"); //PdfViewMode
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					settingsToAdd.Add(Tokens.OutPdfViewMode, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue && Enum.IsDefined(typeof(PdfViewMode), i.Value))
						.Select((v) => (PdfViewMode)v.Value)
						.ToList()
						)
					);
				}
			}
			#endregion ScanFunctionInformation/PdfViewModeSettingList

			#region ScanFunctionInformation/PdfWebOptimizationList
			// Web optimisation uses EnableBooleanValue for its truth test, even though the
			// OutlinePdf list just above uses OnOffValue.
			nodeInfo = scanNode.SelectNodes("PdfWebOptimizationList/PdfWebOptimization"); //EnableBooleanValue
			if (nodeInfo != null && nodeInfo.Count > 0)
			{
				settingsToAdd.Add(Tokens.OutPdfWebOptimisation, ScanSettingValues.FromValuesAllowingNull(
					 nodeInfo
					.AsNodes()
					.Select((n) => n.InnerText.ToInt32())
					.Where((i) => i.HasValue)
					.Select((i) => i == (int)EnableBooleanValue.Enable)
					.ToList()
					)
				);
			}
			#endregion ScanFunctionInformation/PdfWebOptimizationList

			#region ScanFunctionInformation/SearchablePDF
			// The SearchablePDF section fills four keys; its LanguageSelection and AdjustRotation
			// paths match the ones in the Ocr section but are stored under separate
			// OutSearchablePdf* tokens.
			node = KTL.SelectSingleNode(scanNode, "SearchablePDF");
			if (node != null)
			{
				nodeInfo = node.SelectNodes("EnableList/Enable"); //EnableBooleanValue
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					settingsToAdd.Add(Tokens.OutSearchablePdfEnabled, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue)
						.Select((i) => i == (int)EnableBooleanValue.Enable)
						.ToList()
						)
					);
				}

				nodeInfo = node.SelectNodes("LanguageSelectionList/LanguageSelection"); //LanguageSelector
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					settingsToAdd.Add(Tokens.OutSearchablePdfLangCode, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue && Enum.IsDefined(typeof(KmLanguageCode), i.Value))
						.Select((v) => (KmLanguageCode)v.Value)
						.ToList()
						)
					);
				}

				nodeInfo = node.SelectNodes("AdjustRotationList/AdjustRotation"); //EnableBooleanValue
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					settingsToAdd.Add(Tokens.OutSearchablePdfAdjustRotation, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue)
						.Select((v) => v == (int)EnableBooleanValue.Enable)
						.ToList()
						)
					);
				}

				nodeInfo = node.SelectNodes("DocumentNameAutoExtractionList/DocumentNameAutoExtraction"); //EnableBooleanValue
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					settingsToAdd.Add(Tokens.OutSearchablePdfNameExtraction, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue)
						.Select((v) => v == (int)EnableBooleanValue.Enable)
						.ToList()
						)
					);
				}
			}
			#endregion ScanFunctionInformation/SearchablePDF

			#region ScanFunctionInformation/PDFDocumentProperties
			// Only FileNameSetToTitle is read from PDFDocumentProperties; the title, subtitle and
			// keyword text come from ToStartJobRequest's parameters instead.
			nodeInfo = scanNode.SelectNodes("PDFDocumentProperties/FileNameSetToTitleList/FileNameSetToTitle"); //EnableBooleanValue
			if (nodeInfo != null && nodeInfo.Count > 0)
			{
				settingsToAdd.Add(Tokens.FileNameSetToTile, ScanSettingValues.FromValuesAllowingNull(
					 nodeInfo
					.AsNodes()
					.Select((n) => n.InnerText.ToInt32())
					.Where((i) => i.HasValue)
					.Select((v) => v == (int)EnableBooleanValue.Enable)
					.ToList()
					)
				);
			}
			#endregion ScanFunctionInformation/PDFDocumentProperties

			#region ScanFunctionInformation/Ocr
			// The Ocr section mirrors SearchablePDF but adds an OutputMethodList, filtered through
			// the OcrOutputMethod enum.
			node = KTL.SelectSingleNode(scanNode, "Ocr");
			if (node != null)
			{
				nodeInfo = node.SelectNodes("EnableList/Enable"); //EnableBooleanValue
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					settingsToAdd.Add(Tokens.OcrEnabled, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue)
						.Select((i) => i == (int)EnableBooleanValue.Enable)
						.ToList()
						)
					);
				}

				nodeInfo = node.SelectNodes("LanguageSelectionList/LanguageSelection"); //LanguageSelector
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					settingsToAdd.Add(Tokens.OcrLangCode, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue && Enum.IsDefined(typeof(KmLanguageCode), i.Value))
						.Select((v) => (KmLanguageCode)v.Value)
						.ToList()
						)
					);
				}

				nodeInfo = node.SelectNodes("AdjustRotationList/AdjustRotation"); //EnableBooleanValue
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					settingsToAdd.Add(Tokens.OcrAdjustRotation, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue)
						.Select((v) => v == (int)EnableBooleanValue.Enable)
						.ToList()
						)
					);
				}

				nodeInfo = node.SelectNodes("OutputMethodList/OutputMethod"); //OcrOutputMethod
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					settingsToAdd.Add(Tokens.OcrOutputMethod, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue && Enum.IsDefined(typeof(OcrOutputMethod), i.Value))
						.Select((v) => (OcrOutputMethod)v.Value)
						.ToList()
						)
					);
				}
			}
			#endregion ScanFunctionInformation/Ocr
			#endregion ScanFunctionInformation/

			#region ScanFunctionInformation/OriginalTypeInfo

			#region ScanFunctionInformation / ScanSetting
			#region ScanFunctionInformation / ScanSetting / Sharpness
			// Sharpness keeps every parsed integer with no enum check, so any number the device
			// lists is offered, including negative numbers.
			nodeInfo = scanNode.SelectNodes("Sharpness/Value"); // int
			if (nodeInfo != null && nodeInfo.Count > 0)
			{
				settingsToAdd.Add(Tokens.Sharpness, ScanSettingValues.FromValuesAllowingNull(
					 nodeInfo
					.AsNodes()
					.Select((n) => n.InnerText.ToInt32())
					.Where((i) => i.HasValue)
					.Select(i => i.Value)
					.ToList()
					)
				);
			}
			#endregion ScanFunctionInformation / ScanSetting / Sharpness

			#region ScanFunctionInformation / ScanSetting / ColorMode
			nodeInfo = scanNode.SelectNodes("ColorModeList/ColorMode"); // KmScanColorSettings
			if (nodeInfo != null && nodeInfo.Count > 0)
			{
				settingsToAdd.Add(Tokens.ScanColorSettings, ScanSettingValues.FromValuesAllowingNull(
					 nodeInfo
					.AsNodes()
					.Select((n) => n.InnerText.ToInt32())
					.Where((i) => i.HasValue && Enum.IsDefined(typeof(KmScanColorSettings), i.Value))
					.Select((v) => (KmScanColorSettings) v.Value)
					.ToList()
					)
				);
			}
			#endregion ScanFunctionInformation / ScanSetting / ColorMode

			#region ScanFunctionInformation / ScanSetting / Resolution
			// Resolutions are kept only when the integer is a defined KmScanResolution member.
			nodeInfo = scanNode.SelectNodes("ResolutionList/Resolution"); // KmScanResolution
			if (nodeInfo != null && nodeInfo.Count > 0)
			{
				settingsToAdd.Add(Tokens.ScanResolution, ScanSettingValues.FromValuesAllowingNull(
					 nodeInfo
					.AsNodes()
					.Select((n) => n.InnerText.ToInt32())
					.Where((i) => i.HasValue && Enum.IsDefined(typeof(KmScanResolution), i.Value))
					.Select((v) => (KmScanResolution) v.Value)
					.ToList()
					)
				);
			}
			#endregion ScanFunctionInformation / ScanSetting / Resolution

			#region ScanFunctionInformation / ScanSetting / TransferProtocol
			// The device's transfer protocols are recorded even though the request always asks for
			// WebDav.
			nodeInfo = scanNode.SelectNodes("TransferProtocolList/TransferProtocol"); // ImgTransfertProtocol
			if (nodeInfo != null && nodeInfo.Count > 0)
			{
				settingsToAdd.Add(Tokens.TransfertProtocol, ScanSettingValues.FromValuesAllowingNull(
					 nodeInfo
					.AsNodes()
					.Select((n) => n.InnerText.ToInt32())
					.Where((i) => i.HasValue && Enum.IsDefined(typeof(ImgTransfertProtocol), i.Value))
					.Select((v) => (ImgTransfertProtocol) v.Value)
					.ToList()
					)
				);
			}
			#endregion ScanFunctionInformation / ScanSetting / TransferProtocol

			#region ScanFunctionInformation / ScanSetting / ScanSizeInfo
			// Sizes split into three enum lists plus two custom ranges, all under ScanSizeInfo.
			node = KTL.SelectSingleNode(scanNode, "ScanSizeInfo");
			if (node != null)
			{
				nodeInfo = node.SelectNodes("ScanSizeList/ScanSize"); // ScanSize
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					settingsToAdd.Add(Tokens.ScanSizeValue, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue && Enum.IsDefined(typeof(ScanSize), i.Value))
						.Select((v) => (ScanSize) v.Value)
						.ToList()
						)
					);
				}

				nodeInfo = node.SelectNodes("FixedFormSizeList/FixedFormSize"); // FixedFormSize
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					settingsToAdd.Add(Tokens.ScanSizeFixedSize, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue && Enum.IsDefined(typeof(FixedFormSize), i.Value))
						.Select((v) => (FixedFormSize) v.Value)
						.ToList()
						)
					);
				}

				nodeInfo = node.SelectNodes("PhotoSizeList/PhotoSize"); // PhotoSize
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					settingsToAdd.Add(Tokens.ScanSizePhotoSizeValue, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue && Enum.IsDefined(typeof(PhotoSize), i.Value))
						.Select((v) => (PhotoSize)v.Value)
						.ToList()
						)
					);
				}

				// The custom X and Y ranges are added whenever ScanSizeInfo exists, even if no
				// list above was found. GetTagFloat is given 0 for each Min path and 9999 for each
				// Max path as its second argument, and its paths use "Max"/"Min" casing where
				// other sections use "MAX"/"MIN".
				var customNode = KTL.SelectSingleNode(node, "CustomSize"); // XYRange
				var sizeXMax = customNode.GetTagFloat("Max/X", 9999);
				var sizeXMin = customNode.GetTagFloat("Min/X", 0);
				var sizeYMax = customNode.GetTagFloat("Max/Y", 9999);
				var sizeYMin = customNode.GetTagFloat("Min/Y", 0);
				// X and Y are stored as separate ranges, and ToStartJobRequest pairs them back
				// into one tuple only when the settings hold both values.
				settingsToAdd.Add(Tokens.ScanSizeCustomSizeX, ScanSettingValues.FromRange(sizeXMin, sizeXMax));
				settingsToAdd.Add(Tokens.ScanSizeCustomSizeY, ScanSettingValues.FromRange(sizeYMin, sizeYMax));
			}
			#endregion ScanFunctionInformation / ScanSetting / ScanSizeInfo

			#region ScanFunctionInformation / ScanSetting / Direction
			// Direction values pass only when they are defined in KmScanDirection.
			nodeInfo = scanNode.SelectNodes("DirectionList/Direction"); // KmScanDirection
			if (nodeInfo != null && nodeInfo.Count > 0)
			{
				settingsToAdd.Add(Tokens.ScanDirection, ScanSettingValues.FromValuesAllowingNull(
					 nodeInfo
					.AsNodes()
					.Select((n) => n.InnerText.ToInt32())
					.Where((i) => i.HasValue && Enum.IsDefined(typeof(KmScanDirection), i.Value))
					.Select((v) => (KmScanDirection) v.Value)
					.ToList()
					)
				);
			}
			#endregion ScanFunctionInformation / ScanSetting / Direction

			#region ScanFunctionInformation / ScanSetting / Duplex
			// Duplex modes come from DuplexModeList and are filtered through KmScanDuplexSettings.
			nodeInfo = scanNode.SelectNodes("DuplexModeList/DuplexMode"); // KmScanDuplexSettings
			if (nodeInfo != null && nodeInfo.Count > 0)
			{

				settingsToAdd.Add(Tokens.ScanDuplexSettings, ScanSettingValues.FromValuesAllowingNull(
					 nodeInfo
					.AsNodes()
					.Select((n) => n.InnerText.ToInt32())
					.Where((i) => i.HasValue && Enum.IsDefined(typeof(KmScanDuplexSettings), i.Value))
					.Select((v) => (KmScanDuplexSettings) v.Value)
					.ToList()
					)
				);
			}
			#endregion ScanFunctionInformation / ScanSetting / Duplex

			#region ScanFunctionInformation / ScanSetting / BindingPosition
			// Binding positions come from BindingPositionList and are filtered through
			// KmScanBindingSettings.
			nodeInfo = scanNode.SelectNodes("BindingPositionList/BindingPosition"); // KmScanBindingSettings
			if (nodeInfo != null && nodeInfo.Count > 0)
			{
				settingsToAdd.Add(Tokens.ScanBindingSettings, ScanSettingValues.FromValuesAllowingNull(
					 nodeInfo
					.AsNodes()
					.Select((n) => n.InnerText.ToInt32())
					.Where((i) => i.HasValue && Enum.IsDefined(typeof(KmScanBindingSettings), i.Value))
					.Select((v) => (KmScanBindingSettings) v.Value)
					.ToList()
					)
				);
			}
			#endregion ScanFunctionInformation / ScanSetting / BindingPosition

			#region ScanFunctionInformation / ScanSetting / OriginalsSetting
			// The path goes two levels down, to OriginalsSetting/SettingDetails; the
			// mixed-original enum list and three on/off lists all depend on it.
			node = KTL.SelectSingleNode(scanNode, "OriginalsSetting/SettingDetails");
			if (node != null)
			{
				nodeInfo = node.SelectNodes("MixedOriginalList/MixedOriginal"); // MixedOriginal
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					settingsToAdd.Add(Tokens.ScanMixedOriginalValue, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue && Enum.IsDefined(typeof(MixedOriginal), i.Value))
						.Select((v) => (MixedOriginal)v.Value)
						.ToList()
						)
					);
				}

				nodeInfo = node.SelectNodes("ThinPaperOriginalList/ThinPaperOriginal"); // OnOffValue
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					settingsToAdd.Add(Tokens.ThinPaperOriginal, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue)
						.Select((i) => i == (int)OnOffValue.On)
						.ToList()
						)
					);
				}

				nodeInfo = node.SelectNodes("ZFoldedOriginalList/ZFoldedOriginal"); // OnOffValue
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					settingsToAdd.Add(Tokens.ZFoldedOriginal, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue)
						.Select((i) => i == (int)OnOffValue.On)
						.ToList()
						)
					);
				}

				nodeInfo = node.SelectNodes("LongOriginalList/LongOriginal"); // OnOffValue
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					settingsToAdd.Add(Tokens.LongOriginal, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue)
						.Select((i) => i == (int)OnOffValue.On)
						.ToList()
						)
					);
				}
			}
			#endregion ScanFunctionInformation / ScanSetting / OriginalsSetting

			#region ScanFunctionInformation / ScanSetting / Despeckle
			// Despeckle and BlankPageRemoval below are top-level lists that use EnableBooleanValue
			// for their truth test.
			nodeInfo = scanNode.SelectNodes("DespeckleList/Despeckle"); // EnableBooleanValue
			if (nodeInfo != null && nodeInfo.Count > 0)
			{
				settingsToAdd.Add(Tokens.DespeckleEnabled, ScanSettingValues.FromValuesAllowingNull(
					 nodeInfo
					.AsNodes()
					.Select((n) => n.InnerText.ToInt32())
					.Where((i) => i.HasValue)
					.Select((i) => i == (int)EnableBooleanValue.Enable)
					.ToList()
					)
				);
			}
			#endregion ScanFunctionInformation / ScanSetting / Despeckle

			#region ScanFunctionInformation / ScanSetting / BlankPageRemoval
			nodeInfo = scanNode.SelectNodes("BlankPageRemovalList/BlankPageRemoval"); // EnableBooleanValue
			if (nodeInfo != null && nodeInfo.Count > 0)
			{
				settingsToAdd.Add(Tokens.BlankPageRemoval, ScanSettingValues.FromValuesAllowingNull(
					 nodeInfo
					.AsNodes()
					.Select((n) => n.InnerText.ToInt32())
					.Where((i) => i.HasValue)
					.Select((i) => i == (int)EnableBooleanValue.Enable)
					.ToList()
					)
				);
			}
			#endregion ScanFunctionInformation / ScanSetting / BlankPageRemoval

			#region ScanFunctionInformation / ScanSetting / BookOriginal
			// The BookOriginal section holds both lists and ranges: the enable, output method,
			// opening method, frame erase enable, erase type and center erase lists are added only
			// when nodes exist, while all six erase-amount ranges are added whenever BookOriginal
			// itself exists.
			node = KTL.SelectSingleNode(scanNode, "BookOriginal");
			if (node != null)
			{
				nodeInfo = node.SelectNodes("BookOriginalValueList/Value"); // EnableBooleanValue
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					settingsToAdd.Add(Tokens.BookOriginalEnabled, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue)
						.Select((i) => i == (int)EnableBooleanValue.Enable)
						.ToList()
						)
					);
				}

				nodeInfo = node.SelectNodes("OutputMethodList/OutputMethod"); // BookOutputMethod
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					settingsToAdd.Add(Tokens.BookOutputMethod, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue && Enum.IsDefined(typeof(BookOutputMethod), i.Value))
						.Select((v) => (BookOutputMethod)v.Value)
						.ToList()
						)
					);
				}

				nodeInfo = node.SelectNodes("OpeningMethodList/OpeningMethod"); // OpeningMethod
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					settingsToAdd.Add(Tokens.BookOpeningMethod, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue && Enum.IsDefined(typeof(OpeningMethod), i.Value))
						.Select((v) => (OpeningMethod)v.Value)
						.ToList()
						)
					);
				}

				nodeInfo = node.SelectNodes("FrameEraseSetting/EnableList/Enable"); // EnableBooleanValue
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					settingsToAdd.Add(Tokens.BookFrameEraseEnabled, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue)
						.Select((i) => i == (int)EnableBooleanValue.Enable)
						.ToList()
						)
					);
				}

				nodeInfo = node.SelectNodes("FrameEraseSetting/EraseTypeList/EraseType"); // EraseType
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					settingsToAdd.Add(Tokens.BookFrameEraseType, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue && Enum.IsDefined(typeof(FrameEraseType), i.Value))
						.Select((v) => (FrameEraseType)v.Value)
						.ToList()
						)
					);
				}

				// GetTagFloat receives 0f with each MIN path and 999f with each MAX path; the one
				// minEraseAmount and maxEraseAmount pair is reassigned for each range, so each Add
				// must follow its own two reads.
				var minEraseAmount = node.GetTagFloat("FrameEraseSetting/EraseAmount/SettingRange/FrameAll/MIN", 0f);
				var maxEraseAmount = node.GetTagFloat("FrameEraseSetting/EraseAmount/SettingRange/FrameAll/MAX", 999f);
				settingsToAdd.Add(Tokens.BookFrameEraseAmount, ScanSettingValues.FromRange(minEraseAmount, maxEraseAmount));

				minEraseAmount = node.GetTagFloat("FrameEraseSetting/EraseAmount/SettingRange/FrameSeparate/Top/MIN", 0f);
				maxEraseAmount = node.GetTagFloat("FrameEraseSetting/EraseAmount/SettingRange/FrameSeparate/Top/MAX", 999f);
				settingsToAdd.Add(Tokens.BookSeparateEraseSettingsTop, ScanSettingValues.FromRange(minEraseAmount, maxEraseAmount));

				minEraseAmount = node.GetTagFloat("FrameEraseSetting/EraseAmount/SettingRange/FrameSeparate/Bottom/MIN", 0f);
				maxEraseAmount = node.GetTagFloat("FrameEraseSetting/EraseAmount/SettingRange/FrameSeparate/Bottom/MAX", 999f);
				settingsToAdd.Add(Tokens.BookSeparateEraseSettingsBottom, ScanSettingValues.FromRange(minEraseAmount, maxEraseAmount));

				minEraseAmount = node.GetTagFloat("FrameEraseSetting/EraseAmount/SettingRange/FrameSeparate/Left/MIN", 0f);
				maxEraseAmount = node.GetTagFloat("FrameEraseSetting/EraseAmount/SettingRange/FrameSeparate/Left/MAX", 999f);
				settingsToAdd.Add(Tokens.BookSeparateEraseSettingsLeft, ScanSettingValues.FromRange(minEraseAmount, maxEraseAmount));

				minEraseAmount = node.GetTagFloat("FrameEraseSetting/EraseAmount/SettingRange/FrameSeparate/Right/MIN", 0f);
				maxEraseAmount = node.GetTagFloat("FrameEraseSetting/EraseAmount/SettingRange/FrameSeparate/Right/MAX", 999f);
				settingsToAdd.Add(Tokens.BookSeparateEraseSettingsRight, ScanSettingValues.FromRange(minEraseAmount, maxEraseAmount));

				// The center erase on/off list is turned into bools with OnOffValue.On;
				// ToStartJobRequest later pairs it with BookCenterEraseAmount.
				nodeInfo = node.SelectNodes("CenterErase/CenterEraseList/Value"); // OnOffValue
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					settingsToAdd.Add(Tokens.BookCenterEraseSettings, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue)
						.Select((i) => i == (int)OnOffValue.On)
						.ToList()
						)
					);
				}

				// The center erase range is read from CenterErase/EraseAmount/SettingRange, a path
				// with no FrameAll or FrameSeparate level.
				minEraseAmount = node.GetTagFloat("CenterErase/EraseAmount/SettingRange/MIN", 0f);
				maxEraseAmount = node.GetTagFloat("CenterErase/EraseAmount/SettingRange/MAX", 999f);
				settingsToAdd.Add(Tokens.BookCenterEraseAmount, ScanSettingValues.FromRange(minEraseAmount, maxEraseAmount));
			}
			#endregion ScanFunctionInformation / ScanSetting / BookOriginal
			#endregion ScanFunctionInformation / ScanSetting

			#region ScanFunctionInformation / OriginalTypeInfo
			// The OriginalTypeInfo section fills the original type and photo type lists;
			// ToStartJobRequest reads the original type as a non-nullable value.
			node = KTL.SelectSingleNode(scanNode, "OriginalTypeInfo");
			if (node != null)
			{
				nodeInfo = node.SelectNodes("OriginalTypeList/OriginalType"); // OriginalType
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					settingsToAdd.Add(Tokens.ScanOriginalType, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue && Enum.IsDefined(typeof(OriginalType), i.Value))
						.Select((v) => (OriginalType) v.Value)
						.ToList()
						)
					);
				}

				nodeInfo = node.SelectNodes("PhotoTypeList/PhotoType"); // PhotoType
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					settingsToAdd.Add(Tokens.ScanOriginalPhotoType, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue && Enum.IsDefined(typeof(PhotoType), i.Value))
						.Select((v) => (PhotoType) v.Value)
						.ToList()
						)
					);
				}
			}
			#endregion ScanFunctionInformation / OriginalTypeInfo

			#region ScanFunctionInformation / BackgroundRemovalInfo
			node = KTL.SelectSingleNode(scanNode, "BackgroundRemovalInfo");
			if (node != null)
			{
				nodeInfo = node.SelectNodes("BackgroundRemovalLevel"); // int
				// A single BackgroundRemovalLevel element is treated as a count, not a level. If
				// it parses, levels from 1 up to one less than that count are listed: a text of 5
				// gives [1, 2, 3, 4], and 1 or lower gives an empty list that is still added. If
				// it does not parse, no key is added, and the else branch is not tried.
				if (nodeInfo != null && nodeInfo.Count == 1)
				{
					var total = nodeInfo[0].InnerText.ToInt32();
					if (total.HasValue)
					{
						var values = new List<BgRemovalLevel>();
						// The cast to BgRemovalLevel is not checked with Enum.IsDefined, so every
						// number in the loop is kept as it is.
						for (var i = 1; i < total.Value; i++)
						{
							values.Add((BgRemovalLevel) i);
						}
						// This path uses FromValues, while the path for several elements below
						// uses FromValuesAllowingNull.
						settingsToAdd.Add(Tokens.BgRemovalLevel, ScanSettingValues.FromValues(values));
					}
				}
				else if (nodeInfo != null && nodeInfo.Count > 0)
				{
					// With two or more BackgroundRemovalLevel elements, each parsed integer is
					// kept as a plain int, with no enum filter and no counting.
					settingsToAdd.Add(Tokens.BgRemovalLevel, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where(i => i.HasValue)
						.Select((i) => i.Value)
						.ToList()
						)
					);
				}

				nodeInfo = node.SelectNodes("BackgroundRemovalList/BackgroundRemoval"); // AutoManualEnum
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					settingsToAdd.Add(Tokens.BgRemovalValue, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue && Enum.IsDefined(typeof(AutoManualEnum), i.Value))
						.Select((v) => (AutoManualEnum) v.Value)
						.ToList()
						)
					);
				}

				nodeInfo = node.SelectNodes("BackgroundRemovalTypeList/BackgroundRemovalType"); // BgRemovalType
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					// Background removal types are the only enum list in this method built with
					// FromValues instead of FromValuesAllowingNull.
					settingsToAdd.Add(Tokens.BgRemovalType, ScanSettingValues.FromValues(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue && Enum.IsDefined(typeof(BgRemovalType), i.Value))
						.Select((v) => (BgRemovalType) v.Value)
						.ToList()
						)
					);
				}
			}
			#endregion ScanFunctionInformation / BackgroundRemovalInfo

			#region ScanFunctionInformation / DensityInfo
			node = KTL.SelectSingleNode(scanNode, "DensityInfo");
			if (node != null)
			{
				nodeInfo = node.SelectNodes("DensityList/Density"); // AutoManualEnum
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					settingsToAdd.Add(Tokens.ScanDensityValue, ScanSettingValues.FromValuesAllowingNull(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue && Enum.IsDefined(typeof(AutoManualEnum), i.Value))
						.Select((v) => (AutoManualEnum) v.Value)
						.ToList()
						)
					);
				}

				nodeInfo = node.SelectNodes("DensityLevel"); // DensityLevel
				if (nodeInfo != null && nodeInfo.Count > 0)
				{
					// Each DensityLevel element gives one integer, boxed as a JsonValue. This is
					// the only Add in the method that passes shouldBeDisplayed and a defaultValue
					// (0).
					settingsToAdd.Add(Tokens.ScanDensityLevel, ScanSettingValues.FromValues(
						 nodeInfo
						.AsNodes()
						.Select((n) => n.InnerText.ToInt32())
						.Where((i) => i.HasValue)
						.Select((i) => (JsonValue) i.Value)
						.ToList(),
						shouldBeDisplayed: true,
						defaultValue: 0
						)
					);
				}
			}
			#endregion ScanFunctionInformation / DensityInfo

			#region ScanFunctionInformation / SeparateScanModeList
			// The separate-scan list sits directly under scanNode, and its on/off values become
			// bools with OnOffValue.On.
			nodeInfo = scanNode.SelectNodes("SeparateScanModeList/SeparateScanMode"); // OnOffValue
			if (nodeInfo != null && nodeInfo.Count > 0)
			{
				settingsToAdd.Add(Tokens.SeparateScan, ScanSettingValues.FromValuesAllowingNull(
				nodeInfo.AsNodes()
					.Select((n) => n.InnerText.ToInt32())
					.Where((i) => i.HasValue)
					.Select((i) => i == (int)OnOffValue.On)
					.ToList()
					)
				);
			}
			#endregion ScanFunctionInformation /ScanSeparateScanModeList

			#endregion ScanFunctionInformation /OriginalTypeInfo

			// Holds only the keys whose sections the device sent, so callers must treat an absent
			// key as "no information".
			return settingsToAdd;
		}
		#endregion
		/// <summary>
		/// Returns a pair only when both keys hold values, reading them as nullable T. Example: X
		/// 210 and Y 297 give (210, 297); a missing X returns null at once without reading Y; X set
		/// and Y missing also gives null, so a partial size is never sent.
		/// </summary>
		private static ValueTuple<T, T>? ExtractDoubleValueTupleIfValid<T>(JsonObject settings, string value1Token, string value2Token)
			where T : struct
		{
			Contract.NotNull(settings);
			Contract.NotNull(value1Token);
			Contract.NotNull(value2Token);

			// required: false lets a missing key come back as null instead of going through Get's
			// default handling.
			var value1 = settings.Get<T?>(value1Token, required: false);
			if (!value1.HasValue)
			{
				return null;
			}
			var value2 = settings.Get<T?>(value2Token, required: false);
			if (!value2.HasValue)
			{
				return null;
			}
			// The values are unwrapped only after both checks, so .Value cannot be reached on an
			// empty nullable.
			return (value1.Value, value2.Value);
		}

		/// <summary>
		/// Pairs a nullable enable flag with a nullable value. Only a missing key gives null; a
		/// flag of false still yields a tuple. Example: enabled false with amount 5 gives (false,
		/// 5), while enabled true with no amount gives null.
		/// </summary>
		private static ValueTuple<bool, T>? ExtractEnableTupleIfValid<T>(JsonObject settings, string enabledToken, string valueToken)
			where T : struct
		{
			Contract.NotNull(settings);
			Contract.NotNull(enabledToken);
			Contract.NotNull(valueToken);

			// The flag is read first; when it is missing, the value key is not read at all.
			var enabled = settings.Get<bool?>(enabledToken, required: false);
			if (!enabled.HasValue)
			{
				return null;
			}
			var value = settings.Get<T?>(valueToken, required: false);
			if (!value.HasValue)
			{
				return null;
			}
			// Both parts are unwrapped only after their checks, so the tuple never holds a default
			// value in place of a missing one.
			return (enabled.Value, value.Value);
		}
	}
}
