namespace Renvolia.Licensing
{

	/// <summary>State of a license, from its loading to its validation against a <see cref="ILicenseContext"/></summary>
	public enum LicenseStatusCode
	{
		/// <summary>No license was loaded (the default value)</summary>
		Undefined = 0,

		/// <summary>The license was validated and grants its rights</summary>
		Valid,
		OK = Valid,

		/// <summary>The license was loaded successfully, and has not been validated yet</summary>
		UnValidated,
		Success = UnValidated,

		/// <summary>The license key is empty or missing</summary>
		NotFound,
		/// <summary>No license is registered on the server</summary>
		MissingLicense,
		/// <summary>The license key is corrupted or altered</summary>
		BadCRC,
		/// <summary>The license key does not hold the expected data</summary>
		InvalidFormat,
		/// <summary>The multi-server license file does not hold the expected data</summary>
		InvalidFormatForMwlk,
		/// <summary>The license was not issued by a trusted authority</summary>
		InvalidOrigin,
		/// <summary>The license is for another product</summary>
		InvalidProduct,
		/// <summary>The license is for another version of the product</summary>
		InvalidVersion,
		/// <summary>The license is for another environment</summary>
		InvalidEnvironment,
		/// <summary>The license is for another server</summary>
		InvalidServer,
		/// <summary>The multi-server license file holds no license for this server</summary>
		InvalidServerForMwlk,
		/// <summary>The license has expired</summary>
		Expired,
		/// <summary>The license is not valid yet</summary>
		TooEarly,
		/// <summary>The license key has been revoked</summary>
		Revoked,
		/// <summary>The evaluation period is running</summary>
		EvaluationOngoing,
		/// <summary>The evaluation period is over</summary>
		EvaluationExpired,
		/// <summary>The license could not be loaded</summary>
		Error,
		/// <summary>Internal error of the license validator</summary>
		SystemError,
	}

}
