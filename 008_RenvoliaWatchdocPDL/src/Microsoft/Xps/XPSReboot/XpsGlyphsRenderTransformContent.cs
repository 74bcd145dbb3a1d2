/*
 * Parses and serializes the render-transform property element of a Glyphs element, which holds
 * attached properties and at most one matrix-transform child in a dedicated slot. Parse reads the
 * attributes, routes the child by its ContentNumber, and leaves the parser after the element for
 * the Glyphs child loop. HaveChildren and EnumerateSpecialChildren expose that slot as overrides
 * of the base class.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	[DebuggerDisplay("XpsGlyphsRenderTransformContent")]
	public class XpsGlyphsRenderTransformContent : XpsContentWithSpecificChildrenElement
	{
		/// <summary>
		/// XpsGlyphsContent.Parse compares a child's ContentNumber with this value to route the
		/// element into its GlyphsRenderTransform slot.
		/// </summary>
		public const int			UniqueNumber =	35;
		public static readonly string		ElementName =	XpsNameTable.Glyphs_RenderTransform;
		public static readonly XpsXmlNamespace	Namespace =	XpsXmlNamespaces.Xps;

		public override		int	ContentNumber
		{
			get { return UniqueNumber; }
		}

		static public XpsGlyphsRenderTransformContent	Parse(IXpsDOMParser xpsParser)
		{
			xpsParser.ThrowIfNotElement(ElementName , Namespace);
			// Node -> Attributes
			XpsGlyphsRenderTransformContent	xpsGlyphsRenderTransformContent = new XpsGlyphsRenderTransformContent();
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
						xpsGlyphsRenderTransformContent.AttachedProperties.Add(xpsAttachedProperty);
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
					// Content number 6 is the only accepted child and is cast into
					// MatrixTransform; a repeated one replaces the earlier value.
					if (contentNumber == 6)
					{
						xpsGlyphsRenderTransformContent.MatrixTransform = (XpsMatrixTransformContent)xpsContentElement;
						continue;
					}
					xpsParser.ThrowUnexpectedChildElement(xpsContentElement , ElementName , Namespace);
				}
				xpsParser.ThrowIfNotEndElement(ElementName , Namespace);
			}
			xpsParser.MoveToNextElement();
			return xpsGlyphsRenderTransformContent;
		}
		protected override void Serialize(IXpsSerializer xpsSerializer)
		{
			xpsSerializer.WriteStartElement(ElementName , Namespace[xpsSerializer.DocumentMode])
			.WriteAttachedProperties(AttachedProperties)
			.SerializeChildrenElements(this)
			.WriteEndElement();
		}

		// Child Property
		public XpsMatrixTransformContent	MatrixTransform { get; set; }

		protected override bool		HaveChildren()
		{
			// Reports children when the base does or MatrixTransform is set, so an element holding
			// only attached properties depends on the base alone.
			return base.HaveChildren() || MatrixTransform != null;
		}
		protected override IEnumerable<XpsContentElement>	EnumerateSpecialChildren()
		{
			yield return MatrixTransform;
		}
	}
}
