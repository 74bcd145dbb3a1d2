namespace Renvolia.WES.Models
{
	/// <summary>Family of an error that the server returns to a device</summary>
	public enum WesErrorCode
	{
		ServerError,
		InvalidRequest,
		InvalidOperation,
		AuthenticationError,
		ConfigError,
		EmergencyMode,
		PaymentFault,
		PrinterError,
		NetworkError,
		WrongHash,
	}
}
