namespace Renvolia.Watchdoc.PDL
{
	/// <summary>Error level reported in <see cref="JobParseError"/></summary>
	public enum JobParseErrorCode
	{
		/// <summary>N/A</summary>
		None = 0,

		/// <summary>File access error</summary>
		IOError,
		/// <summary>File shorter than expected</summary>
		EOFError,

		/// <summary>Job does not fit in PDL definition</summary>
		ProtocolError,
		/// <summary>Job is inconsistent with itself</summary>
		LogicalError,
		/// <summary>Language features are requiring a more recent version of Watchdoc.</summary>
		VersionError,
		/// <summary>JDS Corruption, JDS not suitable for use with Watchdoc</summary>
		CorruptionError,

		/// <summary>Unsupported Feature</summary>
		NotSupportedError,

		/// <summary>Internal system failure</summary>
		SystemError,

		/// <summary>Credentials cannot be found in job.</summary>
		/// <remarks>This is absolutely normal since most job spool do not have credentials embedded.</remarks>
		CredentialsError,

		/// <summary>Job could not be send to printer</summary>
		PrintingError,
		/// <summary>Job could not be accounted</summary>
		PaymentError,
		/// <summary>Used by Job</summary>
		DetectLanguageFailed,
		/// <summary>Used by JobQueue</summary>
		Internal,
		/// <summary>Used by CrystalJob</summary>
		InternalError,
		/// <summary>Used by Job</summary>
		InvalidSpool,
		/// <summary>Used by JobQueue</summary>
		JobDelete,
		/// <summary>Used by Job</summary>
		NoPages,
		/// <summary>Used by JobQueue</summary>
		PrintJobDrop,
		/// <summary>Used by Job</summary>
		SpoolerError,
		/// <summary>Used by Job</summary>
		UnknownBug,
	}

}
