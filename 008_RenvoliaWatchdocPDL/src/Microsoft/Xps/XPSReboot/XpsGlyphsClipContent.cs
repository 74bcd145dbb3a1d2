/*
 * Parses and serializes the clip property element of a Glyphs element, which accepts only attached
 * properties as attributes and at most one path-geometry child. Parse checks the current element,
 * sorts its attributes, and collects its child. It then leaves the parser past the element, so the
 * child loop in XpsGlyphsContent.Parse can test the next sibling directly. Serialize writes the
 * same parts back in this order: start tag, attached properties, children, end tag.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	[DebuggerDisplay("XpsGlyphsClipContent")]
	public class XpsGlyphsClipContent : XpsContentWithSpecificChildrenElement
	{
		public const int			UniqueNumber =	41;
		public static readonly string		ElementName =	XpsNameTable.Glyphs_Clip;
		public static readonly XpsXmlNamespace	Namespace =	XpsXmlNamespaces.Xps;

		public override		int	ContentNumber
		{
			get { return UniqueNumber; }
		}

		static public XpsGlyphsClipContent	Parse(IXpsDOMParser xpsParser)
		{
			xpsParser.ThrowIfNotElement(ElementName , Namespace);
			// Node -> Attributes
			XpsGlyphsClipContent	xpsGlyphsClipContent = new XpsGlyphsClipContent();
			// Captured before the attribute loop moves the parser off the element node; an empty
			// element has no end tag, so the child block and its end-tag check are skipped.
			bool	isEmptyElement = xpsParser.IsEmptyElement;
			while (xpsParser.MoveToNextAttribute(true))
			{
				string	attributeName = xpsParser.LocalName;
				if (XpsContentElement.IsAttachedProperty(attributeName))
				{
					if (!xpsParser.SkipAttachedProperty)
					{
						XpsAttachedProperty	xpsAttachedProperty = new XpsAttachedProperty();
						xpsAttachedProperty.Name = attributeName;
						xpsAttachedProperty.Value = xpsParser.CreateAttributeValue();
						xpsGlyphsClipContent.AttachedProperties.Add(xpsAttachedProperty);
					}
					continue;
				}
				xpsParser.ThrowUnexpectedAttribute(attributeName , xpsParser.Prefix, ElementName , Namespace);
			}
			if (!isEmptyElement)
			{
				// Node -> Children
				xpsParser.MoveToNextElement();
				while (xpsParser.IsStartElement())
				{
					XpsContentElement	xpsContentElement = xpsParser.ParseContentElement();
					int	contentNumber = xpsContentElement.ContentNumber;
					// A child reporting content number 17 is cast into the single PathGeometry
					// slot; a second such child replaces the first rather than raising an error.
					if (contentNumber == 17)
					{
						xpsGlyphsClipContent.PathGeometry = (XpsPathGeometryContent)xpsContentElement;
						continue;
					}
					xpsParser.ThrowUnexpectedChildElement(xpsContentElement , ElementName , Namespace);
				}
				xpsParser.ThrowIfNotEndElement(ElementName , Namespace);
			}
			xpsParser.MoveToNextElement();
			return xpsGlyphsClipContent;
		}
		protected override void Serialize(IXpsSerializer xpsSerializer)
		{
			xpsSerializer.WriteStartElement(ElementName , Namespace[xpsSerializer.DocumentMode])
			.WriteAttachedProperties(AttachedProperties)
			.SerializeChildrenElements(this)
			.WriteEndElement();
		}

		// Child Property
		public XpsPathGeometryContent	PathGeometry { get; set; }

		protected override bool		HaveChildren()
		{
			return base.HaveChildren() || PathGeometry != null;
		}
		protected override IEnumerable<XpsContentElement>	EnumerateSpecialChildren()
		{
			yield return PathGeometry;
		}
	}
}
