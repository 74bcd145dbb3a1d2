/*
 * Converts a JSON settings object into a Xerox ScanJobTicket model, in two layouts that differ
 * only in where the resolution and contrast options sit. Each method reads every scan option from
 * the settings with a typed Get call keyed by a Tokens member, and nests the values into a freshly
 * built ticket object graph. Input options come from the settings: color mode, sides, original
 * type, image options, layout adjustment and image settings. The output destination, its friendly
 * name, host and login source, and the three metadata entries are fixed literals. Resolution and
 * media size type pass through the SerializableResolution and SerializableMediaSizeType conversion
 * helpers before being stored. The class keeps no state, so the two methods can be called in any
 * order.
 */
using System.Collections.Generic;
using Renvolia.Serialization.Json;
using Renvolia.WES.Xerox.Scan.Models;

namespace Renvolia.Watchdoc.SpoolMonitor.WES.Xerox
{
	/// <summary>
	/// Holds no fields, so calls to either method share nothing and concurrent callers do not
	/// interfere with each other.
	/// </summary>
	public static class XeroxScanSettings
	{
		/// <summary>
		/// Produces the layout that carries Resolution and Contrast inside Input.ImageOptions.
		/// JobName is always "Scan" and SchemaVersion is always left null, whatever the settings
		/// contain.
		/// </summary>
		public static ScanJobTicket ToScanJobTicket(JsonObject settings)
		{
			// Side1 and Side2 of InputEdgeErase read the same tokens, so both sides always get
			// identical units and margins. For example, an EdgeEraseTop of 3 sets Top to 3 on
			// Side1 and on Side2 alike. The destination fields and the Name, Title and Author
			// metadata entries are constants and do not vary with the settings. Only
			// DocumentFormat and MasterPassword in the output section come from the settings.
			var scanJobTicket = new ScanJobTicket
				{
					SchemaVersion = null,
					JobDescription = new JobDescription
					{
						JobName = "Scan",
					},
					JobProcessing = new JobProcessing
					{
						Input = new Input
						{
							ColorMode = settings.Get<ColorMode?>(Tokens.ColorMode),
							Sides = settings.Get<Sides?>(Tokens.Sides),
							OriginalType = new OriginalType
							{
								DocumentImageMode = settings.Get<DocumentImageMode?>(Tokens.DocumentImageMode),
								OriginalSubType = settings.Get<OriginalSubType?>(Tokens.OriginalSubType),
							},
							ImageOptions = new ImageOptions
							{
								AutoExposure = settings.Get<AutoExposure?>(Tokens.AutoExposure),
								Darkness = settings.Get<int?>(Tokens.Darkness),
								Sharpness = settings.Get<int?>(Tokens.Sharpness),
								Saturation = settings.Get<int?>(Tokens.Saturation),
								Resolution = SerializableResolution.FromResolution(settings.Get<Resolution?>(Tokens.Resolution)),
								Contrast = new Contrast
								{
									ContrastType = settings.Get<ContrastType?>(Tokens.ContrastType),
									ManualValue = settings.Get<int?>(Tokens.ContrastManualValue)
								}
							},
							LayoutAdjustment = new LayoutAdjustment
							{
								InputOrientation = settings.Get<InputOrientation?>(Tokens.InputOrientation),
								InputMediaSize = new InputMediaSize
									{
										MediaSizeType = SerializableMediaSizeType.FromMediaSizeType(settings.Get<MediaSizeType?>(Tokens.MediaSizeType)),
										Dimensions = new MediaSize
										{
											XDimension = settings.Get<int?>(Tokens.XDimension),
											YDimension = settings.Get<int?>(Tokens.YDimension),
										}
									},
								InputEdgeErase = new InputEdgeErase
									{
										Side1 = new InputEdgeEraseSide
										{
											SideEdgeEraseUnits = settings.Get<SideEdgeEraseUnits?>(Tokens.SideEdgeEraseUnits),
											ManualValue = new InputEdgeEraseSettingsType
											{
												Bottom = settings.Get<int?>(Tokens.EdgeEraseBottom),
												Left = settings.Get<int?>(Tokens.EdgeEraseLeft),
												Right = settings.Get<int?>(Tokens.EdgeEraseRight),
												Top = settings.Get<int?>(Tokens.EdgeEraseTop)
											}
										},
										Side2 = new InputEdgeEraseSide
										{
											SideEdgeEraseUnits = settings.Get<SideEdgeEraseUnits?>(Tokens.SideEdgeEraseUnits),
											ManualValue = new InputEdgeEraseSettingsType
											{
												Bottom = settings.Get<int?>(Tokens.EdgeEraseBottom),
												Left = settings.Get<int?>(Tokens.EdgeEraseLeft),
												Right = settings.Get<int?>(Tokens.EdgeEraseRight),
												Top = settings.Get<int?>(Tokens.EdgeEraseTop)
											}
										}
									}
							},
							ImageSettings = new ImageSettings
								{
									BitsPerPixel = settings.Get<int?>(Tokens.BitsPerPixel),
									CompressionQualitySetting = new CompressionQualitySetting
									{
										CompressionCompatibility = settings.Get<CompressionCompatibility?>(Tokens.CompressionCompatibility),
										CompressionQuality = settings.Get<CompressionQuality?>(Tokens.CompressionQuality)
									},
									OptimizedForFastWebView = settings.Get<bool?>(Tokens.OptimizedForFastWebView),
									SearchableText = settings.Get<SearchableText?>(Tokens.SearchableText),
									SourceDocumentLanguages = settings.Get<string>(Tokens.SourceDocumentLanguages)
								}
						},
						Output = new Output
						{
							Destination = new Destination
							{
								DestinationType = DestinationType.XrxScanWebService,
								ManualValue = new ManualValue
								{
									FriendlyName = "WEB_SVC",
									DocumentName = "document name",
									LoginSource = new LoginSource
									{
										LoginSourceType = "None"
									},
									Host = "Web Service",
									ValidateCertificate = true,
									DocumentFormat = settings.Get<DocumentFormat?>(Tokens.DocumentFormat),
									DocumentSecurity = new DocumentSecurity
									{
										MasterPassword = settings.Get<string>(Tokens.MasterPassword)
									}
								}
							},
							MetaData = new List<MetaData>
							{
								new MetaData { MetaDataFieldName = "Name", MetaDataType = "string", MetaDataValue = "Name value" },
								new MetaData { MetaDataFieldName = "Title", MetaDataType = "string", MetaDataValue = "Title value" },
								new MetaData { MetaDataFieldName = "Author", MetaDataType = "string", MetaDataValue = "Author value" }
							}
						}
					}
				};

			// Every object in the graph is created with new during this call, so a caller can
			// alter the returned ticket without affecting tickets built later.
			return scanJobTicket;
		}

		/// <summary>
		/// Builds the same ticket as ToScanJobTicket, except that Resolution and Contrast move out
		/// of Input.ImageOptions into an ImageOptions block under Output. Here Input.ImageOptions
		/// keeps only AutoExposure, Darkness, Sharpness and Saturation.
		/// </summary>
		public static ScanJobTicket ToScanJobTicketAlta(JsonObject settings)
		{
			// When adding or renaming a setting, keep this tree in step with ToScanJobTicket.
			// Apart from where resolution and contrast are placed, every node and token is
			// repeated here, including the identical Side1 and Side2 edge erase values and the
			// fixed destination and metadata literals.
			var scanJobTicket = new ScanJobTicket
				{
					SchemaVersion = null,
					JobDescription = new JobDescription
					{
						JobName = "Scan",
					},
					JobProcessing = new JobProcessing
					{
						Input = new Input
						{
							ColorMode = settings.Get<ColorMode?>(Tokens.ColorMode),
							Sides = settings.Get<Sides?>(Tokens.Sides),
							OriginalType = new OriginalType
							{
								DocumentImageMode = settings.Get<DocumentImageMode?>(Tokens.DocumentImageMode),
								OriginalSubType = settings.Get<OriginalSubType?>(Tokens.OriginalSubType),
							},
							ImageOptions = new ImageOptions
							{
								AutoExposure = settings.Get<AutoExposure?>(Tokens.AutoExposure),
								Darkness = settings.Get<int?>(Tokens.Darkness),
								Sharpness = settings.Get<int?>(Tokens.Sharpness),
								Saturation = settings.Get<int?>(Tokens.Saturation)
							},
							LayoutAdjustment = new LayoutAdjustment
							{
								InputOrientation = settings.Get<InputOrientation?>(Tokens.InputOrientation),
								InputMediaSize = new InputMediaSize
								{
									MediaSizeType = SerializableMediaSizeType.FromMediaSizeType(settings.Get<MediaSizeType?>(Tokens.MediaSizeType)),
									Dimensions = new MediaSize
									{
										XDimension = settings.Get<int?>(Tokens.XDimension),
										YDimension = settings.Get<int?>(Tokens.YDimension),
									}
								},
								InputEdgeErase = new InputEdgeErase
								{
									Side1 = new InputEdgeEraseSide
									{
										SideEdgeEraseUnits = settings.Get<SideEdgeEraseUnits?>(Tokens.SideEdgeEraseUnits),
										ManualValue = new InputEdgeEraseSettingsType
										{
											Bottom = settings.Get<int?>(Tokens.EdgeEraseBottom),
											Left = settings.Get<int?>(Tokens.EdgeEraseLeft),
											Right = settings.Get<int?>(Tokens.EdgeEraseRight),
											Top = settings.Get<int?>(Tokens.EdgeEraseTop)
										}
									},
									Side2 = new InputEdgeEraseSide
									{
										SideEdgeEraseUnits = settings.Get<SideEdgeEraseUnits?>(Tokens.SideEdgeEraseUnits),
										ManualValue = new InputEdgeEraseSettingsType
										{
											Bottom = settings.Get<int?>(Tokens.EdgeEraseBottom),
											Left = settings.Get<int?>(Tokens.EdgeEraseLeft),
											Right = settings.Get<int?>(Tokens.EdgeEraseRight),
											Top = settings.Get<int?>(Tokens.EdgeEraseTop)
										}
									}
								}
							},
							ImageSettings = new ImageSettings
							{
								BitsPerPixel = settings.Get<int?>(Tokens.BitsPerPixel),
								CompressionQualitySetting = new CompressionQualitySetting
								{
									CompressionCompatibility = settings.Get<CompressionCompatibility?>(Tokens.CompressionCompatibility),
									CompressionQuality = settings.Get<CompressionQuality?>(Tokens.CompressionQuality)
								},
								OptimizedForFastWebView = settings.Get<bool?>(Tokens.OptimizedForFastWebView),
								SearchableText = settings.Get<SearchableText?>(Tokens.SearchableText),
								SourceDocumentLanguages = settings.Get<string>(Tokens.SourceDocumentLanguages)
							}
						},
						Output = new Output
						{
							Destination = new Destination
							{
								DestinationType = DestinationType.XrxScanWebService,
								ManualValue = new ManualValue
								{
									FriendlyName = "WEB_SVC",
									DocumentName = "document name",
									LoginSource = new LoginSource
									{
										LoginSourceType = "None"
									},
									Host = "Web Service",
									ValidateCertificate = true,
									DocumentFormat = settings.Get<DocumentFormat?>(Tokens.DocumentFormat),
									DocumentSecurity = new DocumentSecurity
									{
										MasterPassword = settings.Get<string>(Tokens.MasterPassword)
									}
								}
							},
							ImageOptions = new ImageOptions
							{
								Resolution = SerializableResolution.FromResolution(settings.Get<Resolution?>(Tokens.Resolution)),
								Contrast = new Contrast
								{
									ContrastType = settings.Get<ContrastType?>(Tokens.ContrastType),
									ManualValue = settings.Get<int?>(Tokens.ContrastManualValue)
								}
							},
							MetaData = new List<MetaData>
							{
								new MetaData { MetaDataFieldName = "Name", MetaDataType = "string", MetaDataValue = "Name value" },
								new MetaData { MetaDataFieldName = "Title", MetaDataType = "string", MetaDataValue = "Title value" },
								new MetaData { MetaDataFieldName = "Author", MetaDataType = "string", MetaDataValue = "Author value" }
							}
						}
					}
				};

			// This method assigns Output.ImageOptions, which ToScanJobTicket never sets. Code that
			// reads resolution or contrast from the ticket must therefore look under Input for one
			// layout and under Output for the other.
			return scanJobTicket;
		}
	}
}
