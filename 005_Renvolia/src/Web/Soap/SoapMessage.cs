/*
 * Wraps a parsed SOAP envelope and exposes its body, header, first header entry and method
 * element, plus typed reads relative to the method element. The constructor detects the protocol
 * version and resolves every node once, so later reads never re-inspect the envelope. The dynamic
 * views are built on first access and cached. Typed getters and node queries use the namespace
 * manager passed to them, or else the NamespaceManager property.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;
using Renvolia.Serialization.Xml;
using Renvolia.Tools;


namespace Renvolia.Web.Soap
{
	[DebuggerDisplay("Method={MethodName}")]
	public sealed class SoapMessage
	{
		private DynamicXmlNode m_body;
		private DynamicXmlNode m_header;
		private DynamicXmlNode m_method;

		private SoapMessage()
		{ }


		public SoapMessage(XmlDocument enveloppe)
			: this(enveloppe, null)
		{ }

		/// <summary>
		/// A packet that passes the SOAP 1.1 check is always treated as 1.1, whatever contentType
		/// says, because contentType is only stored. If neither check passes, ProtocolVersion keeps
		/// its default and every node stays null.
		/// </summary>
		public SoapMessage(XmlDocument enveloppe, string contentType)
		{
			this.Enveloppe = enveloppe;

			//note: Unbelievable! The WCF Metadata Explorer sends a soap1.1 packet with a content-type=application/soap+xml;
			if (SoapHelper.IsValidSoap11Packet(enveloppe))
			{
				//SOAP 11!
				this.ProtocolVersion = SoapProtocolVersion.Soap11;
				this.BodyNode = SoapHelper.GetSoapBody11(enveloppe);
				this.HeaderNode = SoapHelper.GetSoapHeader11(enveloppe);
				this.MethodNode = SoapHelper.GetSoapMethod11(enveloppe);
				this.HeaderFirstEntryNode = SoapHelper.GetSoapHeaderFirstEntry11(enveloppe);
			}
			else if (SoapHelper.IsValidSoap12Packet(enveloppe))
			{
				//SOAP 12: ugh
				this.ProtocolVersion = SoapProtocolVersion.Soap12;
				this.BodyNode = SoapHelper.GetSoapBody12(enveloppe);
				this.HeaderNode = SoapHelper.GetSoapHeader12(enveloppe);
				this.MethodNode = SoapHelper.GetSoapMethod12(enveloppe);
				this.HeaderFirstEntryNode = SoapHelper.GetSoapHeaderFirstEntry12(enveloppe);
			}

			this.ContentType = contentType;
		}

		/// <summary>
		/// The private constructor leaves every node null, so IsValid is false for this instance.
		/// </summary>
		public static SoapMessage Empty()
		{
			return new SoapMessage();
		}

		public XmlDocument Enveloppe { get; }

		public SoapProtocolVersion ProtocolVersion { get; }

		public XmlNode BodyNode { get; }

		/// <summary>
		/// The converted object is cached in m_body, so setting NamespaceManager after the first
		/// access does not change it. If the conversion yields null, nothing is cached and the next
		/// access converts again.
		/// </summary>
		public dynamic Body => m_body ?? (m_body = DynamicXmlNode.ToDynamicObject(this.BodyNode, this.NamespaceManager ?? SoapHelper.NS));

		public XmlNode MethodNode { get; }

		public dynamic Method => m_method ?? (m_method = DynamicXmlNode.ToDynamicObject(this.MethodNode, this.NamespaceManager ?? SoapHelper.NS));

		public string MethodName => this.MethodNode?.LocalName;

		public XmlNode HeaderNode { get; }

		public dynamic Header => m_header ?? (m_header = DynamicXmlNode.ToDynamicObject(this.HeaderNode, this.NamespaceManager ?? SoapHelper.NS));

		public XmlNode HeaderFirstEntryNode { get; }

		public string ContentType { get; }

		/// <summary>
		/// Setting this to null makes the dynamic views use SoapHelper.NS and makes the XPath reads
		/// run without a namespace manager.
		/// </summary>
		public XmlNamespaceManager NamespaceManager { get; set; }

		/// <summary>
		/// Needs both a recognised version and a method element: a message from Empty() fails on
		/// the method check.
		/// </summary>
		public bool IsValid => this.ProtocolVersion != SoapProtocolVersion.Invalid && this.MethodNode != null;

		public bool IsSoapFault => SoapHelper.IsSoapFault(this.MethodNode, this.ProtocolVersion);

		public string GetString(string xpath, string defaultValue, XmlNamespaceManager ns = null)
		{
			// An explicit ns argument takes precedence over the NamespaceManager property.
			return this.MethodNode.GetTag(ns ?? this.NamespaceManager, xpath, defaultValue);
		}

		public bool GetBool(string xpath, bool defaultValue, XmlNamespaceManager ns = null)
		{
			return this.MethodNode.GetTagBool(ns ?? this.NamespaceManager, xpath, defaultValue);
		}

		public int GetInt(string xpath, int defaultValue, XmlNamespaceManager ns = null)
		{
			return this.MethodNode.GetTagInt(ns ?? this.NamespaceManager, xpath, defaultValue);
		}

		public long GetLong(string xpath, long defaultValue, XmlNamespaceManager ns = null)
		{
			return this.MethodNode.GetTagLong(ns ?? this.NamespaceManager, xpath, defaultValue);
		}

		public double GetDouble(string xpath, double defaultValue, XmlNamespaceManager ns = null)
		{
			return this.MethodNode.GetTagDouble(ns ?? this.NamespaceManager, xpath, defaultValue);
		}

		public Guid GetGuid(string xpath, Guid defaultValue, XmlNamespaceManager ns = null)
		{
			return this.MethodNode.GetTagGuid(ns ?? this.NamespaceManager, xpath, defaultValue);
		}

		public TEnum GetEnum<TEnum>(string xpath, TEnum defaultValue, XmlNamespaceManager ns = null)
			where TEnum : struct, Enum
		{
			return this.MethodNode.GetTagEnum(ns ?? this.NamespaceManager, xpath, defaultValue);
		}

		/// <summary>Retourne le noeud XML correspondant &#224; un XPath particulier</summary>
		/// <param name="xpath">Xpath du noeud &#224; lire</param>
		/// <param name="ns">Namespace devant &#234;tre utilis&#233; pour selectionner le noeud (ou null)</param>
		/// <returns>Node trouv&#233; correspondant au xpath, ou null s'il n'existe pas</returns>
		public XmlNode GetNode(string xpath, XmlNamespaceManager ns = null)
		{
			var parent = this.MethodNode;
			if (parent == null) return null;
			ns = ns ?? this.NamespaceManager;
			// Without a manager, the XPath is evaluated with no namespace context.
			return ns != null ? parent.SelectSingleNode(xpath, ns) : parent.SelectSingleNode(xpath);
		}

		/// <summary>Retourne les noeuds XML correspondant &#224; un XPath particulier</summary>
		/// <param name="xpath">Xpath des noeuds &#224; lire</param>
		/// <param name="ns">Namespace devant &#234;tre utilis&#233; pour selectionner le noeud (ou null)</param>
		/// <returns>Node trouv&#233; correspondant au xpath, ou null s'il n'existe pas</returns>
		public IEnumerable<XmlNode> GetNodes(string xpath, XmlNamespaceManager ns = null)
		{
			// Nothing here runs until the result is enumerated, so the NamespaceManager property
			// is read at enumeration time, not when GetNodes is called.
			ns = ns ?? this.NamespaceManager;
			var parent = this.MethodNode;
			if (parent == null) yield break;
			var nodes = ns != null ? parent.SelectNodes(xpath, ns) : parent.SelectNodes(xpath);
			if (nodes != null && nodes.Count > 0)
			{
				foreach (XmlNode node in nodes)
				{
					yield return node;
				}
			}
		}

	}

}
