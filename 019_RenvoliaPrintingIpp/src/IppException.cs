/*
 * Reports an IPP failure as an exception. It carries the IPP status code, a short status message
 * and longer details. The details text becomes Exception.Message. All three values survive binary
 * serialization: GetObjectData writes them under their property names and the private constructor
 * reads them back.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Runtime.Serialization;
using JetBrains.Annotations;

namespace Renvolia.Printing.Ipp
{
	[DebuggerDisplay("Code={" + nameof(StatusCode) + "}, Message={" + nameof(StatusMessage) + "}, Details={" + nameof(StatusDetails) + "}")]
	[PublicAPI]
	public sealed class IppException : Exception
	{

		#region Constructors...

		/// <summary>
		/// The base class receives details, not message, so Exception.Message returns the details
		/// text.
		/// </summary>
		public IppException(IppStatusCode status, string message, string details, Exception innerException = null)
			: base(details, innerException)
		{
			this.StatusCode = status;
			this.StatusMessage = message;
			this.StatusDetails = details;
		}

		/// <summary>
		/// The names read here must match those written in GetObjectData. The status code is stored
		/// as an int and cast back to the enum.
		/// </summary>
		private IppException(SerializationInfo info, StreamingContext context) 
			: base(info, context)
		{
			this.StatusCode = (IppStatusCode) info.GetInt32(nameof(this.StatusCode));
			this.StatusMessage = info.GetString(nameof(this.StatusMessage));
			this.StatusDetails = info.GetString(nameof(this.StatusDetails));
		}

		#endregion

		public IppStatusCode StatusCode { get; }

		public string StatusMessage { get; }

		public string StatusDetails { get; }

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue(nameof(this.StatusCode), (int) this.StatusCode);
			info.AddValue(nameof(this.StatusMessage), this.StatusMessage);
			info.AddValue(nameof(this.StatusDetails), this.StatusDetails);
		}

	}

}
