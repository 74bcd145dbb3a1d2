/*
 * Contract of the reader that content elements walk while parsing an XPS part. Callers move on
 * with Read or MoveToNextElement, test the current node through NodeType, the name properties and
 * IsStartElement, and step through attributes with MoveToNextAttribute. The CreateAttributeValue
 * methods turn the current text or attribute into an XpsAttributeValue. The Throw methods report a
 * node that does not match what the caller expected.
 */
using System.Xml;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	/// <summary>Reader of an XPS part that the parse methods of the content elements walk through</summary>
	public interface IXpsDOMParser
	{
		bool Read();
		XpsContentElement ParseContentElement();
		XpsDocumentMode DocumentModeDetected { get; }
		bool IsEmptyElement { get; }
		bool IsStartElement();
		void MoveBeyondThisElement();
		/// <summary>Moves to the next attribute of the element, past the namespace declarations unless told otherwise</summary>
		bool MoveToNextAttribute(bool moveToOwner = true);
		bool MoveToNextElement();
		XmlNodeType NodeType { get; }
		string Name { get; }
		string LocalName { get; }
		string Prefix { get; }
		bool SkipAttachedProperty { get; }
		XpsAttributeValue CreateAttributeValueForText();
		XpsAttributeValue CreateAttributeValue();
		/// <summary>
		/// Each CreateAttributeValue and Throw method with a namespace comes in two overloads: one
		/// takes the namespace as a string and the other as an XpsXmlNamespace.
		/// </summary>
		XpsAttributeValue CreateAttributeValue(string ns, string elementName, string attributeName, bool havePrefix = false);
		XpsAttributeValue CreateAttributeValue(XpsXmlNamespace ns, string elementName, string attributeName, bool havePrefix = false);
		void ThrowIfNotElement(string localName, string ns);
		void ThrowIfNotElement(string localName, XpsXmlNamespace ns);
		void ThrowIfNotEndElement(string localName, string ns);
		void ThrowIfNotEndElement(string localName, XpsXmlNamespace ns);
		void ThrowUnkownElement(string localName, string ns);
		void ThrowUnkownElement(string localName, XpsXmlNamespace ns);
		void ThrowUnexpectedEmptyElement(string localName, string ns);
		void ThrowUnexpectedEmptyElement(string localName, XpsXmlNamespace ns);
		/// <summary>
		/// Takes the child element that was already parsed, plus the parent's name and namespace,
		/// to report a child that the parent does not accept.
		/// </summary>
		void ThrowUnexpectedChildElement(XpsContentElement xpsContentElement, string parentLocalName, string parentNs);
		void ThrowUnexpectedChildElement(XpsContentElement xpsContentElement, string parentLocalName, XpsXmlNamespace parentNs);
		void ThrowUnexpectedAttribute(string attributeLocalName, string attributeNs, string elementLocalName, string elementNs);
		void ThrowUnexpectedAttribute(string attributeLocalName, string attributeNs, string elementLocalName, XpsXmlNamespace elementNs);
	}
}
