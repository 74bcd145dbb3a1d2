/*
 * Parses and serializes a GradientStop element, a leaf that carries two named attribute values
 * plus any attached properties and accepts no child elements. Parse looks each attribute up in a
 * static name-to-setter table before testing for an attached property, and it leaves the parser
 * after the element. Serialize writes Color and Offset through WriteAttributeRequired, then the
 * attached properties, and no children.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	[DebuggerDisplay("XpsGradientStopContent")]
	public class XpsGradientStopContent : XpsContentElement
	{
		public const int			UniqueNumber =	15;
		public static readonly string		ElementName =	XpsNameTable.GradientStop;
		public static readonly XpsXmlNamespace	Namespace =	XpsXmlNamespaces.Xps;

		/// <summary>
		/// Read-only lookup shared by all parses: the Color entry sets Color and the Offset entry
		/// sets Offset, so neither name ever reaches the attached-property branch.
		/// </summary>
		static readonly Dictionary<string , System.Action<XpsGradientStopContent , IXpsDOMParser>> AssignerActionByAttribute =
			new Dictionary<string, System.Action<XpsGradientStopContent , IXpsDOMParser>>()
				{
					{XpsNameTable.Color , (elt , parser) => elt.Color = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Color)},
					{XpsNameTable.Offset , (elt , parser) => elt.Offset = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Offset)}
				};

		public override		int	ContentNumber
		{
			get { return UniqueNumber; }
		}

		static public XpsGradientStopContent	Parse(IXpsDOMParser xpsParser)
		{
			xpsParser.ThrowIfNotElement(ElementName , Namespace);
			// Node -> Attributes
			XpsGradientStopContent	xpsGradientStopContent = new XpsGradientStopContent();
			bool	isEmptyElement = xpsParser.IsEmptyElement;
			while (xpsParser.MoveToNextAttribute(true))
			{
				string	attributeName = xpsParser.LocalName;

				System.Action<XpsGradientStopContent , IXpsDOMParser>	assignerAction;
				if (AssignerActionByAttribute.TryGetValue(attributeName, out assignerAction))
				{
					assignerAction(xpsGradientStopContent, xpsParser);
					continue;
				}

				if (XpsContentElement.IsAttachedProperty(attributeName))
				{
					if (!xpsParser.SkipAttachedProperty)
					{
						XpsAttachedProperty	xpsAttachedProperty = new XpsAttachedProperty();
						xpsAttachedProperty.Name = attributeName;
						xpsAttachedProperty.Value = xpsParser.CreateAttributeValue();
						xpsGradientStopContent.AttachedProperties.Add(xpsAttachedProperty);
					}
					continue;
				}
				xpsParser.ThrowUnexpectedAttribute(attributeName , xpsParser.Prefix, ElementName , Namespace);
			}
			if (!isEmptyElement)
			{
				// Node -> Children
				xpsParser.MoveToNextElement();
				// No child is accepted: every parsed child goes straight to
				// ThrowUnexpectedChildElement, so a non-empty GradientStop is expected to hold
				// nothing before its end tag.
				while (xpsParser.IsStartElement())
				{
					XpsContentElement	xpsContentElement = xpsParser.ParseContentElement();
					xpsParser.ThrowUnexpectedChildElement(xpsContentElement , ElementName , Namespace);
				}
				xpsParser.ThrowIfNotEndElement(ElementName , Namespace);
			}
			xpsParser.MoveToNextElement();
			return xpsGradientStopContent;
		}
		protected override void Serialize(IXpsSerializer xpsSerializer)
		{
			// Unlike the Glyphs elements, this writes no children, which matches Parse accepting
			// none.
			xpsSerializer.WriteStartElement(ElementName , Namespace[xpsSerializer.DocumentMode])
			.WriteAttributeRequired(XpsNameTable.Color , Color)
			.WriteAttributeRequired(XpsNameTable.Offset , Offset)
			.WriteAttachedProperties(AttachedProperties)
			.WriteEndElement();
		}

		// Attribute Property
		public XpsAttributeValue	Color { get; set; }
		public XpsAttributeValue	Offset { get; set; }
	}
}
