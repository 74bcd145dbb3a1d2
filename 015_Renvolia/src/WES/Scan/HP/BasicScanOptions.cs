using Renvolia.Serialization.Xml;

namespace Renvolia.WES.Scan.HP
{
    /// <summary>
    /// Plain public fields holding one scan job's basic settings. SerializeTo writes them as a
    /// scan:basicOptions element. Enum fields are written with ToString, so the enum member names
    /// are the exact XML text sent, and renaming a member changes the request.
    /// </summary>
    public class BasicScanOptions
    {
        /// <summary>
        /// Background Cleanup
        /// Documents may have faint images because the ink from the reverse side bleeds through, or an ink stamp might appear on the scanned document. If the document is scanned with one side facing down, you can improve the image by reducing the faint images created by the second type of problem using the Background Cleanup feature.
        /// background_cleanup
        /// Value stored in a 9-byte array. 
        /// The each byte’s value will be in the range [0, 8], where 0 represents no cleanup and 8 represents the maximum cleanup.
        /// </summary>
        public int BackgroundCleanup;

        /// <summary>
        /// Blank Image Removal
        /// Use this feature to create a file that does not contain any blank pages. 
        /// Blank pages will be removed from the scanned image. 
        /// blank_image_removal
        /// OnOff
        /// </summary>
        public OnOff BlankImageRemoval;

        /// <summary>
        /// Color Dropout Mode
        /// This feature is used to remove any colored information. 
        /// This is useful when a form contains only black text in one color with red or other colors on it. 
        /// You can scan with this option, to look only at the black information.
        /// color_dropout_mode
        /// ColorDropoutMode
        /// </summary>
        public ColorDropoutMode ColorDropoutMode;

        /// <summary>
        /// Color Mode
        /// Scans the document in grayscale or color.
        /// color_mode
        /// </summary>
        public ScanColorMode ColorMode;

        /// <summary>
        /// Contrast Adjustment
        /// Makes light colors lighter and darker colors darker.
        /// contrast_adjustment
        /// Value stored in a 9-byte array. 
        /// The each byte’s value will be in the range [0, 8], where 0 represents no adjustment and 8 represents the maximum adjustment.
        /// </summary>
        public int ContrastAdjustment;

        /// <summary>
        /// Crop Mode
        /// Scans the document with the predefined cropping selected.
        /// crop_mode
        /// cf Crop Mode
        /// </summary>
        public CropMode CropMode;

        /// <summary>
        /// Bottom Margin (mm)
        /// Manually sets the bottom margin for the custom crop mode.
        /// custom_length
        /// Test "isNotNull and isNORORGreaterThanZero"
        /// </summary>
        public float? CustomLength;

        /// <summary>
        /// Left Margin (mm)
        /// Manually sets the custom width for the custom crop mode. When set, the right margin (assumed to be 0) will be used to crop the scanned image.
        /// custom_width
        /// Test "isNotNull and isNORORGreaterThanZero"
        /// </summary>
        public float? CustomWidth;

        /// <summary>
        /// Darkness Adjustment
        /// Makes the image lighter or darker.
        /// darkness_adjustment
        /// Value stored in a 9-byte array. 
        /// The each byte’s value will be in the range [0, 8], where 0 represents no adjustment and 8 represents the maximum adjustment.
        /// </summary>
        public int DarknessAdjustment;

        /// <summary>
        /// Duplex Format
        /// Stores information about how a duplex document should be assembled in the file structure. 
        /// Document Orientation assembles the pages assuming the sides are facing the same direction. 
        /// Left-Right assembles the pages so that the two sides of the same logical page are in directions perpendicular to the rotation. 
        /// Up-Down assembles the pages so that the two sides of the same logical page are in directions parallel to the rotation. 
        /// By default, Left-Right assumes the back side is rotated counterclockwise relative to the front side. 
        /// If the back side is rotated clockwise, up-down is the correct setting. 
        /// Note: Not all devices support Up-Down; devices without Up-Down will store Up-Down as Document Orientation.
        /// duplex_format
        /// ScanDuplexFormat
        /// </summary>
        public ScanDuplexFormat DuplexFormat;

        /// <summary>
        /// File Type
        /// This feature allows the customer to select the desired file format for imaging. 
        /// Storage of the job can be via PDF, TIFF, JPEG, or something else. 
        /// If MTIFF is selected, the output will be in tiff format with multiple images per file (metadata file for MTIFF will have type "unknown").
        /// file_type
        /// FileType
        /// </summary>
        public FileType FileType;

        /// <summary>
        /// Job Assembly Mode
        /// Enables or disables Job Assembly functionality. This option is only valid when the device supports DADF.
        /// job_assembly_mode
        /// OnOff
        /// </summary>
        public OnOff EnableJobAssembly;

        /// <summary>
        /// Media Orientation
        /// Sets the orientation of the media.
        /// media_orientation
        /// MediaOrientation
        /// </summary>
        public MediaOrientation MediaOrientation;

        /// <summary>
        /// Media Size
        /// Sets the size of the media.
        /// media_size
        /// MediaSize
        /// </summary>
        public MediaSize MediaSize;

        /// <summary>
        /// Media Source
        /// Sets the media source to be scanned.
        /// media_source
        /// MediaSource
        /// </summary>
        public MediaSource MediaSource;

        /// <summary>
        /// Media Weight Adjustment
        /// Sets the weight of the media to be scanned.
        /// media_weight_adjustment
        /// MediaWeightAdjustment
        /// </summary>
        public MediaWeightAdjustment MediaWeightAdjustment;

        /// <summary>
        /// Misfeed Detection Mode
        /// Faster job processing time by disabling misfeed detection.
        /// missfeed_detection_mode
        /// OnOff
        /// </summary>
        public OnOff MissfeedDetectionMode;

        /// <summary>
        /// Output Quality
        /// 
        /// output_quality
        /// OutputQuality
        /// </summary>
        public OutputQuality OutputQuality;

        /// <summary>
        /// Plex Mode
        /// Sets the Flex Mode for the job.
        /// plex_mode
        /// PlexMode
        /// </summary>
        public PlexMode PlexMode;

        /// <summary>
        /// Preview Mode
        /// Lets the user preview the scanned document. The user is presented with the entire scanned document.
        /// preview_mode
        /// OnOff
        /// </summary>
        public OnOff EnablePreview;

        /// <summary>
        /// Progress Dialog Mode
        /// This option is used to enable or disable the Progress Dialog Mode.
        /// progress_dialog_mode
        /// OnOff
        /// </summary>
        public OnOff EnableProgressDialog;

        /// <summary>
        /// Resolution
        /// Sets the horizontal resolution of the scanned image.
        /// resolution
        /// ScanResolution
        /// </summary>
        public ScanResolution Resolution;

        /// <summary>
        /// Sharpness Adjustment
        /// Used to sharpen an image so that the edges of objects within the image are more easily seen.
        /// sharpness_adjustment
        /// Value stored in a 9-byte array. The each byte’s value will be in the range [0, 8], where 0 represents no adjustment and 8 represents the maximum adjustment.
        /// </summary>
        public int SharpnessAdjustment;

        /// <summary>
        /// Text/Photo Optimization
        /// Sets the expected content type of the document to be scanned. Provide a hint to the device. Feature not typically available.
        /// text_photo_optimization
        /// TextPhotoOptimization
        /// </summary>
        public TextPhotoOptimization TextPhotoOptimization;

        /// <summary>
        /// Values of a scan ticket's options that the user's settings leave unset: no adjustment,
        /// the device's own color mode, a PDF file, misfeed detection kept on. The options whose
        /// values the code does not name keep their enum's default.
        /// </summary>
        public const int DefaultBackgroundCleanup = 0, DefaultContrastAdjustment = 0, DefaultDarknessAdjustment = 0, DefaultSharpnessAdjustment = 0;
        public const OnOff DefaultBlankImageRemoval = OnOff.Off, DefaultEnableJobAssembly = OnOff.Off, DefaultMissfeedDetectionMode = OnOff.On;
        public const ScanColorMode DefaultColorMode = ScanColorMode.Auto;
        public const FileType DefaultFileType = FileType.Pdf;
        public const CropMode DefaultCropMode = default;
        public const ColorDropoutMode DefaultColorDropoutMode = default;
        public const ScanDuplexFormat DefaultDuplexFormat = default;
        public const MediaOrientation DefaultMediaOrientation = default;
        public const MediaSize DefaultMediaSize = default;
        public const MediaSource DefaultMediaSource = default;
        public const MediaWeightAdjustment DefaultMediaWeightAdjustment = default;
        public const OutputQuality DefaultOutputQuality = default;
        public const PlexMode DefaultPlexMode = default;
        public const ScanResolution DefaultResolution = default;
        public const TextPhotoOptimization DefaultTextPhotoOptimization = default;

        /// <summary>
        /// Serialize a numeric value between range to its corresponding xml enumerated value
        /// Those Num enumerated values have all the same name Value[x] where x in [min, max]
        /// </summary>
        /// <param name="value">integer value to serialize</param>
        /// <param name="min">min bound of value [min, max]</param>
        /// <param name="max">max bound of value [min, max]</param>
        /// <returns>serialized xml value</returns>
        public static string SerializeNumValueEnum(int value, int min = 0, int max = 8)
        {
            // Both bounds are inclusive. With the defaults, 0 gives "Value0", 8 gives "Value8",
            // and 9 or -1 give "NotApplicable". An int field left at its default of 0 is therefore
            // sent as "Value0", not as NotApplicable.
            return (value < min || value > max) ? "NotApplicable"
                : ("Value" + value.ToString());
        }

        /// <summary>
        /// Serialize a bool to xml enumerated value
        /// </summary>
        /// <param name="value">value to be serialize</param>
        /// <returns>serialized xml value</returns>
        public static string SerializeBoolValueEnum(bool value)
        {
            // Returns "On" for true and "Off" for false, matching the text of the OnOff options.
            return value ? "On" : "Off";
        }

        /// <summary>
        /// Serialize the options to xml nodes
        /// </summary>
        /// <param name="builder">xml builder to be used to write data</param>
        /// <param name="rootNodeName">the name of the root node</param>
        /// <param name="nsName">the name of the namespace used in the root node</param>
        public void SerializeTo(CrystalXmlBuilder builder, string rootNodeName = "basicOptions", string nsName = "scan")
        {
            // Children are written in this fixed order, each under its tag name. Several tag names
            // differ from the field names: EnableJobAssembly becomes jobAssemblyMode,
            // EnablePreview becomes previewMode, EnableProgressDialog becomes progressDialogMode,
            // BlankImageRemoval becomes blankImageRemovalMode, and MissfeedDetectionMode becomes
            // misfeedDetectionMode. The custom length and width arguments are evaluated even when
            // their field is skipped, so .Value is guarded by HasValue; without that guard a null
            // would throw before WriteFieldWhen runs. Both the opening and closing tags use the
            // same composed name, so nsName also prefixes every child.
            builder
                .BeginElement(nsName + ":" + rootNodeName)
                    .WriteField(nsName + ":backgroundCleanup", SerializeNumValueEnum(this.BackgroundCleanup, 0, 8))
                    .WriteField(nsName + ":blankImageRemovalMode", this.BlankImageRemoval.ToString())
                    .WriteField(nsName + ":colorDropoutMode", this.ColorDropoutMode.ToString())
                    .WriteField(nsName + ":colorMode", this.ColorMode.ToString())
                    .WriteField(nsName + ":contrastAdjustment", SerializeNumValueEnum(this.ContrastAdjustment, 0, 8))
                    .WriteField(nsName + ":cropMode", this.CropMode.ToString())
                    .WriteFieldWhen(this.CustomLength != null, nsName + ":customLength", this.CustomLength.HasValue ? this.CustomLength.Value : 0)
                    .WriteFieldWhen(this.CustomWidth != null, nsName + ":customWidth", this.CustomWidth.HasValue ? this.CustomWidth.Value : 0)
                    .WriteField(nsName + ":darknessAdjustment", SerializeNumValueEnum(this.DarknessAdjustment, 0, 8))
                    .WriteField(nsName + ":duplexFormat", this.DuplexFormat.ToString())
                    .WriteField(nsName + ":fileType", this.FileType.ToString())
                    .WriteField(nsName + ":jobAssemblyMode", this.EnableJobAssembly.ToString())
                    .WriteField(nsName + ":mediaOrientation", this.MediaOrientation.ToString())
                    .WriteField(nsName + ":mediaSize", this.MediaSize.ToString())
                    .WriteField(nsName + ":mediaSource", this.MediaSource.ToString())
                    .WriteField(nsName + ":mediaWeightAdjustment", this.MediaWeightAdjustment.ToString())
                    .WriteField(nsName + ":misfeedDetectionMode", this.MissfeedDetectionMode.ToString())
                    .WriteField(nsName + ":outputQuality", this.OutputQuality.ToString())
                    .WriteField(nsName + ":plexMode", this.PlexMode.ToString())
                    .WriteField(nsName + ":previewMode", this.EnablePreview.ToString())
                    .WriteField(nsName + ":progressDialogMode", this.EnableProgressDialog.ToString())
                    .WriteField(nsName + ":resolution", this.Resolution.ToString())
                    .WriteField(nsName + ":sharpnessAdjustment", SerializeNumValueEnum(this.SharpnessAdjustment, 0, 8))
                    .WriteField(nsName + ":textPhotoOptimization", this.TextPhotoOptimization.ToString())
               .EndElement(nsName + ":" + rootNodeName);
        }
    }
}
