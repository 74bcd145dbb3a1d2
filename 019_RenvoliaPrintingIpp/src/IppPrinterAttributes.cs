using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Renvolia.Serialization.Json;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Printing.Ipp
{
	/// <summary>IPP Printer Attributes</summary>
	/// <remarks>https://tools.ietf.org/html/rfc8011#section-5.4</remarks>
	[DebuggerDisplay("Id={" + nameof(PrinterId) + "}, Name={" + nameof(PrinterName) + "}")]
	public sealed class IppPrinterAttributes : IReadOnlyDictionary<string, IppValue>, IJsonPackable
	{
		/// <summary>
		/// Every typed property reads and writes straight through this collection, with no cached
		/// copy. A change made through a property, through GetCollection, or by whoever supplied
		/// the collection is seen by all of them at once.
		/// </summary>
		internal readonly IppCollection _Attributes;

		/// <summary>
		/// Keeps the caller's collection by reference, so later setter calls change that same
		/// instance. If the source must stay unchanged, pass a separate collection.
		/// </summary>
		public IppPrinterAttributes(IppCollection attributes)
		{
			// Null is rejected once, here, so none of the accessors below has to guard
			// _Attributes.
			Contract.NotNull(attributes, nameof(attributes));
			_Attributes = attributes;
		}

		/// <summary>
		/// Starts from an empty collection, for building printer attributes from scratch. No
		/// attribute is present until a setter stores it.
		/// </summary>
		public IppPrinterAttributes() : this(new IppCollection())
		{ }

		/// <summary>Retourne la collection sous-jacente contenant tous les attributs de l'imprimante</summary>
		public IppCollection GetCollection() => _Attributes;

		/// <summary>Return a copy of the underlying collection with all the attributes of the printer</summary>
		public IppCollection CreateCopy() => new IppCollection(_Attributes);

		/// <summary>Apply the attributes of this instance onto <paramref name="target"/></summary>
		public void ApplyTo(IppPrinterAttributes target) => _Attributes.ApplyTo(target._Attributes);

		// TYPES

		/// <summary>Internal ID of the Printer object (32-bit signed integer between 1 and 2^31-1)</summary>
		public int? PrinterId
		{
			get => _Attributes.Integer(IppAttributeNames.PrinterId);
			set => _Attributes.Integer(IppAttributeNames.PrinterId, value);
		}

		/// <summary>UUID of the Printer object (this is also generally the UUID for the physical printer)</summary>
		public Uri? PrinterUuid
		{
			get => _Attributes.Uri(IppAttributeNames.PrinterUuid);
			set => _Attributes.Uri(IppAttributeNames.PrinterUuid, value);
		}

		/// <summary>List of all of the URIs (up to n) that this Printer object supports (anyURI)</summary>
		public IReadOnlyList<Uri>? PrinterUriSupported
		{
			get => _Attributes.Uris(IppAttributeNames.PrinterUriSupported);
			set => _Attributes.Uris(IppAttributeNames.PrinterUriSupported, value);
		}

		/// <summary>List of 'none', 'ipps' and/or 'tls'. One for each URI in the "printer-uri-supported" attribute. (1setOf keyword)</summary>
		public IReadOnlyList<string>? UriSecuritySupported
		{
			get => _Attributes.Keywords(IppAttributeNames.UriSecuritySupported);
			set => _Attributes.Keywords(IppAttributeNames.UriSecuritySupported, value);
		}

		/// <summary>List of 'none', 'basic' or 'negotiate'. One for each URI in the "printer-uri-supported" attribute. (1setOf type2 keyword)</summary>
		public IReadOnlyList<string>? UriAuthenticationSupported
		{
			get => _Attributes.Keywords(IppAttributeNames.UriAuthenticationSupported);
			set => _Attributes.Keywords(IppAttributeNames.UriAuthenticationSupported, value);
		}

		/// <summary>Name assigned to the printer. (name or text)</summary>
		public string? PrinterName
		{
			get => _Attributes.Name(IppAttributeNames.PrinterName);
			set => _Attributes.Name(IppAttributeNames.PrinterName, value);
		}

		/// <summary>Static printer type and a dynamic indication of whether the printer object is currently accepting jobs</summary>
		public IppPrinterType? PrinterType
		{
			get => _Attributes.Enum<IppPrinterType>(IppAttributeNames.PrinterType);
			set => _Attributes.Enum<IppPrinterType>(IppAttributeNames.PrinterType, value);
		}

		/// <summary>Informational text describing the printer. (text)</summary>
		public string? PrinterInfo
		{
			get => _Attributes.Text(IppAttributeNames.PrinterInfo);
			set => _Attributes.Text(IppAttributeNames.PrinterInfo, value);
		}

		/// <summary>Current state of the printer</summary>
		public IppPrinterState? PrinterState
		{
			// Read together with PrinterStateReasons, which carries the detail behind a stopped or
			// processing state.
			get => _Attributes.Enum<IppPrinterState>(IppAttributeNames.PrinterState);
			set => _Attributes.Enum<IppPrinterState>(IppAttributeNames.PrinterState, value);
		}

		/// <summary>One keyword for each printer 'state' that's 'true' (1setOf keyword)</summary>
		public IReadOnlyList<string>? PrinterStateReasons
		{
			get => _Attributes.Keywords(IppAttributeNames.PrinterStateReasons);
			set => _Attributes.Keywords(IppAttributeNames.PrinterStateReasons, value);
		}

		/// <summary>Localized descriptive text associated with the printer-state. (text)</summary>
		public string? PrinterStateMessage
		{
			get => _Attributes.Text(IppAttributeNames.PrinterStateMessage);
			set => _Attributes.Text(IppAttributeNames.PrinterStateMessage, value);
		}

		/// <summary>Indicates whether the printer object's 'printer-state' is 'pending', 'idle', or 'processing' (true)</summary>
		public bool? PrinterIsAcceptingJobs
		{
			// Independent of PrinterState: a printer can be idle yet refuse new jobs, so check
			// both before submitting.
			get => _Attributes.Boolean(IppAttributeNames.PrinterIsAcceptingJobs);
			set => _Attributes.Boolean(IppAttributeNames.PrinterIsAcceptingJobs, value);
		}

		/// <summary>Indicates whether the printer is shared with other clients (boolean)</summary>
		public bool? PrinterIsShared
		{
			get => _Attributes.Boolean(IppAttributeNames.PrinterIsShared);
			set => _Attributes.Boolean(IppAttributeNames.PrinterIsShared, value);
		}

		/// <summary>Specifies the error recovery action that the Printer must do when it encounters a document processing error. If the value is 'abort-job', the Printer MUST abort the job. (name(127)# If this attribute is supported, the Printer object MUST support 'abort-job' errors.</summary>
		public string? PrinterErrorPolicy
		{
			get => _Attributes.Name(IppAttributeNames.PrinterErrorPolicy);
			set => _Attributes.Name(IppAttributeNames.PrinterErrorPolicy, value);
		}

		/// <summary>Supported error recovery actions of printer objects (1setOf name(127)</summary>
		public IReadOnlyList<string>? PrinterErrorPolicySupported
		{
			get => _Attributes.Names(IppAttributeNames.PrinterErrorPolicySupported);
			set => _Attributes.Names(IppAttributeNames.PrinterErrorPolicySupported, value);
		}

		/// <summary>Number of queued active jobs and pending jobs (integer(0:max))</summary>
		public int? QueuedJobCount
		{
			get => _Attributes.Integer(IppAttributeNames.QueuedJobCount);
			set => _Attributes.Integer(IppAttributeNames.QueuedJobCount, value);
		}

		/// <summary>Time the Printer instance has been operational in seconds (including the time the Printer has been in the stopped state). Wraps around to 0 after 2**31-1 seconds (integer(1:MAX))</summary>
		public int? PrinterUpTime
		{
			get => _Attributes.Integer(IppAttributeNames.PrinterUpTime);
			set => _Attributes.Integer(IppAttributeNames.PrinterUpTime, value);
		}

		/// <summary>A description of the geographic location of the Printer end device (e.g., "second floor copy room in the back."). (text(127))</summary>
		public string? PrinterLocation
		{
			get => _Attributes.Text(IppAttributeNames.PrinterLocation);
			set => _Attributes.Text(IppAttributeNames.PrinterLocation, value);
		}

		/// <summary>Designates the global geographic position of the Printer. If present, this position information is provided by the administrator to indicate a more exact position of the Printer's end device than is indicated in their "printer-location"values. (uri)</summary>
		public string? PrinterGeoLocation
		{
			get => _Attributes.Text(IppAttributeNames.PrinterGeoLocation);
			set => _Attributes.Text(IppAttributeNames.PrinterGeoLocation, value);
		}

		/// <summary>Descriptive manufacturer and make/model test for the printer (text(127))</summary>
		public string? PrinterMakeAndModel
		{
			get => _Attributes.Text(IppAttributeNames.PrinterMakeAndModel);
			set => _Attributes.Text(IppAttributeNames.PrinterMakeAndModel, value);
		}

		/// <summary>Name of the organization that own the printer (text(127))</summary>
		public string? PrinterOrganization
		{
			get => _Attributes.Text(IppAttributeNames.PrinterOrganization);
			set => _Attributes.Text(IppAttributeNames.PrinterOrganization, value);
		}

		/// <summary>Name of the organizational unit that own the printer (text(127))</summary>
		public string? PrinterOrganizationalUnit
		{
			get => _Attributes.Text(IppAttributeNames.PrinterOrganizationalUnit);
			set => _Attributes.Text(IppAttributeNames.PrinterOrganizationalUnit, value);
		}

		/// <summary>Gets the printer ID string</summary>
		/// <remarks>This value should match the concatenation of the MFG, MDL, and SERN fields in the IEEE 1284 device ID</remarks>
		public string? PrinterDeviceId
		{
			get => _Attributes.Text(IppAttributeNames.PrinterDeviceId);
			set => _Attributes.Text(IppAttributeNames.PrinterDeviceId, value);
		}

		/// <summary>UUID for the device as a whole. It stays constant across reboots and service restarts. (uri)</summary>
		public Uri? DeviceUuid
		{
			get => _Attributes.Uri(IppAttributeNames.DeviceUuid);
			set => _Attributes.Uri(IppAttributeNames.DeviceUuid, value);
		}

		/// <summary>Daemons on the device (integer(0:MAX))</summary>
		public int? DeviceServiceCount
		{
			get => _Attributes.Integer(IppAttributeNames.DeviceServiceCount);
			set => _Attributes.Integer(IppAttributeNames.DeviceServiceCount, value);
		}

		/// <summary>Whether the printer supports authenticating documents in the password protected PDF format (integer)</summary>
		public int? DevicePasswordSupported
		{
			get => _Attributes.Integer("document-password-supported");
			set => _Attributes.Integer("document-password-supported", value);
		}

		/// <summary>Supported ways of printing on a single media sheet by the printer (1setOf keyword)</summary>
		public IReadOnlyList<string>? SidesSupported
		{
			get => _Attributes.Keywords(IppAttributeNames.SidesSupported);
			set => _Attributes.Keywords(IppAttributeNames.SidesSupported, value);
		}

		/// <summary>Whether the printer supports more than one color, black and white is 'false' (boolean)</summary>
		public bool? ColorSupported
		{
			get => _Attributes.Boolean(IppAttributeNames.ColorSupported);
			set => _Attributes.Boolean(IppAttributeNames.ColorSupported, value);
		}

		/// <summary>Default number of copies for each output document (integer(1:2**31-1))</summary>
		public int? CopiesDefault
		{
			get => _Attributes.Integer(IppAttributeNames.CopiesDefault);
			set => _Attributes.Integer(IppAttributeNames.CopiesDefault, value);
		}

		/// <summary>Number of copies that can be placed in the output media bin (rangeOfInteger(1:2**31-1))</summary>
		public IppRangeOfInteger? CopiesSupported
		{
			// A job's copies value, and CopiesDefault, are expected to fall inside this range.
			get => _Attributes.Range(IppAttributeNames.CopiesSupported);
			set => _Attributes.Range(IppAttributeNames.CopiesSupported, value);
		}

		/// <summary>MIME media type, URL, device file name to use for Printer IconThe recommended size (in number of pixels) is 256x256 in TIFF or JPEG format (1setOf uri)</summary>
		public IReadOnlyList<Uri>? PrinterIcons
		{
			get => _Attributes.Uris(IppAttributeNames.PrinterIcons);
			set => _Attributes.Uris(IppAttributeNames.PrinterIcons, value);
		}

		/// <summary>URL to more info about this Printer, typically an HTML page produced by the Printer. (uri)</summary>
		public Uri? PrinterMoreInfo
		{
			get => _Attributes.Uri(IppAttributeNames.PrinterMoreInfo);
			set => _Attributes.Uri(IppAttributeNames.PrinterMoreInfo, value);
		}

		/// <summary>URL to more info about the supplies of this Printer, possibly a directory service of Printer supply vendors or a page of links produced by the Printer. (uri)</summary>
		public Uri? PrinterSupplyInfoUri
		{
			get => _Attributes.Uri(IppAttributeNames.PrinterSupplyInfoUri);
			set => _Attributes.Uri(IppAttributeNames.PrinterSupplyInfoUri, value);
		}

		/// <summary>URI for a Uniform Resource Identifiers (URI) id based Strings document that localizes all localizable resources needed to render components of the fidelity IPP/2.0 messages resulting from Get-Printer-Attributes and Get-Jobs operations for this Printer object. (uri)</summary>
		public Uri? PrinterStringsUri
		{
			get => _Attributes.Uri(IppAttributeNames.PrinterStringsUri);
			set => _Attributes.Uri(IppAttributeNames.PrinterStringsUri, value);
		}

		/// <summary>Resolution that the printer will use if not told otherwise (resolution)</summary>
		public IppResolution? PrinterResolutionDefault
		{
			get => _Attributes.Resolution(IppAttributeNames.PrinterResolutionDefault);
			set => _Attributes.Resolution(IppAttributeNames.PrinterResolutionDefault, value);
		}

		/// <summary>Supported resolutions (1setOf resolution)</summary>
		public IReadOnlyList<IppResolution>? PrinterResolutionSupported
		{
			get => _Attributes.Resolutions(IppAttributeNames.PrinterResolutionSupported);
			set => _Attributes.Resolutions(IppAttributeNames.PrinterResolutionSupported, value);
		}

		/// <summary>Tray from which the media is taken (1setOf STRING)</summary>
		public IReadOnlyList<string>? PrinterInputTray
		{
			get => _Attributes.Texts(IppAttributeNames.PrinterInputTray);
			set => _Attributes.Texts(IppAttributeNames.PrinterInputTray, value);
		}

		/// <summary>Tray into which the media is placed (1setOf text(64))</summary>
		public IReadOnlyList<string>? PrinterOutputTray
		{
			get => _Attributes.Texts(IppAttributeNames.PrinterOutputTray);
			set => _Attributes.Texts(IppAttributeNames.PrinterOutputTray, value);
		}

		/// <summary>Name of Manufacturer-specific firmware embodied into the firmware flash ROM currently installed on the Printer. It is recommended but not required that a uniquified firmware name include version, build number, and date (name(MAX))</summary>
		public string? PrinterFirmwareName
		{
			get => _Attributes.Name(IppAttributeNames.PrinterFirmwareName);
			set => _Attributes.Name(IppAttributeNames.PrinterFirmwareName, value);
		}

		/// <summary>Version of the firmware that is currently installed on the printer for use in administration. (text)</summary>
		public string? PrinterFirmwareVersion
		{
			get => _Attributes.Text(IppAttributeNames.PrinterFirmwareVersion);
			set => _Attributes.Text(IppAttributeNames.PrinterFirmwareVersion, value);
		}

		/// <summary>Same as printer.firmware name and printer.firmware version, taken chiefly from SNMP octet string as an alternative to name and version (text(MAX))</summary>
		public string? PrinterFirmwareStringVersion
		{
			get => _Attributes.Text(IppAttributeNames.PrinterFirmwareStringVersion);
			set => _Attributes.Text(IppAttributeNames.PrinterFirmwareStringVersion, value);
		}

		/// <summary>Support algorithm for compressing document data transmitted to printer (1setOf keyword)</summary>
		public IReadOnlyList<string>? CompressionSupported
		{
			get => _Attributes.Keywords(IppAttributeNames.CompressionSupported);
			set => _Attributes.Keywords(IppAttributeNames.CompressionSupported, value);
		}

		/// <summary>Whether printer produces color output by default when color-supported is 'true'. Value must be from 'print-color-mode-supported' (keyword)</summary>
		public string? PrintColorModeDefault
		{
			get => _Attributes.Keyword(IppAttributeNames.PrintColorModeDefault);
			set => _Attributes.Keyword(IppAttributeNames.PrintColorModeDefault, value);
		}

		/// <summary>Supported printer color modes (1setOf keyword)</summary>
		public IReadOnlyList<string>? PrintColorModeSupported
		{
			get => _Attributes.Keywords(IppAttributeNames.PrintColorModeSupported);
			set => _Attributes.Keywords(IppAttributeNames.PrintColorModeSupported, value);
		}

		/// <summary>Rendering intent to use when converting colors (keyword)</summary>
		public string? PrintRenderingIntentDefault
		{
			get => _Attributes.Keyword(IppAttributeNames.PrintRenderingIntentDefault);
			set => _Attributes.Keyword(IppAttributeNames.PrintRenderingIntentDefault, value);
		}

		/// <summary>Supported rendering intents (1setOf keyword)</summary>
		public IReadOnlyList<string>? PrintRenderingIntentSupported
		{
			get => _Attributes.Keywords(IppAttributeNames.PrintRenderingIntentSupported);
			set => _Attributes.Keywords(IppAttributeNames.PrintRenderingIntentSupported, value);
		}

		/// <summary>List of Printer Description attributes that are fully supported by the printer (i.e., the printer understands how to support all causes of all possible values in this attribute). (1setOf attrName)</summary>
		public IReadOnlyList<string>? PrinterGetAttributesSupported
		{
			get => _Attributes.Keywords(IppAttributeNames.PrinterGetAttributesSupported);
			set => _Attributes.Keywords(IppAttributeNames.PrinterGetAttributesSupported, value);
		}

		/// <summary>Maximum nominal printing speed in pages per minute for document simplex (one sided) monochrome printing (black or greyscale) (integer (0:MAX))</summary>
		public int? PagesPerMinute
		{
			get => _Attributes.Integer(IppAttributeNames.PagesPerMinute);
			set => _Attributes.Integer(IppAttributeNames.PagesPerMinute, value);
		}

		/// <summary>Maximum nominal printing speed in pages per minute for document simplex (one sided) color printing. (0 for monochrome printing only) (integer (0:MAX))</summary>
		public int? PagesPerMinuteColor
		{
			get => _Attributes.Integer(IppAttributeNames.PagesPerMinuteColor);
			set => _Attributes.Integer(IppAttributeNames.PagesPerMinuteColor, value);
		}

		/// <summary>Previously installed ICC profiles with a name for each profile for end-user presentation. (1setOf text(255))</summary>
		public IReadOnlyList<string>? PrinterIccProfiles
		{
			get => _Attributes.Keywords(IppAttributeNames.PrinterIccProfiles);
			set => _Attributes.Keywords(IppAttributeNames.PrinterIccProfiles, value);
		}

		/// <summary>
		/// One entry per marker. MarkerTypes, MarkerColors and the level lists line up with this
		/// one by index, so entry 2 of each describes the same supply.
		/// </summary>
		public IReadOnlyList<string>? MarkerNames
		{
			get => _Attributes.Names(IppAttributeNames.MarkerNames);
			set => _Attributes.Names(IppAttributeNames.MarkerNames, value);
		}

		/// <summary>Type of of each marker being monitored. The valid values are defined in section 4.4.8. (1setOf type2 keyword)</summary>
		public IReadOnlyList<string>? MarkerTypes
		{
			get => _Attributes.Keywords(IppAttributeNames.MarkerTypes);
			set => _Attributes.Keywords(IppAttributeNames.MarkerTypes, value);
		}

		/// <summary>Type of color of the marking agent (ink, etc.) (1setOf name(44))</summary>
		public IReadOnlyList<string>? MarkerColors
		{
			get => _Attributes.Names(IppAttributeNames.MarkerColors);
			set => _Attributes.Names(IppAttributeNames.MarkerColors, value);
		}

		/// <summary>Current level of each marker being monitored. The value -0x1 means unknown (1setOf integer(-3..100)</summary>
		public IReadOnlyList<int>? MarkerLevels
		{
			// Aligned by index with MarkerNames; a lone level value means nothing without the name
			// at the same position.
			get => _Attributes.Integers(IppAttributeNames.MarkerLevels);
			set => _Attributes.Integers(IppAttributeNames.MarkerLevels, value);
		}

		/// <summary>Low level "warning" threshold for each marker being monitored. The value -0x1 means unknown. (1setOf integer(-3..100)</summary>
		public IReadOnlyList<int>? MarkerLowLevels
		{
			get => _Attributes.Integers(IppAttributeNames.MarkerLowLevels);
			set => _Attributes.Integers(IppAttributeNames.MarkerLowLevels, value);
		}

		/// <summary>High level "fullness" threshold for each marker being monitored. The value -0x1 means unknown (1setOf integer(-3..100)</summary>
		public IReadOnlyList<int>? MarkerHighLevels
		{
			get => _Attributes.Integers(IppAttributeNames.MarkerHighLevels);
			set => _Attributes.Integers(IppAttributeNames.MarkerHighLevels, value);
		}

		/// <summary>Default media (output size, color, etc.) (keyword | name(MAX))</summary>
		public string? MediaDefault
		{
			get => _Attributes.Keyword(IppAttributeNames.MediaDefault);
			set => _Attributes.Keyword(IppAttributeNames.MediaDefault, value);
		}

		/// <summary>List of media sizes supported by this printer. (1setOf (keyword | name(MAX))</summary>
		public IReadOnlyList<string>? MediaSupported
		{
			get => _Attributes.Keywords(IppAttributeNames.MediaSupported);
			set => _Attributes.Keywords(IppAttributeNames.MediaSupported, value);
		}

		/// <summary>Maximum bottom margin in hundredths of millimeters for each 'media'value given. The order for each value MUST match values in "media" attribute (1setOf type)</summary>
		public IReadOnlyList<int>? MediaBottomMarginSupported
		{
			// Values are hundredths of a millimetre, so 423 means 4.23 mm.
			get => _Attributes.Integers(IppAttributeNames.MediaBottomMarginSupported);
			set => _Attributes.Integers(IppAttributeNames.MediaBottomMarginSupported, value);
		}

		/// <summary>Maximum left margin in hundredths of millimeters for each 'media' value given. The order for each value bMUST atch values in "media" attribute nt (1setOf type)</summary>
		public IReadOnlyList<int>? MediaLeftMarginSupported
		{
			get => _Attributes.Integers(IppAttributeNames.MediaLeftMarginSupported);
			set => _Attributes.Integers(IppAttributeNames.MediaLeftMarginSupported, value);
		}

		/// <summary>Maximum right margin in hundredths of millimeters for each 'media' value given. The order for each value MUST match values in "media" attribute (1setOf type)</summary>
		public IReadOnlyList<int>? MediaRightMarginSupported
		{
			get => _Attributes.Integers(IppAttributeNames.MediaRightMarginSupported);
			set => _Attributes.Integers(IppAttributeNames.MediaRightMarginSupported, value);
		}

		/// <summary>Maximum top margin in hundredths of millimeters for each 'media' value given. The order for each value MUST match values in "media" attribute (1setOf type)</summary>
		public IReadOnlyList<int>? MediaTopMarginSupported
		{
			get => _Attributes.Integers(IppAttributeNames.MediaTopMarginSupported);
			set => _Attributes.Integers(IppAttributeNames.MediaTopMarginSupported, value);
		}

		/// <summary>List of media sources (input trays) supported by the printer (1setOf type2 keyword | name(MAX))</summary>
		public IReadOnlyList<string>? MediaSourceSupported
		{
			get => _Attributes.Texts("media-source-supported");
			set => _Attributes.Texts("media-source-supported", value);
		}

		/// <summary>Media is ready in the specified input tray for the corresponding size in 'media-supported' (1setOf type2 keyword | name(MAX))</summary>
		public IReadOnlyList<string>? MediaReady
		{
			get => _Attributes.Keywords(IppAttributeNames.MediaReady);
			set => _Attributes.Keywords(IppAttributeNames.MediaReady, value);
		}

		/// <summary>List of MIME media types supported in the "media" attribute (1setOf type2 keyword)</summary>
		public IReadOnlyList<string>? MediaTypeSupported
		{
			get => _Attributes.Keywords(IppAttributeNames.MediaTypeSupported);
			set => _Attributes.Keywords(IppAttributeNames.MediaTypeSupported, value);
		}

		/// <summary>Pages per subset cannot be specified (i.e., Send-Document) prior to the document being accepted (boolean)</summary>
		public bool? PagesPerSubsetSupported
		{
			get => _Attributes.Boolean(IppAttributeNames.PagesPerSubsetSupported);
			set => _Attributes.Boolean(IppAttributeNames.PagesPerSubsetSupported, value);
		}

		/// <summary>Indicates if the printer object supports the "preferred-attributes"Job Template attribute (boolean)</summary>
		public bool? PreferredAttributesSupported
		{
			get => _Attributes.Boolean(IppAttributeNames.PreferredAttributesSupported);
			set => _Attributes.Boolean(IppAttributeNames.PreferredAttributesSupported, value);
		}
		/// <summary>List of IPP versions supported by the printer object (1setOf keyword)</summary>
		public IReadOnlyList<string>? IppVersionsSupported
		{
			get => _Attributes.Keywords(IppAttributeNames.IppVersionsSupported);
			set => _Attributes.Keywords(IppAttributeNames.IppVersionsSupported, value);
		}

		/// <summary>List of all of the optional IPP features supported by the printer object. (1setOf keyword)</summary>
		public IReadOnlyList<string>? IppFeaturesSupported
		{
			get => _Attributes.Keywords(IppAttributeNames.IppFeaturesSupported);
			set => _Attributes.Keywords(IppAttributeNames.IppFeaturesSupported, value);
		}

		/// <summary>List of Operation objects supported by the printer object, one value for each supported operation. (1setOf enum)</summary>
		public IReadOnlyList<IppOperationId>? OperationsSupported
		{
			get => _Attributes.Enums<IppOperationId>(IppAttributeNames.OperationsSupported);
			set => _Attributes.Enums<IppOperationId>(IppAttributeNames.OperationsSupported, value);
		}

		/// <summary>Indicates if the printer object supports multiple documents in a single job (boolean)</summary>
		public bool? MultipleDocumentJobsSupported
		{
			get => _Attributes.Boolean(IppAttributeNames.MultipleDocumentJobsSupported);
			set => _Attributes.Boolean(IppAttributeNames.MultipleDocumentJobsSupported, value);
		}
		/// <summary>Indicates whether job-id values are unique between this printer and all other printers on the machine. If absent, a client SHOULD assume 'false'. (boolean)</summary>
		public bool? JobIdsSupported
		{
			get => _Attributes.Boolean(IppAttributeNames.JobIdsSupported);
			set => _Attributes.Boolean(IppAttributeNames.JobIdsSupported, value);
		}

		/// <summary>Set of values that the printer object supports for the 'which-jobs' operation attribute. (1setOf type2 keyword)</summary>
		public IReadOnlyList<string>? WhichJobsSupported
		{
			get => _Attributes.Keywords(IppAttributeNames.WhichJobsSupported);
			set => _Attributes.Keywords(IppAttributeNames.WhichJobsSupported, value);
		}

		/// <summary>List of override attributes supported by the printer object.</summary>
		public IReadOnlyList<string>? OverridesSupported
		{
			get => _Attributes.Keywords(IppAttributeNames.OverridesSupported);
			set => _Attributes.Keywords(IppAttributeNames.OverridesSupported, value);
		}

		/// <summary>
		/// Alert keywords; each lines up by index with the matching entry in
		/// PrinterAlertDescription.
		/// </summary>
		public IReadOnlyList<string>? PrinterAlert
		{
			get => _Attributes.Keywords(IppAttributeNames.PrinterAlert);
			set => _Attributes.Keywords(IppAttributeNames.PrinterAlert, value);
		}

		/// <summary>
		/// Human-readable text, one entry per entry of PrinterAlert at the same index.
		/// </summary>
		public IReadOnlyList<string>? PrinterAlertDescription
		{
			get => _Attributes.Texts(IppAttributeNames.PrinterAlertDescription);
			set => _Attributes.Texts(IppAttributeNames.PrinterAlertDescription, value);
		}

		/// <summary>Current Printer date and time (dateTime (8))</summary>
		public DateTimeOffset? PrinterCurrentTime
		{
			get => _Attributes.DateTime(IppAttributeNames.PrinterCurrentTime);
			set => _Attributes.DateTime(IppAttributeNames.PrinterCurrentTime, value);
		}

		/// <summary>Timestamp of last change to the configuration of the printer, such as a printer description attribute. (dateTime)</summary>
		public DateTimeOffset? PrinterConfigChangeDateTime
		{
			get => _Attributes.DateTime(IppAttributeNames.PrinterConfigChangeDateTime);
			set => _Attributes.DateTime(IppAttributeNames.PrinterConfigChangeDateTime, value);
		}

		/// <summary>Time since the printer last changed configuration, such as a printer description attribute. (integer(1:2**31 - 1))</summary>
		public int? PrinterConfigChangeTime
		{
			// Holds the PrinterUpTime value at the moment of the change, in seconds. With an
			// uptime of 5000 and a value of 4200, the change happened 800 seconds ago; the
			// difference only holds while neither counter has wrapped.
			get => _Attributes.Integer(IppAttributeNames.PrinterConfigChangeTime);
			set => _Attributes.Integer(IppAttributeNames.PrinterConfigChangeTime, value);
		}

		/// <summary>Timestamp of last change to 'printer-state' attribute. (dateTime)</summary>
		public DateTimeOffset? PrinterStateChangeDateTime
		{
			get => _Attributes.DateTime(IppAttributeNames.PrinterStateChangeDateTime);
			set => _Attributes.DateTime(IppAttributeNames.PrinterStateChangeDateTime, value);
		}

		/// <summary>Time since the printer last changed state. (integer(1:2**31 - 1))</summary>
		public int? PrinterStateChangeTime
		{
			// Same clock as PrinterUpTime, so uptime minus this value gives the seconds spent in
			// the current state.
			get => _Attributes.Integer(IppAttributeNames.PrinterStateChangeTime);
			set => _Attributes.Integer(IppAttributeNames.PrinterStateChangeTime, value);
		}

		/// <summary>Default document format assumed by the printer object when the client supplies no document format via the "document-format" attribute. (mimeMediaType)</summary>
		public IppMimeMediaType? DocumentFormatDefault
		{
			// Applies when a job request gives no document format of its own.
			get => _Attributes.MimeMediaType(IppAttributeNames.DocumentFormatDefault);
			set => _Attributes.MimeMediaType(IppAttributeNames.DocumentFormatDefault, value);
		}

		/// <summary>List of supported document formats for receiving the Document Content. (1setOf mineMediaType) #</summary>
		public IReadOnlyList<IppMimeMediaType>? DocumentFormatSupported
		{
			get => _Attributes.MimeMediaTypes(IppAttributeNames.DocumentFormatSupported);
			set => _Attributes.MimeMediaTypes(IppAttributeNames.DocumentFormatSupported, value);
		}

		/// <summary>If this Printer object is likely to override embedded instructions for certain PDL input interpreters. (keyword)</summary>
		public string? PdlOverrideSupported
		{
			get => _Attributes.Keyword(IppAttributeNames.PdlOverrideSupported);
			set => _Attributes.Keyword(IppAttributeNames.PdlOverrideSupported, value);
		}

		/// <summary>Supported versions of PDF documents are specified via this attribute (e.g., pdf- 1.6). Note that even when no specific versions are listed, support for the specified document-format(s) MAY still be present. It is RECOMMENDED that Printers rasterize unsupported document formats rather than rejecting them in order to maximize compatibility with clients. 1setof uriScheme</summary>
		public IReadOnlyList<string>? PdfVersionsSupported
		{
			get => _Attributes.Keywords(IppAttributeNames.PdfVersionsSupported);
			set => _Attributes.Keywords(IppAttributeNames.PdfVersionsSupported, value);
		}

		/// <summary>List of supported attributes that the Printer supports on Job creation 1setof attrName</summary>
		public IReadOnlyList<string>? JobCreationAttributesSupported
		{
			get => _Attributes.Keywords(IppAttributeNames.JobCreationAttributesSupported);
			set => _Attributes.Keywords(IppAttributeNames.JobCreationAttributesSupported, value);
		}

		/// <summary>Information on how the client should build a Collection value that honors constraints on some of the member attributes. (1setOf collection)</summary>
		public IReadOnlyList<IppArray>? JobConstraintsSupported
		{
			get => _Attributes.Collections(IppAttributeNames.JobConstraintsSupported);
			set => _Attributes.Collections(IppAttributeNames.JobConstraintsSupported, value);
		}

		/// <summary>Default error recovery action for Printers. If the value is 'abort-job', the Printer MUST abort the job. (keyword)</summary>
		public string? JobErrorActionDefault
		{
			get => _Attributes.Keyword(IppAttributeNames.JobErrorActionDefault);
			set => _Attributes.Keyword(IppAttributeNames.JobErrorActionDefault, value);
		}

		/// <summary>Supported error recovery actions of printer objects (1setOf keyword)</summary>
		public IReadOnlyList<string>? JobErrorActionSupported
		{
			get => _Attributes.Keywords(IppAttributeNames.JobErrorActionSupported);
			set => _Attributes.Keywords(IppAttributeNames.JobErrorActionSupported, value);
		}

		/// <summary>Printer's configured charset. (charset)</summary>
		public IppCharset? CharsetConfigured
		{
			get => _Attributes.Charset(IppAttributeNames.CharsetConfigured);
			set => _Attributes.Charset(IppAttributeNames.CharsetConfigured, value);
		}

		/// <summary>Printer's supported charsets (1setOf charset)</summary>
		public IReadOnlyList<IppCharset>? CharsetSupported
		{
			get => _Attributes.Charsets(IppAttributeNames.CharsetSupported);
			set => _Attributes.Charsets(IppAttributeNames.CharsetSupported, value);
		}

		/// <summary>Printer's configured language (e.g., en-us, fr-ca, etc.). (naturalLanguage)</summary>
		public IppNaturalLanguage? NaturalLanguageConfigured
		{
			get => _Attributes.NaturalLanguage(IppAttributeNames.NaturalLanguageConfigured);
			set => _Attributes.NaturalLanguage(IppAttributeNames.NaturalLanguageConfigured, value);
		}

		/// <summary>Printer's supported localizations (1setOf naturalLanguage)</summary>
		public IReadOnlyList<IppNaturalLanguage>? GeneratedNaturalLanguageSupported
		{
			get => _Attributes.NaturalLanguages(IppAttributeNames.GeneratedNaturalLanguageSupported);
			set => _Attributes.NaturalLanguages(IppAttributeNames.GeneratedNaturalLanguageSupported, value);
		}

		/// <summary>Boolean value that indicates whether the document creation attribute "job-account-id" is supported by this printer (boolean)</summary>
		public bool? JobAccountIdSupported
		{
			get => _Attributes.Boolean(IppAttributeNames.JobAccountIdSupported);
			set => _Attributes.Boolean(IppAttributeNames.JobAccountIdSupported, value);
		}

		/// <summary>Boolean value that indicates whether the document creation attribute "job-accounting-user-id" is supported by this printer (boolean)</summary>
		public bool? JobAccountingUserIdSupported
		{
			get => _Attributes.Boolean(IppAttributeNames.JobAccountingUserIdSupported);
			set => _Attributes.Boolean(IppAttributeNames.JobAccountingUserIdSupported, value);
		}

		/// <summary>Value of the length of a job, in K octets, that this printer supports. (rangeOfInteger(1:2**31-1))</summary>
		public IppRangeOfInteger? JobKOctetsSupported
		{
			// One K octet is 1024 octets, so an upper bound of 10240 allows jobs up to 10 MiB. A
			// request's JobKOctets is the value compared against this range.
			get => _Attributes.Range(IppAttributeNames.JobKOctetsSupported);
			set => _Attributes.Range(IppAttributeNames.JobKOctetsSupported, value);
		}

		/// <summary>
		/// The JSON form is that of the underlying collection. It lists every stored attribute,
		/// including ones with no typed property here.
		/// </summary>
		public JsonValue JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver) => _Attributes.JsonPack(settings, resolver);

		#region IReadOnlyDictionary<...>...

		/// <summary>
		/// Returns the public struct enumerator so a foreach over this type does not allocate. The
		/// interface versions below box it.
		/// </summary>
		public Dictionary<string, IppValue>.Enumerator GetEnumerator() => _Attributes.GetEnumerator();

		IEnumerator<KeyValuePair<string, IppValue>> IEnumerable<KeyValuePair<string, IppValue>>.GetEnumerator() => this.GetEnumerator();

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => this.GetEnumerator();

		/// <summary>
		/// Count, ContainsKey, Keys and Values are reachable only through the interface type, which
		/// keeps them off the public surface beside the typed properties.
		/// </summary>
		int IReadOnlyCollection<KeyValuePair<string, IppValue>>.Count => _Attributes.Count;

		bool IReadOnlyDictionary<string, IppValue>.ContainsKey(string key) => _Attributes.ContainsKey(key);

		/// <summary>
		/// Unlike the indexer, this reports whether the key is present, so it is the way to tell a
		/// missing attribute from one that is stored.
		/// </summary>
		public bool TryGetValue(string key, out IppValue? value) => _Attributes.TryGetValue(key, out value);

		/// <summary>
		/// Unlike a standard dictionary indexer, a missing key never throws here; it yields
		/// IppSpecial.NoValue instead. Callers that must tell an absent attribute from a stored
		/// value should use TryGetValue.
		/// </summary>
		public IppValue this[string key] => _Attributes.TryGetValue(key, out var value) ? value : IppSpecial.NoValue;

		IEnumerable<string> IReadOnlyDictionary<string, IppValue>.Keys => _Attributes.Keys;

		IEnumerable<IppValue> IReadOnlyDictionary<string, IppValue>.Values => _Attributes.Values;

		#endregion

	}

	/// <summary>IPP Operation: Print-Job</summary>
	/// <remarks>https://tools.ietf.org/html/rfc8011#section-4.2.1</remarks>
	[DebuggerDisplay("Name={" + nameof(JobName) + "}, Format={" + nameof(DocumentFormat) + "}, Printer={" + nameof(PrinterUri) + "}")]
	public sealed class IppPrintJobRequest : IppRequestMessage
	{

		/// <summary>
		/// When the request is serialized, only these names are handed to CopyTo. An operation
		/// attribute stored under any other name stays on the request but is not written, so a new
		/// operation property on this class needs its name added here as well.
		/// </summary>
		private static readonly string[] SerializedAttributes = new[]
		{
			IppAttributeNames.PrinterUri,
			IppAttributeNames.RequestingUserName,
			IppAttributeNames.JobName,
			IppAttributeNames.IppAttributeFidelity,
			IppAttributeNames.DocumentName,
			IppAttributeNames.Compression,
			IppAttributeNames.DocumentFormat,
			IppAttributeNames.DocumentNaturalLanguage,
			IppAttributeNames.JobKOctets,
			IppAttributeNames.JobImpressions,
			IppAttributeNames.JobMediaSheets,
		};

		/// <inheritdoc />
		public override IppOperationId Operation => IppOperationId.PrintJob;

		/// <summary>
		/// Used by Parse. jobTemplate may be null when the frame carries no job attributes;
		/// JobTemplate then stays null and Serialize writes no job group.
		/// </summary>
		public IppPrintJobRequest(IppCollection attributes, IppJobAttributes jobTemplate) : base(attributes)
		{
			this.JobTemplate = jobTemplate;
		}

		/// <summary>
		/// For a request built in code. Null goes to the base, and JobTemplate stays null until
		/// assigned.
		/// </summary>
		public IppPrintJobRequest() : base(null)
		{ }

		/// <summary>Target printer (uri)</summary>
		public Uri? PrinterUri
		{
			// Serialize throws InvalidOperationException while this is null. It is the only
			// attribute that Serialize insists on.
			get => _Op.Uri(IppAttributeNames.PrinterUri);
			set => _Op.Uri(IppAttributeNames.PrinterUri, value);
		}

		/// <summary>Identity of the user on whose behalf this request is being issues</summary>
		public string? RequestingUserName
		{
			get => _Op.Name(IppAttributeNames.RequestingUserName);
			set => _Op.Name(IppAttributeNames.RequestingUserName, value);
		}

		/// <summary>
		/// Fills the user name only when forced or when none is set, with null and empty both
		/// counting as unset. With force false an existing name is kept and value is ignored; with
		/// force true it is replaced.
		/// </summary>
		internal override void SetRequestingUserName(string value, bool force)
		{
			if (force || string.IsNullOrEmpty(this.RequestingUserName))
			{
				this.RequestingUserName = value;
			}
		}

		/// <summary>Name of Job (name(MAX))</summary>
		public string? JobName
		{
			get => _Op.Name(IppAttributeNames.JobName);
			set => _Op.Name(IppAttributeNames.JobName, value);
		}

		/// <summary>Action on unsupported job attribute (boolean)</summary>
		public bool? IppAttributeFidelity
		{
			// When true, the printer must reject the job if it cannot honor every job template
			// attribute. When false, it may print while ignoring or substituting the unsupported
			// ones.
			get => _Op.Boolean(IppAttributeNames.IppAttributeFidelity);
			set => _Op.Boolean(IppAttributeNames.IppAttributeFidelity, value);
		}

		/// <summary>Name of document (name(MAX))</summary>
		public string? DocumentName
		{
			get => _Op.Name(IppAttributeNames.DocumentName);
			set => _Op.Name(IppAttributeNames.DocumentName, value);
		}

		/// <summary>Document data compression scheme (keyword) #</summary>
		public string? Compression
		{
			get => _Op.Keyword(IppAttributeNames.Compression);
			set => _Op.Keyword(IppAttributeNames.Compression, value);
		}

		/// <summary>Document format (mimeMediaTypes (255) (DEFAULT application/octet-stream) #</summary>
		public IReadOnlyList<IppMimeMediaType>? DocumentFormat
		{
			get => _Op.MimeMediaTypes(IppAttributeNames.DocumentFormat);
			set => _Op.MimeMediaTypes(IppAttributeNames.DocumentFormat, value);
		}

		/// <summary>Document language (naturalLanguage | uri) #</summary>
		/// <remarks>URI references an external XML file that describes language specific information for the document</remarks>
		public IppNaturalLanguage? DocumentNaturalLanguage
		{
			get => _Op.NaturalLanguage(IppAttributeNames.DocumentNaturalLanguage);
			set => _Op.NaturalLanguage(IppAttributeNames.DocumentNaturalLanguage, value);
		}

		/// <summary>Expected size in K octets of the document being submitted (integer(0:MAX))</summary>
		public int? JobKOctets
		{
			// Rounded up to whole K octets. A 1500-octet document counts as 2, and anything from 1
			// to 1024 octets counts as 1.
			get => _Op.Integer(IppAttributeNames.JobKOctets);
			set => _Op.Integer(IppAttributeNames.JobKOctets, value);
		}

		/// <summary>Expected number (total over all copies) of Impressions (I.E., quantity 1 consumed media (integer(0:MAX))</summary>
		public int? JobImpressions
		{
			// Counts marked sides across all copies. A 3-page document printed in 2 copies is 6
			// impressions, whether single- or two-sided.
			get => _Op.Integer(IppAttributeNames.JobImpressions);
			set => _Op.Integer(IppAttributeNames.JobImpressions, value);
		}

		/// <summary>Expected number (total over all copies) of Media Sheets (i.e., each side supplied with media is a sheet) (integer(0:MAX))</summary>
		public int? JobMediaSheets
		{
			// Counts physical sheets across all copies. A 4-page document printed two-sided in 2
			// copies uses 2 sheets per copy, so 4 sheets; single-sided it would be 8.
			get => _Op.Integer(IppAttributeNames.JobMediaSheets);
			set => _Op.Integer(IppAttributeNames.JobMediaSheets, value);
		}

		/// <summary>Attributes to use for the new job</summary>
		public IppJobAttributes? JobTemplate { get; set; }

		/// <summary>
		/// Writes the operation attributes named in SerializedAttributes, then the job template if
		/// one is set. When JobTemplate is null, the request carries no job attribute group at all.
		/// </summary>
		protected override void Serialize(IppMessageBuilder builder)
		{
			// Checked before anything is written, so a request without a target fails without
			// leaving a partly filled builder.
			if (this.PrinterUri == null)
			{
				throw new InvalidOperationException($"IPP attribute '{IppAttributeNames.PrinterUri}' is required.");
			}

			// Serialize operation attributes first
			_Op.CopyTo(builder.OperationAttributes, SerializedAttributes);

			// the IPP job (attributes) to print
			if (this.JobTemplate != null)
			{
				// Added after the operation attributes because an IPP request places the operation
				// group ahead of the job template group.
				builder.AddJob(this.JobTemplate);
			}
		}

		/// <summary>
		/// Builds a request from a decoded frame. The operation ID is checked first, so the
		/// attributes are only read as Print-Job ones after that check.
		/// </summary>
		public static IppPrintJobRequest Parse(IppRequestFrame frame)
		{
			frame.EnsureOperationId(IppOperationId.PrintJob);

			// Only the first job attribute group is kept and any further ones are dropped. If the
			// frame has no job group, or JobAttributes is null, this is null and JobTemplate stays
			// null.
			var jobAttributes = frame.JobAttributes?.FirstOrDefault();

			// The constructor only takes attribute groups, so Version and RequestId are carried
			// over from the frame in the initializer.
			return new IppPrintJobRequest(
				frame.OperationAttributes,
				(jobAttributes != null) ? new IppJobAttributes(jobAttributes) : null
			)
			{
				Version = frame.Version,
				RequestId = frame.RequestId
			};
		}
	}
}
