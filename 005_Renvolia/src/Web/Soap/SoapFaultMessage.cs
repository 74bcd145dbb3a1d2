namespace Renvolia.Web.Soap
{
	using System.Xml;
	using Renvolia.Serialization.Xml;

	/// <summary>Content of a SOAP Fault (1.1: faultcode, faultstring, detail; 1.2: Code/Value, Code/Subcode/Value, Reason/Text, Detail)</summary>
	public sealed class SoapFaultMessage
	{
		public SoapFaultMessage(XmlNode fault, SoapProtocolVersion version)
		{
			this.ProtocolVersion = version;
			this.FaultNode = fault;
			if (version == SoapProtocolVersion.Soap12)
			{
				this.FaultCode = fault.SelectSingleNode("SOAP-ENV2:Code/SOAP-ENV2:Value", SoapHelper.NS)?.InnerText;
				this.Subcode = fault.SelectSingleNode("SOAP-ENV2:Code/SOAP-ENV2:Subcode/SOAP-ENV2:Value", SoapHelper.NS)?.InnerText;
				this.ReasonText = fault.SelectSingleNode("SOAP-ENV2:Reason/SOAP-ENV2:Text", SoapHelper.NS)?.InnerText;
				this.DetailNode = fault.SelectSingleNode("SOAP-ENV2:Detail", SoapHelper.NS);
			}
			else
			{
				this.FaultCode = fault.SelectSingleNode("faultcode")?.InnerText;
				this.ReasonText = fault.SelectSingleNode("faultstring")?.InnerText;
				this.Actor = fault.SelectSingleNode("faultactor")?.InnerText;
				this.DetailNode = fault.SelectSingleNode("detail");
			}
		}

		public SoapProtocolVersion ProtocolVersion { get; }

		public XmlNode FaultNode { get; }

		/// <summary>Code of the fault (ex: "SOAP-ENV:Client")</summary>
		public string? FaultCode { get; }

		/// <summary>Sub-code of the fault (SOAP 1.2 only)</summary>
		public string? Subcode { get; }

		/// <summary>Message of the fault</summary>
		public string? ReasonText { get; }

		/// <summary>Endpoint that failed (SOAP 1.1 only)</summary>
		public string? Actor { get; }

		public XmlNode? DetailNode { get; }

		/// <summary>Details of the fault, as a dynamic view of the XML</summary>
		public dynamic Detail => DynamicXmlNode.ToDynamicObject(this.DetailNode, SoapHelper.NS);
	}
}
