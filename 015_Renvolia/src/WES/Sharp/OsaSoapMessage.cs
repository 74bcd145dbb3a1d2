/*
 * Wraps a SoapMessage and exposes its method, body and header nodes. For a SOAP fault it pulls the
 * fault code, string, actor and the OSA sub-code into properties when the object is built.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Tools;
using Renvolia.Web.Soap;
using Renvolia.WES.Sharp.OSA;

namespace Renvolia.WES.Sharp
{
	public class OsaSoapMessage
	{
		public SoapMessage Message { get; }
		public string MethodName { get { return Message.MethodName; } }
		public System.Xml.XmlNode BodyNode { get { return Message.BodyNode; } }
		public System.Xml.XmlNode HeaderNode { get { return Message.HeaderNode; } }
		public dynamic Method { get { return Message.Method; } }
		/// <summary>
		/// True for an invalid message as well as a fault, but the Error* properties are filled
		/// only for faults, so they can be null while HasFailed is true.
		/// </summary>
		public bool HasFailed { get { return Message.IsSoapFault || !Message.IsValid; } }
		public System.Xml.XmlNode FaultNode { get; set; }
		public string ErrorCode { get; }
		public string ErrorMessage { get;  }
		public string ErrorActor { get;  }

		public string ErrorSubCode { get;  }

		public OsaSoapMessage(SoapMessage message)
		{
			Contract.NotNull(message, "message");
			Message = message;
			if (message.IsSoapFault)
			{
				// For a fault, the element read from MethodNode is used as the fault node.
				FaultNode = message.MethodNode;
				// Each lookup passes null as its default.
				ErrorCode = KTL.GetTag(FaultNode, "faultcode", null);
				ErrorMessage = KTL.GetTag(FaultNode, "faultstring", null);
				ErrorActor = KTL.GetTag(FaultNode, "faultactor", null);
				// The sub-code sits under detail/osa-detail and is looked up with the "osa" prefix
				// bound to the Sharp OSA namespace.
				ErrorSubCode = KTL.GetTag(FaultNode, SharpOsaHelper.SharpOsaNamespace, "detail/osa:osa-detail/osa:sub-code", null);
			}
		}
	}
}
