/*
 * Wraps a DspResult in an exception, with a ForceClose flag, so a request can be aborted with a
 * specific response. Constructors that take no result build a DspHttpResult from a status code and
 * message. Serialization writes Result and ForceClose under the keys "result" and "forceClose" and
 * reads them back.
 */
namespace Renvolia.Web.Hosting
{
	using System;
	using Renvolia.Diagnostics.Contracts;
	using System.Net;
	using System.Runtime.Serialization;
	using System.Security.Permissions;

	[Serializable]
	public class DspRequestAbortException : Exception
	{
		public DspResult Result { get; }

		public bool ForceClose { get; set; }

		public DspRequestAbortException()
			: this(default(string?), default(Exception?))
		{
		}

		public DspRequestAbortException(string? message)
			: this(message, default(Exception?))
		{
		}

		/// <summary>
		/// A null message becomes a default text with status 500, so the parameterless constructor
		/// yields a 500 result described by that text.
		/// </summary>
		public DspRequestAbortException(string? message, Exception? innerException)
			: this(HttpStatusCode.InternalServerError, message ?? "The web request has been aborted due to an internal error", innerException)
		{
		}

		public DspRequestAbortException(HttpStatusCode status, string message, Exception? innerException = null)
			: base(message, innerException)
		{
			Result = DspResult.AsHttp(status, message);
		}

		public DspRequestAbortException(DspResult result)
			: base("The web request has been aborted")
		{
			Result = result;
		}

		/// <summary>
		/// The base message appends the inner exception's message when one is given.
		/// </summary>
		public DspRequestAbortException(DspResult result, Exception? innerException)
			: base(innerException != null ? "The web request has been aborted with error: " + innerException.Message : "The web request has been aborted", innerException)
		{
			Result = result;
		}

		protected DspRequestAbortException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			Contract.NotNull(info);
			// These keys must match those written in GetObjectData.
			Result = (DspResult) info.GetValue("result", typeof(DspResult))!;
			ForceClose = (bool) info.GetValue("forceClose", typeof(bool))!;
		}

		[SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			Contract.NotNull(info);
			base.GetObjectData(info, context);
			info.AddValue("result", Result);
			info.AddValue("forceClose", ForceClose);
		}

	}

}
