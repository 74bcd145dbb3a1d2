using System;
using System.Security;

namespace Renvolia.WES.Models
{
	/// <summary>An exception that is thrown when a device is not authorized to access a resource.</summary>
	[Serializable]
	public sealed class UnauthorizedDeviceException : SecurityException
    {

		/// <summary>Constructs a new UnauthorizedDeviceException with the default message.</summary>
		public UnauthorizedDeviceException()
			: this(null, null)
		{ }

		/// <summary>Constructs a new UnauthorizedDeviceException with the specified message.</summary>
		public UnauthorizedDeviceException(string message)
			: this(message, null)
		{ }

		/// <summary>Constructs a new UnauthorizedDeviceException with the specified message and inner exception.</summary>
		public UnauthorizedDeviceException(string message, Exception innerException)
			: base(message ?? "Device is not authorized to access this resource", innerException)
		{ }

	}
}
