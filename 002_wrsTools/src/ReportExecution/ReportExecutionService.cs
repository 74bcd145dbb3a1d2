/*
 * Calls a reporting server's execution endpoint over SOAP. Each method passes its arguments to
 * SoapHttpClientProtocol.Invoke, which sends a wrapped, literal request named after the method and
 * returns the reply's elements as an object array. LoadReport only receives the ExecutionHeader
 * and stores it in ExecutionHeaderValue, while the other four methods only send it. Unless that
 * field is set by hand, those methods act on the execution that the last LoadReport opened, so
 * they must follow it. The classes after the client give the XML shape of the header and of the
 * values the calls exchange.
 */
using System;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace wrsTools.ReportExecution
{
	/// <summary>
	/// SOAP client of the reporting server's ReportExecution2005 endpoint, with the calls that the
	/// report extraction makes: load a report, set its parameters, render it. The execution the
	/// server opens is named by ExecutionHeaderValue, sent with each call and set by each reply.
	/// </summary>
	[WebServiceBinding(Name = "ReportExecutionServiceSoap", Namespace = ReportExecutionService.Namespace)]
	public class ReportExecutionService : SoapHttpClientProtocol
	{
		/// <summary>XML namespace of the ReportExecution2005 messages</summary>
		public const string Namespace = "http://schemas.microsoft.com/sqlserver/2005/06/30/reporting/reportingservices";

		/// <summary>The execution the calls work on</summary>
		public ExecutionHeader ExecutionHeaderValue;

		/// <summary>
		/// Direction Out means the request carries no header, and the header of the reply replaces
		/// ExecutionHeaderValue.
		/// </summary>
		[SoapHeader("ExecutionHeaderValue", Direction = SoapHeaderDirection.Out)]
		[SoapDocumentMethod(Namespace + "/LoadReport", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		[return: XmlElement("executionInfo")]
		public ExecutionInfo LoadReport(string Report, string HistoryID)
		{
			return (ExecutionInfo)Invoke("LoadReport", new object[] { Report, HistoryID })[0];
		}

		/// <summary>
		/// With the default direction In, ExecutionHeaderValue is written into the request, and the
		/// header of the reply is not read back.
		/// </summary>
		[SoapHeader("ExecutionHeaderValue")]
		[SoapDocumentMethod(Namespace + "/SetExecutionParameters", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		[return: XmlElement("executionInfo")]
		public ExecutionInfo SetExecutionParameters(ParameterValue[] Parameters, string ParameterLanguage)
		{
			return (ExecutionInfo)Invoke("SetExecutionParameters", new object[] { Parameters, ParameterLanguage })[0];
		}

		[SoapHeader("ExecutionHeaderValue")]
		[SoapDocumentMethod(Namespace + "/ResetExecution", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		[return: XmlElement("executionInfo")]
		public ExecutionInfo ResetExecution()
		{
			return (ExecutionInfo)Invoke("ResetExecution", new object[0])[0];
		}

		[SoapHeader("ExecutionHeaderValue")]
		[SoapDocumentMethod(Namespace + "/Render", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		[return: XmlElement("Result", DataType = "base64Binary")]
		public byte[] Render(string Format, string DeviceInfo, out string Extension, out string Encoding, out string MimeType, out Warning[] Warnings, out string[] StreamIds)
		{
			// Invoke returns the return value first, then the out parameters in the order of the
			// signature, so the indexes below must follow that order.
			object[] results = Invoke("Render", new object[] { Format, DeviceInfo });
			Extension = (string)results[1];
			Encoding = (string)results[2];
			MimeType = (string)results[3];
			Warnings = (Warning[])results[4];
			StreamIds = (string[])results[5];
			// The DataType on the return makes the serializer decode the rendered document from
			// base64 text.
			return (byte[])results[0];
		}

		[SoapHeader("ExecutionHeaderValue")]
		[SoapDocumentMethod(Namespace + "/GetExecutionInfo", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		[return: XmlElement("executionInfo")]
		public ExecutionInfo GetExecutionInfo()
		{
			return (ExecutionInfo)Invoke("GetExecutionInfo", new object[0])[0];
		}
	}

	[XmlType(Namespace = ReportExecutionService.Namespace)]
	[XmlRoot(Namespace = ReportExecutionService.Namespace, IsNullable = false)]
	public class ExecutionHeader : SoapHeader
	{
		public string ExecutionID;
	}

	[XmlType(Namespace = ReportExecutionService.Namespace)]
	public class ExecutionInfo
	{
		/// <summary>
		/// Only this field is mapped, so XmlSerializer skips the other elements of the
		/// executionInfo in the reply.
		/// </summary>
		public DateTime ExecutionDateTime;
	}

	/// <summary>
	/// It has the same XML shape as wrsTools.ReportService.ParameterValue but is a separate type,
	/// so values of one cannot be passed to the other client.
	/// </summary>
	[XmlType(Namespace = ReportExecutionService.Namespace)]
	public class ParameterValue
	{
		public string Name;
		public string Value;
	}

	[XmlType(Namespace = ReportExecutionService.Namespace)]
	public class Warning
	{
		public string Code;
		public string Message;
	}
}
