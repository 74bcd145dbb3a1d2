/*
 * Builds SOAP envelopes from a body fragment and a header fragment, parses them back and checks
 * the detected version, validity, method name and first header entry. A second test wraps a fault
 * response in a SOAP 1.1 envelope and reads its code, reason and actor back.
 */
using System.Xml;
using Renvolia.Web.Soap;
using Xunit;

namespace Renvolia.Tests.Soap
{
	public class SoapTests
	{
		private static XmlDocument Load(string xml)
		{
			var doc = new XmlDocument();
			doc.LoadXml(xml);
			return doc;
		}

		[Fact]
		public void Envelopes_Are_Built_And_Read_Back_In_Both_Versions()
		{
			var builder = SoapMessageBuilder.Create("<GetStatus xmlns=\"urn:device\"><Id>7</Id></GetStatus>", "<Session xmlns=\"urn:device\">abc</Session>", "urn:device/GetStatus");
			// With addressing headers on, the first header entry is expected to be Action, ahead
			// of the Session header passed in.
			builder.IncludeWsaHeaders = true;

			var soap11 = new SoapMessage(Load(builder.ToSoap11Envelope()));
			Assert.Equal(SoapProtocolVersion.Soap11, soap11.ProtocolVersion);
			Assert.True(soap11.IsValid);
			Assert.False(soap11.IsSoapFault);
			Assert.Equal("GetStatus", soap11.MethodName);
			Assert.Equal("Action", soap11.HeaderFirstEntryNode.LocalName);

			var soap12 = new SoapMessage(Load(builder.ToSoap12Envelope()));
			Assert.Equal(SoapProtocolVersion.Soap12, soap12.ProtocolVersion);
			Assert.Equal("GetStatus", soap12.MethodName);

			// An Envelope element outside any SOAP namespace is not a valid message.
			Assert.False(new SoapMessage(Load("<Envelope><Body/></Envelope>")).IsValid);
		}

		[Fact]
		public void Faults_Are_Recognized_And_Read()
		{
			var envelope = SoapHelper.WrapInSoap11Bubble(SoapHelper.MakeSoapFaultResponse("Client", "Bad <id>", "expected a number", "urn:device/GetStatus"), null, false, null, null, null);
			var message = new SoapMessage(Load(envelope));
			Assert.True(message.IsSoapFault);

			// The fault is read from the body's method node, with the version of the enclosing
			// message.
			var fault = new SoapFaultMessage(message.MethodNode, message.ProtocolVersion);
			// The bare code "Client" comes back with the envelope's prefix attached.
			Assert.Equal("SOAP-ENV:Client", fault.FaultCode);
			// The text round-trips with its angle brackets, so it is escaped when written and
			// unescaped when read.
			Assert.Equal("Bad <id>", fault.ReasonText);
			Assert.Equal("urn:device/GetStatus", fault.Actor);
			Assert.Contains("Bad <id>", SoapHelper.TranslateSoapException("GetStatus", 500, message.MethodNode).Message);
		}
	}
}
