/*
 * Carries a LicenseStatusCode alongside an ArgumentException, so callers can tell why licensing
 * failed as well as read the message. The public constructors always use SystemError, while the
 * internal ones let the validator choose a code. All of them end in the three-argument
 * constructor. The code is written into the serialized form and read back from it under the same
 * key.
 */
namespace Renvolia.Licensing
{
	using System;
	using System.Runtime.Serialization;

	/// <summary>Error thrown by the License validator</summary>
	[Serializable]
	public class LicenseException : ArgumentException
	{
		private LicenseStatusCode m_errorCode;

		/// <summary>
		/// Public callers can't choose a code, so any exception they create reports SystemError.
		/// </summary>
		public LicenseException()
			: this(LicenseStatusCode.SystemError)
		{ }

		public LicenseException(string message)
			: this(LicenseStatusCode.SystemError, message)
		{ }

		public LicenseException(string message, Exception innerException)
			: this(LicenseStatusCode.SystemError, message, innerException)
		{ }

		internal LicenseException(LicenseStatusCode error)
			: this(error, null, null)
		{ }

		internal LicenseException(LicenseStatusCode error, string message)
			: this(error, message, null)
		{ }

		/// <summary>
		/// Every other constructor chains here, so this is the only place the code is set at
		/// construction.
		/// </summary>
		internal LicenseException(LicenseStatusCode error, string message, Exception innerException)
			: base(message, innerException)
		{
			this.m_errorCode = error;
		}

		/// <summary>Required to allow serialization of the exception</summary>
		protected LicenseException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			if (info == null) throw new ArgumentNullException(nameof(info));
			// This key must match the one GetObjectData writes, or reading the stored value throws
			// during deserialization.
			this.m_errorCode = (LicenseStatusCode)info.GetValue("errorCode", typeof(LicenseStatusCode));
		}

		[System.Security.SecuritySafeCritical]
		[System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			if (info == null) throw new ArgumentNullException(nameof(info));
			info.AddValue("errorCode", this.m_errorCode);
			base.GetObjectData(info, context);
		}

		/// <summary>Gets the error code for this exception</summary>
		public LicenseStatusCode ErrorCode
		{
			get { return this.m_errorCode; }
			// The setter lets a handler change the code after the exception is built.
			set { this.m_errorCode = value; }
		}

	}
}
