/*
 * Build the SOAP body fragments for a device text prompt, a numeric prompt and an access-allowed
 * answer. Each class keeps its values behind setters that clear a generated flag. The Prompt or
 * AccessAllowed getter first checks IsValid and throws InvalidOperationException if it fails.
 * Then, only when the flag is clear, it writes the XML into a new SoapMessageBuilder and caches
 * it. Later reads return the same builder until a setter changes a value. Optional elements are
 * left out when empty or null, and the order of elements is fixed.
 */
using System;
using Renvolia.Web.Soap;

namespace Renvolia.WES.Xerox.EIP
{
	public class XeroxPromptType
	{
		/// <summary>
		/// False until Prompt builds the XML; every setter resets it so the next read rebuilds from
		/// the current values.
		/// </summary>
		private bool m_promptGenerated = false;
		private string m_windowTitle;
		private string m_fieldName;
		private string m_shortMessage;
		private string m_fieldId;
		private string m_defaultValue;
		private bool? m_maskInput;
		/// <summary>
		/// Cached builder; a rebuild assigns a new instance, so a builder handed out earlier is not
		/// changed by later setters.
		/// </summary>
		private SoapMessageBuilder m_prompt;

		public string WindowTitle
		{
			get { return this.m_windowTitle; }
			set
			{
				this.m_promptGenerated = false;
				this.m_windowTitle = value;
			}
		}

		public string FieldName
		{
			get { return this.m_fieldName; }
			set
			{
				this.m_promptGenerated = false;
				this.m_fieldName = value;
			}
		}

		public string ShortMessage
		{
			get { return this.m_shortMessage; }
			set
			{
				this.m_promptGenerated = false;
				this.m_shortMessage = value;
			}
		}

		public string FieldId
		{
			get { return this.m_fieldId; }
			set
			{
				this.m_promptGenerated = false;
				this.m_fieldId = value;
			}
		}

		public string DefaultValue
		{
			get { return this.m_defaultValue; }
			set
			{
				this.m_promptGenerated = false;
				this.m_defaultValue = value;
			}
		}

		public bool? MaskInput
		{
			get { return this.m_maskInput; }
			set
			{
				this.m_promptGenerated = false;
				this.m_maskInput = value;
			}
		}

		public bool IsValid
		{
			get
			{
				// Valid when any one of title, field name or field id is non-empty; the other two
				// are still written as elements with whatever they hold.
				return (!string.IsNullOrEmpty(this.WindowTitle))
						|| (!string.IsNullOrEmpty(this.FieldName))
						|| (!string.IsNullOrEmpty(this.FieldId));
			}
		}

		public SoapMessageBuilder Prompt
		{
			get
			{
				if (!this.IsValid) throw new InvalidOperationException("XeroxPromptType is not valid");
				// Validity is checked on every read, before the cache, so clearing a required
				// value after a build makes the next read throw.
				if (!this.m_promptGenerated)
				{
					this.m_prompt = new SoapMessageBuilder();
					var xml = this.m_prompt.Body;
					xml.Write("<Prompt>");
					xml.Write("<WindowTitle>").Write(this.WindowTitle).Write("</WindowTitle>");
					xml.Write("<FieldName>").Write(this.FieldName).Write("</FieldName>");
					// ShortMessage, DefaultValue and MaskInput are written only when set;
					// WindowTitle, FieldName and FieldID are always written.
					if (!string.IsNullOrEmpty(this.ShortMessage)) xml.Write("<ShortMessage>").Write(this.ShortMessage).Write("</ShortMessage>");
					xml.Write("<FieldID>").Write(this.FieldId).Write("</FieldID>");
					if (!string.IsNullOrEmpty(this.DefaultValue)) xml.Write("<DefaultValue>").Write(this.DefaultValue).Write("</DefaultValue>");
					// bool?.ToString gives True or False, lower-cased here to true or false; a
					// null value leaves the element out.
					if (this.MaskInput.HasValue) xml.Write("<MaskInput>").Write(this.MaskInput.ToString().ToLowerInvariant()).Write("</MaskInput>");
					xml.Write("</Prompt>");
					this.m_promptGenerated = true;
				}
				return this.m_prompt;
			}
			private set { this.m_prompt = value; }
		}

		public XeroxPromptType()
		{
			this.Prompt = new SoapMessageBuilder();
		}

		/// <summary>
		/// Values go through the properties, which leave the generated flag false, so the first
		/// Prompt read builds the XML.
		/// </summary>
		public XeroxPromptType(string windowTitle, string fieldName, string fieldId)
		{
			this.Prompt = new SoapMessageBuilder();
			this.WindowTitle = windowTitle;
			this.FieldName = fieldName;
			this.FieldId = fieldId;
		}

	}

	/// <summary>
	/// Same lazy build as XeroxPromptType, but wraps a NumericPrompt element and adds a required
	/// Text value.
	/// </summary>
	public class XeroxNumericPromptType
	{
		private bool m_promptGenerated = false;
		private string m_windowTitle;
		private string m_fieldName;
		private string m_shortMessage;
		private string m_fieldId;
		private string m_defaultValue;
		private string m_text;
		private bool? m_maskInput;
		private SoapMessageBuilder m_prompt;

		public string WindowTitle
		{
			get { return this.m_windowTitle; }
			set
			{
				this.m_promptGenerated = false;
				this.m_windowTitle = value;
			}
		}

		public string FieldName
		{
			get { return this.m_fieldName; }
			set
			{
				this.m_promptGenerated = false;
				this.m_fieldName = value;
			}
		}

		public string ShortMessage
		{
			get { return this.m_shortMessage; }
			set
			{
				this.m_promptGenerated = false;
				this.m_shortMessage = value;
			}
		}

		public string FieldId
		{
			get { return this.m_fieldId; }
			set
			{
				this.m_promptGenerated = false;
				this.m_fieldId = value;
			}
		}

		public string DefaultValue
		{
			get { return this.m_defaultValue; }
			set
			{
				this.m_promptGenerated = false;
				this.m_defaultValue = value;
			}
		}

		public bool? MaskInput
		{
			get { return this.m_maskInput; }
			set
			{
				this.m_promptGenerated = false;
				this.m_maskInput = value;
			}
		}

		public string Text
		{
			get { return this.m_text; }
			set
			{
				this.m_promptGenerated = false;
				this.m_text = value;
			}
		}

		public bool IsValid
		{
			get
			{
				// Stricter than XeroxPromptType: title, field name, field id and text must all be
				// non-empty; for example, a missing Text alone makes Prompt throw.
				return (!string.IsNullOrEmpty(this.WindowTitle))
						&& (!string.IsNullOrEmpty(this.FieldName))
						&& (!string.IsNullOrEmpty(this.FieldId))
						&& (!string.IsNullOrEmpty(this.Text));
			}
		}

		public SoapMessageBuilder Prompt
		{
			get
			{
				// Same validity-before-cache order as XeroxPromptType.Prompt.
				if (!this.IsValid) throw new InvalidOperationException("XeroxNumericPromptType is not valid");
				if (!this.m_promptGenerated)
				{
					this.m_prompt = new SoapMessageBuilder();
					var xml = this.m_prompt.Body;
					xml.Write("<NumericPrompt>");
					xml.Write("<WindowTitle>").Write(this.WindowTitle).Write("</WindowTitle>");
					xml.Write("<FieldName>").Write(this.FieldName).Write("</FieldName>");
					if (!string.IsNullOrEmpty(this.ShortMessage)) xml.Write("<ShortMessage>").Write(this.ShortMessage).Write("</ShortMessage>");
					xml.Write("<FieldID>").Write(this.FieldId).Write("</FieldID>");
					// Text sits between FieldID and the optional DefaultValue; optional elements
					// follow the same rules as in XeroxPromptType.
					xml.Write("<Text>").Write(this.Text).Write("</Text>");
					if (!string.IsNullOrEmpty(this.DefaultValue)) xml.Write("<DefaultValue>").Write(this.DefaultValue).Write("</DefaultValue>");
					if (this.MaskInput.HasValue) xml.Write("<MaskInput>").Write(this.MaskInput.ToString().ToLowerInvariant()).Write("</MaskInput>");
					xml.Write("</NumericPrompt>");
					this.m_promptGenerated = true;
				}
				return this.m_prompt;
			}
			private set { this.m_prompt = value; }
		}

		public XeroxNumericPromptType()
		{
			this.Prompt = new SoapMessageBuilder();
		}

		public XeroxNumericPromptType(string windowTitle, string fieldName, string fieldId, string text)
		{
			this.Prompt = new SoapMessageBuilder();
			this.WindowTitle = windowTitle;
			this.FieldName = fieldName;
			this.FieldId = fieldId;
			this.Text = text;
		}
	}

	/// <summary>
	/// Builds the AccessAllowed body from network credentials, authentication settings and
	/// accounting ids, with the same cache-and-rebuild scheme as the prompt types.
	/// </summary>
	public class XeroxAccessAllowedType
	{
		/// <summary>
		/// Plays the role of m_promptGenerated: cleared by every setter, set once the body is
		/// written.
		/// </summary>
		private bool m_contentGenerated = false;

		private string m_networkUserName;
		private string m_networkPassword;
		private XrxAuthenticationType m_authenticationType;
		private string m_authenticationServer;
		private string m_emailAddress;
		private string m_acctUserId;
		private string m_acctAcctId;

		private SoapMessageBuilder m_content;

		public string NetworkUserName
		{
			get { return this.m_networkUserName; }
			set
			{
				this.m_networkUserName = value;
				this.m_contentGenerated = false;
			}
		}

		public string NetworkPassword
		{
			get { return this.m_networkPassword; }
			set
			{
				this.m_networkPassword = value;
				this.m_contentGenerated = false;
			}
		}

		public XrxAuthenticationType AuthenticationType
		{
			get { return this.m_authenticationType; }
			set
			{
				this.m_authenticationType = value;
				this.m_contentGenerated = false;
			}
		}

		public string AuthenticationServer
		{
			get { return this.m_authenticationServer; }
			set
			{
				this.m_authenticationServer = value;
				this.m_contentGenerated = false;
			}
		}

		public string EmailAddress
		{
			get { return this.m_emailAddress; }
			set
			{
				this.m_emailAddress = value;
				this.m_contentGenerated = false;
			}
		}

		public string AcctUserId
		{
			get { return this.m_acctUserId; }
			set
			{
				this.m_acctUserId = value;
				this.m_contentGenerated = false;
			}
		}

		public string AcctAcctId
		{
			get { return this.m_acctAcctId; }
			set
			{
				this.m_acctAcctId = value;
				this.m_contentGenerated = false;
			}
		}


		public bool IsValid
		{
			get
			{
				// Only NetworkUserName is checked; AuthenticationType is written even if never
				// set, holding its default value.
				return (!string.IsNullOrEmpty(this.NetworkUserName));
			}
		}

		public SoapMessageBuilder AccessAllowed
		{
			get {
				if (!this.IsValid) throw new InvalidOperationException("XeroxAccessAllowedType Object is not valid");
				if (!this.m_contentGenerated)
				{
					this.m_content = new SoapMessageBuilder();
					var xml = this.m_content.Body;
					xml.Write("<AccessAllowed>");
					xml.Write("<NetworkUserName>").Write(this.NetworkUserName).Write("</NetworkUserName>"); // required
					// NetworkPassword, AuthenticationServer, EmailAddress and both accounting ids
					// are optional and left out when null or empty.
					if (!string.IsNullOrEmpty(this.NetworkPassword)) xml.Write("<NetworkPassword>").Write(this.NetworkPassword).Write("</NetworkPassword>");
					// Written through ToString(), so the element holds that value's text form.
					xml.Write("<AuthenticationType>").Write(this.AuthenticationType.ToString()).Write("</AuthenticationType>"); // required
					if (!string.IsNullOrEmpty(this.AuthenticationServer)) xml.Write("<AuthenticationServer>").Write(this.AuthenticationServer).Write("</AuthenticationServer>");
					if (!string.IsNullOrEmpty(this.EmailAddress)) xml.Write("<EmailAddress>").Write(this.EmailAddress).Write("</EmailAddress>");
					if (!string.IsNullOrEmpty(this.AcctUserId)) xml.Write("<AcctUserID>").Write(this.AcctUserId).Write("</AcctUserID>");
					if (!string.IsNullOrEmpty(this.AcctAcctId)) xml.Write("<AcctAcctID>").Write(this.AcctAcctId).Write("</AcctAcctID>");
					xml.Write("</AccessAllowed>");
					this.m_contentGenerated = true;
				}
				return this.m_content;
			}
			private set { this.m_content = value; }
		}


		public XeroxAccessAllowedType()
		{
			this.AccessAllowed = new SoapMessageBuilder();
		}

	}
}
