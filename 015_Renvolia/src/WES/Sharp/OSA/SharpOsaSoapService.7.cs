namespace Renvolia.WES.Sharp.OSA
{
	using System.Web;
	using Renvolia;
	using Renvolia.Serialization;
	using Renvolia.Web.Mvc.Soap;
	using Renvolia.Serialization.Xml;

	[WebService(ServiceUri = "~/1.0/Service", ServiceName = "SoapOsa10")]
	public partial class SharpOsaSoapService : SoapWebService
	{
    }
}
