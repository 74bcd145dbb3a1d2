namespace Renvolia.Web.Hosting
{
	using System.Net;

	/// <summary>Aborts the request with a 400 Bad Request, whose description is the message</summary>
	public class HttpBadRequestException : DspRequestAbortException
	{

		public HttpBadRequestException(string message)
			: base(HttpStatusCode.BadRequest, message)
		{ }

	}

}
