namespace Renvolia.Printing.Ipp
{
	/// <summary>Status codes of IPP responses (RFC 8011, section 13.1): 0x00xx success, 0x04xx client error, 0x05xx server error</summary>
	public enum IppStatusCode : ushort
	{
		SuccessfulOk = 0x0000,
		SuccessfulOkIgnoredOrSubstitutedAttributes = 0x0001,
		SuccessfulOkConflictingAttributes = 0x0002,

		ClientErrorBadRequest = 0x0400,
		ClientErrorForbidden = 0x0401,
		ClientErrorNotAuthenticated = 0x0402,
		ClientErrorNotAuthorized = 0x0403,
		ClientErrorNotPossible = 0x0404,
		ClientErrorTimeout = 0x0405,
		ClientErrorNotFound = 0x0406,
		ClientErrorGone = 0x0407,

		ServerErrorInternalError = 0x0500,
		ServerErrorOperationNotSupported = 0x0501,
		ServerErrorVersionNotSupported = 0x0503,
		ServerErrorBusy = 0x0507,
	}
}
