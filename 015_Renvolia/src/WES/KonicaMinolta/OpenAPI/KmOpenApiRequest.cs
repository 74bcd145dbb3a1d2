using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;
using Renvolia.Tools;
using Renvolia.Web;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc.Soap;
using Renvolia.Web.Soap;


namespace Renvolia.WES.KonicaMinolta.OpenAPI
{
    /// <summary>Aims to hold a request to be made to a KM OpenAPI</summary>
    [DebuggerDisplay("Type={m_methodType}, Name={m_methodName}, Version={m_version}, Closed?={m_closed}")]
    public sealed class KmOpenApiRequest
    {

		private readonly string m_methodName;
		private readonly string m_methodType;
		private StringBuilder m_header;
		private readonly StringBuilder m_body = new StringBuilder();
		private readonly KmFunctionVersion m_version;
		private bool m_closed;
		private string m_userName;
		private string m_userPwd;
        private HttpStatusCode m_status = HttpStatusCode.OK;

        private bool m_isMultipart;
        private string m_multipartIdPrefix;
        private string m_multipartIdHost;
        private string m_attachmentName;
        private string m_attachmentContentType;
		private byte[] m_attachmentBody;

		/// <summary>Create a OpenAPI Request to send to a device</summary>
		/// <param name="methodName">Name of the method/endpoint called</param>
		/// <param name="fnVersion">OpenAPI application to use (including Authentication, Print, ...). Can be null or empty in some cases.</param>
		public KmOpenApiRequest(string methodName, KmFunctionVersion fnVersion)
		{
			if (methodName.StartsWith("m:", StringComparison.Ordinal)) methodName = methodName.Substring(2);
			// The first six characters set the method type. That type names the header element and
			// chooses DevManagementID or AppManagementID. Any other prefix throws, so m_methodType
			// is never null after construction.
			if (methodName.StartsWith("AppReq", StringComparison.Ordinal)) m_methodType = "AppReq";
			else if (methodName.StartsWith("AppRes", StringComparison.Ordinal)) m_methodType = "AppRes";
			else if (methodName.StartsWith("DevReq", StringComparison.Ordinal)) m_methodType = "DevReq";
			else if (methodName.StartsWith("DevRes", StringComparison.Ordinal)) m_methodType = "DevRes";
			else if (methodName.StartsWith("DevRpt", StringComparison.Ordinal)) m_methodType = "DevRpt";
			else throw new ArgumentException("Unrecognized method prefix for " + methodName, nameof(methodName));
			m_methodName = methodName;
			m_version = fnVersion;
			// The method element is opened here and closed only by GetBody. Callers append just
			// the inner content to Body, between the two.
			m_body.Append("<m:").Append(methodName).Append(" xmlns:m=\"http://www.konicaminolta.com/service/ExtOpenAPI\">");
			// An empty version writes no FunctionVersion element. The body then starts directly
			// with whatever the caller appends.
			if (!fnVersion.IsEmpty)
			{
				fnVersion.SerializeToXml(m_body);
			}
		}	

		/// <summary>Name of the method/endpoint being called</summary>
		public string MethodName
		{
			[DebuggerNonUserCode]
			get { return m_methodName; }
		}

		/// <summary>Type of the method/endpoint being called</summary>
		/// <example>AppReq</example>
		/// <example>DevRes</example>
		public string MethodType
		{
			[DebuggerNonUserCode]
			get { return m_methodType; }
		}

		/// <summary>Startup OpenAPI application</summary>
		public KmFunctionVersion FunctionVersion
		{
			[DebuggerNonUserCode]
			get { return m_version; }
		}

		/// <summary>Sheet containing the header of the SOAP request</summary>
		public StringBuilder Header
		{
			[DebuggerNonUserCode]
			get { return m_header ?? (m_header = new StringBuilder()); }
		}

		/// <summary>Sheet containing the body of the SOAP request.</summary>
		/// <remarks>Clients should concatenate the body operations here</remarks>
		public StringBuilder Body
		{
			[DebuggerNonUserCode]
			get { return m_body; }
		}

		public bool IsClosed
		{
			[DebuggerNonUserCode]
			get { return m_closed; }
		}

		public string UserName
		{
			[DebuggerNonUserCode]
			get { return m_userName; }
			[DebuggerNonUserCode]
			set { m_userName = value; }
		}
		public string UserPassword
		{
			[DebuggerNonUserCode]
			get { return m_userPwd; }
			[DebuggerNonUserCode]
			set { m_userPwd = value; }
		}

		public bool HasAttachement
		{
			[DebuggerNonUserCode]
			get { return m_isMultipart; }
			[DebuggerNonUserCode]
			set { m_isMultipart = value; }
		}

		public string MultipartIdHost
		{
			[DebuggerNonUserCode]
			get { return m_multipartIdHost; }
		}

		public string AttachmentName
		{
			[DebuggerNonUserCode]
			get { return m_attachmentName; }
		}

		public string AttachmentContentType
		{
			[DebuggerNonUserCode]
			get { return m_attachmentContentType; }
		}

		public byte[] AttachmentBody
		{
			[DebuggerNonUserCode]
			get { return m_attachmentBody; }
		}

		/// <summary>HTTP status code of the response</summary>
		public HttpStatusCode Status
		{
			[DebuggerNonUserCode]
			get { return m_status; }
		}

		/// <summary>Returns the header of the request as a SOap Element</summary>
		public string GetHeader()
		{
			var sb = new StringBuilder();
			// The element name is the method type plus "Header". For example, AppRes gives
			// "<me:AppResHeader ...>".
			sb.Append("<me:").Append(m_methodType).Append("Header xmlns:me=\"http://www.konicaminolta.com/Header/ExtOpenAPI\">");
			sb.Append("<ApplicationID>0</ApplicationID>"); // <!-- Fixed value -->
			// SECURITY: prevent ill-intended scripts to "forge" messages that would break the OpenAPI applet, by escaping any character that has special meaning in XML!
			// => if someone ever wants to insert scripts in XML, it will have to do so as char references (ex: "&#97;"  which is 'a').
			XmlEncoder.AppendXmlEncoded(sb.Append("<UserName>"), m_userName).Append("</UserName>");
			// The password gets the same XML escaping as the user name, so neither can inject
			// markup.
			XmlEncoder.AppendXmlEncoded(sb.Append("<Password>"), m_userPwd).Append("</Password>");
			// The header version is always 101.0, whatever FunctionVersion holds.
			sb.Append("<Version><Major>" + 101.ToString() + "</Major><Minor>" + 0.ToString() + "</Minor></Version>");
			if (m_methodType.StartsWith("Dev", StringComparison.Ordinal)) sb.Append("<DevManagementID>1</DevManagementID>");
			else sb.Append("<AppManagementID>0</AppManagementID>");
			// Content appended through Header is inserted raw after the fixed fields and is not
			// escaped. It must already be well-formed XML.
			if (m_header != null && m_header.Length > 0)
				sb.Append(m_header);
			sb.Append("</me:").Append(m_methodType).Append("Header>");
			return sb.ToString();
		}

		/// <summary>Returns the body for the request as a SOap Element</summary>
		public string GetBody()
		{
			// The closing tag is appended only on the first call, so repeated calls return the
			// same string. Text appended to Body after this ends up after the closing tag.
			if (!m_closed)
			{
				m_body.Append("</m:").Append(m_methodName).Append(">");
				m_closed = true; // once closed, it's final
			}
			return m_body.ToString();
		}

		public void AddOperatorAuthKey(string authKey)
		{
			XmlEncoder.AppendXmlEncoded(Body.Append("<OperatorInfo><AuthKey>"), authKey).Append("</AuthKey></OperatorInfo>");
		}

		/// <summary>Write the "success" section, indicating that the query succeeded (even if there is no payload)</summary>
		public void AddResultSuccess()
		{
        	// ResultInfo 1 means success. KmOpenApiMessage treats any other value as a failure.
        	Body.Append("<Result><ResultInfo>1</ResultInfo></Result>");
		}

		/// <summary>Write the "error" section, indicating that the request failed, with a known explanation</summary>
		/// <param name="code"></param>
		/// <param name="message"></param>
		public void AddResultError(int code, string message)
		{
			// ResultInfo 2 marks a failure. The code is written as a plain number, and only the
			// message is escaped.
			XmlEncoder.AppendXmlEncoded(Body.Append("<Result><ResultInfo>2</ResultInfo><ErrorInfo><Code>").Append(code).Append("</Code><Description>"), message).Append("</Description></ErrorInfo></Result>");
		}

        /// <summary>Completes the request with a SOAP faulty explaining input errors (the sender should fix it before retrying)</summary>
        /// <param name="faultString">Message explaining the error</param>
        /// <param name="detail">Additional details (ex: expected structure of the request)</param>
        /// <param name="faultActor">URI of the method/endpoint being called</param>
        public void AddSoapClientFault(string faultString, string detail, string faultActor = null)
        {
            // Clearing the body drops the method element and everything appended so far, leaving
            // only the fault. Setting m_closed stops GetBody from appending the method's closing
            // tag to the fault.
            m_body.Length = 0;
            m_body.Append(SoapHelper.MakeSoapFaultResponse("Client", faultString, detail, faultActor));
            // SOAP 1.1 sends faults with HTTP 500, so client faults use it too, not 400.
            m_status = HttpStatusCode.InternalServerError;
            m_closed = true;
        }

        /// <summary>Completes the request with a SOAP faulty explaining server errors (something has broke on our end)</summary>
        /// <param name="faultString">Message explaining the error</param>
        /// <param name="detail">Additional details (ex: expected structure of the request)</param>
        /// <param name="faultActor">URI of the method/endpoint being called</param>
        public void AddSoapServerFault(string faultString, string detail, string faultActor = null)
        {
            m_body.Length = 0;
            m_body.Append(SoapHelper.MakeSoapFaultResponse("Server", faultString, detail, faultActor));
            // Same status as client faults; only the fault code string differs.
            m_status = HttpStatusCode.InternalServerError;
            m_closed = true;
        }

        /// <summary>Returns a response containing the current request</summary>
        /// <returns>Response that can be returned back to the remote device. Warning: after calling this method, the request is considered finalized and won't accept modifications.</returns>
        public DspOpenApiResult AsResult()
        {
            // The result keeps a reference to this request. The body is closed when the result is
            // executed, through GetSoapResult or GetMultipartMessage.
            return new DspOpenApiResult(this);
        }

        /// <summary>Built the response as a SOAP message</summary>
        public SoapMessageBuilder AsSoapMessageBuilder()
        {
            var builder = new SoapMessageBuilder();
            builder.Body.Write(GetBody());
            builder.Header.Write(GetHeader());
            return builder;
        }

        internal DspSoapResult GetSoapResult()
        {
            return new DspSoapResult(GetBody(), GetHeader(), false, m_status);
        }

        internal void SetOpenAPICredentials(string login, string password)
        {
            m_userName = login;
            m_userPwd = password; 
        }

        /// <summary>Adds a attachment (PDF, JPeg, etc...) to the response</summary>
        /// <param name="name">Name of the file</param>
        /// <param name="contentType">Type of file</param>
        /// <param name="body">File content, or <code>null</code> to disable the attachment</param>
        /// <returns>Content-ID of the new part</returns>
        public string AddAttachment(string name, string contentType, byte[] body)
        {
            // While an attachment is set, any further call throws, even one with a null body. Only
            // one file part is ever built.
            if (m_isMultipart && m_attachmentBody != null) throw new InvalidOperationException("Only only attachement can be specified per query");
            if (body == null)
            {
                // A null body resets every attachment field, so ExecuteAsync sends a plain SOAP
                // reply.
                m_isMultipart = false;
                m_multipartIdPrefix = m_multipartIdHost = null;
                m_attachmentBody = null;
                m_attachmentContentType = m_attachmentName = null;
                return null;
            }
            else
            {
                // The prefix and host are kept so that GetSectionContentId rebuilds the same IDs
                // later. Every section of one message shares them.
                m_multipartIdPrefix = Environment.TickCount.ToString();
                m_multipartIdHost = "[127.0.0.1]";
                // A null name defaults to "file.dat" and a null type to application/octet-stream.
                // Empty strings are kept as given.
                m_attachmentName = name == null ? "file.dat" : name;
                m_attachmentContentType = contentType == null ? "application/octet-stream" : contentType;
                m_attachmentBody = body;
                m_isMultipart = true;
                // This returns the ID of section 2, the file part, so the caller can reference it
                // from the SOAP body. Section 1 is always the envelope.
                return HttpMimeMultipartMessage.MakeSectionId(m_multipartIdPrefix, 2, m_multipartIdHost);
            }
        }

        internal HttpMimeMultipartMessage GetMultipartMessage()
        {
            // These indexes must match AddAttachment: 1 is the SOAP envelope and the root part,
            // and 2 is the file.
            string id1 = GetSectionContentId(1),
                id_s = GetSectionContentId(2);
            
            // GetSoapResult calls GetBody, so the body is closed before it is encoded into the
            // first part.
            DspSoapResult soap = GetSoapResult();
            var mm = HttpMimeMultipartMessage.CreateNewMultipartMessage(id1, "text/xml");
            mm.AddSection(id1, null, "text/xml; charset=\"utf-8\"", Encoding.UTF8.GetBytes(soap.SoapEnvelope), false);
            mm.AddSection(id_s, m_attachmentName, m_attachmentContentType, m_attachmentBody, true);
            return mm;
        }

        internal string GetSectionContentId(int index)
        {
            return HttpMimeMultipartMessage.MakeSectionId(m_multipartIdPrefix, index, m_multipartIdHost);
        }

    }

}
