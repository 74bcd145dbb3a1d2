/*
 * Reads and writes a LinkTarget element, which carries a Name attribute plus any attached
 * properties and has no child elements. Parse reads Name through a one-entry attribute table,
 * keeps or drops attached properties as the parser is set, and rejects every other attribute. Any
 * child element also fails, because the child switch holds only its default branch. Serialize
 * writes the element with Name and attached properties only, so nothing is written between its
 * start and end.
 */
using System;
using System.Collections.Generic;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	/// <summary>
	/// Describes a XpsLinkTargetContent element
	/// </summary>
	[System.Diagnostics.DebuggerDisplay("XpsLinkTargetContent")]
	public class XpsLinkTargetContent : XpsContentElement
	{
		/// <summary>
		/// Unique number associated with the LinkTarget element
		/// </summary>
		public const int UniqueNumber = 28;

		/// <summary>
		/// Name of the LinkTarget element
		/// </summary>
		public static readonly string ElementName = XpsNameTable.LinkTarget;

		/// <summary>
		/// Namespace of the LinkTarget element
		/// </summary>
		public static readonly XpsXmlNamespace Namespace = XpsXmlNamespaces.Xps;

		/// <summary>
		/// Maps the single known attribute name to the delegate that stores it on the element.
		/// </summary>
		private static readonly Dictionary<string, Action<XpsLinkTargetContent, IXpsDOMParser>> AssignerActionByAttribute;

		static XpsLinkTargetContent()
		{
			AssignerActionByAttribute = new Dictionary<string, Action<XpsLinkTargetContent, IXpsDOMParser>>();
			AssignerActionByAttribute.Add(XpsNameTable.Name, (elt, parser) =>
			{
				// The value is read while the parser sits on the Name attribute, so this delegate
				// only works when it is called from inside the attribute loop.
				elt.Name = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Name, false);
			});
		}

		/// <summary>
		/// Content number of the LinkTarget element
		/// </summary>
		public override int ContentNumber { get { return XpsLinkTargetContent.UniqueNumber; } }

		/// <summary>
		/// Parses the XPS document to create a XpsLinkTarget element
		/// </summary>
		/// <param name="xpsParser">A XPS parser object</param>
		/// <returns>A XpsLinkTarget element</returns>
		public static XpsLinkTargetContent Parse(IXpsDOMParser xpsParser)
		{
			xpsParser.ThrowIfNotElement(XpsLinkTargetContent.ElementName, XpsLinkTargetContent.Namespace);

			XpsLinkTargetContent contentElt = new XpsLinkTargetContent();
			// Read before the attributes are walked; a self-closing LinkTarget skips the child
			// check entirely.
			bool isEmpty = xpsParser.IsEmptyElement;

			while (xpsParser.MoveToNextAttribute(true))
			{
				string attributeName = xpsParser.LocalName;
				Action<XpsLinkTargetContent, IXpsDOMParser> attributeAction;
				// Name is tried first, so it is never taken for an attached property.
				if (XpsLinkTargetContent.AssignerActionByAttribute.TryGetValue(attributeName, out attributeAction))
				{
					attributeAction(contentElt, xpsParser);
				}
				else if (XpsContentElement.IsAttachedProperty(attributeName))
				{
					if (!xpsParser.SkipAttachedProperty)
					{
						XpsAttachedProperty attachedProperty = new XpsAttachedProperty();
						attachedProperty.Name = attributeName;
						attachedProperty.Value = xpsParser.CreateAttributeValue();
						contentElt.AttachedProperties.Add(attachedProperty);
					}
				}
				else
				{
					xpsParser.ThrowUnexpectedAttribute(attributeName, xpsParser.Prefix, XpsLinkTargetContent.ElementName, XpsLinkTargetContent.Namespace);
				}
			}

			if (!isEmpty)
			{
				xpsParser.MoveToNextElement();

				// Every child parsed here reaches the default branch and throws, so a valid
				// non-empty LinkTarget holds no child elements.
				while (xpsParser.IsStartElement())
				{
					XpsContentElement childElt = xpsParser.ParseContentElement();

					switch (childElt.ContentNumber)
					{
						default:
							xpsParser.ThrowUnexpectedChildElement(childElt, XpsLinkTargetContent.ElementName, XpsLinkTargetContent.Namespace);
							break;
					}
				}

				// The parser must now be on the LinkTarget end tag.
				xpsParser.ThrowIfNotEndElement(XpsLinkTargetContent.ElementName, XpsLinkTargetContent.Namespace);
			}

			// Advances past the element for the caller.
			xpsParser.MoveToNextElement();
			return contentElt;
		}

		protected override void Serialize(IXpsSerializer xpsSerializer)
		{
			// There is no SerializeChildrenElements call, so LinkTarget output holds only its
			// attributes and attached properties.
			xpsSerializer.WriteStartElement(XpsLinkTargetContent.ElementName, XpsLinkTargetContent.Namespace[xpsSerializer.DocumentMode])
							 .WriteAttributeRequired(XpsNameTable.Name, Name)
							 .WriteAttachedProperties(AttachedProperties)
							 .WriteEndElement();
		}

		/// <summary>
		/// Gets or sets the Name attribute
		/// </summary>
		public XpsAttributeValue Name { get; set; }
	}
}
