/*
 * Parses and serializes the fill property element of a Glyphs element, which takes only attached
 * properties as attributes and keeps an ordered list of children of five accepted content kinds.
 * Parse leaves the parser on the node after the element so the Glyphs parser can continue its own
 * child loop. Serialize writes the start tag, attached properties, the Children list and the end
 * tag, in that order.
 */
using System.Diagnostics;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	[DebuggerDisplay("XpsGlyphsFillContent")]
	public class XpsGlyphsFillContent : XpsContentWithChildrenElement
	{
		public const int			UniqueNumber =	47;
		public static readonly string		ElementName =	XpsNameTable.Glyphs_Fill;
		public static readonly XpsXmlNamespace	Namespace =	XpsXmlNamespaces.Xps;

		public override		int	ContentNumber
		{
			get { return UniqueNumber; }
		}

		static public XpsGlyphsFillContent	Parse(IXpsDOMParser xpsParser)
		{
			xpsParser.ThrowIfNotElement(ElementName , Namespace);
			// Node -> Attributes
			XpsGlyphsFillContent	xpsGlyphsFillContent = new XpsGlyphsFillContent();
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
						xpsGlyphsFillContent.AttachedProperties.Add(xpsAttachedProperty);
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
					// All five accepted content numbers take the same path into Children, in
					// source order and with no limit on count; any other number goes to
					// ThrowUnexpectedChildElement.
					switch (xpsContentElement.ContentNumber)
					{
						case 8:
							xpsGlyphsFillContent.Children.Add(xpsContentElement);
							break;
						case 10:
							xpsGlyphsFillContent.Children.Add(xpsContentElement);
							break;
						case 11:
							xpsGlyphsFillContent.Children.Add(xpsContentElement);
							break;
						case 7:
							xpsGlyphsFillContent.Children.Add(xpsContentElement);
							break;
						case 9:
							xpsGlyphsFillContent.Children.Add(xpsContentElement);
							break;
						default:
							xpsParser.ThrowUnexpectedChildElement(xpsContentElement , ElementName , Namespace);
							break;
					}
				}
				xpsParser.ThrowIfNotEndElement(ElementName , Namespace);
			}
			// Runs for both the empty and the non-empty form, moving past this element for the
			// caller.
			xpsParser.MoveToNextElement();
			return xpsGlyphsFillContent;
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
