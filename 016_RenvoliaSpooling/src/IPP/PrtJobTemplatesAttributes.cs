/*
 * Numbers the job-template attributes, mostly in Default and Supported pairs, with 26 distinct
 * codes from 0x00 to 0x1c.
 */
namespace Renvolia.Spooling.IPP
{
    public enum PrtJobTemplatesAttributes
    {
        CopiesDefault = 0x03,
        /// <summary>
        /// CopiesSupported holds zero, so it is this enum's default value, not CopiesDefault.
        /// </summary>
        CopiesSupported = 0x00,
        FinishingsDefault = 0x09,
        FinishingsSupported = 0x19,
        JobHoldUntilDefault = 0x06,
        JobHoldUntilSupported = 0x04,
        JobPriorityDefault = 0x1a,
        JobPrioritySupported = 0x07,
        JobSheetsDefault = 0x18,
        JobSheetsSupported = 0x12,
        MediaDefault = 0x05,
        MediaReady = 0x0b,
        MediaSupported = 0x0c,
        MultipleDocHandlingDefault = 0x0a,
        MultipleDocHandlingSupported = 0x02,
        NumberUpDefault = 0x08,
        NumberUpSupported = 0x1c,
        OrientationRequestedDefault = 0x0d,
        OrientationRequestedSupported = 0x10,
        /// <summary>
        /// PageRangesSupported and MediaReady have no matching Default member.
        /// </summary>
        PageRangesSupported = 0x15,
        PrintQualityDefault = 0x11,
        PrintQualitySupported = 0x13,
        PrinterResolutionDefault = 0x14,
        PrinterResolutionSupported = 0x17,
        SidesDefault = 0x01,
        SidesSupported = 0x1b
    }
}
