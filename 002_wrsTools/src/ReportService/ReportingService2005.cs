/*
 * Calls a reporting server's catalog endpoint over SOAP, in the same way as the execution client.
 * Each method hands its arguments to Invoke, and the methods that return a value take it from
 * element 0 of the reply array. Every call receives a ServerInfoHeader from the reply and sends
 * none, so no header carries state from one call to the next. The classes that follow give the XML
 * shape of the arguments, and the void methods discard what Invoke returns.
 */
using System;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace wrsTools.ReportService
{
	/// <summary>
	/// SOAP client of the reporting server's ReportService2005 endpoint, with the calls that the
	/// upload and the subscription make. Url names the endpoint; ServerInfoHeaderValue is filled
	/// in by each reply.
	/// </summary>
	[WebServiceBinding(Name = "ReportingService2005Soap", Namespace = ReportingService2005.Namespace)]
	public class ReportingService2005 : SoapHttpClientProtocol
	{
		/// <summary>XML namespace of the ReportService2005 messages</summary>
		public const string Namespace = "http://schemas.microsoft.com/sqlserver/2005/06/30/reporting/reportingservices";

		/// <summary>Version and edition of the server, as its last reply told them</summary>
		public ServerInfoHeader ServerInfoHeaderValue;

		/// <summary>
		/// Each reply's ServerInfoHeader replaces ServerInfoHeaderValue. The result is read from a
		/// CatalogItems element that holds one CatalogItem per item.
		/// </summary>
		[SoapHeader("ServerInfoHeaderValue", Direction = SoapHeaderDirection.Out)]
		[SoapDocumentMethod(Namespace + "/ListChildren", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		[return: XmlArray("CatalogItems")]
		public CatalogItem[] ListChildren(string Item, bool Recursive)
		{
			return (CatalogItem[])Invoke("ListChildren", new object[] { Item, Recursive })[0];
		}

		[SoapHeader("ServerInfoHeaderValue", Direction = SoapHeaderDirection.Out)]
		[SoapDocumentMethod(Namespace + "/CreateFolder", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public void CreateFolder(string Folder, string Parent, Property[] Properties)
		{
			// A SOAP fault from the server comes out of Invoke as a SoapException; with no return
			// value, nothing else reports the outcome.
			Invoke("CreateFolder", new object[] { Folder, Parent, Properties });
		}

		[SoapHeader("ServerInfoHeaderValue", Direction = SoapHeaderDirection.Out)]
		[SoapDocumentMethod(Namespace + "/CreateDataSource", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public void CreateDataSource(string DataSource, string Parent, bool Overwrite, DataSourceDefinition Definition, Property[] Properties)
		{
			Invoke("CreateDataSource", new object[] { DataSource, Parent, Overwrite, Definition, Properties });
		}

		/// <summary>
		/// The Definition parameter is sent as base64 text because of the DataType on its
		/// XmlElement attribute.
		/// </summary>
		[SoapHeader("ServerInfoHeaderValue", Direction = SoapHeaderDirection.Out)]
		[SoapDocumentMethod(Namespace + "/CreateReport", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public void CreateReport(string Report, string Parent, bool Overwrite, [XmlElement(DataType = "base64Binary")] byte[] Definition, Property[] Properties)
		{
			Invoke("CreateReport", new object[] { Report, Parent, Overwrite, Definition, Properties });
		}

		[SoapHeader("ServerInfoHeaderValue", Direction = SoapHeaderDirection.Out)]
		[SoapDocumentMethod(Namespace + "/CreateSubscription", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		[return: XmlElement("SubscriptionID")]
		public string CreateSubscription(string Report, ExtensionSettings ExtensionSettings, string Description, string EventType, string MatchData, ParameterValue[] Parameters)
		{
			// The id of the new subscription is read from the SubscriptionID element of the reply.
			return (string)Invoke("CreateSubscription", new object[] { Report, ExtensionSettings, Description, EventType, MatchData, Parameters })[0];
		}
	}

	[XmlType(Namespace = ReportingService2005.Namespace)]
	[XmlRoot(Namespace = ReportingService2005.Namespace, IsNullable = false)]
	public class ServerInfoHeader : SoapHeader
	{
		public string ReportServerVersionNumber;
		public string ReportServerEdition;
		public string ReportServerVersion;
	}

	[XmlType(Namespace = ReportingService2005.Namespace)]
	public class CatalogItem
	{
		public string Name;
		public string Path;
	}

	[XmlType(Namespace = ReportingService2005.Namespace)]
	public class Property
	{
		public string Name;
		public string Value;
	}

	/// <summary>
	/// XmlSerializer writes these members by name, so renaming one changes the text sent to the
	/// server. Prompt, the first member, is the default value of a field of this type.
	/// </summary>
	[XmlType(Namespace = ReportingService2005.Namespace)]
	public enum CredentialRetrievalEnum
	{
		Prompt,
		Store,
		Integrated,
		None,
	}

	[XmlType(Namespace = ReportingService2005.Namespace)]
	public class DataSourceDefinition
	{
		public string Extension;
		public string ConnectString;
		/// <summary>
		/// There is no matching Specified flag, so this field is always written, as Prompt unless
		/// it is set.
		/// </summary>
		public CredentialRetrievalEnum CredentialRetrieval;
		public string Prompt;
		public string UserName;
		public string Password;
		public bool ImpersonateUser;
		/// <summary>
		/// XmlSerializer treats a bool named after a field plus "Specified" as the switch for
		/// writing that field. With ImpersonateUserSpecified false, ImpersonateUser is left out of
		/// the request even when it is true, and XmlIgnore keeps the flag itself out of the XML.
		/// </summary>
		[XmlIgnore]
		public bool ImpersonateUserSpecified;
		public bool Enabled;
		/// <summary>
		/// The same rule holds for Enabled: setting Enabled to true without EnabledSpecified sends
		/// no Enabled element.
		/// </summary>
		[XmlIgnore]
		public bool EnabledSpecified;
	}

	[XmlType(Namespace = ReportingService2005.Namespace)]
	public class ParameterValue
	{
		public string Name;
		public string Value;
	}

	[XmlType(Namespace = ReportingService2005.Namespace)]
	public class ExtensionSettings
	{
		public string Extension;
		/// <summary>
		/// Written as a ParameterValues element with one ParameterValue child per entry, using the
		/// type declared in this namespace.
		/// </summary>
		public ParameterValue[] ParameterValues;
	}
}
