/*
 * Maps each operation-level attribute to a small numeric code from 0x00 to 0x25, and no code is
 * used twice.
 */
namespace Renvolia.Spooling.IPP
{
	public enum OperationAttributes
	{
		Charset = 0x03,
        Language = 0x0d,
        DocUri = 0x04,
        ReqId = 0x17,
        VersionNumber = 0x1e,
        OperationId = 0x01,
        StatusCode = 0x15,
        StatusMessage = 0x0f,
        StatusDetailedMessage = 0x19,
        PrinterUri = 0x21,
        RequestingUserName = 0x24,
        JobName = 0x0b,
        IppAttributesFidelity = 0x02,
        DocumentName = 0x06,
        Compression = 0x22,
        DocFormat = 0x11,
        DocNaturalLanguage = 0x14,
        JobSizeKO = 0x1a, // Octets
        JobImpressions = 0x12,
        JobMediaSheets = 0x23,
        JobUri = 0x0e,
        JobId = 0x05,
        JobState = 0x1d,
        JobStateReason = 0x1c,
        JobStateMessage = 0x1b,
        NumberOfInterveningJobs = 0x16,
		RequestedAttributes = 0x20,
        Limit = 0x08,
        /// <summary>
        /// WhichJobs holds 0x00, so default(OperationAttributes) and any unassigned field of this
        /// type both read as WhichJobs, not as an invalid value.
        /// </summary>
        WhichJobs = 0x00,
        MyJobs = 0x09,
        LastDocument = 0x25,
        Message = 0x18,
        JobHoldUntil = 0x0c,
    }
}
