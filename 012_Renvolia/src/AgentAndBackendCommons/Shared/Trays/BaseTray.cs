using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using AgentAndBackendCommons.Shared.Alerts;
using AgentAndBackendCommons.Shared.Enums;

namespace AgentAndBackendCommons.Shared.Trays
{
    /// <summary>
    /// Members shared by input and output trays. Index is 1-based. CapacityUnit decides how
    /// MaxCapacity is read: with sheets, 500 means 500 sheets; otherwise it counts 1/10000 steps of
    /// a media dimension, so 2500 is a quarter of that dimension. CapacityUnit, DimUnit and
    /// Security are not nullable, so a tray that never had them set reports each enum's zero value
    /// rather than "unknown". The nullable members stay null when the device did not report them.
    /// </summary>
    public class BaseTray
    {
        /// <summary>The 1-based Tray Index</summary>
        public int Index { get; set; }

        /// <summary>
        /// This attribute indicates the unit in which the input tray capacity is measured.
        /// If MibConstants.PrtCapacityUnit_Sheets is returned, then the input tray capacity is measured in sheets (media
        /// input substructures sizes).
        /// If any other value is returned, then the input tray capacity is measured in
        /// increments of 1/10000 of an input tray media dimension and the returned value is a
        /// property of the device and independent of the actual size of the paper in the input
        /// tray.
        /// Note that if the returned value is in increments of 1/10000 of a media input tray
        /// dimension (e.g. inches, mm), then this attribute's value is not related to
        /// prtCoverDimUnit, which must also be MibConstants.PrtCapacityUnit_Sheets.
        /// </summary>
        /// <remarks>OID: ...X1.1.1.5</remarks>
        public PrtCapacityUnitTc CapacityUnit { get; set; }

        /// <summary>
        /// This object indicates the unit of measure in which prtInputArea, prtInputMaxDimFeedDir,
        /// prtInputMaxDimXFeedDir, prtInputMinDimFeedDir, and prtInputMinDimXFeedDir are expressed.
        /// </summary>
        /// <remarks>OID: ...X1.1.1.26.1.9</remarks>
        public PrtMediaUnitTc DimUnit { get; set; }

        /// <summary>
        /// This object indicates the maximum capacity of the input tray. The capacity is measured in
        /// prtCoverDimUnits if prtCoverDimUnits is measured in sheets and measured in
        /// prtStorageAllocationUnits if prtCoverDimUnits is measured in terms of length and prtStorageAllocationUnits
        /// is non-zero.  Otherwise, the capacity is measured in units of 1/10,000 of an input tray medium dimension
        /// (e.g. inches, mm).
        /// </summary>
        /// <remarks>OID: ...X1.1.1.3</remarks>
        public int? MaxCapacity { get; set; }

        /// <summary>A human readable name for the tray</summary>
        public string Name { get; set; }

        /// <summary>The vendor provided model name for the tray. If no information is available, the object will have a zero-length string as its value.</summary>
        /// <remarks>OID: ...X1.1.1.11</remarks>
        public string VendorName { get; set; }

        /// <summary>This object identifies the model name of this augmenting device. If no information is available, the object shall have a zero-length string as its value.</summary>
        /// <remarks>OID: ...X1.1.1.6.1.3</remarks>
        public string Model { get; set; }

        /// <summary>This object identifies the version of this augmenting device. If no information is available, the object shall have a zero-length string as its value.</summary>
        /// <remarks>OID: ...X1.1.1.6.1.4</remarks>
        public string Version { get; set; }

        /// <summary>This object identifies the serial number of this augmenting device. If no information is available, the object shall have a zero-length string as its value.</summary>
        /// <remarks>OID: ...X1.1.1.6.1.5</remarks>
        public string SerialNumber { get; set; }

        /// <summary>A human-readable description of this group (e.g., 'contains all output devices').  This should include type of device, manufacturer, and perhaps a model number.</summary>
        public string Description { get; set; }

        /// <summary>The status of this tray.</summary>
        public PrtSubUnitStatusTc? Status { get; set; }

        /// <summary>An indication if this input device is secure or not.</summary>
        public IsPresent Security { get; set; }

        /// <summary>
        /// Has no initializer, so it stays null until assigned. Readers must handle both null and
        /// an empty list.
        /// </summary>
        public List<Alert> Alerts { get; set; }

        /// <summary>
        /// Kept beside Status, which holds the raw packed sub-unit value. TrayStatus is not
        /// nullable, so an unset tray reads as the enum's default.
        /// </summary>
        public TrayStatus TrayStatus  { get; set; }

        /// <summary>
        /// Not nullable either: a tray whose level was never evaluated reports the enum's zero
        /// value, not null.
        /// </summary>
        public TrayLevelStatus LevelStatus { get; set; }
    }

    /// <summary>
    /// Null Name, MediaName or Description show as empty text in the debugger. Declared dimensions
    /// are what the user set and Chosen ones are what the device picked, so the two pairs can
    /// differ for the same tray. CurrentLevel and MaxCapacity are both read in CapacityUnit: 150 of
    /// 500 is 30% full. MediaFormParts uses -1 for "not available". NextIndex equal to this tray's
    /// own Index means no other tray takes over when this one runs empty.
    /// </summary>
    [DebuggerDisplay("{Name} ({MediaName}): {Description}")]
    public class InputTray : BaseTray
    {

        /// <summary>
        /// This object indicates the type of input device this row represents.
        /// </summary>
        /// <remarks>OID: hrDeviceType = ...X1.1.2.1.1.2</remarks>
        public PrtInputTypeTc? Type { get; set; }
        
        /// <summary>
        /// This object provides the name of the medium that is in the input tray.
        /// </summary>
        /// <remarks>OID: ...X1.1.1.24</remarks>
        public string MediaName { get; set; }
        
        /// <summary>
        /// This object indicates the feed dimension of the media that is in the
        /// input tray as declared by the user.
        /// </summary>
        /// <remarks>OID: ...X1.1.1.25.1</remarks>
        public int? MediaDimFeedDirDeclared { get; set; }
        
        /// <summary>
        /// This object indicates the x feed dimension of the media that is in the
        /// input tray as declared by the user.
        /// </summary>
        /// <remarks>OID: ...X1.1.1.25.2</remarks>
        public int? MediaDimXFeedDirDeclared { get; set; }

        /// <summary>
        /// This object indicates the feed dimension of the media the device has
        /// chosen from the input tray. For example, if prtInputMediaDimFeedDirDeclared
        /// were zero, the device might choose some size based on the hardware in the tray.
        /// This value will be checked by the device. If, for example, 'A4' size paper is
        /// declared but 'letter' is in the tray, this value may be 'letter'.
        /// </summary>
        /// <remarks>OID: ...X1.1.1.25.3</remarks>
        public int? MediaDimFeedDirChosen { get; set; }

        /// <summary>
        /// This object indicates the x feed dimension of the media the device has
        /// chosen from the input tray. For example, if prtInputMediaDimFeedDirDeclared were
        /// zero, the device might choose some size based on the hardware in the tray.
        /// This value will be checked by the device. If, for example, 'A4' size paper is
        /// declared but 'letter' is in the tray, this value may be 'letter'.
        /// </summary>
        /// <remarks>OID: ...X1.1.1.25.4</remarks>
        public int? MediaDimXFeedDirChosen { get; set; }

        /// <summary>
        /// If the input tray is not full, this object indicates the current amount of media in the input tray.
        /// </summary>
        /// <remarks>OID: ...X1.1.1.4</remarks>
        public int? CurrentLevel { get; set; }

        /// <summary>
        /// This attribute indicates the weight of the media declared to be in the input tray. Units are designated by prtInputMediaWeightMetricUnit and dimensionality is localized or normalized based on the prtChannelInfo settings for the channel represented in the given column's instance.  If the device does not support this attribute or cannot detect the weight of the loaded media, the value will be a zero-length string.
        /// </summary>
        /// <remarks>OID: ...X1.1.1.27</remarks>
        public int? MediaWeight { get; set; }

        /// <summary>
        /// This attribute indicates the type of the media declared to be in the input tray. This attribute can be thought   of as being a string from a fixed set of strings indicating the various types of media.  If no media is in the input tray or the device does not support this attribute, the value of  prtInputMediaType will be a zero-length string.
        /// </summary>
        /// <remarks>OID: ...X1.1.1.9</remarks>
        public string MediaType { get; set; }

        /// <summary>The color the media declared to be in the input tray. If the device does not support this attribute or cannot detect the color of the loaded media, the value will be MibConstants.PrtMediaColor_Other.</summary>
        /// <remarks>OID: ...X1.1.1.8</remarks>
        public string MediaColor { get; set; }

        /// <summary>
        /// This object indicates the number of pre-printed parts of the form in the input tray.
        /// This value describes the print side, but only if prtInputMediaDuplex is set to TRUE.
        /// In that case, it describes the value of each side. The value -1 means information not available.
        /// </summary>
        /// <remarks>OID: ...X1.1.1.10</remarks>
        public int? MediaFormParts { get; set; }

        /// <summary>
        /// This column specifies the time in seconds that the printer will wait for media to be loaded into the tray before timing out if a print job is actively waiting for the media to be loaded.
        /// </summary>
        /// <remarks>OID: ...X1.1.1.32</remarks>
        public int? MediaLoadTimeout { get; set; }

        /// <summary>
        /// This object indicates the index row number of the next input tray to use when this input tray is empty.
        /// This object contains prtInputIndex for this tray if no other tray will be used. This can occur if paper size mismatch checking is disabled, 
        /// or if another tray of the same size is unavailable or not installed.
        /// </summary>
        /// <remarks>OID: ...X1.1.1.30</remarks>
        public int? NextIndex { get; set; }
    }

    
    /// <summary>
    /// Several values here carry sentinels and must be checked before any arithmetic. For
    /// RemainingCapacity, 0 means not installed, -2 means unsupported and int.MaxValue stands for
    /// infinite capacity. For the Min/Max feed dimensions, -2 means not measurable. The four
    /// IsPresent flags are not nullable and default to the enum's zero value when unset.
    /// </summary>
    [DebuggerDisplay("{Name}: {Description}")]
    public class OutputTray : BaseTray
    {

        /// <summary>
        /// This object indicates the type of output device this row represents.
        /// </summary>
        /// <remarks>OID: hrDeviceType = ...X1.1.2.1.1.2</remarks>
        public PrtOutputTypeTc? Type { get; set; }

        /// <summary>
        /// This object indicates the remaining capacity of the output tray. This attribute is useful when the attribute prtOutputType
        /// is set to "stacker" or "mailbox". The remaining capacity is measured in increments of 1/10,000 of an output tray medium
        /// dimension (e.g. inches, mm since most stackers and mailboxes are used for sheets) and the returned value is a property of the
        /// device and independent of the actual size of the paper in the output tray.
        /// Whenever attribute prtOutputRemainingCapacity is used, its unit of measurement is implicitly declared to be 1/10,000 of an
        /// output tray medium dimension (e.g. inches, mm) rather than being explicitly stated in some attribute. Note that all other
        /// output tray related attributes of the MIB specify explicitly, the specific unit of measurement to be used. Note that if the
        /// returned value is in increments of 1/10,000 of a media output tray dimension (e.g. inches, mm), then this attribute's value
        /// is not related to prtCoverDimUnit, which must be sheets.
        /// <para/>
        /// This value should be set to zero if the stacker is not installed. 
        /// The maximum remaining capacity represented by a positive value is 2,147,483,647 which corresponds to infinite capacity. 
        /// Also, -2 is thrown if the printer does not support this attribute.
        /// </summary>
        /// <remarks>OID: ...X1.1.2.1.1.4</remarks>
        public int? RemainingCapacity { get; set; }

        /// <summary>
        /// This object indicates the maximum feed dimension of the output bin.
        /// If the device is not capable of measuring the available space for
        /// a particular dimension, that dimension will be set to '-2'.
        /// </summary>
        /// <remarks>OID: ...X1.1.1.26.1.6</remarks>
        public int? MaxDimFeedDir { get; set; }

        /// <summary>
        /// This object indicates the maximum x feed dimension of the output bin.
        /// If the device is not capable of measuring the available space for
        /// a particular dimension, that dimension will be set to '-2'.
        /// </summary>
        /// <remarks>OID: ...X1.1.1.26.1.7</remarks>
        public int? MaxDimXFeedDir { get; set; }

        /// <summary>
        /// This object indicates the miniumum feed dimension of the output bin.
        /// If the device is not capable of measuring the available space for
        /// a particular dimension, that dimension will be set to '-2'.
        /// </summary>
        /// <remarks>OID: ...X1.1.1.26.1.8</remarks>
        public int? MinDimFeedDir { get; set; }

        /// <summary>
        /// This object indicates the miniumum x feed dimension of the output bin.
        /// If the device is not capable of measuring the available space for
        /// a particular dimension, that dimension will be set to '-2'.
        /// </summary>
        /// <remarks>OID: ...X1.1.1.26.1.9</remarks>
        public int? MinDimXFeedDir { get; set; }

        /// <summary>
        /// This object indicates the order in which pages are output on the output tray or the order that the pages are stacked in the output bin.
        /// </summary>
        /// <remarks>OID: ...X1.1.1.22</remarks>
        public PrtOutputStackingOrderTc? StackingOrder { get; set; }

        /// <summary>
        /// This object indicates the preferred delivery orientation of media on the output tray or the output orientation preferred by users of the printer.
        /// For example, some preprinted stock such as letterhead must be presented in a particular orientation before it is printed.
        /// </summary>
        /// <remarks>OID: ...X1.1.1.23</remarks>
        public PrtOutputPageDeliveryOrientationTc? PageDeliveryOrientation { get; set; }

        /// <summary>
        /// If this object returns MibConstants.IsPresent_True, the bursting capability is installed in the output tray.
        /// </summary>
        public IsPresent Bursting { get; set; }

        /// <summary>
        /// If this object returns MibConstants.IsPresent_True, the decollating capability is installed in the output tray.
        /// </summary>
        public IsPresent Decollating { get; set; }

        /// <summary>
        /// If this object returns MibConstants.IsPresent_True, the page collated feature of the collator is installed in the output tray.
        /// </summary>
        public IsPresent PageCollated { get; set; }

        /// <summary>
        /// If this object returns MibConstants.IsPresent_True, the offset stacking capability is installed in the output tray.
        /// </summary>
        public IsPresent OffsetStacking { get; set; }
    }
}
