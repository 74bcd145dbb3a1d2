/*
 * Parses and serializes the opacity-mask property element of a Glyphs element, which has the same
 * shape as the fill element: attached-property attributes only, plus a Children list that accepts
 * five content numbers. Parse consumes the whole element and stops on the following node.
 * Serialize writes it back with attached properties before children.
 */
using System.Diagnostics;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	[DebuggerDisplay("XpsGlyphsOpacityMaskContent")]
	public class XpsGlyphsOpacityMaskContent : XpsContentWithChildrenElement
	{
		public const int			UniqueNumber =	44;
		public static readonly string		ElementName =	XpsNameTable.Glyphs_OpacityMask;
		public static readonly XpsXmlNamespace	Namespace =	XpsXmlNamespaces.Xps;

		public override		int	ContentNumber
		{
			get { return UniqueNumber; }
		}

		static public XpsGlyphsOpacityMaskContent	Parse(IXpsDOMParser xpsParser)
		{
			xpsParser.ThrowIfNotElement(ElementName , Namespace);
			// Node -> Attributes
			XpsGlyphsOpacityMaskContent	xpsGlyphsOpacityMaskContent = new XpsGlyphsOpacityMaskContent();
			// Must be read before MoveToNextAttribute walks the attributes; when true there is no
			// end tag, so the child loop and end check are bypassed.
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
						xpsGlyphsOpacityMaskContent.AttachedProperties.Add(xpsAttachedProperty);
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
					// Children are appended in the order read, so the Children list keeps source
					// order; an element with no children yields an empty list rather than an
					// error.
					switch (xpsContentElement.ContentNumber)
					{
						case 8:
							xpsGlyphsOpacityMaskContent.Children.Add(xpsContentElement);
							break;
						case 10:
							xpsGlyphsOpacityMaskContent.Children.Add(xpsContentElement);
							break;
						case 11:
							xpsGlyphsOpacityMaskContent.Children.Add(xpsContentElement);
							break;
						case 7:
							xpsGlyphsOpacityMaskContent.Children.Add(xpsContentElement);
							break;
						case 9:
							xpsGlyphsOpacityMaskContent.Children.Add(xpsContentElement);
							break;
						default:
							xpsParser.ThrowUnexpectedChildElement(xpsContentElement , ElementName , Namespace);
							break;
					}
				}
				// Confirms the loop stopped at this element's own closing tag rather than at some
				// other node.
				xpsParser.ThrowIfNotEndElement(ElementName , Namespace);
			}
			xpsParser.MoveToNextElement();
			return xpsGlyphsOpacityMaskContent;
		}
		protected override void Serialize(IXpsSerializer xpsSerializer)
		{
			xpsSerializer.WriteStartElement(ElementName , Namespace[xpsSerializer.DocumentMode])
			.WriteAttachedProperties(AttachedProperties)
			.SerializeChildrenElements(this)
			.WriteEndElement();
		}
	}
}
