/*
 * Discovers which scan settings an HP device supports over SOAP, and turns a user's chosen
 * settings into a scan ticket for that device. GetSupportedSettingsFromDevice requests the basic
 * option profile, then one file option profile for each file type of a single color mode.
 * BuildSupportedValues merges both kinds of profile into one dictionary keyed by the Tokens
 * strings. ScanTicket.FromSelectedValues reads those same keys back from a JSON object, filling
 * gaps with defaults, and SerializeTo writes the ticket out as XML. The Tokens strings are
 * therefore the shared contract between the values a client is offered and the values it sends
 * back.
 */
using NodaTime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.WES.HP;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Queues;
using Renvolia.WES.HP.SoapManagement;
namespace Renvolia.WES.Scan.HP
{
    /// <summary>
    /// Setting keys used in two places: as dictionary keys in BuildSupportedValues and as JSON keys
    /// in ScanTicket.FromSelectedValues, so changing a value changes both sides.
    /// PdfEncryptionPassword is read by FromSelectedValues but is never advertised by
    /// BuildSupportedValues.
    /// </summary>
    public static class Tokens
    {
        public static readonly string BackgroundCleanup = "BackgroundCleanup";
        public static readonly string BlankImageRemoval = "BlankImageRemoval";
        public static readonly string ColorDropoutMode = "ColorDropoutMode";
        public static readonly string ColorMode = "ColorMode";
        public static readonly string ContrastAdjustment = "ContrastAdjustment";
        public static readonly string CropMode = "CropMode";
        public static readonly string CustomLength = "CustomLength";
        public static readonly string CustomWidth = "CustomWidth";
        public static readonly string DarknessAdjustment = "DarknessAdjustment";
        public static readonly string DuplexFormat = "DuplexFormat";
        public static readonly string FileType = "FileType";
        public static readonly string EnableJobAssembly = "EnableJobAssembly";
        public static readonly string MediaOrientation = "MediaOrientation";
        public static readonly string MediaSize = "MediaSize";
        public static readonly string MediaSource = "MediaSource";
        public static readonly string MediaWeightAdjustment = "MediaWeightAdjustment";
        public static readonly string MissfeedDetectionMode = "MissfeedDetectionMode";
        public static readonly string OutputQuality = "OutputQuality";
        public static readonly string PlexMode = "PlexMode";
        public static readonly string EnablePreview = "EnablePreview";
        public static readonly string EnableProgressDialog = "EnableProgressDialog";
        public static readonly string Resolution = "Resolution";
        public static readonly string SharpnessAdjustment = "SharpnessAdjustment";
        public static readonly string TextPhotoOptimization = "TextPhotoOptimization";
        // HpFileOptions
        public static readonly string OcrLanguage = "OcrLanguage";
        public static readonly string PdfCompressionMode = "PdfCompressionMode";
        public static readonly string PdfEncryptionPassword = "PdfEncryptionPassword";
        public static readonly string TiffCompressionMode = "TiffCompressionMode";
        public static readonly string XpsCompressionMode = "XpsCompressionMode";
    }
    public class HpOxpdScanHandler : WesScanHandler
    {
        public HpOxpdScanHandler(Watchdoc.SpoolMonitor.WatchdocContext ctx, JobQueue queue, WesInstance instance, IClock clock = null)
            : base(ctx, queue, instance, clock)
        {
        }

        // Retrieves all the possible values that the given device can support
        public async Task<Dictionary<string, ScanSettingValues>> GetSupportedSettingsFromDevice(HPDevice device, CancellationToken ct)
        {
            // Requests the basic option profile in Job mode, the same transmission mode that
            // FromSelectedValues later writes into the ticket.
            var r = await device.SendSoapCommand(() => HPSoapMessageBuilder.GetBasicOptionProfile(TransmissionMode.Job), ct);

            // A null parse result stops discovery with an exception that names the queue id rather
            // than the device.
            var basicOptionsProfile = BasicOptionsSupported.ParseFrom(r, true);
            if (basicOptionsProfile == null) throw new InvalidOperationException("Device[" + this.Queue.Id + "] Could not retrieve basicOptionsProfile");

            // Auto is preferred. If the profile has no Auto entry, the dictionary's first
            // enumerated pair is used instead. First() throws if the profile reports no color
            // modes at all.
            ScanColorMode colorMode = ScanColorMode.Auto;
            List<FileType> fileTypes;

            var foundMode = basicOptionsProfile.FileTypesByColorMode.TryGetValue(colorMode, out fileTypes);
            if (!foundMode)
            {
                var first = basicOptionsProfile.FileTypesByColorMode.First();
                fileTypes = first.Value;
                colorMode = first.Key;
            }

            var fileOptions = new List<HpFileOptionsSupported>();
            // Runs one SOAP round trip per file type, awaited one after another, and only for the
            // chosen color mode. For example, if Auto maps to [Pdf, Tiff], two file option
            // requests are sent.
            foreach (var fileType in fileTypes)
            {
                var f = await device.SendSoapCommand(() => HPSoapMessageBuilder.GetFileOptionProfile(fileType, colorMode), ct);

                fileOptions.Add(HpFileOptionsSupported.ParseFrom(f, false));
            }

            return this.BuildSupportedValues(basicOptionsProfile, fileOptions);
        }

        /// <summary>
        /// Builds the supported-values dictionary from profiles that were already parsed, so it can
        /// run without a device. Range settings pass the tuple's Item1 and Item2 to FromRange, and
        /// list settings pass the list to FromValues. Each token is added exactly once, because
        /// Dictionary.Add throws on a duplicate key.
        /// </summary>
        public Dictionary<string, ScanSettingValues> BuildSupportedValues(BasicOptionsSupported basicOptionsProfile, List<HpFileOptionsSupported> fileOptionsProfiles)
        {
            Dictionary<string, ScanSettingValues> values = new Dictionary<string, ScanSettingValues>();
            values.Add(Tokens.BackgroundCleanup, ScanSettingValues.FromRange(basicOptionsProfile.BackgroundCleanups.Item1, basicOptionsProfile.BackgroundCleanups.Item2));
            values.Add(Tokens.BlankImageRemoval, ScanSettingValues.FromValues(basicOptionsProfile.BlankImageRemovals));
            values.Add(Tokens.ColorDropoutMode, ScanSettingValues.FromValues(basicOptionsProfile.ColorDropoutSupported));
            // The advertised color modes are the keys of FileTypesByColorMode.
            values.Add(Tokens.ColorMode, ScanSettingValues.FromValues(basicOptionsProfile.FileTypesByColorMode.Select(kvp => kvp.Key).ToList()));
            values.Add(Tokens.ContrastAdjustment, ScanSettingValues.FromRange(basicOptionsProfile.ContrastAdjustments.Item1, basicOptionsProfile.ContrastAdjustments.Item2));
            values.Add(Tokens.CropMode, ScanSettingValues.FromValues(basicOptionsProfile.CropModes));
            values.Add(Tokens.CustomLength, ScanSettingValues.FromRange(basicOptionsProfile.CustomLengthRange.Item1, basicOptionsProfile.CustomLengthRange.Item2));
            values.Add(Tokens.CustomWidth, ScanSettingValues.FromRange(basicOptionsProfile.CustomWidthRange.Item1, basicOptionsProfile.CustomWidthRange.Item2));
            values.Add(Tokens.DarknessAdjustment, ScanSettingValues.FromRange(basicOptionsProfile.DarknessAdjustments.Item1, basicOptionsProfile.DarknessAdjustments.Item2));
            values.Add(Tokens.DuplexFormat, ScanSettingValues.FromValues(basicOptionsProfile.DuplexFormats));
            // File types are the union across all color modes with duplicates removed. For
            // example, {Color:[Pdf, Jpeg], Gray:[Pdf]} gives [Pdf, Jpeg]. This can include types
            // whose file options were not queried, because the file option requests covered only
            // one color mode.
            values.Add(Tokens.FileType, ScanSettingValues.FromValues(basicOptionsProfile.FileTypesByColorMode.SelectMany(kvp => kvp.Value).Distinct().ToList()));
            values.Add(Tokens.EnableJobAssembly, ScanSettingValues.FromValues(basicOptionsProfile.JobAssemblies));
            values.Add(Tokens.MediaOrientation, ScanSettingValues.FromValues(basicOptionsProfile.MediaOrientations));
            values.Add(Tokens.MediaSize, ScanSettingValues.FromValues(basicOptionsProfile.MediaSizes));
            values.Add(Tokens.MediaSource, ScanSettingValues.FromValues(basicOptionsProfile.MediaSources));
            values.Add(Tokens.MediaWeightAdjustment, ScanSettingValues.FromValues(basicOptionsProfile.MediaWeightAdjustments));
            values.Add(Tokens.MissfeedDetectionMode, ScanSettingValues.FromValues(basicOptionsProfile.MisfeedDetectionModes));
            values.Add(Tokens.OutputQuality, ScanSettingValues.FromValues(basicOptionsProfile.OutputQualities));
            values.Add(Tokens.PlexMode, ScanSettingValues.FromValues(basicOptionsProfile.PlexModes));
            // Preview and progress dialog are not reported by the device; both booleans are always
            // offered. FromSelectedValues nonetheless forces EnableProgressDialog to On.
            values.Add(Tokens.EnablePreview, ScanSettingValues.FromValues(new List<bool> { true, false }));
            values.Add(Tokens.EnableProgressDialog, ScanSettingValues.FromValues(new List<bool> { true, false }));
            values.Add(Tokens.Resolution, ScanSettingValues.FromValues(basicOptionsProfile.Resolutions));
            values.Add(Tokens.SharpnessAdjustment, ScanSettingValues.FromRange(basicOptionsProfile.SharpnessAdjustments.Item1, basicOptionsProfile.SharpnessAdjustments.Item2));
            values.Add(Tokens.TextPhotoOptimization, ScanSettingValues.FromValues(basicOptionsProfile.TextPhotoOptimizations));

            // Each file option list is the deduplicated union over every file option profile. An
            // empty profile list yields empty value lists instead of missing keys.
            values.Add(Tokens.OcrLanguage, ScanSettingValues.FromValues(fileOptionsProfiles.SelectMany(f => f.OcrLanguagesSupported).Distinct().ToList()));
            values.Add(Tokens.PdfCompressionMode, ScanSettingValues.FromValues(fileOptionsProfiles.SelectMany(f => f.PdfCompressionModesSupported).Distinct().ToList()));
            values.Add(Tokens.TiffCompressionMode, ScanSettingValues.FromValues(fileOptionsProfiles.SelectMany(f => f.TiffCompressionModesSupported).Distinct().ToList()));
            values.Add(Tokens.XpsCompressionMode, ScanSettingValues.FromValues(fileOptionsProfiles.SelectMany(f => f.XpsCompressionModesSupported).Distinct().ToList()));

            return values;
        }
    }

    /// <summary>
    /// The full set of parameters for one scan job as sent to the device. Metadata is not set by
    /// FromSelectedValues, and SerializeTo only writes it when it is non-null.
    /// </summary>
    public class ScanTicket
    {
        public BasicScanOptions BasicOptions;

        public HPSoapMessageBuilder.WebResourceWithTimeout Callback;
        public HPSoapMessageBuilder.WebResourceWithTimeoutAndRetry Destination;

        public HpFileOptions FileOptions;
        public ScanMetadata Metadata;

        public string ScanFileNameBase;
        public TransmissionMode TransmissionMode;

        /// <summary>
        /// Each basic setting is read as a nullable value, and an absent key falls back to a
        /// BasicScanOptions default. CustomLength, CustomWidth and every file option stay null when
        /// absent. EnablePreview defaults to Off, and EnableProgressDialog is always On whatever
        /// the user sent. The Uri constructor throws on a null or malformed destinationUri. The
        /// destination uses the Plain binding, a connection timeout of 1, a response timeout of 5,
        /// and 3 retries at an interval of 1.
        /// </summary>
        public static ScanTicket FromSelectedValues(Renvolia.Serialization.Json.JsonObject userSettings, string callbackUri, string destinationUri)
        {
            var ret = new ScanTicket()
            {
                BasicOptions = new BasicScanOptions()
                {
                    BackgroundCleanup = userSettings.Get<int?>(Tokens.BackgroundCleanup) ?? BasicScanOptions.DefaultBackgroundCleanup,
                    CropMode = userSettings.Get<CropMode?>(Tokens.CropMode) ?? BasicScanOptions.DefaultCropMode,
                    BlankImageRemoval = userSettings.Get<OnOff?>(Tokens.BlankImageRemoval) ?? BasicScanOptions.DefaultBlankImageRemoval,
                    ColorDropoutMode = userSettings.Get<ColorDropoutMode?>(Tokens.ColorDropoutMode) ?? BasicScanOptions.DefaultColorDropoutMode,
                    ColorMode = userSettings.Get<ScanColorMode?>(Tokens.ColorMode) ?? BasicScanOptions.DefaultColorMode,
                    ContrastAdjustment = userSettings.Get<int?>(Tokens.ContrastAdjustment) ?? BasicScanOptions.DefaultContrastAdjustment,
                    CustomLength = userSettings.Get<float?>(Tokens.CustomLength),
                    CustomWidth = userSettings.Get<float?>(Tokens.CustomWidth),
                    DarknessAdjustment = userSettings.Get<int?>(Tokens.DarknessAdjustment) ?? BasicScanOptions.DefaultDarknessAdjustment,
                    DuplexFormat = userSettings.Get<ScanDuplexFormat?>(Tokens.DuplexFormat) ?? BasicScanOptions.DefaultDuplexFormat,
                    EnableJobAssembly = userSettings.Get<OnOff?>(Tokens.EnableJobAssembly) ?? BasicScanOptions.DefaultEnableJobAssembly,
                    EnablePreview = userSettings.Get<OnOff?>(Tokens.EnablePreview) ?? OnOff.Off,
                    EnableProgressDialog = OnOff.On,
                    FileType = userSettings.Get<FileType?>(Tokens.FileType) ?? BasicScanOptions.DefaultFileType,
                    MediaOrientation = userSettings.Get<MediaOrientation?>(Tokens.MediaOrientation) ?? BasicScanOptions.DefaultMediaOrientation,
                    MediaSize = userSettings.Get<MediaSize?>(Tokens.MediaSize) ?? BasicScanOptions.DefaultMediaSize,
                    MediaSource = userSettings.Get<MediaSource?>(Tokens.MediaSource) ?? BasicScanOptions.DefaultMediaSource,
                    MediaWeightAdjustment = userSettings.Get<MediaWeightAdjustment?>(Tokens.MediaWeightAdjustment) ?? BasicScanOptions.DefaultMediaWeightAdjustment,
                    MissfeedDetectionMode = userSettings.Get<OnOff?>(Tokens.MissfeedDetectionMode) ?? BasicScanOptions.DefaultMissfeedDetectionMode,
                    OutputQuality = userSettings.Get<OutputQuality?>(Tokens.OutputQuality) ?? BasicScanOptions.DefaultOutputQuality,
                    PlexMode = userSettings.Get<PlexMode?>(Tokens.PlexMode) ?? BasicScanOptions.DefaultPlexMode,
                    Resolution = userSettings.Get<ScanResolution?>(Tokens.Resolution) ?? BasicScanOptions.DefaultResolution,
                    SharpnessAdjustment = userSettings.Get<int?>(Tokens.SharpnessAdjustment) ?? BasicScanOptions.DefaultSharpnessAdjustment,
                    TextPhotoOptimization = userSettings.Get<TextPhotoOptimization?>(Tokens.TextPhotoOptimization) ?? BasicScanOptions.DefaultTextPhotoOptimization
                },
                FileOptions = new HpFileOptions()
                {
                    OcrLanguage = userSettings.Get<OcrLanguage?>(Tokens.OcrLanguage),
                    PdfCompressionMode = userSettings.Get<CompressionMode?>(Tokens.PdfCompressionMode),
                    PdfEcryptionPassword = userSettings.Get<string>(Tokens.PdfEncryptionPassword),
                    TiffCompressionMode = userSettings.Get<TiffCompressionMode?>(Tokens.TiffCompressionMode),
                    XpsCompressionMode = userSettings.Get<CompressionMode?>(Tokens.XpsCompressionMode)
                },
                ScanFileNameBase = "ScanFile",
                TransmissionMode = TransmissionMode.Job,
                Destination = new HPSoapMessageBuilder.WebResourceWithTimeoutAndRetry()
                {
                    Binding = HPSoapMessageBuilder.WebApplicationBinding.Plain,
                    ConnectionTimeout = 1,
                    MaxConsecutiveRetries = 3,
                    ResponseTimeout = 5,
                    RetryInterval = 1,
                    Uri = new Uri(destinationUri)
                }
            };

            // The callback is optional and is only created for a non-empty URI. Unlike the
            // destination, it uses the Soap12 binding and has no retry settings.
            if (!string.IsNullOrEmpty(callbackUri))
            {
                ret.Callback = new HPSoapMessageBuilder.WebResourceWithTimeout()
                {
                    Binding = HPSoapMessageBuilder.WebApplicationBinding.Soap12,
                    ConnectionTimeout = 1,
                    ResponseTimeout = 5,
                    Uri = new Uri(callbackUri)
                };
            }

            return ret;
        }

        /// <summary>
        /// Elements are written in a fixed order: basicOptions, optional callback, destination,
        /// fileOptions, optional metadata, scanFileNameBase, transmissionMode. rootNodeName and
        /// nsName affect only the root element and basicOptions, while the other children always
        /// use the "scan" and "common" prefixes. With the defaults, the root is "scan:scanTicket".
        /// </summary>
        public void SerializeTo(Renvolia.Serialization.Xml.CrystalXmlBuilder builder, string rootNodeName = "scanTicket", string nsName = "scan")
        {
            builder.BeginElement(nsName + ":" + rootNodeName);

            this.BasicOptions.SerializeTo(builder, "basicOptions", nsName);
            if (this.Callback != null)
            {
                this.Callback.SerializeTo(builder, "scan:callback", "common");
            }
            // Destination is not null-checked. FromSelectedValues always sets it, but a ticket
            // built any other way must set it too.
            this.Destination.SerializeTo(builder, "scan:destination", "common");
            this.FileOptions.SerializeTo(builder, "fileOptions", "scan");
            if (this.Metadata != null)
            {
                this.Metadata.SerializeTo(builder, "metadata", "scan");
            }
            builder.WriteField("scan:scanFileNameBase", this.ScanFileNameBase);
            // The enum member name is written as text, for example "Job".
            builder.WriteField("scan:transmissionMode", this.TransmissionMode.ToString());

            builder.EndElement(nsName + ":" + rootNodeName);
        }

    }
}
