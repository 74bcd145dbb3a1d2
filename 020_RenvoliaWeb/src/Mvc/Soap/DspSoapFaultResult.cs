/*
 * Builds the response for a failed SOAP call. The constructor has SoapHelper.MakeSoapFaultResponse
 * build the fault body from the four fault fields, then passes that body to the DspSoapResult base
 * with no header, no WS-Addressing, HTTP 500 and the fault code as the status message.
 * AsClientFault and AsServerFault fix the code to "SOAP-ENV:Client" or "SOAP-ENV:Server".
 */
namespace Renvolia.Web.Mvc.Soap
{
	using System.Net;
	using Renvolia.Web.Soap;

	/// <summary>Represent a service response that failed with a SOAP:Fault</summary>
	public class DspSoapFaultResult : DspSoapResult
	{

		/// <summary>Create a new Fault response with the specify status code and description</summary>
		public DspSoapFaultResult(string faultCode, string faultString, string faultDetails, string faultActor)
			: base(SoapHelper.MakeSoapFaultResponse(faultCode, faultString, faultDetails, faultActor), null, false, HttpStatusCode.InternalServerError, faultCode)
		{
			// The body has already been built in the base call, so these properties only keep the
			// inputs for inspection.
			this.FaultCode = faultCode;
			this.FaultString = faultString;
			this.FaultDetails = faultDetails;
			this.FaultActor = faultActor;
		}

		/// <summary>
		/// Leaves the fault actor null.
		/// </summary>
		public DspSoapFaultResult(string faultCode, string faultString, string faultDetails = null)
			: this(faultCode, faultString, faultDetails, null)
		{ }

		public static DspSoapFaultResult AsClientFault(string message, string details = null, string faultActor = null)
		{
			return new DspSoapFaultResult("SOAP-ENV:Client", message, details, faultActor);
		}

		public static DspSoapFaultResult AsServerFault(string message, string details = null, string faultActor = null)
		{
			return new DspSoapFaultResult("SOAP-ENV:Server", message, details, faultActor);
		}

		public string FaultCode { get; }

		public string FaultString { get; }

		public string FaultDetails { get; }

		public string FaultActor { get; }
	}
}
