/*
 * Contract of the writer that content elements drive to emit XML. Each call returns the writer, so
 * calls can be chained. Start and end element calls bracket the attributes, namespaces, values and
 * children written in between.
 */
using System.Collections.Generic;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	/// <summary>Writer that the content elements drive to serialize themselves; each call returns the writer</summary>
	public interface IXpsSerializer
	{
		XpsDocumentMode DocumentMode { get; }
		/// <summary>
		/// Takes an element that exposes HaveChildren and EnumerateChildren, which are the source
		/// of the children to write.
		/// </summary>
		IXpsSerializer SerializeChildrenElements(IXpsContentWithChildrenElement xpsContentWithChildrenElement);
		IXpsSerializer WriteStartElement(string localName);
		IXpsSerializer WriteStartElement(string localName, string ns);
		IXpsSerializer WriteStartElement(string prefix, string localName, string ns);
		IXpsSerializer WriteEndElement();
		IXpsSerializer WriteAttributeRequired(string localName, XpsAttributeValue value);
		IXpsSerializer WriteAttributeRequired(string localName, string ns, XpsAttributeValue value);
		IXpsSerializer WriteAttributeRequired(string prefix, string localName, string ns, XpsAttributeValue value);
		/// <summary>
		/// The Optional overloads take the same arguments as the Required ones; how each treats a
		/// missing value is left to the implementation.
		/// </summary>
		IXpsSerializer WriteAttributeOptional(string localName, XpsAttributeValue value);
		IXpsSerializer WriteAttributeOptional(string localName, string ns, XpsAttributeValue value);
		IXpsSerializer WriteAttributeOptional(string prefix, string localName, string ns, XpsAttributeValue value);
		IXpsSerializer WriteAttachedProperties(List<XpsAttachedProperty> xpsAttachedProperties);
		IXpsSerializer WriteNamespace(string prefix, string ns);
		IXpsSerializer WriteNamespaces(HashSet<XmlNamespaceDeclaration> namespaceDeclarations);
		IXpsSerializer WriteValue(XpsAttributeValue value);
	}
}
