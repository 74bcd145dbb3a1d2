/*
 * Writes a tree of XPS content elements to an XmlWriter through callbacks. Serialize records the
 * root's document mode, starts the document and hands this serializer to the root element. The
 * element's own Serialize then calls back the IXpsSerializer methods to open elements, write
 * attributes and namespaces, recurse into children through SerializeChildrenElements, and close
 * elements. Each interface method returns this, so calls can be chained. A stack of open element
 * names mirrors the writer's nesting, so each WriteStartElement must be matched by one
 * WriteEndElement.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Renvolia.Diagnostics;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot;

public sealed class XpsSerializer : IXpsSerializer
{
	private static readonly SiouxSink Sioux = new SiouxSink("XPS", "XpsSerializer");

	private readonly XmlWriter m_xmlWriter;

	/// <summary>
	/// Null until Serialize runs. DocumentMode then falls back to Microsoft, so elements written
	/// through SerializeChildrenElements without an earlier Serialize call see the Microsoft mode.
	/// </summary>
	private XpsDocumentMode? m_xpsDocumentMode;

	private readonly Stack<string> m_elements = new Stack<string>();

	XpsDocumentMode IXpsSerializer.DocumentMode => DocumentMode;

	private XpsDocumentMode DocumentMode => m_xpsDocumentMode ?? XpsDocumentMode.Microsoft;

	public XpsSerializer(XmlWriter xmlWriter)
	{
		m_xmlWriter = xmlWriter;
	}

	public void Serialize(XpsContentElement xpsElementData)
	{
		if (xpsElementData != null)
		{
			// Set before any element writes, so elements that choose their namespaces by
			// DocumentMode use the root's mode.
			m_xpsDocumentMode = xpsElementData.DocumentMode;
			m_xmlWriter.WriteStartDocument();
			SerializeElement(xpsElementData);
		}
	}

	IXpsSerializer IXpsSerializer.SerializeChildrenElements(IXpsContentWithChildrenElement xpsContentWithChildrenElement)
	{
		if (xpsContentWithChildrenElement == null || !xpsContentWithChildrenElement.HaveChildren)
		{
			return this;
		}
		foreach (XpsContentElement item in xpsContentWithChildrenElement.EnumerateChildren())
		{
			if (item != null)
			{
				SerializeElement(item);
			}
		}
		return this;
	}

	private void SerializeElement(IXpsElementDataSerializer xpsElementDataSerializer)
	{
		if (xpsElementDataSerializer != null)
		{
			xpsElementDataSerializer.Serialize(this);
		}
	}

	IXpsSerializer IXpsSerializer.WriteStartElement(string localName)
	{
		m_elements.Push(localName);
		m_xmlWriter.WriteStartElement(localName);
		return this;
	}

	IXpsSerializer IXpsSerializer.WriteStartElement(string localName, string ns)
	{
		m_elements.Push(localName);
		m_xmlWriter.WriteStartElement(localName, ns);
		return this;
	}

	IXpsSerializer IXpsSerializer.WriteStartElement(string prefix, string localName, string ns)
	{
		m_elements.Push(localName);
		m_xmlWriter.WriteStartElement(prefix, localName, ns);
		return this;
	}

	IXpsSerializer IXpsSerializer.WriteEndElement()
	{
		// Pops before writing, which keeps the stack in step with the writer. An unmatched call
		// throws InvalidOperationException from the empty stack.
		m_elements.Pop();
		m_xmlWriter.WriteEndElement();
		return this;
	}

	IXpsSerializer IXpsSerializer.WriteAttributeRequired(string localName, XpsAttributeValue value)
	{
		// Unlike the optional variants, this always writes the attribute, with empty content when
		// the value is null or empty; in that case a warning names the element on top of
		// m_elements.
		m_xmlWriter.WriteStartAttribute(localName);
		WriteAttributeValue(value);
		m_xmlWriter.WriteEndAttribute();
		if ((value == null || value.IsEmpty) && Sioux.IsWarning)
		{
			Sioux.Warning("Writing required attribute '" + localName + "' from element '" + m_elements.Peek() + "' but value is missing!");
		}
		return this;
	}

	IXpsSerializer IXpsSerializer.WriteAttributeRequired(string localName, string ns, XpsAttributeValue value)
	{
		m_xmlWriter.WriteStartAttribute(localName, ns);
		WriteAttributeValue(value);
		m_xmlWriter.WriteEndAttribute();
		if (value.IsEmpty && Sioux.IsWarning)
		{
			Sioux.Warning("Writing required attribute '" + localName + "' from element '" + m_elements.Peek() + "' but value is missing!");
		}
		return this;
	}

	IXpsSerializer IXpsSerializer.WriteAttributeRequired(string prefix, string localName, string ns, XpsAttributeValue value)
	{
		m_xmlWriter.WriteStartAttribute(prefix, localName, ns);
		WriteAttributeValue(value);
		m_xmlWriter.WriteEndAttribute();
		if (value.IsEmpty && Sioux.IsWarning)
		{
			Sioux.Warning("Writing required attribute '" + localName + "' from element '" + m_elements.Peek() + "' but value is missing!");
		}
		return this;
	}

	IXpsSerializer IXpsSerializer.WriteAttributeOptional(string localName, XpsAttributeValue value)
	{
		// A null or empty value produces no attribute at all.
		if (value == null || value.IsEmpty)
		{
			return this;
		}
		m_xmlWriter.WriteStartAttribute(localName);
		WriteAttributeValue(value);
		m_xmlWriter.WriteEndAttribute();
		return this;
	}

	IXpsSerializer IXpsSerializer.WriteAttributeOptional(string localName, string ns, XpsAttributeValue value)
	{
		if (value == null || value.IsEmpty)
		{
			return this;
		}
		m_xmlWriter.WriteStartAttribute(localName, ns);
		WriteAttributeValue(value);
		m_xmlWriter.WriteEndAttribute();
		return this;
	}

	IXpsSerializer IXpsSerializer.WriteAttributeOptional(string prefix, string localName, string ns, XpsAttributeValue value)
	{
		if (value == null || value.IsEmpty)
		{
			return this;
		}
		m_xmlWriter.WriteStartAttribute(prefix, localName, ns);
		WriteAttributeValue(value);
		m_xmlWriter.WriteEndAttribute();
		return this;
	}

	IXpsSerializer IXpsSerializer.WriteAttachedProperties(List<XpsAttachedProperty> xpsAttachedProperties)
	{
		if (xpsAttachedProperties == null || xpsAttachedProperties.Count == 0)
		{
			return this;
		}
		foreach (XpsAttachedProperty xpsAttachedProperty in xpsAttachedProperties)
		{
			// Each attached property is written under its own Name with no namespace, and without
			// the empty-value check that WriteAttributeOptional makes.
			m_xmlWriter.WriteStartAttribute(xpsAttachedProperty.Name);
			WriteAttributeValue(xpsAttachedProperty.Value);
			m_xmlWriter.WriteEndAttribute();
		}
		return this;
	}

	IXpsSerializer IXpsSerializer.WriteNamespace(string prefix, string ns)
	{
		// Writes xmlns:prefix="ns" as an attribute in the xmlns namespace, which XmlWriter treats
		// as a namespace declaration.
		m_xmlWriter.WriteStartAttribute("xmlns", prefix, XpsXmlNamespaces.XmlNamespace);
		m_xmlWriter.WriteValue(ns);
		m_xmlWriter.WriteEndAttribute();
		return this;
	}

	IXpsSerializer IXpsSerializer.WriteNamespaces(HashSet<XmlNamespaceDeclaration> namespaceDeclarations)
	{
		if (namespaceDeclarations == null || namespaceDeclarations.Count == 0)
		{
			return this;
		}
		foreach (XmlNamespaceDeclaration namespaceDeclaration in namespaceDeclarations)
		{
			((IXpsSerializer)this).WriteNamespace(namespaceDeclaration.Prefix, namespaceDeclaration.Value);
		}
		return this;
	}

	IXpsSerializer IXpsSerializer.WriteValue(XpsAttributeValue value)
	{
		WriteAttributeValue(value);
		return this;
	}

	private void WriteAttributeValue(XpsAttributeValue value)
	{
		// An empty value writes nothing, which leaves an empty attribute or text; otherwise
		// GetFullValue supplies the text.
		if (value != null && !value.IsEmpty)
		{
			m_xmlWriter.WriteValue(value.GetFullValue());
		}
	}
}
