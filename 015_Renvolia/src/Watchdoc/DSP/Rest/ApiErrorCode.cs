/*
 * Error kinds for REST API replies; an unset value equals ServerError (0).
 */
namespace Renvolia.Watchdoc.DSP.Rest
{
	public enum ApiErrorCode
	{
		ServerError,
		ConfigError,
		InvalidRequest,
		InvalidOperation,
		AuthenticationError,
		RestApiDisabled,
		RestApiLicenseError,
	}
}
